/*
 * Runs the host's per-frame drone simulation and handles the commands that players send to it.
 * Step does the global upkeep, then walks every drone in Fleet through one tick. A docked,
 * returning or undeployed drone is handled by a short branch; a deployed drone goes through pilot
 * checks, input, battery drain, movement and collisions, and then each module in turn. Submit
 * numbers each command and either runs it locally on the server or sends it. Execute checks the
 * sender and sequence, then routes on Op, writing into the same DroneState and Runtime that Step
 * reads on its next pass. Throughout, ulong.MaxValue is the "no player / no target" value.
 */
using System;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace UtilityDrone;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Advances every drone by dt seconds. Every exit from a drone's tick writes
    /// item.insertedBattery from state.Charge, so the held item's battery always matches the
    /// drone's charge.
    /// </summary>
    private void Step(float dt)
    {
        var round = StartOfRound.Instance;
        // Uses Unity's object truth test, so a destroyed round object also stops the tick.
        if (!round) return;
        TickLockpicks();
        StepTablet();
        RestockBomb();
        RestockRevives();
        RefillReserves();
        // Whenever the ship is leaving or in its ship phase, any items still in the hatch are
        // emptied with no player and the none-sender value.
        if (round.shipIsLeaving || round.inShipPhase) if (HatchItems.Length != 0) EmptyHatch(null, ulong.MaxValue);
        // Loops over a copy of the values, so calls inside the pass that add or remove drones
        // cannot break enumeration.
        foreach (var state in Fleet.Values.ToArray())
        {
            try
            {
                // A drone whose item cannot be found is skipped for this frame and keeps its
                // state.
                var item = Item(state.Id); if (!item) continue;
                // Stamps PoseTime with PoseClock, which UpdateZapGun uses to stop a gun whose pose
                // is older than half a second. Grabbing is switched off again every frame.
                state.PoseTime = PoseClock; var runtime = running[state.Id]; item.grabbable = item.grabbableToEnemies = false; KeepWhole(state);
                // While StepRebuild reports true, the drone does nothing else this tick.
                if (StepRebuild(state, dt)) continue;
                // When the ship leaves, every undeployed drone still out is forced home: any
                // lockpick is cancelled and the pilot released before docking.
                if (round.shipIsLeaving || round.inShipPhase)
                { if (!state.Docked) { CancelLockpick(state); Release(state, runtime); Docking.Dock(state); } }
                StepBoombox(state, dt);
                state.GrenadeReload = GrenadeRules.Reload(state.GrenadeReload, dt);
                // A drone that is not flying keeps no velocity or tumble, so it cannot lurch on
                // the frame it launches again.
                if (state.Docked || state.Returning || !state.Deployed) { runtime.Velocity = Vector3.zero; runtime.Tumble = 0; }
                // WasDocked gives edge detection, so the drone is stored in the hatch once, on the
                // frame it becomes docked, and not on every docked frame.
                if (state.Docked && !runtime.WasDocked) StoreInHatch(state);
                runtime.WasDocked = state.Docked;
                if (state.Docked)
                {
                    // At the station the drone charges and repairs, and needles and grenades
                    // refill using the refill timers kept in runtime.
                    Docking.StepCharge(state, dt);
                    state.Health = HealthRules.Repair(state.Health, dt);
                    state.Needles = NeedleRules.Refill(state.Needles, ref runtime.NeedleRefill, dt);
                    state.Grenades = GrenadeRules.Refill(state.Grenades, ref runtime.GrenadeRefill, dt);
                    item.insertedBattery = new Battery(state.Charge <= 0, state.Charge);
                    continue;
                }
                if (state.Returning)
                {
                    // Return speed scales with health by stretching dt: the same trip takes longer
                    // for a damaged drone.
                    Docking.StepReturn(state, dt * HealthRules.ReturnPace(state.Health));
                    item.insertedBattery = new Battery(state.Charge <= 0, state.Charge); continue;
                }
                // Deployed=false while neither docked nor returning is not a stable state, so the
                // drone is sent straight to its dock.
                if (!state.Deployed) { Docking.Dock(state); continue; }
                // Reserve charge trickles back only at the ship station, so a calm grunt
                // left drifting during a mission cannot top the drone back up for free.
                runtime.NeedleRefill = 0; runtime.GrenadeRefill = 0;
                var pilotHandle = Player(runtime.Lease.Owner);
                // Drops the pilot lease if the owner is gone, dead, somewhere the tablet rules
                // forbid flying from, past the lease expiry, or no longer holding the pilot
                // tablet.
                if (runtime.Lease.Owner != ulong.MaxValue && (!pilotHandle || pilotHandle.isPlayerDead
                    || !TabletRules.CanFlyFrom(pilotHandle.isInHangarShipRoom)
                    || Time.unscaledTime >= runtime.Lease.Expires || !PilotTabletItem.HeldBy(pilotHandle))) Release(state, runtime);
                var command = runtime.Input;
                // Steering needs an owner and fresh input. With the last input at 10.0 and the
                // time now 10.4, the gap is 0.4 >= 0.35, so input goes to zero and the drone slows
                // to a stop instead of holding a stale command.
                var steering = runtime.Lease.Owner != ulong.MaxValue && Time.unscaledTime - runtime.LastInput < 0.35f;
                // LaunchElapsed is -1 when no launch animation is running.
                var launching = DockingRules.Launching(runtime.LaunchElapsed);
                if (launching)
                {
                    // A launch that loses its pilot is abandoned: the timer is reset and the drone
                    // docks again.
                    if (runtime.Lease.Owner == ulong.MaxValue) { runtime.LaunchElapsed = -1; Docking.Dock(state); item.insertedBattery = new Battery(state.Charge <= 0, state.Charge); continue; }
                    steering = false;
                }
                // LinkLeft counts down the delay before a remote facility spawn, which is set up
                // by Connect.
                var linking = runtime.LinkLeft > 0;
                if (linking)
                {
                    if (runtime.Lease.Owner == ulong.MaxValue) { runtime.LinkLeft = 0; Docking.Dock(state); item.insertedBattery = new Battery(state.Charge <= 0, state.Charge); continue; }
                    steering = false;
                }
                // Clamps the stick vector to length 1, so (1, 0, 1), whose length is about 1.414,
                // becomes about (0.707, 0, 0.707) and diagonals are no faster.
                var input = steering ? Vector3.ClampMagnitude(new Vector3(command.X, command.Y, command.Z), 1) : Vector3.zero;
                // Without steering, the current mode is only checked again against the installed
                // modules.
                state.Mode = ModuleRules.Select(Appearance.Modules, steering ? command.Mode : state.Mode);
                if (steering) { state.Yaw = command.Yaw; state.Pitch = command.Pitch; state.Lamp = command.Lamp; }
                var cargoCount = state.Cargo.Length;
                // Drops cargo entries whose item no longer exists or has been picked up by a
                // player or an enemy. The weight is recomputed only when the count changed.
                state.Cargo = state.Cargo.Where(id => Item(id) && !Item(id).isHeld && !Item(id).isHeldByEnemy).ToArray();
                if (state.Cargo.Length != cargoCount) RefreshCargoWeight(state);
                // use is true only while a steering pilot holds fire on a mode whose module is
                // installed.
                var use = steering && command.Fire && ModuleRules.Has(Appearance.Modules, command.Mode);
                // The actions below fire once per press: UseDown holds last frame's use, so
                // holding fire does not retrigger them. Lockpicking in mode 2 also needs charge
                // and no hack in progress.
                if (use && !runtime.UseDown && state.Mode == 2 && state.Charge > 0 && state.Hacking == ulong.MaxValue) TryAction(state, runtime.Lease.Owner, () => StartLockpick(state, runtime.Lease.Owner, item.transform));
                if (use && !runtime.UseDown && state.Mode == ModuleRules.BoomboxMode) ToggleBoombox(state, runtime.Lease.Owner);
                if (use && !runtime.UseDown && state.Mode == NeedleRules.Mode) FireNeedle(state, runtime, item.transform);
                if (use && !runtime.UseDown && state.Mode == ModuleRules.GrenadeMode) FireGrenade(state);
                runtime.UseDown = use;
                var reviving = state.Busy;
                // When the defib lock applies, the pilot's movement input is discarded for this
                // frame.
                var blockRevive = DefibRules.Locked(use, state.Mode, runtime.Revive.Target);
                if (blockRevive) input = Vector3.zero;
                var boost = steering && command.Boost && !reviving && !blockRevive;
                // using_ marks any active tool, carry or grapple, and is passed to Rules.Idle next
                // to the input and speed magnitudes.
                var using_ = use || reviving || state.Zapping || state.Spraying || state.Healing != ulong.MaxValue || state.Boombox
                    || state.CarryKind != CarryKind.None || state.GrappleKind != GrappleRules.None;
                var idle = Rules.Idle(input.magnitude, runtime.Velocity.magnitude, using_);
                // The drain depends on zapping (fire in mode 0), boost and idle together.
                state.Charge = Spend(state.Charge, Rules.Drain(
                    state.Charge, dt,
                    use && state.Mode == 0, boost, idle));
                item.insertedBattery = new Battery(state.Charge <= 0, state.Charge);
                // The last zapped enemy is kept as a preference for Zap. Then the per-frame flags
                // are cleared, and the zap, spray and revive steps below set them again this tick.
                var preferredEnemy = state.Enemy;
                state.Zapping = false; state.Spraying = false; state.Enemy = ulong.MaxValue; state.Reviving = ulong.MaxValue; state.ReviveProgress = 0;
                // A drone that has just run dry may draw its emergency reserve; the battery is
                // then marked as not empty.
                if (state.Charge <= 0 && UseEmergencyReserve(state)) item.insertedBattery = new Battery(false, state.Charge);
                // With no charge left, or with a wrecked hull, the drone stops flying and heads
                // home. continue skips movement and modules.
                if (state.Charge <= 0) { BeginReturn(state, runtime, "Battery empty. Drone returning to its charging station."); continue; }
                if (HealthRules.Wrecked(state.Health))
                {
                    BeginReturn(state, runtime, "Drone critically damaged. Returning to its charging station.");
                    continue;
                }
                // Speed is the base speed for cargo, boost and reviving, multiplied by the carry,
                // grapple, battery, health and upgrade factors.
                var speed = Rules.Speed(state.CargoWeight, boost, reviving)
                    * MagnetRules.SpeedFactor(state.CarryKind) * GrappleRules.FlySpeed(state.GrappleKind)
                    * BatteryRules.SpeedFactor(Appearance.Battery) * HealthRules.SpeedFactor(state.Health)
                    * UpgradeRules.SpeedFactor;
                // Only yaw turns the input, so looking up or down never tilts horizontal flight,
                // and input.y stays vertical.
                var target = Quaternion.Euler(0, state.Yaw, 0) * input * speed;
                target = SnakePull(state, target);
                // While reviving or locked, the drone hangs still.
                if (reviving || blockRevive) { runtime.Velocity = Vector3.zero; runtime.Tumble = 0; }
                else if (EyelessDogRules.Tumbling(runtime.Tumble))
                {
                    // While tumbling, the timer counts down and only the vertical speed changes,
                    // under EyelessDogRules.Fall. BrakeFrom follows the current speed, so braking
                    // starts from there when control comes back.
                    runtime.Tumble -= dt;
                    runtime.Velocity.y = EyelessDogRules.Fall(runtime.Velocity.y, dt);
                    runtime.BrakeFrom = runtime.Velocity.magnitude;
                }
                else
                {
                    // Braking means the target is slower than the current velocity or points
                    // against it (negative dot product).
                    bool braking = target.sqrMagnitude < runtime.Velocity.sqrMagnitude
                        || Vector3.Dot(target, runtime.Velocity) < 0;
                    runtime.BrakeFrom = FlightRules.BrakeFrom(runtime.BrakeFrom, runtime.Velocity.magnitude, braking);
                    // MoveTowards changes velocity by at most the step from FlightRules, which
                    // depends on speed, braking, cargo and carry kind.
                    runtime.Velocity = Vector3.MoveTowards(runtime.Velocity, target,
                        FlightRules.SpeedStep(speed, runtime.BrakeFrom, braking, state.CargoWeight, state.CarryKind, dt));
                    // Snaps to a full stop when the target is below 0.01 and the velocity below
                    // 0.05 in magnitude (the square roots of the thresholds), so the drone does
                    // not creep.
                    if (target.sqrMagnitude < 0.0001f && runtime.Velocity.sqrMagnitude < 0.0025f) runtime.Velocity = Vector3.zero;
                }
                // before is kept so that the movement actually allowed can be measured after
                // collisions.
                var before = state.Position; var delta = runtime.Velocity * dt;
                if (launching)
                {
                    runtime.LaunchElapsed += dt;
                    runtime.Velocity = Vector3.zero; delta = Vector3.zero;
                    // During launch the drone ignores physics and is placed on a lerp from dock to
                    // launch point by the lift curve of elapsed time.
                    state.Position = Vector3.Lerp(Docking.DockPosition, Docking.LaunchPosition, DockingRules.LaunchLift(runtime.LaunchElapsed));
                }
                else if (linking)
                {
                    runtime.Velocity = Vector3.zero; delta = Vector3.zero;
                    runtime.LinkLeft -= dt;
                    // When the link timer runs out, the drone jumps to the stored facility spawn
                    // inside the building. Epoch is bumped here, as on every other teleport in
                    // this code.
                    if (runtime.LinkLeft <= 0)
                    {
                        runtime.LinkLeft = 0;
                        state.Position = runtime.LinkSpawn;
                        state.Yaw = runtime.LinkYaw;
                        state.Inside = true;
                        state.Epoch++;
                    }
                    else state.Position = Docking.DockPosition;
                }
                else if (LootBugCarry(state, out var carry)) { runtime.Velocity = Vector3.zero; delta = Vector3.zero; state.Position = carry; }
                else if (DogCarry(state, out var dogCarry)) { runtime.Velocity = Vector3.zero; delta = Vector3.zero; state.Position = dogCarry; }
                else state.Position = MoveDrone(state, delta, item.transform);
                // Collision response runs only when the drone tried to move this frame and dt is
                // above zero.
                if (dt > 0 && delta.sqrMagnitude >= 0.000001f)
                {
                    var before_velocity = runtime.Velocity;
                    // Rebuilds velocity from the real displacement, never above the old speed. At
                    // (4,0,0) with dt 0.1, a wall allowing 0.1 m gives (1,0,0), a deflection of 3.
                    runtime.Velocity = Vector3.ClampMagnitude((state.Position - before) / dt, runtime.Velocity.magnitude);
                    var deflection = before_velocity - runtime.Velocity;
                    var bump = FlightRules.BumpStrength(deflection.magnitude);
                    // Bump damage and the bump event use separate cooldowns, so a hit may raise an
                    // event without damage and the reverse.
                    if (HealthRules.BumpHurts(bump, Time.unscaledTime, runtime.NextBumpDamage))
                    {
                        runtime.NextBumpDamage = Time.unscaledTime + HealthRules.BumpDamageCooldown;
                        DamageDrone(state.Id, HealthRules.BumpDamage);
                    }
                    if (bump > 0 && Time.unscaledTime >= runtime.NextBump)
                    {
                        runtime.NextBump = Time.unscaledTime + FlightRules.BumpCooldown;
                        Emit(new GameEvent { Kind = FlightRules.BumpEvent, Item = state.Id, Client = state.Pilot,
                            Position = state.Position, Direction = deflection.normalized * bump, Inside = state.Inside });
                    }
                }
                if (Rules.CanSpray(state.Deployed, state.Charge, state.Pilot, steering, use, state.Mode))
                {
                    // Spraying drains charge every frame, but paint events are spaced by the
                    // per-drone spray interval.
                    state.Spraying = true; state.Charge = Spend(state.Charge, Rules.DrainSpray(state.Charge, dt));
                    if (state.Mode == ModuleRules.PaintMode && Time.unscaledTime >= runtime.NextSpray)
                    {
                        var spray = SprayFor(state.Id); runtime.NextSpray = Time.unscaledTime + spray.Interval;
                        var rotation = Quaternion.Euler(state.Pitch, state.Yaw, 0);
                        // Event kind 10 starts at the drone's camera point (height, then forward
                        // along pitch and yaw) and points where the camera looks.
                        Emit(new GameEvent { Kind = 10, Item = state.Id, Client = state.Pilot, Epoch = state.Epoch,
                            Position = state.Position + Vector3.up * DroneModel.CameraHeight + rotation * Vector3.forward * DroneModel.CameraForward,
                            Direction = rotation * Vector3.forward, Inside = state.Inside });
                    }
                }
                StepHealBeam(state, runtime, item.transform, dt, use);
                StepMagnet(state, runtime, dt, use);
                StepHack(state, dt);
                StepGrapple(state, item.transform, dt);
                // When StepBomb returns true, the rest of this drone's tick is skipped.
                if (StepBomb(state, runtime, dt, use)) continue;
                if (use && state.Mode == 0) Zap(state, item.transform, preferredEnemy);
                // Reviving needs the defib mode, fire held, the drone hovering with almost no
                // input, enough charge for the battery, and revives left this moon.
                if (use && state.Mode == DefibRules.Mode && input.sqrMagnitude < 0.001f
                    && DefibRules.Affordable(state.Charge, Appearance.Battery) && DefibRules.HasUses(RevivesUsed))
                {
                    var dead = World.Body(state, item.transform);
                    // With no body found, the target is the none value, which Advance receives
                    // along with the missing body.
                    ulong targetId = dead ? PlayerIds.IdOf(dead) : ulong.MaxValue;
                    // Advance reports true when progress on this target completes; the body is
                    // checked again before use.
                    if (runtime.Revive.Advance(targetId, dead, dt) && dead)
                    {
                        // The revive point is the first body part, lifted by DefibRules.BodyLift.
                        var success = dead.deadBody.bodyParts[0].position + Vector3.up * DefibRules.BodyLift;
                        Emit(new GameEvent { Kind = 2, Client = targetId, Item = state.Id,
                            Position = success, Inside = state.Inside });
                        state.Charge = Spend(state.Charge, Mathf.Max(0, state.Charge - DefibRules.Cost));
                        RevivesUsed = DefibRules.Count(RevivesUsed);
                        // The remaining count is reported only when there is a per-moon limit.
                        Tell(runtime.Lease.Owner, DefibRules.UsesPerMoon > 0
                            ? $"Employee revived. {DefibRules.Left(RevivesUsed)} of {DefibRules.UsesPerMoon} revives left this moon."
                            : "Employee revived.");
                    }
                    // The revive target and progress are published on the state for this frame;
                    // leaving the defib conditions resets the revive.
                    state.Reviving = runtime.Revive.Target; state.ReviveProgress = runtime.Revive.Progress;
                }
                else runtime.Revive.Reset();
                item.insertedBattery = new Battery(state.Charge <= 0, state.Charge);
            }
            catch (Exception exception)
            {
                // The pilot is read before Release, so the notice goes to whoever was flying when
                // the failure happened. The error stays contained to this drone, and the loop
                // moves on to the next one.
                var pilot = state.Pilot;
                Logger.LogError($"Drone {state.Id} operation failed: {exception}");
                if (running.TryGetValue(state.Id, out var runtime)) Release(state, runtime);
                if (pilot != ulong.MaxValue) Tell(pilot, "Drone operation interrupted. Check the host log.");
            }
        }
    }

    /// <summary>
    /// Finds a shock target near the drone, preferring the previous enemy. It records the target's
    /// network id, the beam end and the full type name of the target on the state.
    /// </summary>
    private void Zap(DroneState state, Transform drone, ulong previous)
    {
        var target = World.ZapTarget(state, drone, previous, out var shockPosition);
        if (target == null) return;
        var height = target.GetNetworkObject();
        state.Zapping = true; state.Enemy = height.NetworkObjectId; state.BeamEnd = shockPosition;
        if (height)
        {
            var dog = height.GetComponentInChildren<MouthDogAI>();
            // Eyeless dogs also take drone damage credited to this drone.
            if (dog is not null) DroneHurtEnemy(dog, state.Id);
        }
        // ShockType holds the full type name, which UpdateZapGun passes to DroneZapGun.Resolve to
        // find the same target on each machine.
        ZapFlea(target); state.ShockType = target.GetType().FullName ?? "";
    }

    /// <summary>
    /// Drives the visible zap gun for one drone from the shared state.
    /// </summary>
    private void UpdateZapGun(GrabbableObject item, DroneMarker marker, DroneState state)
    {
        // The gun stops when the drone is not zapping in mode 0, has no pilot, has a pose more
        // than 0.5 behind PoseClock, or belongs to the local pilot who is not holding zap in the
        // view.
        if (!state.Zapping || state.Mode != 0 || state.Pilot == ulong.MaxValue
            || PoseClock - state.PoseTime > 0.5 || state.Pilot == LocalId && !View.ZapHeld)
        { marker.ZapGun?.Stop(); return; }
        // After a failure, nothing is retried until NextZapRetry, one second later.
        if (Time.unscaledTime < marker.NextZapRetry) return;
        try
        {
            // The gun is created on first use and registered in zapGuns under the drone id.
            marker.ZapGun ??= new DroneZapGun();
            zapGuns[state.Id] = marker.ZapGun;
            IShockableWithGun target = null;
            // The target is found from the spawned network objects by the enemy id in the state;
            // if it is missing, Tick gets null.
            if (state.Zapping && Spawns != null
                && Spawns.SpawnedObjects.TryGetValue(state.Enemy, out var spawned))
                target = DroneZapGun.Resolve(spawned.gameObject, state.ShockType);
            marker.ZapGun.Tick(state, item.transform, target, Player(state.Pilot), View.RenderCamera);
        }
        catch (Exception exception)
        {
            // A failed gun is disposed and dropped, so the next try after the delay builds a new
            // one.
            marker.ZapGun?.Dispose(); marker.ZapGun = null;
            marker.NextZapRetry = Time.unscaledTime + 1;
            Logger.LogError($"Drone {state.Id} zap gun failed: {exception}");
            if (state.Pilot == LocalId) Tip("Zap gun interrupted. Retrying automatically.");
        }
    }

    /// <summary>
    /// Each command gets the next local sequence number. The server runs it at once as its own
    /// client, and other clients send it to the request channel. With no network the command is
    /// dropped.
    /// </summary>
    internal void Submit(Command command) { if (network) { command.Seq = ++sequence; if (Server) Execute(network.LocalClientId, command); else Send(Requests, 0, command); } }

    /// <summary>
    /// Server-side handler for one command. Op values that need no drone are handled first, then
    /// the drone and its runtime are looked up, and the rest go through the switch.
    /// </summary>
    private void Execute(ulong sender, Command c)
    {
        // Rejects unknown senders, invalid input, and any Seq not above the last one accepted:
        // with a last value of 7, a repeated 7 is dropped and 8 is accepted.
        if (!Server || !network.ConnectedClients.ContainsKey(sender) || !Rules.ValidInput(c)
            || sequences.TryGetValue(sender, out var last) && last >= c.Seq) return;
        // The sequence is stored before the player check, so a rejected command still uses up its
        // number.
        sequences[sender] = c.Seq;
        var player = Player(sender);
        if (!player || player.isPlayerDead) return;
        if (c.Op == (byte)Op.IssueTablet) { IssueTablet(player, sender); return; }
        if (c.Op == (byte)Op.ReturnTablet)
        {
            var carried = PilotTabletItem.Carried;
            if (carried is not null && carried.playerHeldBy == player) TakeBackTablet(carried);
            return;
        }
        if (c.Op == (byte)Op.BuyUpgrade) { BuyUpgrade(player, sender, (int)c.Item); return; }
        if (c.Op == (byte)Op.Respec) { Respec(player, sender); return; }
        if (c.Op == (byte)Op.EmptyHatch) { EmptyHatch(player, sender); return; }
        // Every Op below needs both the state and the runtime of the named drone.
        if (!Fleet.TryGetValue(c.Drone, out var state) || !running.TryGetValue(c.Drone, out var runtime)) { Tell(sender, "Drone unavailable."); return; }
        var drone = Item(c.Drone); if (!drone) return;
        switch ((Op)c.Op)
        {
            // ReloadShotgun is accepted but does nothing here.
            case Op.ReloadShotgun: break;
            case Op.HealFull: FinishHeal(state, sender, c.Item); break;
            case Op.MagnetDrop: PlayerLetGo(state, sender); break;
            case Op.Recharge: RechargeEquipment(state, player, sender, c.Item); break;
            case Op.Maintain: MaintainDrone(state, player, sender, c.Item); break;
            case Op.UnlockWorkshop: UnlockWorkshop(player, sender); break;
            case Op.Kamikaze: Kamikaze(state, runtime, sender); break;
            case Op.Unstuck: Unstuck(state, runtime, sender, drone); break;
            case Op.ShovelHit: ShovelHit(state, runtime, player, sender, new Vector3(c.X, c.Y, c.Z)); break;
            // An intercepted save must not vanish: editing drops a preset for custom,
            // and choosing a battery parts the modules it cannot power.
            case Op.Configure:
            case Op.Paint:
                // Configure passes module, bomb and battery-swap checks first, then reloads the
                // appearance before checking the workshop rule. Paint skips all of these and sends
                // null for modules, battery and accessory.
                if (c.Op == (byte)Op.Configure && !ModuleRules.AllEnabled(c.Modules)) { Tell(sender, "The host has turned off one of those modules."); break; }
                if (c.Op == (byte)Op.Configure && !BombRules.Spendable(c.Modules, BombSpent)) { Tell(sender, "The self destruct is spent until the mission ends."); break; }
                if (c.Op == (byte)Op.Configure && ModuleRules.SwapsBattery(c.Battery, Appearance.Battery) && !DroneAppearance.FullyCharged(this))
                { Tell(sender, "Charge the battery fully before swapping it."); break; }
                Appearance.Load(this);
                if (c.Op == (byte)Op.Configure && !WorkshopRules.Allowed(Appearance.WorkshopOpen, c.Modules, c.Battery, Appearance.Modules, Appearance.Battery))
                { Tell(sender, "Unlock the Workshop to build your own loadout. Until then, pick a preset."); break; }
                if (!Appearance.Apply(this, sender, player, c.Item, c.Op == (byte)Op.Configure ? c.Modules : (uint?)null,
                    c.Op == (byte)Op.Configure ? c.Battery : (int?)null, c.Op == (byte)Op.Configure ? c.Accessory : (int?)null))
                    Tell(sender, "Unable to save. Dock the drone and stand near the station.");
                // After any save, the mode is checked again against the modules that may have
                // changed.
                state.Mode = ModuleRules.Select(Appearance.Modules, state.Mode);
                BroadcastFleet(); break;
            case Op.CargoView:
                // The viewer is recorded as open only if the sender asked (Fire) and may access
                // storage. CargoOpen is true while any viewer stays open at this time.
                cargoViewers.Set(state.Id, sender, c.Fire && CanAccessStorage(state, player), Time.unscaledTime);
                state.CargoOpen = cargoViewers.IsOpen(state.Id, Time.unscaledTime);
                break;
            case Op.StoreCargo:
            case Op.RemoveCargo:
                TryAction(state, sender, () => StorageRequest(state, player, sender, c));
                break;
            case Op.Deploy:
            case Op.Pack: Tell(sender, "Launch the drone from the ship terminal."); break;
            case Op.Return:
                // A recall comes from a place where flying is allowed, and from the current pilot
                // or anyone when there is no pilot.
                if (!TabletRules.CanFlyFrom(player.isInHangarShipRoom) || state.Pilot != ulong.MaxValue && state.Pilot != sender) { Tell(sender, "Only the ship operator can recall this drone."); break; }
                if (state.Rebuild > 0) { Tell(sender, BombRules.Rebuilding(state.Rebuild)); break; }
                if (state.Docked || state.Returning) { Tell(sender, "Drone is already docked or returning."); break; }
                BeginReturn(state, runtime, "Drone returning to its charging station.");
                break;
            case Op.Connect:
                // The checks run in order, and the first one that fails explains itself to the
                // sender.
                if (pendingDeposits.Values.Any(p => p.Item1 == state.Id)) { Tell(sender, "Wait for cargo to finish loading."); break; }
                if (!TabletRules.CanFlyFrom(player.isInHangarShipRoom) || !StartOfRound.Instance.shipHasLanded || StartOfRound.Instance.shipIsLeaving) { Tell(sender, TabletRules.Anywhere ? "Land the ship first." : "Pilot from the ship while landed."); break; }
                if (!Docking.Available) { Tell(sender, "Drone station is unavailable."); break; }
                if (!PilotTabletItem.HeldBy(player)) { Tell(sender, "Only the player with the pilot tablet can fly the drone. Take it from the drone station."); break; }
                if (state.Rebuild > 0) { Tell(sender, BombRules.Rebuilding(state.Rebuild)); break; }
                if (state.Returning) { Tell(sender, "Drone is returning to its charging station."); break; }
                if (state.Docked && !DockingRules.CanLaunch(true, false, state.Charge))
                { Tell(sender, $"Drone charging: {BatteryRules.Points(state.Charge, Appearance.Battery)}/{BatteryRules.MaxPoints(Appearance.Battery)} battery points ({DockingRules.ChargeSecondsLeft(state.Charge, BatteryRules.ChargeScale(Appearance.Battery))}s remaining)."); break; }
                if (state.Charge <= 0) { Tell(sender, "Drone is charging."); break; }
                if (Fleet.Values.Any(other => other.Id != state.Id && other.Pilot == sender)) { Tell(sender, "Already piloting another drone."); break; }
                // Acquire fails while another lease holder has the drone.
                if (!runtime.Lease.Acquire(sender, Time.unscaledTime)) { Tell(sender, "Drone is already in use."); break; }
                // When the pilot is inside the facility under the Anywhere rule and a spawn is
                // found, the drone starts at the dock and waits LinkSeconds before the jump done
                // in Step. It gets no launch animation (LaunchElapsed -1).
                if (state.Docked && player.isInsideFactory && TabletRules.Anywhere
                    && World.FacilitySpawn(player.transform.position, drone.transform, out var deployPos, out var deployYaw))
                {
                    state.Docked = false; state.Returning = false; state.Deployed = true;
                    state.Position = Docking.DockPosition; state.Yaw = Docking.DockYaw; state.Pitch = 0;
                    state.Inside = false; state.Epoch++; runtime.LaunchElapsed = -1; runtime.Velocity = Vector3.zero;
                    runtime.LinkLeft = UpgradeRules.LinkSeconds; runtime.LinkSpawn = deployPos; runtime.LinkYaw = deployYaw;
                    Emit(new GameEvent { Kind = UpgradeRules.LinkEvent, Item = state.Id, Client = sender });
                }
                else if (state.Docked)
                {
                    // An ordinary docked launch starts the lift animation at 0. A drone already
                    // flying only gets its pilot reassigned.
                    state.Docked = false; state.Returning = false; state.Deployed = true;
                    state.Position = Docking.DockPosition; state.Yaw = Docking.DockYaw; state.Pitch = 0;
                    state.Inside = false; state.Epoch++; runtime.LaunchElapsed = 0; runtime.Velocity = Vector3.zero;
                }
                // Handheld comes from the command's Fire flag; the lease token is copied for later
                // Release and renew checks.
                state.Pilot = sender; state.Handheld = c.Fire; state.Token = runtime.Lease.Token;
                // Seeds input with the current pose, so the first steering frame does not reset
                // yaw, pitch, mode or lamp to the defaults.
                runtime.LastInput = Time.unscaledTime; runtime.Input = new Command { Yaw = state.Yaw, Pitch = state.Pitch, Mode = state.Mode, Lamp = state.Lamp };
                BroadcastFleet(); break;
            case Op.Ping: PlacePing(state, runtime, player, sender, c, drone.transform); break;
            // Release is honoured only with both the owner and the current token, so an old client
            // session cannot end a newer lease.
            case Op.Release: if (runtime.Lease.Owner == sender && runtime.Lease.Token == c.Token) Release(state, runtime); break;
            default:
                // Every other Op is flight input: it must renew the lease with its token and
                // target a deployed drone that is not returning.
                if (!runtime.Lease.Renew(sender, c.Token, Time.unscaledTime) || !state.Deployed || state.Returning
                    || !TabletRules.CanFlyFrom(player.isInHangarShipRoom)) return;
                runtime.Input = c; runtime.LastInput = Time.unscaledTime;
                state.Yaw = c.Yaw; state.Pitch = c.Pitch; state.Mode = ModuleRules.Select(Appearance.Modules, c.Mode);
                // Fire is cleared for modes whose module is not installed, so the triggers below
                // cannot act on them.
                if (!ModuleRules.Has(Appearance.Modules, c.Mode)) c.Fire = false;
                state.Lamp = c.Lamp;
                // Letting go of fire, or leaving mode 0, ends any shock in progress right away and
                // broadcasts it.
                if (!c.Fire || c.Mode != 0)
                    if (state.Zapping) { EndShock(state); BroadcastFleet(); }
                // These single shots run when the server handles a Rotate with Fire, not in Step's
                // press-edge logic.
                if (c.Op == (byte)Op.Rotate && c.Fire && state.Mode == ShotgunRules.Mode) FireShotgun(state, runtime, sender);
                if (c.Op == (byte)Op.Rotate && c.Fire && state.Mode == ModuleRules.WeedMode) FireWeedKiller(state, runtime, sender);
                if (c.Op == (byte)Op.Rotate && c.Fire && state.Mode == ModuleRules.MagnetMode) PickUpWithMagnet(state, runtime, drone.transform, sender);
                if (c.Op == (byte)Op.Rotate && c.Fire && state.Mode == ModuleRules.HackMode) StartHack(state, drone.transform, sender);
                if (c.Op == (byte)Op.Rotate && c.Fire && state.Mode == ModuleRules.GrappleMode) FireGrapple(state, drone.transform, sender);
                if (c.Op == (byte)Op.Interact && Time.unscaledTime >= runtime.NextInteract)
                {
                    // Interact is throttled to once every 0.4 s per drone.
                    runtime.NextInteract = Time.unscaledTime + 0.4f;
                    TryAction(state, sender, () => Interact(state, runtime, sender));
                }
                break;
        }
    }

    /// <summary>
    /// Runs one action and contains its failure: it logs the error and tells the sender, so the
    /// pilot lease stays in place.
    /// </summary>
    private void TryAction(DroneState state, ulong sender, Action action)
    {
        try { action(); }
        catch (Exception exception) { Logger.LogError($"Drone {state.Id} interaction failed: {exception}"); Tell(sender, "Interaction failed. Drone control is still available."); }
    }

    /// <summary>
    /// Uses the nearest interactable in priority order: active lockpick or hack (reports the time
    /// left), door, entrance, then a modded door trigger.
    /// </summary>
    private void Interact(DroneState state, Runtime runtime, ulong sender)
    {
        if (state.LockDoor != ulong.MaxValue)
        {
            Tell(sender, $"Lockpicking in progress. Movement unlocks in {state.LockRemaining:0.#} seconds.");
            return;
        }
        if (state.Hacking != ulong.MaxValue)
        {
            Tell(sender, $"Hacking in progress. Movement unlocks in {HackRules.Remaining(state.HackProgress, HackSeconds(state.Hacking)):0.#} seconds.");
            return;
        }
        var marker = Marker(state.Id); if (!marker) return;
        var door = World.DoorTarget(state, marker.transform, Rules.DoorRange);
        // Event kind 5 is sent only for unlocked doors.
        if (door) { if (door.isLocked) Tell(sender, "Door is locked."); else Emit(new GameEvent { Kind = 5, Client = sender, Item = door.NetworkObjectId }); return; }
        // A drone holding something on its magnet cannot pass through an entrance.
        if (state.CarryKind != CarryKind.None && World.EntranceTarget(state, marker.transform))
        { Tell(sender, "Drop what the magnet is holding first."); return; }
        if (World.Entrance(state, marker.transform, out var pos, out var yaw, out var inside))
        {
            // Passing an entrance cancels any revive, moves the drone, levels its pitch and bumps
            // Epoch.
            runtime.Revive.Reset(); state.Position = pos; state.Yaw = yaw; state.Pitch = 0; state.Inside = inside; state.Epoch++;
            BroadcastFleet(); return;
        }
        var trigger = World.ModdedDoorTarget(state, marker.transform);
        if (trigger) Press(trigger);
    }
}

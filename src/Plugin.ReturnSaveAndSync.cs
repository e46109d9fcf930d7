/*
 * Runs the host-authoritative side of a drone fleet: releasing, returning and docking drones,
 * dropping their cargo as events, and charging credits for workshop and upgrade purchases.
 * BroadcastFleet first copies the host's config values into the shared rule classes, then sends
 * one numbered Fleet snapshot to each client that has joined the ship. ReceiveFleet on clients
 * checks each snapshot and replaces the local fleet and rules with it. UpdateSpatial runs on every
 * peer and turns a drone's DroneState into its item's transform, lights, audio and legs, and
 * places its cargo. The sentinel ulong.MaxValue means "nobody" for pilot, enemy, reviving and
 * healing ids.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace UtilityDrone;

public sealed partial class Plugin : BaseUnityPlugin
{
    internal void Press(InteractTrigger trigger)
    {
        // Does nothing without a local player or an interactable trigger that has an onInteract
        // event; the local player is passed as the interacting player.
        if (!Local || !trigger || !trigger.interactable || trigger.onInteract == null) return;
        // An exception from the trigger's handlers is reported rather than thrown, so one failing
        // trigger cannot break the drone update that called Press.
        try { trigger.onInteract.Invoke(Local); }
        catch (Exception error) { Report("Drone press on " + trigger.name + " failed", error); }
    }

    private void Drop(DroneState s, ulong id, Vector3? dropAt = null)
    {
        // By default the item lands 0.65 ahead of the drone along its yaw and 0.35 below it; with
        // yaw 90 the forward vector is (1,0,0), so the drop point is Position + (0.65, -0.35, 0).
        Vector3 position = dropAt ?? s.Position + Quaternion.Euler(0f, s.Yaw, 0f) * Vector3.forward * 0.65f + Vector3.down * 0.35f;
        // The clamp depends on where the drone is, not on the drop point, so a drone inside the
        // ship cannot drop an item through a wall.
        if (InShip(s.Position))
        {
            // Each axis is kept 0.4 inside the inner room bounds, so a point 1 past max.x ends up
            // at max.x - 0.4.
            Bounds b = StartOfRound.Instance.shipInnerRoomBounds.bounds;
            position = new Vector3(Mathf.Clamp(position.x, b.min.x + 0.4f, b.max.x - 0.4f),
                Mathf.Clamp(position.y, b.min.y + 0.4f, b.max.y - 0.4f),
                Mathf.Clamp(position.z, b.min.z + 0.4f, b.max.z - 0.4f));
        }
        // The drop is emitted as an event, and InShip is worked out again for the final, possibly
        // clamped, position.
        Emit(new GameEvent { Kind = 1, Item = id, Position = position, Inside = s.Inside, InShip = InShip(position) });
        BroadcastFleet();
    }

    /// <summary>
    /// Loops over a snapshot of Cargo, so changes to the list during the drops cannot break the
    /// enumeration.
    /// </summary>
    private void UnloadAll(DroneState s) { foreach (ulong id in s.Cargo.ToArray()) Drop(s, id); }

    private void Pack(DroneState s)
    {
        // A drone that is being rebuilt is left alone and not docked.
        if (s.Rebuild > 0f) return;
        DisarmBomb(s); CancelLockpick(s);
        // Only a drone that has a runtime entry in running has pilot, input and revive state to
        // clear.
        if (running.TryGetValue(s.Id, out Runtime runtime)) Release(s, runtime);
        Docking.Dock(s);
    }

    /// <summary>Sends a drone back to its station and tells its pilot why.</summary>
    private void BeginReturn(DroneState state, Runtime runtime, string message)
    {
        // The pilot is read first because Release resets state.Pilot to the none sentinel.
        ulong pilot = state.Pilot;
        CancelLockpick(state);
        Release(state, runtime);
        DisarmBomb(state);
        Docking.StartReturn(state, true);
        // A drone with no pilot gets no message, but the fleet is still broadcast so clients see
        // the return.
        if (pilot != ulong.MaxValue) Tell(pilot, message);
        BroadcastFleet();
    }

    /// <summary>Host only: docks every drone and settles its cargo before the
    /// ship leaves.</summary>
    internal void DockForDeparture()
    {
        // Only the host changes fleet state; clients learn the result through the broadcast at the
        // end.
        if (!Server) return;
        // Every drone is packed before any visual is updated, so the second loop places each item
        // at its docked pose.
        foreach (DroneState state in Fleet.Values) Pack(state);
        foreach (DroneState state in Fleet.Values)
        {
            GrabbableObject item = Item(state.Id);
            if (item) UpdateSpatial(item);
        }
        CargoIds();
        // Iterates over a copy of cargoOwners; each entry holds the carrying drone state and its
        // slot, and cargo whose item no longer exists is skipped.
        foreach (var owner in cargoOwners.ToArray())
            if (Item(owner.Key)) PositionCargo(Item(owner.Key), owner.Value.Item1, owner.Value.Item2);
        BroadcastFleet();
    }

    /// <summary>
    /// Does nothing for an id that is not in the fleet; otherwise all of that drone's cargo is
    /// dropped beside it.
    /// </summary>
    internal void ReleaseDuplicateCargo(ulong id) { if (Fleet.TryGetValue(id, out DroneState state)) UnloadAll(state); }

    private void EndShock(DroneState s)
    {
        // Clears the shock fields on the shared state and stops the local zap gun too, so state
        // and visuals stay in step.
        s.Zapping = false; s.Enemy = ulong.MaxValue; s.ShockType = "";
        if (zapGuns.TryGetValue(s.Id, out DroneZapGun gunWhenEnded)) gunWhenEnded.Stop();
    }

    internal void EndLocalShock(ulong id)
    {
        // Stops only the local zap gun effect and leaves the drone's shared state as it is.
        if (zapGuns.TryGetValue(id, out DroneZapGun gun)) gun.Stop();
    }

    private void Release(DroneState s, Runtime runtime)
    {
        // Returns the drone to an unpiloted idle state: shock, spraying, input, lease, revive,
        // healing, carry, hack and grapple are all cleared.
        EndShock(s); s.Spraying = false;
        runtime.Lease.Release(); runtime.Revive.Reset();
        runtime.Input.Fire = false; runtime.UseDown = false;
        // Pilot, Reviving and Healing go back to the ulong.MaxValue sentinel and revive progress
        // goes back to zero.
        s.Pilot = ulong.MaxValue; s.Reviving = ulong.MaxValue; s.ReviveProgress = 0f; s.Healing = ulong.MaxValue;
        ClearCarry(s); ClearHack(s); ReleaseGrapple(s);
    }

    private void UpdateCargoViewers()
    {
        // A viewer is kept only while its client is connected, its player is alive, the drone
        // still exists and CanAccessStorage allows that player.
        cargoViewers.Prune(Time.unscaledTime, (drone, client) => network && network.ConnectedClients.ContainsKey(client) &&
            Player(client) is PlayerControllerB player && player && !player.isPlayerDead && Fleet.TryGetValue(drone, out DroneState state) && CanAccessStorage(state, player));
        // CargoOpen is stored on each drone's state, so it travels with the fleet snapshot to
        // clients.
        foreach (DroneState s in Fleet.Values) s.CargoOpen = cargoViewers.IsOpen(s.Id, Time.unscaledTime);
    }

    internal void UpdateSpatial(GrabbableObject item)
    {
        DroneMarker spatial = DroneMarker.Of(item);
        // The shotgun is ticked with the pitch after View.LocalLook has adjusted it, and only
        // while the shotgun module is installed and modules are not switched off for this drone.
        if (spatial && Fleet.TryGetValue(item.NetworkObjectId, out DroneState posedState))
        {
            float headedYaw = posedState.Yaw, headedPitch = posedState.Pitch;
            View.LocalLook(posedState.Id, ref headedYaw, ref headedPitch);
            DroneShotgun.For(spatial).Tick(posedState, ModuleRules.Has(Appearance.Modules, ShotgunRules.Mode) && !ModulesOff(posedState), headedPitch);
        }

        // A drone whose modules are switched off is shown with an empty module mask (0u) instead
        // of the installed modules.
        if (spatial) spatial.ApplyModules(Fleet.TryGetValue(item.NetworkObjectId, out DroneState moduleState) && ModulesOff(moduleState) ? 0u : Appearance.Modules);
        if (spatial) spatial.ApplyPaint(Appearance.Body, Appearance.Chassis);
        if (spatial) spatial.ApplyBattery(Appearance.Battery);
        if (spatial) spatial.AnimateCargo(!item.isHeld && Fleet.TryGetValue(item.NetworkObjectId, out DroneState cargoState) && cargoState.CargoOpen);
        // Flying and docked drones are posed from fleet state; every other case falls to the reset
        // branch below.
        if (spatial && Fleet.TryGetValue(item.NetworkObjectId, out DroneState state) && (state.Deployed || state.Docked))
        {
            // A held drone is left where the player holds it; only its charge display is updated.
            if (!item.isHeld)
            {
                DroneMarker visual = spatial;
                bool vanished = HealthRules.Vanished(state.Returning, state.Inside, state.Health);
                if (visual.Motor)
                {
                    // The motor plays only while the drone is deployed and not vanished, and it is
                    // stopped as soon as either condition fails.
                    if (state.Deployed && !vanished && !visual.Motor.isPlaying) visual.Motor.Play();
                    if ((!state.Deployed || vanished) && visual.Motor.isPlaying) visual.Motor.Stop();
                }
                // Docked drones use the raw pose, returning drones the docking return path, and
                // flying drones a smoothed follow of the pose driven by PoseClock.
                VisualPose renderedPose = state.Docked
                    ? RenderPose(state)
                    : state.Returning
                        ? Docking.ReturnProgress(RenderPose(state))
                        : FlightVisual.Body.Follow(RenderPose(state), PoseClock, 1.25f, 18f);
                // When a station is available a docked drone snaps to the dock position, whatever
                // its stored pose says.
                item.transform.position = state.Docked && Docking.Available
                    ? Docking.DockPosition
                    : new Vector3(renderedPose.X, renderedPose.Y, renderedPose.Z);
                // Marks the item as landed and unparented so the item's own falling logic does not
                // move it off the pose written here.
                item.parentObject = null;
                item.fallTime = 1f;
                item.hasHitGround = item.reachedFloorTarget = true;
                // Colliders become triggers while the drone is returning and go back to solid
                // otherwise.
                foreach (Collider collider in item.propColliders) if (collider) collider.isTrigger = state.Returning;
                float headYaw = renderedPose.Yaw, headPitch = renderedPose.Pitch;
                View.LocalLook(state.Id, ref headYaw, ref headPitch);
                // Docked drones take the station rotation; other drones lean from their heading,
                // and only a deployed, undocked drone passes true to Lean.
                item.transform.rotation = state.Docked && Docking.Available
                    ? DockedRotation(state)
                    : visual.Lean(item.transform.position, headYaw, state.Deployed && !state.Docked);
                if (visual.Motor)
                {
                    visual.Motor.volume = FlightRules.MotorVolume(visual.MotorThrottle);
                    visual.Motor.pitch = FlightRules.MotorPitch(visual.MotorThrottle);
                }
                visual.AimCamera(state.Deployed ? headPitch : 0f);
                visual.LastEpoch = state.Epoch;
                visual.WasDeployed = true;
                visual.ChargeApplied = true;
                // A posed drone cannot be grabbed by players or enemies.
                item.grabbable = false; item.grabbableToEnemies = false;
                item.isBeingUsed = false;
                item.isInFactory = state.Inside;
                item.isInElevator = item.isInShipRoom = InShip(state.Position);
                // With no station the horizontal distance is NaN, and that is what LegsDown
                // receives in this case; the vertical value passed is the height above the dock.
                Vector3 toDock = Docking.Available ? Docking.DockPosition - item.transform.position : new Vector3(float.NaN, 0, 0);
                visual.AnimateLegs(DockingRules.LegsDown(state.Deployed, state.Docked, state.Returning, new Vector2(toDock.x, toDock.z).magnitude, -toDock.y));
                visual.SpinRotors(state.Deployed);
                // The lamp stays off once night vision is owned, and it also needs a deployed
                // drone with its lamp switched on and some charge.
                visual.Lamp.enabled = !UpgradeRules.NightVisionOwned && state.Deployed && state.Lamp && state.Charge > 0f;
                visual.SetHeadlightLit(visual.Lamp.enabled);
                visual.SetNavLit(DetailRules.NavLit(state.Deployed && state.Charge > 0f, Time.unscaledTime));
                visual.SetRecordingLit(DetailRules.RecordingLit(state.Deployed && state.Pilot != ulong.MaxValue && state.Charge > 0f, Time.unscaledTime));
                visual.Lamp.transform.rotation = Quaternion.Euler(headPitch, headYaw, 0f);
                visual.WearEffect?.Swing(item.transform, visual.Lamp, visual.HeadlightPosition);
                bool alive = state.Charge > 0f;
                visual.UpdateReviveAudio(alive && state.Mode == DefibRules.Mode && state.Pilot != ulong.MaxValue, state.Reviving);
                DroneDefibrillator.For(visual).Tick(ModuleRules.Has(Appearance.Modules, DefibRules.Mode) && !ModulesOff(state), state.Reviving == ulong.MaxValue ? 0f : state.ReviveProgress);
                // Docked beacons stay lit; otherwise the beacon is lit for the first quarter of
                // each PoseClock second, so 3.2 is lit and 3.6 is dark.
                bool blink = state.Docked || PoseClock % 1.0 < 0.25;
                // The two flags split a docked drone into still charging (charge below 1) and
                // full.
                visual.SetBeaconLit(blink, state.Docked && state.Charge < 1f, state.Docked && state.Charge >= 1f);
                // The low-battery warning can be triggered only for a live, deployed drone that is
                // not returning, and the timer decides when it is due.
                if (visual.WarningTimer.Due(alive && state.Deployed && !state.Returning, state.Charge, PoseClock) && visual.Warning) visual.Warning.Play();
                // The warning is stopped as soon as the charge is no longer low, so it does not
                // finish a cycle after the drone has recharged.
                if (!BatteryWarning.Low(alive, state.Charge) && visual.Warning && visual.Warning.isPlaying) visual.Warning.Stop();
                visual.Beam.enabled = false;
                UpdateZapGun(item, visual, state);
                if (vanished) DroneVanish.Hide(item);
                else DroneVanish.Show(item);
            }
            else
            {
                // On clients a held drone shows its charge from the host's fleet state.
                if (!Server) ShowCharge(item, state.Charge);
            }
        }
        else
        {
            // Reached by drones that are neither deployed nor docked, items without a marker and
            // items not in the fleet; all flight audio, lights and the zap gun are shut down.
            DroneMarker gone = DroneMarker.Of(item);
            // The item is shown again in every case, so a drone hidden while vanished reappears
            // once it leaves the fleet or lands.
            DroneVanish.Show(item);
            if (gone is not null)
            {
                if (gone.Motor && gone.Motor.isPlaying) gone.Motor.Stop();
                if (gone.Warning && gone.Warning.isPlaying) gone.Warning.Stop();
                gone.WarningTimer.Reset();
                gone.UpdateReviveAudio(false, ulong.MaxValue);
                gone.SetBeaconLit(false, false, false);
                gone.Lamp.enabled = false; gone.SetHeadlightLit(false); gone.SetRecordingLit(false); gone.SetNavLit(false); gone.Beam.enabled = false;
                gone.ZapGun?.Dispose(); gone.ZapGun = null; gone.NextZapRetry = 0f;
                // The zap gun is disposed and dropped from the lookup, so a new one is built the
                // next time the drone flies.
                zapGuns.Remove(item.NetworkObjectId);
                item.grabbableToEnemies = item.grabbable = false;
                if (Fleet.TryGetValue(item.NetworkObjectId, out DroneState goneState))
                {
                    // A drone being rebuilt is parked at its stored position and counts as inside
                    // the ship and outside the factory.
                    if (goneState.Rebuild > 0f && !item.isHeld)
                    {
                        item.transform.position = goneState.Position;
                        item.parentObject = null;
                        item.fallTime = 1f;
                        item.hasHitGround = item.reachedFloorTarget = true;
                        item.isInFactory = false;
                        item.isInElevator = item.isInShipRoom = true;
                        gone.WasDeployed = false;
                    }
                    // Clients apply the charge once for a new marker and again after each flight,
                    // so the value is not pushed on every frame.
                    if (!Server && (!gone.ChargeApplied || gone.WasDeployed)) ShowCharge(item, goneState.Charge);
                    gone.ChargeApplied = true;
                    // Once, after a flight ends on a client, the unheld item is placed at the last
                    // synced position so it does not stay where the smoothed pose left it.
                    if (gone.WasDeployed && !Server && !item.isHeld)
                    {
                        item.transform.position = goneState.Position;
                        item.parentObject = null;
                        item.isInFactory = goneState.Inside;
                        item.isInElevator = item.isInShipRoom = InShip(goneState.Position);
                        item.fallTime = 1f;
                        item.hasHitGround = item.reachedFloorTarget = true;
                    }
                    gone.WasDeployed = false;
                }
            }
        }
        if (spatial)
        {
            // Uses the fleet charge for a known drone, otherwise the item's inserted battery, and
            // otherwise shows a full meter (1).
            float battery = Fleet.TryGetValue(item.NetworkObjectId, out DroneState meterState) ? meterState.Charge :
                item.insertedBattery != null ? item.insertedBattery.charge : 1f;
            spatial.UpdateBatteryMeter(battery);
        }
        // Cargo items follow their carrying drone every time their own item is updated.
        if (cargoOwners.TryGetValue(item.NetworkObjectId, out var owner))
            PositionCargo(item, owner.Item1, owner.Item2);
    }

    private void PositionCargo(GrabbableObject item, DroneState drone, int slot)
    {
        // Cargo that is in a belt bag and not held goes to the bag and is not hung under the
        // drone.
        if (!item.isHeld && InBeltBag(item.NetworkObjectId)) { StashInBag(item); return; }
        // Slot 0 hangs 0.07 to the drone's left and every other slot 0.07 to its right, both 0.12
        // below; at yaw 0 slot 0 sits at Position + (-0.07, -0.12, 0).
        Vector3 world = drone.Position + Quaternion.Euler(0f, drone.Yaw, 0f) *
            new Vector3(slot == 0 ? -0.07f : 0.07f, -0.12f, 0f);
        item.transform.position = world;
        // The floor target is stored in the parent's local space, because it is read relative to
        // the item's parent.
        Vector3 local = item.transform.parent ? item.transform.parent.InverseTransformPoint(world) : world;
        item.targetFloorPosition = item.startFallingPosition = local;
        if (!item.isHeld) { item.fallTime = 1f; item.reachedFloorTarget = item.hasHitGround = true; }
        item.isInFactory = drone.Inside;
        // The current pilot is remembered so that later ship-state updates can be credited to that
        // player.
        if (drone.Pilot != ulong.MaxValue) lastPilot = drone.Pilot;
        // Cargo counts as in the ship while its drone is being rebuilt or is inside the ship
        // bounds.
        SetShipState(item, drone.Rebuild > 0f || InShip(drone.Position));
    }

    internal void SetShipState(GrabbableObject item, bool inShip, PlayerControllerB? dropper = null)
    {
        // The player used is the dropper if given, else the last pilot, else the local player;
        // with none of them the two flags are set directly.
        PlayerControllerB player = dropper ? dropper : Player(lastPilot) ?? Local;
        if (player) player.SetItemInElevator(inShip, inShip, item);
        else item.isInShipRoom = item.isInElevator = inShip;
    }

    internal void PrepareSave()
    {
        // Runs only on the host and only while the ship is in orbit between moons.
        if (!Server || !StartOfRound.Instance || !StartOfRound.Instance.inShipPhase) return;
        DockForDeparture(); RefreshShotgunAmmoCounts();
        // Every drone drops its cargo before the game saves; each drop is an
        // event that every client applies through its usual path.
        foreach (DroneState s in Fleet.Values) { UnloadAll(s); Marker(s.Id); }
        // Runs after every drone has been unloaded, with no player and the none sentinel as
        // sender.
        EmptyHatch(null, ulong.MaxValue);
    }

    private void UnlockWorkshop(PlayerControllerB? player, ulong sender)
    {
        // Appearance is reloaded first, so the checks below see the saved workshop and
        // customization state.
        Appearance.Load(this);
        // A workshop that is already open is not charged again; the broadcast just resyncs
        // clients.
        if (Appearance.WorkshopOpen) { BroadcastFleet(); return; }
        if (!player || player.isPlayerDead || !DroneStation.IsOwned || !DroneAppearance.CanCustomize(this)) return;
        int price = WorkshopRules.Price;
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (!terminal || terminal.groupCredits < price) { Tell(sender, WorkshopRules.NeedCredits(price)); return; }
        // Credits are taken only after the price check and then sent to all clients through the
        // terminal's RPC.
        terminal.groupCredits = Math.Max(0, terminal.groupCredits - price);
        terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
        Appearance.UnlockWorkshop(this);
        BroadcastFleet();
    }

    private void BuyUpgrade(PlayerControllerB? player, ulong sender, int id)
    {
        Appearance.Load(this);
        if (!player || player.isPlayerDead || !DroneStation.IsOwned) return;
        if (!DroneAppearance.CanCustomize(this)) { Tell(sender, "Dock the drone to buy upgrades."); return; }
        // A null result means the upgrade cannot be bought; the fleet is rebroadcast so the
        // requester's view resyncs.
        int[]? levels = UpgradeRules.Bought(UpgradeRules.Levels, id);
        if (levels is null) { BroadcastFleet(); return; }
        int price = UpgradeRules.All[id].Price;
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (!terminal || terminal.groupCredits < price) { Tell(sender, UpgradeRules.NeedCredits(price)); return; }
        // The levels are saved before credits are taken, so a failed save leaves the group's
        // credits untouched.
        if (!Appearance.SaveUpgrades(this, levels)) { Tell(sender, "The upgrade could not be saved."); return; }
        terminal.groupCredits = Math.Max(0, terminal.groupCredits - price);
        terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
        BroadcastFleet();
    }

    /// <summary>Sells back every bought upgrade and credits the refund.</summary>
    private void Respec(PlayerControllerB? player, ulong sender)
    {
        Appearance.Load(this);
        if (!player || player.isPlayerDead || !DroneStation.IsOwned) return;
        if (!DroneAppearance.CanCustomize(this)) { Tell(sender, "Dock the drone to buy upgrades."); return; }
        int[] levels = UpgradeRules.Levels;
        if (!UpgradeRules.AnyBought(levels)) { BroadcastFleet(); return; }
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (!terminal) return;
        // The refund is worked out from the levels read before the reset, because the save below
        // zeroes every level.
        int refund = UpgradeRules.Refund(levels);
        if (!Appearance.SaveUpgrades(this, new int[UpgradeRules.All.Length])) { Tell(sender, "The upgrades could not be saved."); return; }
        // Modules that were only available through the refunded upgrades may now be disabled, so
        // they are removed.
        Appearance.RemoveDisabled(this);
        // The sum is done in long and capped at int.MaxValue, so 2,147,483,000 credits plus a
        // 1,000 refund gives int.MaxValue rather than a negative total.
        terminal.groupCredits = (int)Math.Min(int.MaxValue, (long)terminal.groupCredits + refund);
        terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
        Tell(sender, UpgradeRules.RespecText(refund));
        BroadcastFleet();
    }

    /// <summary>Binds the host's battery cost entries, the defibrillator cost,
    /// the flight cost and the recharge speed.</summary>
    private void BindCostConfig()
    {
        // One float entry per CostRules key, each limited to between 0 and CostRules.MaxPoints.
        costConfigs = new ConfigEntry<float>[CostRules.Count];
        for (int i = 0; i < CostRules.Count; i++)
            costConfigs[i] = Moved(Config, "Battery", CostRules.Keys[i], CostRules.Defaults[i],
                new ConfigDescription(CostRules.Descriptions[i], new AcceptableValueRange<float>(0f, CostRules.MaxPoints)), "Battery Costs", CostRules.Keys[i]);
        defibCostConfig = Moved(Config, "Battery", "DefibrillatorPerRevive", DefibRules.DefaultCostPoints,
            new ConfigDescription("Host: battery points one revive costs, from 25 to 100.", new AcceptableValueRange<int>(DefibRules.MinCostPoints, DefibRules.MaxCostPoints)), "Defibrillator", "BatteryCost");
        flightCostConfig = Moved(Config, "Battery", "FlightCost", CostRules.DefaultFlight,
            new ConfigDescription("Host: how fast flying drains the battery. 1 is normal, 0 makes flight free and 5 drains five times as fast. Zapping and module costs are separate.", new AcceptableValueRange<float>(CostRules.MinFlight, CostRules.MaxFlight)), "Battery Costs", "FlightCost");
        rechargeSpeedConfig = Moved(Config, "Battery", "ChargingSpeed", DockingRules.DefaultRechargeSpeed,
            new ConfigDescription($"Host: how fast the drone recharges on its station. 1 is normal, 2 charges twice as fast and 0.5 half as fast ({0.1f} to {5f}).", new AcceptableValueRange<float>(DockingRules.MinRechargeSpeed, DockingRules.MaxRechargeSpeed)), "Battery", "RechargeSpeed");
        // A later change to the recharge speed reaches DockingRules at once on the host; clients
        // get it from the next snapshot.
        rechargeSpeedConfig.SettingChanged += (_, _) => { if (Server) DockingRules.RechargeSpeed = rechargeSpeedConfig.Value; };
        ApplyCostConfig();
    }

    private void ApplyCostConfig()
    {
        for (int i = 0; i < costConfigs.Length; i++) CostRules.SetPoints(i, costConfigs[i].Value);
        // Flight and recharge entries are applied only once they are bound.
        if (flightCostConfig is not null) CostRules.Flight = flightCostConfig.Value;
        if (rechargeSpeedConfig is not null) DockingRules.RechargeSpeed = rechargeSpeedConfig.Value;
    }

    /// <summary>Host only: resets bought modules, keeping upgrades when so
    /// configured, and reselects each drone's mode from what is left.</summary>
    internal void ResetModulePurchases()
    {
        if (!Server) return;
        Appearance.ResetPurchases(this, keepUpgradesConfig is not null && keepUpgradesConfig.Value);
        foreach (DroneState state in Fleet.Values) state.Mode = ModuleRules.Select(Appearance.Modules, state.Mode);
        BroadcastFleet();
    }

    private void BroadcastFleet()
    {
        // Only the host broadcasts, and only while networking is up.
        if (!network || !Server) return;
        // Config values are copied into the shared rule classes on every broadcast, so each
        // snapshot carries the current host settings.
        StorePrice = priceConfig.Value;
        DroneItem.ApplyPrice(StorePrice);
        Rules.CargoLimit = cargoConfig.Value;
        MagnetRules.CarrySpeed = MagnetRules.SpeedAfterSlowdown(carrySpeedConfig.Value);
        ApplyGrappleConfig();
        ModuleRules.Disabled = DisabledModulesConfig();
        ModuleRules.Capacity = maxModulesConfig.Value;
        WorkshopRules.Price = workshopPriceConfig.Value;
        ApplyDefibConfig();
        ApplyCostConfig(); ApplyHealthConfig(); ApplyMaintenanceConfig();
        // When removing disabled modules changed anything, each drone picks a mode again from the
        // modules that are left.
        if (Appearance.RemoveDisabled(this))
            foreach (DroneState state in Fleet.Values) state.Mode = ModuleRules.Select(Appearance.Modules, state.Mode);
        // Frame is incremented before the send; clients drop any snapshot whose frame is not newer
        // than the last one they applied.
        var authority = new Fleet { Frame = ++frame, Drones = Fleet.Values.ToArray(), Price = StorePrice,
            CargoLimit = Rules.CargoLimit, DisabledModules = ModuleRules.Disabled, MaxModules = ModuleRules.ConfiguredCapacity, BothSides = UpgradeRules.BothSides, WorkshopPrice = WorkshopRules.Price, WorkshopUnlocked = Appearance.WorkshopUnlocked,
            DefibUses = DefibRules.UsesPerMoon, DefibCost = DefibRules.CostPoints, Costs = CostRules.All(), FlightCost = CostRules.Flight,
            RechargeSpeed = DockingRules.RechargeSpeed, HealthEnabled = HealthRules.Enabled, CarrySpeed = MagnetRules.CarrySpeed, GrappleRange = GrappleRules.Range,
            GrapplePounds = GrappleRules.MaxItemPounds, KitPrice = MaintenanceRules.Price,
            Upgrades = UpgradeRules.Levels, RevivesUsed = RevivesUsed };
        Docking.AddToSnapshot(authority);
        authority.Stored = HatchItems.ToArray();
        authority.Modules = Appearance.Modules; authority.Battery = Appearance.Battery;
        authority.BombSpent = BombSpent;
        authority.BodyPaint = Appearance.Body; authority.ChassisPaint = Appearance.Chassis;
        authority.Accessory = Appearance.Accessory;
        // Only clients that have joined the ship get the snapshot; clients still loading in are
        // skipped until they join.
        foreach (ulong client in JoinedClients()) Send(States, client, authority);
    }

    private List<ulong> JoinedClients()
    {
        // The same list is cleared and returned on every call, so a caller must not keep it across
        // calls.
        joinedClients.Clear();
        if (!network) return joinedClients;
        StartOfRound round = StartOfRound.Instance;
        foreach (ulong client in network.ConnectedClientsIds)
        {
            // The host never sends to itself.
            if (client == network.LocalClientId) continue;
            if (Rules.JoinedShip(round ? round.ClientPlayerList : null, client))
            {
                // A wait time is logged once, when a client that was seen loading finally joins.
                if (joiningSince.TryGetValue(client, out float waitingSince))
                {
                    joiningSince.Remove(client);
                    Logger.LogInfo($"Client {client} joined the ship; drone traffic started after {Time.unscaledTime - waitingSince:0.0} s of loading.");
                }
                joinedClients.Add(client);
            }
            else if (!joiningSince.ContainsKey(client))
            {
                joiningSince[client] = Time.unscaledTime;
                Logger.LogInfo($"Client {client} is still loading in; drone traffic waits until they join the ship.");
            }
        }
        return joinedClients;
    }

    private void ReceiveFleet(ulong sender, FastBufferReader reader)
    {
        // Clients accept fleet snapshots only from the server, never from another client.
        if (!network || Server || sender != NetworkManager.ServerClientId) return;
        Fleet state = Read<Fleet>(reader, PacketCodec.Maximum);
        // The snapshot is rejected whole if the protocol does not match, the frame is not newer,
        // there are more than 128 drones, or any drone has a non-finite charge, missing or
        // oversized cargo, a mode outside -1 to CatalogSize - 1, or invalid ammo.
        if (state is { Protocol: PacketCodec.Protocol } && state.Frame > lastFrame && state.Drones is not null && state.Drones.Length <= 128
            && !state.Drones.Any(s => s is null || !Rules.Finite(s.Charge) || s.Cargo is null || s.Cargo.Length > Rules.MaxCargoSlots || s.Mode < -1 || s.Mode >= ModuleRules.CatalogSize || !ShotgunRules.ValidAmmo(s.Shells)))
        {
            if (!receivedFleet) Logger.LogInfo($"Drone state synchronization established with host: {state.Drones.Length} drones.");
            receivedFleet = true;
            Docking.Receive(state.StationId, state.StationOffset, state.StationRotation);
            ModuleRules.Capacity = state.MaxModules;
            Appearance.Receive(state.BodyPaint, state.ChassisPaint, state.Modules, state.Battery, state.WorkshopUnlocked, state.Accessory);
            BombSpent = state.BombSpent;
            HatchItems = state.Stored;
            lastFrame = state.Frame;
            // Cargo viewers are cleared and the fleet is rebuilt from the snapshot, so drones
            // absent from it disappear on this client.
            cargoViewers.Clear();
            Fleet.Clear(); foreach (DroneState drone in state.Drones) Fleet[drone.Id] = drone;
            // The price is kept between 100 and 1000, so a sent 1500 becomes 1000.
            StorePrice = Mathf.Clamp(state.Price, 100, 1000);
            Rules.CargoLimit = state.CargoLimit;
            ModuleRules.Disabled = state.DisabledModules;
            WorkshopRules.Price = state.WorkshopPrice;
            DefibRules.UsesPerMoon = state.DefibUses; DefibRules.CostPoints = state.DefibCost;
            CostRules.SetAll(state.Costs); CostRules.Flight = state.FlightCost;
            DockingRules.RechargeSpeed = state.RechargeSpeed;
            HealthRules.Enabled = state.HealthEnabled;
            MagnetRules.CarrySpeed = state.CarrySpeed;
            GrappleRules.Range = state.GrappleRange; GrappleRules.MaxItemPounds = state.GrapplePounds;
            MaintenanceRules.Price = state.KitPrice;
            UpgradeRules.SetLevels(state.Upgrades);
            UpgradeRules.BothSides = state.BothSides;
            MaintenanceKitItem.ApplyPrice(MaintenanceRules.Price);
            RevivesUsed = state.RevivesUsed;
            DroneItem.ApplyPrice(StorePrice);
        }
    }

    private void ReceiveCommand(ulong sender, FastBufferReader reader)
    {
        // Only the host runs commands; the read is capped at 2048 bytes and a null result is
        // ignored.
        if (!Server) return;
        Command command = Read<Command>(reader, 2048);
        if (command is not null) Execute(sender, command);
    }

    /// <summary>Returns the spray paint effect of a drone, creating it on first use.</summary>
    private DroneSprayPaint SprayFor(ulong id)
    {
        if (!sprayPaint.TryGetValue(id, out DroneSprayPaint paint)) sprayPaint.Add(id, paint = new DroneSprayPaint());
        return paint;
    }

    private void TickSprayPaint()
    {
        // Effects are created only through SprayFor, so with none created there is nothing to
        // tick.
        if (sprayPaint.Count == 0) return;
        // Iterates over a copy in sprayPass, so entries can be removed from sprayPaint inside the
        // loop.
        sprayPass.Clear(); sprayPass.AddRange(sprayPaint);
        foreach (KeyValuePair<ulong, DroneSprayPaint> entry in sprayPass)
        {
            // The effect is disposed once its drone leaves the fleet or its item no longer exists.
            if (!Fleet.TryGetValue(entry.Key, out DroneState state) || !Item(entry.Key))
            {
                entry.Value.Dispose(); sprayPaint.Remove(entry.Key); continue;
            }
            // Spraying needs CanSpray with a pose under 0.5 seconds old, the paint mode selected
            // and the drone not held by a player.
            bool spraying = Rules.CanSpray(state.Deployed, state.Charge, state.Pilot, PoseClock - state.PoseTime < 0.5, state.Spraying, state.Mode)
                && state.Mode == ModuleRules.PaintMode && !Item(entry.Key).isHeld;
            entry.Value.Tick(spraying, RenderPose(state));
        }
    }

}

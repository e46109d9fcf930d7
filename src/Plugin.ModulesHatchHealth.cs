/*
 * Drives a drone's optional modules: the grenade launcher, the trap hacker, the station storage
 * hatch, the healing beam, drone health and creature hazards, the lightning rod and the loot
 * X-ray. Host-side steps change a DroneState, then Emit a GameEvent and call BroadcastFleet so
 * every machine sees the new state. Apply methods handle those events on each client, and Tick
 * methods update each drone marker's module visuals every frame. A module counts as enabled only
 * when Appearance.Modules includes it and ModulesOff is false for that drone. The hatch code
 * shares hatchOwned: HatchIds fills it, and PositionHatchItems and InBeltBag read whatever it last
 * held.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace UtilityDrone;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Host step for one shot. CanFire checks every gate at once: mode, deployment, return, busy,
    /// charge, reload and ammo. On success the shot uses one grenade and some charge, restarts the
    /// reload, and tells all clients where the grenade leaves from.
    /// </summary>
    private void FireGrenade(DroneState state)
    {
        if (!GrenadeRules.CanFire(Appearance.Modules, state.Mode, state.Deployed, state.Returning, state.Busy, state.Charge, state.GrenadeReload, state.Grenades))
        {
            return;
        }
        // The count drops before the reload is chosen, so the last shot sets no reload. For
        // example, 1 grenade becomes 0, so GrenadeReload is 0 rather than ReloadSeconds.
        state.Grenades--;
        state.Charge = Spend(state.Charge, GrenadeRules.AfterShot(state.Charge));
        state.GrenadeReload = state.Grenades > 0 ? GrenadeRules.ReloadSeconds : 0f;
        Vector3 muzzle = DroneGrenadeLauncher.Muzzle(state.Position, state.Yaw);
        // Direction carries a velocity, not a unit vector: the drone's aim applied to forward,
        // scaled by LaunchSpeed. ApplyGrenade checks the length of this vector.
        Emit(new GameEvent { Kind = PacketKind.GrenadeFired, Item = state.Id, Position = muzzle, Direction = World.Aim(state) * Vector3.forward * GrenadeRules.LaunchSpeed, Inside = state.Inside });
        // The fleet snapshot is what carries the new grenade count, charge and reload to the
        // clients.
        BroadcastFleet();
    }

    /// <summary>
    /// Runs on receipt of a GrenadeFired event. A position or direction that is not finite, or a
    /// velocity that is too long, drops the packet before anything spawns.
    /// </summary>
    private void ApplyGrenade(GameEvent e)
    {
        // The launch velocity is clamped to the launcher's muzzle speed so a tampered packet
        // cannot fire faster than the mod allows.
        if (!Rules.Finite(e.Position.x) || !Rules.Finite(e.Position.y) || !Rules.Finite(e.Position.z)
            || !Rules.Finite(e.Direction.x) || !Rules.Finite(e.Direction.y) || !Rules.Finite(e.Direction.z)
            || e.Direction.magnitude > 14.139999f)
        {
            return;
        }
        // The projectile is launched even when the firing drone has no marker on this client. The
        // marker only adds the launcher's own fire effect.
        LaunchedGrenade.Launch(e.Position, e.Direction, e.Item);
        DroneMarker marker = Marker(e.Item);
        if (marker)
        {
            DroneGrenadeLauncher.For(marker).Fire();
        }
    }

    /// <summary>
    /// Runs on every client. A marker is ticked when it already has a launcher object or should get
    /// one, so a launcher that has just been disabled still gets a tick with enabled false.
    /// </summary>
    private void TickGrenadeLaunchers()
    {
        bool publicModule = ModuleRules.Has(Appearance.Modules, ModuleRules.GrenadeMode);
        foreach (DroneState state in Fleet.Values)
        {
            bool enabled = publicModule && !ModulesOff(state);
            DroneMarker marker = Marker(state.Id);
            if (marker && (marker.GrenadeModule != null || enabled))
            {
                // The second argument is true only when the reload is done and at least one
                // grenade is left. The third argument passes the count for display.
                DroneGrenadeLauncher.For(marker).Tick(enabled, GrenadeRules.Ready(state.GrenadeReload) && state.Grenades > 0, state.Grenades);
            }
        }
    }

    /*
     * Trap hacker. Press again to cancel: progress is discarded and nothing is spent.
     */
    private void StartHack(DroneState state, Transform drone, ulong sender)
    {
        // ulong.MaxValue means the drone is not hacking. Any other value is the target's network
        // id.
        if (state.Hacking != ulong.MaxValue)
        {
            CancelHack(state, sender);
            return;
        }
        // Starting a hack checks charge but spends none. Charge is spent only when StepHack
        // completes the hack.
        if (!HackRules.CanUse(Appearance.Modules, state.Mode, state.Deployed, state.Returning, state.Busy, state.Charge))
        {
            return;
        }
        NetworkBehaviour target = World.HackTarget(state, drone);
        if (!target)
        {
            // The reason from HackMiss goes to the log, not to the pilot.
            Info("Trap hacker: nothing to hack; " + World.HackMiss(state, drone));
            return;
        }
        // The id is stored rather than the object, so each StepHack resolves it again through Trap
        // and notices a trap that has been despawned.
        state.Hacking = target.NetworkObjectId;
        state.HackProgress = 0f;
    }

    /*
     * Resolves a network id to its trap, or null if it is gone.
     */
    internal NetworkBehaviour Trap(ulong id)
    {
        // Returns null when there is no spawn manager, when the id is not spawned, or when its
        // object has been destroyed. Otherwise TrapIndex.Of maps the network object to its trap
        // behaviour.
        return Spawns != null && Spawns.SpawnedObjects.TryGetValue(id, out NetworkObject item) && item ? TrapIndex.Of(item) : null;
    }

    /*
     * How long a drone sits over a trap before it detonates.
     */
    internal float HackSeconds(ulong id)
    {
        // Uses the same Duration rule that StepHack advances against, so a shown time and the real
        // hack length stay in step.
        return HackRules.Duration(DeviousTraps.Is(Trap(id)));
    }

    /// <summary>
    /// Host step for a running hack. It resolves the target again, advances the progress, and on
    /// completion spends charge and sets the trap off.
    /// </summary>
    private void StepHack(DroneState state, float dt)
    {
        if (state.Hacking == ulong.MaxValue) { return; }
        NetworkBehaviour trap = Trap(state.Hacking);
        // A landmine that has already exploded counts as lost, the same as a trap that is gone.
        if (!trap || (trap is Landmine triggered && triggered.hasExploded))
        {
            ClearHack(state);
            Tell(state.Pilot, "Hack lost its target.");
            return;
        }
        // Progress is compared against 1 below, so it is a fraction of the trap's duration.
        // Devious traps pass a different flag into Duration.
        state.HackProgress = HackRules.Advance(state.HackProgress, dt, HackRules.Duration(DeviousTraps.Is(trap)));
        if (state.HackProgress < 1f) { return; }
        // The hack is cleared before the explosion, so the drone no longer points at a trap that
        // ExplodeTrap may despawn.
        ClearHack(state);
        state.Charge = Spend(state.Charge, HackRules.Complete(state.Charge));
        ExplodeTrap(state, trap);
    }

    /// <summary>
    /// Called from StartHack when the hack button is pressed again. The log shows progress as a
    /// percentage, so 0.5 prints as 50 percent. The message goes to whoever pressed, not to the
    /// pilot.
    /// </summary>
    private void CancelHack(DroneState state, ulong sender)
    {
        Info($"Trap hacker: drone {state.Id} cancelled its hack at {state.HackProgress:P0}");
        ClearHack(state);
        Tell(sender, "Hack cancelled. Nothing was spent.");
        BroadcastFleet();
    }

    /// <summary>
    /// Resets both fields together, so the next hack starts at zero progress.
    /// </summary>
    private static void ClearHack(DroneState state)
    {
        state.Hacking = ulong.MaxValue;
        state.HackProgress = 0f;
    }

    private void ExplodeTrap(DroneState state, NetworkBehaviour trap)
    {
        // Client here carries the drone's id rather than a player's. ApplyTrapExplosion uses it to
        // find the hacker model. The position is taken before any despawn.
        Emit(new GameEvent
        {
            Kind = PacketKind.TrapExploded,
            Item = trap.NetworkObjectId,
            Client = state.Id,
            Position = World.TrapPoint(trap)
        });
        // Landmines are not despawned here: every client sets them off in ApplyTrapExplosion.
        // Other traps are removed by the host, and clients place an explosion at the packet
        // position instead.
        if (trap is not Landmine && trap.NetworkObject && trap.NetworkObject.IsSpawned)
        {
            trap.NetworkObject.Despawn();
        }
    }

    /*
     * Runs on every client, the host included. A mine is set off. Anything that is not a
     * mine gets an explosion at the packet's own position, where the host despawned it.
     */
    private void ApplyTrapExplosion(GameEvent e)
    {
        // Ends the hacker effect on the drone that did the hack, if this client has its marker.
        DroneMarker drone = Marker(e.Client);
        if (drone) { DroneHacker.For(drone).Finish(); }
        // Looks up the trap on this client. It counts as a mine only if its object still exists
        // and has a Landmine component in its children.
        Landmine mine = Spawns != null && Spawns.SpawnedObjects.TryGetValue(e.Item, out NetworkObject trap)
            && trap ? trap.GetComponentInChildren<Landmine>() : null;
        if (mine)
        {
            // The hasExploded check stops a second animation on a mine that has already gone off.
            if (!mine.hasExploded) { mine.SetOffMineAnimation(); }
            return;
        }
        // Every trap that is not a mine gets a mine-style explosion using the MineKill, MineReach
        // and MineDamage values.
        Landmine.SpawnExplosion(e.Position, true, MineKill, MineReach, MineDamage);
    }

    /*
     * Every client, the host included. Ticks the hacker model of each drone that has one
     * or has the module fitted.
     */
    private void TickHackers()
    {
        bool publicModule = ModuleRules.Has(Appearance.Modules, ModuleRules.HackMode);
        foreach (DroneState state in Fleet.Values)
        {
            bool enabled = publicModule && !ModulesOff(state);
            DroneMarker marker = Marker(state.Id);
            if (marker && (marker.HackModule != null || enabled))
            {
                // The second argument is true while the drone has a hack target.
                DroneHacker.For(marker).Tick(enabled, state.Hacking != ulong.MaxValue);
            }
        }
    }

    /*
     * Station storage.
     */
    private void StoreInHatch(DroneState state)
    {
        // Nothing happens unless the station is available and the drone carries cargo.
        if (!Docking.Available || state.Cargo.Length == 0)
        {
            return;
        }
        // Partial unload by room: store what fits, leave the rest in the bay.
        int room = HatchRules.Room(HatchItems.Length);
        // Stores decides from whether each item is a shotgun shell, and Take keeps the cargo order
        // up to the room. For example, with room 2 and three eligible items, the first two move
        // and the third stays in the bay.
        ulong[] moved = state.Cargo.Where(id => HatchRules.Stores(DroneShotgun.IsShell(Item(id)))).Take(room).ToArray();
        if (moved.Length == 0)
        {
            return;
        }
        // Except works as a set difference, so it removes the moved ids from cargo and keeps the
        // rest.
        state.Cargo = state.Cargo.Except(moved).ToArray();
        HatchItems = HatchItems.Concat(moved).ToArray();
        // Weight, shell count and the cargo visuals are worked out again from the cargo that is
        // left, then sent out.
        RefreshCargoWeight(state);
        state.Shells = ShotgunCargo(state).Length;
        cargoVisuals.Refresh(CargoIds(), Item);
        BroadcastFleet();
        Logger.LogInfo($"Drone {state.Id} unloaded {moved.Length} items into the station hatch.");
    }

    /*
     * Everything stored in the hatch, including what rides inside stored belt bags.
     */
    private IEnumerable<ulong> HatchIds()
    {
        // Walks HatchItems and the contents of any belt bags depth-first with a reused stack.
        // hatchOwned is also the visited set, so an id reached twice, or a bag that loops back, is
        // expanded only once.
        hatchOwned.Clear();
        Stack<ulong> stack = cargoStack;
        stack.Clear();
        foreach (ulong item in HatchItems)
        {
            stack.Push(item);
        }
        while (stack.Count > 0)
        {
            ulong id = stack.Pop();
            if (!hatchOwned.Add(id))
            {
                continue;
            }
            if (Item(id) is BeltBagItem holder && holder.objectsInBag != null)
            {
                foreach (GrabbableObject carried in holder.objectsInBag)
                {
                    // Only spawned items inside a bag are followed. Destroyed or despawned entries
                    // are left out.
                    if (carried && carried.NetworkObject && carried.NetworkObject.IsSpawned)
                    {
                        stack.Push(carried.NetworkObjectId);
                    }
                }
            }
        }
        // Returns the shared set itself. The next call clears and refills it, and
        // PositionHatchItems and InBeltBag read it directly.
        return hatchOwned;
    }

    /*
     * True when `id` rides inside a belt bag that is either in a drone's cargo or already
     * stored in the station hatch. Callers use this to keep a bagged scrap out of sight
     * after the bag has been unloaded.
     */
    private bool InBeltBag(ulong id)
    {
        // Rebuilds the cache at most once per frame. Later calls in the same frame reuse it, so an
        // id that enters a bag mid-frame shows up on the next frame.
        if (bagContentsFrame != Time.frameCount)
        {
            bagContentsFrame = Time.frameCount;
            bagContents.Clear();
            // Bags are found among drone cargo (the cargoOwners keys) and in hatchOwned as
            // HatchIds last filled it. Only each bag's direct contents are recorded.
            foreach (ulong item in cargoOwners.Keys.Concat(hatchOwned))
            {
                if (Item(item) is BeltBagItem bag && bag.objectsInBag != null)
                {
                    foreach (GrabbableObject carried in bag.objectsInBag)
                    {
                        if (carried)
                        {
                            bagContents.Add(carried.NetworkObjectId);
                        }
                    }
                }
            }
        }
        return bagContents.Contains(id);
    }

    /// <summary>
    /// Moves the item to BagStash. It also sets the fall target and start to that same point, in
    /// parent space when there is a parent, and marks the fall as finished, so the grabbable stays
    /// where it was put.
    /// </summary>
    private static void StashInBag(GrabbableObject item)
    {
        item.transform.position = BagStash;
        Vector3 local = item.transform.parent ? item.transform.parent.InverseTransformPoint(BagStash) : BagStash;
        item.targetFloorPosition = item.startFallingPosition = local;
        item.fallTime = 1f;
        item.reachedFloorTarget = item.hasHitGround = true;
    }

    /*
     * Holds the stored items at the station's storage point, inside the ship.
     */
    private void PositionHatchItems()
    {
        // Nothing is placed when the hatch is empty or there is no station.
        if (HatchItems.Length == 0 || !Docking.Station)
        {
            return;
        }
        // Every stored item that is not in a bag is held at one point, 0.4 above the station
        // origin in station space.
        Vector3 start = Docking.StationPoint(new Vector3(0f, 0.4f, 0f));
        foreach (ulong item in hatchOwned)
        {
            GrabbableObject grabbable = Item(item);
            // Items a player is holding are skipped, so picking one up is not overridden.
            if (!grabbable || grabbable.isHeld)
            {
                continue;
            }
            if (InBeltBag(item))
            {
                // Bagged scrap is stashed out of sight.
                StashInBag(grabbable);
                continue;
            }
            grabbable.transform.position = start;
            Vector3 local = grabbable.transform.parent
                ? grabbable.transform.parent.InverseTransformPoint(start) : start;
            grabbable.targetFloorPosition = grabbable.startFallingPosition = local;
            grabbable.fallTime = 1f;
            grabbable.reachedFloorTarget = grabbable.hasHitGround = true;
            // Each item is marked as outside the factory and in the ship, matching the storage
            // point inside the ship.
            grabbable.isInFactory = false;
            SetShipState(grabbable, true, null);
        }
    }

    internal void RequestEmptyHatch()
    {
        // Sends the command with the first drone's id, which is 0 when the fleet is empty.
        // EmptyHatch itself does not use that id.
        ulong drone = Fleet.Keys.FirstOrDefault();
        Submit(new Command{Op = (int)Op.EmptyHatch, Drone = drone});
    }

    /// <summary>
    /// Host only. It hands the whole hatch back out as drops spread around the station.
    /// </summary>
    private void EmptyHatch(PlayerControllerB player, ulong sender)
    {
        if (!Server || HatchItems.Length == 0 || !Docking.Station)
        {
            return;
        }
        Vector3 hatch = Docking.StationPoint(new Vector3(0f, HatchRules.CentreY, HatchRules.FaceZ));
        // With no player, the cooldown and reach checks are skipped and the hatch empties at once.
        if (player)
        {
            // Cooldown is kept per sender, and it is set before the reach check, so a failed
            // attempt from too far away also starts it.
            if (nextHatch.TryGetValue(sender, out float ready) && Time.unscaledTime < ready)
            {
                return;
            }
            nextHatch[sender] = Time.unscaledTime + HatchRules.Cooldown;
            if (!Docking.Available || Vector3.Distance(player.transform.position, hatch) > HatchRules.Reach)
            {
                Tell(sender, "Stand at the station's storage hatch to empty it.");
                return;
            }
        }
        // The list is taken and the field cleared before any event goes out, so the hatch reads
        // empty while the drops are sent.
        ulong[] items = HatchItems;
        HatchItems = Array.Empty<ulong>();
        Emit(new GameEvent{Kind = PacketKind.HatchEmptied, Item = Docking.StationId, Client = sender});
        for (int i = 0; i < items.Length; i++)
        {
            // DropPoint gives an offset for each index, so items spread out instead of piling up.
            HatchRules.DropPoint(i, out float sx, out float sz);
            Vector3 point = Docking.StationPoint(new Vector3(sx, HatchRules.DropHeight, sz));
            // Clamps the drop point inside the ship's inner room with a 0.4 margin. For example,
            // with box.min.x at -5, a point at x -6 becomes -4.6.
            if (StartOfRound.Instance && StartOfRound.Instance.shipInnerRoomBounds)
            {
                Bounds box = StartOfRound.Instance.shipInnerRoomBounds.bounds;
                point = new Vector3(Mathf.Clamp(point.x, box.min.x + 0.4f, box.max.x - 0.4f),
                    Mathf.Clamp(point.y, box.min.y + 0.4f, box.max.y - 0.4f),
                    Mathf.Clamp(point.z, box.min.z + 0.4f, box.max.z - 0.4f));
            }
            // InShip is tested on the clamped point.
            Emit(new GameEvent{Kind = PacketKind.HatchItemDropped, Item = items[i], Client = sender, Position = point, InShip = InShip(point)});
        }
        BroadcastFleet();
    }

    /// <summary>
    /// Runs on clients. It finds the station by the id in the event, then opens its hatch and plays
    /// the door sound.
    /// </summary>
    private void OpenHatch(GameEvent e)
    {
        DroneStationMarker station = DroneStation.Find(e.Item);
        if (!station)
        {
            return;
        }
        station.OpenHatch();
        station.GetComponent<AudioSource>().PlayOneShot(DroneAudio.Door(), 0.9f);
    }

    private void DropFromHatch(GameEvent e)
    {
        // Each receiver removes the id from its own copy of HatchItems before releasing the item.
        HatchItems = HatchItems.Where(id => id != e.Item).ToArray();
        cargoVisuals.Refresh(CargoIds(), Item);
        GrabbableObject item = Item(e.Item);
        if (item && !item.isHeld)
        {
            // A Client of ulong.MaxValue means no player is credited with the drop.
            World.ReleaseCargo(item, e.Position, false, e.InShip, e.Client == ulong.MaxValue ? null : Player(e.Client));
        }
    }

    /*
     * Healing beam: it holds a player and spends charge steadily the whole time it is held.
     * Health is whole HP, so the drone accumulates a fraction of a point per second and sends
     * each whole point as it lands.
     */
    private void StepHealBeam(DroneState state, Runtime runtime, Transform drone, float dt, bool held)
    {
        // Releasing the key, or failing CanUse, drops the target at once. Nothing is spent on that
        // step.
        if (!held || !HealRules.CanUse(Appearance.Modules, state.Mode, state.Deployed, state.Returning, state.Busy, state.Charge))
        {
            state.Healing = ulong.MaxValue;
            return;
        }
        // A new target is looked for only when there is none, so a beam stays on one player until
        // that player is lost.
        if (state.Healing == ulong.MaxValue)
        {
            PlayerControllerB aimed = World.HealTarget(state, drone);
            if (!aimed)
            {
                return;
            }
            state.Healing = PlayerIds.IdOf(aimed);
            // The fraction is reset for a new target, so a remainder from an earlier target does
            // not carry over.
            runtime.HealPending = 0f;
        }
        PlayerControllerB target = Player(state.Healing);
        // The target is lost when absent, dead, no longer player-controlled, or out of range of
        // its heal point.
        if (!target || target.isPlayerDead || !target.isPlayerControlled
            || !HealRules.InRange(Vector3.Distance(state.Position, World.HealPoint(target))))
        {
            state.Healing = ulong.MaxValue;
            Tell(state.Pilot, "Healing beam lost its target.");
            return;
        }
        // Charge drains on every held step, even when no whole point is sent.
        state.Charge = Spend(state.Charge, HealRules.Drain(state.Charge, dt));
        // WholePoints changes HealPending through ref and returns the whole points this step
        // produced.
        int whole = HealRules.WholePoints(ref runtime.HealPending, dt);
        if (whole > 0)
        {
            // Epoch carries the number of points, Client the healed player's id, and Item the
            // drone's id.
            Emit(new GameEvent
            {
                Kind = PacketKind.PlayerHealed,
                Client = state.Healing,
                Item = state.Id,
                Epoch = (uint)whole
            });
        }
    }

    /*
     * Every client, the target's included.
     */
    private void ApplyHeal(GameEvent e)
    {
        // Runs on every client, so each keeps the target's health in step without waiting for the
        // snapshot.
        PlayerControllerB target = Player(e.Client);
        // 1..100 is an upper sanity limit far beyond any beam dose.
        if (!target || target.isPlayerDead || e.Epoch == 0u || e.Epoch > 100u)
        {
            return;
        }
        // Healing is capped at the value PlayerHealthCap gives for this player.
        int cap = PlayerHealthCap.For(target);
        target.health = HealRules.Healed(target.health, (int)e.Epoch, cap);
        if (target != Local)
        {
            return; // every client applies; only the target itself reports a full slot
        }
        // Only the healed player's own client updates its HUD, visor cracks and injury state.
        if (HUDManager.Instance)
        {
            HUDManager.Instance.UpdateHealthUI(target.health, false);
            HUDManager.Instance.SetCracksOnVisor(target.health);
        }
        if (HealRules.ClearsCritical(target.health, target.criticallyInjured))
        {
            target.MakeCriticallyInjured(false);
        }
        // Full compares the health against the same cap used above. The drone id comes back as
        // Drone, and the health as Item.
        if (HealRules.Full(target.health, cap))
        {
            // Tell the host the beam is done and which health to settle on.
            Submit(new Command{Op = (int)Op.HealFull, Drone = e.Item, Item = (ulong)target.health});
        }
    }

    /// <summary>
    /// Host handler for the target's HealFull report. It is accepted only from the player the drone
    /// is healing, and only with a value that fits an int.
    /// </summary>
    private void FinishHeal(DroneState state, ulong sender, ulong health)
    {
        if (state.Healing != sender || health > int.MaxValue)
        {
            return;
        }
        state.Healing = ulong.MaxValue;
        // Sends the reported health to all clients, so every copy settles on the target's own
        // value.
        Emit(new GameEvent{Kind = PacketKind.PlayerHealthSet, Client = sender, Item = health});
        Tell(state.Pilot, "Employee fully healed.");
    }

    private void ApplyFullHealth(GameEvent e)
    {
        PlayerControllerB target = Player(e.Client);
        // The target's own client skips this, since its value is the source. Values above
        // int.MaxValue are ignored.
        if (target && target != Local && e.Item <= int.MaxValue)
        {
            target.health = (int)e.Item;
        }
    }

    /*
     * The healing glow on the local player while any beam holds them, and the beam on each
     * drone that has or should have the module.
     */
    private void TickHealBeams()
    {
        // Observe runs before any module code reads a cap this frame.
        PlayerHealthCap.Observe();
        PlayerControllerB player = Local;
        bool beam = false;
        if (player && !player.isPlayerDead)
        {
            foreach (DroneState state in Fleet.Values)
            {
                // The MaxValue check stops a drone with no target from matching a LocalId that is
                // also MaxValue.
                beam |= state.Healing == LocalId && state.Healing != ulong.MaxValue;
            }
        }
        HealGlow.Tick(beam);
        foreach (DroneState state in Fleet.Values)
        {
            DroneMarker marker = Marker(state.Id);
            // A beam object is ticked when it exists or should exist, so a beam that has just been
            // disabled still gets a tick and can turn itself off.
            if (marker && (marker.HealModule != null || (ModuleRules.Has(Appearance.Modules, ModuleRules.HealMode) && !ModulesOff(state))))
            {
                ModulePose(state, out Vector3 point, out float yaw, out float pitch);
                DroneHealBeam.For(marker).Tick(this, state, point, yaw);
            }
        }
    }

    /*
     * Drone health. Server-authoritative: the host owns health, the hazards below and the
     * repair, and broadcasts it in the fleet snapshot.
     */
    private void BindHealth()
    {
        // Each setting is bound through Moved. ApplyHealthConfig then copies the values into the
        // static HealthRules, where the rest of the code reads them. The number settings are
        // limited by AcceptableValueRange.
        healthConfig = Moved(Config, HealthSection, "HealthEnabled", true, new ConfigDescription("Host: gives the drone health, on by default. At 0 it is wrecked and limps home at half speed. Off, the drone takes no damage and no health is shown.", null), "Health", "Enabled");
        damageScaleConfig = Moved(Config, HealthSection, "DamageMultiplier", HealthRules.DefaultDamageScale, new ConfigDescription("Host: multiplies all damage the drone takes. 1 is normal, 2 is double, 0.5 is half.", new AcceptableValueRange<float>(HealthRules.MinDamageScale, HealthRules.MaxDamageScale)), "Health", "DamageMultiplier");
        repairRateConfig = Moved(Config, HealthSection, "RepairRate", HealthRules.DefaultRepairRate, new ConfigDescription("Host: health the charging station's welding arms restore to a docked drone each second. 2 is normal.", new AcceptableValueRange<float>(HealthRules.MinRepairRate, HealthRules.MaxRepairRate)), "Health", "RepairRate");
        ApplyHealthConfig();
    }

    /// <summary>
    /// Each setting is copied only if bound, so a call before BindHealth leaves the HealthRules
    /// defaults in place.
    /// </summary>
    private void ApplyHealthConfig()
    {
        if (healthConfig != null)
        {
            HealthRules.Enabled = healthConfig.Value;
        }
        if (damageScaleConfig != null)
        {
            HealthRules.DamageScale = damageScaleConfig.Value;
        }
        if (repairRateConfig != null)
        {
            HealthRules.RepairPerSecond = repairRateConfig.Value;
        }
    }

    /// <summary>
    /// With health off, the drone is held at full health, so no damage shows.
    /// </summary>
    private static void KeepWhole(DroneState state)
    {
        if (!HealthRules.Enabled)
        {
            state.Health = HealthRules.Max;
        }
    }

    /// <summary>
    /// Host only. Returns true only when health actually changed, and only then is the fleet
    /// snapshot sent.
    /// </summary>
    internal bool DamageDrone(ulong id, float amount)
    {
        if (!Server || !Fleet.TryGetValue(id, out DroneState state))
        {
            return false;
        }
        // CanTakeDamage rules out drones that are not deployed, or are docked, returning or
        // rebuilding.
        if (!HealthRules.CanTakeDamage(state.Deployed, state.Docked, state.Returning, state.Rebuild))
        {
            return false;
        }
        float before = state.Health;
        // Scaled applies the configured DamageMultiplier before the damage is taken off.
        state.Health = HealthRules.Damage(state.Health, HealthRules.Scaled(amount));
        // When Damage leaves health unchanged, no event is sent and false is returned.
        if (state.Health == before)
        {
            return false;
        }
        // Blows compares the health before and after, so the wreck event depends on that crossing
        // and not only on the current value.
        if (HealthRules.Blows(before, state.Health))
        {
            Emit(new GameEvent { Kind = PacketKind.DroneWrecked, Item = state.Id, Position = state.Position, Inside = state.Inside });
        }
        BroadcastFleet();
        return true;
    }

    internal bool ModulesOff(DroneState state)
    {
        // Modules are off while the drone is being repaired at the station, which Repairing
        // decides from docking, health and rebuild.
        return HealthRules.Repairing(state.Docked, state.Health, state.Rebuild);
    }

    private void TickRepair()
    {
        DroneStationMarker station = Docking.Station;
        if (!station)
        {
            return;
        }
        bool repairing = false;
        foreach (DroneState state in Fleet.Values)
        {
            // The station's welders run if any one drone is being repaired.
            repairing |= HealthRules.Repairing(state.Docked, state.Health, state.Rebuild);
        }
        StationWelders.For(station).Tick(repairing);
    }

    private void TickDamage()
    {
        // The sweeps and the layout poll run before the loop, ahead of any per-drone effect tick.
        DroneDamage.Sweep();
        DroneVanish.Sweep();
        DamageLayout.Poll();
        foreach (DroneState state in Fleet.Values)
        {
            DroneMarker marker = Marker(state.Id);
            if (!marker)
            {
                continue;
            }
            // Wear tier applies only to a drone that is deployed or docked and not rebuilding. Any
            // other drone gets tier 0.
            int tier = (state.Deployed || state.Docked) && !(state.Rebuild > 0f) ? HealthRules.Tier(state.Health) : 0;
            if (marker.WearEffect != null || tier > 0)
            {
                // Wear is ticked when the effect exists or a tier is showing, so an existing
                // effect is told when the tier drops to 0.
                DroneWear.For(marker).Tick(tier, state.Id);
            }
            if (marker.DamageEffect != null || HealthRules.Enabled)
            {
                ModulePose(state, out Vector3 point, out float yaw, out float pitch);
                // A drone that counts as vanished passes tier 0, while its health is still passed
                // along.
                DroneDamage.For(marker).Tick(HealthRules.Vanished(state.Returning, state.Inside, state.Health) ? 0 : tier, state.Health, point, yaw);
            }
        }
    }

    /// <summary>
    /// An unbound setting counts as on.
    /// </summary>
    private bool HygroderesOn => hygrodereConfig == null || hygrodereConfig.Value;

    /*
     * The things on the moon that act on a drone. Each is host-side only, and all of it
     * needs Health on.
     */
    private void BindCreatures()
    {
        string section = HealthSection;
        // Numbers in the descriptions are formatted at bind time: 35 with "0" gives "35", and 0.25
        // with "0.##" gives "0.25".
        hygrodereConfig = Moved(Config, section, "HygroderesHurtDrone", true, new ConfigDescription("Host: a drone flying into a hygrodere takes " + 35f.ToString("0") + " damage every " + 0.25f.ToString("0.##") + " s, as a player standing in one does. Needs Health on.", null), "Enemies", "HygroderesHurtDrone");
        butlerConfig = Moved(Config, section, "ButlersHuntDrone", true, new ConfigDescription("Host: a butler that finds a drone alone, with no player near it, attacks it with its knife, as it does a lone player. Needs Health on.", null), "Enemies", "ButlersHuntDrone");
        sapsuckerConfig = Moved(Config, section, "SapsuckersDefendEggs", true, new ConfigDescription("Host: a giant sapsucker attacks a drone carrying one of its eggs in its cargo. Needs Health on.", null), "Enemies", "SapsuckersDefendEggs");
        dogConfig = Moved(Config, section, "EyelessDogsAttackDrone", true, new ConfigDescription("Host: an eyeless dog the drone hurts (zap gun, stun grenade, shotgun), or one raging within earshot of its boombox, runs the drone down, shakes it in its jaws and throws it for " + 50f.ToString("0") + " damage (with Health on). Stunning or hitting the dog makes it drop the drone.", null), "Enemies", "EyelessDogsAttackDrone");
        snakeConfig = Moved(Config, section, "TulipSnakesGrabDrone", true, new ConfigDescription("Host: tulip snakes leap onto a drone flying low. One makes it hard to fly; two or more carry it off until they let go.", null), "Enemies", "TulipSnakesGrabDrone");
    }

    /*
     * Host only, every other frame: a hygrodere that hurts damages each drone touching its
     * colliders, at most once per period per drone.
     */
    private void TickHygroderes()
    {
        // Health must be on, the hazard enabled, this machine the host, and the frame count even.
        if (!Server || !HealthRules.Enabled || !HygroderesOn || Time.frameCount % 2 != 0)
        {
            return;
        }
        RoundManager rounds = RoundManager.Instance;
        if (!rounds || rounds.SpawnedEnemies == null || rounds.SpawnedEnemies.Count == 0)
        {
            return;
        }
        try
        {
            // The whole loop is inside a try block, so a failure ends this tick early and the
            // frame goes on.
            foreach (EnemyAI raw in rounds.SpawnedEnemies)
            {
                if (raw is not BlobAI slime || !slime || slime.isEnemyDead
                    || !HygrodereRules.Hurts(SlimeTamed(slime), SlimeAngered(slime)))
                {
                    continue; // only an untamed, unpacified slime hurts
                }
                foreach (DroneState state in Fleet.Values)
                {
                    // 64 is 8 squared, so drones more than 8 m from the slime's origin are skipped
                    // before the more costly collider test.
                    if (!HealthRules.CanTakeDamage(state.Deployed, state.Docked, state.Returning, state.Rebuild)
                        || (state.Position - slime.transform.position).sqrMagnitude > 64f // 8 m cull
                        || !HygrodereRules.Touching(SlimeGap(slime, state.Position)))
                    {
                        continue;
                    }
                    // A drone never hit before gets infinity as its time since the last hit, which
                    // counts as ready.
                    if (!HygrodereRules.Ready(slimeHit.TryGetValue(state.Id, out float last) ? Time.time - last : float.PositiveInfinity))
                    {
                        continue;
                    }
                    // The hit time is recorded before damage is applied, so the period restarts
                    // even when DamageDrone returns false.
                    slimeHit[state.Id] = Time.time;
                    if (DamageDrone(state.Id, HygrodereRules.Damage))
                    {
                        Info($"Drone {state.Id} flew into a hygrodere");
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Only the first failure is reported. Later ones are caught without a report.
            if (!hygrodereReported)
            {
                Report("Hygrodere drone damage failed", exception);
            }
            hygrodereReported = true;
        }
    }

    /*
     * Metres from the point to the nearest of the hygrodere's colliders; zero inside one.
     */
    private float SlimeGap(BlobAI slime, Vector3 point)
    {
        // Colliders are gathered once per slime from its collision-detect children, including
        // inactive ones, and cached. An empty cached list is gathered again on the next call.
        if (!slimeBodies.TryGetValue(slime, out Collider[] bodies) || bodies.Length == 0)
        {
            List<Collider> found = new List<Collider>();
            foreach (EnemyAICollisionDetect sensor in slime.GetComponentsInChildren<EnemyAICollisionDetect>(true))
            {
                if (sensor && sensor.TryGetComponent<Collider>(out Collider body))
                {
                    found.Add(body);
                }
            }
            slimeBodies[slime] = bodies = found.ToArray();
            // When the cache grows past 64 slimes it is cleared, including the entry just stored,
            // and the local array is still used for this call.
            if (slimeBodies.Count > 64) { slimeBodies.Clear(); } // a round's slimes are fewer
        }
        // With no enabled collider the gap stays infinite, which HygrodereRules.Touching receives
        // as is.
        float gap = Mathf.Infinity;
        foreach (Collider body in bodies)
        {
            if (!body || !body.enabled) { continue; }
            Vector3 seen = body is MeshCollider mesh && !mesh.convex
                // ClosestPoint does not work on a concave mesh collider; its bounds stand in.
                ? body.bounds.ClosestPoint(point) : body.ClosestPoint(point);
            gap = Mathf.Min(gap, Vector3.Distance(seen, point));
        }
        return gap;
    }

    /*
     * Lightning rod. A rod in range draws a strike onto itself and charges the drone's
     * battery to full.
     */
    /*
     * True while the moon's weather is stormy.
     */
    internal bool StormActive => (bool)TimeOfDay.Instance && TimeOfDay.Instance.currentLevelWeather == LevelWeatherType.Stormy;

    private bool RodCatches(DroneState state)
    {
        // The rod counts only when the module is fitted and the drone's state allows it.
        // RodRules.Catches decides from deployment, docking, being indoors, rebuilding and
        // ModulesOff.
        return RodRules.Catches(ModuleRules.Has(Appearance.Modules, ModuleRules.RodMode), state.Deployed, state.Docked, state.Inside, state.Rebuild, ModulesOff(state));
    }

    private Vector3 RodTip(DroneState state)
    {
        DroneMarker marker = Marker(state.Id);
        if (!marker)
        {
            // Without a marker, the tip is estimated straight above the drone's position.
            return state.Position + Vector3.up * RodRules.TipY;
        }
        // With a marker, the rod's local offset is turned into a world point, so the tip follows
        // the drone's rotation.
        return marker.transform.TransformPoint(new Vector3(RodRules.X, RodRules.TipY, RodRules.Z));
    }

    /// <summary>
    /// Finds the closest eligible rod first and then applies the radius. If the closest one is out
    /// of radius, no rod is returned.
    /// </summary>
    private DroneState NearestRod(Vector3 point, out Vector3 tip, out float distance)
    {
        DroneState best = null;
        tip = default;
        distance = float.MaxValue;
        foreach (DroneState state in Fleet.Values)
        {
            if (!RodCatches(state)) { continue; }
            Vector3 rodTip = RodTip(state);
            float gap = Vector3.Distance(point, rodTip);
            if (gap < distance)
            {
                best = state;
                tip = rodTip;
                distance = gap;
            }
        }
        return best != null && RodRules.InRadius(distance) ? best : null;
    }

    /// <summary>
    /// Runs on every machine. A caught strike is moved to the rod tip through ref, so the bolt
    /// lands on the rod everywhere.
    /// </summary>
    internal bool CatchLightning(ref Vector3 strike)
    {
        // A strike point that is not finite is left alone and not caught.
        if (!Finite(strike))
        {
            return false;
        }
        DroneState state = NearestRod(strike, out Vector3 tip, out float distance);
        if (state == null)
        {
            return false;
        }
        strike = tip;
        // Only the host fills the battery and sends the strike event. Clients still return true so
        // their strike is moved to the tip.
        if (Server)
        {
            state.Charge = 1f; // broadcast in the fleet packet
            Emit(new GameEvent
            {
                Kind = PacketKind.RodStruck,
                Item = state.Id,
                Position = tip,
                Inside = false
            });
            BroadcastFleet();
            Info($"Lightning rod on drone {state.Id} caught a strike {distance:0.0} m away and charged the battery.");
        }
        return true;
    }

    /*
     * Host only: true when a rod would catch a strike at the warned object's position.
     */
    internal bool RodShields(Unity.Netcode.NetworkObjectReference warned)
    {
        // The reference comes off the wire; one that resolves to nothing shields nothing.
        if (!Server || !warned.TryGet(out NetworkObject gate, null) || !gate)
        {
            return false;
        }
        // Uses the same nearest-rod rule as CatchLightning, so a shielded object is one whose
        // strike a rod would take.
        return NearestRod(gate.transform.position, out _, out _) != null;
    }

    private void ApplyRodStrike(GameEvent e)
    {
        DroneMarker marker = Marker(e.Item);
        if (marker)
        {
            // The flash runs on any client that has the drone's marker. The message appears only
            // for the player viewing that drone.
            DroneLightningRod.For(marker).Flash();
        }
        if (View.Active && View.Drone == e.Item)
        {
            Tip("Lightning strike! The rod charged the battery to full.");
        }
    }

    private void TickLightningRods()
    {
        bool publicModule = ModuleRules.Has(Appearance.Modules, ModuleRules.RodMode);
        foreach (DroneState state in Fleet.Values)
        {
            bool enabled = publicModule && !ModulesOff(state);
            DroneMarker marker = Marker(state.Id);
            if (marker)
            {
                // Every marker is ticked whether or not the module is enabled, so the rod can show
                // or hide itself.
                DroneLightningRod.For(marker).Tick(enabled);
            }
        }
    }

    /*
     * Loot X-Ray. Ticks the scanner on every drone, and paints the loot through the driving
     * camera while a charged drone is being viewed.
     */
    private void TickLootXray()
    {
        bool publicModule = ModuleRules.Has(Appearance.Modules, ModuleRules.LootMode);
        foreach (DroneState state in Fleet.Values)
        {
            bool enabled = publicModule && !ModulesOff(state);
            DroneMarker marker = Marker(state.Id);
            if (marker)
            {
                // Every marker's scanner is ticked, with enabled false when the module is off.
                DroneLootXray.For(marker).Tick(enabled);
            }
        }
        Camera driving = null;
        Vector3 aim = Vector3.zero;
        // The painting needs the module, an active view, a drone that exists in the fleet, and
        // charge above zero. Otherwise lootVision is ticked with a null camera and a zero aim.
        if (publicModule && View.Active && Fleet.TryGetValue(View.Drone, out DroneState watched) && watched.Charge > 0f)
        {
            driving = View.RenderCamera;
            VisualPose pose = RenderPose(watched);
            // The aim point comes from the drone's render pose, not from its raw state position.
            aim = new Vector3(pose.X, pose.Y, pose.Z);
        }
        lootVision.Tick(driving, aim);
    }
}

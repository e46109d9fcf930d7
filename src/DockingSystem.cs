/*
 * Keeps the drone station upgrade and the drone body in step with the current round, and flies
 * returning drones to the dock along a staged route. Tick runs every frame but does its work at
 * most every quarter second. Clients only locate the station by the id the server sent and apply
 * its offset. The host also runs a one-time save migration, respawns a missing station, settles it
 * onto the floor, spawns a drone body when none exists and despawns extras. StartReturn,
 * StepReturn and Dock share the per-drone leg table, and Reset clears it.
 */
namespace UtilityDrone;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

internal sealed class DockingSystem
{
    StartOfRound round;
    DroneStationMarker station;
    DroneStationMarker groundedStation;
    /// <summary>
    /// ulong.MaxValue means "no station"; appliedStation, appliedOffset and appliedRotation record
    /// what a client last pushed into AutoParentToShip, so it is only redone on change.
    /// </summary>
    ulong stationId = ulong.MaxValue, appliedStation = ulong.MaxValue;
    /// <summary>
    /// Timestamps in unscaled time, used as throttles and start-up delays.
    /// </summary>
    float readyAt, nextEnsure, nextRepair, nextError;
    bool migrationChecked;
    /// <summary>
    /// Drone id to return leg, 0 through 4; -1 means the route still has to be worked out from the
    /// drone's position.
    /// </summary>
    readonly Dictionary<ulong, int> returnLegs = new();
    Vector3 stationOffset, stationRotation;
    Vector3 appliedOffset, appliedRotation;

    /// <summary>
    /// Docking and charging only count while the station exists, its unlockable is not in storage
    /// and nobody is moving it.
    /// </summary>
    internal bool Available => station && !DroneStation.Item.inStorage &&
        !DroneStation.IsBeingMoved(station.GetComponent<PlaceableShipObject>());
    internal ulong StationId => station ? station.GetComponent<NetworkObject>().NetworkObjectId : ulong.MaxValue;
    internal Vector3 Offset => station ? station.GetComponent<AutoParentToShip>().positionOffset : Vector3.zero;
    internal Vector3 Rotation => station ? station.GetComponent<AutoParentToShip>().rotationOffset : Vector3.zero;
    internal Vector3 DockPosition => station
        ? station.transform.TransformPoint(StationModel.DockOffset) : Vector3.zero;
    internal Vector3 LaunchPosition
    {
        get
        {
            Vector3 p = DockPosition;
            // Headroom between the ship ceiling, less a 0.05 margin, and the drone's top when it
            // sits at the dock, clamped to 0..0.3. With a ceiling at 3.0, dock at 2.2 and
            // TopHeight 0.4, height is 0.35 and is clamped to 0.3.
            float height = round.shipInnerRoomBounds.bounds.max.y - 0.05f - p.y - DroneModel.TopHeight;
            return p + Vector3.up * Mathf.Clamp(height, 0f, 0.3f);
        }
    }
    internal float DockYaw => station ? station.transform.eulerAngles.y : 0f;

    internal void ItemsLoaded()
    {
        round = StartOfRound.Instance;
        // Host work in Tick waits one second after the saved items have loaded.
        readyAt = Time.unscaledTime + 1f;
    }

    /// <summary>
    /// Client copy of the server's station id and placement; Tick applies it on its next pass.
    /// </summary>
    internal void Receive(ulong id, Vector3 offset, Vector3 rotation)
    {
        stationId = id;
        stationOffset = offset;
        stationRotation = rotation;
    }

    internal void Tick(Plugin plugin)
    {
        var round = StartOfRound.Instance;
        if (!round || !round.elevatorTransform || !round.shipInnerRoomBounds || !NetworkManager.Singleton) return;
        // A new StartOfRound instance invalidates the cached station and the applied placement,
        // and host work is held off for four seconds.
        if (this.round != round)
        {
            this.round = round;
            station = null;
            groundedStation = null;
            appliedStation = ulong.MaxValue;
            migrationChecked = false;
            readyAt = Time.unscaledTime + 4f;
            nextEnsure = nextRepair = 0f;
        }
        try
        {
            // The round-change check above runs every frame; everything below is throttled to four
            // times a second.
            if (Time.unscaledTime < nextEnsure) return;
            nextEnsure = Time.unscaledTime + 0.25f;
            DroneStation.ApplyPrice(plugin.StorePrice);
            // The host searches for any station; a client looks one up only once it has received
            // an id.
            station = plugin.Server
                ? DroneStation.Find() : stationId == ulong.MaxValue ? null : DroneStation.Find(stationId);
            if (station)
            {
                station.UpdateConsole(plugin);
                // The meter shows the charge of the drone with the lowest id.
                var lead = plugin.Fleet.Values.OrderBy(s => s.Id).FirstOrDefault();
                if (lead != null) station.UpdateBatteryMeter(lead.Charge);
            }
            if (!plugin.Server)
            {
                if (station)
                {
                    var parent = station.GetComponent<AutoParentToShip>();
                    // The offset is not reapplied while the station is being moved, so it does not
                    // override a player's placement in progress.
                    if (!DroneStation.IsBeingMoved(station.GetComponent<PlaceableShipObject>()) &&
                        (appliedStation != stationId || appliedOffset != stationOffset || appliedRotation != stationRotation))
                    {
                        parent.overrideOffset = true;
                        parent.positionOffset = stationOffset;
                        parent.rotationOffset = stationRotation;
                        parent.disableObject = false;
                        parent.MoveToOffset();
                        appliedStation = stationId;
                        appliedOffset = stationOffset;
                        appliedRotation = stationRotation;
                    }
                    // AutoParentToShip hides disableObject-marked unlockables while
                    // they're still on the store view.
                    DroneStation.Item.inStorage = false;
                    DroneStation.RestoreVisibleReplica(station);
                }
                // Clients stop here; the rest is host-only.
                return;
            }
            if (Time.unscaledTime < readyAt || !GameNetworkManager.Instance || !plugin.Local) return;
            plugin.Appearance.Load(plugin);
            var spawned = NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values
                .Where(n => n && n.IsSpawned && n.GetComponent<DroneMarker>())
                .OrderBy(n => n.NetworkObjectId).ToArray();
            // The migration flag is kept in the save file, so a save that already holds a drone
            // but no station gets the station unlocked once, never again.
            if (!migrationChecked && DroneStation.ResolveItem() >= 0)
            {
                string file = GameNetworkManager.Instance.currentSaveFileName;
                if (!ES3.Load("UtilityDrone.StationMigrationV1", file, false))
                {
                    if (spawned.Length > 0 && !DroneStation.IsOwned)
                    {
                        DroneStation.Item.hasBeenUnlockedByPlayer = true;
                        Plugin.Tip("Existing utility drone converted to a drone station upgrade.");
                    }
                    ES3.Save("UtilityDrone.StationMigrationV1", true, file);
                }
                migrationChecked = true;
            }
            if (!DroneStation.IsOwned) return;
            if (!station)
            {
                // A missing station is respawned at most every three seconds. A destroyed entry is
                // removed from SpawnedShipUnlockables first, then the private SpawnUnlockable is
                // called through reflection.
                if (Time.unscaledTime >= nextRepair)
                {
                    nextRepair = Time.unscaledTime + 3f;
                    DroneStation.Configure();
                    int index = DroneStation.ResolveItem();
                    if (index >= 0)
                    {
                        if (round.SpawnedShipUnlockables.TryGetValue(index, out var spawnedObject) &&
                            !spawnedObject)
                            round.SpawnedShipUnlockables.Remove(index);
                        AccessTools.Method(typeof(StartOfRound), "SpawnUnlockable")
                            .Invoke(round, [index, true]);
                    }
                }
                return;
            }
            DroneStation.RestoreVisibleReplica(station);
            // Grounding is retried each pass until it returns true for this station instance.
            if (groundedStation != station && GroundLegacyStation(plugin)) groundedStation = station;
            // With no drone body spawned, one is created at the dock with a full battery and
            // grabbing turned off.
            if (spawned.Length == 0)
            {
                var body = Object.Instantiate(DroneItem.Prefab, DockPosition,
                    Quaternion.Euler(0f, DockYaw, 0f), round.propsContainer);
                body.SetActive(true);
                var item = body.GetComponent<GrabbableObject>();
                item.grabbable = item.grabbableToEnemies = false;
                item.isInShipRoom = item.isInElevator = true;
                item.insertedBattery = new Battery(false, 1f);
                body.GetComponent<NetworkObject>().Spawn(false);
            }
            else foreach (var duplicate in spawned.Skip(1))
                {
                    plugin.ReleaseDuplicateCargo(duplicate.NetworkObjectId);
                    duplicate.Despawn();
                }
        }
        catch (System.Exception exc)
        {
            // Errors are reported at most every ten seconds, and the next pass tries again.
            if (Time.unscaledTime >= nextError)
            {
                nextError = Time.unscaledTime + 10f;
                plugin.Report("Drone station initialization failed; retrying", exc);
            }
        }
    }

    /// <summary>
    /// Returns false when it cannot check yet, so Tick keeps trying. Returns true once the floor
    /// raycast hits, whether or not the station had to move.
    /// </summary>
    bool GroundLegacyStation(Plugin plugin)
    {
        var placement = ShipBuildModeManager.Instance;
        if (!station || !placement || !plugin.Local || round.shipIsLeaving || (!round.inShipPhase && !round.shipHasLanded))
            return false;
        var ship = station.GetComponent<PlaceableShipObject>();
        if (ship.inUse || placement.InBuildMode) return false;
        if (!Physics.Raycast(station.transform.position + Vector3.up * 0.3f, Vector3.down,
                out var hit, 4f, LayerMask.GetMask("Room", "Colliders"), QueryTriggerInteraction.Ignore))
            return false;
        // Only normalize a residual float.
        float residual = station.transform.position.y - hit.point.y;
        // Only a small gap is corrected: a station 0.1 above the floor is snapped down, while one
        // 0.5 above is left where it is.
        if (residual is >= -0.02f and <= 0.15f)
        {
            // The model origin is placed on the floor plus FloorOffset, applied locally and sent
            // to the server with the same values.
            var origin = station.transform.position + station.transform.rotation * StationModel.ModelOrigin;
            origin.y = hit.point.y + StationModel.FloorOffset;
            var rotation = station.transform.eulerAngles;
            placement.PlaceShipObject(origin, rotation, ship, false);
            placement.PlaceShipObjectServerRpc(origin, rotation,
                new NetworkObjectReference(station.GetComponent<NetworkObject>()), (int)plugin.Local.playerClientId);
        }
        return true;
    }

    internal void AddToSnapshot(Fleet snapshot)
    {
        snapshot.StationId = StationId;
        snapshot.StationOffset = Offset;
        snapshot.StationRotation = Rotation;
    }

    /// <summary>
    /// The epoch bump marks the change of state. The route is only set up now if the station is
    /// available; otherwise StepReturn does it later because the leg stays -1.
    /// </summary>
    internal void StartReturn(DroneState state)
    {
        state.Docked = false;
        state.Returning = true;
        state.Deployed = true;
        state.Pitch = 0f;
        state.Epoch++;
        returnLegs[state.Id] = -1;
        if (Available) InitializeReturnRoute(state);
    }

    /// <summary>
    /// A negative leg from DockingRules means the drone is moved to the recall point above the ship
    /// and starts at leg 0.
    /// </summary>
    int InitializeReturnRoute(DroneState state)
    {
        var bounds = round.shipInnerRoomBounds.bounds;
        int leg = DockingRules.LocalReturnLeg(bounds.Contains(state.Position), state.Inside,
            Vector3.Distance(state.Position, bounds.ClosestPoint(state.Position)));
        if (leg < 0)
        {
            // Relaunch and opening maneuvers intentionally allow transient
            // exterior pose while the drone remains remotely owned.
            state.Position = RecallSpawnPoint();
            leg = 0;
        }
        state.Inside = false;
        returnLegs[state.Id] = leg;
        return leg;
    }

    Vector3 RecallSpawnPoint()
    {
        var point = EntrancePoint(false);
        point.y = round.shipInnerRoomBounds.bounds.max.y + 13.716001f;
        return point;
    }

    /// <summary>
    /// Uses the door node, or the back face of the room bounds when there is none. The point is 1.4
    /// inward or 2 outward along the horizontal door-to-center direction. Its height is the dock
    /// height plus 0.2, clamped into the room: with dock 1.0 and bounds 0..3 it is clamp(1.2, 0.7,
    /// 2.6) = 1.2.
    /// </summary>
    Vector3 EntrancePoint(bool inside)
    {
        var bounds = round.shipInnerRoomBounds.bounds;
        var door = round.shipDoorNode
            ? round.shipDoorNode.position : bounds.center - round.elevatorTransform.forward * bounds.extents.z;
        var inward = bounds.center - door;
        inward.y = 0f;
        // Avoids normalizing a near-zero vector when the door lies at the room center.
        if (inward.sqrMagnitude < .01f) inward = round.elevatorTransform.forward;
        inward.Normalize();
        var point = door + inward * (inside ? 1.4f : -2f);
        point.y = Mathf.Clamp(DockPosition.y + .2f, bounds.min.y + .7f, bounds.max.y - .4f);
        return point;
    }

    internal void StepReturn(DroneState state, float dt)
    {
        if (!Available) return;
        int leg = returnLegs.TryGetValue(state.Id, out int existing) ? existing : -1;
        if (leg < 0) { leg = InitializeReturnRoute(state); state.Epoch++; }
        // Leg 0 is outside the entrance, leg 1 inside it, legs 2 and 3 the launch point above the
        // dock, and leg 4 the dock itself.
        Vector3 target = leg == 1 ? EntrancePoint(true) : leg == 0 ? EntrancePoint(false)
            : leg >= 4 ? DockPosition : LaunchPosition;
        var delta = target - state.Position;
        // From leg 3 on, the drone turns toward the dock yaw at 45°/s. Before that, it faces its
        // direction of travel at 120°/s once the horizontal distance exceeds 0.1.
        if (leg >= 3) state.Yaw = Mathf.MoveTowardsAngle(state.Yaw, DockYaw, dt * 45f);
        else if (new Vector2(delta.x, delta.z).sqrMagnitude > .01f)
            state.Yaw = Mathf.MoveTowardsAngle(state.Yaw, Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, dt * 120f);
        // Speeds: 0.125 for the final descent, 1.5 toward the outside entrance and 3 elsewhere.
        state.Position = Vector3.MoveTowards(state.Position, target, (leg == 4 ? .125f : leg == 0 ? 1.5f : 3f) * dt);
        state.Inside = false;
        // Arrival means within 1 mm. Leg 3 advances and leg 4 docks only after the yaw is within
        // 0.01° of the dock's.
        if ((state.Position - target).sqrMagnitude <= .000001f)
        {
            if (leg == 3) { if (Mathf.Abs(Mathf.DeltaAngle(state.Yaw, DockYaw)) <= .01f) returnLegs[state.Id] = 4; }
            else if (leg < 4) returnLegs[state.Id] = leg + 1;
            else if (Mathf.Abs(Mathf.DeltaAngle(state.Yaw, DockYaw)) <= .01f) Dock(state);
        }
    }

    internal void Dock(DroneState state)
    {
        if (!round) return;
        // Completion is only reported for a real return while the station is usable.
        bool completeReturn = state.Returning && Available;
        // Without a station the drone is parked at the ship room center.
        state.Position = station ? DockPosition : round.shipInnerRoomBounds.bounds.center;
        state.Yaw = DockYaw;
        state.Pitch = 0f;
        state.Docked = true;
        state.Returning = false;
        state.Deployed = false;
        state.Inside = false;
        state.Epoch++;
        returnLegs.Remove(state.Id);
        if (completeReturn) Plugin.Instance.NotifyDocked(StationId);
    }

    /// <summary>
    /// Holds a docked drone on the dock each step; charge only rises while the station is
    /// available, and notifies once when charging finishes.
    /// </summary>
    internal void StepCharge(DroneState state, float dt)
    {
        if (!round) return;
        state.Position = station ? DockPosition : round.shipInnerRoomBounds.bounds.center;
        state.Yaw = DockYaw;
        state.Pitch = 0f;
        state.Inside = false;
        if (Available)
        {
            float before = state.Charge;
            state.Charge = DockingRules.Recharge(state.Charge, dt);
            if (DockingRules.FinishedCharging(before, state.Charge))
                Plugin.Instance.NotifyCharged(StationId);
        }
    }

    /// <summary>
    /// Sentinels and timers go back to the values that make the next Tick start fresh.
    /// </summary>
    internal void Reset()
    {
        round = null; station = null; groundedStation = null;
        stationId = appliedStation = ulong.MaxValue;
        migrationChecked = false;
        returnLegs.Clear();
        nextEnsure = nextRepair = readyAt = 0f;
    }
}

[HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems")]
static class DroneStationItemsLoadedPatch
{
    /// <summary>
    /// Starts the one-second delay once the ship's saved items are in.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix() => Plugin.Instance.Docking.ItemsLoaded();
}

[HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
static class DroneDepartureDockPatch
{
    /// <summary>
    /// Runs first among prefixes so drones are docked before the departure logic runs.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Prefix() => Plugin.Instance.DockForDeparture();
}

/*
 * Runs a drone docking station aboard the ship and the return flight of drones to it. Tick is
 * polled repeatedly. On clients it only applies the station placement received through Receive. On
 * the server it migrates old saves and removes loose copies when the station is not owned. It
 * respawns a missing station and keeps a single drone: it spawns one at the dock when none exist
 * and despawns the rest. StartReturn, StepReturn, Dock and StepCharge move a drone's state through
 * a five-leg route onto the dock and then recharge it there, while three Harmony patches hook ship
 * item loading, ship reset and departure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace UtilityDrone
{
    // Owns the drone station. The server manages the physical station and drones;
    // clients only apply the replicated station placement.
    internal sealed class DockingSystem
    {
        /// <summary>
        /// The StartOfRound instance last seen; when Tick finds a different one, all cached station
        /// state is reset.
        /// </summary>
        private StartOfRound round;
        private DroneStationMarker station;
        /// <summary>
        /// Station id received through Receive; ulong.MaxValue means none yet, so a client looks
        /// nothing up.
        /// </summary>
        private ulong stationId = ulong.MaxValue;
        /// <summary>
        /// Together with appliedOffset and appliedRotation, records the placement last applied on a
        /// client so it is only reapplied after it changes.
        /// </summary>
        private ulong appliedStation = ulong.MaxValue;
        /// <summary>
        /// Station for which GroundLegacyStation has returned true; another station instance is
        /// checked again.
        /// </summary>
        private DroneStationMarker groundedStation;
        /// <summary>
        /// Unscaled time before which server setup waits: one second after ItemsLoaded, four
        /// seconds after a new round instance.
        /// </summary>
        private float readyAt;
        private float nextEnsure;
        private float nextRepair;
        private float nextError;
        /// <summary>
        /// loadChecked only runs after migrationChecked, and both reset for each new round
        /// instance.
        /// </summary>
        private bool migrationChecked, loadChecked;
        private Vector3 stationOffset, stationRotation, appliedOffset, appliedRotation;
        /// <summary>
        /// Current route leg per drone id; -1 means the route still has to be chosen.
        /// </summary>
        private readonly Dictionary<ulong, int> returnLegs = new Dictionary<ulong, int>();
        /// <summary>
        /// Drones whose route started at leg 0 without being moved to the recall point; their leg 0
        /// flies at ReturnSpeed instead of ReturnDescentSpeed.
        /// </summary>
        private readonly HashSet<ulong> localReturns = new HashSet<ulong>();
        /// <summary>
        /// Seconds each drone has waited inside the facility before its route begins.
        /// </summary>
        private readonly Dictionary<ulong, float> facilityWaits = new Dictionary<ulong, float>();

        /// <summary>
        /// Return steps and recharging only progress while this is true: a station exists, its item
        /// is not in storage and it is not being moved.
        /// </summary>
        internal bool Available
        {
            get { return station && !DroneStation.Item.inStorage && !DroneStation.IsBeingMoved(station.GetComponent<PlaceableShipObject>()); }
        }
        internal ulong StationId
        {
            get { return station ? station.GetComponent<NetworkObject>().NetworkObjectId : ulong.MaxValue; }
        }
        internal Vector3 Offset
        {
            get { return station ? station.GetComponent<AutoParentToShip>().positionOffset : Vector3.zero; }
        }
        internal Vector3 Rotation
        {
            get { return station ? station.GetComponent<AutoParentToShip>().rotationOffset : Vector3.zero; }
        }
        internal Vector3 DockPosition
        {
            get { return station ? station.transform.TransformPoint(StationModel.DockOffset) : Vector3.zero; }
        }
        internal DroneStationMarker Station
        {
            get { return station; }
        }
        /// <summary>
        /// Converts a point given in station-model space, measured from ModelOrigin, into world
        /// space.
        /// </summary>
        internal Vector3 StationPoint(Vector3 model)
        {
            return station ? station.transform.TransformPoint(model - StationModel.ModelOrigin) : Vector3.zero;
        }
        internal Vector3 LaunchPosition
        {
            get
            {
                // Rise above the dock, but keep the whole drone clear of the ceiling.
                Vector3 dock = DockPosition;
                // With ceiling 3.0, dock height 2.0 and TopHeight 0.5: 3.0 - 0.05 - 2.0 - 0.5 =
                // 0.45, clamped to 0.3; a negative room clamps to 0, so launch equals the dock.
                float allowed = round.shipInnerRoomBounds.bounds.max.y - 0.05f - dock.y - DroneModel.TopHeight;
                return dock + Vector3.up * Mathf.Clamp(allowed, 0f, 0.3f);
            }
        }
        internal float DockYaw
        {
            get { return station ? station.transform.eulerAngles.y : 0f; }
        }
        internal Quaternion DockRotation
        {
            get { return station ? station.transform.rotation : Quaternion.identity; }
        }
        internal bool IsStation(Component other)
        {
            return station && other && other.gameObject == station.gameObject;
        }
        /// <summary>
        /// Called after the ship's grabbable items load, and gives the server one second before
        /// setup continues.
        /// </summary>
        internal void ItemsLoaded()
        {
            round = StartOfRound.Instance;
            readyAt = Time.unscaledTime + 1f;
        }
        /// <summary>
        /// Client side: stores the replicated placement; Tick applies it later.
        /// </summary>
        internal void Receive(ulong id, Vector3 offset, Vector3 rotation)
        {
            stationId = id; stationOffset = offset; stationRotation = rotation;
        }
        internal void Tick(Plugin plugin)
        {
            var start = StartOfRound.Instance;
            // Nothing runs until the ship transforms, room bounds and network manager exist.
            if (!start || !start.elevatorTransform || !start.shipInnerRoomBounds || !NetworkManager.Singleton) return;
            // A new round instance invalidates everything cached, so the state is cleared and
            // setup waits four seconds.
            if (round != start)
            {
                round = start; station = null; groundedStation = null; appliedStation = ulong.MaxValue;
                migrationChecked = loadChecked = false; readyAt = Time.unscaledTime + 4f;
                nextEnsure = nextRepair = 0f;
                var removed = DroneLeftovers.Clear(false);
                if (removed > 0) plugin.Info($"Removed {removed} drone station or drone copies left from an earlier game.");
            }
            try
            {
                // Limits the work below to once every 0.25 seconds.
                if (Time.unscaledTime < nextEnsure) return;
                nextEnsure = Time.unscaledTime + 0.25f;
                DroneStation.ApplyPrice(plugin.StorePrice);
                // The server finds any station; a client looks it up only by the replicated id.
                station = plugin.Server ? DroneStation.Find() : stationId == ulong.MaxValue ? null : DroneStation.Find(stationId);
                if (station)
                {
                    station.UpdateConsole(plugin);
                    // The station meter shows the charge of the fleet drone with the lowest Id.
                    var meter = plugin.Fleet.Values.OrderBy(s => s.Id).FirstOrDefault();
                    if (meter != null) station.UpdateBatteryMeter(meter.Charge);
                }
                if (!plugin.Server)
                {
                    if (station)
                    {
                        var auto = station.GetComponent<AutoParentToShip>();
                        if (!DroneStation.IsBeingMoved(station.GetComponent<PlaceableShipObject>()))
                        {
                            // Only apply the replicated placement when it has changed.
                            if (appliedStation != stationId || appliedOffset != stationOffset || appliedRotation != stationRotation)
                            {
                                auto.overrideOffset = true; auto.positionOffset = stationOffset; auto.rotationOffset = stationRotation;
                                auto.disableObject = false; auto.MoveToOffset();
                                appliedStation = stationId; appliedOffset = stationOffset; appliedRotation = stationRotation;
                        }
                        }
                        // Keeping the item out of storage lets Available be true on clients too.
                        DroneStation.Item.inStorage = false;
                        DroneStation.RestoreVisibleReplica(station);
                    }
                    return;
                }
                // Server-only from here, and only after the delay with a game network manager and
                // local player present.
                if (Time.unscaledTime < readyAt || !GameNetworkManager.Instance || !plugin.Local) return;
                plugin.Appearance.Load(plugin);
                var drones = NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values
                    .Where(n => n && n.IsSpawned && n.GetComponent<DroneMarker>()).OrderBy(n => n.NetworkObjectId).ToArray();
                // The saved flag makes the one-time unlock happen at most once per save file, once
                // the station item can be resolved.
                if (!migrationChecked && DroneStation.ResolveItem() >= 0)
                {
                    // Saves that already have a drone get the station unlocked once.
                    string save = GameNetworkManager.Instance.currentSaveFileName;
                    if (!ES3.Load("UtilityDrone.StationMigrationV1", save, false))
                    {
                        if (drones.Length > 0 && !DroneStation.IsOwned)
                        {
                            DroneStation.Item.hasBeenUnlockedByPlayer = true;
                            Plugin.Tip("Existing utility drone converted to a drone station upgrade.");
                        }
                        ES3.Save("UtilityDrone.StationMigrationV1", true, save);
                    }
                    migrationChecked = true;
                }
                // Runs once per round; an unowned station means loose copies are removed and this
                // tick ends.
                if (!loadChecked && migrationChecked)
                {
                    loadChecked = true;
                    if (!DroneStation.IsOwned)
                    {
                        var removed = DroneLeftovers.Unowned(plugin, start);
                        if (removed > 0) plugin.Info($"No drone station in this save; removed {removed} loose station or drone copies.");
                        return;
                    }
                }
                if (!DroneStation.IsOwned) return;
                if (!station)
                {
                    // Respawn a missing station, no more than once every few seconds.
                    if (Time.unscaledTime >= nextRepair)
                    {
                        // Whether or not the spawn succeeds, the next attempt waits three seconds.
                        nextRepair = Time.unscaledTime + 3f;
                        DroneStation.Configure();
                        var repair = DroneStation.ResolveItem();
                        if (repair >= 0)
                        {
                            // Clear a stale entry so SpawnUnlockable does not skip the spawn.
                            if (start.SpawnedShipUnlockables.TryGetValue(repair, out var old) && !old)
                                start.SpawnedShipUnlockables.Remove(repair);
                            // StartOfRound's SpawnUnlockable is called through reflection with the
                            // resolved unlockable index.
                            AccessTools.Method(typeof(StartOfRound), "SpawnUnlockable").Invoke(start, new object[] { repair, true });
                        }
                    }
                    return;
                }
                DroneStation.RestoreVisibleReplica(station);
                // Grounding is retried on later ticks until it returns true for the current
                // station.
                if (groundedStation != station && GroundLegacyStation(plugin)) groundedStation = station;
                // With no drone, one is created at the dock facing the dock yaw, made ungrabbable,
                // given a full battery, and network-spawned.
                if (drones.Length == 0)
                {
                    var spawned = UnityEngine.Object.Instantiate(DroneItem.Prefab, DockPosition,
                        Quaternion.Euler(0f, DockYaw, 0f), start.propsContainer);
                    spawned.SetActive(true);
                    var item = spawned.GetComponent<GrabbableObject>();
                    item.grabbable = item.grabbableToEnemies = false;
                    item.isInShipRoom = item.isInElevator = true;
                    item.insertedBattery = new Battery(false, 1f);
                    spawned.GetComponent<NetworkObject>().Spawn(false);
                }
                else foreach (var duplicate in drones.Skip(1))
                    {
                        // Release any cargo before the duplicate vanishes.
                        plugin.ReleaseDuplicateCargo(duplicate.NetworkObjectId);
                        duplicate.Despawn(true);
                    }
            }
            catch (Exception error)
            {
                // Failures are logged at most every ten seconds; nextEnsure has already advanced,
                // so the work retries on the next interval.
                if (Time.unscaledTime >= nextError)
                {
                    nextError = Time.unscaledTime + 10f;
                    plugin.Report("Drone station initialization failed; retrying", error);
                }
            }
        }

        /// <summary>
        /// Returns false when it cannot check yet, so Tick retries; returns true once the station
        /// was re-placed or was found not resting near the floor.
        /// </summary>
        private bool GroundLegacyStation(Plugin plugin)
        {
            var build = ShipBuildModeManager.Instance;
            if (!station || !build || !plugin.Local || round.shipIsLeaving || (!round.inShipPhase && !round.shipHasLanded)) return false;
            var placeable = station.GetComponent<PlaceableShipObject>();
            if (placeable.inUse || build.InBuildMode) return false;
            // Casts from 0.3 above the station straight down up to 4 units, against Room and
            // Colliders layers only.
            if (!Physics.Raycast(station.transform.position + Vector3.up * 0.3f, Vector3.down,
                out var floor, 4f, LayerMask.GetMask("Room", "Colliders"), QueryTriggerInteraction.Ignore)) return false;
            // Station at 1.05 over a floor at 1.0 gives lift 0.05, inside -0.02..0.15, so it is
            // re-placed.
            float lift = station.transform.position.y - floor.point.y;
            // Only a station resting close to the floor is placed again.
            if (lift < -0.02f || lift > 0.15f) return true;
            // The new position moves by the rotated ModelOrigin and sits FloorOffset above the hit
            // floor point.
            var position = station.transform.position + station.transform.rotation * StationModel.ModelOrigin;
            position.y = floor.point.y + StationModel.FloorOffset;
            var rotation = station.transform.eulerAngles;
            // Placed locally first, then sent through the server RPC with the local player's
            // client id.
            build.PlaceShipObject(position, rotation, placeable, false);
            build.PlaceShipObjectServerRpc(position, rotation, new NetworkObjectReference(station.GetComponent<NetworkObject>()),
                (int)plugin.Local.playerClientId);
            return true;
        }

        internal void AddToSnapshot(Fleet snapshot)
        {
            snapshot.StationId = StationId; snapshot.StationOffset = Offset; snapshot.StationRotation = Rotation;
        }

        /// <summary>
        /// Bumps Epoch and resets the leg to -1; with facilityDelay on a drone that is inside, only
        /// a zero wait is recorded and the route is deferred to StepReturn.
        /// </summary>
        internal void StartReturn(DroneState state, bool facilityDelay = false)
        {
            bool waitInFacility = facilityDelay && state.Inside;
            state.Docked = false;
            state.Returning = true;
            state.Deployed = true;
            state.Pitch = 0f;
            state.Epoch++;
            returnLegs[state.Id] = -1;
            localReturns.Remove(state.Id);
            facilityWaits.Remove(state.Id);
            if (waitInFacility)
            {
                facilityWaits[state.Id] = 0f;
                return;
            }
            // If the station is unavailable now, StepReturn chooses the route once it is.
            if (Available) InitializeReturnRoute(state);
        }

        private int InitializeReturnRoute(DroneState state)
        {
            var bounds = round.shipInnerRoomBounds.bounds;
            var horizontal = state.Position - DoorPoint; horizontal.y = 0f;
            // LocalReturnLeg receives whether the drone is within the ship room, whether it is
            // inside, its distance to the door, and whether it lies on the outer side of the door
            // plane.
            int leg = DockingRules.LocalReturnLeg(bounds.Contains(state.Position), state.Inside,
                Vector3.Distance(state.Position, DoorPoint), Vector3.Dot(horizontal, DoorInward) < 0f);
            // A negative leg teleports the drone to the recall point and starts at leg 0; a zero
            // leg keeps its position and is marked local.
            if (leg < 0) { state.Position = RecallSpawnPoint(); leg = 0; }
            else if (leg == 0) localReturns.Add(state.Id);
            state.Inside = false;
            returnLegs[state.Id] = leg;
            return leg;
        }

        private Vector3 RecallSpawnPoint()
        {
            // High above the outside entrance point.
            var point = EntrancePoint(false);
            point.y = round.shipInnerRoomBounds.bounds.max.y + DockingRules.ReturnHeight;
            return point;
        }

        private Vector3 DoorPoint
        {
            get
            {
                var bounds = round.shipInnerRoomBounds.bounds;
                // Uses the ship door node when present, otherwise the room face opposite the
                // elevator's forward direction.
                return round.shipDoorNode ? round.shipDoorNode.position :
                    bounds.center - round.elevatorTransform.forward * bounds.extents.z;
            }
        }
        private Vector3 DoorInward
        {
            get
            {
                var inward = round.shipInnerRoomBounds.bounds.center - DoorPoint; inward.y = 0f;
                // Horizontal direction from the door into the room; if the door is within 0.1 of
                // the center horizontally, elevator forward is used instead.
                if (inward.sqrMagnitude < 0.01f) inward = round.elevatorTransform.forward;
                return inward.normalized;
            }
        }

        private Vector3 EntrancePoint(bool inside)
        {
            var bounds = round.shipInnerRoomBounds.bounds;
            // Inside points lie EntryDepth into the room; outside points lie 2 units out from the
            // door.
            var point = DoorPoint + DoorInward * (inside ? DockingRules.EntryDepth : -2f);
            float height = DockPosition.y + 0.2f;
            // Height is 0.2 above the dock, kept between 0.7 above the room floor and 0.4 below
            // its ceiling.
            point.y = Mathf.Clamp(height, bounds.min.y + 0.7f, bounds.max.y - 0.4f);
            return point;
        }

        private Vector3 CornerPoint
        {
            get
            {
                var bounds = round.shipInnerRoomBounds.bounds;
                var entry = EntrancePoint(true);
                var inward = DoorInward;
                // How far the launch position lies along the inward direction from the door.
                float depth = Vector3.Dot(LaunchPosition - DoorPoint, inward);
                float limit = float.PositiveInfinity;
                // Checks only x (0) and z (2); with inward (0,0,1), door z 0 and room max z 10,
                // limit is 9.5, stopping 0.5 short of the wall.
                for (int axis = 0; axis < 3; axis += 2)
                {
                    if (Mathf.Abs(inward[axis]) < 0.001f) continue;
                    float target = inward[axis] > 0f ?
                        bounds.max[axis] - 0.5f :
                        bounds.min[axis] + 0.5f;
                    limit = Mathf.Min(limit, (target - DoorPoint[axis]) / inward[axis]);
                }
                var point = DoorPoint + inward * DockingRules.CornerDepth(depth, limit);
                point.y = entry.y; return point;
            }
        }

        // The route is stepped here on the host and reaches every client through the synced
        // state, so the returning drone is drawn at the pose that state gives.
        internal VisualPose ReturnProgress(VisualPose pose) => pose;

        /// <summary>
        /// Legs: 0 outside entrance, 1 inner corner, 2 and 3 the launch position, 4 the dock.
        /// </summary>
        internal void StepReturn(DroneState state, float dt)
        {
            if (!Available) return;
            // Wait inside the facility until the delay is over.
            if (facilityWaits.TryGetValue(state.Id, out float facilityWait))
            {
                facilityWait += dt;
                if (!DockingRules.FacilityWaitOver(facilityWait)) { facilityWaits[state.Id] = facilityWait; return; }
                facilityWaits.Remove(state.Id);
            }
            // Missing entries count as -1, which triggers route selection below.
            int leg = returnLegs.TryGetValue(state.Id, out leg) ? leg : -1;
            if (leg < 0) { leg = InitializeReturnRoute(state); state.Epoch++; }
            Vector3 target = leg == 0 ? EntrancePoint(false) : leg == 1 ? CornerPoint :
                leg < 4 ? LaunchPosition : DockPosition;
            // Leg 4 lands slowly; a leg 0 that started from the recall point descends at
            // ReturnDescentSpeed; all others use ReturnSpeed.
            float flightSpeed = leg == 4 ? DockingRules.LandingSpeed : leg == 0 && !localReturns.Contains(state.Id) ? DockingRules.ReturnDescentSpeed : DockingRules.ReturnSpeed;
            var distance = target - state.Position;
            float horizontal = new Vector2(distance.x, distance.z).magnitude;
            // From leg 3 on, the drone turns toward the dock yaw; earlier it faces its course once
            // more than 0.1 away horizontally.
            if (leg >= 3) state.Yaw = Mathf.MoveTowardsAngle(state.Yaw, DockYaw, dt * DockingRules.DockTurnSpeed);
            else if (horizontal > 0.1f)
            {
                float course = Mathf.Atan2(distance.x, distance.z) * Mathf.Rad2Deg;
                state.Yaw = Mathf.MoveTowardsAngle(state.Yaw, course, dt * DockingRules.ApproachTurnSpeed);
                // Turn before moving on the corner and launch legs.
                if ((leg == 1 || leg == 2) && DockingRules.TurnFirst(Mathf.DeltaAngle(state.Yaw, course), horizontal)) return;
            }
            state.Position = Vector3.MoveTowards(state.Position, target, flightSpeed * dt);
            state.Inside = false;
            // Arrival means within 0.001 units of the target.
            if ((state.Position - target).sqrMagnitude <= 0.000001f)
            {
                // Legs 0 to 2 advance on arrival; leg 3 and final docking also wait until the yaw
                // is aligned with the dock.
                if (leg == 3)
                {
                    // Descend over the station only after the remaining turn.
                    if (Mathf.Abs(Mathf.DeltaAngle(state.Yaw, DockYaw)) <= 0.01f) returnLegs[state.Id] = 4;
                }
                else if (leg < 4) returnLegs[state.Id] = leg + 1;
                else if (Mathf.Abs(Mathf.DeltaAngle(state.Yaw, DockYaw)) <= 0.01f) Dock(state);
            }
        }

        /// <summary>
        /// Snaps the drone onto the dock, or to the room center without a station, clears its route
        /// entries and bumps Epoch.
        /// </summary>
        internal void Dock(DroneState state)
        {
            if (!round) return;
            // Only a drone that was returning while the station is available triggers the docked
            // notification.
            bool arrivedHome = state.Returning && Available;
            state.Position = station ? DockPosition : round.shipInnerRoomBounds.bounds.center;
            state.Yaw = DockYaw; state.Pitch = 0f;
            state.Docked = true; state.Returning = false; state.Deployed = false;
            state.Inside = false; state.Epoch++;
            returnLegs.Remove(state.Id); localReturns.Remove(state.Id); facilityWaits.Remove(state.Id);
            if (arrivedHome) Plugin.Instance.NotifyDocked(StationId);
        }

        /// <summary>
        /// Holds a charging drone on the dock each step; charge only rises while the station is
        /// available.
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
                // Charging speed is scaled by the battery chosen in the appearance settings.
                state.Charge = DockingRules.Recharge(state.Charge, dt * BatteryRules.ChargeScale(Plugin.Instance.Appearance.Battery));
                // FinishedCharging compares charge before and after this step to decide when to
                // send the charged notification.
                if (DockingRules.FinishedCharging(before, state.Charge)) Plugin.Instance.NotifyCharged(StationId);
            }
        }

        /// <summary>
        /// Unlike a round change in Tick, this also forgets the replicated station id and every
        /// drone's route progress.
        /// </summary>
        internal void Reset()
        {
            round = null; station = null; groundedStation = null; stationId = appliedStation = ulong.MaxValue;
            migrationChecked = loadChecked = false;
            returnLegs.Clear(); localReturns.Clear(); facilityWaits.Clear();
            nextEnsure = nextRepair = readyAt = 0f;
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems")]
    internal static class DroneStationItemsLoadedPatch
    {
        /// <summary>
        /// Runs after the ship's grabbable items are loaded so setup can continue after a short
        /// delay.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix() { Plugin.Instance.Docking.ItemsLoaded(); }
    }

    [HarmonyPatch(typeof(StartOfRound), "ResetShip")]
    internal static class DroneModulesFiredPatch
    {
        /// <summary>
        /// After the ship resets, bought drone modules are reset; failures are reported instead of
        /// thrown.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            try { Plugin.Instance.ResetModulePurchases(); }
            catch (Exception error) { Plugin.Instance.Report("Unable to reset bought drone modules after firing", error); }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
    internal static class DroneDepartureDockPatch
    {
        /// <summary>
        /// Docks drones before ShipLeave runs, ahead of other prefixes.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix() { Plugin.Instance.DockForDeparture(); }
    }
}

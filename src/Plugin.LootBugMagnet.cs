/*
 * Lets loot bugs steal low-flying drones, and runs the drone magnet that carries players, bodies
 * and cruisers. On the server, LootBugThinking moves each bug from spotting a drone to a chase
 * entry in lootChases, then to a hold in lootHolds. TickLootBugs later releases the drone at the
 * nest, on stun or death, or after too long, and DropDrone records a lootFreed entry that
 * FreeForBugs uses to block re-targeting. Grab and release go out as GameEvents that ApplyLootBug
 * mirrors into LootBugHolds on every machine. PickUpWithMagnet fills Carrying and CarryKind,
 * StepMagnet drains charge and counts hold-to-drop, and TickMagnets pulls carried things to
 * MagnetPoint and lets go of anything no drone carries any more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace UtilityDrone
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// A missing config entry counts as on, so this reads true before BindLootBugs has set
        /// lootBugConfig.
        /// </summary>
        bool LootBugsOn => lootBugConfig == null || lootBugConfig.Value;

        /// <summary>
        /// The 2 m in the description is text built from 2f with format "0.#"; the actual height
        /// test is LootBugRules.Low.
        /// </summary>
        void BindLootBugs() => lootBugConfig = Moved(Config, HealthSection, "LootBugsGrabDrone", true,
            new ConfigDescription(
                "Host: loot bugs take a drone flying low (within " + 2f.ToString("0.#") + " m of the floor) for loot, " +
                "carry it to their nest and drop it there. Hitting, stunning or zapping the bug frees the drone."),
            "Enemies", "LootBugsGrabDrone");

        /// <summary>
        /// Reads the event-fed LootBugHolds, so it answers on clients too; lootHolds exists only on
        /// the server.
        /// </summary>
        internal bool HeldByLootBug(ulong drone) => LootBugHolds.ContainsKey(drone);

        /// <summary>
        /// Works in three stages: a bug already carrying is kept in state 1, a bug with a chase
        /// keeps tracking, chasing or grabbing its drone, and an idle bug takes the first eligible
        /// drone. Only a spawned bug owned by the server acts.
        /// </summary>
        internal void LootBugThinking(HoarderBugAI bug)
        {
            if (!Server || !bug || !bug.IsSpawned || !bug.IsOwner) return;
            try
            {
                var id = bug.NetworkObjectId;
                if (lootHolds.Values.Contains(bug))
                {
                    // A carrying bug found back in state 0 is put into state 1, the state
                    // GrabDrone sets.
                    if (bug.currentBehaviourStateIndex == 0) bug.SwitchToBehaviourState(1);
                    return;
                }
                // Any of these ends a pending chase: config off, a dead or stunned bug, a state
                // other than 0, or a bug already holding an item.
                if (!LootBugsOn || bug.isEnemyDead || bug.stunNormalizedTimer > 0f
                    || bug.currentBehaviourStateIndex != 0 || bug.heldItem != null)
                {
                    lootChases.Remove(id);
                    return;
                }
                if (lootChases.TryGetValue(id, out var commitment))
                {
                    // The chased drone may have left Fleet; a null state then drops the chase.
                    var s = Fleet.TryGetValue(commitment.Drone, out var known) ? known : null;
                    if (s == null || !Takeable(s)) { lootChases.Remove(id); return; }
                    // Vision, not a flat range: a drone out of sight for too long is given up.
                    if (LootBugSees(bug, s) && LootBugRules.Low(FloorRise(s))) commitment.Seen = Time.time;
                    else if (Time.time - commitment.Seen >= LootBugRules.LoseSight)
                    {
                        lootChases.Remove(id);
                        Info("Loot bug " + id + " lost sight of drone " + s.Id);
                        return;
                    }
                    // Horizontal distance and height difference are split for InReach; a drone 1.5
                    // m to the side and 0.5 m up gives 1.5 and 0.5.
                    var offset = s.Position - bug.transform.position;
                    var verticalOffset = offset.y;
                    offset.y = 0f;
                    // A grab also needs the drone still low, so a drone that climbs in reach is
                    // chased on rather than taken.
                    if (LootBugRules.InReach(offset.magnitude, verticalOffset) && LootBugRules.Low(FloorRise(s)))
                    {
                        GrabDrone(bug, id, s);
                    }
                    else if (!ChaseDrone(bug, s))
                    {
                        // When no path exists the chase ends, and the drone can be picked again on
                        // a later scan.
                        lootChases.Remove(id);
                    }
                    return;
                }
                // Iterates a copy of Fleet. ChaseDrone sits inside the condition, so a drone that
                // fails pathing has already cleared the bug's targetItem and search before it is
                // skipped.
                foreach (var s in Fleet.Values.ToList())
                {
                    if (!Takeable(s) || !FreeForBugs(s)) continue;
                    if (!LootBugSees(bug, s) || !LootBugRules.Low(FloorRise(s)) || !ChaseDrone(bug, s)) continue;
                    lootChases[id] = new LootChase { Drone = s.Id, Seen = Time.time };
                    Info("Loot bug " + id + " spotted drone " + s.Id + " flying low and is going for it");
                    return;
                }
            }
            catch (Exception e)
            {
                // Only the first exception is reported; the flag is shared with TickLootBugs, so
                // one failure silences both.
                if (!lootBugReported) Report("Loot bug drone grab failed", e);
                lootBugReported = true;
            }
        }

        /// <summary>
        /// `!(s.Rebuild &gt; 0f)` passes NaN as not rebuilding. A drone held by a loot bug or in
        /// dogHolds, or one that carries or grapples, is never takeable.
        /// </summary>
        bool Takeable(DroneState s) => LootBugsOn && s.Deployed && !s.Docked && !s.Returning
            && !(s.Rebuild > 0f) && !HealthRules.Wrecked(s.Health) && s.CarryKind == CarryKind.None && s.GrappleKind == GrappleRules.None
            && !lootHolds.ContainsKey(s.Id) && !dogHolds.ContainsKey(s.Id)
            // A drone a snake is on is left to that snake.
            && SnakesOnDrone(s.Id) == 0;

        // After a loot bug has let a drone go, that drone is no target until enough
        // time has passed and it has moved far enough from where it was dropped.
        bool FreeForBugs(DroneState s)
        {
            // A drone never dropped by a bug is free straight away.
            if (!lootFreed.TryGetValue(s.Id, out var freed)) return true;
            // A drop with no nest stores NaN, so the distance moved counts as infinite and only
            // elapsed time limits it in Free.
            var moved = Finite(freed.Nest) ? Vector3.Distance(freed.Nest, s.Position) : float.PositiveInfinity;
            if (!LootBugRules.Free(Time.time - freed.Time, moved)) return false;
            // Once the drone is free again its record is removed, so later checks return true at
            // once.
            lootFreed.Remove(s.Id);
            return true;
        }

        // Range, view angle and a clear line from the bug's eye to the drone.
        bool LootBugSees(HoarderBugAI bug, DroneState drone)
        {
            // Falls back to the bug's transform when it has no eye.
            var eye = bug.eye ? bug.eye : bug.transform;
            var to = drone.Position - eye.position;
            if (!LootBugRules.Sees(to.magnitude, Vector3.Angle(eye.forward, to))) return false;
            var mask = StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
            return ClearShot(eye.position, drone.Position, Item(drone.Id), mask);
        }

        // Distance from the drone down to the nearest floor below it. The drone's
        // own colliders don't count.
        float FloorRise(DroneState s)
        {
            // The drone's own item is used to skip hits on its own colliders.
            var own = Item(s.Id);
            var mask = StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMask : -5;
            var rise = float.PositiveInfinity;
            // RaycastAll results are unordered, so the minimum is taken. Nothing within 3 m leaves
            // PositiveInfinity. Hits at 0.1 m on its own collider and 1.9 m on the floor give 1.9.
            foreach (var hit in Physics.RaycastAll(s.Position, Vector3.down, 3f, mask, QueryTriggerInteraction.Ignore))
            {
                if (!hit.collider) continue;
                if (own && hit.collider.transform.IsChildOf(own.transform)) continue;
                rise = Mathf.Min(rise, hit.distance);
            }
            return rise;
        }

        static bool ChaseDrone(HoarderBugAI bug, DroneState drone)
        {
            // Clears the bug's own item target and stops its search, so neither competes with the
            // drone destination.
            bug.targetItem = null;
            if (bug.searchForItems != null && bug.searchForItems.inProgress) bug.StopSearch(bug.searchForItems, false);
            // The drone is in the air, so its position is snapped to the navmesh within 5 m before
            // pathing.
            var at = RoundManager.Instance
                ? RoundManager.Instance.GetNavMeshPosition(drone.Position, default(NavMeshHit), 5f, -1)
                : drone.Position;
            // A place the bug cannot path to is no target.
            return bug.SetDestinationToPosition(at, true);
        }

        /// <summary>
        /// Hands the drone to the bug: every chase for it ends and the bug
        /// heads back to its nest.
        /// </summary>
        void GrabDrone(HoarderBugAI bug, ulong id, DroneState drone)
        {
            // Every other bug chasing this drone drops its chase; the ToList copy is needed
            // because the loop removes entries from the dictionary.
            foreach (var other in lootChases.Where(c => c.Value.Drone == drone.Id).Select(c => c.Key).ToList()) lootChases.Remove(other);
            lootChases.Remove(id);
            lootHolds[drone.Id] = bug;
            lootHeldSince[drone.Id] = Time.time;
            // Clears any old release record so it can't block the drone after this grab ends.
            lootFreed.Remove(drone.Id);
            CancelLockpick(drone);
            ClearHack(drone);
            bug.SwitchToBehaviourState(1);
            // Client carries the bug's id; ApplyLootBug stores it as the LootBugHolds value, which
            // LootBugArms matches against the bug's NetworkObjectId.
            Emit(new GameEvent { Kind = (int)GameEventKind.LootBugGrab, Client = id, Item = drone.Id, Position = bug.transform.position });
            // ulong.MaxValue marks a drone without a pilot.
            if (drone.Pilot != ulong.MaxValue) Tell(drone.Pilot, "A loot bug grabbed the drone!");
            Info("Loot bug " + id + " grabbed drone " + drone.Id + " and is taking it to its nest");
            BroadcastFleet();
        }

        /// <summary>
        /// Where the drone held by a loot bug should be this frame.
        /// </summary>
        bool LootBugCarry(DroneState s, out Vector3 at)
        {
            // The out value defaults to the current position, so a false return still gives the
            // caller a usable point.
            at = s.Position;
            if (!lootHolds.TryGetValue(s.Id, out var bug) || !bug) return false;
            // grabTarget is what the bug itself locks the held item to; without one
            // the drone is carried a little above the bug.
            at = bug.grabTarget
                ? bug.grabTarget.position
                : bug.transform.position + Vector3.up * 0.8f;
            // A non-finite point, as from a broken transform, is rejected.
            return Finite(at);
        }

        void TickLootBugs()
        {
            // On a non-server these server-only tables are emptied; lootFreed is left as it is.
            if (!Server) { lootHolds.Clear(); lootHeldSince.Clear(); lootChases.Clear(); return; }
            if (lootHolds.Count == 0) return;
            // Runs only on every CheckFrames-th frame; with 5 that is frames 0, 5, 10 and so on.
            if (Time.frameCount % LootBugRules.CheckFrames != 0) return;
            try
            {
                // The held-too-long test is timed apart from the frame gate; the next check time
                // moves forward only when a check runs.
                var check = Time.time >= nextLootLimitCheck;
                if (check) nextLootLimitCheck = Time.time + LootBugRules.LimitCheckSeconds;
                foreach (var pair in lootHolds.ToList())
                {
                    var bug = pair.Value;
                    // A drone gone from Fleet loses its hold, and a release event is sent so
                    // clients clear LootBugHolds; no lootFreed record is written.
                    if (!Fleet.TryGetValue(pair.Key, out var drone)) { lootHolds.Remove(pair.Key); lootHeldSince.Remove(pair.Key); Emit(new GameEvent { Kind = (int)GameEventKind.LootBugRelease, Item = pair.Key }); continue; }
                    var usable = drone.Deployed && !drone.Docked && !drone.Returning && !(drone.Rebuild > 0f);
                    // State 2, death, stun or loss of ownership frees the drone. The pilot is told
                    // only when the drone itself is still usable, so a docked, returning or
                    // rebuilding drone is freed silently.
                    if (!LootBugsOn || !usable || !bug || !bug.IsSpawned || !bug.IsOwner || bug.isEnemyDead
                        || bug.stunNormalizedTimer > 0f || bug.currentBehaviourStateIndex == 2)
                    {
                        DropDrone(drone, null, usable ? "The drone broke free of the loot bug." : null);
                        continue;
                    }
                    // Only horizontal distance to the nest counts.
                    var toNest = bug.nestPosition - bug.transform.position;
                    toNest.y = 0f;
                    // The nest drop needs state 1 and a finite nestPosition; DropDrone then lifts
                    // the drone DropHeight above the nest.
                    if (bug.currentBehaviourStateIndex == 1 && Finite(bug.nestPosition) && LootBugRules.AtNest(toNest.magnitude))
                    {
                        DropDrone(drone, bug.nestPosition, "The loot bug dropped the drone at its nest.");
                    }
                    else if (check && LootBugRules.HeldTooLong(Time.time - (lootHeldSince.TryGetValue(pair.Key, out var since) ? since : float.NaN)))
                    {
                        // A missing hold time passes NaN as the elapsed time to HeldTooLong.
                        DropDrone(drone, null, "The loot bug dropped the drone.");
                    }
                }
            }
            catch (Exception e)
            {
                if (!lootBugReported) Report("Loot bug drone carry failed", e);
                lootBugReported = true;
            }
        }

        /// <summary>
        /// Clears the hold and stores the release time and nest (NaN when none) for FreeForBugs.
        /// </summary>
        void DropDrone(DroneState drone, Vector3? nest, string message)
        {
            lootHolds.Remove(drone.Id);
            lootHeldSince.Remove(drone.Id);
            lootFreed[drone.Id] = new LootFreed { Time = Time.time, Nest = nest ?? new Vector3(float.NaN, float.NaN, float.NaN) };
            // With no nest the drone stays where it is.
            if (nest.HasValue) drone.Position = nest.Value + Vector3.up * LootBugRules.DropHeight;
            Emit(new GameEvent { Kind = (int)GameEventKind.LootBugRelease, Item = drone.Id, Position = drone.Position });
            if (message != null && drone.Pilot != ulong.MaxValue) Tell(drone.Pilot, message);
            Info("Drone " + drone.Id + " let go by a loot bug" + (nest.HasValue ? " at its nest" : ""));
            BroadcastFleet();
        }

        /// <summary>
        /// Any event kind other than LootBugGrab is treated as a release.
        /// </summary>
        void ApplyLootBug(GameEvent e)
        {
            if ((GameEventKind)e.Kind == GameEventKind.LootBugGrab) LootBugHolds[e.Item] = e.Client;
            else LootBugHolds.Remove(e.Item);
        }

        /// <summary>armsAngleWeight as it stood before the bug's own code ran.</summary>
        internal static float BugArmsBefore(HoarderBugAI bug) => bug ? BugArms.Invoke(bug) : 0f;

        /// <summary>
        /// Keeps the bug's arms raised while it carries a drone, since it holds
        /// no item of its own then.
        /// </summary>
        internal void LootBugArms(HoarderBugAI bug, float before)
        {
            // A bug with a real item of its own keeps its own arm weight.
            if (!bug || !bug.IsSpawned || bug.isEnemyDead || !bug.creatureAnimator || bug.heldItem != null) return;
            if (!LootBugHolds.ContainsValue(bug.NetworkObjectId)) return;
            // Eases from the earlier weight toward 0.85. With before 0.1 and deltaTime 0.02, t is
            // 0.16, giving 0.1 + 0.75 × 0.16 = 0.22; at deltaTime 0.125 or more it jumps straight
            // to 0.85.
            var weight = Mathf.Lerp(before, 0.85f, 8f * Time.deltaTime);
            // BugArms.Invoke is assigned to, so it returns a reference and the new weight is
            // written into the bug.
            BugArms.Invoke(bug) = weight;
            bug.creatureAnimator.SetLayerWeight(1, weight);
        }

        // Looked up by NetworkObjectId, which is the same on every machine.
        internal VehicleController Vehicle(ulong id)
        {
            // Returns null when there is no spawn manager, the id is unknown or the object is
            // destroyed.
            if (Spawns == null || !Spawns.SpawnedObjects.TryGetValue(id, out var no) || !no) return null;
            return no.GetComponent<VehicleController>();
        }

        // One trigger for people, bodies and cruisers; one carry at a time.
        void PickUpWithMagnet(DroneState state, Runtime runtime, Transform drone, ulong sender)
        {
            // Only one carry at a time; MagnetRules.CanUse also gates modules, mode, charge and
            // flight state.
            if (state.CarryKind != CarryKind.None || !MagnetRules.CanUse(Appearance.Modules, state.Mode, state.Deployed, state.Returning, state.Busy, state.Charge)) return;
            // By the if chain, a player wins over a body and a body over a cruiser.
            World.MagnetTarget(state, drone, out var player, out var cruiser, out var body);
            if (player)
            {
                state.Carrying = PlayerIds.IdOf(player); state.CarryKind = CarryKind.Player;
            }
            else if (body)
            {
                state.Carrying = body.NetworkObjectId; state.CarryKind = CarryKind.Body;
            }
            else if (cruiser)
            {
                state.Carrying = cruiser.NetworkObjectId; state.CarryKind = CarryKind.Vehicle;
            }
            else return;
            // Disarms and zeroes the hold, so the key press that made the grab can't count toward
            // a drop.
            runtime.MagnetArmed = false;
            runtime.MagnetHold = 0f;
            state.DropProgress = 0f;
            // Inside true selects magnetOnAudio in PlayMagnetSound; DropCarried sends the same
            // kind with Inside false for the off sound.
            Emit(new GameEvent { Kind = (int)GameEventKind.MagnetSound, Item = state.Id, Inside = true });
        }

        /// <summary>
        /// Any kind other than Player or Body falls to the vehicle check.
        /// </summary>
        bool CarryValid(DroneState state) => state.CarryKind == CarryKind.Player
            ? World.CanStayHeld(Player(state.Carrying))
            : state.CarryKind == CarryKind.Body
            ? BodyStaysHeld(Item(state.Carrying))
            : World.CanStayHeld(Vehicle(state.Carrying));

        // A carried body stays held only while it is spawned, loose and still a body.
        static bool BodyStaysHeld(GrabbableObject item) => item && item.NetworkObject && item.NetworkObject.IsSpawned && !item.isHeld && !item.isHeldByEnemy
            && !item.deactivated && BodyPins.BodyOf(item);

        // Bodies of dead players that a magnet may take.
        internal System.Collections.Generic.IEnumerable<GrabbableObject> MagnetBodies()
        {
            // Yields lazily, one grab object per dead player's body.
            var round = StartOfRound.Instance;
            if (!round) yield break;
            foreach (var player in round.allPlayerScripts)
            {
                var body = player ? player.deadBody : null;
                var grab = body && body.gameObject.activeInHierarchy ? body.grabBodyObject : null;
                // The grab object must map back to this very body, be grabbable, be able to stay
                // held and not be taken already.
                if (!grab || BodyPins.BodyOf(grab) != body || !grab.grabbable || !BodyStaysHeld(grab) || ItemTaken(grab)) continue;
                yield return grab;
            }
        }

        void StepMagnet(DroneState state, Runtime runtime, float dt, bool held)
        {
            if (state.CarryKind == CarryKind.None) return;
            if (!CarryValid(state)) { DropCarried(state); return; }
            // Charge is drained before the drop logic, at a rate set by charge, carry kind and dt.
            state.Charge = Spend(state.Charge, MagnetRules.Drain(state.Charge, state.CarryKind, dt));
            // Holding the key counts toward a drop only in magnet mode.
            var spaceHeld = held && state.Mode == ModuleRules.MagnetMode;
            runtime.MagnetHold = MagnetRules.DropHold(runtime.MagnetHold, spaceHeld, runtime.MagnetArmed, dt);
            // Releasing Space is what re-arms: still holding it after a grab must
            // not drop the thing again.
            if (!spaceHeld) runtime.MagnetArmed = true;
            state.DropProgress = MagnetRules.DropProgress(runtime.MagnetHold);
            // Reaching full progress drops the carry in the same step.
            if (state.DropProgress >= 1f) DropCarried(state);
        }

        void DropCarried(DroneState state)
        {
            ClearCarry(state);
            Emit(new GameEvent { Kind = (int)GameEventKind.MagnetSound, Item = state.Id });
        }

        static void ClearCarry(DroneState state)
        {
            // ulong.MaxValue marks nothing carried, the same sentinel as Pilot.
            state.Carrying = ulong.MaxValue;
            state.CarryKind = CarryKind.None;
            state.DropProgress = 0f;
        }

        // The carried player asks to be let go.
        void PlayerLetGo(DroneState state, ulong sender)
        {
            // Only the carried player can free itself; requests from anyone else are ignored.
            if (state.CarryKind == CarryKind.Player && state.Carrying == sender) DropCarried(state);
        }

        void PlayMagnetSound(GameEvent e)
        {
            // The sound plays on the marker's Warning source; with no marker or round nothing
            // plays.
            var marker = Marker(e.Item);
            var round = StartOfRound.Instance;
            if (!marker || !round || !marker.Warning) return;
            var clip = e.Inside ? round.magnetOnAudio : round.magnetOffAudio;
            if (clip) marker.Warning.PlayOneShot(clip, FlightRules.OneShotVolume);
        }

        // Under the magnet module, following the module's pose rather than the drone body.
        Vector3 MagnetPoint(DroneState state)
        {
            ModulePose(state, out var at, out var yaw, out _);
            // Only yaw turns LocalPoint, so the module's pitch and roll don't move the point.
            return at + Quaternion.Euler(0f, yaw, 0f) * DroneMagnet.LocalPoint;
        }

        // With a cruiser on the magnet, the move needs a floor and is limited by the cruiser.
        Vector3 MoveDrone(DroneState state, Vector3 delta, Transform drone)
        {
            var cruiser = state.CarryKind == CarryKind.Vehicle ? Vehicle(state.Carrying) : null;
            if (!cruiser) return World.Move(state.Position, delta, drone, false);
            // CarriedCruiser is set only for these calls; the finally clears it even when they
            // throw.
            World.CarriedCruiser = cruiser;
            try { return World.LimitCruiser(state.Position, World.Move(state.Position, delta, drone, true), cruiser, drone); }
            finally { World.CarriedCruiser = null; }
        }

        /// <summary>
        /// Returns the distance since the last call and stores the new point; the first call gives
        /// 0. (0,5,0) then (0,5,3) gives 3.
        /// </summary>
        static float MagnetMoved(Dictionary<ulong, Vector3> last, ulong drone, Vector3 magnet)
        {
            var moved = last.TryGetValue(drone, out var previous) ? Vector3.Distance(previous, magnet) : 0f;
            last[drone] = magnet;
            return moved;
        }

        void TickMagnets()
        {
            // These sets are rebuilt on each call and then compared with the carried sets to find
            // what to release.
            magnetPlayers.Clear();
            magnetCruisers.Clear();
            magnetBodies.Clear();
            var magnetFitted = ModuleRules.Has(Appearance.Modules, ModuleRules.MagnetMode);
            foreach (var state in Fleet.Values)
            {
                var visuallyActive = magnetFitted && !ModulesOff(state);
                var marker = Marker(state.Id);
                if (marker) DroneMagnet.For(marker).Tick(visuallyActive, state.CarryKind != CarryKind.None);
                // lastMagnet keeps entries only for employee kinds; cruisers use
                // lastCruiserMagnet.
                if (!MagnetRules.Employee(state.CarryKind)) lastMagnet.Remove(state.Id);
                if (state.CarryKind != CarryKind.Vehicle) lastCruiserMagnet.Remove(state.Id);
                if (state.CarryKind == CarryKind.Player)
                {
                    var player = Player(state.Carrying);
                    // A missing or dead player is left out of magnetPlayers, so the loop below
                    // releases it.
                    if (!player || player.isPlayerDead) { lastMagnet.Remove(state.Id); continue; }
                    magnetPlayers.Add(player);
                    var magnet = MagnetPoint(state);
                    // FollowStep takes the pull distance for this frame and how far the magnet
                    // moved.
                    HoldPlayer(player, magnet, MagnetRules.FollowStep(MagnetRules.PullSpeed * Time.deltaTime, MagnetMoved(lastMagnet, state.Id, magnet)));
                }
                // This is a separate if, while the vehicle branch below is chained to it with
                // else.
                if (state.CarryKind == CarryKind.Body)
                {
                    var bodyItem = Item(state.Carrying);
                    var body = BodyPins.BodyOf(bodyItem);
                    if (!ReferenceEquals(body, null) && !bodyItem.isHeld && !bodyItem.isHeldByEnemy)
                    {
                        magnetBodies.Add(state.Id);
                        var magnet = MagnetPoint(state);
                        // The ragdoll hangs below its pelvis: a corpse held at the magnet
                        // point puts its own torso inside the drone's collider.
                        var hang = magnet + Vector3.down * MagnetRules.BodyHang;
                        carriedBodies.Pin(state.Id, body, _ => hang,
                            MagnetRules.FollowStep(MagnetRules.PullSpeed * Time.deltaTime, MagnetMoved(lastMagnet, state.Id, magnet)));
                    }
                }
                else if (state.CarryKind == CarryKind.Vehicle)
                {
                    var cruiser = Vehicle(state.Carrying);
                    if (!cruiser) continue;
                    magnetCruisers.Add(cruiser);
                    // Both seat triggers are blocked while carried; LetGoOfCruiser restores them.
                    cruiser.driverSeatTrigger.interactable = cruiser.passengerSeatTrigger.interactable = false;
                }
            }
            // Whatever no drone carries any more is let go.
            if (carriedPlayers.Count > 0)
                foreach (var player in carriedPlayers.ToArray())
                    if (!magnetPlayers.Contains(player)) LetGoOfPlayer(player);
            // Copies to arrays because LetGoOfPlayer and LetGoOfCruiser remove from these sets.
            if (carriedCruisers.Count > 0)
                foreach (var cruiser in carriedCruisers.ToArray())
                    if (!magnetCruisers.Contains(cruiser)) LetGoOfCruiser(cruiser);
            foreach (var id in carriedBodies.Drones)
                if (!magnetBodies.Contains(id)) carriedBodies.Release(id);
            // Added after the release pass, so the set holds exactly the cruisers carried now.
            carriedCruisers.UnionWith(magnetCruisers);
            TickMagnetEscape();
        }

        void HoldPlayer(PlayerControllerB player, Vector3 magnet, float step)
        {
            carriedPlayers.Add(player);
            // These flags stay set for as long as the player is held.
            player.inSpecialInteractAnimation = true;
            player.freeRotationInInteractAnimation = true;
            player.disableSyncInAnimation = true;
            // The player hangs PlayerHeight below the magnet and moves at most step per call.
            player.transform.position = Vector3.MoveTowards(player.transform.position, magnet + Vector3.down * MagnetRules.PlayerHeight, step);
        }

        void LetGoOfPlayer(PlayerControllerB player)
        {
            carriedPlayers.Remove(player);
            // The entry is removed even when the player object is destroyed.
            if (!player) return;
            player.disableSyncInAnimation = false;
            // During an enemy animation the interact flags are left to that animation.
            if (player.inAnimationWithEnemy) return;
            player.inSpecialInteractAnimation = false;
            player.freeRotationInInteractAnimation = false;
            player.ResetZAndXRotation();
            // The local player gets its fall reset; a remote player gets its current local
            // position as serverPlayerPosition.
            if (player == Local) player.ResetFallGravity(); else player.serverPlayerPosition = player.transform.localPosition;
        }

        void LetGoOfCruiser(VehicleController cruiser)
        {
            carriedCruisers.Remove(cruiser);
            if (!cruiser) return;
            cruiser.driverSeatTrigger.interactable = true;
            // The passenger trigger stays off while a passenger sits in the cruiser.
            cruiser.passengerSeatTrigger.interactable = !cruiser.currentPassenger;
        }

        /// <summary>
        /// Runs on the local machine: a carried player holds use to send a drop command.
        /// </summary>
        void TickMagnetEscape()
        {
            var player = Local;
            var carried = player
                ? Fleet.Values.FirstOrDefault(s => s.CarryKind == CarryKind.Player && s.Carrying == LocalId)
                : null;
            if (carried == null) { magnetEscape = 0f; return; }
            // Use held while a menu or chat is open doesn't count.
            var typing = player.quickMenuManager.isMenuOpen || player.isTypingChat;
            magnetEscape = MagnetRules.DropHold(magnetEscape, View.UseHeld && !typing, true, Time.unscaledDeltaTime);
            // Sends only at full progress and at most once a second; magnetEscape isn't reset, so
            // it resends each second while use is held.
            if (MagnetRules.DropProgress(magnetEscape) < 1f || Time.unscaledTime < nextEscape) return;
            nextEscape = Time.unscaledTime + 1f;
            Submit(new Command { Op = (int)Op.MagnetDrop, Drone = carried.Id });
        }

        void DrawMagnetEscape()
        {
            // The prompt shows only while the local player is carried.
            if (Local && carriedPlayers.Contains(Local))
                DroneHud.DrawMagnetPrompt(MagnetRules.DropProgress(magnetEscape));
        }

        void ClearMagnets()
        {
            // Arrays again, since the let-go calls remove from these sets.
            foreach (var player in carriedPlayers.ToArray()) LetGoOfPlayer(player);
            foreach (var cruiser in carriedCruisers.ToArray()) LetGoOfCruiser(cruiser);
            carriedBodies.Clear();
            lastMagnet.Clear();
            lastCruiserMagnet.Clear();
            magnetEscape = 0f;
        }

        internal bool CruiserCarried(VehicleController cruiser) => CruiserCarrier(cruiser) != null;

        /// <summary>
        /// Linear scan over Fleet; returns null when the cruiser has no NetworkObject.
        /// </summary>
        DroneState CruiserCarrier(VehicleController cruiser)
        {
            foreach (var state in Fleet.Values)
                if (state.CarryKind == CarryKind.Vehicle && cruiser.NetworkObject
                    && state.Carrying == cruiser.NetworkObjectId) return state;
            return null;
        }

        // While carried, the cruiser is kinematic and follows its drone's magnet,
        // turning level to its own heading.
        internal void MoveCarriedCruiser(VehicleController cruiser)
        {
            var state = CruiserCarrier(cruiser);
            if (state == null) return;
            var rigidbody = cruiser.mainRigidbody;
            // The rigidbody is made kinematic here; this method never turns that off.
            rigidbody.isKinematic = true;
            var heading = Quaternion.Euler(0f, cruiser.transform.eulerAngles.y, 0f);
            var bounds = cruiser.boundsCollider;
            // Top centre of the bounds collider, expressed in the cruiser's local space.
            var modelCenter = cruiser.transform.InverseTransformPoint(bounds.transform.TransformPoint(bounds.center + Vector3.up * bounds.size.y * 0.5f));
            var magnet = MagnetPoint(state);
            // Places that top centre at the magnet after scaling and turning it to the level
            // heading.
            var target = magnet - heading * Vector3.Scale(modelCenter, cruiser.transform.lossyScale);
            var carriedStep = MagnetRules.FollowStep(MagnetRules.PullSpeed * Time.fixedDeltaTime, MagnetMoved(lastCruiserMagnet, state.Id, magnet));
            var next = Vector3.MoveTowards(rigidbody.position, target, carriedStep);
            // Levels the cruiser at most 90 degrees per second.
            var nextRotation = Quaternion.RotateTowards(rigidbody.rotation, heading, 90f * Time.fixedDeltaTime);
            rigidbody.MovePosition(next);
            rigidbody.MoveRotation(nextRotation);
            cruiser.syncedPosition = next;
            cruiser.syncedRotation = nextRotation;
        }

        // A drone is in maintenance.
        internal bool MaintenanceOwnsInput => maintenanceDrone != ulong.MaxValue;

        void BindMaintenance()
        {
            // Values outside MinPrice to MaxPrice are outside the accepted range for the entry.
            kitPriceConfig = Config.Bind("Drone", "MaintenanceKitPrice", MaintenanceRules.DefaultPrice,
                new ConfigDescription(
                    "Host: the Maintenance Kit's store price in credits. A crewmate holds E on the drone with it for "
                    + "5 seconds to fill its battery and health; the kit is used up.",
                    new AcceptableValueRange<int>(MaintenanceRules.MinPrice, MaintenanceRules.MaxPrice)));
            // The price takes effect at bind time, before ApplyMaintenanceConfig runs.
            MaintenanceRules.Price = kitPriceConfig.Value;
        }

        void ApplyMaintenanceConfig()
        {
            // The config value is re-read when bound, and the kit item is then given the price.
            if (kitPriceConfig != null) MaintenanceRules.Price = kitPriceConfig.Value;
            MaintenanceKitItem.ApplyPrice(MaintenanceRules.Price);
        }
    }
}

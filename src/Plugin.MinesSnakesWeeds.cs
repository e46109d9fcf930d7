/*
 * Runs the drone-side effects of level hazards: landmines pressed by hovering drones, explosions
 * that damage drones, and tulip snakes that spot, chase, latch onto and carry drones. It also
 * handles the pilot's unstick, emergency reserve, kamikaze and weed-killer actions, and the local
 * effects of a wrecked drone's blast. Server-only ticks and callbacks keep state in shared
 * dictionaries: pressing, fuses and blown for mines, and snakeChases and snakeGrips for snakes.
 * Outcomes go out as GameEvent records through Emit. ApplySnake, StartWeedSpray, ApplyWeedRemoval
 * and ApplyWreckBlast turn those records into local state and effects. SnakeRiding and SnakePull
 * then read SnakesOnDrones to pin each snake to its seat and to drag the drone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;
using USceneManager = UnityEngine.SceneManagement.SceneManager;

namespace UtilityDrone
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Server tick for landmine contact. A mine is pressed the first time a drone overlaps it,
        /// and set off by LeaveMines once the drone stops overlapping it.
        /// </summary>
        private void TickMines()
        {
            // When this isn't the server or health rules are off, all tracked presses and pending
            // fuses are dropped, so they can never set anything off later.
            if (!Server || !HealthRules.Enabled) { pressing.Clear(); fuses.Clear(); return; }
            try
            {
                // Drones that left Fleet while still pressing are released with a null set, which
                // sets off every armed mine they held.
                foreach (ulong gone in pressing.Keys.Where(k => !Fleet.ContainsKey(k)).ToList()) LeaveMines(gone, null);
                foreach (DroneState drone in Fleet.Values)
                {
                    // touching is one scratch set shared by all drones, so it is cleared first.
                    // Otherwise one drone's contacts would carry into the next drone.
                    touching.Clear();
                    // A drone that isn't huntable keeps an empty touching set, so LeaveMines below
                    // releases, and sets off, anything it was pressing.
                    if (Huntable(drone))
                    {
                        // The non-alloc query writes into mineHits and returns at most its length.
                        // Colliders beyond the buffer size are ignored.
                        int n = Physics.OverlapSphereNonAlloc(drone.Position, TrapRules.DroneRadius, mineHits, MineLayers,
                            QueryTriggerInteraction.Collide);
                        for (int i = 0; i < n; i++)
                        {
                            Collider col = mineHits[i];
                            if (!col) continue;
                            // The Landmine component may sit on the collider's own object, a child
                            // or a parent, so both directions are searched.
                            Landmine mine = col.GetComponentInChildren<Landmine>();
                            if (!mine) mine = col.GetComponentInParent<Landmine>();
                            if (mine && !mine.hasExploded && MineArmed(mine)) touching.Add(mine);
                        }
                    }
                    // A set is created only when the drone touches something, so idle drones never
                    // gain an entry in pressing.
                    if (!pressing.TryGetValue(drone.Id, out HashSet<Landmine> last))
                    {
                        if (touching.Count == 0) continue;
                        last = pressing[drone.Id] = new HashSet<Landmine>();
                    }
                    // HashSet.Add is true only for a mine not already in the set.
                    // PressMineServerRpc therefore fires once per contact rather than every tick.
                    foreach (Landmine mine in touching) if (last.Add(mine))
                    {
                        mine.PressMineServerRpc();
                        Info($"Drone {drone.Id} pressed a landmine");
                    }
                    // Releases mines that were in last but are not in touching this tick.
                    LeaveMines(drone.Id, touching);
                }
                // fuses maps a mine to the Time.time at which it was set off. For example, if
                // MineFuse were 0.5, a mine set off at 10.0 would be handled on the first tick at
                // or after 10.5. The drone-damage check then runs one metre above the mine.
                foreach (KeyValuePair<Landmine, float> f in fuses.Where(f => Time.time - f.Value >= MineFuse).ToList())
                {
                    fuses.Remove(f.Key);
                    // Adding the mine to blown stops MineSetOff from queuing it again.
                    if (f.Key) blown.Add(f.Key);
                    if (f.Key) ExplosionWentOff(f.Key.transform.position + Vector3.up, MineKill, MineReach, MineDamage, false);
                }
            }
            catch (Exception error)
            {
                // Only the first failure is reported, and the flag stays set for the rest of the
                // session.
                if (!trapsReported) Report("Landmine drone check failed", error);
                trapsReported = true;
            }
        }

        /// <summary>
        /// Removes from the drone's pressed set each mine not in still, where a null still means
        /// all of them. Each removed mine that is still armed and unexploded is set off.
        /// </summary>
        private void LeaveMines(ulong id, HashSet<Landmine> still)
        {
            if (!pressing.TryGetValue(id, out HashSet<Landmine> last)) return;
            // Iterates a copy because entries are removed from last inside the loop.
            foreach (Landmine mine in last.ToList()) if (still == null || !still.Contains(mine))
            {
                last.Remove(mine);
                if (mine && !mine.hasExploded && MineArmed(mine))
                {
                    ((IHittable)mine).Hit(1, Vector3.zero);
                    Info($"Drone {id} flew off a landmine and set it off");
                }
            }
            // Empty entries are removed, which keeps the TickMines rule that only drones touching
            // something hold a set.
            if (last.Count == 0) pressing.Remove(id);
        }

        /// <summary>
        /// Queues a fuse timestamp once per mine. The call is ignored if the mine already blew or
        /// already has a fuse running.
        /// </summary>
        internal void MineSetOff(Landmine mine)
        {
            if (Server && HealthRules.Enabled && mine && !blown.Contains(mine) && !fuses.ContainsKey(mine))
                fuses[mine] = Time.time;
        }

        /// <summary>
        /// Cancels any pending fuse, so TickMines won't also run the drone check for this mine.
        /// Destroyed mines are pruned from blown before the new one is added.
        /// </summary>
        internal void MineDetonating(Landmine mine)
        {
            if (!mine) return;
            fuses.Remove(mine);
            blown.RemoveWhere(m => !m);
            blown.Add(mine);
        }

        /// <summary>
        /// Server-side drone damage from a blast at a point. Damage falls off with distance per
        /// TrapRules, and a wall in between can shield the drone.
        /// </summary>
        internal void ExplosionWentOff(Vector3 at, float killRange, float damageRange, int damage, bool throughCars)
        {
            // The negated comparison also rejects a NaN damageRange.
            if (!Server || !HealthRules.Enabled || !(damageRange > 0f) || !Finite(at)) return;
            // Iterates a copy, so Fleet may change during the loop without breaking it.
            foreach (DroneState drone in Fleet.Values.ToList())
            {
                if (!HealthRules.CanTakeDamage(drone.Deployed, drone.Docked, drone.Returning, drone.Rebuild)) continue;
                float distance = Vector3.Distance(at, drone.Position);
                float amount = TrapRules.ExplosionDamage(distance, killRange, damageRange, damage);
                if (amount <= 0f) continue;
                // Only the first blocking hit counts. If that hit is on CarLayer,
                // TrapRules.Shielded can let the blast through when throughCars is set.
                bool blocked = Physics.Linecast(at, drone.Position, out RaycastHit wall, BlastWalls,
                    QueryTriggerInteraction.Ignore);
                bool car = blocked && wall.collider && wall.collider.gameObject.layer == CarLayer;
                if (TrapRules.Shielded(blocked, car, throughCars, distance)) continue;
                // When DamageDrone returns false, no log line is written.
                if (!DamageDrone(drone.Id, amount)) continue;
                Info($"Drone {drone.Id} caught in an explosion {distance:0.0} m away: {amount:0} damage, {drone.Health:0} health left");
            }
        }

        /// <summary>
        /// A missing config entry counts as snakes being enabled.
        /// </summary>
        private bool SnakesOn => snakeConfig == null || snakeConfig.Value;

        /// <summary>
        /// Counts snakes seated on a drone by scanning SnakesOnDrones, whose keys are snake network
        /// ids.
        /// </summary>
        internal int SnakesOnDrone(ulong drone)
        {
            int count = 0;
            foreach (SnakeOn on in SnakesOnDrones.Values) if (on.Drone == drone) count++;
            return count;
        }

        /// <summary>
        /// A drone counts as flying only while deployed, not docked, not returning and not
        /// rebuilding.
        /// </summary>
        private bool Flying(DroneState s) => s.Deployed && !s.Docked && !s.Returning && !(s.Rebuild > 0f);

        /// <summary>
        /// Also excludes drones held by loot or dog holds, and drones with no room for another
        /// snake per TulipSnakeRules.Room.
        /// </summary>
        private bool Catchable(DroneState s) => SnakesOn && Flying(s) && !HealthRules.Wrecked(s.Health)
            && !lootHolds.ContainsKey(s.Id) && !dogHolds.ContainsKey(s.Id)
            && TulipSnakeRules.Room(SnakesOnDrone(s.Id));

        /// <summary>
        /// Returns true to let the snake run its own AI this frame, and false to suppress it.
        /// Non-server callers, non-owners and snakes with no chase always get true. A gripping
        /// snake always gets false.
        /// </summary>
        internal bool SnakeThinking(FlowerSnakeEnemy snake)
        {
            if (!Server || !snake || !snake.IsSpawned || !snake.IsOwner) return true;
            if (snakeGrips.ContainsKey(snake)) return false;
            if (!snakeChases.TryGetValue(snake, out SnakeChase chase)) return true;
            try
            {
                // Any of these conditions ends the chase and hands control back to the snake's AI.
                if (!SnakesOn || snake.isEnemyDead || snake.daytimeEnemyLeaving || snake.stunNormalizedTimer > 0f
                    || snake.currentBehaviourStateIndex != 0 || snake.clingingToPlayer
                    || !Fleet.TryGetValue(chase.Drone, out DroneState drone) || !Catchable(drone)) { snakeChases.Remove(snake); return true; }
                // While mid-leap or falling, the snake's own AI stays suppressed without steering.
                if (SnakeLeaping(snake) || SnakeFalling(snake)) return false;
                float distance = Vector3.Distance(snake.transform.position, drone.Position);
                bool sees = EnemySees(snake, drone, TulipSnakeRules.Sees);
                // Seen is refreshed only while the drone is visible. Lost then judges the chase
                // from distance and from time since the last sighting.
                if (sees) chase.Seen = Time.time;
                if (TulipSnakeRules.Lost(distance, Time.time - chase.Seen)) { snakeChases.Remove(snake); return true; }
                // Stops the snake's own search routine so it can't steer the snake elsewhere.
                if (snake.currentSearch != null && snake.currentSearch.inProgress)
                    snake.StopSearch(snake.currentSearch);
                if (snake.agent) snake.agent.speed = TulipSnakeRules.ChaseSpeed;
                SteerTo(snake, drone);
                if (sees && TulipSnakeRules.CanLeap(distance, Time.realtimeSinceStartup - snake.timeOfLastLeap))
                {
                    // Adds a random offset of 0.05 to 0.15 units so repeated leaps don't follow
                    // the exact same line.
                    Vector3 direction = drone.Position - snake.transform.position
                        + UnityEngine.Random.insideUnitSphere * UnityEngine.Random.Range(0.05f, 0.15f);
                    // Clamps the vertical part to ±16 before normalizing, which limits how steeply
                    // the snake leaps at a drone far above or below it.
                    direction.y = Mathf.Clamp(direction.y, -16f, 16f);
                    // Scaling by 1000 keeps very short offsets from hitting Unity's near-zero
                    // cutoff in Vector3.Normalize, which would return a zero vector.
                    Vector3 launch = Vector3.Normalize(direction * 1000f);
                    // The leap starts on this owning client directly and is sent to other clients
                    // through the RPC.
                    snake.StartLeapOnLocalClient(launch);
                    snake.StartLeapClientRpc(launch);
                }
                return false;
            }
            catch (Exception error)
            {
                if (!snakeReported) Report("Tulip snake drone chase failed", error);
                snakeReported = true;
                return true;
            }
        }

        /// <summary>
        /// Server-side lookout for an idle, rested snake. It starts a chase on the first catchable
        /// drone in Fleet order that the snake can see.
        /// </summary>
        internal void SnakeWatching(FlowerSnakeEnemy snake)
        {
            if (!Server || !snake || !snake.IsSpawned || !snake.IsOwner || snakeChases.ContainsKey(snake)
                || snakeGrips.ContainsKey(snake)) return;
            try
            {
                if (!SnakesOn || snake.isEnemyDead || snake.daytimeEnemyLeaving
                    || snake.stunNormalizedTimer > 0f || snake.currentBehaviourStateIndex != 0
                    || snake.clingingToPlayer || SnakeLeaping(snake) || SnakeFalling(snake)
                    || !TulipSnakeRules.Rested(Time.realtimeSinceStartup - SnakeLastCling(snake))) return;
                foreach (DroneState drone in Fleet.Values) if (Catchable(drone))
                    if (EnemySees(snake, drone, TulipSnakeRules.Sees))
                    {
                        snakeChases[snake] = new SnakeChase { Drone = drone.Id, Seen = Time.time };
                        Info($"Tulip snake {snake.NetworkObjectId} spotted drone {drone.Id} and is going for it");
                        break;
                    }
            }
            catch (Exception error)
            {
                if (!snakeReported) Report("Tulip snake drone watch failed", error);
                snakeReported = true;
            }
        }

        /// <summary>
        /// Called while a chasing snake leaps. If it is close enough to its target per Catches, it
        /// takes the lowest free seat on the drone.
        /// </summary>
        internal void SnakeLeapt(FlowerSnakeEnemy snake)
        {
            if (!Server || !snake || !snakeChases.TryGetValue(snake, out SnakeChase chase)
                || !SnakeLeaping(snake) || snake.isEnemyDead) return;
            if (!Fleet.TryGetValue(chase.Drone, out DroneState drone) || !Catchable(drone)) return;
            if (!TulipSnakeRules.Catches(Vector3.Distance(snake.transform.position, drone.Position))) return;
            int slot = 0;
            while (SnakesOnDrones.Values.Any(o => o.Drone == drone.Id && o.Slot == slot)) slot++;
            // When every seat is taken, nothing happens and the chase stays in place.
            if (slot >= SnakeSeats.Length) return;
            snakeChases.Remove(snake);
            snakeGrips[snake] = new SnakeGrip
            {
                Snake = snake.NetworkObjectId, Drone = drone.Id,
                Until = Time.time + TulipSnakeRules.ClingTime(UnityEngine.Random.value)
            };
            // count is read before the latch event is emitted and is treated as the number already
            // on the drone. At 0 the pilot hears "latched", at 1 "carrying off", and at 2 or more
            // nothing.
            int count = SnakesOnDrone(drone.Id);
            CancelLockpick(drone);
            ClearHack(drone);
            // The seat index travels in Direction.x. ApplySnake reads it back from there.
            Emit(new GameEvent { Kind = TulipSnakeRules.LatchEvent, Client = snake.NetworkObjectId, Item = drone.Id,
                Position = drone.Position, Direction = new Vector3(slot, 0f, 0f) });
            if (drone.Pilot != ulong.MaxValue && count < 2)
                Tell(drone.Pilot, count == 0 ? "A tulip snake latched onto the drone!" : "Tulip snakes are carrying the drone off!");
            Info($"Tulip snake {snake.NetworkObjectId} latched onto drone {drone.Id} ({count + 1} on it)");
            BroadcastFleet();
        }

        /// <summary>
        /// Server tick that releases grips. Destroyed snakes are pruned every frame, while grips
        /// are checked only on even frames.
        /// </summary>
        private void TickSnakes()
        {
            if (!Server) { snakeChases.Clear(); snakeGrips.Clear(); return; }
            foreach (FlowerSnakeEnemy gone in snakeChases.Keys.Where(s => !s).ToList()) snakeChases.Remove(gone);
            if (snakeGrips.Count == 0 || Time.frameCount % 2 != 0) return;
            try
            {
                foreach (KeyValuePair<FlowerSnakeEnemy, SnakeGrip> grip in snakeGrips.ToList())
                {
                    FlowerSnakeEnemy snake = grip.Key;
                    bool flying = Fleet.TryGetValue(grip.Value.Drone, out DroneState drone) && Flying(drone);
                    // A grip holds while all of these are true. Any failing condition, including
                    // the Until time passing, releases it.
                    if (SnakesOn && flying && snake && snake.IsSpawned && !snake.isEnemyDead
                        && snake.stunNormalizedTimer <= 0f && !snake.daytimeEnemyLeaving && Time.time < grip.Value.Until)
                        continue;
                    snakeGrips.Remove(snake);
                    Emit(new GameEvent { Kind = TulipSnakeRules.ReleaseEvent, Client = grip.Value.Snake, Item = grip.Value.Drone });
                    Info($"Tulip snake {grip.Value.Snake} let go of drone {grip.Value.Drone}");
                    // The pilot is told only when SnakesOnDrone reports no snakes left on that
                    // drone.
                    if (flying && drone.Pilot != ulong.MaxValue && SnakesOnDrone(drone.Id) == 0)
                        Tell(drone.Pilot, "The tulip snakes let go of the drone.");
                    BroadcastFleet();
                }
            }
            catch (Exception error)
            {
                if (!snakeReported) Report("Tulip snake release failed", error);
                snakeReported = true;
            }
        }

        /// <summary>
        /// A latch records the snake's drone and seat. For example, a Direction.x of 1.2 gives seat
        /// 1, and values outside the range are clamped into SnakeSeats. Any other event kind
        /// removes the snake's entry.
        /// </summary>
        private void ApplySnake(GameEvent e)
        {
            if (e.Kind == TulipSnakeRules.LatchEvent)
                SnakesOnDrones[e.Client] = new SnakeOn { Drone = e.Item,
                    Slot = Mathf.Clamp(Mathf.RoundToInt(e.Direction.x), 0, SnakeSeats.Length - 1) };
            else SnakesOnDrones.Remove(e.Client);
        }

        /// <summary>
        /// Runs for each snake on each client and pins riding snakes to their seat on the drone's
        /// rendered pose. snakesHeld records which snakes this client has pinned, so release
        /// happens once.
        /// </summary>
        internal void SnakeRiding(FlowerSnakeEnemy snake)
        {
            if (!snake || !snake.IsSpawned) return;
            if (!SnakesOnDrones.TryGetValue(snake.NetworkObjectId, out SnakeOn on)
                || !Fleet.TryGetValue(on.Drone, out DroneState drone))
            {
                if (!snakesHeld.Remove(snake)) return;
                snake.StopClingingOnLocalClient(false);
                return;
            }
            // One-time setup when this client first pins the snake: clear the leap and fall flags,
            // disable the owner's navmesh agent and set the cling animation. Seat 0 uses cling
            // type 4, and other seats use their own index.
            if (snakesHeld.Add(snake))
            {
                SnakeLeaping(snake) = false;
                SnakeFalling(snake) = false;
                snake.inSpecialAnimation = true;
                if (snake.IsOwner && snake.agent) snake.agent.enabled = false;
                if (snake.creatureAnimator)
                {
                    snake.creatureAnimator.SetBool("Leaping", false);
                    snake.creatureAnimator.SetInteger("clingType", on.Slot == 0 ? 4 : on.Slot);
                }
            }
            // Flapping switches on when enough snakes ride the drone to carry it. It is invoked
            // only on a change, through SnakeFlap when that is available.
            bool carried = TulipSnakeRules.Carried(SnakesOnDrone(on.Drone));
            if (!snake.isEnemyDead && SnakeFlapping(snake) != carried && SnakeFlap != null)
                SnakeFlap.Invoke(snake, new object[] { carried, false });
            ModulePose(drone, out Vector3 position, out float yaw, out _);
            Quaternion flat = Quaternion.Euler(0f, yaw, 0f);
            // Only yaw is applied, so the seats and snakes stay level while the drone pitches.
            snake.transform.SetPositionAndRotation(position + flat * SnakeSeats[on.Slot],
                flat * Quaternion.Euler(0f, SnakeTurns[on.Slot], 0f));
            // Keeps serverPosition equal to the pinned transform position.
            snake.serverPosition = snake.transform.position;
        }

        /// <summary>
        /// A null snake counts as free.
        /// </summary>
        internal bool SnakeFree(FlowerSnakeEnemy snake)
            => !snake || !SnakesOnDrones.ContainsKey(snake.NetworkObjectId);

        /// <summary>
        /// Bends a drone's movement target while snakes ride it. Control scales down the pilot's
        /// input, and a wandering drag is added on top.
        /// </summary>
        private Vector3 SnakePull(DroneState s, Vector3 target)
        {
            int snakes = SnakesOnDrone(s.Id);
            if (snakes <= 0) return target;
            // Perlin noise gives a smooth value that is multiplied by 720 to make a heading. The
            // second coordinate comes from the drone Id, so each drone wanders on its own path.
            float swing = Mathf.PerlinNoise(Time.time * TulipSnakeRules.Wander, (s.Id % 997) * 0.37f) * 720f;
            Vector3 drag = Quaternion.Euler(0f, swing, 0f) * Vector3.forward * TulipSnakeRules.Tug(snakes);
            // Floor distance, up to 7 m, feeds Lift only when the snakes can carry the drone.
            // Otherwise Lift gets infinity.
            drag.y = TulipSnakeRules.Lift(snakes, TulipSnakeRules.Carried(snakes) ? OverFloor(s, 7f) : float.PositiveInfinity);
            return target * TulipSnakeRules.Control(snakes) + drag;
        }

        /// <summary>
        /// Returns the distance to the nearest surface below the drone within reach, skipping the
        /// drone's own held item. The result is infinity when nothing is hit.
        /// </summary>
        private float OverFloor(DroneState s, float reach)
        {
            GrabbableObject ownItem = Item(s.Id);
            // The fallback mask -5 covers every layer except layer 2.
            int walkable = StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMask : -5;
            float nearest = float.PositiveInfinity;
            foreach (RaycastHit hit in Physics.RaycastAll(s.Position, Vector3.down, reach, walkable,
                QueryTriggerInteraction.Ignore))
            {
                if (!hit.collider) continue;
                if (ownItem && hit.collider.transform.IsChildOf(ownItem.transform)) continue;
                if (hit.distance < nearest) nearest = hit.distance;
            }
            return nearest;
        }

        /// <summary>
        /// The checks run in order: pilot, flying, busy, cooldown. Each one that fails tells the
        /// sender why and stops there.
        /// </summary>
        private void Unstuck(DroneState s, Runtime runtime, ulong sender, GrabbableObject item)
        {
            if (s.Pilot != sender) { Tell(sender, "Only the drone's pilot can unstick it."); return; }
            if (!s.Deployed || s.Docked || s.Returning || s.Rebuild > 0f)
            { Tell(sender, "The drone must be flying to unstick it."); return; }
            if (s.Busy) { Tell(sender, "Wait for the drone to finish first."); return; }
            float now = Time.unscaledTime;
            if (!UnstuckRules.Ready(runtime.NextUnstuck, now))
            { Tell(sender, UnstuckRules.Wait(UnstuckRules.Remaining(runtime.NextUnstuck, now))); return; }
            DroneMarker marker = Marker(s.Id);
            Transform from = marker ? marker.transform : item.transform;
            if (!World.UnstuckPoint(s, from, out Vector3 spot))
            { runtime.NextUnstuck = now + UnstuckRules.RetryAfterFailure; Tell(sender, "No open space found nearby."); return; }
            runtime.NextUnstuck = now + UnstuckRules.Cooldown;
            runtime.Velocity = Vector3.zero;
            runtime.Revive.Reset();
            Info($"Drone {s.Id} unstuck: moved {Vector3.Distance(s.Position, spot):0.0} m to open space");
            s.Position = spot;
            // Bumping Epoch makes events stamped with the old epoch stale, which StartWeedSpray
            // checks for.
            s.Epoch++;
            BroadcastFleet();
            Tell(sender, "Drone moved to open space.");
        }

        /// <summary>
        /// Grants the reserve charge once per drone. reserveUsed blocks a second use until
        /// RefillReserves clears it.
        /// </summary>
        private bool UseEmergencyReserve(DroneState s)
        {
            if (!UpgradeRules.ReserveReady(UpgradeRules.Level(UpgradeRules.EmergencyReserve), reserveUsed.Contains(s.Id))) return false;
            reserveUsed.Add(s.Id);
            s.ReserveUsed = true;
            s.Charge = UpgradeRules.ReserveCharge;
            if (s.Pilot != ulong.MaxValue)
                Tell(s.Pilot, UpgradeRules.ReserveMessage);
            BroadcastFleet();
            return true;
        }

        /// <summary>
        /// Clears reserve use only while the ship phase is active and some drone has used its
        /// reserve.
        /// </summary>
        private void RefillReserves()
        {
            StartOfRound round = StartOfRound.Instance;
            if (reserveUsed.Count == 0 || !round || !round.inShipPhase) return;
            reserveUsed.Clear();
            foreach (DroneState drone in Fleet.Values) drone.ReserveUsed = false;
        }

        /// <summary>
        /// Requires the upgrade, and the sender must hold the lease and be the pilot. The drone
        /// must be flying and not wrecked.
        /// </summary>
        private void Kamikaze(DroneState s, Runtime runtime, ulong sender)
        {
            if (UpgradeRules.Level(UpgradeRules.Kamikaze) <= 0 || runtime.Lease.Owner != sender || s.Pilot != sender)
                return;
            if (!s.Deployed || s.Docked || s.Returning || s.Rebuild > 0f || HealthRules.Wrecked(s.Health)) return;
            Emit(new GameEvent { Kind = HealthRules.KamikazeBlastEvent, Item = s.Id, Position = s.Position, Inside = s.Inside });
            // With health rules on, health drops to zero. Otherwise the drone is sent home.
            if (HealthRules.Enabled) s.Health = 0f;
            else BeginReturn(s, runtime, UpgradeRules.KamikazeHome);
            BroadcastFleet();
        }

        /// <summary>
        /// The weed-killer burst is rate-limited on unscaled time. It emits a kind 14 event with
        /// the nozzle origin and aim, then looks for a target a fixed offset ahead.
        /// </summary>
        private void FireWeedKiller(DroneState state, Runtime runtime, ulong sender)
        {
            if (!WeedRules.CanUse(Appearance.Modules, state.Mode, state.Deployed, state.Returning, state.Busy,
                state.Charge) || Time.unscaledTime < runtime.NextWeedBurst) return;
            runtime.NextWeedBurst = Time.unscaledTime + WeedRules.BurstSeconds;
            Vector3 direction = World.Aim(state) * Vector3.forward;
            Vector3 origin = World.Eye(state);
            Emit(new GameEvent
            {
                Kind = 14, Item = state.Id, Client = sender,
                Epoch = state.Epoch, Position = origin, Direction = direction
            });
            FindWeedTarget(state, origin + direction * WeedRules.AimOffset);
        }

        /// <summary>
        /// Skipped during the ship phase. A target found by World.WeedTarget is announced as a kind
        /// 18 event, carrying the target's owner and its epoch plus one.
        /// </summary>
        private void FindWeedTarget(DroneState state, Vector3 point)
        {
            if (StartOfRound.Instance.inShipPhase ||
                !World.WeedTarget(point, state.Inside, out Vector3 target, out ulong owner, out int epoch)) return;
            Emit(new GameEvent
            {
                Kind = 18, Item = state.Id, Client = owner,
                Epoch = (uint)epoch + 1, Inside = state.Inside, Position = target
            });
        }

        /// <summary>
        /// Resolves a spawned network object by id. The result is null when Spawns, the object or
        /// the component is missing.
        /// </summary>
        internal CadaverGrowthAI WeedGrowth(ulong id)
        {
            return Spawns != null && Spawns.SpawnedObjects.TryGetValue(id, out NetworkObject net) && net
                ? net.GetComponent<CadaverGrowthAI>() : null;
        }

        /// <summary>Where the drone's nozzle really is, and where it's really pointing — the rendered
        /// visual, plus the client's own look.</summary>
        internal void ModulePose(DroneState state, out Vector3 position, out float yaw, out float pitch)
        {
            VisualPose pose = RenderPose(state);
            position = new Vector3(pose.X, pose.Y, pose.Z);
            yaw = pose.Yaw;
            pitch = pose.Pitch;
            // Lets this client's own view adjust the yaw and pitch.
            View.LocalLook(state.Id, ref yaw, ref pitch);
        }

        private void StartWeedSpray(GameEvent e)
        {
            DroneMarker marker = Marker(e.Item);
            // Events stamped with an epoch older than the drone's current Epoch are ignored.
            if (!marker || !Fleet.TryGetValue(e.Item, out DroneState state) || state.Epoch > e.Epoch) return;
            ModulePose(state, out Vector3 position, out float yaw, out float pitch);
            DroneWeedKiller.For(marker).Spray(position, yaw, pitch);
        }

        /// <summary>
        /// Per-frame update of each drone's weed module, driven by its rendered pose.
        /// </summary>
        private void TickWeedKiller()
        {
            foreach (DroneState state in Fleet.Values)
            {
                DroneMarker marker = Marker(state.Id);
                if (!marker || marker.WeedModule == null) continue;
                ModulePose(state, out Vector3 position, out float yaw, out float pitch);
                marker.WeedModule.Tick(this, state, position, yaw, pitch);
            }
        }

        internal void FinishWeedTreatment(ulong growth, Vector3 position, bool inside)
        {
            // Only the server emits the kind 17 removal event.
            if (Server) Emit(new GameEvent { Kind = 17, Item = growth, Position = position, Inside = inside });
        }

        private void ApplyWeedRemoval(GameEvent e)
        {
            // Inside removal goes through the growth object looked up by id. Outside removal goes
            // through the first MoldSpreadManager found in the scene.
            if (e.Inside)
            {
                CadaverGrowthAI growth = WeedGrowth(e.Item);
                if (growth) growth.DestroyPlantAtPosition(e.Position, true);
            }
            else
            {
                MoldSpreadManager mold = Object.FindObjectOfType<MoldSpreadManager>();
                if (mold) mold.DestroyMoldAtPosition(e.Position, true);
            }
        }

        /// <summary>The break-up of a fatally wrecked drone — the same blast as any other explosion
        /// (push, injury, shaking cameras), plus a ringing bang for anyone who can hear it.</summary>
        private void ApplyWreckBlast(GameEvent e, float scale = 1f)
        {
            Vector3 at = e.Position;
            // A failure here is reported, but the smoke, bang and local effects below still run.
            try { Landmine.SpawnExplosion(at, true, 0, 0, 0); }
            catch (Exception error) { Report("Drone wreck explosion failed", error); }
            SmokePlume.Pop(at, e.Inside);
            WreckBang(at);

            StartOfRound round = StartOfRound.Instance;
            int walls = round ? round.collidersAndRoomMaskAndDefault : -5;
            // An effect applies only when no wall lies on the line from the blast point.
            bool Clear(Vector3 to) => !Physics.Linecast(at, to, walls, QueryTriggerInteraction.Ignore);
            PlayerControllerB player = Local;
            if (player && !player.isPlayerDead && player.isPlayerControlled)
            {
                // When there is no camera, the eye point is taken as 1.5 units above the player's
                // feet.
                Vector3 eyes = player.gameplayCamera ? player.gameplayCamera.transform.position : player.transform.position + Vector3.up * 1.5f;
                Vector3 toPlayer = player.transform.position - at;
                // Dividing by scale makes a larger blast reach further. For example, with scale 2,
                // a player 10 m away is judged as 5 m.
                float distance = toPlayer.magnitude / scale;
                if (HealthRules.InWreckStun(distance) && Clear(eyes))
                {
                    float daze = HealthRules.WreckDaze(distance);
                    if (HUDManager.Instance) HUDManager.Instance.flashFilter = Mathf.Max(HUDManager.Instance.flashFilter, daze);
                    if (SoundManager.Instance) SoundManager.Instance.earsRingingTimer = Mathf.Max(SoundManager.Instance.earsRingingTimer, daze);
                    int damage = HealthRules.WreckDamage(distance);
                    if (damage > 0)
                        player.DamagePlayer(damage, true, true, CauseOfDeath.Blast, 0, false,
                            (toPlayer.sqrMagnitude > 0.0001f ? toPlayer.normalized : Vector3.up) * 12f + Vector3.up * 6f);
                }
            }
            if (!RoundManager.Instance) return;
            // Iterates a copy, since hits may kill enemies while the loop runs.
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies.ToArray())
            {
                if (!enemy || enemy.isEnemyDead || !enemy.enemyType) continue;
                Vector3 body = enemy.transform.position + Vector3.up * 0.5f;
                float distance = Vector3.Distance(enemy.transform.position, at) / scale;
                if (!HealthRules.InWreckStun(distance) || !Clear(body)) continue;
                if (enemy.enemyType.canBeStunned) enemy.SetEnemyStunned(true, HealthRules.WreckStunSeconds);
                // Damage is applied only by the enemy's owner.
                if (HealthRules.InWreckBlast(distance) && enemy.enemyType.canDie && enemy.IsOwner)
                {
                    Vector3 knock = enemy.transform.position - at;
                    enemy.HitEnemyOnLocalClient(HealthRules.WreckEnemyForce(distance),
                        knock.sqrMagnitude > 0.0001f ? knock.normalized : Vector3.up, null, true, -1);
                }
            }
        }

        /// <summary>
        /// Plays a one-shot 3D bang with linear falloff from 4 m to 60 m on a temporary object. The
        /// object is destroyed half a second after the clip ends.
        /// </summary>
        private static void WreckBang(Vector3 at)
        {
            AudioClip clip = DroneAudio.CloseExplosion();
            if (!clip) return;
            GameObject bang = new GameObject("Drone wreck bang") { transform = { position = at } };
            AudioSource source = bang.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.minDistance = 4f;
            source.maxDistance = 60f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.volume = 0.8f;
            source.Play();
            Destroy(bang, clip.length + 0.5f);
        }

    }
}

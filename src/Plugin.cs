/*
 * This part of the plugin lets a butler enemy hunt a drone and stab it. It also runs the
 * self-destruct bomb, beacon, boombox and charger-aim features. Every feature reads the shared
 * Fleet of DroneState keyed by drone id and the equipped Appearance.Modules. On the server,
 * ButlerWatching opens a timed watch on a drone it finds alone. Once the watch has lasted long
 * enough, StartButlerHunt begins a chase: ButlerThinking steers the butler, ButlerStabbing deals
 * damage and EndButlerHunt clears the chase. Hunt, stab and blast changes go out through Emit as
 * GameEvents, and ApplyButler and ApplyBlast replay them as animation, sound and damage on each
 * client.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;
using UnityInput = UnityEngine.InputSystem;

namespace UtilityDrone {
    [BepInPlugin(Id, "Utility Drone", Version)]
    [BepInDependency("evaisa.lethallib", "1.2.0")]
    public sealed partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Id and Version feed the BepInPlugin attribute above the class.
        /// </summary>
        public const string Id = "fenvalio.utilitydrone", Version = "0.8.5";
        /// <summary>
        /// Channel names for request, fleet-state and event messages. Peers exchange a message only
        /// when both use the same string.
        /// </summary>
        const string Requests = "fenvalio.utilitydrone.request.v1",
            States = "fenvalio.utilitydrone.fleet.v1", Events = "fenvalio.utilitydrone.event.v1";
        ConfigEntry<float> beaconBrightness;
        internal static Plugin Instance;
        /// <summary>
        /// Detonate sets this flag. Only RestockBomb clears it, and only while the ship is in
        /// orbit.
        /// </summary>
        internal bool BombSpent;
        ConfigEntry<bool> butlerConfig;
        /// <summary>
        /// Latches after the first butler failure, so the three butler handlers report at most one
        /// error in total.
        /// </summary>
        bool butlerReported;
        float chargerHold;
        bool chargerSent;
        bool ownsChargerTip;
        AudioClip chargerClip;
        static UnityInput.PlayerInput interactInput;
        static UnityInput.InputAction interactAction;
        internal StorageView Storage;
        internal DockManagementUI DockUI;
        ConfigEntry<int> priceConfig;
        ConfigEntry<int> cargoConfig;
        ConfigEntry<float> flightSpeedConfig;
        ConfigEntry<int> carrySpeedConfig;
        ConfigEntry<int> grappleRangeConfig;
        ConfigEntry<int> grapplePoundsConfig;
        ConfigEntry<int> defibUsesConfig;
        ConfigEntry<int> defibCostConfig;
        ConfigEntry<float> flightCostConfig;
        ConfigEntry<float> rechargeSpeedConfig;
        ConfigEntry<int> workshopPriceConfig;
        ConfigEntry<bool> keepUpgradesConfig;
        ConfigEntry<bool> bothSidesConfig;
        ConfigEntry<int> maxModulesConfig;
        ConfigEntry<int> windowSizeConfig;
        float nextNetworkWarning;
        bool receivedFleet;
        CustomMessagingManager messaging;
        NetworkManager network;
        float nextScan;
        float nextDroneSearch;
        float nextStep;
        float nextBroadcast;
        float nextCargoWeigh;
        uint sequence;
        uint frame;
        uint lastFrame;
        uint eventId;
        internal PilotView View;
        float nextGrappleItems;
        float nextHookBlockedLog;
        /// <summary>
        /// Server-side, owner-only check, called repeatedly, that picks a drone for an idle butler.
        /// An existing watch keeps its start time while the same drone stays alone. A fresh watch
        /// takes the first alone drone in Fleet order and restarts the clock. When
        /// ButlerRules.Watched accepts the elapsed time, the watch becomes a hunt.
        /// </summary>
        internal void ButlerWatching(ButlerEnemyAI butler) {
            // A butler that already has a chase entry is left to ButlerThinking and
            // ButlerStabbing.
            if (!Server || !butler || !butler.IsSpawned || !butler.IsOwner || butlerChases.ContainsKey(butler)) return;
            try {
                int state = butler.currentBehaviourStateIndex;
                // State 2 is the state a hunt switches the butler into, so a butler already in it
                // is not watched. Any of these conditions drops the watch, so a later watch starts
                // again from zero.
                if (!ButlersOn || !HealthRules.Enabled || butler.isEnemyDead || butler.stunNormalizedTimer > 0f || state == 2 ||
                    ButlerBerserk(butler) > 0f || ButlerCompany(butler) > 0) { butlerWatches.Remove(butler); return; }
                DroneState lone = null;
                ButlerWatch watch;
                // Reusing the stored watch keeps its Since time, so the watch duration adds up
                // across calls instead of resetting.
                if (butlerWatches.TryGetValue(butler, out watch) && Fleet.TryGetValue(watch.Drone, out DroneState watched) && Lone(butler, watched)) lone = watched;
                else {
                    butlerWatches.Remove(butler);
                    foreach (DroneState state2 in Fleet.Values) if (Lone(butler, state2)) { lone = state2; break; }
                    if (lone == null) return;
                    watch = butlerWatches[butler] = new ButlerWatch { Drone = lone.Id, Since = Time.time };
                    Info($"Butler {butler.NetworkObjectId} is watching drone {lone.Id}, alone");
                }
                // Keeps drawing the butler's attention to the drone's position on every call
                // during the watch.
                butler.PingAttention(3, 0.6f, lone.Position, true);
                if (ButlerRules.Watched(Time.time - watch.Since)) StartButlerHunt(butler, lone);
            } catch (Exception e) { if (!butlerReported) Report("Butler drone watch failed", e); butlerReported = true; }
        }
        /// <summary>
        /// A drone counts as alone when it can take damage and the nearest living player passes
        /// ButlerRules.Alone. The butler must also see it within the ButlerRules.Sees cone and have
        /// a clear line to it.
        /// </summary>
        bool Lone(ButlerEnemyAI butler, DroneState drone) {
            return Attackable(drone) && ButlerRules.Alone(NearestPlayer(drone.Position)) && EnemySees(butler, drone, ButlerRules.Sees);
        }
        /// <summary>
        /// Turns a watch into a chase. It clears the watch and records a chase with Started and
        /// Seen set to now, then puts the butler in state 2. Finally it announces the hunt to
        /// clients and warns the pilot.
        /// </summary>
        void StartButlerHunt(ButlerEnemyAI butler, DroneState drone) {
            butlerWatches.Remove(butler);
            // With no target, the first player script is assigned, so the butler enters state 2
            // with a non-null targetPlayer.
            if (!butler.targetPlayer && StartOfRound.Instance) butler.targetPlayer = StartOfRound.Instance.allPlayerScripts[0];
            // Any search still in progress is stopped before the state switch.
            if (butler.currentSearch != null && butler.currentSearch.inProgress) butler.StopSearch(butler.currentSearch);
            butlerChases[butler] = new ButlerChase { Drone = drone.Id, Started = Time.time, Seen = Time.time };
            butler.SwitchToBehaviourState(2);
            Emit(new GameEvent { Kind = ButlerRules.HuntEvent, Client = butler.NetworkObjectId, Item = drone.Id, Position = butler.transform.position });
            // ulong.MaxValue marks a drone with no pilot, so no message is sent.
            if (drone.Pilot != ulong.MaxValue) Tell(drone.Pilot, "A butler is coming for the drone!");
            Info($"Butler {butler.NetworkObjectId} found drone {drone.Id} alone and is attacking it");
        }
        /// <summary>
        /// Remove returns false for an unknown butler, so the end event goes out at most once per
        /// chase. The butler returns to state 0 only when calm is requested and it is still alive
        /// in state 2.
        /// </summary>
        void EndButlerHunt(ButlerEnemyAI butler, bool calm) {
            if (!butlerChases.Remove(butler)) return;
            butlerWatches.Remove(butler);
            if (calm && butler && !butler.isEnemyDead && butler.currentBehaviourStateIndex == 2) butler.SwitchToBehaviourState(0);
            // A destroyed butler reports client 0, so receivers remove key 0 from ButlerHunts
            // rather than the real id.
            Emit(new GameEvent { Kind = ButlerRules.HuntEndEvent, Client = butler ? butler.NetworkObjectId : 0 });
        }
        /// <summary>
        /// Server-side stab check. It needs the knife drawn (ButlerRules.Drawn on time since
        /// Started), no stun, the StabGap cooldown passed, an attackable drone and the drone within
        /// reach. A dead or despawned butler ends its chase without calming.
        /// </summary>
        internal void ButlerStabbing(ButlerEnemyAI butler) {
            if (!Server || !butler || !butlerChases.TryGetValue(butler, out ButlerChase chase)) return;
            try {
                if (butler.isEnemyDead || !butler.IsSpawned) { EndButlerHunt(butler, false); return; }
                if (butler.stunNormalizedTimer > 0f || !ButlerRules.Drawn(Time.time - chase.Started) || Time.time < chase.NextStab) return;
                if (!Fleet.TryGetValue(chase.Drone, out DroneState drone) || !Attackable(drone)) return;
                // Height is split off so that InReach judges horizontal distance and vertical gap
                // separately. For an offset of (3, 1.5, 4), that is distance 5 and height 1.5.
                Vector3 offset = drone.Position - butler.transform.position; float high = offset.y; offset.y = 0f;
                if (!ButlerRules.InReach(offset.magnitude, high)) return;
                chase.NextStab = Time.time + ButlerRules.StabGap;
                Emit(new GameEvent { Kind = ButlerRules.StabEvent, Client = butler.NetworkObjectId, Item = drone.Id, Position = drone.Position });
                DamageDrone(drone.Id, ButlerRules.StabDamage);
            } catch (Exception e) { if (!butlerReported) Report("Butler drone stab failed", e); butlerReported = true; }
        }
        /// <summary>
        /// Client-side replay of butler events. Hunt and hunt-end keep ButlerHunts (butler network
        /// id to drone id) current for ButlerRunning. A stab plays the Stab trigger and the first
        /// clip of the enemy type.
        /// </summary>
        void ApplyButler(GameEvent e) {
            if (e.Kind == ButlerRules.HuntEvent) { ButlerHunts[e.Client] = e.Item; return; }
            if (e.Kind == ButlerRules.HuntEndEvent) { ButlerHunts.Remove(e.Client); return; }
            if (e.Kind != ButlerRules.StabEvent) return;
            // The butler is resolved through the spawned-object table. An unknown id or a missing
            // component ends the call quietly.
            ButlerEnemyAI butler = Spawns != null && Spawns.SpawnedObjects.TryGetValue(e.Client, out NetworkObject data) && data ? data.GetComponent<ButlerEnemyAI>() : null;
            if (!butler || butler.isEnemyDead) return;
            if (butler.creatureAnimator) butler.creatureAnimator.SetTrigger("Stab");
            AudioClip[] clips = butler.enemyType ? butler.enemyType.audioClips : null;
            if (butler.creatureSFX && clips != null && clips.Length != 0 && clips[0]) butler.creatureSFX.PlayOneShot(clips[0]);
        }
        /// <summary>
        /// Runs on any client for butlers listed in ButlerHunts. It shows the running pose only
        /// when the butler is not stunned and has held its item for at least KnifeDraw seconds.
        /// </summary>
        internal void ButlerRunning(ButlerEnemyAI butler) {
            if (!butler || !butler.IsSpawned || butler.isEnemyDead || !butler.creatureAnimator ||
                !ButlerHunts.ContainsKey(butler.NetworkObjectId)) return;
            butler.creatureAnimator.SetBool("Running", butler.stunNormalizedTimer <= 0f && butler.timeSinceChangingItem >= ButlerRules.KnifeDraw);
        }
        /// <summary>
        /// Returns true when the butler is not in a drone chase, or when the chase has just ended.
        /// Returns false after it has set the speed, animation and destination itself for this
        /// think. Exceptions also return true.
        /// </summary>
        internal bool ButlerThinking(ButlerEnemyAI butler) {
            if (!Server || !butler || !butler.IsSpawned || !butler.IsOwner ||
                !butlerChases.TryGetValue(butler, out ButlerChase chase)) return true;
            try {
                // Any failed condition ends the chase calmly. These include the feature being
                // switched off, health rules being disabled, the butler leaving state 2 or dying,
                // the drone no longer being attackable, or a player coming near the drone.
                if (!ButlersOn || !HealthRules.Enabled || butler.isEnemyDead || butler.currentBehaviourStateIndex != 2 ||
                    ButlerBerserk(butler) > 0f || ButlerCompany(butler) > 0 ||
                    !Fleet.TryGetValue(chase.Drone, out DroneState drone) || !Attackable(drone) ||
                    !ButlerRules.Alone(NearestPlayer(drone.Position))) { EndButlerHunt(butler, true); return true; }
                // Each sighting refreshes Seen. The chase is dropped only after ButlerRules.Lost
                // accepts the time since the last sighting.
                if (EnemySees(butler, drone, ButlerRules.Sees)) chase.Seen = Time.time;
                else if (ButlerRules.Lost(Time.time - chase.Seen)) {
                    Info($"Butler {butler.NetworkObjectId} lost drone {drone.Id}");
                    EndButlerHunt(butler, true); return true;
                }
                // Speed stays zero until the knife is drawn, so the butler stands still while
                // drawing and then runs at ChaseSpeed.
                bool running = butler.stunNormalizedTimer <= 0f && ButlerRules.Drawn(Time.time - chase.Started);
                if (butler.agent) butler.agent.speed = running ? ButlerRules.ChaseSpeed : 0f;
                if (butler.creatureAnimator) butler.creatureAnimator.SetBool("Running", running);
                SteerTo(butler, drone);
                butler.PingAttention(5, 1.1f, drone.Position, true);
                return false;
            } catch (Exception e) { if (!butlerReported) Report("Butler drone hunt failed", e); butlerReported = true; return true; }
        }
        /// <summary>
        /// Housekeeping run every tick. Non-server peers hold no chase state at all. Destroyed
        /// Unity objects test false, so their entries are purged. The keys are copied with ToList
        /// because removal changes the dictionaries.
        /// </summary>
        void TickButlers() {
            if (!Server) {
                butlerChases.Clear(); butlerWatches.Clear(); return;
            }
            if (butlerChases.Count == 0 && butlerWatches.Count == 0) return;
            foreach (ButlerEnemyAI dead in butlerChases.Keys.Where(b => !b).ToList()) EndButlerHunt(dead, false);
            foreach (ButlerEnemyAI dead in butlerWatches.Keys.Where(b => !b).ToList()) butlerWatches.Remove(dead);
        }
        /// <summary>
        /// A missing config entry counts as enabled.
        /// </summary>
        bool ButlersOn => butlerConfig == null || butlerConfig.Value;
        /// <summary>
        /// Besides the health rules, a drone held in lootHolds cannot be attacked.
        /// </summary>
        bool Attackable(DroneState s) {
            return HealthRules.CanTakeDamage(s.Deployed, s.Docked, s.Returning, s.Rebuild) && !HealthRules.Wrecked(s.Health) &&
                !lootHolds.ContainsKey(s.Id);
        }
        /// <summary>
        /// Distance from a point to the closest living, player-controlled player. It returns
        /// positive infinity when there is no round or no such player. For example, players 12 m
        /// and 30 m away give 12.
        /// </summary>
        static float NearestPlayer(Vector3 at) {
            float nearest = float.PositiveInfinity;
            StartOfRound round = StartOfRound.Instance;
            if (!round || round.allPlayerScripts == null) return nearest;
            foreach (PlayerControllerB player in round.allPlayerScripts)
                if (player && player.isPlayerControlled && !player.isPlayerDead)
                    nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, at));
            return nearest;
        }
        /// <summary>
        /// The sees callback judges distance and the angle from the eye's forward direction, so one
        /// check can serve different enemies. The raycast from the eye then confirms nothing blocks
        /// the path. The eye transform falls back to the enemy's own transform.
        /// </summary>
        bool EnemySees(EnemyAI enemy, DroneState drone, System.Func<float, float, bool> sees) {
            Transform eye = enemy.eye ? enemy.eye : enemy.transform;
            Vector3 offset = drone.Position - eye.position;
            if (!sees(offset.magnitude, Vector3.Angle(eye.forward, offset))) return false;
            int mask = StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
            return ClearShot(eye.position, drone.Position, Item(drone.Id), mask);
        }
        /// <summary>
        /// The drone position is snapped to the nav mesh within radius 5 when a RoundManager
        /// exists. The agent also gets the destination directly, but only when it is enabled and on
        /// the mesh.
        /// </summary>
        static void SteerTo(EnemyAI enemy, DroneState drone) {
            Vector3 target = RoundManager.Instance
                ? RoundManager.Instance.GetNavMeshPosition(drone.Position, default, 5f) : drone.Position;
            enemy.movingTowardsTargetPlayer = false;
            enemy.SetDestinationToPosition(target);
            if (enemy.agent && enemy.agent.enabled && enemy.agent.isOnNavMesh) enemy.agent.SetDestination(target);
        }
        /// <summary>
        /// chargerDrone holds ulong.MaxValue when no charge is in progress.
        /// </summary>
        internal bool ChargerOwnsInput => chargerDrone != ulong.MaxValue;
        /// <summary>
        /// Returns null unless several conditions hold. The charger module must be equipped, no
        /// menu or drone UI may be open, and the held item must require a battery. The aimed
        /// collider must also belong to an unheld drone in Fleet that the player may access.
        /// </summary>
        DroneState ChargerTarget(PlayerControllerB local) {
            // See if the player is aiming at a drone's docking underside.
            if (!ModuleRules.Has(Appearance.Modules, ModuleRules.ChargerMode) || !local || local.isPlayerDead || local.inTerminalMenu || local.isTypingChat ||
                local.quickMenuManager.isMenuOpen || View.Active || DockUI.Active || Storage.Active) return null;
            GrabbableObject carried = local.currentlyHeldObjectServer;
            if (!carried || !carried.itemProperties || !carried.itemProperties.requiresBattery) return null;
            Transform camera = local.gameplayCamera.transform;
            // The game's own interaction layer mask and grab distance are read by reflection from
            // private fields on each call, so the ray matches normal item pickup.
            int mask = (int)AccessTools.Field(typeof(PlayerControllerB), "interactableObjectsMask").GetValue(local);
            float reach = (float)AccessTools.Field(typeof(PlayerControllerB), "grabDistance").GetValue(local);
            if (!Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, reach, mask, QueryTriggerInteraction.UseGlobal)) return null;
            GrabbableObject target = hit.collider.GetComponentInParent<GrabbableObject>();
            if (!target || target.isHeld || !Fleet.TryGetValue(target.NetworkObjectId, out DroneState state)) return null;
            // The dot product of the hit normal with down is 1 for a face pointing straight down
            // and 0 for a vertical side. ChargerRules.Underside decides which values count.
            if (!ChargerRules.Underside(Vector3.Dot(hit.normal, Vector3.down)) || !CanAccessStorage(state, local)) return null;
            return state;
        }
        /// <summary>
        /// Updates accessory visuals for every drone that currently has a marker.
        /// </summary>
        void TickAccessories() {
            foreach (DroneState state in Fleet.Values) {
                DroneMarker drone = Marker(state.Id);
                if (drone) DroneAccessory.For(drone).Tick(Appearance.Accessory);
            }
        }
        /// <summary>
        /// Battery drain passes through BatteryRules with the equipped battery, so before and after
        /// values may be adjusted.
        /// </summary>
        internal float Spend(float before, float after) { return BatteryRules.Spend(before, after, Appearance.Battery); }
        /// <summary>
        /// Range-limited float config. The last two arguments name a second section and key that
        /// are also passed to Moved.
        /// </summary>
        void BindBeacon() {
            beaconBrightness = Moved(Config, "Modules", "BeaconBrightnessMultiplier", BeaconRules.DefaultScale,
                new ConfigDescription("Multiplies the beacon module's light: 1 is normal, 2 is twice as bright. It always reaches 35 meters.",
                                      new AcceptableValueRange<float>(BeaconRules.MinScale, BeaconRules.MaxScale)), "Beacon", "BrightnessMultiplier");
        }
        /// <summary>
        /// Only drones whose marker already has a beacon module or that should now be on are
        /// updated, so an existing beacon still gets switched off after unequipping. A wrecked
        /// drone's beacon stays unlit.
        /// </summary>
        void TickBeacons() {
            bool equipped = ModuleRules.Has(Appearance.Modules, ModuleRules.BeaconMode);
            float brightness = BeaconRules.Brightness(beaconBrightness?.Value ?? BeaconRules.DefaultScale);
            foreach (DroneState state in Fleet.Values) {
                bool on = equipped && !ModulesOff(state);
                DroneMarker drone = Marker(state.Id);
                if (!drone || !(drone.BeaconModule != null || on)) continue;
                bool lit = BeaconRules.Lit(on, state.Deployed, state.Docked, state.Charge, state.Rebuild) && !HealthRules.Wrecked(state.Health);
                DroneBeacon.For(drone).Tick(on, lit, brightness);
            }
        }
        /// <summary>
        /// IMGUI drawing that does work only on Repaint events. Icons are hidden while any drone
        /// UI, terminal or quick menu is open, and for wrecked drones. Whether the local player is
        /// piloting that drone is passed to ShowIcon.
        /// </summary>
        void DrawBeacons() {
            if (Event.current.type != EventType.Repaint || !ModuleRules.Has(Appearance.Modules, ModuleRules.BeaconMode)) return;
            PlayerControllerB local = Local; StartOfRound round = StartOfRound.Instance;
            if (!local || !round || View.Active || DockUI.Active || Storage.Active) return;
            if (local.inTerminalMenu || (local.quickMenuManager && local.quickMenuManager.isMenuOpen)) return;
            Camera camera = round.activeCamera;
            if (!camera || !camera.isActiveAndEnabled) return;
            foreach (DroneState state in Fleet.Values) {
                // The icon point is the rendered pose lifted by IconLift, and its distance from
                // the active camera drives ShowIcon.
                VisualPose pose = RenderPose(state); Vector3 target = new Vector3(pose.X, pose.Y + BeaconRules.IconLift, pose.Z);
                float distance = Vector3.Distance(camera.transform.position, target);
                if (HealthRules.Wrecked(state.Health)) continue;
                if (BeaconRules.ShowIcon(true, state.Deployed, state.Docked, state.Rebuild, View.Active && View.Drone == state.Id, distance))
                    BeaconMarkers.Draw(camera, target, distance, "DRONE");
            }
        }
        internal int RevivesUsed;
        /// <summary>
        /// Returns true only on the step that detonates. A running countdown keeps ticking and
        /// blows up at zero. Otherwise, holding the input while CanArm allows builds up BombArm
        /// until it reaches 1, which starts the countdown. Letting go, or failing CanArm, resets
        /// the progress to 0.
        /// </summary>
        bool StepBomb(DroneState state, Runtime runtime, float dt, bool held) {
            if (state.BombTimer > 0f) { state.BombTimer = BombRules.Tick(state.BombTimer, dt); if (state.BombTimer > 0f) return false; Detonate(state, runtime); return true; }
            if (held && BombRules.CanArm(Appearance.Modules, state.Mode, state.Deployed, state.Returning, state.Busy, state.Charge)) {
                state.BombArm = BombRules.Arm(state.BombArm, dt);
                if (state.BombArm < 1f) return false;
                // Arm progress is cleared once the countdown starts, so the next arm after a reset
                // begins from zero.
                state.BombArm = 0f; state.BombTimer = BombRules.Countdown; Tell(state.Pilot, "SELF DESTRUCT ARMED."); BroadcastFleet();
            } else state.BombArm = 0f;
            return false;
        }
        static void DisarmBomb(DroneState state) { state.BombArm = 0f; state.BombTimer = 0f; }
        /// <summary>
        /// Ends the drone's current actions and spends the bomb for the rest of this landing. The
        /// bomb module is unequipped and the mode is re-selected from what remains. The drone is
        /// hidden with no charge and a RebuildSeconds timer. Epoch is bumped before the fleet
        /// broadcast.
        /// </summary>
        void Detonate(DroneState state, Runtime runtime) {
            Emit(new GameEvent { Kind = 23, Item = state.Id, Position = state.Position, Inside = state.Inside });
            CancelLockpick(state); Release(state, runtime); DisarmBomb(state); BombSpent = true;
            Appearance.Unequip(this, BombRules.Mode);
            state.Mode = ModuleRules.Select(Appearance.Modules, state.Mode); state.Boombox = false; state.Song = -1;
            state.Deployed = state.Docked = state.Returning = false; state.Charge = 0f; state.Rebuild = BombRules.RebuildSeconds;
            state.Position = HiddenPosition(); state.Inside = false; state.Epoch++; BroadcastFleet();
        }
        /// <summary>
        /// Hiding spot set HiddenDepth below the dock, else below the centre of the ship's inner
        /// room, else below the world origin.
        /// </summary>
        Vector3 HiddenPosition() {
            StartOfRound round = StartOfRound.Instance;
            return (Docking.Available ? Docking.DockPosition : round && round.shipInnerRoomBounds
                ? round.shipInnerRoomBounds.bounds.center : Vector3.zero) + Vector3.down * BombRules.HiddenDepth;
        }
        /// <summary>
        /// A spent bomb becomes available again only once the ship is in orbit.
        /// </summary>
        void RestockBomb() {
            StartOfRound round = StartOfRound.Instance;
            if (!BombSpent || !round || !round.inShipPhase) return;
            BombSpent = false; BroadcastFleet();
        }
        /// <summary>
        /// Returns true while a rebuild is pending, including the step it completes, and the drone
        /// is held at the hidden spot each step. On completion health is restored. The drone docks
        /// when the ship is in orbit, leaving, not landed, or has no dock. Otherwise it is sent a
        /// further 1000 units down and starts a return flight.
        /// </summary>
        bool StepRebuild(DroneState state, float dt) {
            if (state.Rebuild <= 0f) return false;
            state.Rebuild = BombRules.Tick(state.Rebuild, dt);
            state.Position = HiddenPosition();
            if (state.Rebuild > 0f) return true;
            state.Health = HealthRules.Max;
            StartOfRound round = StartOfRound.Instance;
            if (!round || round.inShipPhase || round.shipIsLeaving || !round.shipHasLanded || !Docking.Available) Docking.Dock(state);
            else { state.Position += Vector3.down * 1000f; Docking.StartReturn(state, false); }
            Emit(new GameEvent { Kind = BombRules.ArrivedEvent, Item = state.Id }); BroadcastFleet();
            return true;
        }
        /// <summary>
        /// Shows a HUD tip only when a HUD exists.
        /// </summary>
        static void CompanyNotice(string text, bool warning) {
            if (HUDManager.Instance) HUDManager.Instance.DisplayTip("Utility drone", text, warning);
        }
        void ApplyArrived(GameEvent e) {
            CompanyNotice("The company provided utility drone has arrived. Warranty does not cover further replacements for this mission.", false);
        }
        /// <summary>
        /// Client-side blast replay. The hearing distance is measured from the audio listener, else
        /// the local player, else the blast itself, which gives 0. The flash is shown only when the
        /// viewed player, or the spectated one if dead, is on the same inside or outside side as
        /// the blast.
        /// </summary>
        void ApplyBlast(GameEvent e) {
            DroneMarker visible = Marker(e.Item);
            if (visible) DroneBomb.For(visible).Stop();
            try { CompanyNotice("The company provided utility drone has been destroyed. Replacement is covered under warranty. Arrival in three minutes.", true); } catch (Exception error) { Report("Drone destroyed notice failed", error); }
            DroneBomb.Blast(e.Position, e.Inside);
            PlayerControllerB local = Local; StartOfRound round = StartOfRound.Instance;
            float distance = Vector3.Distance(round && round.audioListener ? round.audioListener.transform.position : local
                ? local.transform.position : e.Position, e.Position);
            DroneBomb.Hear(distance);
            PlayerControllerB seen = local && local.isPlayerDead && local.spectatedPlayerScript
                ? local.spectatedPlayerScript : local;
            if (!seen || seen.isInsideFactory == e.Inside) BlastFlash.Trigger(BombRules.FlashStrength(distance));
            // Out-of-blast listeners get a delayed shockwave coroutine. Those inside the blast
            // radius are handled by the damage below.
            if (!BombRules.InBlast(distance)) DroneRunner.Ensure(this).StartCoroutine(Shockwave(distance));
            if (local && !local.isPlayerDead && local.isPlayerControlled) {
                Vector3 away = local.transform.position - e.Position; float measured = away.magnitude;
                if (BombRules.InBlast(measured))
                    local.DamagePlayer(BombRules.Damage, true, true, CauseOfDeath.Blast,
                        0, false, (measured > 0.01f ? away / measured : Vector3.up) * 35f + Vector3.up * 15f);
            }
            if (!RoundManager.Instance) return;
            // The enemy list is copied because hits can change it while the loop runs. Killable
            // enemies take damage only on their owner. Unkillable but stunnable ones are stunned
            // for StunSeconds on each client.
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies.ToArray()) {
                if (enemy && !enemy.isEnemyDead && enemy.enemyType
                    && BombRules.InBlast(Vector3.Distance(enemy.transform.position, e.Position))) {
                    if (enemy.enemyType.canDie) {
                        Vector3 away = enemy.transform.position - e.Position;
                        if (enemy.IsOwner) enemy.HitEnemyOnLocalClient(BombRules.Damage, away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.up, null, true);
                    } else if (enemy.enemyType.canBeStunned) enemy.SetEnemyStunned(true, BombRules.StunSeconds);
                }
            }
        }
        /// <summary>
        /// Waits the sound-travel delay for the distance, then shakes. Level 3 gives VeryStrong
        /// plus Long, level 2 gives Small, and any other nonzero level gives Big.
        /// </summary>
        IEnumerator Shockwave(float distance) {
            yield return new WaitForSeconds(BombRules.SoundDelay(distance));
            int shake = BombRules.ShockShake(distance);
            if (shake == 0 || !HUDManager.Instance) yield break;
            HUDManager.Instance.ShakeCamera(shake == 3 ? ScreenShakeType.VeryStrong : shake == 2 ? ScreenShakeType.Small : ScreenShakeType.Big);
            if (shake == 3) HUDManager.Instance.ShakeCamera(ScreenShakeType.Long);
        }
        /// <summary>
        /// As with beacons, a bomb module that already exists is still ticked after unequipping so
        /// it can turn off. The countdown drives its visuals.
        /// </summary>
        void TickBombs() {
            bool equipped = ModuleRules.Has(Appearance.Modules, BombRules.Mode);
            foreach (DroneState state in Fleet.Values) {
                bool on = equipped && !ModulesOff(state);
                DroneMarker drone = Marker(state.Id);
                if (drone && (drone.BombModule != null || on)) DroneBomb.For(drone).Tick(on, state.BombTimer);
            }
        }
        /// <summary>
        /// Switching off is always allowed. Switching on requires CanToggle and picks a random song
        /// index from 0 up to Songs minus 1. Off stores song -1.
        /// </summary>
        void ToggleBoombox(DroneState state, ulong sender) {
            if (!state.Boombox && !BoomboxRules.CanToggle(Appearance.Modules, state.Mode, state.Deployed, state.Returning, state.Charge)) return;
            state.Boombox = !state.Boombox; state.Song = state.Boombox ? Random.Range(0, BoomboxRules.Songs) : -1;
            Tell(sender, state.Boombox ? "Boombox on." : "Boombox off.");
        }
        /// <summary>
        /// Stops the music and clears the song when the rules no longer allow playing or the drone
        /// is wrecked. Otherwise it drains charge through Spend.
        /// </summary>
        void StepBoombox(DroneState state, float dt) {
            if (!state.Boombox) return;
            if (!BoomboxRules.KeepsPlaying(Appearance.Modules, state.Deployed, state.Docked, state.Charge) || HealthRules.Wrecked(state.Health)) {
                state.Boombox = false; state.Song = -1; return;
            }
            state.Charge = Spend(state.Charge, BoomboxRules.Drain(state.Charge, dt));
        }
        void TickBoomboxes() {
            bool equipped = ModuleRules.Has(Appearance.Modules, ModuleRules.BoomboxMode);
            foreach (DroneState state in Fleet.Values) {
                bool on = equipped && !ModulesOff(state);
                DroneMarker drone = Marker(state.Id);
                if (!drone || !(drone.BoomboxModule != null || on)) continue;
                // ModulePose supplies the world position for the module's audio. The two angle
                // outputs are discarded.
                ModulePose(state, out Vector3 position, out float _, out float _);
                DroneBoombox.For(drone).Tick(on, state.Boombox, state.Song, position);
            }
        }
        ConfigEntry<bool> lootBugConfig;
        bool lootBugReported;
        float nextLootLimitCheck;
        float magnetEscape;
        ConfigEntry<bool> healthConfig;
        ConfigEntry<float> damageScaleConfig;
        ConfigEntry<float> repairRateConfig;
        ConfigEntry<bool> hygrodereConfig;
        bool hygrodereReported;
        internal static bool Grounding;
        ConfigEntry<int> kitPriceConfig;
        float maintenanceHold;
        bool maintenanceSent;
        bool ownsMaintenanceTip;
        MaintenanceKitItem workingKit;
        bool nutcrackerReported;
        AudioSource pingAudio;
        float nextEscape;
        ConfigEntry<bool> sapsuckerConfig;
        bool sapsuckerReported;
        float nextTabletCheck;
        bool trapsReported;
        const int MineLayers = 1 << 21, BlastWalls = (1 << 8) | (1 << 30);
        /// <summary>
        /// CarLayer is the same layer index as the higher bit in BlastWalls.
        /// </summary>
        const int CarLayer = 30; const float MineKill = 5.7f, MineReach = 6f, MineFuse = 2f; const int MineDamage = 50;
        ConfigEntry<bool> snakeConfig;
        bool snakeReported;
        float nextDogListen;
        bool dogReported;
        ConfigEntry<bool> dogConfig;
        /// <summary>
        /// Config section name shared by the health and damage settings.
        /// </summary>
        internal const string HealthSection = "Health and damage system";
    }
}

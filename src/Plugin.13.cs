/*
 * Runs a BepInEx plugin that keeps a host-authoritative fleet of drone items. The host finds
 * marked network objects in Scan, simulates them in Step from pilot commands that Execute accepts,
 * and sends the whole fleet to clients as a snapshot every 0.05 s. One-off effects such as drops,
 * revives, door opens, spray, lockpick visuals and chat tips travel as numbered GameEvents through
 * Emit and ApplyEvent. Clients send Command packets with Submit, replace their Fleet wholesale
 * from each newer snapshot, and only drive presentation in Update, LateUpdate and UpdateSpatial.
 * Detach resets every per-session collection and handler whenever the NetworkManager changes or
 * stops listening.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace UtilityDrone {
    /// <summary>
    /// The plugin GUID and version come from the constants below, and the dependency attribute
    /// requires the named library at the stated minimum version before this plugin loads.
    /// </summary>
    [BepInPlugin(Id, "Utility Drone", Version)]
    [BepInDependency("evaisa.lethallib", "1.2.0")]
    public sealed class Plugin : BaseUnityPlugin {
        public const string Id = "fenvalio.utilitydrone";
        public const string Version = "0.2.5";
        internal static Plugin Instance;
        /// <summary>
        /// The three named-message channels are built from the plugin id, so handlers only match
        /// between peers running the same id and suffix. Requests carries client Commands to the
        /// host, States carries Fleet snapshots to clients, and Events carries GameEvents to
        /// clients.
        /// </summary>
        const string Requests = Id + ".request.v1";
        const string States = Id + ".fleet.v1";
        const string Events = Id + ".event.v1";
        /// <summary>
        /// Kept as the bound entry, not a cached value: BroadcastFleet and Detach re-read it, so a
        /// config change reaches clients on the next broadcast.
        /// </summary>
        ConfigEntry<int> priceConfig;
        /// <summary>
        /// Unscaled time before which NetworkWarning drops further warnings.
        /// </summary>
        float nextNetworkWarning;
        /// <summary>
        /// Instance is set first so the static Tip can reach View. The UI helpers are created
        /// before the items are registered and Harmony patches are applied, so patched code has
        /// them available.
        /// </summary>
        void Awake() {
            Instance = this;
            View = new PilotView(this, Config);
            Storage = new StorageView(this);
            DockUI = new DockManagementUI(this);
            // The accepted range is 100 to 1000 credits with a default of 300; ReceiveFleet clamps
            // to the same range on clients.
            priceConfig = Config.Bind("Store", "DronePrice", 300, new ConfigDescription(
                "Host: drone station upgrade price in credits.",
                new AcceptableValueRange<int>(100, 1000)));
            StorePrice = priceConfig.Value;
            DroneItem.Register(); DroneStation.Register();
            new Harmony(Id).PatchAll();
            // The module version id is logged next to the protocol number so logs from host and
            // clients can be compared when NetworkWarning reports a build mismatch.
            Logger.LogInfo(string.Format(
                "Utility Drone {0} loaded. Protocol {1}, build {2}; store price {3} credits.",
                Version, PacketCodec.ProtocolVersion,
                typeof(Plugin).Module.ModuleVersionId, StorePrice));
        }
        /// <summary>
        /// Host-only table of running lockpick jobs, keyed by the door's NetworkObjectId.
        /// StartLockpick allows at most one job per door and at most one job per drone.
        /// </summary>
        readonly Dictionary<ulong, LockpickJob> lockpickJobs =
            new Dictionary<ulong, LockpickJob>();
        /// <summary>
        /// Started uses scaled Time.time, and TickLockpicks turns the elapsed time into remaining
        /// seconds through Rules.LockpickRemaining.
        /// </summary>
        sealed class LockpickJob {
            internal ulong Drone, Client;
            internal DoorLock Door;
            internal float Started;
        }
        /// <summary>
        /// Per-peer record of a door whose lock-pick UI this code is driving. The previous door
        /// values are saved so EndLockpickVisual can restore them, and Audio is the extra
        /// AudioSource added to the door.
        /// </summary>
        sealed class LockpickVisual {
            internal DoorLock Door;
            internal float PreviousMaximum, PreviousTime;
            internal AudioSource Audio;
        }
        readonly Dictionary<ulong, LockpickVisual> lockpickVisuals =
            new Dictionary<ulong, LockpickVisual>();
        /// <summary>
        /// Doors whose end event (Kind 9) has arrived. SyncLockpickVisuals skips them so a snapshot
        /// that still names the door cannot restart the visual, and a new Kind 8 removes the door
        /// again.
        /// </summary>
        readonly HashSet<ulong> endedLockpickDoors = new HashSet<ulong>();
        internal readonly DroneAppearance Appearance = new DroneAppearance();
        internal readonly DockingSystem Docking = new DockingSystem();
        /// <summary>
        /// Stores waiting for the player to drop the item, keyed by item id, holding the target
        /// drone, the requesting client and an expiry in unscaled time 5 s after the request.
        /// </summary>
        readonly Dictionary<ulong, (ulong Drone, ulong Client, float Expires)>
            pendingDeposits = new Dictionary<ulong, (ulong, ulong, float)>();
        /// <summary>
        /// Last accepted storage request time per client, used for the 0.3 s throttle in
        /// StorageRequest.
        /// </summary>
        readonly Dictionary<ulong, float> storageRequestTimes =
            new Dictionary<ulong, float>();
        /// <summary>
        /// On the host this is the authoritative state that Step mutates; on clients ReceiveFleet
        /// clears it and refills it from each accepted snapshot.
        /// </summary>
        internal readonly Dictionary<ulong, DroneState> Fleet = new Dictionary<ulong, DroneState>();
        /// <summary>
        /// Filled and emptied only by Scan, together with Fleet, so on the host each Fleet id has a
        /// Runtime. ReceiveFleet never fills it on clients.
        /// </summary>
        readonly Dictionary<ulong, Runtime> running = new Dictionary<ulong, Runtime>();
        /// <summary>
        /// Spray painters per drone, created lazily by SprayFor and disposed by TickSprayPaint once
        /// the drone leaves Fleet or its item despawns.
        /// </summary>
        readonly Dictionary<ulong, DroneSprayPaint> sprayPaint = new Dictionary<ulong, DroneSprayPaint>();
        /// <summary>
        /// Mirror of each marker's ZapGun, kept so guns can be disposed even after the marker or
        /// Fleet entry is gone.
        /// </summary>
        readonly Dictionary<ulong, DroneZapGun> zapGuns =
            new Dictionary<ulong, DroneZapGun>();
        /// <summary>
        /// Host-side control state per drone. Lease holds the pilot and token. Input is the last
        /// accepted command and LastInput its time, which feeds the 0.35 s freshness window.
        /// NextInteract and NextSpray are cooldown deadlines. UseDown remembers last step's fire
        /// button so lockpicking starts only on a press.
        /// </summary>
        sealed class Runtime {
            internal readonly PilotLease Lease = new PilotLease();
            internal readonly ReviveChannel Revive = new ReviveChannel();
            internal Command Input = new Command();
            internal float LastInput, NextInteract, NextSpray;
            internal bool UseDown;
        }
        /// <summary>
        /// Highest accepted command Seq per sender. Execute drops any command whose Seq is not
        /// greater, so duplicated or reordered packets are ignored.
        /// </summary>
        readonly Dictionary<ulong, uint> sequences = new Dictionary<ulong, uint>();
        /// <summary>
        /// seenEvents and eventOrder together form a sliding window of the last 512 event ids for
        /// duplicate suppression in ApplyEvent.
        /// </summary>
        readonly HashSet<uint> seenEvents = new HashSet<uint>();
        readonly Queue<uint> eventOrder = new Queue<uint>();
        readonly CargoVisuals cargoVisuals = new CargoVisuals();
        readonly DroneVoiceRelay voiceRelay = new DroneVoiceRelay();
        /// <summary>
        /// Rebuilt by CargoIds: every item carried by a drone, including belt bag contents, mapped
        /// to the drone and the top-level slot it sits under.
        /// </summary>
        readonly Dictionary<ulong, (DroneState Drone, int Slot)> cargoOwners =
            new Dictionary<ulong, (DroneState, int)>();
        readonly CargoViewers cargoViewers = new CargoViewers();
        /// <summary>
        /// The host counts as synchronized at once; a client only after its first accepted
        /// snapshot.
        /// </summary>
        internal bool StateSynchronized { get { return Server || receivedFleet; } }
        internal int StorePrice { get; private set; } = 300;
        CustomMessagingManager messaging;
        NetworkManager network;
        bool receivedFleet;
        /// <summary>
        /// Host schedule deadlines in unscaled time: next cargo weigh (1 s), scan (0.2 s),
        /// simulation step (0.05 s) and broadcast (0.05 s).
        /// </summary>
        float nextScan, nextStep, nextBroadcast, nextCargoWeigh;
        /// <summary>
        /// sequence numbers this peer's outgoing commands, frame numbers host snapshots, lastFrame
        /// is the newest snapshot a client accepted, and eventId numbers host events.
        /// </summary>
        uint sequence, frame, lastFrame, eventId;
        internal PilotView View;
        internal StorageView Storage;
        internal DockManagementUI DockUI;
        internal bool Server { get { return network && network.IsServer; } }
        internal PlayerControllerB Local {
            get { return GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null; }
        }
        /// <summary>
        /// Returns ulong.MaxValue while detached, the same value the code uses for "no pilot", so
        /// comparisons against Pilot never match a real client then.
        /// </summary>
        internal ulong LocalId { get { return network ? network.LocalClientId : ulong.MaxValue; } }
        /// <summary>
        /// While networked, poses are stamped and read with server time so host and clients share
        /// one clock; otherwise unscaled local time is used.
        /// </summary>
        double PoseClock { get { return network ? network.ServerTime.Time : Time.unscaledTime; } }
        /// <summary>
        /// Resolves a door from its network id through the spawned-object table and returns the
        /// DoorLock on it or its children, or null when detached or unknown.
        /// </summary>
        DoorLock NetworkDoor(ulong id) {
            NetworkObject door;
            return network && network.SpawnManager.SpawnedObjects.TryGetValue(id, out door) && door
                ? door.GetComponentInChildren<DoorLock>() : null;
        }
        /// <summary>
        /// Host only, called from Step on a fire press in mode 2. The checks run in order: this
        /// drone has no job yet, a spawned door lies within 2.5 units of the aim, the door is
        /// locked, and neither it, its twin nor an existing job is already picking it. Each failure
        /// only sends a tip to the pilot.
        /// </summary>
        void StartLockpick(DroneState state, ulong client, Transform drone) {
            if (lockpickJobs.Values.Any(j => j.Drone == state.Id)) {
                Tell(client, "Lockpicker is already working.");
                return;
            }
            DoorLock door = World.DoorTarget(state, drone, 2.5f);
            if (!door || !door.NetworkObject || !door.NetworkObject.IsSpawned) {
                Tell(client, "Aim at a nearby locked door.");
                return;
            }
            if (!door.isLocked) { Tell(client, "This door is already unlocked."); return; }
            ulong id = door.NetworkObjectId;
            if (door.isPickingLock || (door.twinDoor && door.twinDoor.isPickingLock)
                || lockpickJobs.ContainsKey(id)) {
                Tell(client, "This door is already being picked.");
                return;
            }
            // The job is keyed by door id, so CancelLockpick and TickLockpicks emit end events
            // with the same id that ApplyEvent uses for lockpickVisuals.
            lockpickJobs[id] = new LockpickJob {
                Drone = state.Id, Client = client, Door = door,
                Started = Time.time
            };
            // Set now rather than waiting for TickLockpicks, so the same Step sees LockDoor set
            // and applies the lockpicking speed and boost rules right away.
            state.LockDoor = id; state.LockRemaining = 10f;
            // Kind 8 makes every peer start the door's lock-pick visual at the full 10 s.
            Emit(new GameEvent { Kind = 8, Item = id });
            Tell(client, "Lockpicking started. Drone movement is locked for 10 seconds.");
        }
        /// <summary>
        /// Host only, run at the start of each Step. Every drone's LockDoor and LockRemaining are
        /// cleared first and then set again from the jobs that are still active, so a drone with no
        /// job is always left unlocked.
        /// </summary>
        void TickLockpicks() {
            foreach (DroneState state in Fleet.Values) {
                state.LockDoor = ulong.MaxValue;
                state.LockRemaining = 0f;
            }
            StartOfRound round = StartOfRound.Instance;
            // The table is copied because finished jobs are removed while iterating.
            foreach (KeyValuePair<ulong, LockpickJob> pair in lockpickJobs.ToArray()) {
                LockpickJob job = pair.Value;
                DoorLock door = job.Door;
                GrabbableObject item = Item(job.Drone);
                // A job becomes invalid when the round is gone, the ship is leaving or in orbit,
                // the door despawned, or the drone is missing, carried, undeployed or out of
                // charge.
                bool invalid = !round || round.shipIsLeaving || round.inShipPhase
                    || !door || !door.NetworkObject || !door.NetworkObject.IsSpawned
                    || !item || item.isHeld || !Fleet.TryGetValue(job.Drone, out DroneState state)
                    || !state.Deployed || state.Charge <= 0;
                float remaining = Rules.LockpickRemaining(Time.time - job.Started);
                // Invalid jobs, doors that became unlocked and elapsed timers all end the job and
                // emit Kind 9. Only a valid ending unlocks the door and charges the drone's
                // battery.
                if (invalid || !door.isLocked || remaining <= 0f) {
                    lockpickJobs.Remove(pair.Key);
                    Emit(new GameEvent { Kind = 9, Item = pair.Key });
                    if (!invalid) {
                        // The door is only unlocked if it is still locked, since it may already
                        // have been opened by other means.
                        if (door.isLocked) door.UnlockDoorSyncWithServer();
                        if (Fleet.TryGetValue(job.Drone, out DroneState finished)) {
                            finished.Charge = Rules.CompleteLockpick(finished.Charge);
                            // The item's battery is rebuilt from the new charge so the game's own
                            // battery matches Fleet.
                            item.insertedBattery = new Battery(
                                finished.Charge <= 0f, finished.Charge);
                        }
                        Tell(job.Client, "Door unlocked. Lockpicker used 5% battery.");
                    }
                    continue;
                }
                // A still-running job writes its door and remaining seconds back onto its drone
                // for snapshots and for Interact's message.
                if (Fleet.TryGetValue(job.Drone, out DroneState current)) {
                    current.LockDoor = pair.Key;
                    current.LockRemaining = remaining;
                }
            }
        }
        /// <summary>
        /// Ends every job of this drone without unlocking or charging, and emits Kind 9 per door so
        /// peers restore the doors' lock-pick UI.
        /// </summary>
        void CancelLockpick(DroneState state) {
            foreach (KeyValuePair<ulong, LockpickJob> pair in lockpickJobs.ToArray()
                .Where(p => p.Value.Drone == state.Id)) {
                lockpickJobs.Remove(pair.Key);
                Emit(new GameEvent { Kind = 9, Item = pair.Key });
            }
            state.LockDoor = ulong.MaxValue; state.LockRemaining = 0f;
        }
        /// <summary>
        /// Runs on every peer and does nothing if a visual already exists or the door is gone or
        /// unlocked. It drives the door's own lock-pick fields with a 10 s maximum; remaining is
        /// clamped, so 12 shows as 10 and -1 as 0.
        /// </summary>
        void BeginLockpickVisual(ulong id, float remaining) {
            if (lockpickVisuals.ContainsKey(id)) return;
            DoorLock door = NetworkDoor(id);
            if (!door || !door.isLocked) return;
            var visual = new LockpickVisual {
                Door = door,
                PreviousMaximum = door.maxTimeLeft,
                PreviousTime = door.lockPickTimeLeft
            };
            lockpickVisuals[id] = visual;
            door.maxTimeLeft = 10f;
            door.lockPickTimeLeft = Mathf.Clamp(remaining, 0f, 10f);
            door.isPickingLock = true;
            // A looping 3D AudioSource is added to the door, using its picking clip and the volume
            // of its lock sound, or 1 when the door has none. It fades out by 15 units.
            if (door.pickingLockSFX) {
                visual.Audio = door.gameObject.AddComponent<AudioSource>();
                var audio = visual.Audio;
                audio.playOnAwake = false;
                audio.clip = door.pickingLockSFX;
                audio.loop = true;
                audio.spatialBlend = 1f;
                audio.dopplerLevel = 0f;
                audio.minDistance = 1f;
                audio.maxDistance = 15f;
                audio.volume = door.doorLockSFX ? door.doorLockSFX.volume : 1f;
                audio.Play();
            }
        }
        /// <summary>
        /// The entry is removed first so a repeated call returns early. The added audio is stopped
        /// and destroyed, and the saved door values are restored only if the door object still
        /// exists.
        /// </summary>
        void EndLockpickVisual(ulong id) {
            if (!lockpickVisuals.TryGetValue(id, out LockpickVisual visual)) return;
            lockpickVisuals.Remove(id);
            if (visual.Audio) {
                visual.Audio.Stop();
                Destroy(visual.Audio);
            }
            if (visual.Door) {
                visual.Door.isPickingLock = false;
                visual.Door.maxTimeLeft = visual.PreviousMaximum;
                visual.Door.lockPickTimeLeft = visual.PreviousTime;
            }
        }
        /// <summary>
        /// Starts visuals from the snapshot's LockDoor, which covers peers that missed the Kind 8
        /// event, unless that door's end event already arrived. Visuals whose door vanished or
        /// became unlocked are ended.
        /// </summary>
        void SyncLockpickVisuals() {
            foreach (DroneState state in Fleet.Values)
                if (state.LockDoor != ulong.MaxValue && !endedLockpickDoors.Contains(state.LockDoor))
                    BeginLockpickVisual(state.LockDoor, state.LockRemaining);
            // Iterates over a copy because EndLockpickVisual removes entries.
            foreach (KeyValuePair<ulong, LockpickVisual> pair
                in lockpickVisuals.ToArray())
                if (!pair.Value.Door || !pair.Value.Door.isLocked)
                    EndLockpickVisual(pair.Key);
        }
        /// <summary>
        /// Restores every door being shown as picked, then forgets all jobs and end marks.
        /// </summary>
        void ClearLockpicks() {
            foreach (ulong id in lockpickVisuals.Keys.ToArray()) EndLockpickVisual(id);
            lockpickJobs.Clear(); endedLockpickDoors.Clear();
        }
        /// <summary>
        /// Access fails when the drone item is missing, carried or returning, or when the player is
        /// null. For the local player with the storage view closed, the drone must be the game's
        /// own native look target; otherwise Storage.CanReachItem decides.
        /// </summary>
        internal bool CanAccessStorage(DroneState s, PlayerControllerB player) {
            GrabbableObject item = Item(s.Id);
            if (!item || !player || item.isHeld || s.Returning) return false;
            if (player == Local && !Storage.Active)
                return Storage.NativeTarget(player, out float _) == item;
            return Storage.CanReachItem(player, item);
        }
        /// <summary>
        /// Host handler for StoreCargo and RemoveCargo. Access is checked before the throttle, so
        /// out-of-reach requests always get the hint, while a reachable request within 0.3 s of
        /// that client's previous one is dropped without a reply.
        /// </summary>
        void StorageRequest(DroneState s, PlayerControllerB player, ulong client,
            Command c) {
            if (!CanAccessStorage(s, player)) {
                Tell(client, "Look at the drone within normal item pickup range.");
                return;
            }
            if (storageRequestTimes.TryGetValue(client, out float last)
                && Time.unscaledTime < last + 0.3f) return;
            storageRequestTimes[client] = Time.unscaledTime;
            // Removal drops the item 0.6 units in front of the player's camera. Drop's Kind 1
            // releases it on every peer before Kind 7 tells the requester to take the released
            // item.
            if (c.Op == (byte)Op.RemoveCargo) {
                if (s.Cargo.Contains(c.Item)) {
                    Drop(s, c.Item, player.gameplayCamera.transform.position
                        + player.gameplayCamera.transform.forward * 0.6f);
                    Emit(new GameEvent { Kind = 7, Client = client, Item = c.Item });
                }
                return;
            }
            // A store only proceeds for the item this player is actually holding in hand and that
            // has no deposit pending yet.
            GrabbableObject item = Item(c.Item);
            if (!item || !item.isHeld || item.playerHeldBy != player
                || player.currentlyHeldObjectServer != item
                || pendingDeposits.ContainsKey(c.Item)) return;
            // Pending deposits for this drone are counted as reserved slots, so two quick stores
            // cannot both pass the capacity check.
            int reserved = pendingDeposits.Values.Count(p => p.Drone == s.Id);
            // Rules.CanStoreItem gets whether the item is a body, whether it contains this drone
            // (directly or nested), whether it is already cargo, and the current and reserved
            // counts.
            if (!Rules.CanStoreItem(item is RagdollGrabbableObject,
                ContainsDrone(c.Item, s.Id), IsCargo(c.Item), s.Cargo.Length, reserved)) {
                Tell(client, "Storage holds four items. Bodies and recursive containers cannot be stored.");
                return;
            }
            // The weight check includes pending deposits plus this item, so in-flight items count
            // too.
            if (!Rules.FitsCargoWeight(CargoPounds(s, true, c.Item))) {
                Tell(client, "Cargo limit: 50 lb. This item and its contents would exceed it.");
                return;
            }
            // The deposit is only recorded here. Kind 6 makes the client drop the item, and
            // CompleteDeposits moves it into cargo once it is on the ground within 5 s.
            pendingDeposits[c.Item] = (s.Id, client, Time.unscaledTime + 5f);
            Emit(new GameEvent { Kind = 6, Client = client, Item = c.Item });
        }
        /// <summary>
        /// Weighs a drone's cargo in pounds, optionally adding its pending deposits and one extra
        /// item id. An unspawned id weighs 0, and an item without itemProperties is given 51. The
        /// children lookup lists belt bag contents or, for a drone stored as cargo, that drone's
        /// own cargo.
        /// </summary>
        float CargoPounds(DroneState state, bool reservations = false,
            ulong add = ulong.MaxValue) {
            IEnumerable<ulong> ids = state.Cargo;
            if (reservations) ids = ids.Concat(pendingDeposits
                .Where(p => p.Value.Drone == state.Id).Select(p => p.Key));
            if (add != ulong.MaxValue) ids = ids.Concat(new[] { add });
            return CargoMass.Total(ids, id => {
                GrabbableObject item = Item(id);
                return !item ? 0f : !item.itemProperties
                    ? 51f : Rules.ItemPounds(item.itemProperties.weight);
            }, id => Item(id) is BeltBagItem belt && belt.objectsInBag != null
                ? belt.objectsInBag.Where(child => child)
                    .Select(child => child.NetworkObjectId)
                : (Fleet.TryGetValue(id, out DroneState contained)
                    ? contained.Cargo : Array.Empty<ulong>()));
        }
        /// <summary>
        /// Caches the weight on the state, where Step reads it for speed and snapshots carry it to
        /// clients.
        /// </summary>
        void RefreshCargoWeight(DroneState state) {
            state.CargoWeight = CargoPounds(state);
        }
        /// <summary>
        /// Depth-first walk from an item through belt bag contents and nested drone cargo,
        /// returning true if the drone id is reached, including when the item is that drone. The
        /// seen set stops cycles from looping.
        /// </summary>
        bool ContainsDrone(ulong item, ulong drone) {
            var seen = new HashSet<ulong>();
            var queue = new Stack<ulong>(); queue.Push(item);
            while (queue.Count > 0) {
                ulong id = queue.Pop();
                if (!seen.Add(id)) continue;
                if (id == drone) return true;
                if (Item(id) is BeltBagItem belt && belt.objectsInBag != null)
                    foreach (GrabbableObject child in belt.objectsInBag)
                        if (child) queue.Push(child.NetworkObjectId);
                if (Fleet.TryGetValue(id, out DroneState contained))
                    foreach (ulong nested in contained.Cargo) queue.Push(nested);
            }
            return false;
        }
        /// <summary>
        /// Client side of Kind 6. Only the addressed client reacts, and only if it still holds that
        /// exact item in hand; discarding it is the drop that CompleteDeposits waits for.
        /// </summary>
        void AcceptDeposit(GameEvent e) {
            if (e.Client != LocalId || !Local) return;
            GrabbableObject item = Item(e.Item);
            if (item && item.isHeld && item.playerHeldBy == Local
                && Local.currentlyHeldObjectServer == item)
                Local.DiscardHeldObject();
        }
        /// <summary>
        /// Host pass every 0.2 s. A deposit is cancelled with a message when the item, player or
        /// drone is gone, access is lost, it expired, the item is already cargo, an enemy holds it,
        /// or another player holds it.
        /// </summary>
        void CompleteDeposits() {
            foreach (KeyValuePair<ulong, (ulong Drone, ulong Client, float Expires)> pair
                in pendingDeposits.ToArray()) {
                GrabbableObject item = Item(pair.Key);
                PlayerControllerB player = Player(pair.Value.Client);
                if (!item || !player || !Fleet.TryGetValue(pair.Value.Drone, out DroneState drone)
                    || !CanAccessStorage(drone, player) || Time.unscaledTime > pair.Value.Expires
                    || IsCargo(pair.Key) || item.isHeldByEnemy
                    || (item.isHeld && item.playerHeldBy != player)) {
                    pendingDeposits.Remove(pair.Key);
                    Tell(pair.Value.Client, "Cargo transfer cancelled; the original item is unchanged.");
                    continue;
                }
                // Still held by the requester or sitting in one of their slots means the drop has
                // not happened yet, so the deposit waits.
                if (item.isHeld || player.ItemSlots.Any(slot => slot == item)) continue;
                // An item dropped more than 4 units from the player is abandoned without a
                // message.
                if (Vector3.Distance(item.transform.position, player.transform.position) > 4f) {
                    pendingDeposits.Remove(pair.Key);
                    continue;
                }
                // Removed before the weight check so the item is counted once, through the add
                // argument, and not a second time as a reservation.
                pendingDeposits.Remove(pair.Key);
                // Capacity is checked again because other deposits may have completed since the
                // request; a failing item stays where it was dropped.
                if (drone.Cargo.Length >= 4
                    || !Rules.FitsCargoWeight(CargoPounds(drone, true, pair.Key))) {
                    Tell(pair.Value.Client,
                        "Cargo limit reached (4 items / 50 lb). Item left on the ground.");
                    continue;
                }
                // Appended as the last slot; weight, cargo visuals and the snapshot are refreshed
                // right away.
                drone.Cargo = drone.Cargo.Concat(new[] { pair.Key }).ToArray();
                RefreshCargoWeight(drone);
                cargoVisuals.Refresh(CargoIds(), Item);
                BroadcastFleet();
                Tell(pair.Value.Client, "Item stored.");
            }
        }
        internal void VoiceLog(string message) {
            Logger.LogInfo("Drone radio: " + message);
        }
        internal void Report(string message, Exception ex) { Logger.LogError(message + ": " + ex); }
        /// <summary>
        /// Builds the pose from state. When the drone has a marker, the pose is pushed into the
        /// marker's Visuals buffer and the buffer's result at PoseClock is rendered; without a
        /// marker the raw state pose is returned.
        /// </summary>
        internal VisualPose RenderPose(DroneState state) {
            DroneMarker marker = Marker(state.Id);
            var pose = new VisualPose(state.Position.x, state.Position.y, state.Position.z, state.Yaw,
                state.Pitch, state.PoseTime, state.Epoch);
            if (!marker) return pose;
            marker.Visuals.Add(pose);
            return marker.Visuals.Read(PoseClock);
        }
        /// <summary>
        /// Detaches when the singleton changed, the current manager stopped listening, or its
        /// messaging manager was replaced. Attaching then happens on a later frame once the new
        /// manager is listening.
        /// </summary>
        void Update() {
            NetworkManager current = NetworkManager.Singleton;
            if (current != network || (network && (!network.IsListening
                    || messaging != network.CustomMessagingManager))) Detach();
            if (!current || !current.IsListening || current.CustomMessagingManager == null) return;
            // Handlers and the disconnect callback are registered once per attachment; Detach
            // removes them from the same messaging manager.
            if (!network) {
                network = current;
                messaging = current.CustomMessagingManager;
                Logger.LogInfo(string.Format("Drone networking attached: client={0}, server={1}, protocol={2}.",
                    current.LocalClientId, current.IsServer, PacketCodec.ProtocolVersion));
                current.CustomMessagingManager.RegisterNamedMessageHandler(Requests, ReceiveCommand);
                current.CustomMessagingManager.RegisterNamedMessageHandler(States, ReceiveFleet);
                current.CustomMessagingManager.RegisterNamedMessageHandler(Events, ReceiveEvent);
                current.OnClientDisconnectCallback += Disconnected;
            }
            Docking.Tick(this);
            // Host work runs on independent unscaled-time timers: cargo weigh every 1 s, scan,
            // viewer pruning and deposits every 0.2 s, and step and broadcast every 0.05 s.
            if (Server) {
                if (Time.unscaledTime >= nextCargoWeigh) {
                    nextCargoWeigh = Time.unscaledTime + 1f;
                    foreach (DroneState state in Fleet.Values) RefreshCargoWeight(state);
                }
                if (Time.unscaledTime >= nextScan) {
                    nextScan = Time.unscaledTime + 0.2f;
                    Scan();
                    UpdateCargoViewers();
                    CompleteDeposits();
                }
                if (Time.unscaledTime >= nextStep) {
                    // nextStep was set to the previous step time plus 0.05, so this equals the
                    // real time since the previous step, clamped to 0.01–0.1 s. A 0.3 s hitch
                    // therefore simulates only 0.1 s, and the first step after attaching also gets
                    // 0.1.
                    float dt = Mathf.Min(0.1f, Mathf.Max(0.01f, Time.unscaledTime - nextStep + 0.05f));
                    nextStep = Time.unscaledTime + 0.05f;
                    Step(dt);
                }
                if (Time.unscaledTime >= nextBroadcast) {
                    nextBroadcast = Time.unscaledTime + 0.05f; BroadcastFleet();
                }
            }
            // Stale-state cleanup is client presentation, not host authority.
            foreach (ulong id in zapGuns.Keys.Where(id => !Fleet.ContainsKey(id)
                    || !Item(id)).ToArray()) {
                zapGuns[id].Dispose();
                zapGuns.Remove(id);
            }
            // CargoIds rebuilds cargoOwners each frame, then every carried item, including belt
            // bag contents, is pinned under its drone.
            cargoVisuals.Refresh(CargoIds(), Item);
            foreach (var pair in cargoOwners.ToArray()) {
                GrabbableObject cargo = Item(pair.Key);
                if (cargo) PositionCargo(cargo, pair.Value.Drone, pair.Value.Slot);
            }
            // Copied because UpdateSpatial can dispose zap guns and touch shared tables.
            foreach (DroneState state in Fleet.Values.ToArray()) {
                GrabbableObject item = Item(state.Id);
                if (item) UpdateSpatial(item);
            }
            SyncLockpickVisuals();
            View.Tick();
            View.LateTick();
            Storage.Tick();
            DockUI.Tick();
        }
        /// <summary>
        /// The voice relay only ticks while the network is listening and is disposed otherwise;
        /// spray painters tick after Update has moved the drones.
        /// </summary>
        void LateUpdate() {
            View.LateTick();
            Storage?.LateTick();
            if (network && network.IsListening) voiceRelay.Tick(this);
            else voiceRelay.Dispose();
            TickSprayPaint();
        }
        void OnGUI() { View.Draw(); Storage?.Draw(); DockUI?.Draw(); }
        /// <summary>
        /// Returns the GrabbableObject on a spawned network object, or null when detached or
        /// unknown. Most code uses this as its existence check for drones and cargo.
        /// </summary>
        internal GrabbableObject Item(ulong id) {
            NetworkObject o;
            return network && network.SpawnManager.SpawnedObjects.TryGetValue(id, out o) && o
                ? o.GetComponent<GrabbableObject>() : null;
        }
        internal DroneMarker Marker(ulong id) { return Item(id)?.GetComponent<DroneMarker>(); }
        /// <summary>
        /// Matches the game's player scripts by actualClientId and skips players marked as
        /// disconnected mid-game.
        /// </summary>
        internal PlayerControllerB Player(ulong client) {
            return !StartOfRound.Instance ? null : StartOfRound.Instance.allPlayerScripts
                .FirstOrDefault(p => p && p.actualClientId == client && !p.disconnectedMidGame);
        }
        /// <summary>
        /// Reflects cargoOwners as last rebuilt by CargoIds, so it can lag by up to a frame after a
        /// cargo change.
        /// </summary>
        internal bool IsCargo(ulong id) { return cargoOwners.ContainsKey(id); }
        /// <summary>
        /// Clears and rebuilds cargoOwners from every drone's slots. Belt bag contents inherit
        /// their bag's slot, only spawned children are followed, and an id already claimed keeps
        /// its first owner. The returned array lists every carried id.
        /// </summary>
        ulong[] CargoIds() {
            cargoOwners.Clear();
            foreach (DroneState state in Fleet.Values)
                for (int i = 0; i < state.Cargo.Length; i++) {
                    var stack = new Stack<ulong>(); stack.Push(state.Cargo[i]);
                    while (stack.Count > 0) {
                        ulong id = stack.Pop();
                        if (cargoOwners.ContainsKey(id)) continue;
                        cargoOwners[id] = (state, i);
                        if (Item(id) is BeltBagItem belt && belt.objectsInBag != null)
                            foreach (GrabbableObject child in belt.objectsInBag)
                                if (child && child.NetworkObject
                                    && child.NetworkObject.IsSpawned)
                                    stack.Push(child.NetworkObjectId);
                    }
                }
            return cargoOwners.Keys.ToArray();
        }
        /// <summary>
        /// Host only, every 0.2 s. Any spawned object with a DroneMarker that is not yet in Fleet
        /// is adopted as a docked drone. It is placed at the dock if one is available, otherwise
        /// where it stands.
        /// </summary>
        void Scan() {
            if (!network || !StartOfRound.Instance) return;
            foreach (NetworkObject o in network.SpawnManager.SpawnedObjects.Values.ToArray())
                if (o && o.IsSpawned && o.GetComponent<DroneMarker>()
                    && !Fleet.ContainsKey(o.NetworkObjectId)) {
                    GrabbableObject grab = o.GetComponent<GrabbableObject>();
                    DroneMarker binding = o.GetComponent<DroneMarker>();
                    DroneItem.InitializeBattery(grab);
                    // Charge comes from the marker's stored charge when non-negative, else the
                    // inserted battery, else 1, and is clamped to 0–1. Resetting StoredCharge to
                    // -1 makes the stored value apply only once.
                    float dock = binding.StoredCharge >= 0f
                        ? binding.StoredCharge : grab.insertedBattery?.charge ?? 1f;
                    Fleet[o.NetworkObjectId] = new DroneState {
                        Id = o.NetworkObjectId,
                        Position = Docking.Available
                            ? Docking.DockPosition : o.transform.position, Docked = true,
                        Yaw = o.transform.eulerAngles.y, Charge = Mathf.Clamp01( dock),
                        PoseTime = PoseClock };
                    running[o.NetworkObjectId] = new Runtime();
                    binding.StoredCharge = -1f;
                    grab.insertedBattery = new Battery(dock <= 0f, dock);
                }
            // Drones whose marker is gone are dropped together with their Runtime and zap gun, so
            // Fleet and running keep the same keys.
            foreach (ulong id in Fleet.Keys.Where(id => !Marker(id)).ToArray()) {
                if (zapGuns.TryGetValue(id, out DroneZapGun gun)) { gun.Dispose(); zapGuns.Remove(id); }
                Fleet.Remove(id); running.Remove(id);
            }
        }
        bool InShip(Vector3 point) {
            return StartOfRound.Instance && StartOfRound.Instance.shipInnerRoomBounds
                && StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(point);
        }
        /// <summary>
        /// Host simulation. TickLockpicks runs first so each drone's lock state is current before
        /// movement. Each drone runs in its own try block; a failure is logged, the pilot released
        /// and told, and the other drones still step.
        /// </summary>
        void Step(float dt) {
            StartOfRound round = StartOfRound.Instance;
            if (!round) return;
            TickLockpicks();
            foreach (DroneState s in Fleet.Values.ToArray()) {
                try {
                GrabbableObject item = Item(s.Id);
                if (!item) continue;
                s.PoseTime = PoseClock;
                Runtime runtime = running[s.Id];
                // Every simulated drone is made ungrabbable for players and enemies each step,
                // whatever branch follows.
                item.grabbable = item.grabbableToEnemies = false;
                // When the ship leaves or is in orbit, any undocked drone loses its lockpick job
                // and pilot and is docked, then charges in the docked branch below.
                if (round.shipIsLeaving || round.inShipPhase) {
                    if (!s.Docked) {
                        CancelLockpick(s);
                        Release(s, runtime);
                        Docking.Dock(s);
                    }
                }
                if (s.Docked) {
                    Docking.StepCharge(s, dt);
                    item.insertedBattery = new Battery(s.Charge <= 0f, s.Charge);
                    continue;
                }
                if (s.Returning) {
                    Docking.StepReturn(s, dt);
                    item.insertedBattery = new Battery(s.Charge <= 0f, s.Charge);
                    continue;
                }
                // A drone that is neither docked, returning nor deployed is put back on the dock.
                if (!s.Deployed) { Docking.Dock(s); continue; }
                PlayerControllerB owner = Player(runtime.Lease.Owner);
                // The lease ends when the pilot is gone or dead, has left the ship room, or has
                // not renewed before Lease.Expires.
                if (runtime.Lease.Owner != ulong.MaxValue && (!owner || owner.isPlayerDead
                    || !owner.isInHangarShipRoom || Time.unscaledTime >= runtime.Lease.Expires))
                    Release(s, runtime);
                Command c = runtime.Input;
                // Input counts only while a pilot holds the lease and the last command is under
                // 0.35 s old. For example, 0.4 s without packets stops movement, keeps the
                // previous mode and ignores fire.
                bool fresh = runtime.Lease.Owner != ulong.MaxValue
                    && Time.unscaledTime - runtime.LastInput < 0.35f;
                Vector3 raw = fresh
                    ? Vector3.ClampMagnitude(new Vector3(c.X, c.Y, c.Z), 1) : Vector3.zero;
                s.Mode = ModuleRules.Select(Appearance.Modules, fresh ? c.Mode : s.Mode);
                if (fresh) {
                    s.Yaw = c.Yaw; s.Pitch = c.Pitch; s.Lamp = c.Lamp;
                }
                // Cargo that despawned or was picked up by a player or enemy leaves the drone's
                // slots without an event; weight is only recomputed when the count changed.
                int cargoBefore = s.Cargo.Length;
                s.Cargo = s.Cargo.Where(id => Item(id) && !Item(id).isHeld
                    && !Item(id).isHeldByEnemy).ToArray();
                if (s.Cargo.Length != cargoBefore) RefreshCargoWeight(s);
                // Fire only counts for a mode whose module is installed. Lockpicking starts on the
                // press edge tracked by UseDown, so holding fire cannot restart it each step.
                bool fire = fresh && c.Fire && ModuleRules.Has(Appearance.Modules, c.Mode);
                if (fire && !runtime.UseDown && s.Mode == 2 && s.Charge > 0)
                    TryAction(s, runtime.Lease.Owner, () =>
                        StartLockpick(s, runtime.Lease.Owner, item.transform));
                runtime.UseDown = fire;
                // While a lockpick job is active, boost is refused and Rules.Speed receives the
                // lockpick flag.
                bool using_ = s.LockDoor != ulong.MaxValue;
                bool boost = fresh && c.Boost && !using_;
                // Drain receives whether the zap is firing (mode 0) and whether boost is on.
                s.Charge = Rules.Drain(s.Charge, dt,
                    fire && s.Mode == 0, boost);
                item.insertedBattery = new Battery(s.Charge <= 0f, s.Charge);
                // The previous target is kept for Zap, and all action flags are cleared so they
                // stay set only if this step re-establishes them.
                ulong previous = s.Enemy;
                s.Zapping = false; s.Spraying = false; s.Enemy = ulong.MaxValue;
                s.Reviving = ulong.MaxValue; s.ReviveProgress = 0f;
                // An empty battery sends the drone home, which also cancels lockpicking and
                // releases the pilot.
                if (s.Charge <= 0f) {
                    BeginReturn(s, runtime, "Battery empty. Drone returning to its charging station.");
                    continue;
                }
                // Input is rotated by yaw only, so pitch never moves the drone vertically;
                // World.Move resolves the final position.
                s.Position = World.Move(s.Position, Quaternion.Euler(0,s.Yaw,0) * raw
                    * Rules.Speed(s.CargoWeight, boost, using_) * dt, item.transform);
                // Spray events are rate-limited by the painter's Interval. They start at the
                // camera point (height plus forward offset) and use the unit camera direction,
                // which ApplyEvent requires.
                if (Rules.CanSpray(s.Deployed, s.Charge, s.Pilot, fresh,
                        fire, s.Mode)) {
                    s.Spraying = true;
                    if (Time.unscaledTime >= runtime.NextSpray) {
                        DroneSprayPaint paint = SprayFor(s.Id);
                        runtime.NextSpray = Time.unscaledTime + paint.Interval;
                        Quaternion cameraRotation = Quaternion.Euler(s.Pitch, s.Yaw, 0f);
                        Emit(new GameEvent {
                            Kind = 10, Item = s.Id,
                            Client = s.Pilot, Epoch = s.Epoch,
                            Position = s.Position
                                + Vector3.up * DroneModel.CameraHeight
                                + cameraRotation * Vector3.forward
                                    * DroneModel.CameraForward,
                            Direction = cameraRotation * Vector3.forward,
                            Inside = s.Inside
                        });
                    }
                }
                if (fire && s.Mode == 0) Zap(s, item.transform, previous);
                // Reviving needs mode 1, fire held, the drone nearly still (input squared length
                // under 0.001) and at least 0.25 charge. Anything else resets progress, so moving
                // restarts the revive.
                if (fire && s.Mode == 1 && raw.sqrMagnitude < 0.001f
                    && s.Charge >= 0.25f) {
                    PlayerControllerB target = World.Body(s, item.transform);
                    ulong id = target ? target.actualClientId : ulong.MaxValue;
                    // On completion a safe point near the body's first part is searched. Success
                    // emits Kind 2 on every peer and costs 0.25 charge, for example 0.6 to 0.35.
                    if (runtime.Revive.Advance(id, target != null, dt) && target) {
                        if (World.RevivePoint(target.deadBody.bodyParts[0].position,
                            target.deadBody.transform, out Vector3 revival)) {
                            Emit(new GameEvent { Kind = 2, Client = id,
                                Item = s.Id, Position = revival, Inside = s.Inside });
                            s.Charge = Mathf.Max(0f, s.Charge - 0.25f);
                            Tell(runtime.Lease.Owner, "Employee revived.");
                        } else Tell(runtime.Lease.Owner, "No safe place to revive this employee.");
                    }
                    s.Reviving = runtime.Revive.Target; s.ReviveProgress = runtime.Revive.Progress;
                } else runtime.Revive.Reset();
                // The battery is synced again because revive can change charge after the earlier
                // sync.
                item.insertedBattery = new Battery(s.Charge <= 0f, s.Charge);
                } catch (Exception ex) {
                    ulong pilot = s.Pilot;
                    Logger.LogError(string.Format("Drone {0} operation failed: {1}", s.Id, ex));
                    if (running.TryGetValue(s.Id, out Runtime releaseRuntime)) Release(s, releaseRuntime);
                    if (pilot != ulong.MaxValue) Tell(pilot, "Drone operation interrupted. Check the host log.");
                }
            }
        }
        /// <summary>
        /// Asks World for a target, preferring continuity with last step's enemy. With no target
        /// the flags cleared in Step remain off. The shock type's full name lets clients resolve
        /// the same component through DroneZapGun.Resolve.
        /// </summary>
        void Zap(DroneState state, Transform drone, ulong previous) {
            IShockableWithGun shock = World.ZapTarget(state, drone, previous,
                out Vector3 end);
            if (shock == null) return;
            NetworkObject enemy = shock.GetNetworkObject();
            state.Zapping = true; state.Enemy = enemy.NetworkObjectId; state.BeamEnd = end;
            state.ShockType = shock.GetType().FullName ?? "";
        }
        /// <summary>
        /// Runs on every peer from UpdateSpatial. The gun stops when the pose is more than 0.5 s
        /// older than PoseClock, when the local pilot has let go of the zap key (without waiting
        /// for the host), or when the state is not an active mode 0 zap with a pilot.
        /// </summary>
        void UpdateZapGun(GrabbableObject item, DroneMarker marker, DroneState state) {
            bool ownerWaiting = PoseClock - state.PoseTime > 0.5
                || (state.Pilot == LocalId && !View.ZapHeld);
            if (!state.Zapping || state.Mode != 0 || state.Pilot == ulong.MaxValue
                || ownerWaiting) {
                marker.ZapGun?.Stop();
                return;
            }
            // After a failure the gun is recreated no sooner than one second later.
            if (Time.unscaledTime < marker.NextZapRetry) return;
            try {
                // Created lazily and registered in zapGuns so Update, Scan and Detach can dispose
                // it.
                marker.ZapGun ??= new DroneZapGun();
                zapGuns[state.Id] = marker.ZapGun;
                IShockableWithGun shock = null;
                if (state.Zapping && network
                    && network.SpawnManager.SpawnedObjects.TryGetValue(
                        state.Enemy, out NetworkObject enemy))
                    shock = DroneZapGun.Resolve(
                        enemy.gameObject, state.ShockType);
                marker.ZapGun.Tick(state, item.transform, shock,
                    Player(state.Pilot), View.RenderCamera);
            } catch (Exception ex) {
                marker.ZapGun?.Dispose();
                marker.ZapGun = null;
                marker.NextZapRetry = Time.unscaledTime + 1f;
                Logger.LogError(string.Format(
                    "Drone {0} zap gun failed: {1}", state.Id, ex));
                if (state.Pilot == LocalId)
                    Tip("Zap gun interrupted. Retrying automatically.");
            }
        }
        /// <summary>
        /// Stamps a rising Seq. The host executes its own commands directly, while clients send to
        /// client id 0, the Netcode server id.
        /// </summary>
        internal void Submit(Command command) {
            if (!network) return;
            command.Seq = ++sequence;
            if (Server) Execute(network.LocalClientId, command);
            else Send(Requests, 0ul, command);
        }
        /// <summary>
        /// Host only. The sender must be connected, the command must pass Rules.ValidInput, and its
        /// Seq must be newer than the last one accepted from that sender.
        /// </summary>
        void Execute(ulong sender, Command c) {
            if (!Server || !network.ConnectedClients.ContainsKey(sender) || !Rules.ValidInput(c)
                || (sequences.TryGetValue(sender, out uint seen) && seen >= c.Seq)) return;
            // The Seq is recorded before the player and drone checks, so a command rejected below
            // still consumes its number.
            sequences[sender] = c.Seq; PlayerControllerB player = Player(sender);
            if (!player || player.isPlayerDead) return;
            if (!Fleet.TryGetValue(c.Drone, out DroneState s) || !running.TryGetValue(c.Drone, out Runtime runtime)) {
                Tell(sender, "Drone unavailable.");
                return;
            }
            if (!Item(c.Drone)) return;
            switch ((Op)c.Op) {
            case Op.Paint:
            case Op.Configure:
                // Configure passes the module mask and Paint passes null. The mode is reselected
                // and a snapshot sent even when saving failed.
                if (!Appearance.Apply(this, sender, player, c.Item,
                    c.Op == (byte)Op.Configure ? c.Modules : (uint?)null))
                    Tell(sender, "Unable to save. Dock the drone and stand near the station.");
                s.Mode = ModuleRules.Select(Appearance.Modules, s.Mode);
                BroadcastFleet();
                break;
            // A viewer is marked open only while fire is held and the player can reach storage;
            // CargoOpen is recomputed at once.
            case Op.CargoView:
                cargoViewers.Set(s.Id, sender, c.Fire && CanAccessStorage(s, player),
                    Time.unscaledTime);
                s.CargoOpen = cargoViewers.IsOpen(s.Id, Time.unscaledTime);
                break;
            case Op.StoreCargo: case Op.RemoveCargo:
                TryAction(s, sender, () => StorageRequest(s, player, sender, c)); break;
            case Op.Deploy: case Op.Pack: Tell(sender, "Launch the drone from the ship terminal."); break;
            case Op.Return:
                // Parsed as not-in-ship OR (piloted by someone else): an unpiloted drone can be
                // recalled by anyone in the ship room.
                if (!player.isInHangarShipRoom || s.Pilot != ulong.MaxValue && s.Pilot != sender) {
                    Tell(sender, "Only the ship operator can recall this drone."); break;
                }
                if (s.Docked || s.Returning) { Tell(sender, "Drone is already docked or returning."); break; }
                BeginReturn(s, runtime, "Drone returning to its charging station.");
                break;
            case Op.Connect:
                // Checks run in order: no pending deposit, sender in the ship while landed and not
                // leaving, dock available, not returning, enough charge to launch when docked,
                // charge above 0, not already piloting another drone, then lease acquisition.
                if (pendingDeposits.Values.Any(p => p.Drone == s.Id)) {
                    Tell(sender, "Wait for cargo to finish loading."); break;
                }
                if (!player.isInHangarShipRoom || !StartOfRound.Instance.shipHasLanded
                    || StartOfRound.Instance.shipIsLeaving) { Tell(sender, "Pilot from the ship while landed."); break; }
                if (!Docking.Available) { Tell(sender, "Drone station is unavailable."); break; }
                if (s.Returning) { Tell(sender, "Drone is returning to its charging station."); break; }
                if (s.Docked && !DockingRules.CanLaunch(true, false, s.Charge)) {
                    Tell(sender, string.Format("Drone charging: {0}% ({1}s remaining).",
                        Rules.BatteryPercent(s.Charge), DockingRules.ChargeSecondsLeft(s.Charge)));
                    break;
                }
                if (s.Charge <= 0) { Tell(sender, "Drone is charging."); break; }
                if (Fleet.Values.Any(other => other.Id != s.Id && other.Pilot == sender)) {
                    Tell(sender, "Already piloting another drone."); break;
                }
                if (!runtime.Lease.Acquire(sender, Time.unscaledTime)) {
                    Tell(sender, "Drone is already in use.");
                    break;
                }
                // Launching from the dock moves the drone to the launch point and bumps Epoch, so
                // clients and spray events can tell this pose apart from the docked one.
                if (s.Docked) {
                    s.Docked = false; s.Returning = false; s.Deployed = true;
                    s.Position = Docking.LaunchPosition; s.Yaw = Docking.DockYaw; s.Pitch = 0;
                    s.Inside = false; s.Epoch++;
                }
                s.Pilot = sender; s.Token = runtime.Lease.Token;
                runtime.LastInput = Time.unscaledTime;
                // The input is seeded with the current pose, mode and lamp, and LastInput makes it
                // fresh, so the next steps hold position until real control frames arrive.
                runtime.Input = new Command { Yaw = s.Yaw, Pitch = s.Pitch, Mode = s.Mode, Lamp = s.Lamp };
                BroadcastFleet();
                break;
            case Op.Release:
                // Only the lease owner with the matching token can release.
                if (runtime.Lease.Owner == sender && runtime.Lease.Token == c.Token)
                    Release(s, runtime);
                break;
            default:
                // Every other op is a control frame. It must renew the lease with the right token
                // and only applies while deployed, not returning, and with the pilot in the ship
                // room.
                if (!runtime.Lease.Renew(sender, c.Token, Time.unscaledTime) || !s.Deployed
                    || s.Returning || !player.isInHangarShipRoom) return;
                runtime.Input = c; runtime.LastInput = Time.unscaledTime;
                s.Yaw = c.Yaw; s.Pitch = c.Pitch;
                s.Mode = ModuleRules.Select(Appearance.Modules, c.Mode);
                // Input holds this same Command object, so clearing Fire here also clears it for
                // Step.
                if (!ModuleRules.Has(Appearance.Modules, c.Mode)) c.Fire = false;
                s.Lamp = c.Lamp;
                // A zap ends as soon as a frame stops firing or leaves mode 0, and a snapshot goes
                // out immediately.
                if (!c.Fire || c.Mode != 0) {
                    if (s.Zapping) { EndShock(s); BroadcastFleet(); }
                }
                // Interaction is rate-limited to once per 0.4 s per drone.
                if (c.Op == (byte)Op.Interact && Time.unscaledTime >= runtime.NextInteract) {
                    runtime.NextInteract = Time.unscaledTime + 0.4f;
                    TryAction(s, sender, () => Interact(s, runtime, sender));
                }
                break;
            }
        }
        /// <summary>
        /// Runs one host action and turns any exception into a log entry plus a message to the
        /// sender, so the caller keeps going.
        /// </summary>
        void TryAction(DroneState s, ulong sender, Action action) {
            try { action(); }
            catch (Exception ex) {
                Logger.LogError(string.Format("Drone {0} interaction failed: {1}", s.Id, ex));
                Tell(sender, "Interaction failed. Drone control is still available.");
            }
        }
        /// <summary>
        /// While lockpicking, only the remaining time is reported. A door within 3.5 units is
        /// handled first: if locked the player is told, otherwise Kind 5 lets the sender's client
        /// press the door trigger. With no door, World.Entrance moves the drone through an entrance
        /// and bumps Epoch.
        /// </summary>
        void Interact(DroneState s, Runtime runtime, ulong sender) {
            if (s.LockDoor != ulong.MaxValue) {
                Tell(sender, string.Format("Lockpicking in progress. Movement unlocks in {0:0.#} seconds.", s.LockRemaining));
                return;
            }
            DroneMarker marker = Marker(s.Id);
            if (!marker) return;
            DoorLock locked = World.DoorTarget(s, marker.transform, 3.5f);
            if (locked) {
                if (locked.isLocked) Tell(sender, "Door is locked.");
                else Emit(new GameEvent { Kind = 5, Client = sender,
                    Item = locked.NetworkObjectId });
                return;
            }
            if (World.Entrance(s, marker.transform, out Vector3 p, out float yaw, out bool inside)) {
                runtime.Revive.Reset();
                s.Position = p; s.Yaw = yaw; s.Pitch = 0; s.Inside = inside; s.Epoch++;
                BroadcastFleet();
            }
            else Tell(sender, "No usable door in reach.");
        }
        /// <summary>
        /// The default point is 0.65 units ahead and 0.35 below the drone. Inside the ship it is
        /// clamped into the room bounds shrunk by 0.4 on each side, so the item cannot land in a
        /// wall. Kind 1 then removes the id from every drone's cargo on every peer.
        /// </summary>
        void Drop(DroneState s, ulong id, Vector3? dropAt = null) {
            Vector3 at = dropAt ?? s.Position + Quaternion.Euler(0,s.Yaw,0) * Vector3.forward * 0.65f + Vector3.down * 0.35f;
            if (InShip(s.Position)) {
                Bounds b = StartOfRound.Instance.shipInnerRoomBounds.bounds;
                at = new Vector3(Mathf.Clamp(at.x,b.min.x+0.4f,b.max.x-0.4f),
                    Mathf.Clamp(at.y,b.min.y+0.4f,b.max.y-0.4f), Mathf.Clamp(at.z,b.min.z+0.4f,b.max.z-0.4f));
            }
            Emit(new GameEvent { Kind = 1, Item = id, Position = at,
                Inside = s.Inside, InShip = InShip(at) });
            BroadcastFleet();
        }
        /// <summary>
        /// Iterates over a copy because each Drop's event rewrites s.Cargo.
        /// </summary>
        void UnloadAll(DroneState s) { foreach (ulong id in s.Cargo.ToArray()) Drop(s, id); }
        void Pack(DroneState s) {
            CancelLockpick(s);
            if (running.TryGetValue(s.Id, out Runtime r)) Release(s, r);
            Docking.Dock(s);
        }
        /// <summary>
        /// The pilot is captured before Release clears it, so the right client gets the message.
        /// </summary>
        void BeginReturn(DroneState state, Runtime runtime, string message) {
            ulong pilot = state.Pilot;
            CancelLockpick(state);
            Release(state, runtime);
            Docking.StartReturn(state);
            if (pilot != ulong.MaxValue) Tell(pilot, message);
            BroadcastFleet();
        }
        /// <summary>
        /// Host only. Every drone is packed, then spatial updates and cargo positioning run
        /// immediately on the host, so items sit at the dock before the snapshot goes out.
        /// </summary>
        internal void DockForDeparture() {
            if (!Server) return;
            foreach (DroneState state in Fleet.Values) Pack(state);
            foreach (DroneState state in Fleet.Values) {
                GrabbableObject item = Item(state.Id);
                if (item) UpdateSpatial(item);
            }
            CargoIds();
            foreach (var pair in cargoOwners.ToArray())
                if (Item(pair.Key)) PositionCargo(Item(pair.Key),
                    pair.Value.Drone, pair.Value.Slot);
            BroadcastFleet();
        }
        /// <summary>
        /// Drops all cargo of the given drone, if it is in Fleet.
        /// </summary>
        internal void ReleaseDuplicateCargo(ulong id) {
            if (Fleet.TryGetValue(id, out DroneState state)) UnloadAll(state);
        }
        void EndShock(DroneState s) {
            s.Zapping = false; s.Enemy = ulong.MaxValue; s.ShockType = "";
            if (zapGuns.TryGetValue(s.Id, out DroneZapGun gun)) gun.Stop();
        }
        /// <summary>
        /// Stops only the local gun effect and leaves the shared state alone.
        /// </summary>
        internal void EndLocalShock(ulong id) {
            if (zapGuns.TryGetValue(id, out DroneZapGun gun)) gun.Stop();
        }
        /// <summary>
        /// Clears pilot, lease, revive progress, fire and all action flags, but not Deployed, so
        /// the drone stays where it is unless a caller also docks or returns it.
        /// </summary>
        void Release(DroneState s, Runtime r) {
            EndShock(s); s.Spraying = false;
            r.Lease.Release(); r.Revive.Reset();
            r.Input.Fire = false; r.UseDown = false;
            s.Pilot = ulong.MaxValue; s.Reviving = ulong.MaxValue; s.ReviveProgress = 0;
        }
        /// <summary>
        /// Drops viewers that disconnected, died or can no longer reach the drone's storage, then
        /// recomputes every drone's CargoOpen.
        /// </summary>
        void UpdateCargoViewers() {
            cargoViewers.Prune(Time.unscaledTime, (drone, client) => {
                PlayerControllerB player = Player(client);
                return network && network.ConnectedClients.ContainsKey(client)
                    && player && !player.isPlayerDead
                    && Fleet.TryGetValue(drone, out DroneState state)
                    && CanAccessStorage(state, player);
            });
            foreach (DroneState state in Fleet.Values)
                state.CargoOpen = cargoViewers.IsOpen(state.Id, Time.unscaledTime);
        }
        /// <summary>
        /// Presentation for one drone item on any peer. Modules and paint are applied, and the
        /// cargo lid animates while open and not carried. The first branch handles a deployed or
        /// docked, uncarried drone; the other branch quiets everything when the drone is carried or
        /// not simulated.
        /// </summary>
        internal void UpdateSpatial(GrabbableObject item) {
            DroneMarker marker = item.GetComponent<DroneMarker>();
            if (marker) {
                marker.ApplyModules(Appearance.Modules);
                marker.ApplyPaint(Appearance.Body, Appearance.Chassis);
            }
            if (marker) marker.AnimateCargo(!item.isHeld
                && Fleet.TryGetValue(item.NetworkObjectId, out DroneState cargoDrone)
                && cargoDrone.CargoOpen);
            DroneMarker marker2;
            if (marker && Fleet.TryGetValue(item.NetworkObjectId, out DroneState s)
                    && (s.Deployed || s.Docked) && !item.isHeld) {
                    marker2 = item.GetComponent<DroneMarker>();
                    if (marker2.Motor) {
                        if (s.Deployed && !marker2.Motor.isPlaying) marker2.Motor.Play();
                        if (!s.Deployed && marker2.Motor.isPlaying) marker2.Motor.Stop();
                    }
                    VisualPose p = RenderPose(s);
                    // A docked drone snaps to the dock; otherwise the rendered pose is used, and
                    // fall state is forced so the game's gravity leaves it alone.
                    item.transform.position = s.Docked && Docking.Available
                        ? Docking.DockPosition : new Vector3(p.X, p.Y, p.Z);
                    item.parentObject = null; item.fallTime = 1; item.hasHitGround = item.reachedFloorTarget = true;
                    // Colliders become triggers while returning, so the drone passes through
                    // geometry on its way home.
                    foreach (Collider collider in item.propColliders) if (collider) collider.isTrigger = s.Returning;
                    float visualYaw = p.Yaw, visualPitch = p.Pitch;
                    // View may replace yaw and pitch with the local pilot's view.
                    View.LocalLook(s.Id, ref visualYaw, ref visualPitch);
                    item.transform.rotation = Quaternion.Euler(0, visualYaw, 0);
                    marker2.LastEpoch = s.Epoch; marker2.WasDeployed = true;
                    marker2.ChargeApplied = true;
                    item.grabbable = false; item.grabbableToEnemies = false; item.isBeingUsed = false;
                    item.isInFactory = s.Inside; item.isInElevator = item.isInShipRoom = InShip(s.Position);
                    // Rotors turn 1800 degrees per second. The frame check keeps repeated calls in
                    // one frame, such as from DockForDeparture, from spinning them twice.
                    if (s.Deployed && marker2.LastRotorFrame != Time.frameCount) {
                        foreach (Transform rotor in marker2.Rotors)
                            if (rotor) rotor.Rotate(0,
                                Time.unscaledDeltaTime * 1800f, 0, Space.Self);
                        marker2.LastRotorFrame = Time.frameCount;
                    }
                    marker2.Lamp.enabled = s.Deployed && s.Lamp && s.Charge > 0f;
                    marker2.Lamp.transform.rotation = Quaternion.Euler(visualPitch, visualYaw, 0);
                    bool batteryAlive = s.Charge > 0f;
                    marker2.UpdateReviveAudio(batteryAlive && s.Mode == 1
                        && s.Pilot != ulong.MaxValue, s.Reviving);
                    // Docked beacons stay lit; otherwise they are lit for the first quarter of
                    // each PoseClock second, for example lit at 12.1 and dark at 12.5. The two
                    // colour flags separate charging from full.
                    bool beaconBlink = s.Docked || PoseClock % 1 < 0.25;
                    marker2.SetBeaconLit(beaconBlink, s.Docked && s.Charge < 1f,
                        s.Docked && s.Charge >= 1f);
                    if (marker2.WarningTimer.Due(batteryAlive && s.Deployed
                            && !s.Returning,
                        s.Charge, PoseClock) && marker2.Warning)
                        marker2.Warning.Play();
                    if (!BatteryWarning.Low(batteryAlive, s.Charge) && marker2.Warning
                        && marker2.Warning.isPlaying)
                        marker2.Warning.Stop();
                    marker2.Beam.enabled = false;
                    UpdateZapGun(item, marker2, s);
                    // Clients take the battery from the snapshot since only the host runs Step.
                    if (!Server) item.insertedBattery = new Battery(s.Charge <= 0f, s.Charge);
            } else {
                marker2 = item.GetComponent<DroneMarker>();
                if (marker2) {
                    if (marker2.Motor && marker2.Motor.isPlaying) marker2.Motor.Stop();
                    if (marker2.Warning && marker2.Warning.isPlaying) marker2.Warning.Stop();
                    marker2.WarningTimer.Reset();
                    marker2.UpdateReviveAudio(false, ulong.MaxValue);
                    marker2.SetBeaconLit(false, false, false);
                    marker2.Lamp.enabled = marker2.Beam.enabled = false;
                    marker2.ZapGun?.Dispose(); marker2.ZapGun = null;
                    marker2.NextZapRetry = 0;
                    zapGuns.Remove(item.NetworkObjectId);
                    item.grabbableToEnemies = item.grabbable = false;
                    // Clients sync the charge once, or again after deployment. A drone that was
                    // deployed is placed at its last snapshot position once, and WasDeployed then
                    // stops this from repeating.
                    if (Fleet.TryGetValue(item.NetworkObjectId, out DroneState charged)) {
                        if (!Server && (!marker2.ChargeApplied || marker2.WasDeployed))
                            item.insertedBattery = new Battery(charged.Charge <= 0f, charged.Charge);
                        marker2.ChargeApplied = true;
                        if (marker2.WasDeployed && !Server && !item.isHeld) {
                            item.transform.position = charged.Position;
                            item.parentObject = null;
                            item.isInFactory = charged.Inside;
                            item.isInShipRoom = item.isInElevator = InShip(charged.Position);
                            item.fallTime = 1f; item.hasHitGround = item.reachedFloorTarget = true;
                        }
                        marker2.WasDeployed = false;
                    }
                }
            }
            if (marker) {
                // The meter prefers Fleet charge, then the inserted battery, then full.
                float battery = Fleet.TryGetValue(item.NetworkObjectId, out DroneState presentedDrone)
                    ? presentedDrone.Charge : item.insertedBattery?.charge ?? 1f;
                marker.UpdateBatteryMeter(battery);
            }
            // A drone that is itself cargo is pinned under its carrier after its own update.
            if (cargoOwners.TryGetValue(item.NetworkObjectId, out (DroneState, int) pos)) PositionCargo(item, pos.Item1, pos.Item2);
        }
        /// <summary>
        /// Slot 0 hangs 0.07 to the left and every other slot 0.07 to the right, both 0.12 below
        /// the drone. The floor target is stored in parent-local space so the game's fall logic
        /// keeps the item there.
        /// </summary>
        void PositionCargo(GrabbableObject item, DroneState drone, int slot) {
            Vector3 point = drone.Position + Quaternion.Euler(0, drone.Yaw, 0)
                * new Vector3(slot == 0 ? -0.07f : 0.07f, -0.12f, 0);
            item.transform.position = point;
            Vector3 parentPoint = item.transform.parent
                ? item.transform.parent.InverseTransformPoint(point) : point;
            item.targetFloorPosition = item.startFallingPosition = parentPoint;
            if (!item.isHeld) { item.fallTime = 1; item.reachedFloorTarget = item.hasHitGround = true; }
            item.isInFactory = drone.Inside;
            item.isInShipRoom = item.isInElevator = InShip(drone.Position);
        }
        /// <summary>
        /// Host only, and only while in orbit: every drone is docked, then all cargo is dropped at
        /// its dock-side drop point.
        /// </summary>
        internal void PrepareSave() {
            if (!Server || !StartOfRound.Instance || !StartOfRound.Instance.inShipPhase) return;
            DockForDeparture();
            foreach (DroneState state in Fleet.Values) UnloadAll(state);
        }
        /// <summary>
        /// Host only. The price is re-read and applied on every broadcast. Frame increases by one
        /// per snapshot, and it is sent to every connected client except the host itself.
        /// </summary>
        void BroadcastFleet() {
            if (!network || !Server) return;
            StorePrice = priceConfig.Value;
            DroneItem.ApplyPrice(StorePrice);
            var fleet = new Fleet { Frame = ++frame,
                Drones = Fleet.Values.ToArray(), Price = StorePrice };
            Docking.AddToSnapshot(fleet);
            fleet.Modules = Appearance.Modules;
            fleet.BodyPaint = Appearance.Body;
            fleet.ChassisPaint = Appearance.Chassis;
            foreach (ulong client in network.ConnectedClientsIds)
                if (client != network.LocalClientId) Send(States, client, fleet);
        }
        /// <summary>
        /// Accepted only from the server and only with a matching protocol and a frame newer than
        /// the last, so older snapshots arriving late are ignored. Limits are at most 128 drones,
        /// each with finite charge, non-null cargo of at most 4 ids, and a mode from -1 to 3.
        /// </summary>
        void ReceiveFleet(ulong sender, FastBufferReader reader) {
            if (!network || Server || sender != NetworkManager.ServerClientId) return;
            Fleet snapshot = Read<Fleet>(reader);
            if (snapshot == null || snapshot.Protocol != PacketCodec.ProtocolVersion
                || snapshot.Frame <= lastFrame || snapshot.Drones == null
                || snapshot.Drones.Length > 128
                || snapshot.Drones.Any(s => s == null || !Rules.Finite(s.Charge)
                    || s.Cargo == null || s.Cargo.Length > 4
                    || s.Mode < -1 || s.Mode > 3)) return;
            if (!receivedFleet)
                Logger.LogInfo(string.Format("Drone state synchronization established with host: {0} drones.",
                    snapshot.Drones.Length));
            receivedFleet = true;
            Docking.Receive(snapshot.StationId, snapshot.StationOffset,
                snapshot.StationRotation);
            Appearance.Receive(snapshot.BodyPaint, snapshot.ChassisPaint, snapshot.Modules);
            lastFrame = snapshot.Frame;
            // The whole fleet is replaced and cargo viewers cleared, because on clients these only
            // mirror host state.
            cargoViewers.Clear();
            Fleet.Clear();
            foreach (DroneState s in snapshot.Drones) Fleet[s.Id] = s;
            StorePrice = Mathf.Clamp(snapshot.Price, 100, 1000);
            DroneItem.ApplyPrice(StorePrice);
        }
        /// <summary>
        /// Commands are capped at 2048 bytes, far below the default read limit.
        /// </summary>
        void ReceiveCommand(ulong sender, FastBufferReader reader) {
            if (!Server) return;
            Command c = Read<Command>(reader, 2048);
            if (c != null) Execute(sender, c);
        }
        DroneSprayPaint SprayFor(ulong id) {
            if (!sprayPaint.TryGetValue(id, out DroneSprayPaint paint))
                sprayPaint.Add(id, paint = new DroneSprayPaint());
            return paint;
        }
        /// <summary>
        /// Painters whose drone left Fleet or despawned are disposed. The rest paint only while
        /// spraying is allowed, the pose is under 0.5 s old and the drone is not carried.
        /// </summary>
        void TickSprayPaint() {
            foreach (var pair in sprayPaint.ToArray()) {
                if (!Fleet.TryGetValue(pair.Key, out DroneState state) || !Item(pair.Key)) {
                    pair.Value.Dispose();
                    sprayPaint.Remove(pair.Key);
                    continue;
                }
                bool carried = Item(pair.Key).isHeld;
                bool owned = Rules.CanSpray(state.Deployed, state.Charge,
                        state.Pilot, PoseClock - state.PoseTime < 0.5,
                        state.Spraying, state.Mode) && !carried;
                pair.Value.Tick(owned, RenderPose(state));
            }
        }
        internal void NotifyCharged(ulong stationId) {
            Emit(new GameEvent { Kind = 12, Item = stationId });
        }
        internal void NotifyDocked(ulong stationId) {
            Emit(new GameEvent { Kind = 11, Item = stationId });
        }
        /// <summary>
        /// Host only. Each event gets the next id and is applied on the host first, then sent to
        /// every other client.
        /// </summary>
        void Emit(GameEvent e) {
            if (!Server || !network) return;
            e.Id = ++eventId; ApplyEvent(e);
            foreach (ulong client in network.ConnectedClientsIds)
                if (client != network.LocalClientId) Send(Events, client, e);
        }
        /// <summary>
        /// Events with id 0, such as Tell messages, bypass duplicate checks. Numbered ones are
        /// remembered for the last 512, so the 513th id evicts the oldest.
        /// </summary>
        void ApplyEvent(GameEvent e) {
            if (e.Id != 0 && !seenEvents.Add(e.Id)) return;
            if (e.Id != 0) {
                eventOrder.Enqueue(e.Id);
                if (eventOrder.Count > 512) seenEvents.Remove(eventOrder.Dequeue());
            }
            if (e.Kind == 12) {
                DroneStationMarker station = DroneStation.Find(e.Item);
                if (station) station.GetComponent<AudioSource>().PlayOneShot(
                    DroneAudio.FinishedChime(), 0.85f);
            } else if (e.Kind == 11) {
                DroneStationMarker station = DroneStation.Find(e.Item);
                if (station) station.GetComponent<AudioSource>().PlayOneShot(
                    DroneAudio.DockChime(), 0.85f);
            } else if (e.Kind == 10) {
                // Spray directions must be unit length, squared magnitude between 0.99 and 1.01.
                if (e.Direction.sqrMagnitude < 0.99f
                        || e.Direction.sqrMagnitude > 1.01f)
                    return;
                // Spray from an older Epoch, such as before a launch or entrance move, is dropped.
                if (Fleet.TryGetValue(e.Item, out DroneState current)
                        && current.Epoch > e.Epoch)
                    return;
                try {
                    SprayFor(e.Item).Paint(e.Position, e.Direction,
                        Player(e.Client), e.Inside);
                } catch (Exception ex) {
                    Report("Drone spray paint placement failed", ex);
                }
            } else if (e.Kind == 0) {
                if (e.Client == LocalId) Tip(e.Text);
            } else if (e.Kind == 8) {
                // Kind 8 lifts any earlier end mark and starts the visual at the full 10 s.
                endedLockpickDoors.Remove(e.Item);
                BeginLockpickVisual(e.Item, 10f);
            } else if (e.Kind == 9) {
                endedLockpickDoors.Add(e.Item);
                EndLockpickVisual(e.Item);
            } else if (e.Kind == 6) {
                AcceptDeposit(e);
            } else if (e.Kind == 7) {
                // The requester takes the item that Kind 1 just released.
                if (e.Client == LocalId) StartCoroutine(Storage.TakeReleasedItem(e.Item));
            } else if (e.Kind == 2) {
                // Every peer restores the revived player; the drone's marker plays its success
                // effect if present.
                Medical.Restore(e.Client, e.Position, e.Inside);
                DroneMarker m = Marker(e.Item);
                if (m) m.ReviveSucceeded(e.Client);
            } else if (e.Kind == 5) {
                // Only the addressed client opens the door, by invoking its trigger as the local
                // player and only while the door is unlocked.
                if (e.Client != LocalId || !network || !Local) return;
                NetworkObject o;
                if (!network.SpawnManager.SpawnedObjects.TryGetValue(e.Item, out o)) return;
                DoorLock d = o.GetComponentInChildren<DoorLock>();
                if (d && !d.isLocked) {
                    InteractTrigger t = d.doorTrigger ? d.doorTrigger : d.doorTriggerB;
                    if (t && t.interactable && t.onInteract != null) t.onInteract.Invoke(Local);
                }
            } else if (e.Kind == 1) {
                // The item leaves every drone's cargo. The host recomputes weights, every peer
                // rebuilds cargo owners, and the item is released at the given point unless
                // someone holds it.
                foreach (DroneState state in Fleet.Values) {
                    state.Cargo = state.Cargo.Where(id => id != e.Item).ToArray();
                    if (Server) RefreshCargoWeight(state);
                }
                cargoVisuals.Refresh(CargoIds(), Item);
                GrabbableObject item = Item(e.Item);
                if (item && !item.isHeld) World.ReleaseCargo(item, e.Position, e.Inside, e.InShip);
            }
        }
        /// <summary>
        /// Events are accepted only from the server; the host applies its own in Emit.
        /// </summary>
        void ReceiveEvent(ulong sender, FastBufferReader reader) {
            if (!network || Server || sender != NetworkManager.ServerClientId) return;
            GameEvent e = Read<GameEvent>(reader);
            if (e != null) ApplyEvent(e);
        }
        /// <summary>
        /// The local player gets a tip directly. Others get an id-0 Kind 0 event, which is not
        /// deduplicated and skips the host's ApplyEvent.
        /// </summary>
        void Tell(ulong client, string text) {
            if (client == LocalId) Tip(text);
            else if (network) Send(Events, client, new GameEvent { Kind = 0, Client = client, Text = text });
        }
        internal static void Tip(string text) { if (Instance) Instance.View.Feedback(text); }
        /// <summary>
        /// At most one warning per 5 s; later ones inside that window are lost.
        /// </summary>
        void NetworkWarning(string message, Exception error = null) {
            if (Time.unscaledTime < nextNetworkWarning) return;
            nextNetworkWarning = Time.unscaledTime + 5f;
            Logger.LogWarning(string.Format(
                "Drone network: {0}. Ensure host and all clients use the same build. {1}",
                message, error != null ? error.Message : null));
        }
        /// <summary>
        /// Each packet is a 4-byte int length followed by the PacketCodec payload, sent reliable,
        /// fragmented and in order so large snapshots fit. Failures become throttled warnings.
        /// </summary>
        void Send<T>(string name, ulong client, T value) {
            if (!network) return;
            try {
            byte[] bytes = PacketCodec.Encode(value);
            using (var writer = new FastBufferWriter(bytes.Length + 4,
                    Allocator.Temp)) {
                int payloadLength = bytes.Length;
                writer.WriteValueSafe(ref payloadLength);
                writer.WriteBytesSafe(bytes);
                network.CustomMessagingManager.SendNamedMessage(name, client, writer,
                    NetworkDelivery.ReliableFragmentedSequenced);
            }
            } catch (Exception ex) {
                NetworkWarning(string.Format("could not send {0} to client {1}",
                    typeof(T).Name, client), ex);
            }
        }
        /// <summary>
        /// The length must be at least 5, at most maximum (65536 by default) and no more than the
        /// bytes left, or the packet is rejected. Any failure logs a throttled warning and returns
        /// null, which callers ignore.
        /// </summary>
        T Read<T>(FastBufferReader reader, int maximum = 65536) where T : class {
            try {
                if (!reader.TryBeginRead(sizeof(int)))
                    throw new InvalidDataException("Missing packet length");
                reader.ReadValueSafe(out int length);
                if (length < 5 || length > maximum || length > reader.Length - reader.Position
                    || !reader.TryBeginRead(length))
                    throw new InvalidDataException(string.Format(
                        "Invalid {0} packet length {1}, available {2}",
                        typeof(T).Name, length, reader.Length - reader.Position));
                byte[] bytes = new byte[length];
                reader.ReadBytesSafe(ref bytes, length);
                return PacketCodec.Decode<T>(bytes);
            } catch (Exception ex) {
                NetworkWarning("rejected " + typeof(T).Name + " packet", ex);
                return null;
            }
        }
        /// <summary>
        /// Forgets the client's command sequence and viewer slots and releases any drone it was
        /// piloting.
        /// </summary>
        void Disconnected(ulong client) {
            sequences.Remove(client);
            cargoViewers.Disconnect(client);
            if (Server) UpdateCargoViewers();
            foreach (DroneState s in Fleet.Values)
                if (s.Pilot == client && running.TryGetValue(s.Id, out Runtime r)) Release(s, r);
        }
        /// <summary>
        /// Tears down the session: effects, UI, pending work and every drone's audio are stopped,
        /// and handlers are removed from the old messaging manager.
        /// </summary>
        void Detach() {
            voiceRelay.Dispose();
            Docking.Reset(); Appearance.Reset();
            foreach (DroneSprayPaint disposable in sprayPaint.Values) disposable.Dispose();
            sprayPaint.Clear();
            StorePrice = priceConfig.Value; DroneItem.ApplyPrice(StorePrice, true);
            ClearLockpicks();
            StopAllCoroutines(); Storage?.Close(); DockUI?.Close();
            pendingDeposits.Clear(); storageRequestTimes.Clear();
            foreach (ulong id in Fleet.Keys) {
                DroneMarker marker = Marker(id);
                if (marker) {
                    if (marker.Motor) marker.Motor.Stop();
                    if (marker.Warning) marker.Warning.Stop();
                    marker.WarningTimer.Reset();
                    marker.UpdateReviveAudio(false, ulong.MaxValue);
                    if (marker.Defib) marker.Defib.Stop();
                    marker.SetBeaconLit(false, false, false);
                    marker.ZapGun?.Dispose(); marker.ZapGun = null;
                }
            }
            foreach (DroneZapGun gun in zapGuns.Values.ToArray()) gun.Dispose();
            zapGuns.Clear();
            World.ClearReleased(); View?.Stop(false); cargoVisuals.Clear();
            if (messaging != null) {
                messaging.UnregisterNamedMessageHandler(Requests);
                messaging.UnregisterNamedMessageHandler(States);
                messaging.UnregisterNamedMessageHandler(Events);
                if (network) network.OnClientDisconnectCallback -= Disconnected;
            }
            // Counters return to zero so the next session's first command, snapshot and event
            // start at 1 again; clients would otherwise reject snapshots not newer than lastFrame.
            network = null; messaging = null; receivedFleet = false; nextNetworkWarning = 0;
            Fleet.Clear(); cargoOwners.Clear(); running.Clear(); sequences.Clear();
            seenEvents.Clear(); eventOrder.Clear(); nextCargoWeigh = 0;
            nextScan = nextStep = nextBroadcast = 0; sequence = frame = lastFrame = eventId = 0;
        }
    }
}

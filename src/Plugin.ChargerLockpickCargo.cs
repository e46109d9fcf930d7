/*
 * Drives a drone's equipment charger, door lockpicking and cargo hold, plus config, logging and
 * pose helpers for the plugin. TickCharger turns local input into a submitted Command. Request
 * handlers check and change DroneState in Fleet, then publish results with Emit and
 * BroadcastFleet, and event handlers such as ApplyRecharge and AcceptDeposit act only for the
 * client named in the event. Lockpick jobs sit in lockpickJobs keyed by door network id and are
 * copied into each drone's LockDoor and LockRemaining every tick, which SyncLockpickVisuals turns
 * into the door's own picking display. A cargo deposit is first reserved in pendingDeposits, then
 * the holder drops the item, and CompleteDeposits moves it into Cargo once it is free and near the
 * player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UtilityDrone {
public sealed partial class Plugin : BaseUnityPlugin {
  /// <summary>
  /// Runs every frame. The hold counter only grows while a charger target exists and the Interact
  /// binding or E is down. chargerSent latches after one submission, so a held key sends a single
  /// Op 16 command until it is released. Releasing resets both counter and latch, while losing the
  /// target resets only the counter.
  /// </summary>
  private void TickCharger() {
    PlayerControllerB local = Local;
    DroneState state = local ? ChargerTarget(local) : null;
    // ulong.MaxValue is the no-target value, as with LocalId and LockDoor in this file.
    chargerDrone = state?.Id ?? ulong.MaxValue;
    bool pressed = InteractAction?.IsPressed() == true || Keyboard.current?.eKey.isPressed == true;
    if (state == null || !pressed) {
      chargerHold = 0;
      if (!pressed) chargerSent = false;
      return;
    }
    if (chargerSent) return;
    chargerHold = ChargerRules.Hold(chargerHold, true, Time.unscaledDeltaTime);
    if (ChargerRules.Progress(chargerHold) < 1) return;
    chargerSent = true;
    chargerHold = 0;
    GrabbableObject item = local.currentlyHeldObjectServer;
    // This local full-charge check only saves a round trip; RechargeEquipment repeats it along
    // with the rest of the validation.
    if (!ChargerRules.NeedsCharge(true, item.insertedBattery?.charge ?? 0)) {
      Tip("This equipment is already fully charged.");
      return;
    }
    Submit(new Command { Op = 16, Drone = state.Id, Item = item.NetworkObjectId });
  }
  private void LateTickCharger() {
    PlayerControllerB player = Local;
    if (!player || !player.cursorTip) return;
    // ownsChargerTip records that this code wrote the cursor tip, so the tip is cleared only if it
    // still shows this text, leaving any tip the game set meanwhile.
    if (ChargerOwnsInput) {
      player.cursorTip.text = "Recharge equipment : [Hold E]";
      if (player.cursorIcon) {
        player.cursorIcon.sprite = player.grabItemIcon;
        player.cursorIcon.enabled = true;
      }
      ownsChargerTip = true;
    } else if (ownsChargerTip) {
      if (player.cursorTip.text == "Recharge equipment : [Hold E]") {
        player.cursorTip.text = "";
        if (player.cursorIcon) player.cursorIcon.enabled = false;
      }
      ownsChargerTip = false;
    }
  }
  private void DrawCharger() {
    if (ChargerOwnsInput) DroneHud.DrawChargerProgress(ChargerRules.Progress(chargerHold));
  }
  /// <summary>
  /// Caches the Interact action and looks it up again only when the PlayerInput instance changes or
  /// the cached lookup was null; FindAction with false returns null instead of throwing when the
  /// action is absent.
  /// </summary>
  internal static InputAction InteractAction {
    get {
      IngamePlayerSettings settings = IngamePlayerSettings.Instance;
      if (!settings || !settings.playerInput) return null;
      if (!ReferenceEquals(interactInput, settings.playerInput) || interactAction == null) {
        interactInput = settings.playerInput;
        interactAction = settings.playerInput.actions.FindAction("Interact", false);
      }
      return interactAction;
    }
  }
  private void RechargeEquipment(DroneState state, PlayerControllerB player, ulong sender,
                                 ulong itemId) {
    // Per-sender rate limit: a request at t=10.0 sets next to 10.5, so one at 10.3 returns here
    // silently and one at 10.6 goes on.
    if (nextRecharge.TryGetValue(sender, out float next) && Time.unscaledTime < next) return;
    // The window is set before validation, so rejected requests also start it.
    nextRecharge[sender] = Time.unscaledTime + 0.5f;
    if (!ModuleRules.Has(Appearance.Modules, ModuleRules.ChargerMode)) {
      Tell(sender, "The drone has no battery charger fitted.");
      return;
    }
    if (state.Rebuild > 0 || !CanAccessStorage(state, player)) {
      Tell(sender, "Stand under the drone to recharge equipment.");
      return;
    }
    GrabbableObject item = Item(itemId);
    // The item must be the one the requesting player holds right now, and it must use a battery.
    if (!item || item != player.currentlyHeldObjectServer || !item.itemProperties ||
        !item.itemProperties.requiresBattery) {
      Tell(sender, "Hold the equipment you want to recharge."); return;
    }
    if (!ChargerRules.NeedsCharge(true, item.insertedBattery?.charge ?? 0)) {
      Tell(sender, "This equipment is already fully charged."); return;
    }
    if (!ChargerRules.CanAfford(state.Charge, Appearance.Battery)) {
      Tell(sender, ChargerRules.NeedPoints(Math.Round(CostRules.Points(CostRules.Charger), 2)));
      return;
    }
    // The drone's charge is replaced by what Spend returns for the cost from ChargerRules.Charge.
    state.Charge = Spend(state.Charge, ChargerRules.Charge(state.Charge));
    // Text carries the item id as decimal text, and Client names the requester so only that client
    // replaces the battery.
    Emit(new GameEvent { Kind = 25, Item = state.Id, Client = sender, Text = itemId.ToString() });
    BroadcastFleet();
  }
  /// <summary>
  /// Every client plays the zap and flash on the drone marker; only the client named in the event,
  /// and only while it still holds the item, replaces the battery.
  /// </summary>
  private void ApplyRecharge(GameEvent e) {
    DroneMarker marker = Marker(e.Item);
    if (marker && marker.Warning) {
      // The zap clip is taken from the first ItemCharger in the scene and cached; if none exists
      // it stays null and the search repeats on the next event.
      if (!chargerClip) {
        ItemCharger charger = FindObjectOfType<ItemCharger>();
        chargerClip = charger && charger.zapAudio ? charger.zapAudio.clip : null;
      }
      if (chargerClip) marker.Warning.PlayOneShot(chargerClip, FlightRules.OneShotVolume);
      DroneCharger.For(marker).Flash();
    }
    if (e.Client != LocalId || !ulong.TryParse(e.Text, out ulong itemId)) return;
    GrabbableObject item = Item(itemId);
    PlayerControllerB player = Local;
    if (!item || !player || item.playerHeldBy != player) return;
    // The first Battery argument marks an empty battery, as in the lockpick completion below, and
    // 1 is full charge; the server is then sent a level of 100.
    item.insertedBattery = new Battery(false, 1);
    item.SyncBatteryServerRpc(100);
    Tip("Equipment recharged.");
  }
  /// <summary>
  /// A drone's charger model shows only when the charger module is fitted in Appearance and that
  /// drone's modules are not switched off.
  /// </summary>
  private void TickChargerModels() {
    bool hasCharger = ModuleRules.Has(Appearance.Modules, ModuleRules.ChargerMode);
    foreach (DroneState state in Fleet.Values) {
      bool visible = hasCharger && !ModulesOff(state);
      DroneMarker marker = Marker(state.Id);
      if (marker) DroneCharger.For(marker).Tick(visible);
    }
  }
  /// <summary>
  /// Binds the entry under its new section and key. If the old definition is still among the file's
  /// orphaned entries, its stored text is copied into the new entry, the orphan is dropped and the
  /// file saved, so a value saved under the old name carries over.
  /// </summary>
  internal static ConfigEntry<T> Moved<T>(ConfigFile config, string section, string key,
                                          T value, ConfigDescription description,
                                          string oldSection, string oldKey) {
    ConfigEntry<T> entry = config.Bind(section, key, value, description);
    try {
      // OrphanedEntries is read by reflection; if the property is absent or of another type, the
      // entry keeps its default, and any exception is logged while the entry is still returned.
      if (AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config) is
            IDictionary<ConfigDefinition, string> orphans) {
        ConfigDefinition oldDefinition = new(oldSection, oldKey);
        if (orphans.TryGetValue(oldDefinition, out string oldValue)) {
          orphans.Remove(oldDefinition);
          entry.SetSerializedValue(oldValue);
          config.Save();
        }
      }
    } catch (Exception ex) {
      Instance?.Report($"Moving the {oldSection} / {oldKey} setting", ex);
    }
    return entry;
  }
  private void ApplyGrappleConfig() {
    if (grappleRangeConfig != null) GrappleRules.Range = grappleRangeConfig.Value;
    if (grapplePoundsConfig != null) GrappleRules.MaxItemPounds = grapplePoundsConfig.Value;
  }
  internal int ManagementWindowSize => windowSizeConfig?.Value ?? DockUIRules.DefaultSize;
  /// <summary>
  /// Packs module toggles into a bit mask: bit i is set when config i exists and is false. With
  /// modules 0 and 2 switched off the result is 1 | 4 = 5.
  /// </summary>
  private uint DisabledModulesConfig() {
    uint value = 0;
    for (int i = 0; i < moduleConfigs.Length; i++)
      if (moduleConfigs[i] != null && !moduleConfigs[i].Value) value |= 1U << i;
    return value;
  }

  /// <summary>
  /// The server counts as synchronized at once; a client only after it has received the fleet.
  /// </summary>
  internal bool StateSynchronized => Server || receivedFleet;
  internal bool Server => network && network.IsServer;
  internal PlayerControllerB Local =>
    GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
  internal ulong LocalId => network ? network.LocalClientId : ulong.MaxValue;
  /// <summary>
  /// Network server time when a network manager exists, local unscaled time otherwise; RenderPose
  /// reads buffered visuals at this clock.
  /// </summary>
  private double PoseClock => network ? network.ServerTime.Time : Time.unscaledTime;
  private NetworkSpawnManager Spawns => network ? network.SpawnManager : null;
  /// <summary>
  /// Resolves a network id to a DoorLock on the spawned object or its children; unknown ids give
  /// null.
  /// </summary>
  private DoorLock NetworkDoor(ulong id) =>
    Spawns != null && Spawns.SpawnedObjects.TryGetValue(id, out NetworkObject spawned) && spawned
      ? spawned.GetComponentInChildren<DoorLock>() : null;
  /// <summary>
  /// At most one job per drone and per door: drones with a running job are ignored, as are doors
  /// out of range, unspawned or unlocked, and doors whose lock or twin lock is already being
  /// picked.
  /// </summary>
  private void StartLockpick(DroneState state, ulong client, Transform drone) {
    if (lockpickJobs.Values.Any(j => j.Drone == state.Id)) return;
    DoorLock door = World.DoorTarget(state, drone, Rules.LockpickRange);
    if (!door || !door.NetworkObject || !door.NetworkObject.IsSpawned) return;
    if (!door.isLocked) return;
    ulong id = door.NetworkObjectId;
    if (door.isPickingLock || (door.twinDoor && door.twinDoor.isPickingLock) || lockpickJobs.ContainsKey(id))
      return;
    lockpickJobs[id] = new LockpickJob { Drone = state.Id, Client = client, Door = door, Started = Time.time };
    // LockRemaining starts at the full duration; TickLockpicks recomputes it from elapsed
    // Time.time.
    state.LockDoor = id; state.LockRemaining = Rules.LockpickSeconds;
    Emit(new GameEvent { Kind = 8, Item = id });
  }
  private void TickLockpicks() {
    // All drones are cleared first, so only drones with a live job end the tick with a LockDoor.
    foreach (DroneState state in Fleet.Values) { state.LockDoor = ulong.MaxValue; state.LockRemaining = 0; }
    StartOfRound round = StartOfRound.Instance;
    // Iterating a copy lets finished jobs be removed inside the loop.
    foreach (KeyValuePair<ulong, LockpickJob> pair in lockpickJobs.ToArray()) {
      LockpickJob job = pair.Value;
      DoorLock door = job.Door;
      GrabbableObject item = Item(job.Drone);
      // A job is dropped without unlocking when the round is not in play, the door or drone item
      // is gone or unspawned, or the drone is held, missing from Fleet, not deployed or out of
      // charge.
      bool invalid = !round || round.shipIsLeaving || round.inShipPhase || !door ||
                     !door.NetworkObject || !door.NetworkObject.IsSpawned ||
                     !item || item.isHeld || !Fleet.TryGetValue(job.Drone, out DroneState state) ||
                     !state.Deployed || state.Charge <= 0;
      float left = Rules.LockpickRemaining(Time.time - job.Started);
      // Ending jobs always emit the end event. Invalid jobs just stop; a door unlocked some other
      // way still costs the completion charge but gets no unlock call; a timed-out job unlocks the
      // door and charges the drone.
      if (invalid || !door.isLocked || left <= 0) {
        lockpickJobs.Remove(pair.Key);
        Emit(new GameEvent { Kind = 9, Item = pair.Key });
        if (!invalid) {
          if (door.isLocked) door.UnlockDoorSyncWithServer();
          if (Fleet.TryGetValue(job.Drone, out DroneState done)) {
            done.Charge = Spend(done.Charge, Rules.CompleteLockpick(done.Charge));
            // The drone item's battery mirrors its remaining charge and is flagged empty at zero
            // or below.
            item.insertedBattery = new Battery(done.Charge <= 0, done.Charge);
          }
        }
        continue;
      }
      if (Fleet.TryGetValue(job.Drone, out DroneState active)) {
        active.LockDoor = pair.Key; active.LockRemaining = left;
      }
    }
  }
  /// <summary>
  /// Removes every job this drone owns with an end event per door, and clears its lock fields now
  /// instead of on the next tick.
  /// </summary>
  private void CancelLockpick(DroneState state) {
    foreach (KeyValuePair<ulong, LockpickJob> pair in lockpickJobs.Where(j => j.Value.Drone == state.Id).ToArray()) {
      lockpickJobs.Remove(pair.Key); Emit(new GameEvent { Kind = 9, Item = pair.Key });
    }
    state.LockDoor = ulong.MaxValue; state.LockRemaining = 0;
  }
  /// <summary>
  /// Uses the game's own picking display: the door's maxTimeLeft and lockPickTimeLeft are saved,
  /// overwritten with this drone's timer and isPickingLock is set, so EndLockpickVisual can restore
  /// them. Remaining time is clamped to 0..LockpickSeconds.
  /// </summary>
  private void BeginLockpickVisual(ulong id, float remaining) {
    if (lockpickVisuals.ContainsKey(id)) return;
    DoorLock door = NetworkDoor(id);
    if (!door || !door.isLocked) return;
    LockpickVisual visual = new() { Door = door, PreviousMaximum = door.maxTimeLeft, PreviousTime = door.lockPickTimeLeft };
    lockpickVisuals[id] = visual;
    door.maxTimeLeft = Rules.LockpickSeconds; door.lockPickTimeLeft = Mathf.Clamp(remaining, 0, Rules.LockpickSeconds);
    door.isPickingLock = true;
    if (door.pickingLockSFX) {
      // A separate looping 3D AudioSource plays the picking sound at the door lock sound's volume,
      // or 1, and is destroyed when the visual ends.
      visual.Audio = door.gameObject.AddComponent<AudioSource>();
      visual.Audio.playOnAwake = false;
      visual.Audio.clip = door.pickingLockSFX; visual.Audio.loop = true;
      visual.Audio.spatialBlend = 1;
      visual.Audio.volume = door.doorLockSFX ? door.doorLockSFX.volume : 1;
      visual.Audio.dopplerLevel = 0; visual.Audio.minDistance = 1; visual.Audio.maxDistance = 15;
      visual.Audio.Play();
    }
  }
  private void EndLockpickVisual(ulong id) {
    if (lockpickVisuals.TryGetValue(id, out LockpickVisual visual)) {
      lockpickVisuals.Remove(id);
      if (visual.Audio) { visual.Audio.Stop(); Destroy(visual.Audio); }
      if (visual.Door) {
        visual.Door.isPickingLock = false;
        visual.Door.maxTimeLeft = visual.PreviousMaximum;
        visual.Door.lockPickTimeLeft = visual.PreviousTime;
      }
    }
  }
  /// <summary>
  /// Doors in endedLockpickDoors are not restarted even if a drone still reports them; visuals end
  /// once their door is destroyed or unlocked.
  /// </summary>
  private void SyncLockpickVisuals() {
    foreach (DroneState state in Fleet.Values)
      if (state.LockDoor != ulong.MaxValue && !endedLockpickDoors.Contains(state.LockDoor))
        BeginLockpickVisual(state.LockDoor, state.LockRemaining);
    foreach (KeyValuePair<ulong, LockpickVisual> pair in lockpickVisuals.ToArray())
      if (!pair.Value.Door || !pair.Value.Door.isLocked) EndLockpickVisual(pair.Key);
  }
  /// <summary>
  /// Restores every door first, then drops the jobs and the ended-door list.
  /// </summary>
  private void ClearLockpicks() {
    foreach (ulong id in lockpickVisuals.Keys.ToArray()) EndLockpickVisual(id);
    lockpickJobs.Clear();
    endedLockpickDoors.Clear();
  }
  /// <summary>
  /// Storage is out of reach while the drone item is held or returning. Remote players, and the
  /// local player while Storage is active, are checked by reach to the item; otherwise the local
  /// player's Storage.NativeTarget must be this item.
  /// </summary>
  internal bool CanAccessStorage(DroneState s, PlayerControllerB player) {
    GrabbableObject item = Item(s.Id);
    if (!item || !player || item.isHeld || s.Returning) return false;
    return player != Local || Storage.Active
      ? Storage.CanReachItem(player, item)
      : Storage.NativeTarget(player, out _) == item;
  }
  private void StorageRequest(DroneState s, PlayerControllerB player, ulong client, Command command) {
    if (!CanAccessStorage(s, player)) {
      Tell(client, "Look at the drone within normal item pickup range."); return;
    }
    // 0.3 s throttle per client, applied only after the access check.
    if (storageRequestTimes.TryGetValue(client, out float last) && Time.unscaledTime < last + 0.3f) return;
    storageRequestTimes[client] = Time.unscaledTime;
    // Op 8 takes a stored item out, dropping it 0.6 units in front of the player's camera; any
    // other op deposits the item the player is holding.
    if (command.Op == 8) {
      if (s.Cargo.Contains(command.Item)) {
        Drop(s, command.Item, player.gameplayCamera.transform.position +
                              player.gameplayCamera.transform.forward * 0.6f);
        Emit(new GameEvent { Kind = 7, Client = client, Item = command.Item });
      }
      return;
    }
    GrabbableObject grabbable = Item(command.Item);
    if (grabbable && grabbable.isHeld && grabbable.playerHeldBy == player &&
        player.currentlyHeldObjectServer == grabbable && !pendingDeposits.ContainsKey(command.Item)) {
      // Pending deposits for this drone are counted so several deposits in flight cannot overrun
      // the cargo slots.
      int reserved = pendingDeposits.Values.Count(p => p.Item1 == s.Id);
      if (!Rules.CanStoreItem(grabbable is RagdollGrabbableObject, ContainsDrone(command.Item, s.Id),
                              IsCargo(command.Item), s.Cargo.Length, reserved)) {
        Tell(client, $"Storage holds {Rules.CargoSlots} items. Bodies and recursive containers cannot be stored."); return;
      }
      // The weight check counts stored cargo, this drone's other reservations and this item with
      // its nested contents.
      if (!Rules.FitsCargoWeight(CargoPounds(s, true, command.Item))) {
        Tell(client,
             $"Cargo limit: {Rules.CargoWeightLimit:0} lb. This item and its contents would exceed it.");
        return;
      }
      // The reservation lapses 5 s later unless CompleteDeposits finishes it; the event names the
      // requesting client, which AcceptDeposit checks.
      pendingDeposits[command.Item] = (s.Id, client, Time.unscaledTime + 5);
      Emit(new GameEvent { Kind = 6, Client = client, Item = command.Item });
    }
  }
  /// <summary>
  /// Totals the root ids, optionally with this drone's pending deposits and one extra item.
  /// CargoMass.Total gets a weight function and a child function that expands Fleet drones into
  /// their own cargo. Missing items weigh 0, and items without itemProperties weigh more than the
  /// limit, so they never fit.
  /// </summary>
  private float CargoPounds(DroneState state, bool reservations = false,
                            ulong add = ulong.MaxValue) {
    IEnumerable<ulong> roots = state.Cargo;
    if (reservations) roots = roots.Concat(pendingDeposits.Where(p => p.Value.Item1 == state.Id)
                                                         .Select(p => p.Key));
    if (add != ulong.MaxValue) roots = roots.Concat(new[] { add });
    return CargoMass.Total(roots,
      id => { GrabbableObject o = Item(id);
              return !o ? 0 : !o.itemProperties ? Rules.CargoWeightLimit + 1
                                                : Rules.ItemPounds(o.itemProperties.weight); },
      id => Fleet.TryGetValue(id, out DroneState d) ? (IEnumerable<ulong>)d.Cargo
                                                     : Array.Empty<ulong>());
  }
  private void RefreshCargoWeight(DroneState state) {
    state.CargoWeight = CargoPounds(state);
  }
  /// <summary>
  /// Depth-first walk through belt bag contents and fleet cargo; seen stops cycles and repeats.
  /// True means the drone is reachable from the item, so storing it would put the drone inside
  /// itself.
  /// </summary>
  private bool ContainsDrone(ulong item, ulong drone) {
    HashSet<ulong> seen = new();
    Stack<ulong> open = new();
    open.Push(item);
    while (open.Count > 0) {
      ulong id = open.Pop();
      if (!seen.Add(id)) continue;
      if (id == drone) return true;
      if (Item(id) is BeltBagItem bag && bag.objectsInBag != null)
        foreach (GrabbableObject nested in bag.objectsInBag)
          if (nested) open.Push(nested.NetworkObjectId);
      if (Fleet.TryGetValue(id, out DroneState hauler))
        foreach (ulong nested in hauler.Cargo) open.Push(nested);
    }
    return false;
  }
  /// <summary>
  /// Only the named client acts, dropping the item it still holds; CompleteDeposits then sees it
  /// released.
  /// </summary>
  private void AcceptDeposit(GameEvent e) {
    if (e.Client != LocalId || !Local) return;
    GrabbableObject item = Item(e.Item);
    if (item && item.isHeld && item.playerHeldBy == Local && Local.currentlyHeldObjectServer == item)
      Local.DiscardHeldObject(false, null, default, true);
  }
  /// <summary>
  /// A reservation is cancelled if the item or player is gone, the drone left Fleet, storage is out
  /// of reach, the deadline passed, the item is already cargo, or someone else holds it; while the
  /// requester still holds it, it waits.
  /// </summary>
  private void CompleteDeposits() {
    foreach (KeyValuePair<ulong, (ulong Drone, ulong Client, float Deadline)> pair in pendingDeposits.ToArray()) {
      GrabbableObject item = Item(pair.Key);
      PlayerControllerB player = Player(pair.Value.Client);
      if (!item || !player || !Fleet.TryGetValue(pair.Value.Drone, out DroneState state) ||
          !CanAccessStorage(state, player) || Time.unscaledTime > pair.Value.Deadline || IsCargo(pair.Key) ||
          item.isHeldByEnemy || (item.isHeld && item.playerHeldBy != player)) {
        pendingDeposits.Remove(pair.Key); Tell(pair.Value.Client, "Cargo transfer cancelled; the original item is unchanged."); continue;
      }
      // The item must be in no hand and none of the player's slots; if it lies more than 4 units
      // away, the reservation is dropped without a message.
      if (!item.isHeld && !player.ItemSlots.Any(slot => slot == item)) {
        if (Vector3.Distance(item.transform.position, player.transform.position) > 4) { pendingDeposits.Remove(pair.Key); continue; }
        pendingDeposits.Remove(pair.Key);
        // Slots and weight are checked again because other deposits may have landed since the
        // request.
        if (state.Cargo.Length < Rules.CargoSlots && Rules.FitsCargoWeight(CargoPounds(state, true, pair.Key))) {
          state.Cargo = state.Cargo.Concat(new[] { pair.Key }).ToArray();
          RefreshCargoWeight(state);
          cargoVisuals.Refresh(CargoIds(), Item);
          BroadcastFleet();
          Tell(pair.Value.Client, "Item stored.");
        } else {
          Tell(pair.Value.Client, $"Cargo limit reached ({Rules.CargoSlots} items / {Rules.CargoWeightLimit:0} lb). Item left on the ground.");
        }
      }
    }
  }
  internal void VoiceLog(string message) => Logger.LogInfo("Drone radio: " + message);
  internal void Info(string message) => Logger.LogInfo(message);
  internal void Warn(string message) => Logger.LogWarning(message);
  internal void Report(string message, Exception ex) => Logger.LogError(message + ": " + ex);
  /// <summary>
  /// Splits the offset to the dock into horizontal distance and height above the dock for
  /// DockingRules.OnPad.
  /// </summary>
  internal bool OnStation(Vector3 position) {
    if (!Docking.Available) return false;
    Vector3 vector = Docking.DockPosition - position;
    return DockingRules.OnPad(new Vector2(vector.x, vector.z).magnitude, -vector.y);
  }
  /// <summary>
  /// Adds each authoritative pose to the marker's buffer and returns a hovered pose read at
  /// PoseClock; hover applies only while deployed, not docked or returning, and off the pad.
  /// Without a marker the raw pose is returned.
  /// </summary>
  internal VisualPose RenderPose(DroneState state) {
    DroneMarker marker = Marker(state.Id);
    VisualPose authoritative = new(state.Position.x, state.Position.y, state.Position.z,
                                    state.Yaw, state.Pitch, state.PoseTime, state.Epoch);
    if (!marker) return authoritative;
    marker.Visuals.Add(authoritative);
    return marker.Hover(marker.Visuals.Read(PoseClock),
                        state.Deployed && !state.Docked && !state.Returning && !OnStation(state.Position),
                        state.Id, HealthRules.Struggle(state.Health));
  }
}
}

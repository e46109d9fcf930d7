/*
 * Keeps game events in step between host and clients and drives the eyeless dogs that chase
 * drones. Only the host numbers an event. It applies the event locally first and then sends it to
 * each joined client. Clients accept events only from sender 0. ApplyEvent drops repeated ids and
 * hands each Kind to a single handler. Packets carry a 4-byte length followed by a PacketCodec
 * payload. Detach returns everything to config values and empty collections when a game is left.
 * On the host, TickDogs moves each dog from angry to holding a drone to letting go.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
namespace UtilityDrone;

public sealed partial class Plugin : BaseUnityPlugin {
 /// <summary>
 /// Raises Kind 12, which makes every peer play the finished chime on the station found by this id.
 /// </summary>
 internal void NotifyCharged(ulong stationId) =>
  Emit(new GameEvent { Kind = 12, Item = stationId });
 /// <summary>
 /// Raises Kind 11, which makes every peer play the dock chime on the same kind of station lookup.
 /// </summary>
 internal void NotifyDocked(ulong stationId) =>
  Emit(new GameEvent { Kind = 11, Item = stationId });
 /// <summary>
 /// Does nothing on clients or without a network. The host applies the event before sending it, so
 /// its own effects never wait on a round trip.
 /// </summary>
 void Emit(GameEvent e) {
  if (!Server || !network) return;
  // The increment comes first, so the first id after Detach is 1. Id 0 stays free for events that
  // skip de-duplication, such as the tips sent by Tell.
  e.Id = ++eventId;
  ApplyEvent(e);
  foreach (ulong client in JoinedClients()) Send(Events, client, e);
 }
 void ApplyEvent(GameEvent e) {
  // A nonzero id that was already seen is dropped, so a resent event has no effect. Events with id
  // 0 are applied every time.
  if (e.Id != 0u && !seenEvents.Add(e.Id)) return;
  if (e.Id != 0u) {
   eventOrder.Enqueue(e.Id);
   // Only the latest 512 ids are remembered. When the 513th id is queued, the oldest id leaves the
   // set, and a repeat of that id would be applied again.
   if (eventOrder.Count > 512) seenEvents.Remove(eventOrder.Dequeue());
  }
  // Every peer receives the link event, but only the client named in Client links its view.
  if (e.Kind == UpgradeRules.LinkEvent) {
   if (network && e.Client == network.LocalClientId) View.Link(e.Item);
   return;
  }
  if (e.Kind == FlightRules.BumpEvent) {
   // Strength is the length of Direction clamped to 0..1. A length of 0.4 gives 0.4, and a length
   // of 3 gives 1. A zero or non-finite strength is ignored.
   float strength = Mathf.Clamp01(e.Direction.magnitude);
   if (strength <= 0f || !Rules.Finite(strength)) return;
   try {
    DroneMarker marker = Marker(e.Item);
    if (marker) DroneBump.Play(marker, strength);
    View.Bump(e.Item, strength);
   } catch (Exception ex) { Report("Drone bump failed", ex); }
   return;
  }
  // From here each kind goes to exactly one handler and then returns. Where a handler is wrapped,
  // an exception is reported, and neither Emit nor ReceiveEvent sees it.
  if (e.Kind == NutcrackerRules.HuntEvent || e.Kind == NutcrackerRules.HuntEndEvent) { ApplyNutcrackerHunt(e); return; }
  if (e.Kind == TrapRules.TurretAimEvent || e.Kind == TrapRules.TurretAimEndEvent) { ApplyTurretAim(e); return; }
  if (e.Kind == (int)GameEventKind.LootBugGrab || e.Kind == (int)GameEventKind.LootBugRelease) { ApplyLootBug(e); return; }
  if (e.Kind == ButlerRules.HuntEvent || e.Kind == ButlerRules.HuntEndEvent || e.Kind == ButlerRules.StabEvent) {
   try { ApplyButler(e); } catch (Exception ex) { Report("Butler event failed", ex); }
   return;
  }
  if (e.Kind == SapsuckerRules.HuntEvent || e.Kind == SapsuckerRules.HuntEndEvent) { ApplySapsucker(e); return; }
  if (e.Kind == TulipSnakeRules.LatchEvent || e.Kind == TulipSnakeRules.ReleaseEvent) { ApplySnake(e); return; }
  if (e.Kind == EyelessDogRules.GrabEvent || e.Kind == EyelessDogRules.LetGoEvent) {
   try { ApplyDog(e); } catch (Exception ex) { Report("Eyeless dog event failed", ex); }
   return;
  }
  if (e.Kind == PacketKind.DroneWrecked) {
   try { ApplyWreckBlast(e, 1f); } catch (Exception ex) { Report("Drone wreck blast failed", ex); }
   return;
  }
  if (e.Kind == HealthRules.KamikazeBlastEvent) {
   try { ApplyWreckBlast(e, HealthRules.KamikazeScale); }
   catch (Exception ex) { Report("Drone kamikaze blast failed", ex); }
   return;
  }
  if (e.Kind == HealthRules.ShovelHitEvent) {
   try { ApplyShovelHit(e); } catch (Exception ex) { Report("Drone shovel hit failed", ex); }
   return;
  }
  if (e.Kind == PacketKind.RodStruck) {
   try { ApplyRodStrike(e); } catch (Exception ex) { Report("Drone lightning rod failed", ex); }
   return;
  }
  if (e.Kind == MaintenanceRules.Event) {
   try { ApplyMaintenance(e); } catch (Exception ex) { Report("Maintenance Kit failed", ex); }
   return;
  }
  if (e.Kind == 27) {
   try { ApplyPing(e); } catch (Exception ex) { Report("Drone ping failed", ex); }
   return;
  }
  if (e.Kind == 14) {
   // Direction must be close to unit length, with a squared magnitude from 0.99 to 1.01 (a length
   // of about 0.995 to 1.005). Zero or unnormalized directions are ignored.
   if (e.Direction.sqrMagnitude < .99f || e.Direction.sqrMagnitude > 1.01f) return;
   try { StartWeedSpray(e); } catch (Exception ex) { Report("Drone weed-killer spray failed", ex); }
   return;
  }
  if (e.Kind == 17) {
   try { ApplyWeedRemoval(e); }
   catch (Exception ex) { Report("Drone weed-killer plant removal failed", ex); }
   return;
  }
  if (e.Kind == 18) {
   DroneMarker marker = Marker(e.Item);
   if (marker) DroneWeedKiller.For(marker).BeginTreatment(this, e);
   return;
  }
  if (e.Kind == PacketKind.PlayerHealed) {
   try { ApplyHeal(e); } catch (Exception ex) { Report("Drone healing beam failed", ex); }
   return;
  }
  if (e.Kind == PacketKind.GrenadeFired) {
   try { ApplyGrenade(e); } catch (Exception ex) { Report("Drone stun grenade launcher failed", ex); }
   return;
  }
  if (e.Kind == 25) {
   try { ApplyRecharge(e); } catch (Exception ex) { Report("Drone battery charger failed", ex); }
   return;
  }
  if (e.Kind == 24) {
   try { ApplyNeedle(e); } catch (Exception ex) { Report("Drone needle gun failed", ex); }
   return;
  }
  if (e.Kind == 23) {
   try { ApplyBlast(e); } catch (Exception ex) { Report("Drone self destruct failed", ex); }
   return;
  }
  if (e.Kind == BombRules.ArrivedEvent) {
   try { ApplyArrived(e); } catch (Exception ex) { Report("Drone arrival notice failed", ex); }
   return;
  }
  if (e.Kind == PacketKind.TrapExploded) {
   try { ApplyTrapExplosion(e); } catch (Exception ex) { Report("Drone trap explosion failed", ex); }
   return;
  }
  if (e.Kind == (int)GameEventKind.MagnetSound) { PlayMagnetSound(e); return; }
  if (e.Kind == PacketKind.PlayerHealthSet) { ApplyFullHealth(e); return; }
  if (e.Kind == 16) {
   // Only the named client, and only while it is alive, takes damage. Item holds the damage amount
   // and must be 1..100. Direction times 5 gives the push force.
   if (e.Client == LocalId && Local && !Local.isPlayerDead && e.Item > 0ul && e.Item <= 100ul)
    Local.DamagePlayer((int)e.Item, true, true, CauseOfDeath.Gunshots, 0, false, e.Direction * 5f);
   return;
  }
  if (e.Kind == 15) {
   if (e.Direction.sqrMagnitude < .99f || e.Direction.sqrMagnitude > 1.01f) return;
   DroneMarker marker = Marker(e.Item);
   if (!marker) return;
   // An event from an older epoch than the drone's current state is ignored. With a state epoch of
   // 3, an event of epoch 2 is dropped, while epoch 3 still plays.
   if (Fleet.TryGetValue(e.Item, out DroneState state) && state.Epoch > e.Epoch) return;
   try {
    DroneShotgun.For(marker).Blast(this, e.Client, e.Position, e.Direction, e.Inside, e.InShip);
   } catch (Exception ex) { Report("Drone shotgun blast failed", ex); }
   return;
  }
  if (e.Kind == 12) {
   DroneStationMarker station = DroneStation.Find(e.Item);
   // Volume 0.85 is passed to PlayOneShot on the station's AudioSource.
   if (station) station.GetComponent<AudioSource>().PlayOneShot(DroneAudio.FinishedChime(), .85f);
   return;
  }
  if (e.Kind == 11) {
   DroneStationMarker station = DroneStation.Find(e.Item);
   if (station) station.GetComponent<AudioSource>().PlayOneShot(DroneAudio.DockChime(), .85f);
   return;
  }
  if (e.Kind == 10) {
   if (e.Direction.sqrMagnitude < .99f || e.Direction.sqrMagnitude > 1.01f) return;
   // This uses the same unit-direction and epoch checks as the shotgun blast. A late paint event
   // from an earlier epoch places nothing.
   if (Fleet.TryGetValue(e.Item, out DroneState state) && state.Epoch > e.Epoch) return;
   try {
    SprayFor(e.Item).Paint(e.Position, e.Direction, Player(e.Client), e.Inside);
   } catch (Exception ex) { Report("Drone spray paint placement failed", ex); }
   return;
  }
  if (e.Kind == 0) {
   // Text tips are shown only on the client they name.
   if (e.Client == LocalId) Tip(e.Text);
   return;
  }
  if (e.Kind == 8) {
   // The door leaves the ended set before the visual starts, so a door whose pick ended earlier
   // can show a new pick. Kind 9 puts it back in that set.
   endedLockpickDoors.Remove(e.Item);
   BeginLockpickVisual(e.Item, Rules.LockpickSeconds);
   return;
  }
  if (e.Kind == 9) {
   endedLockpickDoors.Add(e.Item);
   EndLockpickVisual(e.Item);
   return;
  }
  if (e.Kind == 6) { AcceptDeposit(e); return; }
  if (e.Kind == 7) {
   // Only the named client runs the pickup, as a coroutine on the DroneRunner.
   if (e.Client == LocalId)
    DroneRunner.Ensure(this).StartCoroutine(Storage.TakeReleasedItem(e.Item));
   return;
  }
  if (e.Kind == 2) {
   // A failed restore is reported, but the marker is still told that the revive succeeded.
   try { Medical.Restore(e.Client, e.Position, e.Inside); }
   catch (Exception ex) { Report("Drone revival", ex); }
   DroneMarker marker = Marker(e.Item);
   if (marker) marker.ReviveSucceeded(e.Client);
   return;
  }
  if (e.Kind == 5) {
   // Only the named client acts. It needs the spawned network object to be found and the local
   // player to exist.
   if (e.Client != LocalId || Spawns is null || !Local
    || !Spawns.SpawnedObjects.TryGetValue(e.Item, out NetworkObject spawned)) return;
   DoorLock door = spawned.GetComponentInChildren<DoorLock>();
   if (door && !door.isLocked) {
    // The door's interact trigger is fired as the local player, using doorTrigger if present and
    // otherwise doorTriggerB. A locked door or a non-interactable trigger does nothing.
    InteractTrigger trigger = door.doorTrigger ? door.doorTrigger : door.doorTriggerB;
    if (trigger && trigger.interactable && trigger.onInteract != null)
     trigger.onInteract.Invoke(Local);
   }
   return;
  }
  if (e.Kind == PacketKind.HatchEmptied) { OpenHatch(e); return; }
  if (e.Kind == PacketKind.HatchItemDropped) { DropFromHatch(e); return; }
  if (e.Kind == GrappleRules.LatchEvent || e.Kind == GrappleRules.ReleaseEvent) {
   try {
    if (e.Kind == GrappleRules.LatchEvent) ApplyGrappleLatch(e);
    else ApplyGrappleRelease(e);
   } catch (Exception ex) { Report("Drone grapple event failed", ex); }
   return;
  }
  // Any kind not matched above, apart from 1, is ignored. Kind 1 removes the item from every
  // drone's cargo.
  if (e.Kind != 1) return;
  foreach (DroneState state in Fleet.Values) {
   state.Cargo = state.Cargo.Where(id => id != e.Item).ToArray();
   // Only the host recomputes cargo weight. Clients just drop the id.
   if (Server) RefreshCargoWeight(state);
  }
  cargoVisuals.Refresh(CargoIds(), Item);
  GrabbableObject item = Item(e.Item);
  // An item that a player already holds is not released into the world.
  if (item && !item.isHeld) World.ReleaseCargo(item, e.Position, e.Inside, e.InShip, null);
 }
 /// <summary>
 /// Applies only on clients, and only for packets from sender 0. Read returns null for a bad
 /// packet, and that packet is skipped.
 /// </summary>
 void ReceiveEvent(ulong sender, FastBufferReader reader) {
  if (!network || Server || sender != 0ul) return;
  GameEvent e = Read<GameEvent>(reader);
  if (e != null) ApplyEvent(e);
 }
 /// <summary>
 /// The local client gets the tip directly. Any other client is sent a Kind 0 event with id 0,
 /// which is not de-duplicated and is not applied on the host.
 /// </summary>
 void Tell(ulong client, string text) {
  if (client == LocalId) {
   Tip(text);
   return;
  }
  if (network) Send(Events, client, new GameEvent { Kind = 0, Client = client, Text = text });
 }
 /// <summary>
 /// Does nothing while Instance is null.
 /// </summary>
 internal static void Tip(string text) {
  if (Instance is not null) Instance.View.Feedback(text);
 }
 void NetworkWarning(string message, Exception error = null) {
  // Allows at most one warning per 5 seconds of unscaled time and silently drops the rest. Detach
  // resets the timer so the next warning always shows.
  if (Time.unscaledTime < nextNetworkWarning) return;
  nextNetworkWarning = Time.unscaledTime + 5f;
  Logger.LogWarning("Drone network: " + message
   + ". Ensure host and all clients use the same build. " + error?.Message);
 }
 /// <summary>
 /// Writes a 4-byte int length followed by the encoded payload. The buffer is sized to payload plus
 /// 4 to hold both. Delivery is reliable and sequenced, and large payloads are fragmented. Any
 /// failure is logged as a throttled warning.
 /// </summary>
 void Send<T>(string name, ulong client, T value) {
  if (!network) return;
  try {
   byte[] payload = PacketCodec.Encode(value);
   using var writer = new FastBufferWriter(payload.Length + 4, Allocator.Temp);
   int length = payload.Length;
   writer.WriteValueSafe(length);
   writer.WriteBytesSafe(payload, payload.Length);
   network.CustomMessagingManager.SendNamedMessage(name, client, writer,
    NetworkDelivery.ReliableFragmentedSequenced);
  } catch (Exception ex) {
   NetworkWarning($"could not send {typeof(T).Name} to client {client}", ex);
  }
 }
 /// <summary>
 /// Reverses Send's framing. The length must be between 5 and the maximum and must fit in the bytes
 /// still unread. For example, a length of 3, or a length of 100 with 60 bytes left, is rejected.
 /// Any failure logs a warning and returns null.
 /// </summary>
 T Read<T>(FastBufferReader reader, int maximum = PacketCodec.Maximum) where T : class {
  try {
   if (!reader.TryBeginRead(4)) throw new InvalidDataException("Missing packet length");
   reader.ReadValueSafe(out int length);
   if (length < 5 || length > maximum || length > reader.Length - reader.Position
    || !reader.TryBeginRead(length))
    throw new InvalidDataException($"Invalid {typeof(T).Name} packet length {length}, available {reader.Length - reader.Position}");
   byte[] bytes = new byte[length];
   reader.ReadBytesSafe(ref bytes, length);
   return PacketCodec.Decode<T>(bytes);
  } catch (Exception ex) {
   NetworkWarning("rejected " + typeof(T).Name + " packet", ex);
   return null;
  }
 }
 /// <summary>
 /// Clears the client's per-client records and, on the host, updates cargo viewers. Each drone that
 /// client was piloting and that has a runtime entry is released.
 /// </summary>
 void Disconnected(ulong client) {
  sequences.Remove(client);
  joiningSince.Remove(client);
  cargoViewers.Disconnect(client);
  if (Server) UpdateCargoViewers();
  foreach (DroneState state in Fleet.Values)
   if (state.Pilot == client && running.TryGetValue(state.Id, out Runtime run))
    Release(state, run);
 }
 void Detach() {
  // Cleanup runs inside a try, so if it fails, the handlers are still unregistered and the fields
  // below are still reset.
  try {
   NeedleBuff.End();
   NeedleBuff.Reset();
   voiceRelay.Dispose();
   Docking.Reset();
   Appearance.Reset();
   foreach (DroneSprayPaint paint in sprayPaint.Values) paint.Dispose();
   sprayPaint.Clear();
   // Rule values are set back to the local config values.
   StorePrice = priceConfig.Value;
   Rules.CargoLimit = cargoConfig.Value;
   MagnetRules.CarrySpeed = MagnetRules.SpeedAfterSlowdown(carrySpeedConfig.Value);
   ApplyGrappleConfig();
   ModuleRules.Disabled = DisabledModulesConfig();
   ModuleRules.Capacity = maxModulesConfig.Value;
   UpgradeRules.BothSides = bothSidesConfig.Value;
   ApplyDefibConfig();
   ApplyCostConfig();
   ApplyHealthConfig();
   ApplyMaintenanceConfig();
   RevivesUsed = 0;
   DroneItem.ApplyPrice(StorePrice, true);
   ClearLockpicks();
   // A Unity null check, because the component may already be destroyed when leaving.
   if (this) StopAllCoroutines();
   if (DroneRunner.Current) DroneRunner.Current.StopAllCoroutines();
   Storage?.Close();
   DockUI?.Close();
   pendingDeposits.Clear();
   storageRequestTimes.Clear();
   HatchItems = Array.Empty<ulong>();
   hatchOwned.Clear();
   nextHatch.Clear();
   // Stops the audio, lights and modules of every drone in Fleet that still has a marker.
   foreach (ulong id in Fleet.Keys) {
    DroneMarker marker = Marker(id);
    if (!marker) continue;
    if (marker.Motor) marker.Motor.Stop();
    if (marker.Warning) marker.Warning.Stop();
    marker.WarningTimer.Reset();
    marker.UpdateReviveAudio(false, ulong.MaxValue);
    if (marker.Defib) marker.Defib.Stop();
    marker.SetBeaconLit(false, false, false);
    marker.WeedModule?.Stop();
    marker.HealModule?.Stop();
    marker.HackModule?.Stop();
    marker.BoomboxModule?.Stop();
    marker.BombModule?.Stop();
    marker.ZapGun?.Dispose();
    marker.ZapGun = null;
   }
   foreach (DroneZapGun gun in zapGuns.Values.ToArray()) gun.Dispose();
   zapGuns.Clear();
   World.ClearReleased();
   PlayerHealthCap.Reset();
   ClearMagnets();
   ClearGrapples();
   PilotTablets.Clear();
   View?.Stop(false);
   cargoVisuals.Clear();
   int removed = DroneLeftovers.Clear(true);
   if (removed > 0)
    Info($"Removed {removed} drone station or drone copies left from the game that ended.");
  } catch (Exception ex) {
   Report("Drone cleanup after leaving a game", ex);
  }
  // Handlers are unregistered only when a messaging manager was stored.
  if (messaging != null) {
   messaging.UnregisterNamedMessageHandler(Requests);
   messaging.UnregisterNamedMessageHandler(States);
   messaging.UnregisterNamedMessageHandler(Events);
   if (network) network.OnClientDisconnectCallback -= Disconnected;
  }
  network = null;
  messaging = null;
  receivedFleet = false;
  DogHolds.Clear();
  lastPilot = ulong.MaxValue;
  nextNetworkWarning = 0f;
  Fleet.Clear();
  cargoOwners.Clear();
  running.Clear();
  sequences.Clear();
  seenEvents.Clear();
  eventOrder.Clear();
  nextCargoWeigh = 0f;
  nextScan = nextStep = nextBroadcast = 0f;
  nextDroneSearch = 0f;
  // Resetting eventId together with the seenEvents set means ids restart at 1 and are not mistaken
  // for repeats from the last game.
  sequence = frame = lastFrame = eventId = 0u;
 }
 void ApplyDefibConfig() {
  DefibRules.UsesPerMoon = defibUsesConfig.Value;
  DefibRules.CostPoints = defibCostConfig.Value;
 }
 /// <summary>
 /// Resets revives only while the ship is in orbit and some revives were used, then broadcasts the
 /// fleet so clients see the count.
 /// </summary>
 void RestockRevives() {
  StartOfRound round = StartOfRound.Instance;
  if (RevivesUsed == 0 || !round || !round.inShipPhase) return;
  RevivesUsed = 0;
  BroadcastFleet();
 }
 /// <summary>
 /// Dogs count as enabled when there is no config entry or when it is true.
 /// </summary>
 bool DogsOn => dogConfig == null || dogConfig.Value;
 internal bool HeldByDog(ulong drone) => DogHolds.ContainsKey(drone);
 /// <summary>
 /// A drone can be dog prey only while it is flying, not wrecked, and not already held by a loot
 /// bug or a dog.
 /// </summary>
 bool DogPrey(DroneState s) => DogsOn && Flying(s) && !HealthRules.Wrecked(s.Health)
  && !lootHolds.ContainsKey(s.Id) && !dogHolds.ContainsKey(s.Id);
 internal void DroneHurtEnemy(EnemyAI enemy, ulong drone) {
  // Host only, and only for a living eyeless dog. The first exception is reported, and later ones
  // are silent.
  if (!Server || enemy is not MouthDogAI dog || !dog || dog.isEnemyDead) return;
  try {
   AngerDog(dog, drone);
  } catch (Exception ex) {
   if (!dogReported) Report("Eyeless dog anger failed", ex);
   dogReported = true;
  }
 }
 internal void DroneStunBlast(ulong drone, Vector3 at, float radius) {
  if (!Server || !DogsOn) return;
  RoundManager round = RoundManager.Instance;
  if (!round || round.SpawnedEnemies == null) return;
  // Every living dog within radius of the blast is angered at the drone. The list is copied so it
  // can be walked safely.
  foreach (EnemyAI enemy in round.SpawnedEnemies.ToList())
   if (enemy is MouthDogAI dog && dog && !dog.isEnemyDead
    && Vector3.Distance(dog.transform.position, at) <= radius)
    DroneHurtEnemy(dog, drone);
 }
 void AngerDog(MouthDogAI dog, ulong drone) {
  if (!DogsOn || !Fleet.TryGetValue(drone, out DroneState state) || !DogPrey(state)) return;
  // A dog that already holds any drone is not angered again, and neither is one still resting.
  if (dogHolds.Values.Any(h => h.Dog == dog)) return;
  if (dogRest.TryGetValue(dog, out float rested)
   && !EyelessDogRules.Rested(Time.time - rested)) return;
  // A new anger record is made only for a new dog or for a different drone. Since is refreshed
  // every time, and NextSteer is zeroed so steering happens at once.
  if (!dogAngers.TryGetValue(dog, out DogAnger anger) || anger.Drone != drone) {
   anger = new DogAnger { Drone = drone };
   dogAngers[dog] = anger;
   Info($"Eyeless dog {dog.NetworkObjectId} is angry at drone {drone}");
  }
  anger.Since = Time.time;
  anger.NextSteer = 0f;
  SteerDog(dog, state, anger);
 }
 void SteerDog(MouthDogAI dog, DroneState drone, DogAnger anger) {
  // Steering is throttled to one update per SteerGap and paused while the dog is killing. The
  // target is snapped to the navmesh within 5 units.
  if (Time.time < anger.NextSteer || DogKilling(dog)) return;
  anger.NextSteer = Time.time + EyelessDogRules.SteerGap;
  Vector3 target = RoundManager.Instance
   ? RoundManager.Instance.GetNavMeshPosition(drone.Position, default, 5f)
   : drone.Position;
  // Without ownership, or below behaviour state 2, the dog is enraged toward the target. Otherwise
  // its guess and destination are set directly.
  if (!dog.IsOwner || dog.currentBehaviourStateIndex < 2) {
   DogEnrage.Invoke(dog, new object[] {
    target, Vector3.Distance(dog.transform.position, target), false, true });
   return;
  }
  DogGuess(dog) = target;
  dog.SetDestinationToPosition(target);
 }
 void TickDogs() {
  // Clients keep no dog state. Only the host runs holds, anger and grabs.
  if (!Server) {
   dogAngers.Clear();
   dogHolds.Clear();
   dogRest.Clear();
   return;
  }
  try {
   foreach (KeyValuePair<ulong, DogHold> hold in dogHolds.ToList())
    TickDogHold(hold.Key, hold.Value);
   // Every 0.5 seconds, dogs listen for boomboxes, and destroyed dogs are removed from the rest
   // table.
   if (Time.time >= nextDogListen) {
    nextDogListen = Time.time + .5f;
    ListenForBoomboxes();
    foreach (MouthDogAI gone in dogRest.Keys.Where(d => !d).ToList()) dogRest.Remove(gone);
   }
   foreach (KeyValuePair<MouthDogAI, DogAnger> pair in dogAngers.ToList()) {
    MouthDogAI dog = pair.Key;
    DogAnger anger = pair.Value;
    // Anger ends when dogs are off, the dog is gone or dead, StillAngry fails, or the drone is no
    // longer prey.
    if (!DogsOn || !dog || !dog.IsSpawned || dog.isEnemyDead
     || !EyelessDogRules.StillAngry(Time.time - anger.Since)
     || !Fleet.TryGetValue(anger.Drone, out DroneState drone) || !DogPrey(drone)) {
     dogAngers.Remove(dog);
     continue;
    }
    if (dog.stunNormalizedTimer > 0f || DogKilling(dog)) continue;
    SteerDog(dog, drone, anger);
    if (dog.currentBehaviourStateIndex < 2) continue;
    // Reach is measured in the horizontal plane from the dog and from a point MouthAhead in front
    // of it, and the nearer of the two is used. If MouthAhead were 1, a drone 3 units straight
    // ahead would be 2 from the mouth point.
    Vector3 offset = drone.Position - dog.transform.position;
    float height = offset.y;
    offset.y = 0f;
    Vector3 forward = dog.transform.forward;
    forward.y = 0f;
    Vector3 mouth = offset - forward.normalized * EyelessDogRules.MouthAhead;
    if (EyelessDogRules.InReach(Mathf.Min(offset.magnitude, mouth.magnitude), height))
     GrabWithDog(dog, drone);
   }
  } catch (Exception ex) {
   if (!dogReported) Report("Eyeless dog drone attack failed", ex);
   dogReported = true;
  }
 }
 void ListenForBoomboxes() {
  // Does nothing unless some drone has its boombox on.
  if (!DogsOn || !Fleet.Values.Any(s => s.Boombox)) return;
  RoundManager round = RoundManager.Instance;
  if (!round || round.SpawnedEnemies == null) return;
  foreach (EnemyAI enemy in round.SpawnedEnemies.ToList()) {
   if (enemy is not MouthDogAI dog || !dog || dog.isEnemyDead
    || dog.currentBehaviourStateIndex < 2 || DogKilling(dog)) continue;
   // A dog already chasing a boombox drone keeps that target. Otherwise it hears the nearest
   // boombox prey, if Hears allows the distance.
   if (dogAngers.TryGetValue(dog, out DogAnger anger)
    && Fleet.TryGetValue(anger.Drone, out DroneState chased) && chased.Boombox) continue;
   DroneState loudest = Fleet.Values.Where(s => s.Boombox && DogPrey(s))
    .OrderBy(s => Vector3.Distance(s.Position, dog.transform.position)).FirstOrDefault();
   if (loudest != null && EyelessDogRules.Hears(
    Vector3.Distance(loudest.Position, dog.transform.position)))
    AngerDog(dog, loudest.Id);
  }
 }
 /// <summary>
 /// Swaps anger for a hold, cancels the drone's lockpick and hack, and stops the drone's motion.
 /// The grab event carries the dog's network id in Client.
 /// </summary>
 void GrabWithDog(MouthDogAI dog, DroneState drone) {
  dogAngers.Remove(dog);
  dogHolds[drone.Id] = new DogHold { Dog = dog, Since = Time.time };
  CancelLockpick(drone);
  ClearHack(drone);
  if (running.TryGetValue(drone.Id, out Runtime run)) run.Velocity = Vector3.zero;
  Emit(new GameEvent {
   Kind = EyelessDogRules.GrabEvent, Client = dog.NetworkObjectId, Item = drone.Id,
   Position = dog.transform.position
  });
  if (drone.Pilot != ulong.MaxValue)
   Tell(drone.Pilot, "An eyeless dog has the drone in its jaws!");
  Info($"Eyeless dog {dog.NetworkObjectId} grabbed drone {drone.Id}");
  BroadcastFleet();
 }
 void TickDogHold(ulong id, DogHold hold) {
  MouthDogAI dog = hold.Dog;
  // If the drone has left Fleet, the hold is released without a drone or dog.
  if (!Fleet.TryGetValue(id, out DroneState drone)) {
   LetGoOfDrone(id, null, null, false);
   return;
  }
  // The hold lasts only while the dog is alive, spawned, not stunned and in its killing state.
  // Once Shaken accepts the time held, the dog lets go with true.
  bool holding = DogsOn && Flying(drone) && dog && dog.IsSpawned && !dog.isEnemyDead
   && dog.stunNormalizedTimer <= 0f && DogKilling(dog);
  if (!holding) {
   LetGoOfDrone(id, drone, dog, false);
   return;
  }
  if (EyelessDogRules.Shaken(Time.time - hold.Since)) LetGoOfDrone(id, drone, dog, true);
 }
}

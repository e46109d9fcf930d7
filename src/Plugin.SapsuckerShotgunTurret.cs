/*
 * Lets drones be hunted, shot and hit by the game's hazards: giant sapsuckers chasing a drone that
 * carries their egg, shotguns fired by players or nutcrackers, the drone's own shotgun, shovel
 * swings and turrets. It also handles issuing and reclaiming the pilot tablet and drives the
 * thermal camera. The server decides each outcome, tracks its own state in birdChases, turretLost
 * and nextShovel, applies damage through DamageDrone and broadcasts GameEvents. The Apply handlers
 * copy those events into SapsuckerHunts and TurretAims, which any peer can then read to animate
 * birds and aim turrets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UtilityDrone;

public sealed partial class Plugin : BaseUnityPlugin
{

  /// <summary>
  /// Starts a hunt only on the server, for a bird this peer owns that is not already in birdChases.
  /// The bird must be alive, unstunned and not already in behaviour state 2, and it must see a
  /// drone that EggThief returns and that is attackable. Any exception is reported once, through
  /// the sapsuckerReported flag; later failures are silent.
  /// </summary>
  internal void SapsuckerWatching(GiantKiwiAI bird)
  {
    if (!Server || !bird || !bird.IsSpawned || !bird.IsOwner || birdChases.ContainsKey(bird)) return;
    try
    {
      if (!SapsuckersOn || !HealthRules.Enabled || bird.isEnemyDead || bird.stunNormalizedTimer > 0 || bird.currentBehaviourStateIndex == 2) return;
      var drone = EggThief(bird);
      if (drone == null || !Attackable(drone) || !EnemySees(bird, drone, SapsuckerRules.Sees)) return;
      birdChases[bird] = new BirdChase { Drone = drone.Id, Seen = Time.time };
      bird.Screech(true, true);
      bird.SwitchToBehaviourState(2);
      Emit(new GameEvent { Kind = SapsuckerRules.HuntEvent, Client = bird.NetworkObjectId, Item = drone.Id, Position = bird.transform.position });
      // A pilot of ulong.MaxValue is skipped, so only a drone with a pilot set sends this message.
      if (drone.Pilot != ulong.MaxValue) Tell(drone.Pilot, "A giant sapsucker wants its egg back!");
      Info($"Sapsucker {bird.NetworkObjectId} saw drone {drone.Id} carrying its egg and is attacking it");
    }
    catch (Exception e)
    {
      if (!sapsuckerReported) Report("Sapsucker drone watch failed", e);
      sapsuckerReported = true;
    }
  }

  /// <summary>
  /// Remove returning false makes a repeated call a no-op, so each hunt emits only one end event.
  /// With calm set, a living bird still in state 2 goes back to state 0. A destroyed bird is still
  /// announced, with client id 0.
  /// </summary>
  void EndBirdHunt(GiantKiwiAI bird, bool calm)
  {
    if (!birdChases.Remove(bird)) return;
    if (calm && bird && !bird.isEnemyDead && bird.currentBehaviourStateIndex == 2) bird.SwitchToBehaviourState(0);
    Emit(new GameEvent { Kind = SapsuckerRules.HuntEndEvent, Client = bird ? bird.NetworkObjectId : 0 });
  }

  /// <summary>
  /// Any event kind other than the hunt event removes the bird's entry, so this one handler covers
  /// both start and end events, keyed by the bird's network id.
  /// </summary>
  void ApplySapsucker(GameEvent e)
  {
    if (e.Kind == SapsuckerRules.HuntEvent) SapsuckerHunts[e.Client] = e.Item;
    else SapsuckerHunts.Remove(e.Client);
  }

  /// <summary>
  /// Has no Server check, so it can run on any peer using the mirrored SapsuckerHunts. While the
  /// bird is in state 2 and not paused, it sets the attack flag and the animator's Attacking bool.
  /// The bird attacks only when it is unstunned and SapsuckerRules.Attacking accepts its distance
  /// to the drone. While paused, the flag is left as it was.
  /// </summary>
  internal void SapsuckerAttacking(GiantKiwiAI bird)
  {
    if (!bird || !bird.IsSpawned || bird.isEnemyDead || !SapsuckerHunts.TryGetValue(bird.NetworkObjectId, out var id) || !Fleet.TryGetValue(id, out var s)) return;
    if (bird.currentBehaviourStateIndex != 2 || BirdPause.Invoke(bird) > 0) return;
    bool attacking = bird.stunNormalizedTimer <= 0 && SapsuckerRules.Attacking(Vector3.Distance(bird.transform.position, s.Position));
    BirdAttacking.Invoke(bird) = attacking;
    if (bird.creatureAnimator) bird.creatureAnimator.SetBool("Attacking", attacking);
  }

  /// <summary>
  /// Server only, and it needs the attack flag that SapsuckerAttacking set. Reach is measured from
  /// a point one unit in front of the bird, using the horizontal gap plus the vertical height.
  /// Example: a bird at the origin facing +z and a drone at (0,2,3) give a gap of (0,2,2),
  /// flattened to (0,0,2), so 2 m, with a height of 2.
  /// </summary>
  internal void SapsuckerPecked(GiantKiwiAI bird)
  {
    if (!Server || !bird || bird.isEnemyDead || !birdChases.TryGetValue(bird, out var hunt) || !BirdAttacking.Invoke(bird)) return;
    if (!Fleet.TryGetValue(hunt.Drone, out var s) || !Attackable(s)) return;
    Vector3 gap = s.Position - (bird.transform.position + bird.transform.forward);
    float height = s.Position.y - bird.transform.position.y;
    gap.y = 0;
    if (!SapsuckerRules.InReach(gap.magnitude, height) || !DamageDrone(s.Id, SapsuckerRules.PeckDamage)) return;
    Info($"Sapsucker {bird.NetworkObjectId} pecked drone {s.Id}");
    // The egg falls loose only once this peck has left the drone wrecked.
    if (HealthRules.Wrecked(s.Health)) KnockEggLoose(bird, s);
  }

  /// <summary>
  /// Clients keep no chases. The server ends hunts for destroyed or dead birds without calming
  /// them. The ToList copy is needed because EndBirdHunt removes keys from the dictionary being
  /// filtered.
  /// </summary>
  void TickSapsuckers()
  {
    if (!Server) { birdChases.Clear(); return; }
    if (birdChases.Count == 0) return;
    foreach (var bird in birdChases.Keys.Where(b => !b || b.isEnemyDead).ToList()) EndBirdHunt(bird, false);
  }

  /// <summary>
  /// Server only, for a gun held by a player or by an enemy. A non-finite muzzle or aim, or an aim
  /// whose squared length is under 0.000001, is ignored. Each drone that can take damage is checked
  /// against the cone by angle and distance, gets damage that falls off with distance, and must
  /// have an unblocked line from the muzzle. The mask falls back to -5 when StartOfRound is
  /// missing.
  /// </summary>
  internal void ShotgunFired(ShotgunItem gun, Vector3 muzzle, Vector3 forward)
  {
    if (!Server || !gun) return;
    bool held = gun.isHeld && gun.playerHeldBy;
    if (!held && !gun.isHeldByEnemy) return;
    string who = held ? gun.playerHeldBy.playerUsername : "a nutcracker";
    if (!Finite(muzzle) || !Finite(forward) || forward.sqrMagnitude < 0.000001f) return;
    forward.Normalize();
    int mask = StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
    foreach (var s in Fleet.Values.ToList())
    {
      if (!HealthRules.CanTakeDamage(s.Deployed, s.Docked, s.Returning, s.Rebuild)) continue;
      Vector3 between = s.Position - muzzle;
      float distance = between.magnitude;
      if (!HealthRules.InShotgunCone(Vector3.Angle(forward, between), distance)) continue;
      float damage = HealthRules.ShotgunDamage(distance);
      if (damage <= 0 || !ClearShot(muzzle, s.Position, Item(s.Id), mask) || !DamageDrone(s.Id, damage)) continue;
      Info($"Drone {s.Id} shot by {who} from {distance:0.0} m: {damage:0} damage, {s.Health:0} health left");
    }
  }

  static bool Finite(Vector3 v) => Rules.Finite(v.x) && Rules.Finite(v.y) && Rules.Finite(v.z);

  /// <summary>
  /// Casts along the segment from muzzle to target, ignoring triggers. Any collider outside the
  /// drone item's hierarchy blocks the shot, and with no drone item every hit blocks. If nothing is
  /// hit, the shot is clear.
  /// </summary>
  static bool ClearShot(Vector3 muzzle, Vector3 target, GrabbableObject drone, int mask)
  {
    // every collider the shot passes must belong to the drone it is meant to hit
    foreach (var hit in Physics.RaycastAll(muzzle, target - muzzle, Vector3.Distance(muzzle, target), mask, QueryTriggerInteraction.Ignore))
      if (hit.collider && (!drone || !hit.collider.transform.IsChildOf(drone.transform))) return false;
    return true;
  }

  /// <summary>
  /// Keeps the order of state.Cargo, so the first qualifying shell comes first. Shells that are
  /// held, unspawned or listed in pendingDeposits are dropped.
  /// </summary>
  GrabbableObject[] ShotgunCargo(DroneState state) => state.Cargo.Select(Item).Where(shell => shell && !shell.isHeld && !shell.isHeldByEnemy &&
    shell.NetworkObject && shell.NetworkObject.IsSpawned && !pendingDeposits.ContainsKey(shell.NetworkObjectId) &&
    DroneShotgun.IsShell(shell)).ToArray();

  /// <summary>
  /// Server-side recount of shells for each drone, which also clears ReloadingShotgun on every one
  /// of them.
  /// </summary>
  void RefreshShotgunAmmoCounts()
  {
    if (!Server) return;
    foreach (var state in Fleet.Values)
    {
      state.ReloadingShotgun = false;
      state.Shells = ShotgunCargo(state).Length;
    }
  }

  /// <summary>
  /// Measured against PoseClock, the same clock FireShotgun uses to set ShotgunReadyAt.
  /// </summary>
  internal float ShotgunReloadRemaining(DroneState state) => ShotgunRules.ReloadRemaining(state.ShotgunReadyAt, PoseClock);

  /// <summary>
  /// Runs in this order: cooldown check, recount of shells, CanFire, a ready shotgun marker, aim,
  /// then despawn of the first shell. Only after that are cargo, weight, visuals, cooldown and
  /// charge updated. Then the event is emitted, damage is applied, noise is made and the fleet is
  /// broadcast.
  /// </summary>
  void FireShotgun(DroneState state, Runtime runtime, ulong sender)
  {
    if (ShotgunReloadRemaining(state) > 0) return;
    var rounds = ShotgunCargo(state);
    state.Shells = rounds.Length;
    if (!ShotgunRules.CanFire(Appearance.Modules, state.Mode, state.Shells, state.Deployed, state.Returning, false, state.Charge) || state.Busy) return;
    var marker = Marker(state.Id);
    if (!marker || !DroneShotgun.For(marker).EnsureReady()) return;
    DroneShotgun.Aim(state.Position, state.Yaw, state.Pitch, out var muzzle, out var forward, out _);
    var shell = rounds[0].NetworkObject;
    ulong shellId = shell.NetworkObjectId;
    try { shell.Despawn(); }
    catch (Exception e) { Report("Drone shotgun shell consumption failed", e); }
    // If the shell is still spawned after the despawn attempt, the method returns before cargo,
    // cooldown or charge change, so the failed shot costs nothing.
    if (shell && shell.IsSpawned) return;
    state.Cargo = state.Cargo.Where(cargoId => cargoId != shellId).ToArray();
    // Counts from the list taken before the despawn. Three usable shells leave 2.
    state.Shells = rounds.Length - 1;
    RefreshCargoWeight(state);
    cargoVisuals.Refresh(CargoIds(), Item);
    state.ShotgunReadyAt = PoseClock + ShotgunRules.FireInterval;
    state.Charge = Spend(state.Charge, ShotgunRules.AfterShot(state.Charge));
    Emit(new GameEvent { Kind = 15, Item = state.Id, Client = sender, Epoch = state.Epoch,
      Position = muzzle, Direction = forward, Inside = state.Inside, InShip = InShip(state.Position) });
    ApplyShotgunDamage(muzzle, forward, state.Id);
    if (RoundManager.Instance) RoundManager.Instance.PlayAudibleNoise(muzzle, 70f, 1, 0, InShip(muzzle));
    BroadcastFleet();
  }

  /// <summary>
  /// Server only. Gathers every collider within Range, across all layers and including triggers,
  /// and resolves each one to a parent enemy or player. The hash sets make sure each target is hurt
  /// once even when it owns several colliders. Enemies are hit directly on the server. Player
  /// damage is sent as event 16, with the amount cast to ulong in Item.
  /// </summary>
  void ApplyShotgunDamage(Vector3 origin, Vector3 direction, ulong drone)
  {
    if (!Server) return;
    var enemies = new HashSet<EnemyAI>();
    var players = new HashSet<PlayerControllerB>();
    int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
    foreach (var collider in Physics.OverlapSphere(origin, ShotgunRules.Range, ~0, QueryTriggerInteraction.Collide))
    {
      var enemy = collider.GetComponentInParent<EnemyAI>();
      var player = collider.GetComponentInParent<PlayerControllerB>();
      // && binds tighter than ||, so this asks whether the collider has a living, unhit enemy or a
      // living, controlled, unhit player.
      if (enemy && !enemy.isEnemyDead && !enemies.Contains(enemy) ||
        player && !player.isPlayerDead && player.isPlayerControlled && !players.Contains(player))
      {
        // Projects the collider's centre onto the shot line and clamps the result to the range. A
        // centre behind the muzzle projects to a negative value, which is clamped to 0, so the
        // muzzle itself becomes the reference point.
        float along = Mathf.Clamp(Vector3.Dot(collider.bounds.center - origin, direction), 0, ShotgunRules.Range);
        var center = origin + direction * along;
        // A non-convex MeshCollider falls back to its bounds, because Unity's
        // Collider.ClosestPoint only supports convex mesh colliders.
        var point = collider is MeshCollider { convex: false } ? collider.bounds.ClosestPoint(center) : collider.ClosestPoint(center);
        var offset = point - origin;
        float distance = offset.magnitude;
        if (!ShotgunRules.InSpread(distance, Vector3.Angle(direction, offset)) || Physics.Linecast(origin, point, mask, QueryTriggerInteraction.Ignore)) continue;
        try
        {
          // When one collider has both an enemy and a player above it, the enemy branch is tried
          // first.
          if (enemy && !enemy.isEnemyDead && enemies.Add(enemy))
          {
            enemy.HitEnemyOnLocalClient(ShotgunRules.EnemyDamage(distance), direction, null, true, -1);
            DroneHurtEnemy(enemy, drone);
          }
          else if (player && !player.isPlayerDead && player.isPlayerControlled && players.Add(player))
            Emit(new GameEvent { Kind = 16, Client = PlayerIds.IdOf(player),
              Item = (ulong)ShotgunRules.PlayerDamage(distance), Position = origin, Direction = direction });
        }
        catch (Exception e) { Report("Drone shotgun target could not be hit", e); }
      }
    }
  }

  /// <summary>
  /// Runs on the swinging client. It sweeps a line from a point 0.35 to the left of the camera,
  /// along the view, up to ShovelSweep. It picks the drone closest to the camera that is within
  /// catch distance of that line and has a clear line from the camera. Only the direction is sent,
  /// so the server rechecks the hit in ShovelHit.
  /// </summary>
  internal void ShovelSwung(Shovel shovel)
  {
    var player = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
    if (!shovel || !shovel.IsOwner || !player || player.isPlayerDead || !player.gameplayCamera) return;
    var camera = player.gameplayCamera.transform;
    var origin = camera.position - camera.right * 0.35f;
    var forward = camera.forward;
    int mask = StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
    DroneState target = null;
    float best = float.MaxValue;
    foreach (var s in Fleet.Values)
    {
      if (!HealthRules.CanTakeDamage(s.Deployed, s.Docked, s.Returning, s.Rebuild)) continue;
      var position = new Vector3(s.Position.x, s.Position.y, s.Position.z);
      // Example: a drone 1 m right of the camera and 2 m ahead sits at (1.35,0,2) from the shifted
      // origin. That gives along = 2 if ShovelSweep allows it, and a distance of 1.35 from the
      // line.
      float along = Mathf.Clamp(Vector3.Dot(position - origin, forward), 0, HealthRules.ShovelSweep);
      if (!HealthRules.ShovelCatches(Vector3.Distance(origin + forward * along, position)) ||
        !ClearShot(camera.position, position, Item(s.Id), mask)) continue;
      float distance = Vector3.Distance(camera.position, position);
      if (distance >= best) continue;
      target = s;
      best = distance;
    }
    if (target == null) return;
    Submit(new Command { Op = 21, Drone = target.Id, X = forward.x, Y = forward.y, Z = forward.z });
  }

  /// <summary>
  /// Server-side validation: the player must hold a shovel, the drone must be within ShovelReach of
  /// the camera, and a per-sender cooldown on unscaled time must have passed. The knockback and the
  /// hit event happen even when DamageDrone reports no damage.
  /// </summary>
  void ShovelHit(DroneState s, Runtime runtime, PlayerControllerB player, ulong sender, Vector3 direction)
  {
    if (player.currentlyHeldObjectServer is not Shovel || !player.gameplayCamera) return;
    if (!HealthRules.CanTakeDamage(s.Deployed, s.Docked, s.Returning, s.Rebuild)) return;
    if (Vector3.Distance(player.gameplayCamera.transform.position, s.Position) > HealthRules.ShovelReach) return;
    float now = Time.unscaledTime;
    if (nextShovel.TryGetValue(sender, out var before) && now < before) return;
    nextShovel[sender] = now + HealthRules.ShovelCooldown;
    // A near-zero direction from the client is replaced with the vector from the camera to the
    // drone, so normalising still gives a usable push.
    if (direction.sqrMagnitude < 0.0001f) direction = s.Position - player.gameplayCamera.transform.position;
    direction = direction.normalized;
    runtime.Velocity += direction * HealthRules.ShovelKnock;
    if (DamageDrone(s.Id, HealthRules.ShovelDamage))
      Info($"Drone {s.Id} hit with a shovel by {player.playerUsername}: {HealthRules.Scaled(20):0} damage, {s.Health:0} health left");
    Emit(new GameEvent { Kind = HealthRules.ShovelHitEvent, Item = s.Id, Client = sender,
      Position = s.Position, Direction = direction, Inside = s.Inside });
  }

  /// <summary>
  /// Client-side effects for a shovel hit: bump, strike flash, knock and camera bump. Nothing
  /// happens when the drone has no marker here.
  /// </summary>
  void ApplyShovelHit(GameEvent e)
  {
    var marker = Marker(e.Item);
    if (!marker) return;
    DroneBump.Play(marker, 1);
    DroneDamage.For(marker).Strike();
    marker.Knock(e.Direction);
    View.Bump(e.Item, 1);
  }

  /// <summary>
  /// Each refusal is told only to the requesting player. There is one tablet at a time: the carrier
  /// is named, and a tablet that is already on its way blocks another. The new tablet spawns 0.9 up
  /// and 0.2 ahead of the player, parented to the elevator and flagged as in the ship. Its MadeAt
  /// gives the age that StepTablet checks, and the requester owns it.
  /// </summary>
  void IssueTablet(PlayerControllerB player, ulong sender)
  {
    if (!DroneStation.IsOwned) { Tell(sender, "Drone station is unavailable."); return; }
    if (!player.isInHangarShipRoom) { Tell(sender, "Take the pilot tablet from the drone station."); return; }
    var carried = PilotTabletItem.Carried;
    if (carried != null) { Tell(sender, carried.playerHeldBy == player ? "You already have the pilot tablet." : TabletRules.TakenBy(carried.playerHeldBy.playerUsername)); return; }
    if (PilotTabletItem.OnItsWay) { Tell(sender, "The pilot tablet is on its way."); return; }
    string blocked = PilotTabletItem.NoRoom(player);
    if (blocked != null) { Tell(sender, blocked); return; }
    var start = StartOfRound.Instance;
    var at = player.transform.position + Vector3.up * 0.9f + player.transform.forward * 0.2f;
    var spawned = Instantiate(PilotTabletItem.Prefab, at, Quaternion.identity, start.elevatorTransform);
    spawned.SetActive(true);
    var tablet = spawned.GetComponent<PilotTabletItem>();
    tablet.MadeAt = Time.unscaledTime;
    tablet.isInShipRoom = tablet.isInElevator = true;
    spawned.GetComponent<NetworkObject>().SpawnWithOwnership(sender);
  }

  /// <summary>
  /// Throttled to one pass per CheckSeconds. While a tablet is carried, every other tablet is
  /// removed. With none carried, TakeBack decides from whether the tablet is carried now, whether
  /// it was ever held, and its age.
  /// </summary>
  void StepTablet()
  {
    if (Time.unscaledTime < nextTabletCheck) return;
    nextTabletCheck = Time.unscaledTime + TabletRules.CheckSeconds;
    var carried = PilotTabletItem.Carried;
    foreach (var tablet in PilotTabletItem.All.ToList())
      if (tablet != carried && (carried != null || TabletRules.TakeBack(tablet.CarriedNow, tablet.EverHeld, Time.unscaledTime - tablet.MadeAt)))
        TakeBackTablet(tablet);
  }

  /// <summary>
  /// A spawned tablet is despawned over the network; otherwise the local object is destroyed.
  /// </summary>
  static void TakeBackTablet(PilotTabletItem tablet)
  {
    var network = tablet ? tablet.NetworkObject : null;
    if (network && network.IsSpawned) network.Despawn();
    else if (tablet) UnityEngine.Object.Destroy(tablet.gameObject);
  }

  /// <summary>
  /// The thermal effect is on for each drone while the module is fitted and its modules are not
  /// off. The render camera and target are passed only while the view is active on a drone that has
  /// charge; otherwise they are null and zero.
  /// </summary>
  void TickThermal()
  {
    bool camera = ModuleRules.Has(Appearance.Modules, ModuleRules.ThermalMode);
    foreach (var s in Fleet.Values)
    {
      bool on = camera && !ModulesOff(s);
      var marker = Marker(s.Id);
      if (marker) DroneThermal.For(marker).Tick(on);
    }
    Camera render = null;
    var target = Vector3.zero;
    if (camera && View.Active && Fleet.TryGetValue(View.Drone, out var look) && look.Charge > 0)
    {
      render = View.RenderCamera;
      var pose = RenderPose(look);
      target = new Vector3(pose.X, pose.Y, pose.Z);
    }
    thermal.Tick(render, target);
  }

  /// <summary>
  /// A snapshot taken before the turret updates, so that TurretStep can detect changes in mode and
  /// timer. A missing turret gives the default snapshot.
  /// </summary>
  internal static TurretBefore Before(Turret turret) => !turret ? default : new TurretBefore
  {
    Mode = (int)turret.turretMode, Beat = TurretBeat.Invoke(turret), Entering = TurretEntering.Invoke(turret)
  };

  /// <summary>
  /// Every peer turns turrets toward drones listed in TurretAims; only the server runs TurretStep.
  /// Failures are reported once, through trapsReported.
  /// </summary>
  internal void TurretUpdated(Turret turret, TurretBefore before)
  {
    if (!HealthRules.Enabled || !turret || !turret.IsSpawned) return;
    try
    {
      ulong id = turret.NetworkObjectId;
      if (TurretAims.TryGetValue(id, out var shown) && Fleet.TryGetValue(shown, out var aim)) AimTurret(turret, aim);
      if (Server) TurretStep(turret, id, before);
    }
    catch (Exception e) { if (!trapsReported) Report("Turret drone aim failed", e); trapsReported = true; }
  }

  /// <summary>
  /// Uses the mask without the default layer, unlike the shotgun mask, and falls back to -5.
  /// </summary>
  static int TurretWalls => StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMask : -5;

  /// <summary>
  /// Turns the compass only when the mode value is 1 or 2 and the turret can see the drone.
  /// </summary>
  void AimTurret(Turret turret, DroneState drone)
  {
    var mode = (int)turret.turretMode;
    if (mode is not (1 or 2)) return;
    if (TurretSees(turret, drone) && turret.turnTowardsObjectCompass) turret.turnTowardsObjectCompass.LookAt(drone.Position);
  }

  /// <summary>
  /// The drone must lie within rotationRange of the facing direction, measured from centerPoint,
  /// with a clear line from aimPoint.
  /// </summary>
  bool TurretSees(Turret turret, DroneState drone)
  {
    if (!turret.centerPoint || !turret.forwardFacingPos || !turret.aimPoint) return false;
    if (Vector3.Angle(drone.Position - turret.centerPoint.position, turret.forwardFacingPos.forward) > turret.rotationRange) return false;
    return ClearShot(turret.aimPoint.position, drone.Position, Item(drone.Id), TurretWalls);
  }

  /// <summary>
  /// A volley is detected when the turret was firing, or berserk and not entering it, with its
  /// timer at or past FireGap, and the timer is now 0. Each drone in the fire cone with a clear
  /// line is then damaged. A turret already aimed at a drone is kept or released next. Otherwise it
  /// may spot a drone.
  /// </summary>
  void TurretStep(Turret turret, ulong id, TurretBefore before)
  {
    if ((before.Mode == (int)TurretMode.Firing ||
      before.Mode == (int)TurretMode.Berserk && !before.Entering) &&
      before.Beat >= TrapRules.FireGap && TurretBeat.Invoke(turret) == 0 && turret.aimPoint)
      foreach (var s in Fleet.Values.ToList())
      {
        if (!HealthRules.CanTakeDamage(s.Deployed, s.Docked, s.Returning, s.Rebuild)) continue;
        var gap = s.Position - turret.aimPoint.position;
        if (!TrapRules.InFire(gap.magnitude, Vector3.Angle(turret.aimPoint.forward, gap), turret.rotationRange) ||
          !ClearShot(turret.aimPoint.position, s.Position, Item(s.Id), TurretWalls)) continue;
        if (!DamageDrone(s.Id, TrapRules.TurretDamage)) continue;
        Info($"Drone {s.Id} shot by a turret from {gap.magnitude:0.0} m: {s.Health:0} health left");
      }
    int mode = (int)turret.turretMode;
    if (TurretAims.TryGetValue(id, out var drone))
    {
      bool firing = mode is (int)TurretMode.Charging or (int)TurretMode.Firing;
      if (!turret.turretActive || !firing || turret.targetPlayerWithRotation ||
        !Fleet.TryGetValue(drone, out var s) || !Huntable(s))
      { EndTurretAim(turret, id, turret.turretActive && firing && !turret.targetPlayerWithRotation); return; }
      bool see = TurretSees(turret, s);
      TurretSight.Invoke(turret) = see;
      // Unseen time builds up frame by frame and resets on sight. Three unseen frames of 0.02 s
      // give 0.06, and one frame where the turret sees the drone sets it back to 0.
      float lost = see ? 0 : (turretLost.TryGetValue(id, out var was) ? was : 0) + Time.deltaTime;
      turretLost[id] = lost;
      if (lost >= TrapRules.LoseSight) EndTurretAim(turret, id, true);
      return;
    }
    // Spotting runs only once per detection tick: the turret must be in Detection both before and
    // now, active, not targeting a player, and its timer must have just reset from at least 0.25.
    if (mode != (int)TurretMode.Detection || before.Mode != (int)TurretMode.Detection ||
      !turret.turretActive || turret.targetPlayerWithRotation ||
      before.Beat < 0.25f || TurretBeat.Invoke(turret) != 0) return;
    if (!turret.centerPoint || !turret.aimPoint || !turret.forwardFacingPos) return;
    foreach (var s in Fleet.Values.ToList())
    {
      if (!Huntable(s)) continue;
      var rel = s.Position - turret.centerPoint.position;
      var flatRel = new Vector3(rel.x, 0, rel.z);
      var flatAim = new Vector3(turret.aimPoint.forward.x, 0, turret.aimPoint.forward.z);
      // A side angle is measured on the horizontal plane. It is 0 when either flat vector is near
      // zero, so a drone straight above or below is not rejected by angle.
      float side = flatRel.sqrMagnitude > 0.0001f && flatAim.sqrMagnitude > 0.0001f ? Vector3.Angle(flatAim, flatRel) : 0;
      if (!TrapRules.Spots(rel.magnitude, side, Vector3.Angle(rel, turret.forwardFacingPos.forward), rel.y, turret.rotationRange) ||
        !ClearShot(turret.centerPoint.position, s.Position, Item(s.Id), TurretWalls)) continue;
      // The first drone that passes wins, and the scan stops.
      StartTurretAim(turret, id, s);
      return;
    }
  }

  /// <summary>
  /// Switches to Charging both locally and through the ClientRpc, and marks the drone as seen with
  /// the lost time at 0, so tracking starts from a fresh count.
  /// </summary>
  void StartTurretAim(Turret turret, ulong id, DroneState drone)
  {
    turretLost[id] = 0;
    TurretSight.Invoke(turret) = true;
    turret.turretMode = TurretMode.Charging;
    turret.SetToModeClientRpc((int)TurretMode.Charging);
    Emit(new GameEvent { Kind = TrapRules.TurretAimEvent, Client = id, Item = drone.Id, Position = turret.transform.position });
    Info($"Turret {id} spotted drone {drone.Id}");
  }

  /// <summary>
  /// The aim end event is emitted whether or not the turret is released.
  /// </summary>
  void EndTurretAim(Turret turret, ulong id, bool release)
  {
    turretLost.Remove(id);
    if (release) { turret.turretMode = TurretMode.Detection; turret.SetToModeClientRpc((int)TurretMode.Detection); }
    Emit(new GameEvent { Kind = TrapRules.TurretAimEndEvent, Client = id });
  }

  /// <summary>
  /// Any event other than the aim event removes the turret's entry, mirroring the server's aims by
  /// turret id.
  /// </summary>
  void ApplyTurretAim(GameEvent e)
  {
    if (e.Kind == TrapRules.TurretAimEvent) TurretAims[e.Client] = e.Item;
    else TurretAims.Remove(e.Client);
  }
}

/*
 * Physics queries for a drone, built on one collider filter. Ignored drops colliders that are
 * disabled, belong to the drone, sit under a transform whose name Rules.Detection matches, or are
 * carried or just-released cargo. Solid adds trigger and layer rules on top of Ignored, and
 * movement, aiming, zap checks, entrance travel and revive placement all use it. Door and entrance
 * lists are cached and rescanned at most every half second of unscaled time; ClearReleased empties
 * those caches and the released-cargo timers.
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
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Unity.Netcode;
using Dissonance;
namespace UtilityDrone
{
	internal static class World {
		/// <summary>
		/// releasedCargo maps a network object id to the unscaled time until which that item is
		/// still ignored. The scan times gate the two FindObjectsOfType caches.
		/// </summary>
		internal const float Radius = .34f; static readonly Dictionary<ulong, float> releasedCargo = new(); static DoorLock[] doors = Array.Empty<DoorLock>(); static float nextDoorScan; static EntranceTeleport[] entries = Array.Empty<EntranceTeleport>(); static float nextEntranceScan;
		/// <summary>
		/// Setting both scan times to zero makes the next DoorFor or EntranceTarget call rescan at
		/// once.
		/// </summary>
		internal static void ClearReleased() { releasedCargo.Clear(); doors = Array.Empty<DoorLock>(); nextDoorScan = 0; entries = Array.Empty<EntranceTeleport>(); nextEntranceScan = 0; }
		/// <summary>
		/// Eye raises the position by CameraHeight, then pushes it CameraForward along the full
		/// aim, pitch included, so looking down moves the eye forward and down.
		/// </summary>
		internal static Quaternion Aim(DroneState s) => Quaternion.Euler(s.Pitch, s.Yaw, 0); internal static Vector3 Eye(DroneState s) => s.Position + Vector3.up * DroneModel.CameraHeight + Aim(s) * Vector3.forward * DroneModel.CameraForward;
		/// <summary>
		/// The name check climbs the whole parent chain. A released item stays ignored only while
		/// the current time is before its stored expiry.
		/// </summary>
		internal static bool Ignored(Collider c, Transform drone = null) { if (!c || !c.enabled || drone && c.transform.IsChildOf(drone)) return true; for (Transform t = c.transform; t; t = t.parent) if (Rules.Detection(t.name)) return true; GrabbableObject g = c.GetComponentInParent<GrabbableObject>(); return g && (Plugin.Instance.IsCargo(g.NetworkObjectId) || releasedCargo.TryGetValue(g.NetworkObjectId, out float time) && Time.unscaledTime < time); }
		/// <summary>
		/// Triggers never count as solid, but a non-trigger collider that belongs to a door is
		/// solid whatever its layer. Other colliders are solid when the player layer collides with
		/// their layer. If no player layer can be found (negative), every remaining collider counts
		/// as solid.
		/// </summary>
		static bool Solid(Collider c, Transform drone) { if (Ignored(c, drone) || c.isTrigger) return false; if (DoorFor(c)) return true; PlayerControllerB p = Plugin.Instance.Local; int players = p && p.thisController ? p.thisController.gameObject.layer : LayerMask.NameToLayer("Players"); return players < 0 || !Physics.GetIgnoreLayerCollision(players, c.gameObject.layer); }
		/// <summary>
		/// The InteractTrigger fallback matches either of a door's two triggers against the cached
		/// door list.
		/// </summary>
		internal static DoorLock DoorFor(Collider c) { DoorLock d = c.GetComponentInParent<DoorLock>(); if (d) return d; InteractTrigger t = c.GetComponent<InteractTrigger>(); if (!t) return null; if (Time.unscaledTime >= nextDoorScan) { doors = UnityEngine.Object.FindObjectsOfType<DoorLock>(); nextDoorScan = Time.unscaledTime + .5f; } return doors.FirstOrDefault(x => x && (x.doorTrigger == t || x.doorTriggerB == t)); }
		/// <summary>
		/// Hits are walked nearest first with triggers included. The first door found wins, but any
		/// solid collider hit before it ends the search with no door.
		/// </summary>
		internal static DoorLock DoorTarget(DroneState s, Transform drone, float range = 3.5f) { foreach (RaycastHit h in Physics.SphereCastAll(Eye(s), .08f, Aim(s) * Vector3.forward, range, ~0, QueryTriggerInteraction.Collide).OrderBy(x => x.distance)) { if (Ignored(h.collider, drone)) continue; DoorLock d = DoorFor(h.collider); if (d) return d; if (Solid(h.collider, drone)) return null; } return null; }
		/// <summary>
		/// Reparenting keeps the world pose. The downward ray starts 0.1 above the drop point so a
		/// surface right at it still counts, and it skips the item and any other grabbable. With no
		/// hit within 30 units, the floor is 0.5 below. Fall positions are stored in parent-local
		/// space. Expired timers are pruned, then this item is ignored for 0.75 s so the drone does
		/// not collide with it as it falls.
		/// </summary>
		internal static void ReleaseCargo(GrabbableObject item, Vector3 position, bool inside, bool inShip) { Transform container = StartOfRound.Instance.propsContainer; if (container) item.transform.SetParent(container, true); item.parentObject = null; item.transform.position = position; item.isInFactory = inside; item.isInElevator = item.isInShipRoom = inShip; Vector3 floor = position + Vector3.down * .5f; RaycastHit h = Physics.RaycastAll(position + Vector3.up * .1f, Vector3.down, 30, ~0, QueryTriggerInteraction.Ignore).Where(x => !x.collider.transform.IsChildOf(item.transform) && !x.collider.GetComponentInParent<GrabbableObject>() && Solid(x.collider, null)).OrderBy(x => x.distance).FirstOrDefault(); if (h.collider) floor = h.point + Vector3.up * item.itemProperties.verticalOffset; Transform p = item.transform.parent; item.startFallingPosition = p ? p.InverseTransformPoint(position) : position; item.targetFloorPosition = p ? p.InverseTransformPoint(floor) : floor; item.fallTime = 0; item.hasHitGround = item.reachedFloorTarget = false; foreach (ulong stale in releasedCargo.Where(x => x.Value <= Time.unscaledTime).Select(x => x.Key).ToArray()) releasedCargo.Remove(stale); releasedCargo[item.NetworkObjectId] = Time.unscaledTime + .75f; }
		/// <summary>
		/// True when no solid collider overlaps a drone-sized sphere at the point.
		/// </summary>
		internal static bool Clear(Vector3 point, Transform drone) => !Physics.OverlapSphere(point, Radius, ~0, QueryTriggerInteraction.Ignore).Any(c => Solid(c, drone));
		/// <summary>
		/// A single slide with a 0.025 skin. Example: a 1-unit move that hits a wall at 0.4
		/// advances 0.375, and the other 0.625 is projected onto the wall plane. That remainder is
		/// cast once more and clipped at its first hit, with no further deflection. Hitting a wall
		/// head-on leaves no remainder, so the drone simply stops.
		/// </summary>
		internal static Vector3 Move(Vector3 start, Vector3 delta, Transform drone) { if (delta.sqrMagnitude < 1e-6f) return start; RaycastHit[] hits = Physics.SphereCastAll(start, Radius, delta.normalized, delta.magnitude + .025f, ~0, QueryTriggerInteraction.Ignore).Where(h => Solid(h.collider, drone)).OrderBy(h => h.distance).ToArray(); if (hits.Length == 0) return start + delta; Vector3 first = delta.normalized * Mathf.Max(0, hits[0].distance - .025f), remaining = Vector3.ProjectOnPlane(delta - first, hits[0].normal); if (remaining.sqrMagnitude < 1e-6f) return start + first; RaycastHit[] retry = Physics.SphereCastAll(start + first, Radius, remaining.normalized, remaining.magnitude + .025f, ~0, QueryTriggerInteraction.Ignore).Where(h => Solid(h.collider, drone)).OrderBy(h => h.distance).ToArray(); return start + first + (retry.Length == 0 ? remaining : remaining.normalized * Mathf.Max(0, retry[0].distance - .025f)); }
		/// <summary>
		/// Uses a 0.1-radius cast that includes triggers. In shockOnly mode it returns the first
		/// shockable hit and stops at anything solid. Otherwise it returns the first enemy
		/// collision collider, door, entrance, grabbable or solid hit, even when that hit is a
		/// trigger.
		/// </summary>
		internal static RaycastHit? Target(DroneState s, float range, Transform drone, bool shockOnly = false, Vector3? direction = null) { Vector3 o = Eye(s), d = direction ?? Aim(s) * Vector3.forward; float radius = .1f; foreach (RaycastHit h in Physics.SphereCastAll(o, radius, d, range, ~0, QueryTriggerInteraction.Collide).OrderBy(x => x.distance)) { Collider c = h.collider; if (Ignored(c, drone)) continue; if (shockOnly) { if (DroneZapGun.FromHit(c) != null) return h; if (Solid(c, drone)) return null; continue; } if (c.GetComponent<EnemyAICollisionDetect>() || c.GetComponentInParent<DoorLock>() || c.GetComponentInParent<EntranceTeleport>() || c.GetComponentInParent<GrabbableObject>() || Solid(c, drone)) return h; } return null; }
		/// <summary>
		/// The target passed as previous skips CanBeShocked, so a zap already under way can
		/// continue. The shock point must be finite, within 10.5 of the eye, and visible, and the
		/// target's own colliders do not block the line.
		/// </summary>
		internal static bool CanZap(DroneState state, Transform drone, IShockableWithGun target, ulong previous, out Vector3 point) { point = default; NetworkObject n = target.GetNetworkObject(); if (!n || !n.IsSpawned) return false; EnemyAI ai = n.GetComponentInChildren<EnemyAI>(); if (ai && ai.isEnemyDead) return false; if (n.NetworkObjectId != previous && !target.CanBeShocked()) return false; point = target.GetShockablePosition(); return Rules.Finite(point.x) && Rules.Finite(point.y) && Rules.Finite(point.z) && Vector3.Distance(Eye(state), point) <= 10.5f && Sight(Eye(state), point, drone, n.transform); }
		internal static IShockableWithGun ZapTarget(DroneState state, Transform drone, ulong previous, out Vector3 point) { point = default; RaycastHit? h = Target(state, 10, drone, true); if (!h.HasValue) return null; IShockableWithGun target = DroneZapGun.FromHit(h.Value.collider); return target != null && CanZap(state, drone, target, previous, out point) ? target : null; }
		/// <summary>
		/// Only the enemy currently being zapped bypasses CanBeShocked; the max value matches no
		/// id. A second cast toward the shock point must hit the same network object first.
		/// </summary>
		internal static bool CanAimZap(DroneState state, Transform drone, IShockableWithGun target, out Vector3 point) { if (!CanZap(state, drone, target, state.Zapping ? state.Enemy : ulong.MaxValue, out point)) return false; RaycastHit? h = Target(state, 10, drone, true, (point - Eye(state)).normalized); return h.HasValue && DroneZapGun.FromHit(h.Value.collider) is { } actual && actual.GetNetworkObject() == target.GetNetworkObject(); }
		/// <summary>
		/// Every hit along the line must be non-solid or belong to the target. With a null target,
		/// any solid hit blocks.
		/// </summary>
		internal static bool Sight(Vector3 from, Vector3 to, Transform drone, Transform target) { float distance = Vector3.Distance(from, to); return Physics.RaycastAll(from, to - from, distance, ~0, QueryTriggerInteraction.Ignore).All(h => !Solid(h.collider, drone) || target && h.collider.transform.IsChildOf(target)); }
		/// <summary>
		/// A candidate must have an isEntranceToBuilding flag that differs from s.Inside and be
		/// within 4 units. It must also be slightly ahead of the aim (dot above 0.05), have a
		/// partner with the same id and the opposite flag, and be visible 0.5 above its point. The
		/// nearest candidate is chosen.
		/// </summary>
		internal static EntranceTeleport EntranceTarget(DroneState s, Transform drone) { if (Time.unscaledTime >= nextEntranceScan) { entries = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>(); nextEntranceScan = Time.unscaledTime + .5f; } return entries.Where(e => e && e.entrancePoint && e.isEntranceToBuilding != s.Inside && Vector3.Distance(e.entrancePoint.position, s.Position) <= 4 && Vector3.Dot((e.entrancePoint.position + Vector3.up * .5f - Eye(s)).normalized, Aim(s) * Vector3.forward) > .05f && entries.Any(pair => pair && pair != e && pair.entrancePoint && pair.entranceId == e.entranceId && pair.isEntranceToBuilding != e.isEntranceToBuilding) && Sight(Eye(s), e.entrancePoint.position + Vector3.up * .5f, drone, e.transform)).OrderBy(e => Vector3.Distance(e.entrancePoint.position, s.Position)).FirstOrDefault(); }
		/// <summary>
		/// Depends on entries having just been refreshed by EntranceTarget. It tries 0.8 in front
		/// of the partner's point, then 0.8 behind it (yaw turned 180), then the point itself, each
		/// 0.65 up, and takes the first clear spot.
		/// </summary>
		internal static bool Entrance(DroneState s, Transform drone, out Vector3 destination, out float yaw, out bool inside) { destination = default; yaw = s.Yaw; inside = s.Inside; EntranceTeleport door = EntranceTarget(s, drone); if (!door) return false; EntranceTeleport target = entries.FirstOrDefault(e => e && e != door && e.entranceId == door.entranceId && e.isEntranceToBuilding != door.isEntranceToBuilding); if (!target || !target.entrancePoint) return false; foreach (float side in new[] { .8f, -.8f, 0 }) { Vector3 p = target.entrancePoint.position + Vector3.up * .65f + target.entrancePoint.forward * side; if (Clear(p, drone)) { destination = p; yaw = target.entrancePoint.eulerAngles.y + (side < 0 ? 180 : 0); inside = door.isEntranceToBuilding; return true; } } return false; }
		/// <summary>
		/// Picks the nearest available corpse whose first body part is within 5 units, in front of
		/// the aim (dot above 0.15), and in sight.
		/// </summary>
		internal static PlayerControllerB Body(DroneState s, Transform drone) { StartOfRound round = StartOfRound.Instance; return round ? round.allPlayerScripts.Where(p => p && Medical.Available(p) && !p.disconnectedMidGame && p.deadBody && p.deadBody.bodyParts is { Length: > 0 } && p.deadBody.bodyParts[0]).Where(p => Vector3.Distance(p.deadBody.bodyParts[0].position, s.Position) <= 5 && Vector3.Dot((p.deadBody.bodyParts[0].position - Eye(s)).normalized, Aim(s) * Vector3.forward) > .15f && Sight(Eye(s), p.deadBody.bodyParts[0].position, drone, p.deadBody.transform)).OrderBy(p => Vector3.Distance(p.deadBody.bodyParts[0].position, s.Position)).FirstOrDefault() : null; }
		/// <summary>
		/// For each offset, a ray drops 4 units from 1.5 above. The floor must face up (normal y of
		/// at least 0.7). A 0.3-radius capsule from 0.4 to 1.5 above the floor must be free, and a
		/// line at 0.6 height from the body must be unobstructed.
		/// </summary>
		internal static bool RevivePoint(Vector3 body, Transform corpse, out Vector3 result) { foreach (Vector3 offset in ReviveOffsets()) { Vector3 start = body + offset + Vector3.up * 1.5f; RaycastHit[] hits = Physics.RaycastAll(start, Vector3.down, 4, ~0, QueryTriggerInteraction.Ignore).Where(h => ReviveSolid(h.collider, corpse)).OrderBy(h => h.distance).ToArray(); if (hits.Length == 0 || hits[0].normal.y < .7f) continue; Vector3 p = hits[0].point + Vector3.up * .1f; if (Physics.OverlapCapsule(p + Vector3.up * .4f, p + Vector3.up * 1.5f, .3f, ~0, QueryTriggerInteraction.Ignore).Any(c => ReviveSolid(c, corpse))) continue; Vector3 a = body + Vector3.up * .6f, b = p + Vector3.up * .6f; if (!Physics.RaycastAll(a, b - a, Vector3.Distance(a, b), ~0, QueryTriggerInteraction.Ignore).Any(h => ReviveSolid(h.collider, corpse))) { result = p; return true; } } result = default; return false; }
		/// <summary>
		/// The corpse is passed to Solid in the drone's place, so the corpse's own colliders never
		/// block a revive point.
		/// </summary>
		static bool ReviveSolid(Collider c, Transform corpse) => !c.transform.IsChildOf(corpse) && !c.GetComponentInParent<GrabbableObject>() && Solid(c, corpse);
		/// <summary>
		/// Yields the centre first, then rings at 0.75, 1.5, 2.5 and 4 with 16 points each at 22.5°
		/// steps, 65 candidates nearest first.
		/// </summary>
		static IEnumerable<Vector3> ReviveOffsets() { yield return Vector3.zero; foreach (float radius in new[] { .75f, 1.5f, 2.5f, 4 }) for (int i = 0; i < 16; i++) { float angle = i * Mathf.PI / 8; yield return new(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius); } }
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Bounds = UnityEngine.Bounds;
using Debug = UnityEngine.Debug;
using Physics = UnityEngine.Physics;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;
using Random = UnityEngine.Random;

namespace UtilityDrone;

/// <summary>
/// The static buffers are reused by every call, so each result is read before the next query on the
/// same buffer.
/// </summary>
internal static class World
{
    // Items the drone just set down, ignored by its own checks until the stored time has passed.
    private static readonly Dictionary<ulong, float> releasedCargo = new();

    internal static VehicleController? CarriedCruiser;
    private static float nextDoorScan, nextEntranceScan, nextCruiserLog;
    private static DoorLock[] doors = Array.Empty<DoorLock>();
    private static EntranceTeleport[] entries = Array.Empty<EntranceTeleport>();
    private static MoldSpreadManager? mold;
    private static readonly List<CadaverGrowthAI> growths = new();
    private static float nextWeedScan;
    private static readonly List<VehicleController> vehicles = new();
    private static readonly Collider[] magnetHits = new Collider[256];
    private static float nextVehicleScan;
    private static readonly RaycastHit[] cameraHits = new RaycastHit[32];
    private static readonly Collider[] clearHits = new Collider[64];
    private static readonly RaycastHit[] moveHits = new RaycastHit[64];
    internal const float Radius = 0.34f;

    /// <summary>
    /// Clears every cache, not only released cargo. The zeroed timers make the next query rescan at
    /// once.
    /// </summary>
    internal static void ClearReleased()
    {
        releasedCargo.Clear();
        doors = Array.Empty<DoorLock>();
        entries = Array.Empty<EntranceTeleport>();
        growths.Clear();
        mold = null;
        vehicles.Clear();
        nextDoorScan = nextEntranceScan = nextWeedScan = nextVehicleScan = 0;
        TrapIndex.Reset();
    }

    /// <summary>
    /// No roll. A positive pitch tilts the view down, as Unity's Euler angles do.
    /// </summary>
    internal static Quaternion Aim(DroneState s) => Quaternion.Euler(s.Pitch, s.Yaw, 0f);
    internal static Vector3 Eye(DroneState s) => s.Position + Vector3.up * DroneModel.CameraHeight + Aim(s) * Vector3.forward * DroneModel.CameraForward;

    internal static bool Ignored(Collider c, Transform? drone = null)
    {
        if (c == null || !c.enabled || (drone && c.transform.IsChildOf(drone))) return true;
        // The carried cruiser moves with the drone.
        if (CarriedCruiser && PartOfCruiser(c, CarriedCruiser)) return true;
        // A matching name anywhere up the hierarchy hides the whole subtree.
        for (Transform? t = c.transform; t; t = t.parent) if (Rules.Detection(t.name)) return true;
        GrabbableObject? item = c.GetComponentInParent<GrabbableObject>();
        if (!item) return false;
        if (Plugin.Instance.IsCargo(item.NetworkObjectId)) return true;
        // Entries past their time stay in the dictionary until the next release, but the time
        // check makes them inert.
        return releasedCargo.TryGetValue(item.NetworkObjectId, out float until) && Time.unscaledTime < until;
    }

    // The cruiser's own colliders, its physics bodies, and anything under the vehicles container.
    private static bool PartOfCruiser(Collider c, VehicleController cruiser)
    {
        Transform t = c.transform;
        return c.attachedRigidbody == cruiser.mainRigidbody || t.IsChildOf(cruiser.transform) || t.IsChildOf(cruiser.ragdollPhysicsBody.transform) ||
            t.IsChildOf(cruiser.windwiperPhysicsBody1.transform) || t.IsChildOf(cruiser.windwiperPhysicsBody2.transform) ||
            ((bool)RoundManager.Instance && RoundManager.Instance.VehiclesContainer && t.IsChildOf(RoundManager.Instance.VehiclesContainer));
    }

    // Something the drone can actually run into: not ignored, not a trigger, and on a layer the
    // player collides with. Doors always count as solid.
    private static bool Solid(Collider c, Transform drone)
    {
        if (Ignored(c, drone) || c.isTrigger) return false;
        if (DoorFor(c)) return true;
        PlayerControllerB? me = Plugin.Instance.Local;
        // Falls back to the "Players" layer when there is no local controller. NameToLayer gives
        // -1 for an unknown name.
        int mine = me && me.thisController ? me.thisController.gameObject.layer : LayerMask.NameToLayer("Players");
        // With no known layer, every non-trigger collider counts as solid.
        return mine < 0 || !Physics.GetIgnoreLayerCollision(mine, c.gameObject.layer);
    }

    internal static DoorLock? DoorFor(Collider c)
    {
        DoorLock? door = c.GetComponentInParent<DoorLock>();
        if (door) return door;
        InteractTrigger? trigger = c.GetComponent<InteractTrigger>();
        if (!trigger) return null;
        // Only a trigger not under a DoorLock reaches this lookup. The scene scan is cached for
        // 0.5 s, so a door that appears in between is found on the next scan.
        if (Time.unscaledTime >= nextDoorScan) { doors = UnityEngine.Object.FindObjectsOfType<DoorLock>(); nextDoorScan = Time.unscaledTime + 0.5f; }
        // A door is matched through either of its two triggers.
        return doors.FirstOrDefault(d => d && (d.doorTrigger == trigger || d.doorTriggerB == trigger));
    }

    internal static DoorLock? DoorTarget(DroneState s, Transform drone, float range = Rules.DoorRange)
    {
        // Triggers are included because door triggers are triggers. The hits are sorted because
        // SphereCastAll returns them in no set order.
        foreach (RaycastHit hit in Physics.SphereCastAll(Eye(s), 0.08f, Aim(s) * Vector3.forward, range, ~0,
            QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
        {
            if (Ignored(hit.collider, drone)) continue;
            DoorLock? door = DoorFor(hit.collider);
            if (door) return door;
            if (Solid(hit.collider, drone)) return null;
        }

        return null;
    }

    // A cabinet is an interact trigger whose event calls TriggerAnimation on a toggling
    // AnimatedObjectTrigger.
    internal static AnimatedObjectTrigger? CabinetFor(Collider c)
    {
        InteractTrigger? trigger = c.GetComponent<InteractTrigger>();
        if (!trigger || !trigger.interactable || trigger.isLadder || trigger.specialCharacterAnimation || trigger.onInteract == null) return null;
        if (DoorFor(c)) return null;
        // Doors, switches and breaker boxes are not cabinets.
        if (Rules.SwitchTip(trigger.hoverTip)) return null;
        if (c.GetComponentInParent<BreakerBox>()) return null;
        StartOfRound? round = StartOfRound.Instance;
        bool aboard = round && round.elevatorTransform && c.transform.IsChildOf(round.elevatorTransform);
        for (int i = 0; i < trigger.onInteract.GetPersistentEventCount(); i++)
        {
            // The extra check also rejects a target Unity has already destroyed.
            if (trigger.onInteract.GetPersistentTarget(i) is not AnimatedObjectTrigger animated || !animated) continue;
            // Only toggling animations called through TriggerAnimation count.
            if (!animated.isBool || trigger.onInteract.GetPersistentMethodName(i) != nameof(AnimatedObjectTrigger.TriggerAnimation)) continue;
            // Only the closet doors count aboard the ship; elsewhere any cabinet is allowed.
            if (aboard && animated != round!.closetLeftDoor && animated != round.closetRightDoor) return null;
            return animated;
        }

        return null;
    }

    // Other mods' buttons, valves and terminals, for the yank rule below. Only what names itself
    // clearly as a press is taken; anything ambiguous stays out.
    internal static InteractTrigger? ModdedPressable(Collider c)
    {
        InteractTrigger? trigger = c.GetComponent<InteractTrigger>();
        if (!trigger || !trigger.interactable || trigger.isLadder || trigger.specialCharacterAnimation ||
            trigger.onInteract == null || string.IsNullOrEmpty(trigger.hoverTip)) return null;
        // The game's own doors and cabinets are never treated as modded ones.
        if (DoorFor(c) || CabinetFor(c)) return null;
        StartOfRound? round = StartOfRound.Instance;
        // Nothing aboard the ship counts as a modded pressable.
        if (round && round.elevatorTransform && c.transform.IsChildOf(round.elevatorTransform)) return null;
        // Held things and the game's own controls stay their own business.
        if (c.GetComponentInParent<GrabbableObject>() || c.GetComponentInParent<PlayerControllerB>() ||
            c.GetComponentInParent<EnemyAI>() || c.GetComponentInParent<EntranceTeleport>() ||
            c.GetComponentInParent<Terminal>() || c.GetComponentInParent<VehicleController>()) return null;
        return trigger;
    }

    internal static InteractTrigger? ModdedDoorFor(Collider c)
    {
        InteractTrigger? t = ModdedPressable(c);
        return t && Rules.DoorTip(t.hoverTip) ? t : null;
    }

    internal static InteractTrigger? ModdedCabinetFor(Collider c)
    {
        InteractTrigger? t = ModdedPressable(c);
        return t && Rules.CabinetTip(t.hoverTip) ? t : null;
    }

    // Shared by pressing doors and yanking cabinets: first solid thing along the ray, and whatever
    // it is wired to when there is one.
    internal static T? PressTarget<T>(DroneState s, Transform drone, float range, Func<Collider, T?> pick, out Vector3 point, out float distance) where T : Component
    {
        point = Vector3.zero;
        distance = float.MaxValue;
        // Cutoff for the search: once the first solid surface is met, hits up to 0.3 m beyond it
        // still count, so a trigger set just behind a cabinet face is found. With the first solid
        // hit at 1.2 m, hits up to 1.5 m are still tried.
        float answered = float.MaxValue;
        foreach (RaycastHit hit in Physics.SphereCastAll(Eye(s), 0.08f, Aim(s) * Vector3.forward, range, ~0,
            QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
        {
            // Anything a little past the first solid hit is behind it and stays out.
            if (hit.distance > answered) break;
            if (Ignored(hit.collider, drone)) continue;
            T? answer = pick(hit.collider);
            if (answer)
            {
                // Unity reports distance 0 and a zero point for a collider already overlapping at
                // the start of the cast, so the collider's centre is used then.
                point = hit.distance > 0f ? hit.point : hit.collider.bounds.center;
                distance = hit.distance;
                return answer;
            }

            if (answered == float.MaxValue && Solid(hit.collider, drone)) answered = hit.distance + 0.3f;
        }

        return null;
    }

    internal static InteractTrigger? YankableFor(Collider c)
    {
        // A game cabinet answers with its own trigger; otherwise the modded rule decides.
        return CabinetFor(c) ? c.GetComponent<InteractTrigger>() : ModdedCabinetFor(c);
    }

    internal static InteractTrigger? CabinetTarget(DroneState s, Transform drone, float range, out Vector3 point, out float distance) =>
        PressTarget(s, drone, range, YankableFor, out point, out distance);

    internal static InteractTrigger? ModdedDoorTarget(DroneState s, Transform drone) =>
        PressTarget(s, drone, Rules.DoorRange, ModdedDoorFor, out _, out _);

    // Puts an item the drone carried down where it was released and lets it fall to the ground.
    internal static void ReleaseCargo(GrabbableObject item, Vector3 position, bool inside, bool inShip, PlayerControllerB? dropper = null)
    {
        Transform props = StartOfRound.Instance.propsContainer;
        // Reparenting keeps the world pose; the position is then set explicitly anyway.
        if (props) item.transform.SetParent(props, true);
        item.parentObject = null;
        item.transform.position = position;
        item.isInFactory = inside;
        // Whether it now counts as being in the ship.
        Plugin.Instance.SetShipState(item, inShip, dropper);

        // Falls to the first solid ground below the release point.
        Vector3 top = position + Vector3.down * 0.5f;
        // The ray starts 0.1 m up so ground at the release height is still hit. The item's own
        // colliders and other items are not ground.
        RaycastHit onGround = Physics.RaycastAll(position + Vector3.up * 0.1f, Vector3.down, Rules.DropSearchDepth, ~0, QueryTriggerInteraction.Ignore)
            .Where(h => !h.collider.transform.IsChildOf(item.transform) && !h.collider.GetComponentInParent<GrabbableObject>() && Solid(h.collider, null))
            .OrderBy(h => h.distance).FirstOrDefault();
        if (onGround.collider) top = onGround.point + Vector3.up * item.itemProperties.verticalOffset;
        Transform? parent = item.transform.parent;
        // The fall points are kept relative to the new parent, or in world space when there is
        // none.
        item.startFallingPosition = parent ? parent.InverseTransformPoint(position) : position;
        item.targetFloorPosition = parent ? parent.InverseTransformPoint(top) : top;
        item.fallTime = 0f;
        item.hasHitGround = false;
        item.reachedFloorTarget = false;
        // Expired entries are pruned only here. ToArray is needed because removing from a
        // dictionary while enumerating it throws.
        foreach (ulong id in releasedCargo.Where(p => p.Value <= Time.unscaledTime).Select(p => p.Key).ToArray()) releasedCargo.Remove(id);
        // The drone's own checks skip the item for 0.75 s, so it is not instantly treated as an
        // obstacle or a target again.
        releasedCargo[item.NetworkObjectId] = Time.unscaledTime + 0.75f;
        try { item.EnableItemMeshes(true); }
        // Never silent.
        catch (Exception e) { Plugin.Instance.Report("Showing released cargo", e); }
    }

    // The lens pulls toward the body rather than through it.
    internal static Vector3 CameraPoint(Vector3 centre, Vector3 lens, Transform drone)
    {
        Vector3 offset = lens - centre;
        float distance = offset.magnitude;
        // With lens and centre at the same point there is no direction to cast along.
        if (distance < 0.0001f) return lens;
        Vector3 direction = offset / distance;
        int found = Physics.SphereCastNonAlloc(centre, Rules.CameraClearance, direction, cameraHits, distance, ~0, QueryTriggerInteraction.Ignore);
        float reach = distance;
        for (int i = 0; i < found; i++)
        {
            RaycastHit h = cameraHits[i];
            // Hits at distance 0 start inside the sphere and are skipped, as are non-solid ones.
            // The nearest remaining hit sets the reach.
            if (h.distance > 0f && h.distance < reach && h.collider && Solid(h.collider, drone)) reach = h.distance;
        }

        return centre + direction * Rules.CameraReach(reach, distance);
    }

    // Whether the drone's sphere fits at the point without overlapping anything solid.
    internal static bool Clear(Vector3 point, Transform drone)
    {
        int found = Physics.OverlapSphereNonAlloc(point, Radius, clearHits, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < found; i++) if (Solid(clearHits[i], drone)) return false;

        return true;
    }

    // The nearest solid thing the drone's sphere meets along the path. With ignoreTouching, what it
    // already overlaps at the start does not count.
    private static bool Sweep(Vector3 start, Vector3 direction, float distance, Transform drone, bool ignoreTouching, out RaycastHit nearest)
    {
        nearest = default;
        bool found = false;
        int hits = Physics.SphereCastNonAlloc(start, Radius, direction, moveHits, distance, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++)
        {
            RaycastHit h = moveHits[i];
            // With ignoreTouching, contacts at distance 0 overlap from the start and do not stop
            // the move.
            if (!Solid(h.collider, drone) || (ignoreTouching && h.distance <= 0f)) continue;
            if (found && h.distance >= nearest.distance) continue;
            nearest = h;
            found = true;
        }

        return found;
    }

    // Slides along whatever the body runs into, so driving into a corner goes nowhere instead of
    // straight through the wall.
    internal static Vector3 Move(Vector3 start, Vector3 delta, Transform drone, bool ignoreTouching = false)
    {
        // Moves under 1 mm do nothing.
        if (delta.sqrMagnitude < 0.000001f) return start;
        const float skin = 0.025f;
        // The cast reaches a skin past the move, so a surface just beyond the end point still
        // counts as met.
        if (!Sweep(start, delta.normalized, delta.magnitude + skin, drone, ignoreTouching, out RaycastHit first))
            return start + delta;
        // Stops a skin's width short of the surface. A 1 m move that meets a wall at 0.4 m travels
        // 0.375 m.
        Vector3 travel = delta.normalized * Mathf.Max(0f, first.distance - skin);
        // What the wall stopped is projected onto its surface, so the drone slides along it
        // instead of stopping dead. Driving into a wall at 45 degrees keeps the part of the move
        // that runs along the wall.
        Vector3 rest = Vector3.ProjectOnPlane(delta - travel, first.normal);
        if (rest.sqrMagnitude < 0.000001f) return start + travel;
        Vector3 at = start + travel;
        // Only one slide is tried. If the slide meets a second surface the drone stops short of
        // it, which is why a corner holds it in place.
        bool wedged = Sweep(at, rest.normalized, rest.magnitude + skin, drone, ignoreTouching, out RaycastHit second);

        return at + (wedged ? rest.normalized * Mathf.Max(0f, second.distance - skin) : rest);
    }

    // What the cone sees best, and whether it can be anything at all.
    internal static RaycastHit? Target(DroneState s, float range, Transform drone, bool shockOnly = false, Vector3? direction = null)
    {
        Vector3 origin = Eye(s);
        float radius = 0.1f;
        Vector3 fire = direction ?? Aim(s) * Vector3.forward;
        foreach (RaycastHit hit in Physics.SphereCastAll(origin, radius, fire, range, ~0, QueryTriggerInteraction.Collide)
            .OrderBy(h => h.distance))
        {
            Collider c = hit.collider;
            if (Ignored(c, drone)) continue;
            if (shockOnly)
            {
                // Only what the zap gun can shock counts as a hit.
                if (DroneZapGun.FromHit(c) != null) return hit;
                // Non-solid hits such as triggers are passed over; a solid one ends the search.
                if (!Solid(c, drone)) continue;
                // A real wall stops the search: nothing else the drone could zap is reachable.
                return null;
            }
            // Enemy hit boxes, doors, entrances and items count even when they are triggers.
            bool worth = c.GetComponent<EnemyAICollisionDetect>() || c.GetComponentInParent<DoorLock>() || c.GetComponentInParent<EntranceTeleport>() ||
                c.GetComponentInParent<GrabbableObject>() || Solid(c, drone);
            if (worth) return hit;
        }

        return null;
    }

    // Whether the zap gun can shock the target: spawned, alive, shockable (or the target already
    // held), within fifteen and a half metres and in plain sight.
    internal static bool CanZap(DroneState state, Transform drone, IShockableWithGun target, ulong previous, out Vector3 point)
    {
        point = Vector3.zero;
        NetworkObject obj = target.GetNetworkObject();
        if (!obj || !obj.IsSpawned) return false;
        EnemyAI? enemy = obj.GetComponentInChildren<EnemyAI>();
        if (enemy && enemy.isEnemyDead) return false;
        // A flea that can be yanked counts even when the game says it cannot be shocked.
        CentipedeAI? flea = ZappableFlea(obj);
        // The target already held is let through even when the game says it cannot be shocked, so
        // an ongoing zap is not dropped.
        if (obj.NetworkObjectId != previous && !target.CanBeShocked() && !flea) return false;
        point = target.GetShockablePosition();
        // A shock position that is NaN or infinite is rejected before any distance or ray uses it.
        if (!Rules.Finite(point.x) || !Rules.Finite(point.y) || !Rules.Finite(point.z)) return false;
        if (Vector3.Distance(Eye(state), point) > Rules.ZapPointRange) return false;
        return flea ? FleaInSight(Eye(state), point, drone, flea) : Sight(Eye(state), point, drone, obj.transform);
    }

    // The flea on this object, when there is one the plugin can yank.
    internal static CentipedeAI? ZappableFlea(NetworkObject? obj)
    {
        if (!obj) return null;
        CentipedeAI? flea = obj.GetComponentInChildren<CentipedeAI>();
        return flea != null && Plugin.Yankable(flea) ? flea : null;
    }

    // A flea and the player it clings to are one target, so neither blocks the line; anything else
    // along the way is still a wall.
    internal static bool FleaInSight(Vector3 from, Vector3 to, Transform drone, CentipedeAI flea)
    {
        PlayerControllerB? wearer = flea.clingingToPlayer;
        // Any solid hit that is neither the flea nor its wearer blocks, whatever its order along
        // the ray.
        RaycastHit[] hits = Physics.RaycastAll(from, to - from, Vector3.Distance(from, to), ~0, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit h in hits)
        {
            Collider c = h.collider;
            if (!Solid(c, drone)) continue;
            if (PartOfTarget(c, flea.transform, null)) continue;
            if (wearer && PartOfTarget(c, wearer.transform, wearer)) continue;
            return false;
        }

        return true;
    }

    // What a shot under the cone does: first lock-on target under the crosshair, otherwise the first
    // thing along the beam that can be zapped at all.
    internal static IShockableWithGun? ZapTarget(DroneState state, Transform drone, ulong previous, out Vector3 point)
    {
        point = Vector3.zero;
        // Crosshair first, limited to 15 m and to zappable things.
        RaycastHit? hit = Target(state, Rules.ZapRange, drone, true);
        IShockableWithGun? aimed = hit.HasValue ? DroneZapGun.FromHit(hit.Value.collider) : null;
        if (aimed != null && CanZap(state, drone, aimed, previous, out point)) return aimed;
        return ZapLockOn(state, drone, previous, out point);
    }

    // Among the spawned enemies: the shockable one closest to the middle of the cone. Nothing is
    // ever found through a wall.
    private static IShockableWithGun? ZapLockOn(DroneState state, Transform drone, ulong previous, out Vector3 point)
    {
        point = Vector3.zero;
        List<EnemyAI>? enemies = RoundManager.Instance ? RoundManager.Instance.SpawnedEnemies : null;
        if (enemies == null) return null;
        Vector3 eye = Eye(state);
        Vector3 aim = Aim(state) * Vector3.forward;
        IShockableWithGun? best = null;
        float closest = float.PositiveInfinity;
        foreach (EnemyAI enemy in enemies)
        {
            if (!enemy || enemy.isEnemyDead) continue;
            if (!Rules.WithinZapSearch((enemy.transform.position - eye).sqrMagnitude)) continue;
            IShockableWithGun? candidate = DroneZapGun.Resolve(enemy.gameObject, "");
            if (candidate == null) continue;
            NetworkObject? obj = candidate.GetNetworkObject();
            Vector3 where = candidate.GetShockablePosition();
            float off = Vector3.Angle(aim, where - eye);
            if (!Rules.InZapCone(off, Vector3.Distance(eye, where))) continue;
            // The target already held is preferred a little.
            if (obj && obj.NetworkObjectId == previous) off -= 3f;
            // The cheap angle check runs before CanZap and FirstAlong, which both cast rays.
            if (off >= closest || !CanZap(state, drone, candidate, previous, out Vector3 aim2)) continue;
            // Lock-on never reaches through a wall: what the beam would meet first has to be this body.
            if (!FirstAlong(state, drone, candidate, aim2)) continue;
            best = candidate;
            closest = off;
            point = aim2;
        }

        return best;
    }

    // Manual aim may keep the target it is already zapping even while it cannot be shocked.
    internal static bool CanAimZap(DroneState state, Transform drone, IShockableWithGun target, out Vector3 point)
    {
        // The exemption for the held target applies only while zapping; otherwise ulong.MaxValue
        // is passed as the previous id.
        return CanZap(state, drone, target, state.Zapping ? state.Enemy : ulong.MaxValue, out point) && FirstAlong(state, drone, target, point);
    }

    // Whether the target is the first shockable thing along the beam; a flea only needs a clear
    // line past itself and its host.
    private static bool FirstAlong(DroneState state, Transform drone, IShockableWithGun target, Vector3 point)
    {
        CentipedeAI? flea = ZappableFlea(target.GetNetworkObject());
        if (flea) return FleaInSight(Eye(state), point, drone, flea);
        // The beam is cast from the eye toward the target point, not along the crosshair, so it
        // tests what is really in the way of that shot.
        RaycastHit? beam = Target(state, Rules.ZapRange, drone, true, (point - Eye(state)).normalized);
        if (!beam.HasValue) return false;
        IShockableWithGun? first = DroneZapGun.FromHit(beam.Value.collider);
        // Network objects are compared, so any collider belonging to the target counts as reaching
        // it.
        return first != null && first.GetNetworkObject() == target.GetNetworkObject();
    }

    internal static bool Sight(Vector3 from, Vector3 to, Transform drone, Transform target) =>
        Blocker(from, to, drone, target) == null;

    // The nearest solid thing between the two points that is not part of the target.
    internal static Collider? Blocker(Vector3 from, Vector3 to, Transform drone, Transform target)
    {
        float distance = Vector3.Distance(from, to);
        RaycastHit[] hits = Physics.RaycastAll(from, to - from, distance, ~0, QueryTriggerInteraction.Ignore);
        PlayerControllerB? player = target ? target.GetComponent<PlayerControllerB>() : null;
        Collider? first = null;
        float nearest = float.PositiveInfinity;
        for (int i = 0; i < hits.Length; i++)
        {
            RaycastHit h = hits[i];
            if (h.distance >= nearest || !Solid(h.collider, drone) || PartOfTarget(h.collider, target, player)) continue;
            first = h.collider;
            nearest = h.distance;
        }

        return first;
    }

    // The target itself: its own colliders, and for a player anything they are holding.
    private static bool PartOfTarget(Collider c, Transform? target, PlayerControllerB? player)
    {
        if (!target) return false;
        // IsChildOf is also true for the target transform itself.
        if (c.transform.IsChildOf(target)) return true;
        if (!player) return false;
        if (c.GetComponentInParent<PlayerControllerB>() == player) return true;
        GrabbableObject? held = c.GetComponentInParent<GrabbableObject>();
        // For a player target, an item counts only while this player holds it.
        return held && held.isHeld && held.playerHeldBy == player;
    }

    // Drops a ping where the cone meets something solid, pushed a little off the surface so the
    // marker is never buried in the wall.
    internal static bool PingPoint(DroneState s, Transform drone, float range, out Vector3 point)
    {
        point = Vector3.zero;
        Vector3 origin = Eye(s);
        Vector3 direction = Aim(s) * Vector3.forward;
        float nearest = float.MaxValue;
        // RaycastAll returns hits unordered, so the nearest is tracked by hand.
        foreach (RaycastHit h in Physics.RaycastAll(origin, direction, range, ~0, QueryTriggerInteraction.Ignore))
        {
            if (h.distance >= nearest || !Solid(h.collider, drone)) continue;
            nearest = h.distance;
            // Pushed 0.3 m out along the surface normal.
            point = h.point + h.normal * PingRules.Lift;
        }

        // False when nothing solid was hit.
        return nearest < float.MaxValue && Rules.Finite(point.x) && Rules.Finite(point.y) && Rules.Finite(point.z);
    }

    // Chest height, so the needle points at the body rather than the toes.
    internal static Vector3 HealPoint(PlayerControllerB player) => player.transform.position + Vector3.up * HealRules.ChestHeight;

    // Nearest living player the cone points at, within range and in clear line of sight.
    internal static PlayerControllerB? NeedleTarget(DroneState s, Transform drone)
    {
        if (!StartOfRound.Instance) return null;
        Vector3 eye = Eye(s);
        Vector3 aim = Aim(s) * Vector3.forward;
        PlayerControllerB? best = null;
        float winner = float.PositiveInfinity;
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (!p || !p.isPlayerControlled || p.isPlayerDead || p.disconnectedMidGame) continue;
            // Several body heights are tried; the player's best height competes with everyone
            // else's.
            foreach (float height in NeedleRules.BodyHeights)
            {
                Vector3 point = p.transform.position + Vector3.up * height;
                Vector3 to = point - eye;
                float along = Vector3.Dot(to, aim);
                // Perpendicular distance from the aim line. A point 4 m away at 30 degrees off aim
                // is 2 m off.
                float off = Vector3.Cross(aim, to).magnitude;
                // Range is measured from the drone's position, aim from the eye.
                if (!NeedleRules.InRange(Vector3.Distance(s.Position, point)) || !NeedleRules.InAim(along, off)) continue;
                if (off >= winner || !Sight(eye, point, drone, p.transform)) continue;
                best = p;
                winner = off;
            }
        }

        return best;
    }

    internal static PlayerControllerB? HealTarget(DroneState s, Transform drone)
    {
        if (!StartOfRound.Instance) return null;
        Vector3 eye = Eye(s);
        Vector3 aim = Aim(s) * Vector3.forward;
        PlayerControllerB? best = null;
        float winner = float.PositiveInfinity;
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (!p || !p.isPlayerControlled || p.isPlayerDead || p.disconnectedMidGame) continue;
            // A needle on someone at full health is a wasted shot.
            if (HealRules.Full(p.health, PlayerHealthCap.For(p))) continue;
            Vector3 point = HealPoint(p);
            Vector3 to = point - eye;
            float along = Vector3.Dot(to, aim);
            float off = Vector3.Cross(aim, to).magnitude;
            if (!HealRules.InRange(Vector3.Distance(s.Position, point)) || !HealRules.InAim(along, off)) continue;
            if (off >= winner || !Sight(eye, point, drone, p.transform)) continue;
            best = p;
            winner = off;
        }

        return best;
    }

    /// <summary>
    /// The pilot cannot lift themselves.
    /// </summary>
    private static bool Liftable(PlayerControllerB player, ulong pilot) =>
        player && player.isPlayerControlled && !player.isPlayerDead && !player.disconnectedMidGame &&
        PlayerIds.IdOf(player) != pilot && !player.inSpecialInteractAnimation && !player.inAnimationWithEnemy;

    // A cruiser can be picked up only once spawned and outside its drop animation.
    private static bool Liftable(VehicleController cruiser) =>
        CanStayHeld(cruiser) && cruiser.hasBeenSpawned && !cruiser.inDropshipAnimation;

    // Also checked every frame a cruiser is carried: spawned, intact, not magneted to the ship and
    // with nobody inside.
    internal static bool CanStayHeld(VehicleController cruiser) =>
        cruiser && cruiser.NetworkObject && cruiser.NetworkObject.IsSpawned &&
        !cruiser.carDestroyed && !cruiser.magnetedToShip && !cruiser.currentDriver && !cruiser.currentPassenger;

    // A carried player has to stay alive, controlled and out of an enemy's animation.
    internal static bool CanStayHeld(PlayerControllerB player) =>
        player && player.isPlayerControlled && !player.isPlayerDead && !player.inAnimationWithEnemy;

    // Whether the drone hovers over the point closer than anything found so far.
    private static bool Hovering(DroneState s, Vector3 point, ref float closest)
    {
        float across = new Vector2(s.Position.x - point.x, s.Position.z - point.z).magnitude;
        float up = s.Position.y - point.y;
        // The score is horizontal plus vertical distance: 1 m across and 2 m below scores 3. Only
        // a strictly lower score wins, so on a tie the kind checked earlier keeps it.
        if (!MagnetRules.InHover(across, up) || across + up >= closest) return false;
        closest = across + up;
        return true;
    }

    // player, cruiser or body the drone hovers over, at most one; closest wins across all three kinds
    // so a cruiser parked out back never steals the beam from a player standing in front of it.
    internal static void MagnetTarget(DroneState s, Transform drone, out PlayerControllerB? player,
        out VehicleController? cruiser, out GrabbableObject? body)
    {
        player = null;
        cruiser = null;
        body = null;
        if (!StartOfRound.Instance) return;
        if (Time.unscaledTime >= nextVehicleScan)
        {
            // Vehicles are gathered within 6 m at most once a second. A cruiser that comes into
            // range between scans is not a candidate until the next one.
            nextVehicleScan = Time.unscaledTime + 1f;
            vehicles.Clear();
            // Triggers are included, and overlaps past the 256-slot buffer are not seen.
            int lots = Physics.OverlapSphereNonAlloc(s.Position, MagnetRules.SearchRange, magnetHits, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < lots; i++)
            {
                VehicleController? v = magnetHits[i] ? magnetHits[i].GetComponentInParent<VehicleController>() : null;
                if (v && !vehicles.Contains(v)) vehicles.Add(v);
            }
        }

        float closest = float.PositiveInfinity;
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (!Liftable(p, s.Pilot)) continue;
            // Aimed 2.3 m above the player's feet.
            Vector3 at = p.transform.position + Vector3.up * MagnetRules.PlayerHeight;
            // A copy is scored so that closest only moves once line of sight has also passed.
            float was = closest;
            if (!Hovering(s, at, ref was) || !Sight(s.Position, at, drone, p.transform)) continue;
            player = p;
            closest = was;
        }

        foreach (GrabbableObject item in Plugin.Instance.MagnetBodies())
        {
            DeadBodyInfo info = BodyPins.BodyOf(item);
            Vector3 at = BodyPins.Chest(info);
            float was = closest;
            if (!Hovering(s, at, ref was) || !Sight(s.Position, at, drone, info.transform)) continue;
            // Players, then bodies, then cruisers are scored against one shared closest. A later
            // kind wins only by being strictly closer and clears the others, so at most one output
            // is set.
            player = null;
            body = item;
            closest = was;
        }

        foreach (VehicleController v in vehicles)
        {
            if (!Liftable(v)) continue;
            // Scored at the point of the cruiser's bounds nearest the drone.
            Vector3 at = v.boundsCollider.ClosestPoint(s.Position);
            float was = closest;
            if (!Hovering(s, at, ref was) || !Sight(s.Position, at, drone, v.transform)) continue;
            player = null;
            body = null;
            cruiser = v;
            closest = was;
        }
    }

    // The cruiser is wide enough to go through what the single-point probes pass, so it is held back
    // at whatever has actually been cast against far enough to fit.
    internal static Vector3 LimitCruiser(Vector3 start, Vector3 end, VehicleController cruiser, Transform drone)
    {
        // Only climbing is left unchecked. Horizontal and downward parts of the move are cast with
        // the cruiser's box.
        Vector3 lift = Vector3.up * Mathf.Max(0f, end.y - start.y);
        Vector3 travel = end - start - lift;
        if (travel.sqrMagnitude < 0.000001f) return end;
        Bounds box = cruiser.boundsCollider.bounds;
        float reach = travel.magnitude;
        // The box is the world-aligned bounds shrunk to 90 percent, so surfaces the cruiser merely
        // touches do not stop it.
        RaycastHit[] hits = Physics.BoxCastAll(box.center, box.extents * 0.9f, travel.normalized, Quaternion.identity,
            reach + 0.05f, ~0, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit h in hits)
        {
            // Hits at distance 0 overlap the box from the start and are skipped, so a cruiser
            // already touching something can still move away from it.
            if (h.distance <= 0f || !Solid(h.collider, drone)) continue;
            // Held back 5 cm before the hit. A wall at 1.0 m allows 0.95 m of travel, and no hit
            // allows the full move.
            reach = Mathf.Min(reach, Mathf.Max(0f, h.distance - 0.05f));
            // Logs at most once every 2 s.
            if (Time.unscaledTime >= nextCruiserLog)
            {
                nextCruiserLog = Time.unscaledTime + 2f;
                Plugin.Instance.Info($"Magnet: carried cruiser stopped by {h.collider.name} on layer {LayerMask.LayerToName(h.collider.gameObject.layer)}, {h.distance:0.###} m ahead.");
            }
        }

        return start + lift + travel.normalized * reach;
    }

    // The point to aim at when hacking a trap.
    internal static Vector3 TrapPoint(NetworkBehaviour trap)
    {
        if (trap is Turret t && t.centerPoint) return t.centerPoint.position;
        if (trap is SpikeRoofTrap r && r.laserEye) return r.laserEye.position;
        // Devious traps have no anchor of their own, so the centre of their box is used.
        if (DeviousTraps.Is(trap)) return DeviousTraps.Centre(trap);
        return trap.transform.position + Vector3.up * 0.1f;
    }

    /// <summary>
    /// Anything that is not a Devious trap, a landmine or a turret is named a spike trap.
    /// </summary>
    internal static string TrapName(NetworkBehaviour trap) => DeviousTraps.Name(trap) ?? (trap is Landmine ? "LANDMINE" : trap is Turret ? "TURRET" : "SPIKE TRAP");

    internal static NetworkBehaviour? HackTarget(DroneState s, Transform drone)
    {
        var traps = TrapIndex.All();
        Vector3 eye = Eye(s);
        Vector3 aim = Aim(s) * Vector3.forward;
        NetworkBehaviour? best = null;
        float winner = float.PositiveInfinity;
        // Devious traps are aimed at by their box, everything else by its point.
        foreach (NetworkBehaviour trap in traps)
        {
            if (!trap || !trap.IsSpawned) continue;
            if (trap is Landmine m && m.hasExploded) continue;
            float from;
            float along;
            float off;
            Vector3 at;
            if (DeviousTraps.Is(trap))
            {
                if (!BigAim(s, trap, out from, out along, out off, out at)) continue;
            }
            else
            {
                at = TrapPoint(trap);
                Vector3 to = at - eye;
                from = Vector3.Distance(s.Position, at);
                along = Vector3.Dot(to, aim);
                off = Vector3.Cross(aim, to).magnitude;
            }

            // 0.6 m is the allowed miss between the aim line and the trap point.
            if (!HackRules.InReach(from, along, off, HackRules.AimRadius) || off >= winner || !Sight(eye, at, drone, trap.NetworkObject.transform)) continue;
            best = trap;
            winner = off;
        }

        return best;
    }

    // Aim at a trap's box: where the cone meets it, or else the box point nearest the cone.
    internal static bool BigAim(DroneState s, NetworkBehaviour trap, out float distance, out float along, out float miss, out Vector3 point)
    {
        distance = along = miss = float.PositiveInfinity;
        point = default;
        // Checked against the trap's root, squared to avoid a square root: more than 15 m away and
        // it is not aimed at.
        if ((trap.transform.position - s.Position).sqrMagnitude > HackRules.BigScan * HackRules.BigScan) return false;
        Vector3 eye = Eye(s);
        Vector3 aim = Aim(s) * Vector3.forward;
        Bounds box = DeviousTraps.Box(trap);
        distance = Vector3.Distance(s.Position, box.ClosestPoint(s.Position));
        // With the eye inside the box, the box centre is used and along is set positive so the
        // trap counts as ahead.
        if (box.Contains(eye))
        {
            point = box.center;
            along = 1f;
            miss = 0f;
            return true;
        }

        if (box.IntersectRay(new Ray(eye, aim), out float inside))
        {
            // 5 cm past where the ray enters, so the point lies inside the box.
            point = eye + aim * (inside + 0.05f);
            miss = 0f;
        }
        else
        {
            // The point on the forward ray nearest the box centre, clamped to start no further
            // back than the eye.
            Vector3 closestPoint = eye + aim * Mathf.Max(0f, Vector3.Dot(box.center - eye, aim));
            point = box.ClosestPoint(closestPoint);
            miss = Vector3.Distance(closestPoint, point);
        }

        along = Vector3.Dot(point - eye, aim);
        return true;
    }

    internal static float TrapDistance(NetworkBehaviour trap, Vector3 from) =>
        DeviousTraps.Is(trap) ? Vector3.Distance(from, DeviousTraps.Box(trap).ClosestPoint(from)) : Vector3.Distance(from, TrapPoint(trap));

    // A diagnostic for a hack that found no target: the figures for each Devious trap nearby, or how
    // many traps are known at all.
    internal static string HackMiss(DroneState s, Transform drone)
    {
        var lines = new List<string>();
        Vector3 eye = Eye(s);
        foreach (NetworkBehaviour trap in TrapIndex.All())
        {
            if (!trap || !DeviousTraps.Is(trap) || !BigAim(s, trap, out float dist, out float along, out float miss, out Vector3 pick)) continue;
            // The limits shown are fixed figures in the text.
            lines.Add($"{DeviousTraps.Name(trap)} {dist:0.0} m away (limit {10f}), crosshair off by {miss:0.00} m (limit {0.6f}), ahead {along > 0f}, in sight {Sight(eye, pick, drone, trap.NetworkObject.transform)}, spawned {trap.IsSpawned}");
        }

        return lines.Count > 0 ? string.Join("; ", lines) : $"no Devious trap within {15f} m ({TrapIndex.All().Count} traps known)";
    }

    internal static EntranceTeleport? EntranceTarget(DroneState s, Transform drone)
    {
        if (Time.unscaledTime >= nextEntranceScan) { entries = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>(); nextEntranceScan = Time.unscaledTime + 0.5f; }
        // Needs an entrance on the other side with the same id, within 4 m, and roughly ahead: a
        // dot above 0.05 is just under 90 degrees.
        return entries.Where(e => e && e.entrancePoint && e.isEntranceToBuilding != s.Inside && Vector3.Distance(e.entrancePoint.position, s.Position) <= Rules.EntranceRange &&
            Vector3.Dot((e.entrancePoint.position + Vector3.up * 0.5f - Eye(s)).normalized, Aim(s) * Vector3.forward) > 0.05f &&
            entries.Any(pair => pair && pair != e && pair.entrancePoint && pair.entranceId == e.entranceId && pair.isEntranceToBuilding != e.isEntranceToBuilding) &&
            Sight(Eye(s), e.entrancePoint.position + Vector3.up * 0.5f, drone, e.transform))
            .OrderBy(e => Vector3.Distance(e.entrancePoint.position, s.Position)).FirstOrDefault();
    }

    // A free spot at the inside end of the entrance nearest the given point, where a drone
    // launched to a crewmate inside the facility appears.
    internal static bool FacilitySpawn(Vector3 near, Transform drone, out Vector3 destination, out float yaw)
    {
        destination = default;
        yaw = 0f;
        // Forces a fresh scan and restarts the cache timer.
        entries = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
        nextEntranceScan = Time.unscaledTime + 0.5f;
        foreach (var pair in entries.Where(e => e && e.entrancePoint && !e.isEntranceToBuilding)
            .OrderBy(e => Vector3.Distance(e.entrancePoint.position, near)))
        {
            // Three landing spots at the same door, tried in order: ahead, behind, then on it.
            foreach (float side in new[] { 0.8f, -0.8f, 0f })
            {
                Vector3 candidate = pair.entrancePoint.position + Vector3.up * 0.65f + pair.entrancePoint.forward * side;
                if (!Clear(candidate, drone)) continue;
                destination = candidate;
                yaw = pair.entrancePoint.eulerAngles.y + (side < 0f ? 180f : 0f);
                return true;
            }
        }

        return false;
    }

    // An entrance the cone points at, and a free spot at its paired entrance on the other side.
    internal static bool Entrance(DroneState s, Transform drone, out Vector3 destination, out float yaw, out bool inside)
    {
        destination = default;
        yaw = s.Yaw;
        // The outputs start from the drone's current state, so a failed search leaves it
        // unchanged.
        inside = s.Inside;
        EntranceTeleport? door = EntranceTarget(s, drone);
        if (!door) return false;
        // Uses the cache EntranceTarget just refreshed.
        EntranceTeleport? pair = entries.FirstOrDefault(e => e && e != door && e.entranceId == door.entranceId && e.isEntranceToBuilding != door.isEntranceToBuilding);
        if (!pair || !pair.entrancePoint) return false;
        foreach (float side in new[] { 0.8f, -0.8f, 0f })
        {
            Vector3 candidate = pair.entrancePoint.position + Vector3.up * 0.65f + pair.entrancePoint.forward * side;
            if (!Clear(candidate, drone)) continue;
            destination = candidate;
            yaw = pair.entrancePoint.eulerAngles.y + (side < 0f ? 180 : 0);
            // Going through an entrance to the building ends inside.
            inside = door.isEntranceToBuilding;
            return true;
        }

        return false;
    }

    // A free spot near the drone to move it to when it is stuck: nav mesh points in rings around it
    // and the nearest AI nodes, closest first, in the same area and with a clear line up from the floor.
    internal static bool UnstuckPoint(DroneState s, Transform drone, out Vector3 point)
    {
        point = default;
        Vector3 start = s.Position;
        var towards = new List<Vector3>();
        // A zero ring gives one sample at the start; other rings give eight, 45 degrees apart,
        // each snapped to the nav mesh within 2.5 m.
        foreach (float radius in UnstuckRules.Rings)
        foreach (int slot in Enumerable.Range(0, radius <= 0f ? 1 : UnstuckRules.RingSteps))
        {
            float angle = slot * Mathf.PI * 2f / (radius <= 0f ? 1 : UnstuckRules.RingSteps);
            if (NavMesh.SamplePosition(start + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius, out NavMeshHit around, UnstuckRules.GroundSearch, NavMesh.AllAreas)) towards.Add(around.position);
        }

        RoundManager? rounds = RoundManager.Instance;
        GameObject[]? nodes = rounds ? (s.Inside ? rounds.insideAINodes : rounds.outsideAINodes) : null;
        // Only the 40 nearest AI nodes of the drone's own area are added.
        if (nodes != null) towards.AddRange(nodes.Where(n => n).Select(n => n.transform.position).OrderBy(p => (p - start).sqrMagnitude).Take(UnstuckRules.NodeTries));

        foreach (Vector3 floor in towards.OrderBy(p => (p - start).sqrMagnitude))
        {
            if (!SameArea(floor, s.Inside)) continue;
            foreach (float lift in UnstuckRules.Lifts)
            {
                Vector3 candidate = floor + Vector3.up * lift;
                if (!Clear(candidate, drone)) continue;
                // The line from just above the floor up to the spot must be free, so a spot above
                // a ceiling is not used.
                if (Physics.Linecast(floor + Vector3.up * 0.1f, candidate, StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                point = candidate;
                return true;
            }
        }

        return false;
    }

    // Whether the spot is nearer to the AI nodes of the drone's own area (inside or outside) than to
    // the other area's.
    private static bool SameArea(Vector3 spot, bool inside)
    {
        RoundManager? rounds = RoundManager.Instance;
        if (!rounds) return true;
        // Squared distances. MaxValue stands for an area without nodes.
        float Nearest(GameObject[]? nodes) => nodes == null ? float.MaxValue : nodes.Where(n => n).Select(n => (n.transform.position - spot).sqrMagnitude).DefaultIfEmpty(float.MaxValue).Min();
        float where = Nearest(inside ? rounds.insideAINodes : rounds.outsideAINodes);
        float other = Nearest(inside ? rounds.outsideAINodes : rounds.insideAINodes);
        // When the drone's own area has no nodes, any spot is accepted.
        return where == float.MaxValue || where <= other;
    }

    // The nearest weed within two metres: inside, the plants of each cadaver growth (skipping the one
    // still growing), outside, the mold's grass.
    internal static bool WeedTarget(Vector3 point, bool inside, out Vector3 plant, out ulong growth, out int type)
    {
        // Squared, so this is 2 m.
        const float reach = WeedRules.Radius * WeedRules.Radius;
        if (Time.unscaledTime >= nextWeedScan)
        {
            nextWeedScan = Time.unscaledTime + 1f;
            growths.Clear();
            List<EnemyAI>? spawned = RoundManager.Instance ? RoundManager.Instance.SpawnedEnemies : null;
            if (spawned != null)
                foreach (EnemyAI e in spawned) if (e is CadaverGrowthAI g && g) growths.Add(g);
            // The mold manager is looked up again only when the stored one is missing or
            // destroyed.
            if (!mold) mold = UnityEngine.Object.FindObjectOfType<MoldSpreadManager>();
        }

        // Starting at the reach means plants further than 2 m are never taken.
        float closest = reach;
        bool found = false;
        Vector3 bestPlant = default;
        ulong bestGrowth = ulong.MaxValue;
        int bestType = -1;
        void Probe(BatchAllMeshChildren? batch, ulong owner, int kind, Vector3? growing)
        {
            if (!batch || batch.batchedPositions == null) return;
            foreach (Vector3 where in batch.batchedPositions)
            {
                float distance = (where - point).sqrMagnitude;
                // Skips only the plant at the growing position; with no plant growing, nothing is
                // skipped.
                if (distance > closest || where == growing) continue;
                closest = distance;
                found = true;
                bestPlant = where;
                bestGrowth = owner;
                bestType = kind;
            }
        }

        if (inside)
            foreach (CadaverGrowthAI g in growths)
            {
                if (!g || g.isEnemyDead || !g.NetworkObject || !g.NetworkObject.IsSpawned || g.plantBatchers == null) continue;
                for (int k = 0; k < g.plantBatchers.Length; k++) Probe(g.plantBatchers[k], g.NetworkObjectId, k, g.growingRecentPlant ? g.recentPlantPosition : null);
            }
        else if (mold) Probe(mold.grassInstancer, ulong.MaxValue, -1, null);
        plant = bestPlant;
        growth = bestGrowth;
        type = bestType;
        return found;
    }

    internal static PlayerControllerB? Body(DroneState s, Transform drone)
    {
        StartOfRound? round = StartOfRound.Instance;
        if (!round) return null;
        // The first body part is what distance, facing and sight are measured to.
        return round.allPlayerScripts.Where(p => p && Medical.Available(p) && !p.disconnectedMidGame && p.deadBody && p.deadBody.bodyParts != null && p.deadBody.bodyParts.Length > 0 && p.deadBody.bodyParts[0])
            .Where(p => Vector3.Distance(p.deadBody.bodyParts[0].position, s.Position) <= Rules.ReviveRange &&
                Vector3.Dot((p.deadBody.bodyParts[0].position - Eye(s)).normalized, Aim(s) * Vector3.forward) > 0.15f &&
                Sight(Eye(s), p.deadBody.bodyParts[0].position, drone, p.deadBody.transform))
            .OrderBy(p => Vector3.Distance(p.deadBody.bodyParts[0].position, s.Position)).FirstOrDefault();
    }
}

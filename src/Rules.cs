using System;
using Unity.Netcode;
using UnityEngine;

namespace UtilityDrone
{
    internal static class TrapIndex
    {
        // The safety refresh comes once every half second instead of every physics step.
        internal const float RefreshSeconds = 0.5f;
        internal static bool IsTrap(NetworkBehaviour part) => part is Landmine || part is Turret || part is SpikeRoofTrap || DeviousTraps.Is(part);

        // Checked a few objects per refresh instead of as one pass over the whole map; when
        // the budget runs out, the next call refreshes again at once.
        internal const int ChecksPerRefresh = 64;

        /// <summary>
        /// Caches each object's classification, including null for non-traps, so every object is
        /// searched at most once.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<NetworkObject, NetworkBehaviour> kinds = new System.Collections.Generic.Dictionary<NetworkObject, NetworkBehaviour>();
        private static readonly System.Collections.Generic.List<NetworkBehaviour> traps = new System.Collections.Generic.List<NetworkBehaviour>();
        private static readonly System.Collections.Generic.List<NetworkObject> dead = new System.Collections.Generic.List<NetworkObject>();
        private static float nextRefresh;

        internal static NetworkBehaviour Of(NetworkObject obj)
        {
            if (!obj) return null;
            NetworkBehaviour kind;
            if (!kinds.TryGetValue(obj, out kind)) kinds[obj] = kind = Find(obj);
            return kind;
        }

        // The kind of an object: its own trap part, or null for anything else.
        private static NetworkBehaviour Find(NetworkObject obj)
        {
            // Child components can belong to nested NetworkObjects, so only parts owned by this
            // exact object count.
            foreach (var part in obj.GetComponentsInChildren<NetworkBehaviour>())
                if (part.NetworkObject == obj && IsTrap(part)) return part;
            return null;
        }

        internal static System.Collections.Generic.List<NetworkBehaviour> All()
        {
            // Between refreshes every caller gets the same shared list. Unscaled time keeps the
            // refresh going when the time scale is zero.
            if (Time.unscaledTime < nextRefresh) return traps;
            nextRefresh = Time.unscaledTime + RefreshSeconds;
            traps.Clear();
            // With no network manager or spawn manager, the list stays empty after the clear.
            var spawn = NetworkManager.Singleton ? NetworkManager.Singleton.SpawnManager : null;
            if (spawn == null) return traps;
            int checks = 0;
            foreach (var obj in spawn.SpawnedObjectsList)
            {
                if (!obj) continue;
                NetworkBehaviour kind;
                if (!kinds.TryGetValue(obj, out kind))
                {
                    // Objects beyond the budget wait for the next call, which comes without
                    // the usual pause; traps already classified answer immediately.
                    if (checks >= ChecksPerRefresh)
                    {
                        nextRefresh = 0f;
                        continue;
                    }
                    checks++;
                    kinds[obj] = kind = Find(obj);
                }
                // Unity's bool conversion treats a destroyed component as false, so cached traps
                // that were destroyed drop out.
                if (kind) traps.Add(kind);
            }
            // Pruning waits until the cache exceeds the spawned count by more than 256 (100
            // spawned means pruning at 357 entries). Dead keys are gathered first because a
            // dictionary can't change while its keys are enumerated.
            if (kinds.Count > spawn.SpawnedObjectsList.Count + 256)
            {
                dead.Clear();
                foreach (var obj in kinds.Keys)
                    if (!obj || !obj.IsSpawned) dead.Add(obj);
                foreach (var obj in dead) kinds.Remove(obj);
            }
            return traps;
        }

        /// <summary>
        /// Forces the next All() to rebuild from nothing.
        /// </summary>
        internal static void Reset()
        {
            kinds.Clear();
            traps.Clear();
            nextRefresh = 0f;
        }
    }

    internal static class TrapRules
    {
        internal const int TurretAimEvent = 37;
        internal const int TurretAimEndEvent = 38;

        // Turret.TargetDetection / SearchForTarget / Detection / FireShootingRaycast.
        internal const float SightRange = 30f;
        internal const float SweepFan = 1.35f;
        internal const float SpotRise = 1.2f;
        internal const float FireFan = 3f;
        internal const float FireGap = 0.21f;
        internal const float LoseSight = 2f;
        internal const float TurretDamage = 50f;
        internal const float DroneRadius = 0.3f;                  // DroneSpecs hitbox
        internal const float WallReach = 4f;                      // cars / DetectionWall

        // The cone's half angle is the rotation range scaled by `1.35f` / `3f`, and the rest
        // is the drone's own disc seen broadside.
        internal static bool Spots(float distance, float off, float fromFront, float rise, float rotationRange)
            => Rules.Finite(distance) && Rules.Finite(off) && Rules.Finite(fromFront) && Rules.Finite(rise) && Rules.Finite(rotationRange)
               && distance >= 0f && distance < SightRange && off <= Spread(rotationRange / SweepFan, distance)
               && fromFront <= rotationRange && Math.Abs(rise) <= SpotRise;

        /// <summary>
        /// Uses a narrower fan than Spots. With a rotation range of 45 and a distance of 0.6, the
        /// limit is 15 + 30 = 45 degrees.
        /// </summary>
        internal static bool InFire(float distance, float off, float rotationRange)
            => Rules.Finite(distance) && Rules.Finite(off) && Rules.Finite(rotationRange)
               && distance >= 0f && distance < SightRange && off <= Spread(rotationRange / FireFan, distance);

        /// <summary>
        /// Adds the drone's angular radius asin(0.3 / d), which is 30 degrees at d = 0.6. Within
        /// 0.3 it adds 90.
        /// </summary>
        private static float Spread(float half, float distance)
            => half + (distance > DroneRadius ? (float)(Math.Asin(DroneRadius / distance) * 180.0 / Math.PI) : 90f);

        // Inside the kill range a blast costs 100; inside the damage range it costs the
        // configured damage; beyond it nothing.
        internal static float ExplosionDamage(float distance, float killRange, float damageRange, int damage)
        {
            // A non-finite input or a negative distance yields no damage. The kill range is
            // checked first, so it wins when it overlaps the damage range.
            if (!Rules.Finite(distance) || !Rules.Finite(killRange) || !Rules.Finite(damageRange) || distance < 0f) return 0f;
            if (distance < killRange) return 100f;                      // point-blank: instant 100
            // A distance exactly at the damage range yields 0.
            if (!(distance < damageRange)) return 0f;
            return Math.Max(0, damage);                                 // never negative
        }

        // The wall and cars stand between the blast and the drone: beyond the wall's reach
        // a wall always covers, and cars cover like the wall unless blasts go through them.
        internal static bool Shielded(bool wall, bool car, bool throughCars, float distance)
            => wall && (car && !throughCars || !(distance <= TrapRules.WallReach));
    }

    internal static class UnstuckRules
    {
        internal const float Cooldown = 10f;
        internal const float RetryAfterFailure = 2f;
        internal static readonly float[] Rings = { 0f, 1.5f, 3f, 5f, 8f };
        internal static readonly float[] Lifts = { 1f, 0.7f, 1.4f, 0.45f };
        internal const int RingSteps = 8;
        internal const float GroundSearch = 2.5f;
        internal const int NodeTries = 40;

        internal const string Moved = "Drone moved to open space.";
        internal const string NoSpace = "No open space found nearby.";
        internal const string NotFlying = "The drone must be flying to unstick it.";
        internal const string Busy = "Wait for the drone to finish first.";
        internal const string NotPilot = "Only the drone's pilot can unstick it.";

        /// <summary>
        /// A non-finite time reads as ready, and the result never goes below zero.
        /// </summary>
        internal static float Remaining(float next, float now) => Rules.Finite(next) && Rules.Finite(now) ? Math.Max(0f, next - now) : 0f;
        internal static bool Ready(float next, float now) => Remaining(next, now) <= 0f;
        /// <summary>
        /// Rounds up and never shows less than 1, so 0.2 reads as 1 s and 3.01 as 4 s.
        /// </summary>
        internal static string Wait(float remaining)
            => $"Unstuck ready in {Math.Max(1, (int)Math.Ceiling(remaining))} s.";
    }
}

// Stand-in for Unity's UnityEngine.PhysicsModule, written from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial struct RaycastHit {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider ? m_Collider.attachedRigidbody : null;
    }

    // A collider's world shape: an oriented box (axes unit length, e = half extents) or a sphere.
    internal struct PhysicsShape {
        public bool sphere;
        public Vector3 c, ax, ay, az, e;
        public float r;

        static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        static float Len(Vector3 v) => MathF.Sqrt(Dot(v, v));
        static Vector3 Axis(int i, Vector3 x, Vector3 y, Vector3 z) => i == 0 ? x : i == 1 ? y : z;
        static float Comp(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        Vector3 ToLocal(Vector3 p) { var d = p - c; return new Vector3(Dot(d, ax), Dot(d, ay), Dot(d, az)); }
        Vector3 ToWorld(Vector3 l) => c + ax * l.x + ay * l.y + az * l.z;

        public static PhysicsShape Box(Transform t, Vector3 center, Vector3 size) {
            Quaternion q = t.rotation;
            Vector3 s = t.lossyScale;
            return new PhysicsShape {
                c = t.TransformPoint(center), ax = q * Vector3.right, ay = q * Vector3.up, az = q * Vector3.forward,
                e = new Vector3(MathF.Abs(size.x * s.x), MathF.Abs(size.y * s.y), MathF.Abs(size.z * s.z)) * 0.5f
            };
        }

        public static PhysicsShape Ball(Vector3 center, float radius) =>
            new PhysicsShape { sphere = true, c = center, r = MathF.Abs(radius), ax = Vector3.right, ay = Vector3.up, az = Vector3.forward };

        public Bounds Bounds => sphere ? new Bounds(c, Vector3.one * (2f * r)) : new Bounds(c, 2f * new Vector3(
            MathF.Abs(ax.x) * e.x + MathF.Abs(ay.x) * e.y + MathF.Abs(az.x) * e.z,
            MathF.Abs(ax.y) * e.x + MathF.Abs(ay.y) * e.y + MathF.Abs(az.y) * e.z,
            MathF.Abs(ax.z) * e.x + MathF.Abs(ay.z) * e.y + MathF.Abs(az.z) * e.z));

        // The point of the solid nearest to p (p itself when inside).
        public Vector3 Closest(Vector3 p) {
            if (sphere) {
                Vector3 d = p - c; float l = Len(d);
                return l <= r ? p : c + d * (r / l);
            }
            Vector3 o = ToLocal(p);
            return ToWorld(new Vector3(Math.Clamp(o.x, -e.x, e.x), Math.Clamp(o.y, -e.y, e.y), Math.Clamp(o.z, -e.z, e.z)));
        }

        public float Distance(Vector3 p) => Len(p - Closest(p));

        // Slab test of a ray against the box grown by g; tIn/tOut along the ray, n = entry face normal.
        bool Slab(Vector3 o, Vector3 d, float g, out float tIn, out float tOut, out Vector3 n) {
            Vector3 lo = ToLocal(o), ld = new Vector3(Dot(d, ax), Dot(d, ay), Dot(d, az));
            tIn = float.NegativeInfinity; tOut = float.PositiveInfinity; n = -d;
            for (int i = 0; i < 3; i++) {
                float oi = Comp(lo, i), di = Comp(ld, i), ei = Comp(e, i) + g;
                if (MathF.Abs(di) < 1e-9f) { if (MathF.Abs(oi) > ei) return false; continue; }
                float t1 = (-ei - oi) / di, t2 = (ei - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tIn) { tIn = t1; n = Axis(i, ax, ay, az) * (di > 0 ? -1f : 1f); }
                if (t2 < tOut) tOut = t2;
                if (tIn > tOut) return false;
            }
            return tOut >= 0f;
        }

        // Sweeps a sphere of radius R (0 for a ray) from o along unit d. overlap = it touches at the start.
        public bool Sweep(Vector3 o, Vector3 d, float R, float max, out float t, out Vector3 point, out Vector3 normal, out bool overlap) {
            t = 0f; point = Vector3.zero; normal = -d; overlap = false;
            // A point inside a turned box comes back a hair outside through rounding, hence the 1e-5.
            float start = Distance(o);
            if (start <= MathF.Max(R, 1e-5f)) { overlap = true; return true; }
            if (sphere) {
                Vector3 m = o - c; float rr = r + R, b = Dot(m, d), cc = Dot(m, m) - rr * rr;
                float disc = b * b - cc;
                if (disc < 0f) return false;
                t = -b - MathF.Sqrt(disc);
                if (t < 0f || t > max) return false;
                Vector3 at = o + d * t; normal = (at - c) / Len(at - c);
                point = c + normal * r;
                return true;
            }
            if (!Slab(o, d, R, out float tIn, out float tOut, out Vector3 face)) return false;
            t = MathF.Max(tIn, 0f);
            if (R <= 0f) {
                if (t > max) return false;
                point = o + d * t; normal = face;
                return true;
            }
            // The grown box contains the rounded one, so its entry is a lower bound; advance from there
            // by the remaining gap until the sphere touches (exact on faces, converging at edges/corners).
            float limit = MathF.Min(tOut, max);
            for (int i = 0; i < 64 && t <= limit; i++) {
                Vector3 at = o + d * t, q = Closest(at);
                float gap = Len(at - q) - R;
                if (gap < 1e-5f) {
                    point = q; Vector3 away = at - q; float l = Len(away);
                    normal = l > 1e-6f ? away / l : face;
                    return true;
                }
                t += gap;
            }
            return false;
        }

        // Sweeps this box along unit d against another shape; continuous separating-axis test for boxes.
        public bool SweepBox(PhysicsShape target, Vector3 d, float max, out float t, out Vector3 point, out Vector3 normal, out bool overlap) {
            t = 0f; point = Vector3.zero; normal = -d; overlap = false;
            if (target.sphere) {
                if (!Sweep(target.c, -d, target.r, max, out t, out Vector3 p, out Vector3 n, out overlap)) return false;
                if (overlap) return true;
                point = p + d * t; normal = -n;
                return true;
            }
            var axes = new List<Vector3> { ax, ay, az, target.ax, target.ay, target.az };
            foreach (var a in new[] { ax, ay, az })
                foreach (var b in new[] { target.ax, target.ay, target.az }) {
                    Vector3 x = Vector3.Cross(a, b); float l = Len(x);
                    if (l > 1e-4f) axes.Add(x / l);
                }
            float tIn = float.NegativeInfinity, tOut = float.PositiveInfinity; Vector3 best = -d;
            Vector3 gapC = target.c - c;
            foreach (var L in axes) {
                float s = Dot(gapC, L), v = Dot(d, L);
                float rad = e.x * MathF.Abs(Dot(ax, L)) + e.y * MathF.Abs(Dot(ay, L)) + e.z * MathF.Abs(Dot(az, L))
                    + target.e.x * MathF.Abs(Dot(target.ax, L)) + target.e.y * MathF.Abs(Dot(target.ay, L)) + target.e.z * MathF.Abs(Dot(target.az, L));
                if (MathF.Abs(v) < 1e-9f) { if (MathF.Abs(s) > rad) return false; continue; }
                float t1 = (s - rad) / v, t2 = (s + rad) / v;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tIn) { tIn = t1; best = L; }
                if (t2 < tOut) tOut = t2;
            }
            if (tIn > tOut || tOut < 0f) return false;
            if (tIn <= 0f) { overlap = true; return true; }
            if (tIn > max) return false;
            t = tIn;
            Vector3 moved = c + d * t;
            normal = Dot(best, moved - target.c) < 0f ? -best : best;
            var self = this; self.c = moved;
            point = self.Closest(target.Closest(moved));
            return true;
        }
    }

    public partial class Collider : Component {
        public Collider() { Physics.Register(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => gameObject ? GetComponentInParent<Rigidbody>() : null;
        public Bounds bounds => Shape() is PhysicsShape s ? s.Bounds : new Bounds(transform ? transform.position : Vector3.zero, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position) => Shape() is PhysicsShape s ? s.Closest(position) : position;
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) {
            hitInfo = default;
            return Shape() is PhysicsShape s && Physics.Cast(this, s, ray.origin, ray.direction, 0f, maxDistance, false, out hitInfo);
        }
        internal virtual PhysicsShape? Shape() => null;
    }

    public partial class BoxCollider : Collider {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override PhysicsShape? Shape() => transform ? PhysicsShape.Box(transform, center, size) : null;
    }

    public partial class SphereCollider : Collider {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override PhysicsShape? Shape() {
            if (!transform) return null;
            Vector3 s = transform.lossyScale;
            return PhysicsShape.Ball(transform.TransformPoint(center), radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z))));
        }
    }

    // Capsules are queried as their box (radius across, height along the direction axis).
    public partial class CapsuleCollider : Collider {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        /// <summary>
        /// Queries treat the capsule as its full box, not as a capsule with rounded ends as Unity
        /// does. A ray that clips a box corner beyond the rounded end therefore hits here but
        /// misses in Unity. The default radius 0.5 and height 2 give a 1 x 2 x 1 box.
        /// </summary>
        internal override PhysicsShape? Shape() {
            if (!transform) return null;
            float d = MathF.Max(height, 2f * radius);
            Vector3 size = direction == 0 ? new Vector3(d, 2f * radius, 2f * radius)
                : direction == 2 ? new Vector3(2f * radius, 2f * radius, d) : new Vector3(2f * radius, d, 2f * radius);
            return PhysicsShape.Box(transform, center, size);
        }
    }

    // An upright capsule, queried as its box like CapsuleCollider.
    public partial class CharacterController : Collider {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// Unity tests a CharacterController as an upright capsule, so hits on the box corners near
        /// its rounded top and bottom happen only in this stub. When height is below 2 × radius the
        /// box stays 2 × radius tall, like a capsule that has shrunk to a sphere.
        /// </summary>
        internal override PhysicsShape? Shape() {
            if (!transform) return null;
            float d = MathF.Max(height, 2f * radius);
            return PhysicsShape.Box(transform, center, new Vector3(2f * radius, d, 2f * radius));
        }
    }

    // Mesh colliders are queried as their mesh's bounds box.
    public partial class MeshCollider : Collider {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        /// <summary>
        /// Unity tests the mesh's triangles, or their convex hull when convex is set. This stub
        /// ignores convex and every triangle. A ray through an empty part of the bounds, such as
        /// the hole of a ring mesh, hits here and misses in Unity. Without a sharedMesh the
        /// collider has no shape and every query skips it.
        /// </summary>
        internal override PhysicsShape? Shape() {
            if (!transform || !sharedMesh) return null;
            Bounds b = sharedMesh.bounds;
            return PhysicsShape.Box(transform, b.center, b.size);
        }
    }

    public partial class Rigidbody : Component {
        /// <summary>
        /// No physics step runs in this stub. velocity, angularVelocity, useGravity, mass and
        /// Physics.gravity are stored but never move the body, while Unity moves a non-kinematic
        /// body under them on every physics step.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// MovePosition and MoveRotation write the transform at once. Unity applies them at the
        /// next physics step, interpolating for kinematic bodies.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;
    }

    public static partial class Physics {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        static readonly List<Collider> registry = new List<Collider>();
        static readonly bool[,] ignoredLayers = new bool[32, 32];

        internal static void Register(Collider c) { lock (registry) registry.Add(c); }

        // Every collider registers on construction (AddComponent and Instantiate both construct);
        // destroyed ones drop out here.
        internal static List<Collider> LiveColliders() {
            lock (registry) {
                registry.RemoveAll(c => !c);
                return registry.ToList();
            }
        }

        static bool Eligible(Collider c, int mask, QueryTriggerInteraction q) {
            if (!c || !c.enabled || !c.gameObject || !c.gameObject.activeInHierarchy) return false;
            if ((mask & (1 << (c.gameObject.layer & 31))) == 0) return false;
            if (!c.isTrigger) return true;
            return q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        }

        static IEnumerable<(Collider c, PhysicsShape s)> Candidates(int mask, QueryTriggerInteraction q) {
            foreach (var c in LiveColliders())
                if (Eligible(c, mask, q) && c.Shape() is PhysicsShape s) yield return (c, s);
        }

        internal static bool Cast(Collider c, PhysicsShape s, Vector3 origin, Vector3 direction, float radius, float max, bool keepOverlap, out RaycastHit hit) {
            hit = default;
            float len = direction.magnitude;
            if (len < 1e-9f || float.IsNaN(len)) return false;
            Vector3 d = direction / len;
            if (!s.Sweep(origin, d, radius, max, out float t, out Vector3 p, out Vector3 n, out bool overlap)) return false;
            // A ray starting inside a collider does not hit it; an overlapping sphere does only for *All/NonAlloc.
            if (overlap && (radius <= 0f || !keepOverlap)) return false;
            hit = new RaycastHit { m_Collider = c, point = p, normal = n, distance = t };
            return true;
        }

        static List<RaycastHit> SweepAll(Vector3 origin, float radius, Vector3 direction, float max, int mask, QueryTriggerInteraction q, bool keepOverlap) {
            var hits = new List<RaycastHit>();
            foreach (var (c, s) in Candidates(mask, q))
                if (Cast(c, s, origin, direction, radius, max, keepOverlap, out RaycastHit h)) hits.Add(h);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit) {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        static int Fill<T>(List<T> found, T[] results) {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(SweepAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SweepAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(SweepAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SweepAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(SweepAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f) return hits.ToArray();
            Vector3 d = direction / len;
            var box = new PhysicsShape {
                c = center, ax = orientation * Vector3.right, ay = orientation * Vector3.up, az = orientation * Vector3.forward,
                e = new Vector3(MathF.Abs(halfExtents.x), MathF.Abs(halfExtents.y), MathF.Abs(halfExtents.z))
            };
            foreach (var (c, s) in Candidates(layerMask, queryTriggerInteraction))
                if (box.SweepBox(s, d, maxDistance, out float t, out Vector3 p, out Vector3 n, out _))
                    hits.Add(new RaycastHit { m_Collider = c, point = p, normal = n, distance = t });
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        static List<Collider> Overlap(Vector3 position, float radius, int mask, QueryTriggerInteraction q) =>
            Candidates(mask, q).Where(x => x.s.Distance(position) <= radius).Select(x => x.c).ToList();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(position, radius, layerMask, queryTriggerInteraction), results);

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers[layer1 & 31, layer2 & 31];
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) =>
            ignoredLayers[layer1 & 31, layer2 & 31] = ignoredLayers[layer2 & 31, layer1 & 31] = ignore;

        // Queries read transforms live, so there is nothing to flush.
        public static void SyncTransforms() { }
    }
}

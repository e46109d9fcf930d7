// Stand-in for Unity's UnityEngine.AIModule, written from the plug-in's calls; not Unity's code.
using System;

namespace UnityEngine.AI {
    public partial struct NavMeshHit {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    // No baked navmesh exists here. The walkable surface is taken to be the top face of the bounds of
    // every static solid collider (enabled, active, not a trigger, no Rigidbody above it), on area 0.
    public static partial class NavMesh {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) {
            hit = default;
            if ((areaMask & 1) == 0) return false;
            float best = maxDistance;
            bool found = false;
            foreach (var c in Physics.LiveColliders()) {
                if (!c.enabled || c.isTrigger || !c.gameObject || !c.gameObject.activeInHierarchy || c.attachedRigidbody) continue;
                if (c.Shape() is not PhysicsShape s) continue;
                Bounds b = s.Bounds;
                Vector3 min = b.min, max = b.max;
                var top = new Vector3(Math.Clamp(sourcePosition.x, min.x, max.x), max.y, Math.Clamp(sourcePosition.z, min.z, max.z));
                float d = (top - sourcePosition).magnitude;
                if (d > best || (found && d == best)) continue;
                best = d; found = true;
                hit = new NavMeshHit { position = top, normal = Vector3.up, distance = d, mask = 1, hit = true };
            }
            if (!found) hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            return found;
        }
    }

    // No steering: the agent keeps its destination. It counts as on the navmesh when a walkable
    // surface lies within half a metre of its position.
    public partial class NavMeshAgent : Behaviour {
        public Vector3 destination { get; set; }
        public float speed { get; set; } = 3.5f;
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, 0.5f, NavMesh.AllAreas);
        public bool SetDestination(Vector3 target) {
            if (!isOnNavMesh) return false;
            destination = target;
            return true;
        }
    }
}

/*
 * Keeps one hidden anchor transform per drone id and ties a ragdoll's body part 5 to it. Each Pin
 * call moves the anchor a bounded step toward a goal. Pin creates the anchor on first use or after
 * it is destroyed, and releases the old body when a drone switches bodies. Release detaches a body
 * only if it still hangs on that drone's anchor. Clear releases every body and destroys all
 * anchors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UtilityDrone
{
    /// <summary>Pins dead bodies to per-drone anchors that move toward a goal.</summary>
    sealed internal class BodyPins
    {
        readonly string name;
        readonly Dictionary<ulong, Transform> anchors = new Dictionary<ulong, Transform>();
        readonly Dictionary<ulong, DeadBodyInfo> bodies = new Dictionary<ulong, DeadBodyInfo>();
        internal BodyPins(string name) { this.name = name; }
        internal ulong[] Drones => bodies.Keys.ToArray();
        /// <summary>
        /// Returns null unless the item is a ragdoll with more than five body parts and a live part
        /// 5.
        /// </summary>
        internal static DeadBodyInfo BodyOf(GrabbableObject item)
            => item is RagdollGrabbableObject ragdoll && ragdoll.ragdoll != null && ragdoll.ragdoll.bodyParts != null
                && ragdoll.ragdoll.bodyParts.Length > 5 && ragdoll.ragdoll.bodyParts[5] ? ragdoll.ragdoll : null;
        internal static Vector3 Chest(DeadBodyInfo body) => body.bodyParts[5].position;
        internal void Pin(ulong drone, DeadBodyInfo body, Func<Vector3, Vector3> goal, float step)
        {
            var limb = body.bodyParts[5];
            if (!anchors.TryGetValue(drone, out var anchor) || !anchor)
            {
                var holder = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
                anchors[drone] = anchor = holder.transform;
            }
            if (!bodies.TryGetValue(drone, out var current) || current != body)
            {
                // The old body is released before the anchor snaps to the new limb, so the old
                // body is not dragged along.
                if (current) Release(drone);
                anchor.SetPositionAndRotation(limb.position, limb.rotation);
                bodies[drone] = body;
            }
            // goal receives the anchor's current position, and the anchor moves at most step
            // toward the result per call.
            anchor.position = Vector3.MoveTowards(anchor.position, goal(anchor.position), step);
            body.attachedLimb = limb;
            body.attachedTo = anchor;
            body.matchPositionExactly = true;
            body.lerpBeforeMatchingPosition = false;
        }
        internal void Release(ulong drone)
        {
            if (!bodies.TryGetValue(drone, out var body)) return;
            bodies.Remove(drone);
            // If something else has since reattached the body, that attachment is left alone,
            // though the entry is still dropped.
            if (!body || !anchors.TryGetValue(drone, out var anchor) || body.attachedTo != anchor) return;
            body.attachedTo = null;
            body.attachedLimb = null;
            body.matchPositionExactly = false;
        }
        internal void Clear()
        {
            // Drones copies the keys into an array, so Release can remove entries during this
            // loop.
            foreach (ulong drone in Drones) Release(drone);
            foreach (Transform anchor in anchors.Values)
                if (anchor) UnityEngine.Object.Destroy(anchor.gameObject);
            anchors.Clear();
        }
    }
}

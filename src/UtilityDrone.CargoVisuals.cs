/*
 * Hides cargo the drone carries and puts it back exactly as it was. Refresh receives the full set
 * of ids that should be hidden. For each newly hidden item it records its grab flags, its
 * rigidbodies' kinematic and gravity settings, and the enabled state of every renderer and
 * collider, then switches them all off. Any id missing from the set is restored from that record.
 * The hidden dictionary is the only shared state, and Clear restores every entry in it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UtilityDrone
{
    // Cargo the drone carries is hidden: its bodies, enemy grab, and every renderer and
    // collider are suppressed until the drone releases it.
    sealed class CargoVisuals
    {
        /// <summary>
        /// Holds one record per id, present only while that item is hidden; Restore is the only
        /// thing that removes an entry.
        /// </summary>
        readonly Dictionary<ulong, Saved> hidden = new Dictionary<ulong, Saved>();
        readonly HashSet<ulong> wanted = new HashSet<ulong>();
        /// <summary>
        /// Ids to drop are gathered here first because Restore removes entries from hidden, which
        /// would break the loop over hidden.Keys.
        /// </summary>
        readonly List<ulong> unwanted = new List<ulong>();

        internal void Refresh(IEnumerable<ulong> ids, System.Func<ulong, GrabbableObject> find)
        {
            wanted.Clear();
            wanted.UnionWith(ids);

            // Other code can re-enable a hidden object's state, so keep applying it while the
            // set, rather than spot checks, decides what may become visible or grabbable again.
            foreach (Saved stored in hidden.Values)
            {
                // Unity's bool test skips items and components that have been destroyed since they
                // were recorded.
                if (stored.Item)
                    stored.Item.grabbable = stored.Item.grabbableToEnemies = false;
                foreach ((Renderer renderer, bool _) in stored.Renderers)
                    if (renderer) renderer.enabled = false;
                foreach ((Collider collider, bool _) in stored.Colliders)
                    if (collider) collider.enabled = false;
            }

            unwanted.Clear();
            foreach (ulong id in hidden.Keys)
                if (!wanted.Contains(id))
                    unwanted.Add(id);
            foreach (ulong id in unwanted) Restore(id);
            foreach (ulong id in wanted)
            {
                // An item that is already hidden keeps its first record, so the disabled state is
                // never saved as the original.
                if (hidden.ContainsKey(id)) continue;
                GrabbableObject item = find(id);
                // Ids that find cannot resolve are not recorded, so the next Refresh tries them
                // again.
                if (!item) continue;
                // The true argument includes inactive children, so their states are recorded and
                // restored too.
                var saved = new Saved
                {
                    Item = item, Grabbable = item.grabbable, Enemies = item.grabbableToEnemies,
                    Bodies = item.GetComponentsInChildren<Rigidbody>(true)
                        .Select(b => (b, b.isKinematic, b.useGravity)).ToArray(),
                    Renderers = item.GetComponentsInChildren<Renderer>(true)
                        .Select(r => (r, r.enabled)).ToArray(),
                    Colliders = item.GetComponentsInChildren<Collider>(true)
                        .Select(c => (c, c.enabled)).ToArray()
                };
                // The record is stored before anything is switched off, so it holds the original
                // values.
                hidden[id] = saved;
                item.grabbable = item.grabbableToEnemies = false;
                foreach ((Rigidbody body, _, _) in saved.Bodies)
                {
                    body.isKinematic = true;
                    body.useGravity = false;
                }
                foreach ((Renderer r, _) in saved.Renderers) r.enabled = false;
                foreach ((Collider c, _) in saved.Colliders) c.enabled = false;
            }
        }

        internal void Restore(ulong id)
        {
            // Unknown ids do nothing, so a second Restore or a Clear after Restore is harmless.
            if (!hidden.TryGetValue(id, out Saved saved)) return;
            hidden.Remove(id);
            if (saved.Item)
            {
                saved.Item.grabbable = saved.Grabbable;
                saved.Item.grabbableToEnemies = saved.Enemies;
            }
            foreach ((Rigidbody body, bool kinematic, bool gravity) in saved.Bodies)
                if (body) { body.isKinematic = kinematic; body.useGravity = gravity; }
            foreach ((Renderer renderer, bool enabled) in saved.Renderers)
                if (renderer) renderer.enabled = enabled;
            foreach ((Collider collider, bool enabled) in saved.Colliders)
                if (collider) collider.enabled = enabled;
        }

        internal void Clear()
        {
            // The keys are copied first because Restore removes entries while this loop runs.
            foreach (ulong id in hidden.Keys.ToArray()) Restore(id);
        }

        sealed class Saved
        {
            internal GrabbableObject Item;
            internal bool Grabbable, Enemies;
            internal (Rigidbody, bool kinematic, bool gravity)[] Bodies = System.Array.Empty<(Rigidbody, bool, bool)>();
            internal (Renderer, bool)[] Renderers = System.Array.Empty<(Renderer, bool)>();
            internal (Collider, bool)[] Colliders = System.Array.Empty<(Collider, bool)>();
        }
    }
}

/*
 * Hides cargo items while they are carried, and puts them back exactly as they were. The first
 * time an id is wanted, Refresh records its grabbable flags and each child rigidbody, renderer and
 * collider state. It then freezes physics and disables all of them. Restore writes the recorded
 * values back and forgets the id. Clear restores everything, so each hide is paired with a
 * restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace UtilityDrone
{
internal sealed class CargoVisuals
{
    sealed class Saved
    {
        public GrabbableObject Item;
        public bool Grabbable,Enemies;
        public (Rigidbody body,bool kinematic,bool gravity)[] Bodies=Array.Empty<(Rigidbody,bool,bool)>();
        public (Renderer renderer,bool enabled)[] Renderers=Array.Empty<(Renderer,bool)>();
        public (Collider collider,bool enabled)[] Colliders=Array.Empty<(Collider,bool)>();
    }
    readonly Dictionary<ulong,Saved> hidden=new Dictionary<ulong,Saved>();
    internal void Refresh(IEnumerable<ulong> ids,Func<ulong,GrabbableObject> find)
    {
        var wanted=new HashSet<ulong>(ids);
        // Items that are already hidden get their flags, renderers and colliders forced off again
        // on every call, in case something turned them back on.
        foreach(var s in hidden.Values){if(s.Item)s.Item.grabbable=s.Item.grabbableToEnemies=false;foreach(var r in s.Renderers)if(r.renderer)r.renderer.enabled=false;foreach(var c in s.Colliders)if(c.collider)c.collider.enabled=false;}
        // Ids dropped from the wanted set are restored. The keys are copied first because Restore
        // removes entries.
        foreach(var id in hidden.Keys.Where(item=>!wanted.Contains(item)).ToArray())Restore(id);
        foreach(var id in wanted)
        {
            // Skipping ids that are already hidden keeps their first snapshot, so the hidden state
            // is never recorded as the original.
            if(hidden.ContainsKey(id))continue;
            var item=find(id);if(!item)continue;
            // The snapshot is taken before anything changes, and it includes inactive children.
            var saved=new Saved{Item=item,Grabbable=item.grabbable,Enemies=item.grabbableToEnemies,
                Bodies=item.GetComponentsInChildren<Rigidbody>(true).Select(b=>(b,b.isKinematic,b.useGravity)).ToArray(),
                Renderers=item.GetComponentsInChildren<Renderer>(true).Select(r=>(r,r.enabled)).ToArray(),
                Colliders=item.GetComponentsInChildren<Collider>(true).Select(c=>(c,c.enabled)).ToArray()};
            hidden[id]=saved;item.grabbable=item.grabbableToEnemies=false;
            foreach(var b in saved.Bodies){b.body.isKinematic=true;b.body.useGravity=false;}
            foreach(var r in saved.Renderers)r.renderer.enabled=false;
            foreach(var c in saved.Colliders)c.collider.enabled=false;
        }
    }
    internal void Restore(ulong id)
    {
        if(!hidden.TryGetValue(id,out var saved))return;
        // The entry is removed before restoring, so a destroyed item still leaves the dictionary.
        hidden.Remove(id);
        if(saved.Item){saved.Item.grabbable=saved.Grabbable;saved.Item.grabbableToEnemies=saved.Enemies;}
        foreach(var b in saved.Bodies)if(b.body){b.body.isKinematic=b.kinematic;b.body.useGravity=b.gravity;}
        foreach(var r in saved.Renderers)if(r.renderer)r.renderer.enabled=r.enabled;
        foreach(var c in saved.Colliders)if(c.collider)c.collider.enabled=c.enabled;
    }
    internal void Clear(){foreach(var id in hidden.Keys.ToArray())Restore(id);}
}
}

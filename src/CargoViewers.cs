/*
 * Tracks which clients are viewing each drone's cargo. Each open Set keeps an entry alive for 2
 * seconds, so clients must keep refreshing it. IsOpen only counts entries that have not expired.
 * Prune, Disconnect and Clear drop entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace UtilityDrone
{
internal sealed class CargoViewers
{
    readonly Dictionary<(ulong drone,ulong client),double> viewers=new Dictionary<(ulong drone,ulong client),double>();
    internal void Set(ulong drone,ulong client,bool open,double now){if(open)viewers[(drone,client)]=now+2d;else viewers.Remove((drone,client));}
    internal bool IsOpen(ulong drone,double now)=>viewers.Any(v=>v.Key.drone==drone && v.Value>now);
    internal void Prune(double now,Func<ulong,ulong,bool> valid){
        // The keys are copied with ToArray first, because removing from the dictionary while
        // enumerating it throws.
        foreach(var e in viewers.Where(v=>v.Value<=now||!valid(v.Key.drone,v.Key.client)).Select(v=>v.Key).ToArray())viewers.Remove(e);
    }
    internal void Disconnect(ulong client){foreach(var e in viewers.Keys.Where(k=>k.client==client).ToArray())viewers.Remove(e);}
    internal void Clear()=>viewers.Clear();
}
}

/*
 * Sums the weight of cargo items and everything nested in them, up to a cap of 100000.
 */
using System;
using System.Collections.Generic;
namespace UtilityDrone
{
internal static class CargoMass
{
    internal static float Total(IEnumerable<ulong> roots,Func<ulong,float> pounds,Func<ulong,IEnumerable<ulong>> contents)
    {
        var seen=new HashSet<ulong>();var q=new Stack<ulong>(roots);float total=0;
        while(q.Count>0)
        {
            ulong id=q.Pop();
            // Each id is counted once, so shared or cyclic contents cannot add weight twice or
            // loop forever.
            if(!seen.Add(id))continue;
            total=Math.Min(100000f,total+pounds(id));
            foreach(var c in contents(id))q.Push(c);
        }
        return total;
    }
}
}

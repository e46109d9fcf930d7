/*
 * Holds two helpers for drone cargo. CargoMass walks a container tree depth first from its roots
 * and sums item weights. CargoViewers tracks which clients have a drone's cargo view open, using
 * entries that expire. Clients stay listed by calling Set again, and Prune drops expired pairs or
 * pairs the caller's check rejects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace UtilityDrone
{
    /// <summary>Sums the weight of a container tree, visiting each item once.</summary>
    static internal class CargoMass
    {
        internal static float Total(IEnumerable<ulong> roots, Func<ulong, float> pounds, Func<ulong, IEnumerable<ulong>> contents)
        {
            float total = 0;
            var seen = new HashSet<ulong>();
            var queue = new Stack<ulong>(roots);
            while (queue.Count > 0)
            {
                ulong id = queue.Pop();
                // The seen set skips repeated ids, so shared or cyclic contents count once and the
                // walk ends.
                if (!seen.Add(id)) continue;
                // The running total is capped at 100000.
                total = Math.Min(100000f, total + pounds(id));
                foreach (ulong child in contents(id)) queue.Push(child);
            }
            return total;
        }
    }

    /// <summary>One viewer refresh holds for two seconds, so packet loss cannot strand a stale client.</summary>
    internal sealed class CargoViewers
    {
        readonly Dictionary<(ulong Drone, ulong Client), double> viewers = new Dictionary<(ulong, ulong), double>();
        internal void Set(ulong drone, ulong client, bool open, double now)
        {
            // Each open refresh pushes the expiry to now + 2; closing removes the pair at once.
            if (open) viewers[(drone, client)] = now + 2;
            else viewers.Remove((drone, client));
        }
        /// <summary>
        /// A drone counts as open while any of its clients holds an expiry later than now.
        /// </summary>
        internal bool IsOpen(ulong drone, double now) => viewers.Any(v => v.Key.Drone == drone && v.Value > now);
        internal void Prune(double now, Func<ulong, ulong, bool> valid)
        {
            // Keys are copied to an array before removal, so the dictionary is not changed while
            // it is being enumerated.
            foreach (var key in viewers.Where(v => v.Value <= now || !valid(v.Key.Drone, v.Key.Client)).Select(v => v.Key).ToArray())
                viewers.Remove(key);
        }
        internal void Disconnect(ulong client)
        {
            foreach (var key in viewers.Keys.Where(k => k.Client == client).ToArray()) viewers.Remove(key);
        }
        internal void Clear() => viewers.Clear();
    }
}

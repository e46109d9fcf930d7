/*
 * After a shovel's HitShovel runs, calls the plugin's ShovelSwung unless it was called with cancel
 * set. Any exception is reported rather than thrown.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace UtilityDrone
{
    [HarmonyPatch(typeof(Shovel), "HitShovel")]
    internal static class ShovelDronePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Shovel __instance, bool cancel)
        {
            if (cancel) return;
            try { Plugin.Instance?.ShovelSwung(__instance); }
            catch (Exception exception) { Plugin.Instance?.Report("Shovel hit on drone", exception); }
        }
    }
}

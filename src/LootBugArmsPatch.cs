/*
 * Reads a value from Plugin.BugArmsBefore before the hoarder bug's LateUpdate runs and passes it
 * through Harmony's __state to the plugin's LootBugArms after it.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UtilityDrone
{
    [HarmonyPatch(typeof(HoarderBugAI), "LateUpdate")]
    internal static class LootBugArmsPatch
    {
        [HarmonyPrefix]
        private static void Prefix(HoarderBugAI __instance, out float __state)
        {
            // The out parameter is set before the try, so if BugArmsBefore throws, the postfix
            // still receives 0.
            __state = 0f;
            try { __state = Plugin.BugArmsBefore(__instance); }
            catch (Exception exception) { Plugin.Instance?.Report("Loot bug arms", exception); }
        }

        [HarmonyPostfix]
        private static void Postfix(HoarderBugAI __instance, float __state)
        {
            try { Plugin.Instance?.LootBugArms(__instance, __state); }
            catch (Exception exception) { Plugin.Instance?.Report("Loot bug arms", exception); }
        }
    }
}

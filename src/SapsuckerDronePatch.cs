/*
 * Lets the plugin control the giant kiwi's AI. Before each DoAIInterval, the plugin's
 * SapsuckerThinking decides whether the game's own interval runs, with false skipping it.
 * SapsuckerWatching is called afterwards either way, because Harmony runs postfixes even when a
 * prefix skips the original. After every Update and every AnimationEventB, the plugin is told, and
 * any exception goes to Report. With no plugin instance, the game's methods run unchanged.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace UtilityDrone
{
    [HarmonyPatch(typeof(GiantKiwiAI), "DoAIInterval")]
    internal static class SapsuckerThinkPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(GiantKiwiAI __instance)
        {
            return Plugin.Instance == null || Plugin.Instance.SapsuckerThinking(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(GiantKiwiAI __instance)
        {
            Plugin.Instance?.SapsuckerWatching(__instance);
        }
    }

    [HarmonyPatch(typeof(GiantKiwiAI), "Update")]
    internal static class SapsuckerUpdatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(GiantKiwiAI __instance)
        {
            try { Plugin.Instance?.SapsuckerAttacking(__instance); }
            catch (Exception exception) { Plugin.Instance?.Report("Sapsucker drone attack", exception); }
        }
    }

    [HarmonyPatch(typeof(GiantKiwiAI), "AnimationEventB")]
    internal static class SapsuckerPeckPatch
    {
        [HarmonyPostfix]
        private static void Postfix(GiantKiwiAI __instance)
        {
            try { Plugin.Instance?.SapsuckerPecked(__instance); }
            catch (Exception exception) { Plugin.Instance?.Report("Sapsucker peck", exception); }
        }
    }
}

/*
 * Lets the plugin take part in the tulip snake's behaviour. When SnakeThinking returns false, the
 * game's DoAIInterval is skipped, and SnakeWatching runs afterwards regardless. When SnakeFree
 * returns false, OnCollideWithPlayer is skipped. After each Update and LateUpdate, the plugin's
 * SnakeLeapt and SnakeRiding are called, with any exception sent to Report. Without a plugin
 * instance, every original runs as normal.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace UtilityDrone
{
    [HarmonyPatch(typeof(FlowerSnakeEnemy), "DoAIInterval")]
    internal static class SnakeThinkPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(FlowerSnakeEnemy __instance)
        {
            return Plugin.Instance == null || Plugin.Instance.SnakeThinking(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(FlowerSnakeEnemy __instance)
        {
            Plugin.Instance?.SnakeWatching(__instance);
        }
    }

    [HarmonyPatch(typeof(FlowerSnakeEnemy), "Update")]
    internal static class SnakeUpdatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(FlowerSnakeEnemy __instance)
        {
            try { Plugin.Instance?.SnakeLeapt(__instance); }
            catch (Exception exception) { Plugin.Instance?.Report("Tulip snake leap", exception); }
        }
    }

    [HarmonyPatch(typeof(FlowerSnakeEnemy), "LateUpdate")]
    internal static class SnakeRidePatch
    {
        [HarmonyPostfix]
        private static void Postfix(FlowerSnakeEnemy __instance)
        {
            try { Plugin.Instance?.SnakeRiding(__instance); }
            catch (Exception exception) { Plugin.Instance?.Report("Tulip snake ride", exception); }
        }
    }

    [HarmonyPatch(typeof(FlowerSnakeEnemy), "OnCollideWithPlayer")]
    internal static class SnakeTouchPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(FlowerSnakeEnemy __instance)
        {
            return Plugin.Instance == null || Plugin.Instance.SnakeFree(__instance);
        }
    }
}

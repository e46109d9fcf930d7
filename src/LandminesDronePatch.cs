/*
 * Forwards three landmine events to the plugin: the fuse animation starting, the moment just
 * before detonation, and each spawned explosion with its position, kill and damage ranges,
 * non-lethal damage and car flag. Each forward sends any exception to the plugin's Report with a
 * label instead of letting it escape into the game's method. If Plugin.Instance is null, nothing
 * is called.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace UtilityDrone
{
    [HarmonyPatch(typeof(Landmine), "SetOffMineAnimation")]
    internal static class LandmineSetOffPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Landmine __instance)
        {
            try { Plugin.Instance?.MineSetOff(__instance); }
            catch (Exception exception) { Plugin.Instance?.Report("Landmine fuse", exception); }
        }
    }

    [HarmonyPatch(typeof(Landmine), "Detonate")]
    internal static class LandmineDetonatePatch
    {
        [HarmonyPrefix]
        private static void Prefix(Landmine __instance)
        {
            try { Plugin.Instance?.MineDetonating(__instance); }
            catch (Exception exception) { Plugin.Instance?.Report("Landmine detonation", exception); }
        }
    }

    [HarmonyPatch(typeof(Landmine), "SpawnExplosion")]
    internal static class ExplosionDronePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Vector3 explosionPosition, float killRange, float damageRange, int nonLethalDamage, bool goThroughCar)
        {
            // No explosion is passed on while the static Plugin.Grounding flag is set.
            if (Plugin.Grounding) return;
            try
            {
                Plugin.Instance?.ExplosionWentOff(explosionPosition, killRange, damageRange, nonLethalDamage, goThroughCar);
            }
            catch (Exception exception) { Plugin.Instance?.Report("Explosion hit on drone", exception); }
        }
    }
}

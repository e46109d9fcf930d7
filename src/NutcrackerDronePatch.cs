/*
 * Lets the plugin watch, steer and disarm nutcrackers. The plugin is told after each Update and
 * after each switch to a player target, and before the torso turns. Before FireGun runs, the
 * plugin can replace the gun's aim direction. DropGun is skipped for a nutcracker already marked
 * disarmed, and the nutcracker is marked after the drop. From then on, every listed aim, fire,
 * reload and drop method found on the type, RPCs included, is skipped for it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace UtilityDrone
{
    [HarmonyPatch(typeof(NutcrackerEnemyAI), "Update")]
    internal static class NutcrackerUpdatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(NutcrackerEnemyAI __instance)
        {
            Plugin.Instance?.NutcrackerUpdated(__instance);
        }
    }

    [HarmonyPatch(typeof(NutcrackerEnemyAI), "TurnTorsoToTargetDegrees")]
    internal static class NutcrackerTorsoPatch
    {
        [HarmonyPrefix]
        private static void Prefix(NutcrackerEnemyAI __instance)
        {
            try { Plugin.Instance?.NutcrackerTurning(__instance); }
            catch (Exception exception) { Plugin.Instance?.Report("Nutcracker torso turn", exception); }
        }
    }

    [HarmonyPatch(typeof(NutcrackerEnemyAI), "FireGun")]
    internal static class NutcrackerFirePatch
    {
        [HarmonyPrefix]
        private static void Prefix(NutcrackerEnemyAI __instance, Vector3 gunPosition, ref Vector3 gunForward)
        {
            try
            {
                if (Plugin.Instance != null)
                {
                    // gunForward is passed by ref, so the vector NutcrackerAim returns becomes the
                    // direction the original FireGun uses. If NutcrackerAim throws, the original
                    // direction stays.
                    gunForward = Plugin.Instance.NutcrackerAim(__instance, gunPosition, gunForward);
                }
            }
            catch (Exception exception) { Plugin.Instance?.Report("Nutcracker aim at drone", exception); }
        }
    }

    [HarmonyPatch(typeof(NutcrackerEnemyAI), "SwitchTargetToPlayer")]
    internal static class NutcrackerTargetPatch
    {
        [HarmonyPostfix]
        private static void Postfix(NutcrackerEnemyAI __instance)
        {
            try { Plugin.Instance?.NutcrackerTookPlayer(__instance); }
            catch (Exception exception) { Plugin.Instance?.Report("Nutcracker target switch", exception); }
        }
    }

    [HarmonyPatch(typeof(NutcrackerEnemyAI), "DropGun")]
    internal static class NutcrackerDropPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(NutcrackerEnemyAI __instance)
        {
            // Returning false skips the original DropGun for a nutcracker the plugin already
            // counts as disarmed, so a repeated drop after the first does nothing.
            return !Plugin.Disarmed(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(NutcrackerEnemyAI __instance)
        {
            // Harmony runs this postfix even when the prefix skipped the original, so MarkDisarmed
            // can be called for a nutcracker that is already marked.
            try { Plugin.MarkDisarmed(__instance); }
            catch (Exception exception) { Plugin.Instance?.Report("Nutcracker disarm", exception); }
        }
    }

    [HarmonyPatch]
    internal static class NutcrackerDisarmedPatch
    {
        /// <summary>
        /// Harmony applies the prefix below to each method yielded here. A name not found on
        /// NutcrackerEnemyAI gives null from AccessTools.Method and is left out instead of failing
        /// the patch.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new string[]
            {
                "AimGunServerRpc",
                "AimGunClientRpc",
                "FireGunServerRpc",
                "FireGunClientRpc",
                "FireGun",
                "ReloadGunServerRpc",
                "ReloadGunClientRpc",
                "DropGunServerRpc",
                "DropGunClientRpc"
            })
            {
                MethodInfo method = AccessTools.Method(typeof(NutcrackerEnemyAI), name);
                if (method != null) yield return method;
            }
        }

        /// <summary>
        /// Priority 800 places this prefix ahead of prefixes at Harmony's default priority.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(800)]
        private static bool Prefix(NutcrackerEnemyAI __instance)
        {
            // Armed nutcrackers run normally. For a disarmed one, Plugin.Unready is called and
            // false skips the original method.
            if (!Plugin.Disarmed(__instance)) return true;
            Plugin.Unready(__instance);
            return false;
        }
    }
}

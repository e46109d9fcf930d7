/*
 * Takes a value from Plugin.Before ahead of the turret's Update and passes it through Harmony's
 * __state to the plugin's TurretUpdated after it. If Plugin.Before throws, the postfix receives
 * the default TurretBefore instead.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UtilityDrone
{
    [HarmonyPatch(typeof(Turret), "Update")]
    internal static class TurretUpdatePatch
    {
        [HarmonyPrefix]
        private static void Prefix(Turret __instance, out Plugin.TurretBefore __state)
        {
            __state = default(Plugin.TurretBefore);
            try { __state = Plugin.Before(__instance); }
            catch (Exception exception) { Plugin.Instance?.Report("Turret drone aim", exception); }
        }

        [HarmonyPostfix]
        private static void Postfix(Turret __instance, Plugin.TurretBefore __state)
        {
            Plugin.Instance?.TurretUpdated(__instance, __state);
        }
    }
}

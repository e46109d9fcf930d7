/*
 * Blocks the terminal's escape handling while the plugin's View reports HoldsEscape. With no
 * plugin instance or view, escape works as usual.
 */
using HarmonyLib;
using UnityEngine;

namespace UtilityDrone
{
    [HarmonyPatch(typeof(Terminal), "PressESC")]
    internal static class PingEscapePatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            return Plugin.Instance == null || Plugin.Instance.View == null || !Plugin.Instance.View.HoldsEscape;
        }
    }
}

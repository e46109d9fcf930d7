/*
 * Two Harmony prefixes, run at priority 800, intercept the player's interact tap and hold
 * handling. When the storage view claims cargo input for that player, its cargo hold is cancelled
 * and the original handler is skipped.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
namespace UtilityDrone;
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Interact_performed))]
internal static class DroneCargoTapPatch
{
    [HarmonyPrefix, HarmonyPriority(800)]
    static bool Prefix(PlayerControllerB __instance)
    {
        StorageView view = Plugin.Instance.Storage;
        // Returning true lets the game handle the interaction normally.
        if (!view.OwnsCargoInput(__instance)) return true;
        view.CancelCargoHold(__instance);
        return false;
    }
}
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.ClickHoldInteraction))]
internal static class DroneCargoHoldPatch
{
    [HarmonyPrefix, HarmonyPriority(800)]
    static bool Prefix(PlayerControllerB __instance)
    {
        StorageView view = Plugin.Instance.Storage;
        if (!view.OwnsCargoInput(__instance)) return true;
        view.CancelCargoHold(__instance);
        return false;
    }
}

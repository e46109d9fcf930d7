/*
 * Harmony prefixes, run first, that cancel a player's local grab when Storage.BlockNativeGrab
 * returns true, and cancel server grab requests for network objects carrying DroneMarker; a
 * reference that fails to resolve still proceeds.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace UtilityDrone;

[HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
internal static class DroneGrabPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(PlayerControllerB __instance)
        => !Plugin.Instance.Storage.BlockNativeGrab(__instance);
}

[HarmonyPatch(typeof(PlayerControllerB), "GrabObjectServerRpc")]
internal static class DroneServerGrabPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(NetworkObjectReference __0)
        => !__0.TryGet(out var networkObject)
        || !networkObject.GetComponent<DroneMarker>();
}

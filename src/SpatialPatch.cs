using HarmonyLib;

namespace UtilityDrone;

// Refreshes the spatial audio of every known drone after each item's LateUpdate.
[HarmonyPatch(typeof(GrabbableObject), "LateUpdate")]
internal static class SpatialPatch
{
    [HarmonyPostfix]
    private static void Postfix(GrabbableObject __instance)
    {
        // This runs after every item's LateUpdate, and only known drones get the audio refresh.
        if (DroneMarker.Known(__instance)) Plugin.Instance.UpdateSpatial(__instance);
    }
}

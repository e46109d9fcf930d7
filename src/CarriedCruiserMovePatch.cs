/*
 * Lets the plugin move a carried cruiser after each of the vehicle's FixedUpdate steps, and skips
 * the vehicle's physics sync to other clients while the plugin reports that cruiser as carried.
 */
using HarmonyLib;

namespace UtilityDrone
{
    [HarmonyPatch(typeof(VehicleController), "FixedUpdate")]
    internal static class CarriedCruiserMovePatch
    {
        [HarmonyPostfix]
        private static void Postfix(VehicleController __instance)
        {
            Plugin.Instance.MoveCarriedCruiser(__instance);
        }
    }

    [HarmonyPatch(typeof(VehicleController), "SyncCarPhysicsToOtherClients")]
    internal static class CarriedCruiserSyncPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(VehicleController __instance)
        {
            return !Plugin.Instance.CruiserCarried(__instance);
        }
    }
}

/*
 * Harmony postfixes carry a drone item's battery charge through saving and loading. On save, an
 * item with a DroneMarker has its save integer replaced by the encoded charge. On load, that
 * integer is decoded, clamped into 0..1, kept on the marker and turned into a new Battery. Items
 * without a marker keep the game's own value, and at Start every item goes through
 * DroneItem.InitializeBattery.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace UtilityDrone
{
    /// <summary>Persist the bundled battery's charge in the drone item's scrap save value.</summary>
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.GetItemDataToSave))]
    static internal class BatterySavePatch
    {
        [HarmonyPostfix]
        static void Postfix(GrabbableObject __instance, ref int __result)
        {
            // A drone with no inserted battery is saved as full charge (1).
            if (__instance.GetComponent<DroneMarker>())
                __result = ShotgunRules.Save(__instance.insertedBattery?.charge ?? 1f, 0);
        }
    }

    /// <summary>Restore a saved drone charge.</summary>
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.LoadItemSaveData))]
    static internal class BatteryLoadPatch
    {
        [HarmonyPostfix]
        static void Postfix(GrabbableObject __instance, int saveData)
        {
            var marker = __instance.GetComponent<DroneMarker>();
            if (!marker) return;
            marker.StoredCharge = Mathf.Clamp01(ShotgunRules.Charge(saveData));
            // The first argument is true exactly when the clamped charge is zero.
            __instance.insertedBattery = new Battery(marker.StoredCharge <= 0f, marker.StoredCharge);
        }
    }

    /// <summary>Initialize the battery of a drone item when it starts.</summary>
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.Start))]
    static internal class BatteryStartPatch
    {
        [HarmonyPostfix]
        static void Postfix(GrabbableObject __instance)
        {
            // Runs for every grabbable object, not only drones.
            DroneItem.InitializeBattery(__instance);
        }
    }
}

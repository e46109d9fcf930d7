/*
 * Harmony postfixes on GrabbableObject keep battery charge for items carrying DroneMarker. Saving
 * stores charge times 10000 as an integer, so 0.4567 becomes 4567. Loading divides it back and
 * clamps to 0..1. Start hands every item to DroneItem.InitializeBattery.
 */
using HarmonyLib;
using UnityEngine;
namespace UtilityDrone
{
/// <summary>
/// A loaded charge of zero or below builds a Battery flagged empty.
/// </summary>
[HarmonyPatch(typeof(GrabbableObject),"LoadItemSaveData")] internal static class BatteryLoadPatch{[HarmonyPostfix] static void Postfix(GrabbableObject __instance,int saveData){var m=__instance.GetComponent<DroneMarker>();if(m){m.StoredCharge=Mathf.Clamp01(saveData/10000f);__instance.insertedBattery=new Battery(m.StoredCharge<=0,m.StoredCharge);}}}
/// <summary>
/// A missing battery is saved as full charge, which is 10000.
/// </summary>
[HarmonyPatch(typeof(GrabbableObject),"GetItemDataToSave")] internal static class BatterySavePatch{[HarmonyPostfix] static void Postfix(GrabbableObject __instance,ref int __result){if(__instance.GetComponent<DroneMarker>())__result=Mathf.RoundToInt(Mathf.Clamp01(__instance.insertedBattery?.charge??1f)*10000f);}}
[HarmonyPatch(typeof(GrabbableObject),"Start")] internal static class BatteryStartPatch{[HarmonyPostfix] static void Postfix(GrabbableObject __instance){DroneItem.InitializeBattery(__instance);}}
}

/*
 * Blocks client item use while storage or the dock UI is active. Drone items are blocked always;
 * for any other item the original method runs.
 */
using HarmonyLib;
using UnityEngine;
namespace UtilityDrone
{
[HarmonyPatch(typeof(GrabbableObject),"UseItemOnClient")] internal static class DeployPatch{[HarmonyPrefix] static bool Prefix(GrabbableObject __instance,bool buttonDown){if(Plugin.Instance.Storage.Active||Plugin.Instance.DockUI.Active)return false;return !__instance.GetComponent<DroneMarker>();}}
}

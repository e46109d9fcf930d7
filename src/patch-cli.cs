/*
 * Harmony hooks that forward two game events to the plugin. Each grabbable item's LateUpdate is
 * followed by a spatial update, and preparation runs before the ship's items are saved.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Toggle = UnityEngine.UI.Toggle;

namespace UtilityDrone
{
    #region Harmony patches

    [HarmonyPatch(typeof(GrabbableObject), "LateUpdate")]
    internal static class SpatialPatch
    { [HarmonyPostfix] static void Postfix(GrabbableObject __instance) { Plugin.Instance.UpdateSpatial(__instance); } }

    /// <summary>
    /// First priority places this prefix ahead of lower-priority prefixes on the save method, so
    /// preparation happens before they run.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip")]
    internal static class PrepareShipSavePatch
    { [HarmonyPrefix, HarmonyPriority(Priority.First)] static void Prefix() { Plugin.Instance.PrepareSave(); } }
    #endregion
}

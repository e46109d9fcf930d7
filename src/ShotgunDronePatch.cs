/*
 * After a shotgun's ShootGun runs, passes the gun and its shot position and direction to the
 * plugin's ShotgunFired. Any exception goes to Report instead of the game.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace UtilityDrone
{
    [HarmonyPatch(typeof(ShotgunItem), "ShootGun")]
    internal static class ShotgunDronePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ShotgunItem __instance, Vector3 shotgunPosition, Vector3 shotgunForward)
        {
            try { Plugin.Instance?.ShotgunFired(__instance, shotgunPosition, shotgunForward); }
            catch (Exception exception) { Plugin.Instance?.Report("Shotgun hit on drone", exception); }
        }
    }
}

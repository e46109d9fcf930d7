/*
 * Calls the plugin's PrepareSave just before the game saves the ship's items, at priority 800 so
 * it runs ahead of default-priority prefixes.
 */
using HarmonyLib;

namespace UtilityDrone
{
    [HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip")]
    internal static class PrepareShipSavePatch
    {
        [HarmonyPrefix, HarmonyPriority(800)]
        private static void Prefix()
        {
            Plugin.Instance.PrepareSave();
        }
    }
}

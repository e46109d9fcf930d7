using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace UtilityDrone
{
    /// <summary>
    /// Keeps the game's facility occlusion culler following a piloted drone's
    /// camera rather than the local player's. After every culler update the
    /// culler is re-aimed at the viewed drone camera, and snapped back to the
    /// start tile when the culling rules call for it.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.UpdateOcclusionCuller))]
    internal static class DroneCullingPatch
    {
        /// <summary>The plugin id of CullFactory, which replaces the game's culler.</summary>
        internal const string CullFactoryId = "com.fumiko.CullFactory";

        /// <summary>The culler's current-tile field, read to see whether it
        /// has lost its tile; resolved once.</summary>
        private static readonly FieldInfo CurrentTile = AccessTools.Field(typeof(AdjacentRoomCullingModified), "currentTile");

        /// <summary>The cached presence of the CullFactory plugin.</summary>
        private static bool? cullFactory;

        /// <summary>Whether CullFactory is loaded, looked up once.</summary>
        private static bool CullFactoryLoaded
        {
            // Whether the plugin is loaded is looked up on first use and cached for the session.
            get => cullFactory ??= Chainloader.PluginInfos.ContainsKey(CullFactoryId);
        }

        /// <summary>Re-aims the culler at the viewed drone camera, if any.</summary>
        /// <param name="__instance">The game's start-of-round instance.</param>
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance)
        {
            // Exceptions are caught and reported so a failure here does not escape into the game's
            // culler update.
            try
            {
                var plugin = Plugin.Instance;
                if (plugin is null || !__instance.occlusionCuller)
                {
                    return;
                }

                var view = plugin.View;
                var viewed = view is not null && view.Active;
                // insideDrone is false when the viewed drone has no entry in Fleet.
                var insideDrone = viewed && plugin.Fleet.TryGetValue(view.Drone, out var state) && state.Inside;
                if (!CullingRules.FollowDrone(CullFactoryLoaded, viewed, insideDrone))
                {
                    return;
                }

                // The render camera may have been destroyed; Unity's null check covers that.
                if (!view.RenderCamera)
                {
                    return;
                }

                var position = view.RenderCamera.transform.position;
                // As a postfix this runs after the game's own update, so it overrides the aim at
                // the local player.
                __instance.SetOcclusionCullerToPosition(position);

                var culler = __instance.occlusionCuller;
                // Without a RoundManager, start is null and the start-bounds test is false.
                var start = RoundManager.Instance ? RoundManager.Instance.startRoomSpecialBounds : null;

                // The culler has lost its current tile.
                var tileLost = CurrentTile is not null && CurrentTile.GetValue(culler) is null;
                // If the tile field could not be resolved, the tile counts as not lost.
                if (CullingRules.SnapToStart(culler.enabled, tileLost, start && start.bounds.Contains(position)))
                {
                    // Snap the culler back to the start tile.
                    culler.SetToStartTile();
                }
            }
            catch (System.Exception exception)
            {
                Plugin.Instance?.Report("Drone facility culling", exception);
            }
        }
    }
}

/*
 * Tracks a health ceiling per player, resolves client ids to player slots, and draws player
 * markers on the drone's HUD. The ceiling combines a value read by reflection from an optional
 * upgrades plugin with a per-client peak that Observe records on each call and Reset clears.
 * PlayerIdRules and PlayerIds map client ids through the round's client-to-index table, scanning
 * actualClientId only when that table is null or empty. PlayerMarkers draws a figure, an optional
 * edge arrow and a name and distance label for each player on the drone's side, caching the side
 * checks for one second at a time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;

namespace UtilityDrone
{
    /// <summary>Ceiling-only support for Lategame Upgrades health upgrades.</summary>
    internal static class PlayerHealthCap
    {
        const string UpgradesPlugin = "com.malco.lethalcompany.moreshipupgrades";
        const string Stimpack = "MoreShipUpgrades.UpgradeComponents.TierUpgrades.AttributeUpgrades.Stimpack";
        /// <summary>
        /// Set before the lookup runs, so a missing plugin or type is looked for only once.
        /// </summary>
        static bool searched;
        static FieldInfo instance, levels;
        static MethodInfo healthFor;
        /// <summary>
        /// Keyed by playerClientId, while the upgrade table below is keyed by Steam id.
        /// </summary>
        static readonly Dictionary<ulong, int> peaks = new Dictionary<ulong, int>();

        static void FindUpgrades()
        {
            searched = true;
            PluginInfo plugin;
            // A missing plugin or destroyed instance leaves every member null, so Upgraded returns
            // vanilla health.
            if (!Chainloader.PluginInfos.TryGetValue(UpgradesPlugin, out plugin) || !plugin.Instance) return;
            // The type is resolved from the plugin's own assembly, not from this one.
            var type = plugin.Instance.GetType().Assembly.GetType(Stimpack);
            if (type == null) return;
            instance = AccessTools.Field(type, "Instance");
            levels = AccessTools.Field(type, "playerHealthLevels");
            healthFor = AccessTools.Method(type, "GetHealthFromPlayer",
                new[] { typeof(int), typeof(ulong) });
        }
        static int Upgraded(PlayerControllerB player)
        {
            if (!searched) FindUpgrades();
            if (instance == null || levels == null || healthFor == null) return HealRules.VanillaHealth;
            try
            {
                var value = instance.GetValue(null);
                if (value == null) return HealRules.VanillaHealth;
                var table = levels.GetValue(value) as Dictionary<ulong, int>;
                // A player with no entry in the level table gets vanilla health without invoking
                // the plugin.
                if (table == null || !table.ContainsKey(player.playerSteamId)) return HealRules.VanillaHealth;
                return (int)healthFor.Invoke(null, new object[] { HealRules.VanillaHealth, player.playerSteamId });
            }
            catch (Exception e) { instance = null; Plugin.Instance.Report(
                "Lategame Upgrades health lookup failed", e); return HealRules.VanillaHealth; }
        }
        internal static int For(PlayerControllerB player)
        {
            int peak;
            // A client with no recorded peak passes 0 to the cap.
            return HealRules.Cap(Upgraded(player), peaks.TryGetValue(player.playerClientId, out peak) ? peak : 0);
        }
        internal static void Observe()
        {
            if (!StartOfRound.Instance) return;
            bool inShip = StartOfRound.Instance.inShipPhase;
            // Only controlled, living players update their peak; dead or empty slots keep whatever
            // was last recorded.
            foreach (var player in StartOfRound.Instance.allPlayerScripts)
                if (player && player.isPlayerControlled && !player.isPlayerDead)
                {
                    int peak;
                    // A missing entry leaves peak at 0, the out default.
                    peaks.TryGetValue(player.playerClientId, out peak);
                    peaks[player.playerClientId] = HealRules.Peak(peak, player.health, inShip);
                }
        }
        internal static void Reset() { peaks.Clear(); }
    }

    internal static class PlayerIdRules
    {
        internal static int Index(IReadOnlyDictionary<ulong, int> list, ulong client, int players)
        {
            if (list == null || players <= 0) return -1;
            // The stored index must fall inside the player array: with 4 players, an entry of 4 or
            // -1 gives -1.
            int found; return list.TryGetValue(client, out found) && found >= 0 && found < players
                ? found : -1;
        }
        internal static ulong Client(IReadOnlyDictionary<ulong, int> list, int index, ulong fallback)
        {
            if (list == null || index < 0) return fallback;
            // Linear scan returning the first client mapped to that index; an index of -1 from
            // Array.IndexOf returns the fallback at the guard above.
            foreach (var item in list) if (item.Value == index) return item.Key;
            return fallback;
        }
        internal static bool UseFallback(IReadOnlyDictionary<ulong, int> list)
        { return list == null || list.Count == 0; }
    }
    internal static class PlayerIds
    {
        internal static PlayerControllerB Find(ulong client)
        {
            var start = StartOfRound.Instance;
            if (!start || start.allPlayerScripts == null) return null;
            var players = start.allPlayerScripts; var list = start.ClientPlayerList;
            int index = PlayerIdRules.Index(list, client, players.Length);
            // A slot that is found but destroyed yields null without falling back to the scan.
            if (index >= 0) return players[index] ? players[index] : null;
            // A populated table that lacks the client means no match; the scan only runs when the
            // table is null or empty.
            if (!PlayerIdRules.UseFallback(list)) return null;
            foreach (var player in players) if (player && player.actualClientId == client) return player;
            return null;
        }
        internal static ulong IdOf(PlayerControllerB player)
        {
            var start = StartOfRound.Instance;
            // A null or destroyed player maps to ulong.MaxValue.
            if (!player) return ulong.MaxValue;
            if (!start || start.allPlayerScripts == null) return player.actualClientId;
            return PlayerIdRules.Client(start.ClientPlayerList,
                Array.IndexOf(start.allPlayerScripts, player), player.actualClientId);
        }
    }
    internal static class PlayerMarkers
    {
        static GUIStyle label;
        /// <summary>
        /// Cached per-slot result of the side check, refreshed by Draw.
        /// </summary>
        static bool[] sameSide = new bool[0];
        static bool sidesInside;
        /// <summary>
        /// Starts at negative infinity so the first Draw always refreshes the cache.
        /// </summary>
        static float nextSides = float.NegativeInfinity;
        internal const float SideSeconds = 1f;
        internal static void Draw(Camera camera, PlayerControllerB local, bool droneInside)
        {
            var start = StartOfRound.Instance;
            if (!camera || !start || start.allPlayerScripts == null) return;
            if (label == null) label = HudTheme.Style(14, TextAnchor.MiddleCenter, true, FontStyle.Bold, false);
            var accent = HudTheme.Accent; var players = start.allPlayerScripts;
            // Refreshes when the player count changes, the drone crosses sides or a second has
            // passed; between refreshes a player who changes sides keeps the old result.
            if (sameSide.Length != players.Length || droneInside != sidesInside
                || Time.unscaledTime >= nextSides)
            {
                if (sameSide.Length != players.Length) sameSide = new bool[players.Length];
                nextSides = Time.unscaledTime + SideSeconds; sidesInside = droneInside;
                for (int found = 0; found < players.Length; found++)
                    sameSide[found] = players[found] && Rules.SameSide(players[found].isInsideFactory, droneInside);
            }
            for (int index = 0; index < players.Length; index++)
            {
                var player = players[index];
                if (!sameSide[index] || !player || player.disconnectedMidGame) continue;
                // Skips living slots no one controls; dead players still get a marker.
                if (!player.isPlayerControlled && !player.isPlayerDead) continue;
                var position = player.transform.position + Vector3.up * 1.8f;
                bool usedBody = false;
                // A body can move under the last render, so use its first physics part.
                if (player.isPlayerDead && player.deadBody)
                {
                    var parts = player.deadBody.bodyParts;
                    // Falls back to the body's transform when the first part is missing or
                    // destroyed.
                    position = parts != null && parts.Length > 0 && parts[0] ? parts[0].position
                        : player.deadBody.transform.position;
                    position += Vector3.up * .4f; usedBody = true;
                }
                var viewport = camera.WorldToViewportPoint(position);
                // Skips points whose projection is NaN or infinite.
                if (!Rules.Finite(viewport.x) || !Rules.Finite(viewport.y) || !Rules.Finite(viewport.z)) continue;
                var marker = Rules.PlayerMarker(viewport.x, viewport.y, viewport.z);
                float x = marker.Item1 * Screen.width;
                // Viewport y grows upward and GUI y grows downward, so it is flipped.
                float y = (1 - marker.Item2) * Screen.height;
                var tint = player.isPlayerDead ? new Color(1, .2f, .2f) : accent;
                var oldColor = GUI.color;
                // The finally block assigns the returned matrix back to GUI.matrix, so every path
                // out of the body resets it.
                var hudMatrix = HudTheme.ScaleAbout(new Vector2(x, y), HudTheme.UserScale);
                try
                {
                    GUI.color = tint;
                    // Six white rectangles tinted by GUI.color form a small figure: head, torso,
                    // two arms and two legs.
                    GUI.DrawTexture(new Rect(x - 3, y - 11, 6, 6), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(x - 3, y - 3, 6, 9), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(x - 7, y - 2, 3, 7), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(x + 4, y - 2, 3, 7), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(x - 3, y + 6, 2, 6), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(x + 1, y + 6, 2, 6), Texture2D.whiteTexture);
                    if (marker.Item3)
                    {
                        // Direction from screen center in GUI space, where y grows downward, hence
                        // .5 minus the viewport y.
                        var direction = new Vector2(marker.Item1 - .5f, .5f - marker.Item2).normalized;
                        var center = new Vector2(x, y) + direction * 22;
                        var previous = GUI.matrix;
                        var degrees = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
                        // Two 10-pixel strokes rotated 35 degrees either side of the direction
                        // around a point 22 pixels out form an arrowhead; the matrix is restored
                        // after each stroke so the rotations do not stack.
                        GUIUtility.RotateAroundPivot(degrees - 35, center);
                        GUI.DrawTexture(new Rect(center.x - 10, center.y - 1, 10, 2), Texture2D.whiteTexture);
                        GUI.matrix = previous;
                        GUIUtility.RotateAroundPivot(degrees + 35, center);
                        GUI.DrawTexture(new Rect(center.x - 10, center.y - 1, 10, 2), Texture2D.whiteTexture);
                        GUI.matrix = previous;
                    }
                    // Restored before the label, which takes the tint as an argument instead.
                    GUI.color = oldColor;
                    string name = player.playerUsername;
                    if (string.IsNullOrWhiteSpace(name)) name = "Employee " + player.playerClientId.ToString();
                    if (player == local) name += " (YOU)";
                    // [DEAD] means the position came from the body; without a body it is the
                    // player's last transform position.
                    if (player.isPlayerDead) name += usedBody ? " [DEAD]" : " [DEAD: last position]";
                    string text = name + "\n" + Vector3.Distance(camera.transform.position, position).ToString("0") + " m";
                    // The 240-pixel label is centered on x but clamped so its left edge stays
                    // between 5 and Screen.width - 245.
                    HudTheme.Label(new Rect(Mathf.Clamp(x - 120, 5, Mathf.Max(5, Screen.width - 245)), y + 13, 240, 42),
                        text, label, tint, HudThemeRules.ShadowOffset);
                }
                finally { GUI.matrix = hudMatrix; }
            }
        }
    }
}

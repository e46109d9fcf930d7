/*
 * Stops the quick menu from opening while the dock menu is open, and also right after the view
 * leaves the station, by using a Harmony prefix on its opener. It also holds the page, sizing and
 * pulse rules the dock menu uses.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace UtilityDrone
{
    // Escape closes the dock menu instead of opening the quick menu.
    [HarmonyPatch(typeof(QuickMenuManager), "OpenQuickMenu")]
    internal static class DockManagementEscapePatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // Returning false skips the game's quick menu. This first case swallows the key press
            // right after leaving the station, without touching the dock menu.
            if (Plugin.Instance?.View != null && Plugin.Instance.View.JustLeftStation) return false;
            DockManagementUI ui = Plugin.Instance?.DockUI;
            if (ui == null || !ui.Active) return true;
            ui.Dismiss();
            return false;
        }
    }

    internal static class DockUIRules
    {
        internal const int Home = 0, ModulePage = 1, ColorPage = 2, PresetPage = 3, AccessoryPage = 4, CosmeticsPage = 5, UpgradePage = 6, DefaultSize = 75, MinSize = 40, MaxSize = 100;

        internal static int ParentPage(int page)
        {
            // The colour and accessory pages back out to the cosmetics page; every other page
            // backs out to Home.
            return page == ColorPage || page == AccessoryPage ? CosmeticsPage : Home;
        }

        internal static bool ShowsPreview(int page)
        {
            return page == ModulePage || page == ColorPage || page == PresetPage || page == AccessoryPage;
        }

        internal static float Scale(float fit, int percent)
        {
            // A zero, negative, NaN (every comparison with NaN is false) or infinite fit falls
            // back to a scale of 1.
            if (!(fit > 0) || float.IsInfinity(fit)) return 1;
            float ratio = Math.Min(MaxSize, Math.Max(MinSize, percent)) / 100f;
            // The result never exceeds fit. For example, fit 2 at 75% gives max(1.5, 1) = 1.5. Fit
            // .5 at 40% gives max(.2, .267) = .267, so small fits shrink less than the raw ratio.
            return Math.Min(fit, Math.Max(fit * ratio, Math.Min(fit, 1f) * ratio / .75f));
        }

        internal static float Pulse(float time, float seconds)
        {
            if (!(seconds > 0) || float.IsNaN(time) || float.IsInfinity(time)) return 0;
            // This is a raised cosine: 0 at time 0, 1 after half of seconds, and back to 0 after a
            // full period.
            return .5f - .5f * (float)Math.Cos(time / seconds * 2 * Math.PI);
        }
    }
}

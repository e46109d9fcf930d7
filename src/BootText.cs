/*
 * Draws two HUD overlays through OnGUI. One is a centred boot message whose alpha comes from
 * DockingRules.BootAlpha. The other is a recall label with a segmented progress bar beneath it.
 * Each caches its GUIStyle and rebuilds it only when the screen-derived font size changes, and
 * each wraps its drawing in HudTheme.Stylized, which is disposed at the end of the call.
 */
using UnityEngine;

namespace UtilityDrone
{
    /// <summary>Boot splash and recall progress text in the HUD style.</summary>
    static internal class BootText
    {
        static GUIStyle style, recallStyle;
        internal static void Draw(float elapsed)
        {
            float alpha = DockingRules.BootAlpha(elapsed);
            // Nothing is drawn once the fade has reached zero.
            if (alpha <= 0) return;
            // Scales against a 640-pixel reference height, 36 there and never below 14; at 1080 it
            // is 61.
            int size = Mathf.Max(14, Mathf.RoundToInt(Screen.height * 36f / 640f));
            if (style == null || style.fontSize != size)
            {
                style = HudTheme.Style(size, TextAnchor.MiddleCenter, false, FontStyle.Bold, true);
            }
            using var glyphs = HudTheme.Stylized();
            Color color = HudTheme.Main; color.a = alpha;
            HudTheme.Label(new Rect(0, Screen.height * .5f - size, Screen.width, size * 2f), "Company Utility Drone OS 0.8 Starting...", style, color, HudThemeRules.ShadowOffset);
        }

        internal static void DrawRecall(float progress, float top, string text = null)
        {
            // Same scaling at 18 per 640 pixels, times the user's HUD scale, with a minimum of 12.
            int size = Mathf.Max(12, Mathf.RoundToInt(Screen.height * 18f / 640f * HudTheme.UserScale));
            if (recallStyle == null || recallStyle.fontSize != size)
                recallStyle = HudTheme.Style(size, TextAnchor.MiddleCenter, false, FontStyle.Bold, true);
            using var glyphs = HudTheme.Stylized();
            Color main = HudTheme.Main;
            var label = new Rect(0, top, Screen.width, size * 1.4f);
            HudTheme.Label(label, text ?? "RECALLING DRONE...", recallStyle, main, HudThemeRules.ShadowOffset);
            // The bar is 11 font sizes wide and 0.7 tall, centred a quarter size below the label,
            // with whole-pixel rounding.
            float width = Mathf.Round(size * 11f), height = Mathf.Round(size * .7f);
            HudTheme.Bar(new Rect(Mathf.Round((Screen.width - width) * .5f), Mathf.Round(label.yMax + size * .25f), width, height), progress, main, Rules.RecallSegments, false);
        }
    }
}

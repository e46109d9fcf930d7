/*
 * Tick stamps the time of each heal, and Draw, called from the GUI pass, turns the seconds since
 * then into a fading green full-screen vignette through HealRules.GlowAlpha.
 */
using UnityEngine;

namespace UtilityDrone
{
    // Green screen-edge flash over the local view when the drone heals a worker.
    internal static class HealGlow
    {
        /// <summary>
        /// Negative infinity makes the elapsed time infinite, which GlowAlpha reads as no glow.
        /// </summary>
        private static float lastHealed = float.NegativeInfinity;
        private static Texture2D vignette;

        internal static void Tick(bool healed)
        {
            if (healed) lastHealed = Time.time;
        }

        internal static void Reset() { lastHealed = float.NegativeInfinity; }

        internal static void Draw(bool alive)
        {
            // Drawing only on Repaint avoids painting once per other GUI event.
            if (!alive || Event.current.type != EventType.Repaint) return;
            float alpha = HealRules.GlowAlpha(Time.time - lastHealed);
            if (alpha <= 0f) return;
            if (vignette is null) vignette = NeedleBuff.Vignette();
            // The tint is restored afterwards so later GUI drawing is not tinted green.
            Color previous = GUI.color;
            Color green = DroneHealBeam.Green;
            GUI.color = new Color(green.r, green.g, green.b, alpha);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), vignette);
            GUI.color = previous;
        }
    }
}

/*
 * Drives a full-screen white flash from static state. Trigger records a peak and a start time on
 * the unscaled clock. Draw, called from OnGUI, paints the screen at the alpha derived from those
 * two values.
 */
using UnityEngine;

namespace UtilityDrone
{
    /// <summary>Full-screen white flash with a short hold and a fading decay, drawn through OnGUI.</summary>
    static internal class BlastFlash
    {
        internal const float Hold = .15f, Fade = 2.6f;
        static float started = -100, peak;
        internal static void Trigger(float strength)
        {
            if (strength <= 0) return;
            // A new trigger never lowers an active flash; the peak becomes the larger of the new
            // strength and what is showing now.
            peak = Mathf.Max(strength, Active ? Current : 0);
            started = Time.unscaledTime;
        }
        static bool Active => Time.unscaledTime - started < Hold + Fade;
        static float Current
        {
            get
            {
                float elapsed = Time.unscaledTime - started;
                if (elapsed <= Hold) return peak;
                // After the 0.15 s hold, alpha falls quadratically over 2.6 s; halfway through the
                // fade it is a quarter of the peak.
                float left = 1f - Mathf.Clamp01((elapsed - Hold) / Fade);
                return peak * left * left;
            }
        }
        internal static void Draw()
        {
            // Paints only on Repaint so other OnGUI events add nothing.
            if (!Active || Event.current.type != EventType.Repaint) return;
            // The previous GUI colour is saved here and restored after drawing.
            var oldColor = GUI.color;
            GUI.color = new Color(1, 1, .97f, Current);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = oldColor;
        }
    }
}

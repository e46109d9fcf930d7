using System;

namespace UtilityDrone
{
    // The layout and fade rules for the drone's module notice.
    internal static class ModuleWindowRules
    {
        internal const int NameLargest = 38;
        internal const int NameSmallest = 24;
        internal const int NoteLargest = 18;
        internal const int NoteSmallest = 11;
        internal const float TextWidth = 240f;
        internal const float NameTop = 42f;
        internal const float NameHeight = 46f;
        internal const float NoteTop = 88f;
        internal const float NoteHeight = 48f;

        internal const float IdleSeconds = 5f;
        internal const float FadeSeconds = 2f;
        internal const float FadedAlpha = 0.15f;

        // The opacity to hold after the window has been asleep for `idle`
        // seconds: opaque up to five, then easing down to the faint floor over
        // two more, so it never steps between the two.
        internal static float Alpha(float idle)
        {
            // NaN and negative idle times count as freshly woken and stay opaque.
            if (float.IsNaN(idle) || idle <= IdleSeconds) return 1f;
            // Six seconds idle gives t = 0.5 and alpha 1 - 0.85 × 0.5 = 0.575; from seven seconds
            // on, alpha holds at 0.15.
            float t = Math.Min(1f, (idle - IdleSeconds) / FadeSeconds);
            return 1f - (1f - FadedAlpha) * t;
        }
    }
}

/*
 * Constants and pure helpers for sizing, fading and laying out HUD elements: alpha levels, a
 * clamped user scale, stripe rows for icons, the top of a bar under a caption, and how many meter
 * segments are lit. Each helper checks its float inputs with Rules.Finite and falls back to a
 * fixed value when a check fails. No state is shared, so the methods can be called in any order.
 */
namespace UtilityDrone;

using System;
using System.Collections.Generic;

internal static class HudThemeRules
{
    internal const float ClassicBackingAlpha = 0.5f;
    internal const float ClassicFrameAlpha = 0.34f;
    internal const float ClassicShadeAlpha = 0.8f;
    internal const float ClassicTrackAlpha = 0.8f;

    internal const float ClassicBlockShare = 0.73f;
    internal const float ClassicBlockHeight = 0.65f;

    internal const float DimShare = 0.62f;
    internal const float LineAlpha = 0.55f;
    internal const float TextLift = 0.35f;
    internal const float ShadowOffset = 2f;

    internal const float ShadeAlpha = 0.60f;
    internal const float BackingAlpha = 0.55f;
    internal const float FrameAlpha = 0.55f;
    internal const float ModuleBackingAlpha = 0.85f;
    internal const int Segments = 20;
    internal const float UnlitAlpha = 0.14f;

    internal const float MinScale = 0.5f;
    internal const float MaxScale = 2f;
    internal const float DefaultScale = 1f;
    internal const float SolidBelow = 24f;

    internal const float ActionGrow = 2f;
    internal const float IconStripe = 3f;
    internal const float IconStripeFill = 2f;

    internal const float CaptionTop = 26f;
    internal const float CaptionHeight = 25f;
    internal const float BarGap = 9f;
    internal const float BarWidth = 220f;
    internal const float BarHeight = 12f;

    /// <summary>
    /// Only a backing alpha above BackingAlpha replaces the classic value, capped at 1. For
    /// example, 0.7 gives 0.7 and 1.4 gives 1, while 0.55, 0.52 or a value failing Rules.Finite all
    /// give 0.5.
    /// </summary>
    internal static float ClassicBacking(float backingAlpha)
    {
        return Rules.Finite(backingAlpha) && backingAlpha > BackingAlpha ? Math.Min(1f, backingAlpha) : ClassicBackingAlpha;
    }

    /// <summary>
    /// Moves a channel a TextLift share of its distance to 1, so 0.2 becomes 0.2 + 0.8 × 0.35 =
    /// 0.48. Inputs at or above 1 return 1, and so does a value failing Rules.Finite.
    /// </summary>
    internal static float Lift(float channel)
    {
        return !Rules.Finite(channel) ? 1f : Math.Min(1f, channel + (1f - Math.Min(1f, channel)) * TextLift);
    }

    /// <summary>
    /// Cuts the span top..top+height into rows on a 3-unit grid anchored at origin, with each row
    /// covering the first 2 units of its cell, clipped to the span. Top 10, height 5 and origin 0
    /// give (10,1) and (12,2). A bad input or a non-positive height returns an empty list.
    /// </summary>
    internal static List<(float top, float height)> IconRows(float top, float height, float origin)
    {
        var rows = new List<(float, float)>();
        if (!Rules.Finite(top) || !Rules.Finite(height) || !Rules.Finite(origin) || height <= 0f) return rows;
        var bottom = top + height;
        for (int i = (int)Math.Floor((top - origin) / IconStripe); origin + i * IconStripe < bottom; i++)
        {
            var from = Math.Max(top, origin + i * IconStripe);
            var to = Math.Min(bottom, origin + i * IconStripe + IconStripeFill);
            if (to > from) rows.Add((from, to - from));
        }
        return rows;
    }

    /// <summary>
    /// With the default grow of 1 the bar top is 26 + 25 + 9 = 60, and grow 2 gives 85. Zero,
    /// negative or failing values fall back to 1.
    /// </summary>
    internal static float BarTop(float grow)
    {
        return CaptionTop + CaptionHeight * ((Rules.Finite(grow) && grow > 0f) ? grow : 1f) + BarGap;
    }

    /// <summary>
    /// A value failing Rules.Finite gives 1, not one of the clamp ends.
    /// </summary>
    internal static float UserScale(float setting)
    {
        return Rules.Finite(setting) ? Math.Max(MinScale, Math.Min(MaxScale, setting)) : DefaultScale;
    }

    internal static bool Solid(float designSize) => Rules.Finite(designSize) && designSize > 0f && designSize < SolidBelow;

    /// <summary>
    /// Gives one pixel per eight, with at least 1 for any positive input, so 5 gives 1 and 20 gives
    /// 2. Zero, negative or failing input gives 0.
    /// </summary>
    internal static int SmearPixels(float pixels)
    {
        return Rules.Finite(pixels) && pixels > 0f ? Math.Max(1, (int)Math.Floor(pixels / 8f)) : 0;
    }

    /// <summary>
    /// Clamps progress to 0..1, multiplies it by segments and rounds up or down. The 0.0001 slack
    /// keeps float noise on an exact boundary from adding or dropping a segment. With 20 segments,
    /// 0.51 gives 10.2, which is 11 rounding up and 10 rounding down, while 0.5 gives 10 either
    /// way.
    /// </summary>
    internal static int Lit(float progress, int segments, bool roundUp)
    {
        if (!Rules.Finite(progress) || segments <= 0) return 0;
        var exact = Math.Max(0.0, Math.Min(1.0, progress)) * segments;
        var count = roundUp ? (int)Math.Ceiling(exact - 0.0001) : (int)Math.Floor(exact + 0.0001);
        return Math.Max(0, Math.Min(segments, count));
    }
}

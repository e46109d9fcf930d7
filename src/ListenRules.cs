/*
 * Two curves driven by seconds since a swap: a short flash that decays linearly, and an opacity
 * that holds and then fades.
 */
namespace UtilityDrone;

using System;

internal static class ListenRules
{
    internal const float FlashSeconds = 0.35f;
    internal const float FlashPeak = 0.55f;

    internal const float IdleSeconds = 5f;
    internal const float FadeSeconds = 5f;

    /// <summary>
    /// Gives 0.55 at 0 s and 0.275 at 0.175 s. It gives 0 from 0.35 s on, and also for negative or
    /// failing input.
    /// </summary>
    internal static float Flash(float sinceSwap)
    {
        return !Rules.Finite(sinceSwap) || sinceSwap < 0f || sinceSwap >= FlashSeconds
            ? 0f
            : FlashPeak * (1f - sinceSwap / FlashSeconds);
    }

    /// <summary>
    /// Stays full up to 5 s, then falls linearly to 0 at 10 s, so 7.5 s gives 0.5. NaN stays at 1
    /// and positive infinity gives 0.
    /// </summary>
    internal static float Alpha(float sinceSwap)
    {
        if (float.IsNaN(sinceSwap) || sinceSwap <= IdleSeconds) return 1f;
        if (float.IsPositiveInfinity(sinceSwap)) return 0f;
        return Math.Max(0f, 1f - (sinceSwap - IdleSeconds) / FadeSeconds);
    }
}

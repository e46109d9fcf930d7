/*
 * Pure rules and tuning values for the stimulant needle: when it may fire, refill timing, damage
 * and speed scaling, overdose counting and timing, stamina saving and aim checks. Most rules
 * return a neutral value for non-finite or out-of-range input.
 */
using System;
using System.Collections.Generic;

namespace UtilityDrone;

internal static class NeedleRules
{
    internal const string OutText = "OUT OF NEEDLES!";
    internal const int Mode = 11;
    internal const int Shots = 4;
    internal const int MeleeBonus = 1;
    internal const float Range = 20;
    internal const float Cooldown = 1;
    internal const float Seconds = 20;
    internal const float RefillSeconds = 15;
    internal const float SpeedBonus = 0.25f;
    internal const float DamageTaken = 0.5f;
    internal const float StaminaSaved = 0.5f;
    internal const float AimRadius = 0.9f;
    internal const int OverdoseDoses = 4;
    internal const float OverdoseWindow = 30;
    internal const float OverdoseSeconds = 4;
    internal static readonly float[] BodyHeights = { 0.8f, 1.2f, 1.7f };

    /// <summary>
    /// Fires only when ModuleRules.Has reports the needle module and that mode is selected, the
    /// drone is deployed, not returning and not locked, and at least one needle is left.
    /// </summary>
    internal static bool CanFire(uint modules, int mode, bool deployed, bool returning, bool locked, int needles)
    { return ModuleRules.Has(modules, Mode) && mode == Mode && deployed && !returning && !locked && needles > 0; }
    /// <summary>Short refill uses a bounded accumulator insensitive to variable frame time.</summary>
    internal static int Refill(int needles, ref float progress, float seconds)
    {
        // Invalid time leaves progress untouched, while a full magazine discards banked progress;
        // both paths clamp needles to Shots.
        if (needles >= Shots || !Rules.Finite(seconds) || seconds <= 0)
        {
            if (needles >= Shots)
            {
                progress = 0f;
            }

            return Math.Min(needles, Shots);
        }

        progress += seconds;
        // Each full 15 s adds a needle and carries the remainder: 2 needles with progress 10 plus
        // 6 s gives 3 needles and progress 1.
        for (; progress >= RefillSeconds && needles < Shots; needles++)
        {
            progress -= RefillSeconds;
        }

        if (needles >= Shots)
        {
            progress = 0f;
        }

        return needles;
    }

    /// <summary>
    /// Halves damage rounding up, with a minimum of 1, so 3 becomes 2 and 1 stays 1; zero or
    /// negative values pass through unchanged.
    /// </summary>
    internal static int Reduce(int damage) => damage > 0 ? Math.Max(1, (int)Math.Ceiling(damage * DamageTaken)) : damage;
    internal static float SpeedGain(float speed)
    {
        if (!Rules.Finite(speed) || speed <= 0)
        {
            return 0;
        }

        return speed * SpeedBonus;
    }
    internal static bool Overdosed(List<float> doses, float now)
    {
        // Mutates the caller's list, dropping non-finite entries, future entries and entries 30 s
        // or older, so the call also prunes the history.
        doses.RemoveAll((float t) => !Rules.Finite(t) || now - t >= OverdoseWindow || t > now);
        return doses.Count >= OverdoseDoses;
    }

    /// <summary>Excludes non-finite input.</summary>
    internal static float OverdoseCover(float elapsed, float length) => Rules.Finite(elapsed) ? Math.Max(0f, Math.Min(1f, elapsed / OverdoseLength(length))) : 1f;

    /// <summary>
    /// Clips of 0.1 s or less, or non-finite lengths, use the 4 s fallback.
    /// </summary>
    internal static float OverdoseLength(float clip) => Rules.Finite(clip) && clip > 0.1f ? clip : OverdoseSeconds;

    internal static float Stamina(float before, float now)
    {
        // Only losses are reduced; gains and bad input return the new value. A drop from 1.0 to
        // 0.8 yields 0.9.
        if (!Rules.Finite(before) || !Rules.Finite(now) || now >= before)
        {
            return now;
        }

        return now + ((before - now) * StaminaSaved);
    }

    internal static bool InRange(float distance) => Rules.Finite(distance) && distance >= 0 && distance <= Range;
    /// <summary>
    /// along must be positive, so targets behind the aim line never count.
    /// </summary>
    internal static bool InAim(float along, float miss) => Rules.Finite(along) && Rules.Finite(miss) && along > 0 && miss <= AimRadius;

    internal static bool ValidNeedles(int needles) => needles >= 0 && needles <= Shots;
}

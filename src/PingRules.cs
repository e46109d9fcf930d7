/*
 * Pure rules and constants for the ping feature: range, label length, cooldown, a three-entry
 * color palette and pod geometry, plus small checks that callers combine before sending or drawing
 * a ping. Color indices wrap around the palette in both directions. Label text is reduced to a
 * bounded, single-spaced string that falls back to the default word. A ping's label shows only to
 * viewers on the same inside or outside side.
 */
using System;
using UnityEngine;

namespace UtilityDrone
{
    internal static class PingRules
    {
        internal const int Colors = 3;
        internal const int Mode = 16;
        internal const float Range = 60f;
        internal const float MissSeconds = 1f;
        internal const int MaxLength = 32;
        internal const string Default = "PING";
        internal const float Cooldown = 1f;
        internal const float Lift = .3f;
        internal const float Red = .35f, Green = .9f, Blue = 1f;
        internal const float PodX = -.448f, PodY = .13f, PodZ = .01f, BracketX = -.392f;
        internal const float PodWidth = .07f, PodHeight = .07f, PodLength = .13f, MastHeight = .16f;
        internal static readonly string[] ColorNames = { "RED", "BLUE", "GREEN" };
        internal static readonly float[][] ColorValues =
        {
            new float[] { 1, .27f, .22f },
            new float[] { .30f, .58f, 1 },
            new float[] { .30f, 1, .42f },
        };
        internal static readonly string Miss = "Nothing to ping within " +
            Range.ToString("0") + " meters.";

        /// <summary>
        /// The parameter is unsigned, so any value from 0 to 2 passes and nothing negative can
        /// reach the check.
        /// </summary>
        internal static bool ValidColor(ulong color) { return color < Colors; }
        internal static int Next(int color) { return (color + 1) % Colors; }
        /// <summary>
        /// Adding Colors before the modulo keeps the result non-negative: Previous(0) is (0 + 3 -
        /// 1) % 3 = 2.
        /// </summary>
        internal static int Previous(int color) { return (color + Colors - 1) % Colors; }
        internal static int Scroll(int color, float wheel)
        {
            // A NaN, infinite or zero wheel leaves the color unchanged; any positive amount steps
            // forward, so color 2 with wheel 0.1 becomes 0.
            return Rules.Finite(wheel) && wheel != 0 ? (wheel > 0 ? Next(color) : Previous(color)) : color;
        }
        internal static int FirstFree(Func<int, bool> active, int fallback)
        {
            // Returns the lowest index the predicate reports as inactive; only when all three are
            // active does the fallback apply, and an out-of-range fallback becomes 0.
            for (int i = 0; i < Colors; i++) if (!active(i)) return i;
            return fallback >= 0 && fallback < Colors ? fallback : 0;
        }
        internal static bool ShowMiss(float sinceMiss)
        {
            // The miss message shows for times in [0, 1) seconds; negative or NaN elapsed time
            // hides it.
            return !float.IsNaN(sinceMiss) && sinceMiss >= 0 && sinceMiss < MissSeconds;
        }
        internal static bool CanUse(uint modules, bool deployed, bool returning, bool busy, float charge)
        {
            return ModuleRules.Has(modules, Mode) && deployed && !returning && !busy &&
                Rules.Finite(charge) && charge > 0;
        }

        internal static bool Typable(char c)
        {
            return !char.IsControl(c) && !char.IsSurrogate(c) && c != 65279;
        }
        internal static string Clean(string text)
        {
            // Null or empty input yields the default label rather than an empty one.
            if (string.IsNullOrEmpty(text)) return Default;
            var clean = new System.Text.StringBuilder();
            var space = false;
            foreach (var c in text)
            {
                if (char.IsWhiteSpace(c))
                {
                    // Whitespace only marks a pending separator, and only after some text, so
                    // leading and trailing whitespace vanish and runs collapse to one space.
                    space = clean.Length > 0;
                }
                else if (Typable(c))
                {
                    if (space)
                    {
                        // A space needs room for itself and the character after it, so at length
                        // 31 the label stops instead of ending in a space.
                        if (clean.Length + 1 >= MaxLength) break;
                        clean.Append(' ');
                        space = false;
                    }
                    if (clean.Length >= MaxLength) break;
                    clean.Append(c);
                }
            }
            var result = clean.ToString();
            // Input made only of whitespace or untypable characters also yields the default.
            return result.Length > 0 ? result : Default;
        }

        /// <summary>The label shares the pod's side so walls never leak it.</summary>
        internal static bool Visible(bool pingInside, bool viewerInside)
        {
            return pingInside == viewerInside;
        }
    }
}

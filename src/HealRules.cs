using System;

namespace UtilityDrone
{
    // The drone's heal: what it does to who it is near, and the sizes of the
    // parts that show it. The dotnet test project builds this file with no
    // game dlls.
    internal static class HealRules
    {
        // Metres from the shell within which it heals anyone.
        internal const float Range = 10f;

        // Hit points a second while healing.
        internal const float PerSecond = 5f;

        // How far off centreline aim may run before the heal turns off, in
        // metres.
        internal const float AimRadius = 0.9f;

        // Charge the heal draws a second.
        internal static float BatteryPerSecond { get { return CostRules.Share(CostRules.Heal); } }

        // Only when charged.
        internal static bool CanUse(uint modules, int mode, bool deployed, bool returning,
            bool locked, float charge)
        {
            return ModuleRules.Has(modules, ModuleRules.HealMode) && mode == ModuleRules.HealMode
                && deployed && !returning && !locked && Rules.Finite(charge) && charge > 0f;
        }

        internal static bool InRange(float distance)
        {
            return Rules.Finite(distance) && distance >= 0f && distance <= Range;
        }

        internal static bool InAim(float along, float miss)
        {
            // Only the aim is checked here, and any miss up to 0.9 m passes. Range is checked
            // separately by InRange.
            return Rules.Finite(along) && Rules.Finite(miss) && along > 0f && miss <= AimRadius;
        }

        internal static float Drain(float charge, float seconds)
        {
            return Math.Max(0f, charge - seconds * BatteryPerSecond);
        }

        // Whole hit points earned over `seconds`, banking the fraction.
        internal static int WholePoints(ref float pending, float seconds)
        {
            if (!Rules.Finite(seconds) || seconds <= 0f) return 0;
            pending += seconds * PerSecond;
            // Truncation keeps the fraction in pending. Example: dt 0.02 earns 0.1 a step, so one
            // point lands every ten steps.
            int points = (int)pending;
            pending -= points;
            return points;
        }

        // The most the heal brings a player to, never below vanilla health.
        internal static int Cap(int upgraded, int peak)
        {
            // Example: upgraded 150 and peak 120 give 150. If both are below 100, the cap is 100.
            return Math.Max(VanillaHealth, Math.Max(upgraded, peak));
        }

        internal static int Peak(int peak, int health, bool orbit)
        {
            // In orbit the peak follows the current health down. Otherwise it only climbs.
            return orbit ? health : Math.Max(peak, health);
        }

        internal static int Healed(int health, int points, int cap)
        {
            // Never lowers health, even when health is already above the cap, and ignores negative
            // points. Example: 95 health with 10 points and cap 100 gives 100.
            return Math.Max(health, Math.Min(cap, health + Math.Max(0, points)));
        }

        internal static bool ClearsCritical(int health, bool critical)
        {
            // Clears only a player who is critical, once they reach 20 health.
            return critical && health >= CriticalRecovered;
        }

        internal static bool Full(int health, int cap)
        {
            return health >= cap;
        }

        // The screen-edge glow's strength `sinceHealed` seconds after a point:
        // full at once, fading to nothing.
        internal static float GlowAlpha(float sinceHealed)
        {
            if (!Rules.Finite(sinceHealed) || sinceHealed >= GlowFadeSeconds) return 0f;
            if (sinceHealed <= 0f) return GlowStrength;
            // Example: 0.25 s after a point the glow is 0.7 * 0.75 = 0.525.
            return GlowStrength * (1f - sinceHealed / GlowFadeSeconds);
        }

        // What most players are at.
        internal const int VanillaHealth = 100;

        // Health at which a player stops counting as critical.
        internal const int CriticalRecovered = 20;

        // How hard the screen-edge glow reads at its peak after a point.
        internal const float GlowStrength = 0.7f;

        // The glow's fade-out time, in seconds.
        internal const float GlowFadeSeconds = 1f;

        internal const float ChestHeight = 1.2f;

        // The mount on the hull.
        internal const float X = 0.0125f;
        internal const float Y = 0.314f;
        internal const float Z = 0.0165f;
        internal const float PlateTop = 0.332f;
        internal const float CollarTop = 0.356f;
        internal const float CollarRadius = 0.05f;
        internal const int Fins = 4;
        internal const float FinRadius = 0.043f;
        internal const float FinDepth = 0.016f;
        internal const float FinThickness = 0.006f;
        internal const float FinHeight = 0.13f;
        internal const float FinLean = 7f; // degrees
        /// <summary>
        /// Derived from the collar top plus the fin height: 0.356 + 0.13 = 0.486.
        /// </summary>
        internal const float FinTop = CollarTop + FinHeight;

        // The fin's outer edge at height y, leaning in as it climbs.
        internal static float FinOuter(float y)
        {
            // Example: at FinTop, 0.13 above the collar, tan 7 degrees is about 0.123, so the edge
            // pulls in about 0.016, from 0.051 to about 0.035.
            return FinRadius + FinDepth / 2f - (y - CollarTop) * (float)Math.Tan(FinLean * Math.PI / 180d);
        }

        // The emitter: a core up from the collar and a crystal above it.
        internal const float CoreBottom = 0.36f;
        internal const float CoreTop = 0.48f;
        internal const float CoreWidth = 0.026f;
        internal const float CrystalY = 0.532f;
        internal const float CrystalWidth = 0.022f;
        internal const float CrystalHeight = 0.03f;

        // The set's bob.
        internal const float Bob = 0.006f;
        internal const float Top = 0.56799996f;
        internal const float LowerRingY = 0.39f;
        internal const float UpperRingY = 0.45f;
        internal const float LowerRingRadius = 0.06f;
        internal const float UpperRingRadius = 0.052f;
        internal const float RingTube = 0.0035f;
        internal const int RingArcs = 3;
        internal const float RingGap = 30f;

        // Degrees a second the chamber turns while the drone sits waiting.
        internal const float IdleSpin = 45f;

        // Degrees a second while it is actually healing someone.
        internal const float HealingSpin = 220f;
    }
}

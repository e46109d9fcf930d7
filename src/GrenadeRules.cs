using System;
using UnityEngine;

namespace UtilityDrone
{
    // The tactical launcher's rules, kept free of game classes so the dotnet test
    // project can run them.
    internal static class GrenadeRules
    {
        // ModuleRules mode value.
        internal const int Mode = 14;

        // Seconds between shots.
        internal const float ReloadSeconds = 10f;

        // Rounds the magazine holds.
        internal const int Shots = 3;

        // Seconds to tick one more round into the magazine.
        internal const float RefillSeconds = 15f;

        internal static float ShotCost { get { return CostRules.Share(CostRules.Grenade); } }

        // Seconds from launch to detonation.
        internal const float Fuse = 2.25f;

        // Muzzle speed in units a second.
        internal const float LaunchSpeed = 14f;

        // Downward acceleration, units a second squared.
        internal const float Gravity = 9.81f;

        // How fast it comes off a surface it hits, and how fast it goes on
        // skidding along that surface afterwards.
        internal const float Bounce = 0.35f;
        internal const float Slide = 0.6f;

        // Below this speed with something under it, it is at rest.
        internal const float RestSpeed = 0.6f;

        // How far the path is stepped ahead to preview it.
        internal const float PreviewSeconds = 3f;
        internal const float PreviewStep = 1f / 30f;

        // A line every this many steps, so the trace reads as a line.
        internal const int ArcEvery = 2;

        internal const float RingRadius = 0.3f;

        // Edge of the grenade's cube.
        internal const float GrenadeSize = 0.13f;

        // Mouth, in housing space.
        internal const float MuzzleX = 0.0085f;
        internal const float MuzzleY = -0.29f;
        internal const float MuzzleZ = 0.205f;

        // Tube centre, length and diameter along the housing's forward axis.
        internal const float TubeZ = 0.04f;
        internal const float TubeLength = 0.32f;
        internal const float TubeDiameter = 0.11f;

        internal static bool CanFire(uint modules, int mode, bool deployed, bool returning, bool locked,
            float charge, float reload, int grenades)
        {
            return ModuleRules.Has(modules, Mode) && mode == Mode && deployed && !returning && !locked
                && Rules.Finite(charge) && charge > 0f && Ready(reload) && grenades > 0;
        }

        internal static bool ValidGrenades(int grenades)
        {
            // A magazine count from 0 to 3 inclusive is valid.
            return grenades >= 0 && grenades <= Shots;
        }

        // The magazine after `seconds` of steady reload: rounds tick back one
        // at a time.
        internal static int Refill(int grenades, ref float progress, float seconds)
        {
            if (grenades >= Shots || !Rules.Finite(seconds) || seconds <= 0f)
            {
                // Progress is cleared when the magazine is full, so the next empty slot starts its
                // 15 s from zero.
                if (grenades >= Shots) progress = 0f;
                return Math.Min(grenades, Shots);
            }
            progress += seconds;
            // One long step can add several rounds. Example: one round with 10 s banked plus 25 s
            // gives 35 s, two rounds tick in, and the 5 s left is dropped because the magazine is
            // now full.
            while (progress >= RefillSeconds && grenades < Shots)
            {
                progress -= RefillSeconds;
                grenades++;
            }
            if (grenades >= Shots) progress = 0f;
            return grenades;
        }

        internal static float AfterShot(float charge)
        {
            return Math.Max(0f, charge - ShotCost);
        }

        // Seconds left until the next shot. Ready when there is nothing left to
        // count down.
        internal static bool Ready(float reload)
        {
            // A NaN countdown is never ready.
            return Rules.Finite(reload) && reload <= 0f;
        }

        internal static bool ValidReload(float reload)
        {
            return Rules.Finite(reload) && reload >= 0f && reload <= ReloadSeconds;
        }

        // The countdown after `seconds` with the launcher mounted, bottoming out
        // at ready rather than below it.
        internal static float Reload(float reload, float seconds)
        {
            // A non-finite countdown resets to 0, which counts as ready.
            if (!Rules.Finite(reload)) return 0f;
            if (!Rules.Finite(seconds) || seconds <= 0f) return Math.Max(0f, reload);
            return Math.Max(0f, reload - seconds);
        }

        // 0..1 for the HUD bar: full when ready to fire.
        internal static float Loaded(float reload)
        {
            float spent = Rules.Finite(reload) ? reload : 0f;
            // Example: 2.5 s left gives 1 - 0.25 = 0.75 before MeterFraction.
            return Rules.MeterFraction(1f - spent / ReloadSeconds);
        }

    }
}

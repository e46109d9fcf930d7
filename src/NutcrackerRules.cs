/*
 * Tuning values and pure checks for the nutcracker: whether it detects movement or sees a target,
 * whether it may fire, and how shot and torso angles are converted. Non-finite input makes each
 * check false or returns 0.
 */
using System;

namespace UtilityDrone;

internal static class NutcrackerRules
{
    internal const int HuntEvent = 35;
    internal const int HuntEndEvent = 36;
    internal const float SightRange = 60;
    internal const float SightWidth = 70;
    internal const float Proximity = 1;
    internal const float FireRange = 25;
    internal const float AimCone = 30;
    internal const float FireGap = 0.75f;
    internal const float KickGap = FireGap + 0.25f;
    internal const float LostPlayer = 3;
    internal const float MovingSpeed = 0.25f;
    internal const float TurningSpeed = 15;
    internal const float SampleSeconds = 0.2f;
    internal const float MaxPitch = 60;

    internal static bool Moving(float moved, float turned, float seconds)
    {
        // Moving means over 0.25 units per second or turning over 15 degrees per second during the
        // sampled interval; an interval of zero or less never counts.
        return Rules.Finite(moved) && Rules.Finite(turned) && Rules.Finite(seconds) && seconds > 0 &&
               (moved / seconds > MovingSpeed || Math.Abs(turned) / seconds > TurningSpeed);
    }

    internal static bool InSight(float distance, float angle)
    {
        // Targets closer than 1 unit count at any angle; otherwise the angle must be under 70 and
        // the distance under 60.
        return Rules.Finite(distance) && Rules.Finite(angle) && distance >= 0 && distance < SightRange && (angle < SightWidth || distance < Proximity);
    }

    internal static bool CanFire(float distance, float barrelAngle, float sinceFiring, float sinceKicking,
        int shells, bool aiming, bool reloading)
    {
        // Requires not aiming or reloading, shells left, range under 25, under 30 degrees off the
        // barrel, and more than 0.75 s since firing and 1 s since kicking.
        return !aiming && !reloading && shells > 0 && Rules.Finite(distance) && distance < FireRange &&
               Rules.Finite(barrelAngle) && barrelAngle < AimCone && sinceFiring > FireGap && sinceKicking > KickGap;
    }

    /// <summary>Pitch from horizontal distance and rise, clamped to the real range.</summary>
    internal static float ShotPitch(float across, float rise)
    {
        if (!Rules.Finite(across) || !Rules.Finite(rise))
        {
            return 0;
        }

        // Flooring the horizontal distance at 0.01 keeps the angle defined directly overhead. 10
        // across and 10 up gives 45 degrees, and steeper pitches clamp to 60.
        var pitch = (float)(Math.Atan2(rise, Math.Max(across, 0.01f)) * 180 / Math.PI);
        return Math.Max(-MaxPitch, Math.Min(MaxPitch, pitch));
    }

    /// <summary>0-180 on both sides, with mirrored decimal truncation to 360 on the right.</summary>
    internal static int TorsoDegrees(float angle, bool right)
    {
        if (!Rules.Finite(angle))
        {
            return 0;
        }

        // Clamps to 0 to 180 and truncates; on the right, 45.7 becomes 315, while 0 stays 0 rather
        // than 360.
        var magnitude = (int)Math.Max(0, Math.Min(180, angle));
        return right && magnitude != 0 ? 360 - magnitude : magnitude;
    }
}

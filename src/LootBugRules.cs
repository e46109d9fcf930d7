/*
 * Distance, angle and timing tests for a loot bug holding the drone, plus status and message
 * strings. Each test takes plain floats and rejects values failing Rules.Finite, and none of them
 * keeps state.
 */
namespace UtilityDrone;

internal static class LootBugRules
{
    internal const int HoldEvent = 39;
    internal const int DropEvent = 40;

    internal const bool DefaultEnabled = true;

    internal const float GrabHeight = 2f;
    internal const float GrabBelow = 0.5f;
    internal const float GrabReach = 1f;
    internal const float SightRange = 40f;
    internal const float SightWidth = 60f;
    internal const float Proximity = 5f;
    internal const float LoseSight = 3f;

    internal const float NestReach = 1f;
    internal const float DropHeight = 0.4f;

    internal const float Cooldown = 5f;

    internal const float NestKeep = 3f;

    internal const float HoldLimit = 20f;

    internal const float LimitCheckSeconds = 1f;

    internal const int CheckFrames = 2;

    internal const string HeldStatus = "GRABBED BY A LOOT BUG\nIt is taking the drone to its nest. Hit, stun or zap it to break free.";
    internal const string HeldMessage = "A loot bug grabbed the drone!";
    internal const string NestMessage = "The loot bug dropped the drone at its nest.";
    internal const string FreeMessage = "The drone broke free of the loot bug.";
    internal const string LimitMessage = "The loot bug dropped the drone.";

    /// <summary>
    /// Accepts a rise from -0.5 to 2, inclusive at both ends.
    /// </summary>
    internal static bool Low(float rise) => Rules.Finite(rise) && rise >= -GrabBelow && rise <= GrabHeight;

    internal static bool InReach(float across, float rise)
    {
        return Rules.Finite(across) && across >= 0f && across <= GrabReach && Low(rise);
    }

    /// <summary>
    /// Within 40 units the drone is seen when the angle is under 60, or from any angle when closer
    /// than 5. Distance 3 at angle 120 is seen, while distance 10 at angle 120 is not.
    /// </summary>
    internal static bool Sees(float distance, float angle)
    {
        return Rules.Finite(distance) && Rules.Finite(angle)
            && distance >= 0f && distance < SightRange
            && (angle < SightWidth || distance < Proximity);
    }

    /// <summary>
    /// A held time failing Rules.Finite counts as past the 20 s limit.
    /// </summary>
    internal static bool HeldTooLong(float held) => !Rules.Finite(held) || held >= HoldLimit;

    internal static bool AtNest(float across)
    {
        return Rules.Finite(across) && across >= 0f && across <= NestReach;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this means: since fails Rules.Finite, or else at
    /// least 5 s have passed and fromNest is at least 3 or fails Rules.Finite. For example, since 6
    /// with fromNest 1 is not free.
    /// </summary>
    internal static bool Free(float since, float fromNest)
    {
        return !Rules.Finite(since) || since >= Cooldown
            && (!Rules.Finite(fromNest) || fromNest >= NestKeep);
    }
}

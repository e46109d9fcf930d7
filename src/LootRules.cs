/*
 * Constants for a loot mode plus two filters, one on distance and one on an item's flags.
 */
namespace UtilityDrone;

using UnityEngine;

internal static class LootRules
{
    internal const int Mode = 18;

    internal const float Range = 16f;

    internal const float ScanSeconds = 1f;

    internal const float SearchRange = 24f;

    internal const float Red = 0.2f, Green = 1f, Blue = 0.35f;

    internal const float PodX = -0.448f, PodY = 0.14f, PodZ = 0.01f;
    internal const float BracketX = -0.392f;
    internal const float PodWidth = 0.075f, PodHeight = 0.085f, PodLength = 0.16f;

    internal const int Rings = 3;

    /// <summary>
    /// Accepts distances from 0 to 16, inclusive at both ends.
    /// </summary>
    internal static bool InRange(float distance) => Rules.Finite(distance) && distance >= 0f && distance <= Range;

    /// <summary>
    /// An item qualifies only when scrap is true and all five other flags are false.
    /// </summary>
    internal static bool IsLoot(bool scrap, bool held, bool pocketed, bool inShip, bool inElevator, bool deactivated)
    {
        return scrap && !held && !pocketed && !inShip && !inElevator && !deactivated;
    }
}

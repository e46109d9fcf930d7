using System.Linq;

namespace UtilityDrone;

/// <summary>
/// Pure rules for the custom Drone Workshop: the price gate and the preset check.
/// </summary>
internal static class WorkshopRules
{
    internal const int DefaultPrice = 500;
    internal const int MinPrice = 0;
    internal const int MaxPrice = 5000;
    /// <summary>
    /// Shown while the Workshop is closed. Presets and the current loadout stay selectable through
    /// Allowed.
    /// </summary>
    internal const string Locked = "Unlock the Workshop to build your own loadout. Until then, pick a preset.";

    /// <summary>
    /// Both bounds are inclusive, so 0 and 5000 are valid.
    /// </summary>
    internal static bool ValidPrice(int price) => price >= MinPrice && price <= MaxPrice;

    /// <summary>A Workshop at a zero price is open from the start; a purchased one is not.</summary>
    internal static bool Open(bool unlocked, int price) => unlocked || price <= 0;

    internal static string PriceText(int cost) => $"{cost} CREDITS";

    internal static string NeedCredits(int cost) => $"Not enough credits. The Workshop costs {cost}.";

    /// <summary>True when the loadout matches a stock preset, ignoring which tools are disabled.</summary>
    internal static bool PresetLoadout(uint modules, int battery)
        => PresetRules.All.Select(PresetRules.WithoutDisabled).Any(p => p.Modules == modules && p.Battery == battery);

    /// <summary>
    /// A closed Workshop must not build a custom loadout. Re-equipping the current one, or picking
    /// a stock preset, stays allowed so a locked drone is still usable.
    /// </summary>
    internal static bool Allowed(bool open, uint modules, int battery, uint currentModules, int currentBattery)
        => open || modules == currentModules && battery == currentBattery || PresetLoadout(modules, battery);

    /// <summary>
    /// Starts at DefaultPrice. Open treats zero or less as an open Workshop, so a price of 0 lets
    /// anyone build without unlocking.
    /// </summary>
    internal static int Price = DefaultPrice;
}

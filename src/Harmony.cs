using GameNetcodeStuff;
using HarmonyLib;

namespace UtilityDrone;

/// <summary>
/// While the storage view owns the cargo input of this player, an interact press cancels the cargo
/// hold instead of reaching the game.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
internal static class DroneCargoTapPatch
{
    /// <summary>
    /// Runs first so the press is taken before other patches see it. Returning false skips the
    /// game's method.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool Prefix(PlayerControllerB __instance)
    {
        var hubs = Plugin.Instance.Storage;
        if (!hubs.OwnsCargoInput(__instance))
        {
            return true;
        }
        hubs.CancelCargoHold(__instance);
        return false;
    }
}

/// <summary>
/// While the storage view owns the cargo input of this player, the game's hold interaction is
/// skipped and the cargo hold is cancelled.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), "ClickHoldInteraction")]
internal static class DroneCargoHoldPatch
{
    /// <summary>
    /// Same rule as the interact press: the game's hold interaction does not run while the storage
    /// view owns cargo input.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool Prefix(PlayerControllerB __instance)
    {
        var hubs = Plugin.Instance.Storage;
        if (!hubs.OwnsCargoInput(__instance))
        {
            return true;
        }
        hubs.CancelCargoHold(__instance);
        return false;
    }
}

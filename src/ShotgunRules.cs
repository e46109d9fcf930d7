using System;

namespace UtilityDrone;

// Shotgun counter, reload curve, cost, damage falloff and the saved charge.
internal static class ShotgunRules
{
    internal const int Mode = 4;
    internal const int Capacity = 4;
    internal const float FireInterval = 2f;   // pump time between shells
    internal const float Range = 15f;
    internal const float HalfAngle = 15f;
    internal const float ReticleScale = 0.5f;
    internal const string NoAmmoText = "NO AMMO LOADED!";
    internal const float NoAmmoSeconds = 1f;

    // The charge one shell takes.
    internal static float ShotCost => CostRules.Share(CostRules.Shotgun);

    /// <summary>
    /// NaN or a negative time since the click hides the message, so a clock running behind never
    /// shows it.
    /// </summary>
    internal static bool ShowNoAmmo(float sinceClick) =>
        !float.IsNaN(sinceClick) && sinceClick >= 0f && sinceClick < NoAmmoSeconds;

    // One shell shows as chambered unless the turret is empty or still pumping.
    internal static string Counter(int shells, float reloadRemaining)
    {
        shells = Math.Max(0, shells);
        // A NaN reload time counts as not pumping. Three shells give "1/3" once ready and "0/3"
        // while pumping.
        int shown = shells > 0 && !(reloadRemaining > 0f) ? 1 : 0;
        return $"{shown}/{shells}";
    }

    // 0 right after a shot, 1 once the pump is done.
    internal static float ReloadProgress(float reloadRemaining)
    {
        if (!Rules.Finite(reloadRemaining)) return 1f;
        // With 0.5 s left of the 2 s pump, left is 0.25 and the progress is 0.75.
        float left = Math.Max(0f, Math.Min(1f, reloadRemaining / FireInterval));
        return 1f - left;
    }

    // Each shell spends its share of the charge; never below zero.
    internal static float AfterShot(float charge) => Math.Max(0f, charge - ShotCost);

    /// <summary>
    /// The clamp to 2.0 matches FireInterval. A non-finite time on either side reads as ready (0).
    /// </summary>
    internal static float ReloadRemaining(double readyAt, double serverTime) =>
        !double.IsNaN(readyAt) && !double.IsInfinity(readyAt)
        && !double.IsNaN(serverTime) && !double.IsInfinity(serverTime)
        ? (float)Math.Min(FireInterval, Math.Max(0, readyAt - serverTime)) : 0f;

    internal static bool ValidAmmo(int count) => count >= 0 && count <= Capacity;

    /// <summary>
    /// Every condition must hold. A NaN charge or an out-of-range shell count refuses the shot.
    /// </summary>
    internal static bool CanFire(uint modules, int mode, int shells, bool deployed,
        bool returning, bool reloading, float charge) =>
        ModuleRules.Has(modules, Mode) && mode == Mode && ValidAmmo(shells)
        && shells > 0 && deployed && !returning && !reloading && Rules.Finite(charge) && charge > 0f;

    // Damage falls off with distance and ends at the shotgun's range.
    internal static int EnemyDamage(float distance) =>
        !Rules.Finite(distance) || distance < 0f || distance > Range ? 0
        : distance < 3.7f ? 5 : distance < 6f ? 3 : 2;

    internal static int PlayerDamage(float distance) =>
        !Rules.Finite(distance) || distance < 0f || distance > Range ? 0
        : distance < 5f ? 100 : distance < 10f ? 60 : 30;

    internal static bool InSpread(float distance, float angle) =>
        Rules.Finite(distance) && Rules.Finite(angle) && distance >= 0f && distance <= Range
        && angle >= 0f && angle <= HalfAngle;

    // Save: the charge as a meter fraction times 10000. Older saves carry a
    // 1,000,000 offset, which Charge strips; no shells are restored.
    internal static int Save(float charge, int unused)
    {
        // A meter fraction of 0.5 is stored as 5000.
        return (int)Math.Round(Rules.MeterFraction(charge) * 10000f);
    }

    /// <summary>
    /// 1,005,000 loses the offset, leaving 5000, which reads as 0.5. The modulo keeps an offset
    /// value at or below 10000, so at most 1.0.
    /// </summary>
    internal static float Charge(int data) =>
        ((data >= 1000000 ? (data - 1000000) % 10001 : data) / 10000f);

    internal static int Shells(int data) => 0;
}

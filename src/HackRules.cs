using System;
using UnityEngine;

namespace UtilityDrone
{
    // The hack's numbers: what it reaches, how long one takes, what it costs,
    // and when a click counts as aiming at the thing it is for. Kept apart
    // from the game so the tests can check every one.
    internal static class HackRules
    {
        // How far the hack reaches.
        internal const float Range = 10f;

        // Metres off the crosshair's line a click may be and still count.
        internal const float AimRadius = 0.6f;

        // One hack takes this long.
        internal const float Seconds = 10f;

        // How long scan results stay in the view after a scan.
        internal const float PingSeconds = 5f;

        // How far a scan reaches.
        internal const float PingRange = 20f;

        // How long the ring takes to grow to full size.
        internal const float SweepSeconds = 1.5f;

        // One hack of a big trap (a DeviousTraps turret) takes this long.
        internal const float BigSeconds = 15f;
        internal const float BigScan = 15f;

        // One charge, taken when the hack completes.
        internal static float Cost { get { return CostRules.Share(CostRules.Hack); } }

        // Whether a scan result is close enough to have been scanned at all.
        // NaN and a negative distance are refused.
        internal static bool InPing(float distance)
        {
            return Rules.Finite(distance) && distance >= 0f && distance <= PingRange;
        }

        // How much of the ring is drawn `age` seconds after the scan, 0 to 1;
        // nothing for NaN or a negative age.
        internal static float Sweep(float age)
        {
            if (!Rules.Finite(age) || age <= 0f) return 0f;
            return Math.Min(1f, age / SweepSeconds);
        }

        // How many seconds one hack takes, for a big trap or any other.
        internal static float Duration(bool big)
        {
            return big ? BigSeconds : Seconds;
        }

        // Metres inside which the blast kills.
        internal const float KillRange = 5.7f;

        // Metres inside which the blast wounds.
        internal const float DamageRange = 6f;
        internal const int Damage = 50;

        // The confirmation dialog's wording.
        internal const string BlastWarning = "WARNING: INSIDE BLAST RADIUS — MOVE BACK BEFORE HACKING";
        internal const string BlastWarningLocked = "WARNING: INSIDE BLAST RADIUS";
        internal const string CancelHint = "Click LMB to cancel";
        internal const string Cancelled = "Hack cancelled. Nothing was spent.";

        // Whether a hacker this far away is inside the blast.
        internal static bool InBlast(float distance)
        {
            // The blast counts only while HealthRules.Enabled. The test is strict, so exactly 6 m
            // is outside.
            return HealthRules.Enabled && Rules.Finite(distance) && distance >= 0f && distance < DamageRange;
        }

        internal static bool CanUse(uint modules, int mode, bool deployed, bool returning, bool locked, float charge)
        {
            // The hack uses 8 both as its module number and as its mode value.
            return ModuleRules.Has(modules, ModuleRules.HackMode) && mode == ModuleRules.HackMode
                && deployed && !returning && !locked && Rules.Finite(charge) && charge > 0f;
        }

        // Whether the click counts as pointed at the thing it is for: within the
        // module's range and within the aim radius of the crosshair's own line.
        // `along` is the distance along the shot to the point nearest the
        // target; `miss` is how far off that line the target sits. NaN is out
        // like any other miss.
        internal static bool InReach(float distance, float along, float miss, float aimRadius = AimRadius)
        {
            return Rules.Finite(distance) && Rules.Finite(along) && Rules.Finite(miss)
                && distance >= 0f && distance <= Range
                && along > 0f && miss <= aimRadius;
        }

        // Progress after `seconds` more hacking, bottoming out at complete.
        internal static float Advance(float progress, float seconds, float duration = Seconds)
        {
            // Example: progress 0.3 plus 2 s of a 10 s hack gives 0.5. A zero, negative or NaN
            // duration falls back to Seconds.
            return Rules.MeterFraction(progress + (Rules.Finite(seconds) ? Math.Max(0f, seconds) : 0f)
                / (duration > 0f ? duration : Seconds));
        }

        internal static float Complete(float charge)
        {
            return Math.Max(0f, charge - Cost);
        }

        // Seconds left on the hack.
        internal static float Remaining(float progress, float duration = Seconds)
        {
            // Example: progress 0.5 on a 10 s hack leaves 5 s.
            return duration * (1f - Rules.MeterFraction(progress));
        }
    }
}

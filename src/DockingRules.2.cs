/*
 * Constants and pure rules for docking, recall and recharging. Charge rises by 0.01 per second, so
 * an empty drone takes 100 seconds to fill. Launching requires being docked, not returning, and
 * fully charged.
 */
using System;
namespace UtilityDrone
{
internal static class DockingRules
{
    internal const float ChargePerSecond=0.01f;
    internal const float ReturnHeight=13.716001f;
    internal const float ReturnSpeed=3f;
    internal const float LocalRecallRange=5f;
    internal const float ReturnDescentSpeed=1.5f;
    internal const float DockTurnSpeed=45f;
    internal const float LandingSpeed=0.125f;
    /// <summary>
    /// Returns 2 inside the ship, and 0 outside the facility within 5 units of it. Otherwise it
    /// returns -1, which covers being in the facility or having a non-finite or negative distance.
    /// </summary>
    internal static int LocalReturnLeg(bool inShip,bool inFacility,float distanceToShip)
        => !inFacility ? inShip ? 2 : Rules.Finite(distanceToShip)&&distanceToShip>=0&&distanceToShip<=LocalRecallRange ? 0 : -1 : -1;
    internal static float Recharge(float charge,float elapsed) => Math.Min(1,Rules.MeterFraction(charge)+(Rules.Finite(elapsed)?Math.Max(0,elapsed):0)*ChargePerSecond);
    internal static bool FinishedCharging(float before,float after) => Rules.Finite(before)&&Rules.Finite(after)&&before>=0&&before<1&&after>=1;
    internal static bool CanLaunch(bool docked,bool returning,float charge) => docked&&!returning&&Rules.Finite(charge)&&charge>=1;
    /// <summary>
    /// For a meter fraction of 0.5, the sum is ceil(49.99999), which is 50. The small epsilon stops
    /// float error from adding an extra second.
    /// </summary>
    internal static int ChargeSecondsLeft(float charge) => (int)Math.Ceiling((1d-Rules.MeterFraction(charge))/ChargePerSecond-.00001);
}
}

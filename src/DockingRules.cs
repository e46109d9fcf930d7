using System;

namespace UtilityDrone {
  // Returning and charging, as rules.
  internal static class DockingRules {
    // charge per second at normal speed; the recharge speed setting scales it from 0.1 to 5 times.
    internal const float ChargePerSecond = 0.015f;
    internal const float DefaultRechargeSpeed = 1f, MinRechargeSpeed = 0.1f, MaxRechargeSpeed = 5f;

    static float rechargeSpeed = DefaultRechargeSpeed;

    internal static bool ValidRechargeSpeed(float value) {
      return Rules.Finite(value) && value >= MinRechargeSpeed && value <= MaxRechargeSpeed;
    }

    internal static float RechargeSpeed {
      get {
        return rechargeSpeed;
      }
      set {
        // An out-of-range or non-finite value falls back to 1, not to the nearest limit: setting
        // 10 gives 1, not 5.
        rechargeSpeed = ValidRechargeSpeed(value) ? value : DefaultRechargeSpeed;
      }
    }

    // 45 feet.
    internal const float ReturnHeight = 45f * 0.3048f;
    internal const float ReturnSpeed = 3f;

    // A local recall reaches this far from the door; in the facility the drone waits this long before
    // returning.
    internal const float LocalRecallRange = 50f;
    internal const float FacilityRecallDelay = 10f;

    internal static bool FacilityWaitOver(float waited) {
      // A non-finite wait counts as over, so a bad timer ends the wait instead of holding the
      // drone.
      return !Rules.Finite(waited) || waited >= FacilityRecallDelay;
    }

    // The leg a local return starts on: 2 inside the ship, 0 from outside near the door on its side,
    // -1 when there is no local return.
    internal static int LocalReturnLeg(bool inShip, bool inFacility, float distanceToDoor, bool doorSide) {
      // The facility check comes first, so a drone flagged as both in the facility and in the ship
      // has no local return.
      if (inFacility)
        return -1;
      if (inShip)
        return 2;
      // Exactly 50 m still counts; a negative distance never does.
      return doorSide && Rules.Finite(distanceToDoor) && distanceToDoor >= 0f &&
          distanceToDoor <= LocalRecallRange ? 0 : -1;
    }

    // The descent speed, the entry depth, and the turning rates on the way in and on the pad.
    internal const float ReturnDescentSpeed = 1.5f;
    internal const float EntryDepth = 1.4f;
    internal const float TurnInPlaceAngle = 1f;
    internal const float ApproachTurnSpeed = 156f, DockTurnSpeed = 87.75f;

    // The corner depth is the station's, at least the entry depth and at most the room available.
    internal static float CornerDepth(float stationDepth, float maxDepth) {
      // Station 1.0 with room 3 gives 1.4, and station 2.0 with room 1.8 gives 1.8. Room under 1.4
      // or non-finite is ignored, so station 2.0 with room 1.0 gives 2.0.
      var depth = Rules.Finite(stationDepth) ? Math.Max(EntryDepth, stationDepth) : EntryDepth;
      return Rules.Finite(maxDepth) && maxDepth >= EntryDepth ? Math.Min(depth, maxDepth) : depth;
    }

    // Turn in place before moving while still away from the target and off its heading.
    internal static bool TurnFirst(float headingError, float horizontalDistance) {
      // Within 10 cm of the target it never turns first, however far off the heading is.
      return Rules.Finite(headingError) && Rules.Finite(horizontalDistance) && horizontalDistance > 0.1f &&
          Math.Abs(headingError) > TurnInPlaceAngle;
    }

    // The foot's bottom under the hull's origin, the gap left above the pad, and the leg geometry. The
    // seat height puts the feet just above the guide's top.
    internal const float FootBottom = -0.318539f, FootGap = 0.001f, LandingSpeed = 0.1875f;
    internal const float LegTop = 0.029384f, ArmUnderside = 0.101015f, ArmTop = 0.18288f,
        LegLift = 0.15049599f, LegSeconds = 0.6f, LegDownRadius = 0.35f, LegDownHeight = 0.45f;
    internal static float SeatHeight(float guideTop) {
      // With the guide top at 0, the seat is 0 + 0.001 + 0.318539 = 0.319539.
      return guideTop + FootGap - FootBottom;
    }

    // The legs are down when stowed, docked, on the pad, or when a returning drone comes close over it.
    internal static bool LegsDown(bool deployed, bool docked, bool returning, float flatToDock,
        float aboveDock) {
      // A returning drone below the dock, with negative aboveDock, also counts as long as it is
      // within 0.35 across.
      return !deployed || docked || OnPad(flatToDock, aboveDock) ||
          (returning && Rules.Finite(flatToDock) && Rules.Finite(aboveDock) &&
          flatToDock < LegDownRadius && aboveDock < LegDownHeight);
    }

    internal const string BootMessage = "Company Utility Drone OS 0.8 Starting...";

    /// <summary>
    /// BootTextHeight works out to 0.05625.
    /// </summary>
    internal const float BootSeconds = 3f, BootFadeIn = 0.4f, BootFadeOut = 0.6f, BootTextHeight = 0.75f * 0.075f;
    internal const float HudFadeSeconds = 0.5f;

    // The HUD fades in once the boot message is done.
    internal static float HudAlpha(float sinceBoot) {
      if (!Rules.Finite(sinceBoot))
        return 1f;
      // Smoothstep from 0 at 3 s after boot to 1 at 3.5 s, so 3.25 s gives 0.5. A non-finite time
      // shows the HUD fully.
      var raw = Math.Max(0f, Math.Min(1f, (sinceBoot - BootSeconds) / HudFadeSeconds));
      return raw * raw * (3f - 2f * raw);
    }

    internal static float BootAlpha(float elapsed) {
      if (!Rules.Finite(elapsed) || elapsed < 0f || elapsed >= BootSeconds)
        return 0f;
      // Fades in over the first 0.4 s and out over the last 0.6 s, from 2.4 to 3 s. At 0.2 s and
      // at 2.7 s the raw value is 0.5, which smoothstep keeps at 0.5.
      var raw = Math.Min(1f, Math.Min(elapsed / BootFadeIn, (BootSeconds - elapsed) / BootFadeOut));
      return raw * raw * (3f - 2f * raw);
    }

    // The launch holds on the pad, then lifts over half a second.
    internal const float LaunchHold = 2.0f, LaunchRise = 0.5f;

    internal static bool Launching(float elapsed) {
      // True for 2.5 s: the 2 s hold plus the 0.5 s rise.
      return Rules.Finite(elapsed) && elapsed >= 0f && elapsed < LaunchHold + LaunchRise;
    }

    internal static float LaunchLift(float elapsed) {
      if (!Rules.Finite(elapsed))
        return 1f;
      // 0 through the hold, 0.5 at 2.25 s and 1 from 2.5 s. A non-finite time counts as fully
      // risen.
      var raw = Math.Max(0f, Math.Min(1f, (elapsed - LaunchHold) / LaunchRise));
      return raw * raw * (3f - 2f * raw);
    }

    // On the pad: within 5cm across and 2cm up or down of the seat.
    internal static bool OnPad(float flatToDock, float aboveDock) {
      return Rules.Finite(flatToDock) && Rules.Finite(aboveDock) && flatToDock < 0.05f &&
          Math.Abs(aboveDock) < 0.02f;
    }

    // Kept in 0..1 so the leg height formula below stays a real interpolation; lowering the legs
    // unfolds them.
    internal static float LegStep(float folded, bool down, float dt) {
      // 1 is folded up and 0 fully down, and a full swing takes LegSeconds, so a 0.15 s step moves
      // it 0.25. A non-finite value restarts from 0 with the legs down. A negative or non-finite
      // dt leaves it where it is.
      var current = Rules.Finite(folded) ? Math.Max(0f, Math.Min(1f, folded)) : 0f;
      var step = Rules.Finite(dt) ? Math.Max(0f, dt) / LegSeconds : 0f;
      return down ? Math.Max(0f, current - step) : Math.Min(1f, current + step);
    }

    internal static float LegHeight(float folded) {
      var t = Rules.Finite(folded) ? Math.Max(0f, Math.Min(1f, folded)) : 0f;
      // 0 gives 0, 1 gives 0.150496, and 0.5 gives half that, 0.075248.
      return LegLift * t * t * (3f - 2f * t);
    }

    internal static float Recharge(float charge, float elapsed) {
      // At speed 1, a charge of 0.5 plus 10 s gives 0.65, and an empty meter fills in about 66.7
      // s. Negative or non-finite time adds nothing, and the result is capped at 1.
      return Math.Min(1f, Rules.MeterFraction(charge) + (Rules.Finite(elapsed)
          ? Math.Max(0f, elapsed) : 0f) * ChargePerSecond * RechargeSpeed);
    }

    // True on the step that reaches a full charge.
    internal static bool FinishedCharging(float before, float after) {
      // Only a step that crosses from below 1 to 1 or more counts. A step starting at full or
      // below 0 never does.
      return Rules.Finite(before) && Rules.Finite(after) && before >= 0 && before < 1 && after >= 1;
    }

    // Launching needs the drone docked, not returning, and fully charged.
    internal static bool CanLaunch(bool docked, bool returning, float charge) {
      // Needs a charge of at least 1. Recharge caps at exactly 1, so a finished charge passes.
      return docked && !returning && Rules.Finite(charge) && charge >= 1f;
    }

    // Seconds to a full charge; the small margin keeps a result a hair over a whole second from rounding up.
    internal static int ChargeSecondsLeft(float charge, float speed = 1f) {
      // At 0.25 charge and speed 1, 0.75 / 0.015 is 50. The float 0.015f is not exact, so the
      // quotient comes out just over 50 and would ceil to 51 without the margin.
      return (int)Math.Ceiling((1d - Rules.MeterFraction(charge)) / (ChargePerSecond * speed *
          RechargeSpeed) - 1e-5);
    }
  }
}

/*
 * Holds the drone's gameplay arithmetic as plain functions over numbers, flags and strings:
 * battery drain and display, cargo slots, weight and speed, lockpick timing, command validation,
 * HUD prompt matching, render delay smoothing and screen effect strengths. Two settings, the cargo
 * limit and flight speed, live in static fields whose setters clamp or reset out-of-range values,
 * so CargoWeightLimit, ItemPounds, FitsCargoWeight and Speed all read the same sanitised value.
 * Most functions treat NaN or infinite input as empty, default or rejected instead of passing it
 * on. ScreenRules turns weather, battery and timing into overlay alphas.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace UtilityDrone {
    /// <summary>
    /// Edge detector for a start/stop pair: Begin and End each return true only on the call that
    /// actually changes Started.
    /// </summary>
    internal sealed class ShockSession {
        internal bool Started { get; private set; }
        // Reports each edge once.
        internal bool Begin() => !Started && (Started = true);
        /// <summary>
        /// The assignment yields false, so End is true only if Started was set; a second End
        /// returns false.
        /// </summary>
        internal bool End() => Started && !(Started = false);
    }

    internal static class Rules {
        internal const float VoiceRange = 25f;
        /// <summary>
        /// Sentinel id meaning no pilot or no target; compared against client ids throughout.
        /// </summary>
        internal const ulong Nobody = ulong.MaxValue;
        /// <summary>Seconds of flight at nominal charge drain.</summary>
        internal const float FlightSeconds = 600f;
        /// <summary>Seconds needed to bring a drone back up.</summary>
        internal const float ReviveSeconds = 5f;
        internal const int CargoCapacity = 4;
        internal const float DoorRange = 3.5f;
        internal const float EntranceRange = 4f;
        internal const float ReviveRange = 5f;
        internal const float LockpickRange = 2.5f;
        internal const float ZapRange = 15f, SprayRange = 7f;
        internal const float ZapPointRange = 15.5f, ZapCone = 12f;
        internal const float ZapLockHold = 3f;
        internal const float ZapFleaRetrySeconds = 1f;
        internal const float DropSearchDepth = 500f;
        /// <summary>How long the lockpick takes.</summary>
        internal const float LockpickSeconds = 15f;
        internal const float DoorPromptSize = 24f;
        internal const string MagnetDropFirst = "Drop what the magnet is holding first.";
        internal const float RecallHoldSeconds = 1f;
        internal const string RecallText = "RECALLING DRONE...";
        /// <summary>Font size of the held-recall bar's label relative to screen height.</summary>
        internal const float RecallTextHeight = 0.028125f;
        /// <summary>Segments on the held-recall bar.</summary>
        internal const int RecallSegments = 20;
        internal const float CruiserSearchSeconds = 1f;
        internal const float SearchMargin = 1.5f;
        internal const float ZapSearchSeconds = 1f;
        internal const float ZapSearchRange = 22.5f;
        internal const float WeedSearchSeconds = CruiserSearchSeconds;
        internal const float StationPilotWait = 3f;

        /// <summary>Chat command that addresses the drone.</summary>
        internal const string PilotCommand = "utilitydrone";

        /// <summary>Cargo slots before upgrades.</summary>
        internal const int BaseCargoSlots = 4;
        internal const int MaxCargoSlots = 6;
        internal const int LastOp = 27;
        /// <summary>Drain multiplier while boosting.</summary>
        internal const float BoostFactor = 1.5f;
        /// <summary>
        /// Charge runs from 0 to 1, so this per-second drain empties a full pack in 600 s before
        /// cost and upgrade factors.
        /// </summary>
        internal const float FlightDrain = 1f / FlightSeconds;
        internal const float CameraClearance = 0.1f;
        internal const float MinCargoLimit = 5f;
        internal const float DefaultCargoLimit = 50f;
        internal const float MaxCargoLimit = 200f;
        internal const float SlowestLoad = 50f;
        internal const float BaseSpeed = 8f;
        internal const float DefaultFlightSpeed = 1f;
        internal const float MinFlightSpeed = 0.1f;
        internal const float MaxFlightSpeed = 5f;

        /// <summary>Whether the player and the drone are on the same side of the facility entrance.</summary>
        internal static bool SameSide(bool playerInside, bool droneInside) => playerInside == droneInside;

        /// <summary>
        /// Relays only from a powered, deployed drone whose pilot is set and is not the local
        /// player, and only while alive and not muted.
        /// </summary>
        internal static bool ShouldRelayVoice(bool deployed, float charge, ulong pilot, ulong local, bool alive, bool muted) =>
            deployed && Finite(charge) && charge > 0f && pilot != Nobody && pilot != local && alive && !muted;

        /// <summary>
        /// Spraying needs a powered, piloted drone, fresh and held input, and the paint module
        /// selected.
        /// </summary>
        internal static bool CanSpray(bool deployed, float charge, ulong pilot, bool fresh, bool held, int mode) =>
            deployed && Finite(charge) && charge > 0f && pilot != Nobody && fresh && held && mode == ModuleRules.PaintMode;

        internal static float ZapDrain => CostRules.Share(0);
        internal static float SprayDrain => CostRules.Share(2);
        /// <summary>Whether a target lies within the zap cone and reach.</summary>
        internal static bool InZapCone(float angle, float distance) {
            // Both bounds are inclusive, and reach (15.5) extends slightly past ZapRange.
            return Finite(angle) && Finite(distance) && angle >= 0f && angle <= ZapCone
                && distance >= 0f && distance <= ZapPointRange;
        }
        internal static bool Flash(string text) =>
            text == PingRules.Miss || ChargerRules.Failure(text) || MaintenanceRules.Failure(text) || text == MagnetDropFirst;
        internal static bool CanHoldRecall(bool busy) => !busy;
        /// <summary>Whole segments lit on the held-recall bar.</summary>
        internal static int RecallLit(float progress) => HudThemeRules.Lit(progress, RecallSegments, false);
        /// <summary>Share of the whole pack that completion costs.</summary>
        internal static float LockpickCost => CostRules.Share(1);
        /// <summary>
        /// A missing, NaN or negative saved charge spawns full; values above 1 clamp to 1, and 0.4
        /// stays 0.4.
        /// </summary>
        internal static float SpawnCharge(float savedCharge) {
            if (!Finite(savedCharge) || savedCharge < 0f) {
                return 1f;
            }
            return savedCharge > 1f ? 1f : savedCharge;
        }
        /// <summary>
        /// A null dictionary counts as not joined.
        /// </summary>
        internal static bool JoinedShip(IDictionary<ulong, int> players, ulong client) =>
            players != null && players.ContainsKey(client);
        /// <summary>
        /// Compares the squared distance so no square root is needed: 22.5² = 506.25.
        /// </summary>
        internal static bool WithinZapSearch(float sqrDistance) =>
            Finite(sqrDistance) && sqrDistance >= 0f && sqrDistance <= ZapSearchRange * ZapSearchRange;
        internal static bool Finite(float x) => !float.IsNaN(x) && !float.IsInfinity(x);
        /// <summary>Non-finite or negative charge reads as empty.</summary>
        internal static float MeterFraction(float charge) => !Finite(charge) ? 0f : Math.Max(0f, Math.Min(1f, charge));
        internal const float IdleDrain = 0.5f;
        internal const float IdleDrift = 0.05f;
        /// <summary>
        /// Rounds half up to a whole percent after clamping: 0.334 → 33.4 + 0.5 → 33; NaN reads 0.
        /// </summary>
        internal static int BatteryPercent(float charge) =>
            !Finite(charge) ? 0 : (int)Math.Floor(Math.Max(0f, Math.Min(1f, charge)) * 100f + 0.5);
        /// <summary>
        /// 50 and up → 2, 26 to 49 → 1, 25 and below → 0.
        /// </summary>
        internal static int BatteryBand(int percent) =>
            percent >= 50 ? 2 : (percent > 25 ? 1 : 0);
        /// <summary>0 at the start of the lockpick's 15 s, 1 when it completes.</summary>
        internal static float LockpickProgress(float remaining) =>
            MeterFraction(1f - remaining / LockpickSeconds);
        /// <summary>
        /// Subtracts the lockpick share of a full pack, never going below empty.
        /// </summary>
        internal static float CompleteLockpick(float charge) => Math.Max(0f, charge - LockpickCost);
        /// <summary>
        /// Negative elapsed counts as zero, so the remaining time stays within 0 to 15 s.
        /// </summary>
        internal static float LockpickRemaining(float elapsed) => Math.Max(0f, LockpickSeconds - Math.Max(0f, elapsed));
        /// <summary>
        /// Steps through modules 0 to 19 and wraps to 0; negative or larger values also restart at
        /// 0.
        /// </summary>
        internal static int NextModule(int current) => (current >= 0 && current < 19) ? current + 1 : 0;
        internal static bool BlockImmediateGrab(bool nativeDrone, bool aimedDrone, bool cargoOpen, bool nativeHandoff) =>
            nativeDrone || aimedDrone || (cargoOpen && !nativeHandoff);
        internal static bool IsPilotCommand(string text) {
            // Null reads as empty; the command must stand alone or be followed by a space, so
            // "utilitydronex" does not match.
            string trimmed = (text ?? "").Trim();
            return trimmed.Equals(PilotCommand, StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith(PilotCommand + " ", StringComparison.OrdinalIgnoreCase)
                || IsOlderPilotCommand(trimmed);
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||: bare "drone" always matches, while "drone ..." matches
        /// unless it begins with "drone station".
        /// </summary>
        internal static bool IsOlderPilotCommand(string t) => t.Equals("drone", StringComparison.OrdinalIgnoreCase) || t.StartsWith("drone ", StringComparison.OrdinalIgnoreCase) && !t.StartsWith("drone station", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each level of the extra cargo slot upgrade adds one slot to the base 4, capped at 6.
        /// </summary>
        internal static int CargoSlots => Math.Min(MaxCargoSlots, BaseCargoSlots + UpgradeRules.Level(UpgradeRules.ExtraCargoSlot));

        /// <summary>
        /// Refuses bodies, nested containers, anything already aboard, and anything that would
        /// push past the free cargo slots once reserved pickups are counted.
        /// </summary>
        internal static bool CanStoreItem(bool body, bool recursive, bool alreadyStored, int stored, int reserved) =>
            !body && !recursive && !alreadyStored && stored >= 0 && reserved >= 0 && stored + reserved < CargoSlots;

        /// <summary>
        /// Rejects sequence 0, unknown ops, module indexes outside -1 to the catalog size,
        /// non-finite values, axes beyond ±1.01 and pitch beyond 75 before any op-specific check.
        /// </summary>
        internal static bool ValidInput(Command c) {
            if (c.Seq == 0 || c.Op < 0 || c.Op > LastOp
                || c.Mode < -1 || c.Mode >= ModuleRules.CatalogSize
                || !Finite(c.X) || !Finite(c.Y) || !Finite(c.Z)
                || !Finite(c.Yaw) || !Finite(c.Pitch) || Math.Abs(c.X) > 1.01
                || Math.Abs(c.Y) > 1.01 || Math.Abs(c.Z) > 1.01 || Math.Abs(c.Pitch) > 75f) {
                return false;
            }
            // Op 12 carries a module set, op 25 an upgrade index in Item, op 17 the only non-empty
            // text (at most 64 chars) plus a ping colour in Item, and ops 11 and 12 pack body and
            // chassis paint in Item.
            if (c.Op == 12 && !ModuleRules.Valid(c.Modules)) return false;
            if (!AccessoryRules.Valid(c.Accessory)) return false;
            if (!BatteryRules.Valid(c.Battery)) return false;
            if (c.Op == 25 && c.Item >= (ulong)UpgradeRules.All.Length) return false;
            if (c.Text == null || c.Text.Length > 64
                || (c.Op != 17 && c.Text.Length != 0)) return false;
            if (c.Op == 17 && !PingRules.ValidColor(c.Item)) return false;
            if ((c.Op == 11 || c.Op == 12)
                && (!PaintRules.Valid(PaintRules.Body(c.Item)) || !PaintRules.Valid(PaintRules.Chassis(c.Item)))) {
                return false;
            }
            // Finite has already excluded NaN yaw, so only the ±360 bound remains.
            return Math.Abs(c.Yaw) <= 360f;
        }

        internal static float Drain(float charge, float seconds, bool zapping,
                bool boost = false, bool idle = false) {
            // Zapping drains the zap share per second; otherwise the flight drain is scaled by
            // CostRules.Flight.
            float rate = zapping ? ZapDrain : FlightDrain * CostRules.Flight;
            if (boost) {
                rate *= BoostFactor;
            }
            // Idle halves drain only in plain flight; zapping or boosting ignores it.
            if (idle && !zapping && !boost) {
                rate *= IdleDrain;
            }
            // With both factors at 1, plain flight drains 1/600 per second, idle 1/1200 and boost
            // 1/400.
            if (!zapping && !boost) {
                rate *= UpgradeRules.FlightFactor;
            }
            // Charge floors at 0; it is not clamped from above.
            return Math.Max(0f, charge - seconds * rate);
        }
        /// <summary>
        /// A non-finite hit means nothing was hit, so the full length is used; a finite hit is
        /// clamped to 0..length.
        /// </summary>
        internal static float CameraReach(float hit, float length) =>
            !Finite(length) || length <= 0f ? 0f
                : (Finite(hit) ? Math.Max(0f, Math.Min(length, hit)) : length);
        /// <summary>
        /// A positive own size wins; otherwise the screen size is used, kept within 1 to 8192.
        /// </summary>
        internal static int ViewSize(int own, int screen) =>
            own > 0 ? Math.Min(own, 8192) : Math.Max(1, Math.Min(screen, 8192));
        /// <summary>
        /// Unpiloted drones broadcast every 0.25 s when all are resting and every 0.1 s otherwise;
        /// piloted ones every 0.05 s.
        /// </summary>
        internal static float BroadcastInterval(bool allResting, bool piloted) =>
            !piloted ? (allResting ? 0.25f : 0.1f) : IdleDrift;
        /// <summary>
        /// RenderDelay bounds: spacing 0.1 → 0.15; 0.04 → 0.06 raised to 0.075; 0.2 → 0.3 capped at
        /// 0.2.
        /// </summary>
        internal const double MinRenderDelay = 0.075, MaxRenderDelay = 0.2;
        /// <summary>1.5x the expected cadence keeps one delayed frame from losing a tick.</summary>
        internal static double RenderDelay(double spacing) =>
            !double.IsNaN(spacing) && !double.IsInfinity(spacing) && spacing > 0
                ? Math.Max(MinRenderDelay, Math.Min(MaxRenderDelay, spacing * 1.5))
                : MinRenderDelay;
        /// <summary>A non-finite current value snaps to the minimum delay.</summary>
        internal static double EaseDelay(double current, double target, double elapsed) {
            if (double.IsNaN(current) || double.IsInfinity(current)) {
                return MinRenderDelay;
            }
            // Moves at most a tenth of elapsed (elapsed capped at 0.25 s) per call: a 0.016 s
            // frame shifts by up to 0.0016 s toward the target.
            double step = double.IsNaN(elapsed) || elapsed <= 0 ? 0 : Math.Min(elapsed, 0.25) * 0.1;
            return current + Math.Max(-step, Math.Min(step, target - current));
        }

        /// <summary>
        /// Running average with weight 0.1; gaps of 0 or less, or over 1 s, are ignored, and the
        /// first valid gap seeds an empty or invalid average. Average 0.1 with a gap of 0.2 gives
        /// 0.11.
        /// </summary>
        internal static double AverageSpacing(double average, double gap) {
            if (double.IsNaN(gap) || gap <= 0 || gap > 1) return average;
            return !double.IsNaN(average) && average > 0 ? average + (gap - average) * 0.1 : gap;
        }

        /// <summary>
        /// Idle needs near-zero input, speed at or below 0.05 and no module in use.
        /// </summary>
        internal static bool Idle(float input, float speed, bool usingModule) =>
            !usingModule && Finite(input) && input < 0.01f && Finite(speed)
                && speed <= IdleDrift;
        internal static float DrainSpray(float charge, float seconds) =>
            Math.Max(0f, charge - seconds * SprayDrain);

        /// <summary>
        /// Shared static setting; every write through CargoLimit goes through ClampCargoLimit.
        /// </summary>
        private static float cargoLimit = DefaultCargoLimit;
        internal static float CargoLimit {
            get => cargoLimit;
            set => cargoLimit = ClampCargoLimit(value);
        }
        /// <summary>
        /// Rounds to whole pounds, then clamps to 5..200; NaN or infinite becomes the default 50.
        /// 3.4 → 3 → 5.
        /// </summary>
        internal static float ClampCargoLimit(float pounds) {
            if (!Finite(pounds)) {
                return DefaultCargoLimit;
            }
            return Math.Max(MinCargoLimit, Math.Min(MaxCargoLimit, (float)Math.Round(pounds)));
        }
        internal static bool ValidCargoLimit(float pounds) =>
            Finite(pounds) && pounds >= MinCargoLimit && pounds <= MaxCargoLimit;
        /// <summary>Vanilla scrap weight is in carry-slowdown units above 1; 105 converts it to pounds.</summary>
        internal static float ItemPounds(float nativeWeight) => Finite(nativeWeight)
            ? (float)Math.Round(Math.Min(100000d, Math.Max(0d, (nativeWeight - 1d) * 105d)))
            : CargoWeightLimit + 1f;
        /// <summary>
        /// Pounds after the cargo frame upgrade factor; ItemPounds returns one more than this for
        /// non-finite weights, so such items never fit. A weight of 1.2 gives 21 lb.
        /// </summary>
        internal static float CargoWeightLimit => CargoLimit * UpgradeRules.CargoFrameFactor;
        internal static bool FitsCargoWeight(float pounds) =>
            Finite(pounds) && pounds >= 0 && pounds <= CargoWeightLimit;
        /// <summary>
        /// Invalid writes reset to 1 instead of clamping, unlike the cargo limit.
        /// </summary>
        private static float flightSpeed = DefaultFlightSpeed;
        internal static bool ValidFlightSpeed(float value) =>
            Finite(value) && value >= MinFlightSpeed && value <= MaxFlightSpeed;
        internal static float FlightSpeed {
            get => flightSpeed;
            set => flightSpeed = ValidFlightSpeed(value) ? value : DefaultFlightSpeed;
        }
        /// <summary>
        /// Lockpicking holds the drone still. Load is clamped to the cargo limit and then to 50 lb,
        /// so slowdown stops growing past 50 lb; a non-finite weight counts as the full limit.
        /// </summary>
        internal static float Speed(float pounds, bool boost = false, bool lockpicking = false) {
            if (lockpicking) {
                return 0f;
            }
            float limit = CargoWeightLimit;
            float load = Math.Min(SlowestLoad,
                Finite(pounds) ? Math.Max(0f, Math.Min(limit, pounds)) : limit);
            // With flight speed 1, 30 lb, slowdown factor 1 and no boost: 8 × (1 − 0.3) = 5.6.
            return BaseSpeed * FlightSpeed * (1f
                - (load * 0.01f) * UpgradeRules.CargoSlowdown)
                * (boost ? UpgradeRules.BoostSpeed : 1f);
        }

        internal static string EntrancePrompt(bool inside) => inside ? "Exit facility : [E]" : "Enter facility : [E]";
        /// <summary>
        /// Door wins: CabinetTip excludes anything DoorTip matches.
        /// </summary>
        internal static bool DoorTip(string tip) => !string.IsNullOrEmpty(tip) &&
                                                     tip.IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0;
        internal static bool CabinetTip(string tip) => !string.IsNullOrEmpty(tip) && !DoorTip(tip) &&
                                                        (tip.IndexOf("open", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                         tip.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0);
        /// <summary>
        /// Case-insensitive substring match against SwitchWords, a static field that is initialised
        /// before any call.
        /// </summary>
        internal static bool SwitchTip(string tip) {
            if (string.IsNullOrEmpty(tip)) {
                return false;
            }
            foreach (string word in SwitchWords) {
                if (tip.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Negative minimums are treated as 0; both ends are inclusive.
        /// </summary>
        internal static bool ScanRange(float distance, int minimum, int maximum) =>
            Finite(distance) && distance >= Math.Max(0, minimum) && distance <= maximum;
        /// <summary>
        /// If the module already uses the configured scan button, scan moves to the other one: 2 →
        /// 1, anything else → 2.
        /// </summary>
        internal static int ScanButton(int moduleButton, int configured) =>
            moduleButton == configured ? (moduleButton == 2 ? 1 : 2) : configured;
        /// <summary>
        /// Swaps the mouse-button label for E, ignoring case; null becomes empty.
        /// </summary>
        internal static string DoorPrompt(string text) =>
            (text ?? "").Replace("LMB", "E", StringComparison.OrdinalIgnoreCase);
        private static readonly string[] SwitchWords = { "switch", "light", "breaker", "valve", "lever", "on/off" };
        /// <summary>
        /// Returns a viewport position and whether it was pushed to the edge; points in front and
        /// inside the 0.06–0.94 by 0.16–0.84 box come back unchanged.
        /// </summary>
        internal static (float X, float Y, bool Centred) PlayerMarker(float x, float y, float depth) {
            if (!Finite(x) || !Finite(y) || !Finite(depth)) return (0.5f, 0.16f, true);
            if (depth > 0 && x >= 0.06f && x <= 0.94f && y >= 0.16f && y <= 0.84f) return (x, y, false);
            float fx = x - 0.5f, fy = y - 0.5f;
            // Behind the camera the offset from centre is mirrored, since the projection flips it.
            if (depth <= 0) { fx = -fx; fy = -fy; }
            // A target dead centre gets a fixed offset so the scaling below has a direction.
            if (Math.Abs(fx) + Math.Abs(fy) < 0.0001f) fy = -1f;
            // Scales the offset until it meets the box edge at 0.44 horizontally or 0.34
            // vertically: x 1.5, y 0.5 in front gives (0.94, 0.5).
            float scale = Math.Min(Math.Abs(fx) > 0.00001f ? 0.44f / Math.Abs(fx) : float.MaxValue,
                Math.Abs(fy) > 0.00001f ? 0.34f / Math.Abs(fy) : float.MaxValue);
            return (0.5f + fx * scale, 0.5f + fy * scale, true);
        }
        /// <summary>
        /// Full for the first 3 s, then fades linearly to 0 at 4 s; negative elapsed is hidden.
        /// </summary>
        internal static float ToastAlpha(float elapsed) =>
            elapsed < 0f ? 0f : Math.Max(0f, Math.Min(1f, 4f - elapsed));
        /// <summary>
        /// Ignores underscores, spaces and case, so "Line_Of Sight" matches.
        /// </summary>
        internal static bool Detection(string name) =>
            name.Replace("_", "").Replace(" ", "").IndexOf("lineofsight", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    internal static class ScreenRules {
        internal const float Static = 0.07f, LowBatteryStatic = 0.16f, LowBattery = 0.2f;
        internal const float Scanlines = 0.12f;
        internal const float ScanlineRollSeconds = 9f;
        internal const float Band = 0.035f, BandSeconds = 6f, Corners = 0.45f;
        internal const float MaxStrength = 2f, DefaultStrength = 1.5f;
        internal const float BumpStatic = 0.35f;
        /// <summary>Seconds the lens effect takes to fade.</summary>
        internal const float LensFadeSeconds = 1.5f;
        internal const float FogMist = 0.22f;
        internal const float DropsPerSecond = 14f;
        internal const int MaxDrops = 100;
        /// <summary>Seconds the saliva smear takes to clear.</summary>
        internal const float SalivaSeconds = 10f;
        /// <summary>
        /// A NaN or infinite setting uses 1.5; other settings clamp to 0..2.
        /// </summary>
        internal static float Strength(float setting) => !Rules.Finite(setting) ? DefaultStrength
            : Math.Max(0f, Math.Min(MaxStrength, setting));
        internal static float SalivaCover(float since) {
            if (!Rules.Finite(since) || since < 0f || since >= SalivaSeconds) return 0f;
            // Eases from 1 to 0 over 10 s on a smoothstep curve: 2.5 s → 0.84375, 5 s → 0.5.
            float x = since / SalivaSeconds;
            return 1f - x * x * (3f - 2f * x);
        }
        /// <summary>
        /// Only when exposed: weather 2 → 1, 4 → 0.45, 1 → 0.6, anything else 0.
        /// </summary>
        internal static float Rain(int weather, bool exposed) => !exposed ? 0f
            : weather == 2 ? 1f : weather == 4 ? Corners : weather == 1 ? 0.6f : 0f;
        internal static float Fog(int weather, bool exposed) => exposed && weather == 3 ? 1f : 0f;
        /// <summary>
        /// Fades in over the first 0.08 s and out over the last 45% of life: life 1 and age 0.04
        /// give 0.5, age 0.8 gives 0.44.
        /// </summary>
        internal static float DropAlpha(float age, float life) => !Rules.Finite(age) || !Rules.Finite(life) || life <= 0f
            || age < 0f || age >= life ? 0f
            : Math.Min(1f, Math.Min(age / 0.08f, (life - age) / (life * Corners)));
        internal static float StaticAlpha(float strength, float charge) {
            // Low-battery ramp from 0 at 20% charge up to 1 at empty.
            float low = Rules.Finite(charge)
                ? Math.Max(0f, Math.Min(1f, 1f - charge / LowBattery))
                : 0f;
            // Strength 1.5 and charge 0.1 give low 0.5, so 1.5 × (0.07 + 0.08) = 0.225; above 20%
            // charge the result is 0.105.
            return Strength(strength) * (Static + low * LowBatteryStatic);
        }
    }
}

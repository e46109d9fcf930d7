/*
 * Holds the drone's tuning constants and its side-effect-free decisions: battery arithmetic,
 * ranges, command validation, cargo weight and speed, chat command matching, prompt text and
 * on-screen marker placement. Each method takes plain values and returns a result without reading
 * or changing game state. Charge is a fraction of a full battery, and non-finite charge is treated
 * as empty or rejected.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Toggle = UnityEngine.UI.Toggle;

namespace UtilityDrone
{
    #region Pure rules
    internal static class Rules
    {
        /// <summary>
        /// Sentinel client id meaning "no pilot". The pilot checks below compare against it.
        /// </summary>
        internal const ulong Nobody = ulong.MaxValue;
        internal const float FlightSeconds = 600f;
        internal const float ReviveSeconds = 5f;
        internal const float ReviveCost = .25f;
        internal const float ZapDrain = .01f;
        internal const int CargoCapacity = 4;
        internal const float DoorRange = 3.5f;
        internal const float EntranceRange = 4f;
        internal const float ReviveRange = 5f;
        internal const float LockpickRange = 2.5f;
        internal const float ZapRange = 10f;
        internal const float SprayRange = 7f;
        internal const float ZapPointRange = 10.5f;
        internal const float LockpickSeconds = 10f;
        internal const float LockpickCost = .05f;
        internal const float CargoLimit = 50f;
        internal static bool ShouldRelayVoice(bool deployed, float charge, ulong pilot, ulong local, bool alive, bool muted) => deployed && Finite(charge) && charge > 0 && pilot != Nobody && pilot != local && alive && !muted;
        internal static bool CanSpray(bool deployed, float charge, ulong pilot, bool fresh, bool held, int mode) => deployed && Finite(charge) && charge > 0 && pilot != Nobody && fresh && held && mode == 3;
        /// <summary>
        /// A negative or non-finite saved charge yields a full battery, and larger values are
        /// capped at 1.
        /// </summary>
        internal static float SpawnCharge(float savedCharge) => !Finite(savedCharge) || savedCharge < 0 ? 1 : Math.Min(1, savedCharge);
        internal static bool Finite(float x) => !float.IsNaN(x) && !float.IsInfinity(x);
        internal static float MeterFraction(float charge) => Finite(charge) ? Math.Max(0, Math.Min(1, charge)) : 0;
        /// <summary>
        /// Rounds half up to a whole percent. For example, 0.456 gives floor(45.6 + 0.5) = 46, and
        /// anything outside 0..1 is clamped first.
        /// </summary>
        internal static int BatteryPercent(float charge) => Finite(charge) ? (int)Math.Floor(Math.Max(0, Math.Min(1, charge)) * 100 + 0.5) : 0;
        /// <summary>
        /// 50 and above maps to band 2, 25 and below maps to band 0, and everything between maps to
        /// band 1.
        /// </summary>
        internal static int BatteryBand(int percent) => percent >= 50 ? 2 : percent <= 25 ? 0 : 1;
        internal static float CompleteLockpick(float charge) => Math.Max(0, charge - LockpickCost);
        internal static float LockpickRemaining(float elapsed) => Math.Max(0, LockpickSeconds - Math.Max(0, elapsed));
        /// <summary>
        /// Cycles 0, 1, 2, 3 and back to 0. Any out-of-range index restarts at 0.
        /// </summary>
        internal static int NextModule(int current) => current < 0 || current >= 3 ? 0 : current + 1;
        internal static bool BlockImmediateGrab(bool nativeDrone, bool aimedDrone, bool cargoOpen, bool nativeHandoff) => nativeDrone || aimedDrone || cargoOpen && !nativeHandoff;
        internal static bool IsPilotCommand(string text)
        {
            var t = (text ?? "").Trim();
            // Matches "drone" alone or followed by a space, ignoring case and surrounding
            // whitespace. Anything starting with "drone station" is excluded.
            return t.Equals("drone", StringComparison.OrdinalIgnoreCase) || t.StartsWith("drone ", StringComparison.OrdinalIgnoreCase) && !t.StartsWith("drone station", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Reserved slots count against capacity. With 3 stored and 1 reserved, 3 + 1 is not below
        /// 4, so the item is refused.
        /// </summary>
        internal static bool CanStoreItem(bool body, bool recursive, bool alreadyStored, int stored, int reserved) => !body && !recursive && !alreadyStored && stored >= 0 && reserved >= 0 && stored + reserved < CargoCapacity;
        internal static bool ValidInput(Command c)
        {
            // Sequence 0 is invalid. Movement axes must stay within ±1.01, pitch within ±75, the
            // mode within -1..3, and the op no higher than MergeModules.
            if (c.Seq == 0 || c.Op < 0 || c.Op > (byte)Operation.MergeModules || c.Mode < -1 || c.Mode > 3 || !Finite(c.X) || !Finite(c.Y) || !Finite(c.Z) || !Finite(c.Yaw) || !Finite(c.Pitch) || Math.Abs(c.X) > 1.01 || Math.Abs(c.Y) > 1.01 || Math.Abs(c.Z) > 1.01 || Math.Abs(c.Pitch) > 75) return false;
            if (c.Op == (byte)Operation.MergeModules && !ModuleRules.Valid(c.Modules)) return false;
            // Recolor and merge requests carry paint packed in Item, and both the body and chassis
            // parts must be valid paint.
            if ((c.Op == (byte)Operation.Recolor || c.Op == (byte)Operation.MergeModules) && (!PaintRules.Valid(PaintRules.Body(c.Item)) || !PaintRules.Valid(PaintRules.Chassis(c.Item)))) return false;
            return Math.Abs(c.Yaw) <= 360;
        }
        /// <summary>
        /// Flight drains 1/600 per second, so a full battery lasts 600 s. Zapping drains 0.01 per
        /// second instead (100 s from full), boost doubles either rate, and the result stops at 0.
        /// </summary>
        internal static float Drain(float charge, float seconds, bool zapping, bool boost = false) => Math.Max(0, charge - seconds * (zapping ? ZapDrain : 1 / FlightSeconds) * (boost ? 2 : 1));
        internal static float ItemPounds(float nativeWeight)
        {
            if (!Finite(nativeWeight)) return CargoLimit + 1;
            // Pounds are (w - 1) × 105, clamped to 0..100000 and rounded to even; for example, 1.2
            // gives 21. Non-finite weight returns 51, just over CargoLimit, so FitsCargoWeight
            // rejects it.
            return (float)Math.Round(Math.Min(100000, Math.Max(0, (nativeWeight - 1d) * 105d)), MidpointRounding.ToEven);
        }
        internal static bool FitsCargoWeight(float pounds) => Finite(pounds) && pounds >= 0 && pounds <= CargoLimit;
        internal static float Speed(float pounds, bool boost = false, bool lockpicking = false)
        {
            if (lockpicking) return 0;
            var valid = Finite(pounds) ? Math.Max(0, Math.Min(CargoLimit, pounds)) : CargoLimit;
            // Speed falls linearly with load as 8 × (1 - pounds × 0.01), so an empty drone gives 8
            // and 50 lb gives 4. Boost doubles the result, and non-finite weight counts as the
            // full 50.
            return 8 * (1 - valid * ZapDrain) * (boost ? 2 : 1);
        }
        internal static string EntrancePrompt(bool inside) => inside ? "Exit facility : [E]" : "Enter facility : [E]";
        internal static string DoorPrompt(string text) => (text ?? "").Replace("LMB", "E", StringComparison.OrdinalIgnoreCase);
        internal static bool ScanRange(float distance, int minimum, int maximum) => Finite(distance) && distance >= Math.Max(0, minimum) && distance <= maximum;
        /// <summary>
        /// Returns the configured button unless the module already uses it. In that case it picks
        /// button 2, or button 1 when that button is 2.
        /// </summary>
        internal static int ScanButton(int moduleButton, int configured) => moduleButton != configured ? configured : moduleButton == 2 ? 1 : 2;
        /// <summary>
        /// Points in front of the camera and inside the 0.06–0.94 by 0.16–0.84 viewport box are
        /// returned unchanged. Any other point is pushed along its direction from the centre onto
        /// that box's edge and flagged as an edge marker, and non-finite input goes to bottom
        /// centre.
        /// </summary>
        internal static (float x, float y, bool edge) PlayerMarker(float x, float y, float depth)
        {
            if (!Finite(x) || !Finite(y) || !Finite(depth)) return (.5f, .16f, true);
            if (depth > 0 && x >= 0.06f && x <= 0.94f && y >= 0.16f && y <= 0.84f) return (x, y, false);
            var dx = x - .5f;
            var dy = y - .5f;
            // Behind the camera the projected direction is mirrored, so the edge marker lands on
            // the player's actual side.
            if (depth <= 0) { dx = -dx; dy = -dy; }
            // A point exactly at the centre has no direction, so it is aimed at the bottom edge.
            if (Math.Abs(dx) + Math.Abs(dy) < 1e-4f) dy = -1;
            float vertical = Math.Abs(dy) > 1e-5f ? .34f / Math.Abs(dy) : float.MaxValue, horizontal = Math.Abs(dx) > 1e-5f ? .44f / Math.Abs(dx) : float.MaxValue;
            // The smaller scale reaches the nearer edge. For example, x = 1.5, y = 0.5 gives dx =
            // 1, dy = 0, scale 0.44 and a marker at (0.94, 0.5).
            var scale = Math.Min(horizontal, vertical);
            return (.5f + dx * scale, .5f + dy * scale, true);
        }
        /// <summary>
        /// Fully opaque for the first 3 seconds, then fades linearly to 0 at 4 seconds. Negative
        /// elapsed time gives 0.
        /// </summary>
        internal static float ToastAlpha(float elapsed) => elapsed < 0 ? 0 : Math.Max(0, Math.Min(1, 4 - elapsed));
        /// <summary>
        /// Underscores, spaces and case are ignored, so "Line_Of_Sight" and "line of sight" both
        /// match.
        /// </summary>
        internal static bool Detection(string name) => name.Replace("_", "").Replace(" ", "").IndexOf("lineofsight", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    #endregion
}

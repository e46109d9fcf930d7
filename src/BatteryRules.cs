/*
 * Holds per-type battery rules for the drone. An integer type id selects base capacity, flight
 * speed factor, pack size and charge rate. Constants place the single AA cell, its two wires and
 * plugs, and the bolt and fin decoration in model space. Capacity comes from whole points (base
 * points plus the upgrade bonus, over 100), and Spend, Share and Points convert between normalised
 * charge and those points. BatteryWarning builds on Low to pace a repeating low-charge alert.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace UtilityDrone
{
    /// <summary>Battery types, capacity, speed and pack geometry.</summary>
    static internal class BatteryRules
    {
        internal const int Standard = 0, Small = 1, Heavy = 2, Lightning = 3, PowerPack = 4, Baby = 5, SingleAA = 6, Count = 7;
        internal static bool Valid(int battery) => battery >= Standard && battery < Count;
        /// <summary>
        /// Unknown ids fall to the Standard value of 1, which is 100 base points.
        /// </summary>
        internal static float BaseCapacity(int battery) => battery switch
        {
            SingleAA => 0.1f, Baby => 0.25f, PowerPack => 1.25f, Lightning => 0.8f,
            Heavy => 1.5f, Small => 0.7f, _ => 1f
        };
        /// <summary>
        /// Flight speed multiplier; Description states the same figures as percentages, e.g. 0.65
        /// is -35%.
        /// </summary>
        internal static float SpeedFactor(int battery) => battery switch
        {
            SingleAA => 2f, Baby => 1.5f, PowerPack => 1.15f, Lightning => 0.85f,
            Heavy => 0.65f, Small => 1.25f, _ => 1f
        };
        /// <summary>
        /// Only the single AA hides the pack, and ContactsShown follows this.
        /// </summary>
        internal static bool PackShown(int battery) => battery != SingleAA;
        internal static bool CellPart(string name) => name.StartsWith(CellName, StringComparison.Ordinal);
        internal static bool ContactsShown(int battery) => PackShown(battery);
        internal const float Back = -0.368f, Base = 0f;
        internal const float CellX = 0.003f, CellY = 0.130f, CellZ = -0.398f;
        internal const float CellLength = 0.200f, CellDiameter = 0.055f, CellBand = 0.220f;
        internal const float CellNubLength = 0.012f, CellNubDiameter = 0.022f;
        /// <summary>
        /// The nub end is the cell's far tip on X: 0.003 - 0.100 - 0.012 = -0.109.
        /// </summary>
        internal static float CellNubEnd => CellX - CellLength / 2 - CellNubLength;
        internal static float CellCapEnd => 0.105f;
        internal const string CellName = "AA cell";
        internal const float WireDiameter = 0.0035f;
        internal const float BodyBack = -0.383f, BodyTop = 0.306f;
        internal const float PanelTop = 0.308f, PanelBack = -0.325f;
        internal const float WireGap = 0.006f, WireOut = 0.012f;
        internal const float PlugWidth = 0.018f, PlugHeight = 0.012f, PlugDepth = 0.026f;
        /// <summary>
        /// Builds a five-point wire polyline as flat x,y,z triples, for end 0 (nub side, sign -1)
        /// or any other end (cap side, sign +1). For end 0, rise = -0.109 - 0.012 = -0.121, and the
        /// first point sits back toward the cell at -0.112. The remaining points keep X = rise.
        /// They step back to bend (-0.389), up to level (0.31025) and forward to top (-0.305).
        /// </summary>
        internal static float[] WirePath(int end)
        {
            float sign = end == 0 ? -1 : 1;
            float rise = (end == 0 ? CellNubEnd : CellCapEnd) + sign * WireOut;
            float bend = BodyBack - WireGap;
            float level = BodyTop + WireGap - WireDiameter / 2, top = PanelBack + 0.02f;
            return new[] {
                rise - sign * (WireOut * .75f), CellY, CellZ,
                rise, CellY, CellZ,
                rise, CellY, bend,
                rise, level, bend,
                rise, level, top
            };
        }
        /// <summary>
        /// The plug takes the last wire point's X and sits on the panel top at Y = 0.308 + 0.006 =
        /// 0.314. Its Z is pushed forward by half its depth less 0.004, giving -0.305 + 0.013 -
        /// 0.004 = -0.296.
        /// </summary>
        internal static (float X, float Y, float Z) PlugAt(int end)
        {
            float[] p = WirePath(end); int last = p.Length - 3;
            return (p[last], PanelTop + PlugHeight / 2, p[last + 2] + PlugDepth / 2 - 0.004f);
        }
        internal const float Center = 0.003f;
        internal const float FastBoltX = 0.152f, FastBoltY = 0.139f, FastBoltSize = 0.120f, FastBoltFront = -0.553f, FastBoltThickness = 0.006f;
        /// <summary>
        /// Seven x,y outline points; FastBoltTriangles holds five triangles as index triples into
        /// them, so no index may exceed 6.
        /// </summary>
        internal static readonly float[] FastBoltOutline = { 0.55f, 1.00f, 0.20f, 0.45f, 0.47f, 0.45f, 0.35f, 0.00f, 0.82f, 0.58f, 0.55f, 0.58f, 0.78f, 1.00f };
        internal static readonly int[] FastBoltTriangles = { 0, 1, 2, 0, 2, 5, 0, 5, 6, 2, 3, 4, 2, 4, 5 };
        /// <summary>
        /// Five rows of seven numbers, identical except the first, which steps by 0.05 from -0.220
        /// to -0.020.
        /// </summary>
        internal static readonly float[][] FastFins = {
            new[]{-0.220f,.300f,-0.450f,.012f,.040f,.140f,.000f}, new[]{-0.170f,.300f,-0.450f,.012f,.040f,.140f,.000f},
            new[]{-0.120f,.300f,-0.450f,.012f,.040f,.140f,.000f}, new[]{-0.070f,.300f,-0.450f,.012f,.040f,.140f,.000f},
            new[]{-0.020f,.300f,-0.450f,.012f,.040f,.140f,.000f}
        };
        /// <summary>
        /// Depth, Height and Width are per-type pack size factors, where 1 is the standard size.
        /// </summary>
        internal static float Depth(int battery) => battery switch { Baby => 0.45f, PowerPack => 0.85f, Lightning => 1.15f, Heavy => 1.45f, Small => 0.65f, _ => 1f };
        internal static float Height(int battery) => battery switch { Baby => .7f, PowerPack => 1.3f, _ => 1f };
        internal static float Width(int battery) => battery == Baby ? 0.7f : 1f;
        /// <summary>
        /// Matches exactly Cylinder or Cylinder followed by a dot suffix, such as Cylinder.001, but
        /// not Cylinder2.
        /// </summary>
        internal static bool Contact(string name) => name == "Cylinder" || name.StartsWith("Cylinder.", StringComparison.Ordinal);
        internal static float ContactScale(int battery) => battery == Baby ? 0.55f : 1f;
        internal static bool ContactsFollow(int battery) => battery == Baby;
        internal static float ChargePoints(int battery) => battery == PowerPack ? .9f : battery == Lightning ? 2.5f : 1.5f;
        /// <summary>
        /// Charge gain is divided by capacity, so bigger packs fill more slowly. A Standard pack at
        /// capacity 1 reduces to UpgradeRules.ChargeFactor. Before that division, Lightning's 2.5
        /// points make it faster than Standard and PowerPack's 0.9 make it slower.
        /// </summary>
        internal static float ChargeScale(int battery) => ChargePoints(battery) * UpgradeRules.ChargeFactor / (1.5f * Capacity(battery));
        /// <summary>
        /// Rescales a charge change measured on a standard pack into this pack's fraction. At
        /// capacity 0.7, going from 0.5 to 0.43 becomes 0.5 - 0.07/0.7 = 0.4. The result is clamped
        /// to 0..1.
        /// </summary>
        internal static float Spend(float before, float after, int battery)
        {
            // NaN on either side leaves the charge unchanged.
            if (float.IsNaN(before) || float.IsNaN(after)) return before;
            return Math.Max(0, Math.Min(1, before + (after - before) / Capacity(battery)));
        }
        /// <summary>
        /// The same rescale applied to a per-use cost; a capacity of 2 halves the fraction taken.
        /// </summary>
        internal static float Share(float standardShare, int battery) => standardShare / Capacity(battery);
        /// <summary>
        /// Rounded to whole points, e.g. SingleAA 0.1 gives 10 and PowerPack 1.25 gives 125.
        /// </summary>
        internal static int BasePoints(int battery) => (int)Math.Round(100 * BaseCapacity(battery));
        internal static int MaxPoints(int battery) => UpgradeRules.WithBatteryBonus(BasePoints(battery));
        /// <summary>
        /// Derived from the upgraded points, so Spend, Share and ChargeScale all follow the battery
        /// bonus.
        /// </summary>
        internal static float Capacity(int battery) => MaxPoints(battery) / 100f;
        /// <summary>
        /// Clamps to 0..1 and rounds half up: 0.556 on 100 points gives floor(55.6 + .5) = 56, and
        /// NaN shows 0.
        /// </summary>
        internal static int Points(float charge, int battery) => float.IsNaN(charge) ? 0 : (int)Math.Floor(Math.Max(0, Math.Min(1, charge)) * MaxPoints(battery) + .5);
        internal static string Name(int battery) => battery switch
        {
            SingleAA => "A SINGLE AA BATTERY",
            Baby => "BABY BATTERY",
            PowerPack => "POWER PACK",
            Lightning => "LIGHTNING PACK",
            Heavy => "HEAVY",
            Small => "SMALL",
            _ => "STANDARD"
        };
        internal static string Description(int battery) => battery switch
        {
            SingleAA => $"{MaxPoints(battery)} battery, +100% flight speed. You might have a few screws loose if you run this one...",
            Baby => $"{MaxPoints(battery)} battery, +50% flight speed",
            PowerPack => $"{MaxPoints(battery)} battery, +15% flight speed, slow charging",
            Lightning => $"{MaxPoints(battery)} battery, -15% flight speed, fast charging",
            Heavy => $"{MaxPoints(battery)} battery, -35% flight speed",
            Small => $"{MaxPoints(battery)} battery, +25% flight speed",
            _ => $"{MaxPoints(battery)} battery, standard flight speed"
        };
        /// <summary>
        /// Names of pack model parts; the lower retaining lip matches any name with that prefix,
        /// and the rest match exactly.
        /// </summary>
        internal static bool Part(string name) =>
            name == "Centre retaining strap" || name == "Centre retaining strap material 1" ||
            name == "Left battery cover" || name == "Right battery cover" ||
            name == "Left mounting fastener" || name == "Right mounting fastener" ||
            name == "Left mounting tab" || name == "Right mounting tab" ||
            name == "Top power connector" || name == "Battery beacon lens" ||
            name.StartsWith("Left lower retaining lip", StringComparison.Ordinal) ||
            name == "Button face" || name == "Inner black bezel" || name == "Mounting body" ||
            name == "Outer trim" || name == "Power symbol arc" || name == "Power symbol upright" ||
            name == "Turquoise light ring";
        internal const int StandardPoints = 100;
    }

    /// <summary>Warns once per five seconds while powered and low on battery.</summary>
    internal sealed class BatteryWarning
    {
        /// <summary>
        /// Pacing state kept between Due calls; next is in the same units as the now argument.
        /// </summary>
        bool wasLow; double next;
        /// <summary>
        /// Low means powered with a finite charge above 0 and at most 10%; a charge of exactly 0 is
        /// not low.
        /// </summary>
        internal static bool Low(bool powered, float charge) => powered && Rules.Finite(charge) && charge > 0 && charge <= .1f;
        /// <summary>
        /// Fires on the first low reading, then at most once per five seconds. Any non-low reading
        /// resets the state, so the next low reading fires at once.
        /// </summary>
        internal bool Due(bool powered, float charge, double now)
        {
            if (!Low(powered, charge)) { Reset(); return false; }
            if (wasLow && now < next) return false;
            wasLow = true; next = now + 5; return true;
        }
        internal void Reset() { wasLow = false; next = 0; }
    }
}

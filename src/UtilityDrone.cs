using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using System;
using System.Globalization;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace UtilityDrone
{
    static class CostRules
    {
        /// <summary>
        /// Each constant indexes Keys, Defaults, Descriptions and the live points table, so all
        /// four must list the costs in this order and hold Count entries.
        /// </summary>
        internal const int Zap = 0, Lockpick = 1, Spray = 2, Shotgun = 3, Heal = 4,
            MagnetEmployee = 5, MagnetCruiser = 6, Hack = 7, Boombox = 8,
            Charger = 9, Grenade = 10, GrapplePull = 11, GrappleReel = 12, Count = 13;
        internal const float MaxPoints = 100f, DefaultFlight = 1f, MinFlight = 0f, MaxFlight = 5f;
        internal static readonly string[] Keys =
        {
            "ZapGunPerSecond", "LockpickerPerDoor", "SprayPaintPerSecond", "ShotgunPerShot",
            "HealingBeamPerSecond", "MagnetEmployeePerSecond", "MagnetCruiserPerSecond",
            "TrapHackerPerHack", "BoomboxPerSecond", "BatteryChargerPerRecharge",
            "StunLauncherPerGrenade", "GrappleWinchPerPull", "GrappleWinchReelPerSecond"
        };
        internal static readonly float[] Defaults =
        {
            2f, 5f, .25f, 5f, 1f, 1.5f, 3f, 5f, .1f, 20f, 5f, 2f, 1f
        };
        internal static readonly string[] Descriptions =
        {
            "Host: battery points per second while the zap gun is zapping.",
            "Host: battery points for each door the lockpicker unlocks.",
            "Host: battery points per second while spraying paint.",
            "Host: battery points for each shotgun shot.",
            "Host: battery points per second while the healing beam heals.",
            "Host: battery points per second while the magnet carries an employee.",
            "Host: battery points per second while the magnet carries the cruiser.",
            "Host: battery points for each trap the trap hacker destroys.",
            "Host: battery points per second while the boombox plays.",
            "Host: battery points for each piece of equipment the battery charger recharges.",
            "Host: battery points for each stun grenade fired.",
            "Host: battery points for each grapple winch pull.",
            "Host: battery points per second while the grapple winch reels something in."
        };

        /// <summary>
        /// This is a copy, so Defaults stays untouched as the fallback that SetPoints restores.
        /// </summary>
        static readonly float[] points = (float[])Defaults.Clone();
        static float flight = DefaultFlight;

        internal static bool ValidPoints(float value) =>
            Rules.Finite(value) && value >= 0f && value <= MaxPoints;
        internal static bool ValidFlight(float value) =>
            Rules.Finite(value) && value >= MinFlight && value <= MaxFlight;

        // The module cost factor scales every service cost, so report the effective cost.
        internal static float Points(int cost) => points[cost] * UpgradeRules.ModuleCostFactor;
        /// <summary>
        /// A value that is not finite or lies outside 0 to MaxPoints is replaced by the default,
        /// not clamped: 150 for Charger gives back 20.
        /// </summary>
        internal static void SetPoints(int cost, float value) =>
            points[cost] = ValidPoints(value) ? value : Defaults[cost];
        /// <summary>
        /// Hands out a copy, so only SetPoints and SetAll change the table.
        /// </summary>
        internal static float[] All() => (float[])points.Clone();
        /// <summary>
        /// A null or short array leaves the missing costs at their defaults, and extra entries are
        /// ignored.
        /// </summary>
        internal static void SetAll(float[] values)
        {
            for (int i = 0; i < Count; i++)
                SetPoints(i, values != null && i < values.Length ? values[i] : Defaults[i]);
        }
        /// <summary>
        /// The effective cost as a fraction of MaxPoints. At a factor of 1, the default 20 for
        /// Charger gives .2.
        /// </summary>
        internal static float Share(int cost) => Points(cost) / MaxPoints;
        internal static float Flight
        {
            get => flight;
            // An out-of-range flight value falls back to 1, not to the nearest limit.
            set => flight = ValidFlight(value) ? value : DefaultFlight;
        }

        // Invariant culture stops locales that use commas from producing invalid
        // configuration text.
        internal static string Text(int cost) => Text(points[cost]);
        /// <summary>
        /// Rounds to two places and drops trailing zeros: 5 prints "5", 1.5 prints "1.5" and .254
        /// prints "0.25".
        /// </summary>
        internal static string Text(float value) =>
            Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// Reads the raw configured value, as Text(int) does, and only exactly 1 is singular.
        /// </summary>
        internal static string Unit(int cost) => points[cost] == 1f ?
            "battery point" : "battery points";
    }

    static class ChargerRules
    {
        internal const int Mode = 12;
        internal const float HoldSeconds = .5f, UndersideFacing = .7f;
        internal const float CenterX = .0085f, CenterZ = -.075f;
        internal const float Width = .46f, Length = .42f, Front = .135f;
        internal const float CoilInner = .02f, CoilOuter = .125f, CoilTurns = 7f;
        internal const float LeadEnd = .17f, PadRadius = .15f;
        internal const float WireWidth = .006f, WireHeight = .003f;
        /// <summary>
        /// WireY sits .0035 below the pad, at -.278.
        /// </summary>
        internal const float PadY = -.2745f, WireY = PadY - .0035f;
        internal const int PointsPerTurn = 24;
        internal const string Prompt = "Recharge equipment : [Hold E]";
        internal const string NoCharger = "The drone has no battery charger fitted.";
        internal const string StandUnder = "Stand under the drone to recharge equipment.";
        internal const string HoldEquipment = "Hold the equipment you want to recharge.";
        internal const string FullyCharged = "This equipment is already fully charged.";
        internal static float Cost => CostRules.Share(CostRules.Charger);
        internal static string NeedPoints(double points) =>
            "The drone needs " + points + " battery points to recharge equipment.";
        /// <summary>
        /// Recognises every failure text this class builds, including NeedPoints with any number,
        /// so its wording must change together with these constants.
        /// </summary>
        internal static bool Failure(string text) => text == NoCharger || text == StandUnder ||
            text == HoldEquipment || text == FullyCharged || (text != null &&
            text.StartsWith("The drone needs ", StringComparison.Ordinal) &&
            text.EndsWith(" battery points to recharge equipment.", StringComparison.Ordinal));
        // Slight side and corner normals still belong to the belly.
        internal static bool Underside(float normalDotDown) =>
            Rules.Finite(normalDotDown) && normalDotDown >= UndersideFacing;
        /// <summary>
        /// The charge is scaled by the battery's capacity before it is compared with Cost. The
        /// .0001 slack stops a charge that exactly matches the cost from failing on float rounding.
        /// </summary>
        internal static bool CanAfford(float charge, int battery) =>
            Rules.Finite(charge) && charge * BatteryRules.Capacity(battery) >= Cost - .0001f;
        // Near-1 tolerance covers float rounding of a fully charged item.
        internal static bool NeedsCharge(bool requiresBattery, float itemCharge) =>
            requiresBattery && (!Rules.Finite(itemCharge) || itemCharge < .995f);
        /// <summary>
        /// Releasing the key, or a zero, negative or non-finite tick, drops the hold to 0 rather
        /// than pausing it, so a recharge needs one unbroken hold.
        /// </summary>
        internal static float Hold(float held, bool pressed, float seconds)
        {
            if (!pressed || !Rules.Finite(seconds) || seconds <= 0f)
                return 0f;
            return held + seconds;
        }
        /// <summary>
        /// Half a second of hold fills the meter: .25 s held gives .5 before MeterFraction.
        /// </summary>
        internal static float Progress(float held) => Rules.MeterFraction(held / HoldSeconds);
        /// <summary>
        /// Takes off the flat share and never goes below 0.
        /// </summary>
        internal static float Charge(float charge) => Math.Max(0f, charge - Cost);

        // The coil as x, z pairs, followed by the end of its lead.
        internal static float[] CoilPath()
        {
            // 7 turns at 24 points gives 168 steps, so 169 spiral points plus the lead end fill
            // 340 floats.
            int steps = Mathf.RoundToInt(CoilTurns * PointsPerTurn);
            float[] values = new float[(steps + 2) * 2];
            // The sweep runs from 7 turns before -90 degrees up to -90 degrees while the radius
            // grows from CoilInner to CoilOuter. That puts the outermost point straight toward -z
            // of the centre, at (CenterX, CenterZ - .125).
            double angle = -Math.PI / 2.0;
            double end = angle - CoilTurns * Math.PI * 2.0;
            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / steps;
                double a = end + (angle - end) * t;
                double r = CoilInner + (CoilOuter - CoilInner) * t;
                values[i * 2] = CenterX + (float)(r * Math.Cos(a));
                values[i * 2 + 1] = CenterZ + (float)(r * Math.Sin(a));
            }
            // The lead carries straight on from that outer point along -z to CenterZ - .17.
            values[(steps + 1) * 2] = CenterX;
            values[(steps + 1) * 2 + 1] = CenterZ - LeadEnd;
            return values;
        }
    }

    static class ControlsRules
    {
        // In-flight hints, one chip per action, wrapping onto as many rows as needed.
        internal const float ChipHeight = 24f, ChipPadding = 9f, MinChip = 26f;
        internal const float ActionGap = 7f, EntryGap = 20f, Padding = 12f;
        internal const float RowGap = 8f, BottomGap = 14f, RightExtra = 18f;
        internal const float LabelSlack = 12f;

        // A chip is wide enough to hold its text and never narrower than a bare key.
        internal static float ChipWidth(float text) =>
            Math.Max(MinChip, (Rules.Finite(text) ? Math.Max(0f, text) : 0f) + RightExtra);
        // The height of a panel holding this many rows of chips.
        internal static float PanelHeight(int rows) =>
            ChipHeight + Math.Max(1, rows) * ChipHeight + Math.Max(0, rows - 1) * RowGap;

        // Names the close key the player actually has bound. A blank reading still names the default.
        internal static string CloseCargoHint(string key) =>
            "Press " + (string.IsNullOrWhiteSpace(key) ? "E" : key.Trim()) + " or Tab to close the cargo.";

        // A Unity key name, as printed inside a control chip.
        internal static string KeyName(string key)
        {
            switch (key)
            {
                case "Space": return "SPACE";
                case "LeftCtrl": return "L CTRL";
                case "RightCtrl": return "R CTRL";
                case "LeftShift": return "L SHIFT";
                case "RightShift": return "R SHIFT";
                case "LeftAlt": return "L ALT";
                case "RightAlt": return "R ALT";
                case "Escape": return "ESC";
                case "Backquote": return "`";
                case "None": return "—";
            }
            // Digit keys lose their prefix, so "Digit5" reads "5". Any other unlisted name is
            // upper-cased with invariant rules.
            return key.StartsWith("Digit", StringComparison.Ordinal) ? key.Substring(5) : key.ToUpperInvariant();
        }

        // A pointer button as a chip reads it.
        internal static string MouseName(int button)
        {
            // Any button other than 1 or 2, including 0, reads as LMB.
            switch (button)
            {
                case 2: return "MMB";
                case 1: return "RMB";
            }
            return "LMB";
        }
    }

    // The command ops. The numbers are the wire values that the senders and Execute agree on.
    internal enum Op { Connect, Input, Deploy, Pack, Interact, Rotate, Release, StoreCargo, RemoveCargo, CargoView, Return, Paint, Configure,
        IssueTablet, ReturnTablet, EmptyHatch, Recharge, Ping, ReloadShotgun, UnlockWorkshop, HealFull, ShovelHit, MagnetDrop, Kamikaze, Maintain, BuyUpgrade, Unstuck, Respec }

    // One drone command as it is sent over the network.
    [Serializable]
    sealed class Command
    {
        public int Op;
        public int Mode;
        public uint Modules;
        public int Battery;
        public int Accessory;
        public ulong Drone;
        public ulong Item;
        public uint Seq;
        public uint Token;
        public float X, Y, Z;
        public float Yaw, Pitch;
        public bool Fire, Lamp, Boost;
        public string Text = "";
    }

    static class TulipSnakeRules
    {
        // Tulip snakes latch onto the drone. One drags it around and takes part of the
        // controls; two or more carry it off.
        internal const int LatchEvent = 46, ReleaseEvent = 47;
        internal const bool DefaultEnabled = true;
        /// <summary>
        /// Within Proximity the snake notices the drone at any angle. Farther out, the drone must
        /// also be less than SightWidth degrees off.
        /// </summary>
        internal const float SightRange = 25f, SightWidth = 110f, Proximity = 3f, LeapRange = 12f;
        internal const float LeapGap = 1f;
        internal const float ChaseSpeed = 6f;
        internal const float GiveUp = 35f, LoseSight = 3f, Cooldown = 15f;
        internal const float LatchReach = 2.2f;
        internal const float ClingMin = 30f, ClingMax = 60f;
        // The most that can hang off one drone at once.
        internal const int MaxOnDrone = 4;
        internal const float OneControl = .4f, OneTug = 1.6f;
        internal const float CarrySpeed = 3f, CarryLift = 1.2f, CarryHeight = 6f, CarrySink = .5f;
        internal const float Wander = .12f;
        // What the pilot reads while snakes are on the drone.
        internal const string OneStatus = "A TULIP SNAKE IS ON THE DRONE\nIt is dragging the drone around. Zap it, or have someone hit it, to break free.",
            CarryStatus = "CARRIED OFF BY TULIP SNAKES\nThey have the controls until they let go. Zap them, or have someone hit them, to break free.";
        internal const string LatchMessage = "A tulip snake latched onto the drone!";
        internal const string CarryMessage = "Tulip snakes are carrying the drone off!";
        internal const string FreeMessage = "The tulip snakes let go of the drone.";

        internal static bool Sees(float distance, float angle) =>
            Rules.Finite(distance) && Rules.Finite(angle) && distance >= 0f && distance < SightRange &&
            (angle < SightWidth || distance < Proximity);
        /// <summary>
        /// A non-finite time since the last leap allows a leap at once.
        /// </summary>
        internal static bool CanLeap(float distance, float sinceLeap) =>
            Rules.Finite(distance) && distance >= 0f && distance < LeapRange &&
            (!Rules.Finite(sinceLeap) || sinceLeap > LeapGap);
        internal static bool Catches(float distance) =>
            Rules.Finite(distance) && distance >= 0f && distance <= LatchReach;
        // Off a drone less than this long, the snake does not latch again.
        internal static bool Rested(float sinceCling) => !Rules.Finite(sinceCling) || sinceCling >= Cooldown;
        /// <summary>
        /// Any non-finite reading counts as lost.
        /// </summary>
        internal static bool Lost(float distance, float unseen) =>
            !Rules.Finite(distance) || distance > GiveUp || !Rules.Finite(unseen) || unseen > LoseSight;
        /// <summary>
        /// Once four snakes are on, no further one can latch.
        /// </summary>
        internal static bool Room(int on) => on >= 0 && on < MaxOnDrone;
        // The share of the controls the pilot keeps.
        internal static float Control(int on) => on <= 0 ? 1f : (on == 1 ? OneControl : 0f);
        /// <summary>
        /// Two or more snakes carry the drone, while one only drags it.
        /// </summary>
        internal static bool Carried(int on) => on >= 2;
        /// <summary>
        /// One snake tugs at 1.6 and leaves the pilot .4 of the controls. Two or more move it at
        /// CarrySpeed and take all of it.
        /// </summary>
        internal static float Tug(int on) => on <= 0 ? 0f : (on == 1 ? OneTug : CarrySpeed);
        // A carried drone is lifted, and sinks once it is higher than CarryHeight over the floor.
        internal static float Lift(int on, float overFloor) =>
            Carried(on) ? (Rules.Finite(overFloor) && overFloor > CarryHeight ? -CarrySink : CarryLift) : 0f;
        internal static string Status(int on)
        {
            // Null means there is no status line to show.
            if (on <= 0) return null;
            return on == 1 ? OneStatus : CarryStatus;
        }
        // Held for 30 to 60 seconds, from a roll between 0 and 1.
        internal static float ClingTime(float roll) => ClingMin + ClingMin *
            (Rules.Finite(roll) ? Math.Max(0f, Math.Min(1f, roll)) : .5f);
    }

    // An eyeless dog can grab the drone in its jaws, shake it and throw it.
    static class EyelessDogRules
    {
        internal const int GrabEvent = 48, LetGoEvent = 49;
        internal const bool DefaultEnabled = true;
        internal const float AngerSeconds = 10f, SteerGap = .25f;
        /// <summary>
        /// BiteHigh works out to 3.6, one more than the butler's StabHigh.
        /// </summary>
        internal const float BiteReach = 3f, MouthAhead = 1.2f, BiteLow = -.5f, BiteHigh = 2.6f + 1f;
        internal const float ShakeSeconds = 5f;
        // The throw: the drone tumbles under gravity with no steering.
        internal const float ThrowDamage = 50f, ThrowSpeed = 17f, ThrowLift = 6f;
        internal const float TumbleSeconds = 1.3f, TumbleGravity = 9.81f, ThrowShield = 2f;
        internal const float Rest = 6f;
        internal const float Earshot = 16f;
        internal const string GrabMessage = "An eyeless dog has the drone in its jaws!";
        internal const string ThrowMessage = "The eyeless dog threw the drone!";
        internal const string DropMessage = "The eyeless dog dropped the drone.";
        internal const string HeldStatus = "IN AN EYELESS DOG'S JAWS\nIt will shake the drone and throw it. Stun it, or have someone hit it, to break free.";

        /// <summary>
        /// Zero, negative or non-finite time left ends the tumble.
        /// </summary>
        internal static bool Tumbling(float left) => Rules.Finite(left) && left > 0f;
        // Vertical speed after one tumbling tick.
        internal static float Fall(float rise, float dt) =>
            Rules.Finite(rise) ? rise - TumbleGravity * Math.Max(0f, dt) : 0f;
        // Forward from the mouth, and vertically.
        internal static bool InReach(float across, float rise) =>
            Rules.Finite(across) && Rules.Finite(rise) && across >= 0f && across <= BiteReach &&
            rise >= BiteLow && rise <= BiteHigh;
        /// <summary>
        /// Negative or non-finite elapsed times never count as angry.
        /// </summary>
        internal static bool StillAngry(float since) => Rules.Finite(since) && since >= 0f && since < AngerSeconds;
        /// <summary>
        /// A non-finite hold time counts as fully shaken.
        /// </summary>
        internal static bool Shaken(float held) => !Rules.Finite(held) || held >= ShakeSeconds;
        internal static bool Rested(float since) => !Rules.Finite(since) || since >= Rest;
        internal static bool Hears(float distance) => Rules.Finite(distance) && distance >= 0f && distance <= Earshot;
    }

    // A hygrodere damages the drone it touches.
    static class HygrodereRules
    {
        internal const bool DefaultEnabled = true;
        internal const float Damage = 35f;
        // At most one hit per this many seconds.
        internal const float HitGap = .25f;
        // A gap from 0 up to this counts as touching.
        internal const float Touch = .3f;
        // Near enough that a contact check is worth making at all.
        internal const float NearBy = 8f;

        /// <summary>
        /// A negative or non-finite gap does not count as touching.
        /// </summary>
        internal static bool Touching(float gap) => Rules.Finite(gap) && gap >= 0f && gap <= Touch;
        // An untamed one hurts, and so does an angered one.
        internal static bool Hurts(float tamed, float angered) => !(tamed > 0f) || angered > 0f;
        // The first touch from a fresh spawn always counts.
        internal static bool Ready(float since) => !Rules.Finite(since) || since >= HitGap;
    }

    // A butler hunts the drone and stabs it.
    static class ButlerRules
    {
        /// <summary>
        /// The event numbers across the creature classes run from 41 to 49, and no two are the
        /// same.
        /// </summary>
        internal const int HuntEvent = 41, HuntEndEvent = 42, StabEvent = 43;
        internal const bool DefaultEnabled = true;
        internal const float SightRange = 60f, SightWidth = 110f;
        internal const float Proximity = 2f;
        internal const float AloneRange = 15f;
        internal const float WatchSeconds = 6f;
        internal const float KnifeDraw = 1.7f, ChaseSpeed = 8f, LoseChase = 12f;
        internal const float StabDamage = 10f, StabGap = .25f;
        internal const float StabReach = 1.3f, StabLow = -.5f, StabHigh = 2.6f;
        internal const string HuntMessage = "A butler is coming for the drone!";

        internal static bool Sees(float distance, float angle) =>
            Rules.Finite(distance) && Rules.Finite(angle) && distance >= 0f && distance < SightRange &&
            (angle < SightWidth || distance < Proximity);
        // No one else within AloneRange of the drone.
        internal static bool Alone(float nearest) => !Rules.Finite(nearest) || nearest >= AloneRange;
        /// <summary>
        /// Needs six full seconds of watching, and a non-finite reading never qualifies.
        /// </summary>
        internal static bool Watched(float watching) => Rules.Finite(watching) && watching >= WatchSeconds;
        internal static bool Drawn(float since) => Rules.Finite(since) && since >= KnifeDraw;
        /// <summary>
        /// Reaching LoseChase exactly already ends the chase.
        /// </summary>
        internal static bool Lost(float unseen) => !Rules.Finite(unseen) || unseen >= LoseChase;
        internal static bool InReach(float across, float rise) =>
            Rules.Finite(across) && Rules.Finite(rise) && across >= 0f && across <= StabReach &&
            rise >= StabLow && rise <= StabHigh;
    }

    // A giant sapsucker hunts the drone and pecks it.
    static class SapsuckerRules
    {
        internal const int HuntEvent = 44, HuntEndEvent = 45;
        internal const bool DefaultEnabled = true;
        internal const float SightRange = 60f, SightWidth = 80f;
        internal const float Proximity = 15f;
        internal const float LoseSight = 10f;
        internal const float AttackRange = 10f;
        internal const float PeckDamage = 10f, PeckReach = 2.2f;
        internal const float PeckLow = -1f, PeckHigh = 3.2f;
        // The beak reaches the drone this far in front of its own pivot.
        internal const float BeakAhead = 1f;
        internal const string HuntMessage = "A giant sapsucker wants its egg back!";

        /// <summary>
        /// With Proximity at 15, the bird sees anything within 15 m at any angle. Out to 60 m, it
        /// sees only within 80 degrees.
        /// </summary>
        internal static bool Sees(float distance, float angle) =>
            Rules.Finite(distance) && Rules.Finite(angle) && distance >= 0f && distance < SightRange &&
            (angle < SightWidth || distance < Proximity);
        internal static bool Lost(float unseen) => !Rules.Finite(unseen) || unseen >= LoseSight;
        internal static bool Attacking(float distance) => Rules.Finite(distance) && distance >= 0f && distance < AttackRange;
        internal static bool InReach(float across, float rise) =>
            Rules.Finite(across) && Rules.Finite(rise) && across >= 0f && across <= PeckReach &&
            rise >= PeckLow && rise <= PeckHigh;
    }
}

using System;
using UnityEngine;

namespace UtilityDrone
{
    // The grapple's rule: who may latch, what the draw costs, and how fast it
    // comes in, kept free of game classes so the dotnet test project can run it.
    internal static class GrappleRules
    {
        // ModuleRules mode value.
        internal const int Mode = 17;

        // What is on the cable.
        internal const int None = 0;
        internal const int Item = 1;
        internal const int Player = 2;

        // Metres the cable may reach.
        internal const float DefaultRange = 20f;
        internal const float MinRange = 5f;
        internal const float MaxRange = 50f;

        // How far off the straight ahead a latch may be, in metres.
        internal const float AimSlack = 0.45f;
        // Metres of miss forgiven for each metre of distance.
        internal const float AimSlackPerMetre = 0.025f;

        /// <summary>
        /// This is a Unity layer mask with bits 6, 9 and 30 set, so only colliders on those three
        /// layers are considered.
        /// </summary>
        internal const int ItemLayers = (1 << 6) | (1 << 9) | (1 << 30);

        // Units a second the item comes in.
        internal const float ItemSpeed = 9f;
        // Slower, so the riding sits rather than launches.
        internal const float PlayerSpeed = 6.75f;

        // Inside this the hook is at your hand.
        internal const float ItemArrive = 0.8f;
        internal const float PlayerArrive = 1.4f;

        // How long the player reel rides before control comes back.
        internal const float PlayerHang = 1.3f;

        // Metres past the reach before the cable snaps.
        internal const float SnapSlack = 3f;

        // Seconds between "somebody pulled, nothing answered" log lines.
        internal const float BlockedLogSeconds = 3f;

        // A hook reels in this long at most.
        internal const float MaxSeconds = 8f;

        // Seconds a hook may stand still before the drone gives up and brings
        // it home.
        internal const float BlockedSeconds = 0.4f;

        // Seconds after a grab ends before the next one may start.
        internal const float Cooldown = 0.5f;

        // Game sound numbers a grab speaks through.
        internal const int LatchEvent = 30;
        internal const int ReleaseEvent = 31;

        // Share of its normal speed the drone flies at while the cable is out.
        internal const float ReelingFlySpeed = 0.2f;

        // How far the cable hangs below the straight line, as a fraction of the
        // gap.
        internal const float CableDrop = 0.06f;

        // Metres the cable's start is moved along its way out.
        internal const float CableAhead = 0.02f;

        // The cable's thickness.
        internal const float CableWidth = 0.016f;

        // The heaviest thing it will bring in, in pounds.
        internal const float DefaultMaxItemPounds = 30f;
        internal const float MinMaxItemPounds = 0f;
        internal const float MaxMaxItemPounds = 200f;

        internal const int BodyLimb = 5;
        internal const int Cabinet = 3;
        internal const float CabinetSlack = 0.3f;
        internal const float YankSeconds = 0.35f;
        internal const float CabinetCooldown = 1f;
        internal const float ItemSearchSeconds = 0.5f;

        // Flea states a yank answers to.
        internal const int FleaOnCeiling = 1;
        internal const int FleaOnHead = 3;

        // The launcher's parts, in housing space.
        internal const float X = 0.0085f;
        internal const float PlateY = 0.02f;
        internal const float PlateZ = 0.401f;
        internal const float DrumY = -0.035f;
        internal const float DrumZ = 0.45f;
        internal const float DrumRadius = 0.032f;
        internal const float DrumWidth = 0.12f;
        internal const float GuideZ = 0.505f;
        internal const float HookY = -0.06f;
        internal const float HookZ = 0.53f;
        internal const float ModelScale = 1.5f;
        internal const float PlateBack = 0.39499998f;

        private static float range = DefaultRange;
        private static float maxItemPounds = DefaultMaxItemPounds;

        // The configured reach, kept to a sane range.
        internal static bool ValidRange(float metres)
        {
            return Rules.Finite(metres) && metres >= MinRange && metres <= MaxRange;
        }

        internal static float Range
        {
            get { return range; }
            // An out-of-range or NaN value falls back to the default instead of being clamped, so
            // 60 becomes 20, not 50.
            set { range = ValidRange(value) ? value : DefaultRange; }
        }

        // How far around the reach an item is searched for.
        internal static float ItemSearchRadius { get { return Range + 3f; } }

        // What one latch costs, and what the reel draws a second.
        internal static float FireCost { get { return CostRules.Share(CostRules.GrapplePull); } }
        internal static float ReelPerSecond { get { return CostRules.Share(CostRules.GrappleReel); } }

        internal static bool CanUse(uint modules, int mode, bool deployed, bool returning, bool locked, float charge)
        {
            // There must be charge for at least one latch, and equal to FireCost is enough.
            return ModuleRules.Has(modules, Mode) && mode == Mode && deployed && !returning && !locked
                && Rules.Finite(charge) && charge >= FireCost;
        }

        internal static bool ValidKind(int kind)
        {
            // The kinds run contiguously from None to Player, so a new kind must extend this
            // range.
            return kind >= None && kind <= Player;
        }

        // The latch must be where the drone faces: straight ahead past the
        // forgiveness, and inside the reach.
        internal static bool InAim(float along, float miss)
        {
            return Rules.Finite(along) && Rules.Finite(miss)
                && along > 0f && along <= Range
                && miss >= 0f && miss <= AimSlack + along * AimSlackPerMetre;
        }

        internal static bool ValidMaxItemPounds(float pounds)
        {
            return Rules.Finite(pounds) && pounds >= MinMaxItemPounds && pounds <= MaxMaxItemPounds;
        }

        internal static float FlySpeed(int kind)
        {
            // Any load on the cable, player or item, slows the drone to a fifth of its speed.
            return kind != None ? ReelingFlySpeed : 1f;
        }

        internal static float MaxItemPounds
        {
            get { return maxItemPounds; }
            // Like Range, a bad value falls back to the default. A limit of 0 lets only items of
            // zero pounds or less through.
            set { maxItemPounds = ValidMaxItemPounds(value) ? value : DefaultMaxItemPounds; }
        }

        // A player is never refused on weight.
        internal static bool CanReel(int kind, float pounds)
        {
            // A NaN item weight is refused.
            return kind != Item || (Rules.Finite(pounds) && pounds <= MaxItemPounds);
        }

        // Past the reach plus the slack, the cable is snapped.
        internal static bool Snapped(float distance)
        {
            // The literal 3 matches SnapSlack and the margin in ItemSearchRadius, so change them
            // together.
            return !Rules.Finite(distance) || distance > Range + SnapSlack;
        }

        // A flea on the ceiling always yanks; one on a player's head only
        // while it is on a player and not letting go.
        internal static bool FleaYankable(int state, bool onPlayer, bool lettingGo)
        {
            return state == FleaOnCeiling || (state == FleaOnHead && onPlayer && !lettingGo);
        }

        // Speed toward the hook while reeling.
        internal static float Speed(int kind)
        {
            return kind == Player ? PlayerSpeed : ItemSpeed;
        }

        // The radius around the hook that counts as arrived.
        internal static float ArriveDistance(int kind)
        {
            // A reeled player counts as arrived 1.4 m out, wider than the 0.8 m for an item.
            return kind == Player ? PlayerArrive : ItemArrive;
        }

        internal static bool Arrived(int kind, float distance)
        {
            return Rules.Finite(distance) && distance <= ArriveDistance(kind);
        }

        // Charge left after a reel that has taken this long.
        internal static float Drain(float charge, float seconds)
        {
            // NaN or negative seconds drain nothing, and the charge never goes below zero.
            return Math.Max(0f, charge - (Rules.Finite(seconds) ? Math.Max(0f, seconds) : 0f) * ReelPerSecond);
        }
    }
}

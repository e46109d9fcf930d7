/*
 * Decides which module sets the drone may carry and how a player steps through them. A set is
 * valid only when it holds catalog bits alone, has no more members than Capacity, and has no two
 * members sharing a mount name. Capacity is the clamped configured value plus the level
 * UpgradeRules reports for ChargerMode. Saved sets are checked against the maximum capacity, and
 * Trim can then cut them down mount by mount. Next, Previous and Select cycle over installed
 * modules while skipping passive ones, and a separate disabled mask switches modules off.
 */
using System;

namespace UtilityDrone
{
    // Pure rules for the modular drone.
    //
    // Module i is bit i of a mask. Each module occupies one of five mounts,
    // and a mount holds one module only.
    internal static class ModuleRules
    {
        internal const uint KnownMask = 0xFFFFFu;       // 20 catalog bits
        internal const int DefaultCapacity = 4;
        internal const int MinCapacity = 0;
        internal const int MaxCapacity = 5;
        internal const int PaintMode = 3;
        internal const int WeedMode = 5;
        internal const int HealMode = 6;
        internal const int MagnetMode = 7;
        internal const int HackMode = 8;
        internal const int BoomboxMode = 9;
        internal const int ChargerMode = 12;
        internal const int ThermalMode = 13;            // passive: leaves the cycle
        internal const int GrenadeMode = 14;
        internal const int BeaconMode = 15;            // passive, like the scanner
        internal const int PingMode = 16;
        internal const int GrappleMode = 17;
        internal const int LootMode = 18;              // passive: nothing reacts to input
        internal const int RodMode = 19;               // the top mount
        /// <summary>
        /// The same five modules that Passive names; none of them can become the selected mode.
        /// </summary>
        internal const uint PassiveMask = 1u << ChargerMode | 1u << ThermalMode
            | 1u << BeaconMode | 1u << LootMode | 1u << RodMode;
        /// <summary>
        /// This is 20, so valid module indices run from 0 to 19.
        /// </summary>
        internal const int CatalogSize = RodMode + 1;
        internal const string ChargeBeforeSwap = "Charge the battery fully before swapping it.";

        /// <summary>
        /// Raw configured capacity, starting at DefaultCapacity; the ConfiguredCapacity setter
        /// keeps it within 0 to 5.
        /// </summary>
        static int capacity = DefaultCapacity;
        /// <summary>
        /// Checks a value without changing it, unlike the ConfiguredCapacity setter, which clamps.
        /// </summary>
        internal static bool ValidCapacity(int capacity)
            => capacity >= MinCapacity && capacity <= MaxCapacity;
        internal static int ConfiguredCapacity
        {
            get { return capacity; }
            // Out-of-range values are clamped rather than rejected: 9 becomes 5 and -2 becomes 0.
            set { capacity = Math.Max(MinCapacity, Math.Min(MaxCapacity, value)); }
        }
        internal static int Capacity
        {
            // Reading gives the configured value plus the charger upgrade level; setting changes
            // only the configured part.
            get { return WithBay(capacity, UpgradeRules.Level(ChargerMode)); }
            set { ConfiguredCapacity = value; }
        }
        /// <summary>
        /// A negative bay adds nothing, and the sum is clamped to 0 to 5: configured 4 with bay 2
        /// gives 6, which is capped to 5.
        /// </summary>
        internal static int WithBay(int configured, int bay)
            => Math.Max(MinCapacity, Math.Min(MaxCapacity, configured + Math.Max(0, bay)));
        internal static bool Passive(int mode)
            => mode == ChargerMode || mode == ThermalMode || mode == BeaconMode || mode == LootMode || mode == RodMode;
        /// <summary>
        /// Fails for a module that is already present, for an index outside the catalog, or when
        /// adding it would break Valid at the current Capacity, whether by count or by a mount
        /// clash.
        /// </summary>
        internal static bool CanInstall(uint mask, int mode)
        {
            return !Has(mask, mode) && mode >= 0 && mode < CatalogSize
                && Valid(mask | (1u << mode));
        }
        internal static int Count(uint mask)
        {
            // Counts set bits by clearing the lowest one on each pass: 0b1011 becomes 0b1010, then
            // 0b1000, then 0, giving 3.
            int n = 0;
            for (; mask != 0; mask &= mask - 1) n++;
            return n;
        }

        /// <summary>
        /// Mount name for each module, indexed by module number. Twenty modules share five names,
        /// and two modules with the same name clash.
        /// </summary>
        static readonly string[] Mounts =
        {
            "FRONT MOUNT", // 0 zap gun
            "BOTTOM MOUNT", // 1 defibrillator
            "RIGHT MOUNT", // 2 lockpicker
            "LEFT MOUNT", // 3 spray paint
            "TOP MOUNT", // 4 shotgun
            "LEFT MOUNT", // 5 weed killer
            "TOP MOUNT", // 6 healing beam
            "BOTTOM MOUNT", // 7 magnet
            "FRONT MOUNT", // 8 pager hacker
            "RIGHT MOUNT", // 9 boombox
            "TOP MOUNT", // 10 self-destruct
            "RIGHT MOUNT", // 11 stim injector
            "BOTTOM MOUNT", // 12 battery charger
            "LEFT MOUNT", // 13 thermal scanner
            "BOTTOM MOUNT", // 14 stun grenade launcher
            "TOP MOUNT", // 15 beacon
            "LEFT MOUNT", // 16 pinger
            "FRONT MOUNT", // 17 grapple winch
            "LEFT MOUNT", // 18 scrap scanner
            "TOP MOUNT", // 19 lightning rod
        };

        /// <summary>
        /// Out-of-range indices get an empty name, which matches none of the five mounts.
        /// </summary>
        internal static string MountName(int mode)
            => mode < 0 || mode >= CatalogSize ? "" : Mounts[mode];
        /// <summary>
        /// Descriptions indexed by module number, in parallel with Mounts.
        /// </summary>
        static readonly string[] Descriptions =
        {
            "Stuns enemies while aiming at them",
            "Revives a dead teammate",
            "Lockpicks locked doors",
            "Unlimited spray paint can",
            "A powerful shotgun triggerable from the drone",
            "Unlimited weed killer spray",
            "Heals an injured player over time",
            "Carries an employee or the company cruiser",
            "Hacks nearby traps to explode",
            "Plays music until it is switched off",
            "Destroys everything within 50 meters",
            "Injects a teammate at range with combat stimulants",
            "Recharges a teammate's held equipment",
            "Shows enemies through walls within 25 meters",
            "Fires a stun grenade, then reloads for 10 seconds",
            "A 35 meter light source. The drone is now marked through walls",
            "Places a labeled ping your crew sees through walls",
            "Reels in loot and employees, yanks cabinets and snare fleas",
            "Shows scrap through walls within 16 meters",
            "Draws lightning within 40 meters and charges from it",
        };
        /// <summary>
        /// Any index outside the catalog, such as -1, is described as an empty mount.
        /// </summary>
        internal static string Description(int mode)
            => mode < 0 || mode >= CatalogSize ? "Leaves this mount empty" : Descriptions[mode];
        // -1 when nothing already installed contends for this module's mount.
        internal static int Conflict(uint mask, int mode)
        {
            // Returns the lowest-numbered installed module, other than mode itself, on the same
            // mount. With module 3 installed, asking about 13 returns 3, since both sit on the
            // left mount.
            for (int i = 0; i < CatalogSize; i++)
            {
                if (i != mode && Has(mask, i) && MountName(i) == MountName(mode))
                    return i;
            }
            return -1;
        }
        // Which module occupies which mount, or -1.
        internal static int Installed(uint mask, string mount)
        {
            // If a mask holds two modules on one mount, the lowest-numbered one is returned.
            for (int i = 0; i < CatalogSize; i++)
                if (Has(mask, i) && MountName(i) == mount) return i;
            return -1;
        }
        // One mount set to one module (or to none), every other module untouched.
        internal static uint Choose(uint mask, string mount, int mode)
        {
            // First clears every module on that mount. The new bit is set only when mode belongs
            // to that mount, so -1 or a module from another mount just leaves the mount empty.
            for (int i = 0; i < CatalogSize; i++)
                 if (MountName(i) == mount) mask &= ~(1u << i);
            return mode >= 0 && mode < CatalogSize && MountName(mode) == mount
                ? mask | (1u << mode) : mask;
        }
        /// <summary>
        /// Judged at the current Capacity. Replacing a module keeps the count the same, so a swap
        /// on a full drone can pass where adding to an empty mount would fail.
        /// </summary>
        internal static bool CanChoose(uint mask, string mount, int mode)
            => Valid(Choose(mask, mount, mode));
        // Enough mount capacity is never enough on its own: each mount holds one
        // module, so two modules bidding for the same one cannot both be fitted.
        internal static bool Compatible(uint mask)
        {
            // Each installed module is checked against every other one, so any shared mount fails
            // the whole mask.
            for (int i = 0; i < CatalogSize; i++)
                if (Has(mask, i) && Conflict(mask, i) >= 0) return false;
            return true;
        }
        // A spray paint can and a weed killer packet are one module slot.
        internal static bool SprayerInstalled(uint mask)
            => Has(mask, PaintMode) || Has(mask, WeedMode);
        /// <summary>
        /// Lists mount members by hand; the left mount's members here are 3, 5, 13, 16 and 18, the
        /// same as its entries in Mounts.
        /// </summary>
        internal static bool LeftMountUsed(uint mask)
            => SprayerInstalled(mask) || Has(mask, ThermalMode) || Has(mask, PingMode) || Has(mask, LootMode);
        internal static bool TopMountUsed(uint mask)
            => Has(mask, ShotgunRules.Mode) || Has(mask, HealMode) || Has(mask, BombRules.Mode) || Has(mask, BeaconMode) || Has(mask, RodMode);
        internal static bool RightMountUsed(uint mask) => Has(mask, 2) || Has(mask, BoomboxMode) || Has(mask, NeedleRules.Mode);
        /// <summary>
        /// Checks against the effective Capacity, which includes the charger bay.
        /// </summary>
        internal static bool Valid(uint mask) => Valid(mask, Capacity);
        internal static bool Valid(uint mask, int capacity)
        {
            const uint passive = 1u << ChargerMode | 1u << ThermalMode | 1u << BeaconMode | 1u << LootMode | 1u << RodMode;
            // Passive modules still count toward capacity, since Count sees every set bit.
            return (mask & ~(KnownMask | passive)) == 0 && Count(mask) <= capacity && Compatible(mask);
        }
        internal static uint FromSaved(uint mask)
        {
            // Unknown high bits are dropped first. The rest is checked against the maximum of 5
            // rather than the current capacity, and an invalid remainder yields the empty set, not
            // a partial one.
            uint known = mask & KnownMask;
            return Valid(known, MaxCapacity) ? known : 0;
        }
        internal static uint Trim(uint mask, int capacity)
        {
            uint result = 0;
            // Keeps at most one module per mount, in the order top, bottom, front, left, right,
            // until capacity is reached. With capacity 2 and modules on the top, left and right
            // mounts, top and left survive; a capacity below zero keeps nothing.
            foreach (string mount in MountOrder)
            {
                int module = Installed(mask, mount);
                if (module >= 0 && Count(result) < Math.Max(0, capacity)) result |= 1u << module;
            }
            return result;
        }
        // The subset an employee actually changes the drone's mode to.
        internal static int Select(uint mask, int mode)
            => Has(mask, mode) && !Passive(mode) ? mode : Next(mask, -1);
        /// <summary>
        /// Steps forward with wraparound over all 20 indices, skipping missing and passive modules.
        /// The twentieth step lands on mode itself, so a sole active module selects itself; from 19
        /// or from -1 the first index tested is 0.
        /// </summary>
        internal static int Next(uint mask, int mode)
        {
            for (int step = 1; step <= CatalogSize; step++)
            {
                int m = (mode + step + CatalogSize) % CatalogSize;
                if (Has(mask, m) && !Passive(m)) return m;
            }
            return -1;
        }
        internal static int Previous(uint mask, int mode)
        {
            for (int step = 1; step <= CatalogSize; step++)
            {
                // Adding twice CatalogSize keeps the operand non-negative even for mode -1: from
                // 0, the first step gives 39 % 20 = 19.
                int m = (mode - step + CatalogSize * 2) % CatalogSize;
                if (Has(mask, m) && !Passive(m)) return m;
            }
            return -1;
        }

        // Working on the drone itself: it must be docked and not out or returning.
        internal static bool Customizable(bool docked, bool deployed, bool returning)
            => docked && !deployed && !returning;
        // A refit needs a full charge.
        internal static bool CanRefit(float charge) => Rules.Finite(charge) && charge >= 1f;
        // Unchanged choices send nothing and spend nothing.
        internal static bool Refits(uint modules, int battery, uint currentModules, int currentBattery)
            => modules != currentModules || battery != currentBattery;
        /// <summary>
        /// Only a change of battery counts here; module changes are ignored.
        /// </summary>
        internal static bool SwapsBattery(int battery, int currentBattery) => battery != currentBattery;
        /// <summary>
        /// Maps three connector object names to 4, 2 and 3; any other name gives -1.
        /// </summary>
        internal static int EmptyMount(string name)
        {
            if (name == "top-connector") return 4;
            if (name == "right-connectors.001") return 2;
            return name == "right-connectors" ? 3 : -1;
        }
        /// <summary>
        /// Sorts part names into 0 to 3 by exact match or prefix, tested in order; a name that
        /// matches nothing gives -1.
        /// </summary>
        internal static int Part(string name)
        {
            if (name == "zap-gun-left" || name == "zap-gun-right") return 0;
            if (name == "Defibrillator pad left" || name == "Defibrillator pad right") return 1;
            if (name == "Sprayer mounting bracket.001")
                return 2;

            if (name == "Black nose seal"
                || name == "Drive nose"
                || name == "Green ready lens"
                || name == "Lockpick hook"
                || name == "Lockpick shaft"
                || name == "Lockpicker motor housing"
                || name == "Lower mounting clip"
                || name == "Mounting backplate"
                || name == "Olive outer cover"
                || name == "Pick slide"
                || name == "Power connector cap"
                || name == "Rear power connector"
                || name.StartsWith("Side vent ")
                || name == "Status lamp surround"
                || name == "Tension tool"
                || name == "Tension tool tip"
                || name == "Upper mounting clip") return 2;
            if (name.StartsWith("Paint reservoir") || name.StartsWith("Sprayer ")) return 3;
            return -1;
        }
        /// <summary>
        /// The order Trim follows when deciding which mounts keep their module under a smaller
        /// capacity.
        /// </summary>
        internal static readonly string[] MountOrder =
        {
            "TOP MOUNT", "BOTTOM MOUNT", "FRONT MOUNT", "LEFT MOUNT", "RIGHT MOUNT",
        };
        /// <summary>
        /// Config key for each module, in module number order.
        /// </summary>
        static readonly string[] ConfigKeys =
        {
            "ZapGun", "Defibrillator", "Lockpicker", "SprayPaint", "Shotgun", "WeedKiller",
            "HealingBeam", "Magnet", "TrapHacker", "Boombox", "SelfDestruct", "StimInjector",
            "BatteryCharger", "ThermalScanner", "StunLauncher", "Beacon", "Pinger", "GrappleWinch",
            "ScrapScanner", "LightningRod",
        };
        // Modules switched off entirely; bit i in ConfigKeys' order.
        static uint disabled;
        internal static uint Disabled
        {
            get { return disabled; }
            // Bits beyond the catalog are discarded when the value is set.
            set { disabled = value & KnownMask; }
        }
        /// <summary>
        /// Out-of-range indices count as not enabled.
        /// </summary>
        internal static bool Enabled(int mode)
            => mode >= 0 && mode < CatalogSize && (disabled & (1u << mode)) == 0;
        /// <summary>
        /// Strips disabled modules from a mask; AllEnabled is true only when none of the mask's
        /// modules is disabled.
        /// </summary>
        internal static uint WithoutDisabled(uint mask) => mask & ~disabled;
        internal static bool AllEnabled(uint mask) => (mask & disabled) == 0;
        internal static string ConfigKey(int mode)
            => mode < 0 || mode >= CatalogSize ? "" : ConfigKeys[mode];
        /// <summary>
        /// False for any index outside 0 to 19, which keeps every shift within the 20 catalog bits.
        /// </summary>
        internal static bool Has(uint mask, int mode)
            => mode >= 0 && mode < CatalogSize && (mask & (1u << mode)) != 0;
    }
}

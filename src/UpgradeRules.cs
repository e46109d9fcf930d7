/*
 * Holds the drone's upgrade tree, the crew's bought levels, and the rules that turn those levels
 * into gameplay factors and shop text. The static levels array, indexed by upgrade id, is the
 * shared state: SetLevels replaces it after Clean, and Level, the factor properties and Hidden
 * read it. Purchase checks and shop text take a level lookup or array passed in, so they can judge
 * any set of levels. Bought validates a purchase and returns a new array, State ranks an upgrade
 * as maxed, locked, open or waiting, and NowText, PriceText and Needs phrase that state. Spent and
 * Refund price a level array, and Valid checks a tree's structural promises.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UtilityDrone
{
    // Exclusive pairs live in different columns. Buying one shows the other as LOCKED, never hidden, so the
    // crew always sees what the earlier purchase closed off. The exclusion is mutual because each side stores
    // the other's id. Saved levels are kept by id, so ids are permanent. A tree with a missing or out-of-order
    // id is rejected.
    internal static class UpgradeRules
    {
        /// <summary>
        /// Board size for the shop grid. Valid rejects any upgrade whose Column or Row falls
        /// outside it, and uses Columns to turn a cell into one number.
        /// </summary>
        internal const int Columns = 6;
        internal const int Rows = 4;

        // Top row, pick one.
        internal const int BatteryCells = 0;
        /// <summary>
        /// Each id is also the upgrade's index in All and in every levels array, so ValidLevels,
        /// Clean, Spent and Level read an upgrade's level at position id.
        /// </summary>
        internal const int Motors = 1;
        // Second row.
        internal const int FastCharging = 2;
        internal const int EfficientFlight = 3;
        internal const int BoostThrusters = 4;
        internal const int HeavyLifting = 5;
        // Third row.
        internal const int ReinforcedHull = 6;
        internal const int ExtraCargoSlot = 7;
        internal const int ModuleEfficiency = 8;
        internal const int CargoFrame = 9;
        // Bottom row, capstones.
        internal const int EmergencyReserve = 10;
        internal const int RemoteLink = 11;
        internal const int ExtraBay = 12;
        internal const int Kamikaze = 13;
        internal const int NightVision = 14;

        /// <summary>
        /// Shared by batteries and motors: at level 3, BatteryPercent is 3 × 5 = 15 and SpeedFactor
        /// is 1.15.
        /// </summary>
        internal const int PercentPerLevel = 1 * 5;
        internal const int ChoiceLevels = 5;
        internal const int ChoicePrice = 10 * 10;
        /// <summary>
        /// Level the parent top-row choice must reach before a second-row upgrade opens.
        /// RequirementsMet compares it against each upgrade's RequireLevel.
        /// </summary>
        internal const int RowTwoNeeds = 2 + 1;
        internal const int RowTwoPrice = 15 * 10;

        internal const int ChargePercentPerLevel = 1 * 10;
        internal const int ChargeLevels = 5;

        internal const float IdleDrain = 0.5f;
        internal const int FlightLevels = 3;
        internal const int FlightPercentPerLevel = 1 * 10;
        internal const float BoostStep = 0.05f;
        internal const int BoostLevels = 5;

        internal const int CargoPercentPerLevel = 1 * 10;
        internal const int CargoLevels = 5;

        /// <summary>
        /// The four second-row ids. Both middle third-row upgrades take this array as RequiresAny,
        /// so any one of them at MiddleNeeds opens them.
        /// </summary>
        internal static readonly int[] RowTwo = new[] { FastCharging, EfficientFlight, BoostThrusters, HeavyLifting, };

        internal const int MiddleNeeds = 2 + 1;
        internal const int HullPercentPerLevel = 25;
        internal const int HullLevels = 2;
        internal const int HullPrice = 2 * 10 * 10;
        internal const int CargoSlotPrice = 30 * 10;
        internal const int CargoSlotLevels = 2;

        internal const int RowOneNeeds = 2 + 1;
        internal const int RowOnePrice = 25 * 10;
        internal const int EfficiencyPercentPerLevel = 1 * 5;
        internal const int EfficiencyLevels = 5;
        internal const int FramePercentPerLevel = 2 * 10;
        internal const int FrameLevels = 5;

        internal const int NightVisionPrice = 35 * 10;
        internal const float NightVisionRange = 5f * 10;
        internal const float NightVisionIntensity = 5f;
        internal const float NightVisionTint = 80f / 500;

        internal const int CapstonePrice = 100 * 10;
        internal const int CapstoneNeeds = 2 + 1;
        /// <summary>
        /// Combined capstones count levels summed across both branches, so 1 in REINFORCED HULL
        /// plus 1 in DEEPER STORAGE already meets this 2.
        /// </summary>
        internal const int SharedCapstoneNeeds = 2;
        internal const float ReserveCharge = (float)50 / 100;
        internal const string ReserveMessage = "EMERGENCY RESERVE: battery refilled to 50%. It's ready again tomorrow.";
        internal const int LinkEvent = 50 + 3;
        internal const float LinkSeconds = (float)20 / 10;
        internal const float LinkFadeSeconds = (float)8 / 10;
        internal const string KamikazeHome = "Drone self-destructed. Returning to its charging station.";
        internal const float KamikazeHoldSeconds = (float)20 / 10;

        internal const bool DefaultKeepWhenFired = false;

        /// <summary>
        /// The live tree. Each entry's Id equals its position, which Valid demands and which lets
        /// Level, Spent and Bought index arrays by id.
        /// </summary>
        internal static readonly Upgrade[] All = new[]
        {
            // Top row, pick one.
            new Upgrade
            {
                // Excludes below names Motors, and Motors names this id back, so once one side is
                // bought Excluded shuts out whichever side is still at zero.
                Id = BatteryCells,
                Name = "IMPROVED BATTERIES",
                Price = ChoicePrice,
                Levels = ChoiceLevels,
                Excludes = new[] { Motors, },
                Summary = $"{PercentPerLevel}% max battery per level",
                Column = 1,
                Row = 3,
                Effect = level => $"+{level * PercentPerLevel}% max battery",
            },
            new Upgrade
            {
                Id = Motors,
                Name = "STRONGER MOTORS",
                Price = ChoicePrice,
                Levels = ChoiceLevels,
                Excludes = new[] { BatteryCells, },
                Summary = $"{PercentPerLevel}% faster flight speed per level",
                Column = 4,
                Row = 3,
                Effect = level => $"+{level * PercentPerLevel}% flight speed",
            },

            // Second row, each needs the choice above it.
            new Upgrade
            {
                Id = FastCharging,
                Name = "FAST CHARGING",
                Price = RowTwoPrice,
                Levels = ChargeLevels,
                Requires = new[] { BatteryCells, },
                RequireLevel = RowTwoNeeds,
                Summary = $"{ChargePercentPerLevel}% faster charging per level",
                Column = 0,
                Row = 2,
                Effect = level => $"+{level * ChargePercentPerLevel}% charging speed",
            },
            new Upgrade
            {
                Id = EfficientFlight,
                Name = "EFFICIENT FLIGHT",
                Price = RowTwoPrice,
                Levels = FlightLevels,
                Requires = new[] { BatteryCells, },
                RequireLevel = RowTwoNeeds,
                Summary = $"{FlightPercentPerLevel}% less battery used flying and hovering per level",
                Column = 1,
                Row = 2,
                Effect = level => $"-{Math.Min(FlightLevels, level) * FlightPercentPerLevel}% flight and hover drain",
            },
            new Upgrade
            {
                Id = BoostThrusters,
                Name = "BOOST THRUSTERS",
                Price = RowTwoPrice,
                Levels = BoostLevels,
                Requires = new[] { Motors, },
                RequireLevel = RowTwoNeeds,
                Summary = "Faster boost per level, up to 1.75x",
                Column = 4,
                Row = 2,
                Effect = level => $"Boost flies {BoostAt(level):0.00}x",
            },
            new Upgrade
            {
                Id = HeavyLifting,
                Name = "HEAVY LIFTING",
                Price = RowTwoPrice,
                Levels = CargoLevels,
                Requires = new[] { Motors, },
                RequireLevel = RowTwoNeeds,
                Summary = $"{CargoPercentPerLevel}% less cargo slowdown per level",
                Column = 5,
                Row = 2,
                Effect = level => $"-{level * CargoPercentPerLevel}% cargo slowdown",
            },

            // Third row.
            new Upgrade
            {
                Id = ReinforcedHull,
                Name = "REINFORCED HULL",
                Price = HullPrice,
                Levels = HullLevels,
                RequiresAny = RowTwo,
                RequireLevel = MiddleNeeds,
                Summary = $"{HullPercentPerLevel}% damage resistance per level",
                Column = 2,
                Row = 1,
                Effect = level => $"{level * HullPercentPerLevel}% damage resistance",
            },
            new Upgrade
            {
                Id = ExtraCargoSlot,
                Name = "DEEPER STORAGE",
                Price = CargoSlotPrice,
                Levels = CargoSlotLevels,
                RequiresAny = RowTwo,
                RequireLevel = MiddleNeeds,
                Summary = "+1 cargo slot per level, for six in all",
                Column = 3,
                Row = 1,
                Effect = level => $"{4 + level} cargo slots",
            },
            new Upgrade
            {
                Id = ModuleEfficiency,
                Name = "MODULE EFFICIENCY",
                Price = RowOnePrice,
                Levels = EfficiencyLevels,
                RequiresAny = new[] { FastCharging, EfficientFlight, },
                RequireLevel = RowOneNeeds,
                Summary = $"{EfficiencyPercentPerLevel}% cheaper module battery costs per level",
                Column = 0,
                Row = 1,
                Effect = level => $"-{level * EfficiencyPercentPerLevel}% module battery costs",
            },
            new Upgrade
            {
                Id = CargoFrame,
                Name = "CARGO FRAME",
                Price = RowOnePrice,
                Levels = FrameLevels,
                RequiresAny = new[] { BoostThrusters, HeavyLifting, },
                RequireLevel = RowOneNeeds,
                Summary = $"{FramePercentPerLevel}% more max cargo weight per level",
                Column = 5,
                Row = 1,
                Effect = level =>
                    $"+{level * FramePercentPerLevel}% max cargo weight ({Rules.CargoLimit * (1f + level * FramePercentPerLevel / 100f):0} lb)",
            },

            // Bottom row, capstones.
            new Upgrade
            {
                Id = EmergencyReserve,
                Name = "EMERGENCY RESERVE",
                Price = CapstonePrice,
                Requires = new[] { ModuleEfficiency, },
                RequireLevel = CapstoneNeeds,
                Summary = "Once per day, refill 50% battery after hitting 0%",
                Column = 0,
                Row = 0,
                Effect = level => "Ready once per day",
            },
            new Upgrade
            {
                Id = RemoteLink,
                Name = "REMOTE LINK",
                Price = CapstonePrice,
                Requires = new[] { CargoFrame, },
                RequireLevel = CapstoneNeeds,
                Summary =
                    "Allows the operator to pilot the drone from anywhere, even inside the facility. When used inside the facility, the drone spawns at the entrance instead of the ship.",
                Column = 5,
                Row = 0,
                Effect = level => "Pilot from anywhere",
            },
            new Upgrade
            {
                Id = ExtraBay, Name = "EXTRA BAY",
                Price = CapstonePrice,
                RequiresAny = new[] { ReinforcedHull, ExtraCargoSlot, },
                RequireLevel = SharedCapstoneNeeds,
                Combined = true,
                Summary = $"+1 module slot, up to a max of {5}",
                Column = 2, Row = 0,
                Effect = level => "+1 module slot",
            },
            new Upgrade
            {
                Id = Kamikaze,
                Name = "KAMIKAZE",
                Price = CapstonePrice, RequiresAny = new[] { ReinforcedHull, ExtraCargoSlot, },
                RequireLevel = SharedCapstoneNeeds,
                Combined = true,
                Summary = $"Hold Q for {KamikazeHoldSeconds:0} seconds to blow the drone up in a {6:0} m blast",
                Column = 3, Row = 0,
                Effect = level => "Self-destruct ready",
            },
            new Upgrade
            {
                Id = NightVision,
                Name = "NIGHT VISION",
                Price = NightVisionPrice, Requires = new[] { BatteryCells, },
                Summary =
                    "Swaps the flashlight for night vision: you see in the dark, but the drone no longer lights the way for anyone",
                Column = 0, Row = 3,
                Effect = level => "Night vision instead of the flashlight",
            },
        };

        /// <summary>
        /// When BothSides is true, Excluded is always false, so both top-row choices and both of
        /// their branches can be bought.
        /// </summary>
        internal const bool DefaultBothSides = false;
        internal static bool BothSides;
        /// <summary>
        /// Current bought levels, one slot per upgrade id. SetLevels only ever replaces the whole
        /// array, and Level reads from it.
        /// </summary>
        private static int[] levels = new int[All.Length];

        /// <summary>
        /// Codes returned by State and matched by PriceText and NowText.
        /// </summary>
        internal const int Open = 0;
        internal const int Maxed = 1;
        internal const int Locked = 2;
        internal const int Waiting = 3;
        internal const string NotPurchased = "NOT YET PURCHASED";
        internal const string DockFirst = "Dock the drone to buy upgrades.";
        /// <summary>
        /// Percent of Spent that Refund returns on a respec.
        /// </summary>
        internal const int RespecPercent = 75;
        internal const string RespecQuestion = "Are you sure you want to respec all upgrades? It refunds only 75% of the price";

        /// <summary>
        /// Hands out a copy, so callers can't change the live levels without going through
        /// SetLevels and Clean.
        /// </summary>
        internal static int[] Levels => (int[])levels.Clone();
        internal static void SetLevels(int[] value) => levels = Clean(value);
        /// <summary>
        /// True only for an array with one entry per upgrade, each between 0 and that upgrade's
        /// Levels.
        /// </summary>
        internal static bool ValidLevels(int[]? value)
        {
            if (value is null || value.Length != All.Length)
            {
                return false;
            }
            for (var i = 0; i < All.Length; i++)
            {
                if (value[i] < 0 || value[i] > All[i].Levels)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Entries past All.Length are dropped. A negative entry is copied as it is, then fails
        /// ValidLevels, so the whole result becomes all zeros rather than just that one entry.
        /// </summary>
        internal static int[] Clean(int[]? value)
        {
            if (value is null)
            {
                return new int[All.Length];
            }  // Nothing bought.
            // Levels above an upgrade's maximum are clamped; missing entries stay at zero.
            var cleaned = new int[All.Length];
            for (var i = 0; i < Math.Min(value.Length, cleaned.Length); i++)
            {
                cleaned[i] = value[i] > All[i].Levels ? All[i].Levels : value[i];
            }
            return ValidLevels(cleaned) ? cleaned : new int[All.Length];
        }

        // Returns the array with one level added, or null when the level is already maxed or the rules
        // forbid it.
        internal static int[]? Bought(int[]? current, int id)
        {
            // Order matters. ValidLevels runs first, so current is non-null and full length before
            // the lambda indexes it, and the id range check comes before All[id]. Hidden reads the
            // live levels, while Unlockable judges the passed array. Credits are not checked here.
            if (!ValidLevels(current) || id < 0 || id >= All.Length || Hidden(id) || !Unlockable(All[id], i => current[i]))
            {
                return null;
            }
            // The input is cloned, so the caller's array is left unchanged. A null return means
            // nothing was altered.
            var next = (int[])current.Clone();
            next[id]++;
            return next;
        }

        internal static int BatteryPercent => Level(BatteryCells) * PercentPerLevel;
        internal static int SpeedPercent => Level(Motors) * PercentPerLevel;
        internal static float SpeedFactor => 1f + SpeedPercent / 100f;
        internal static int WithBatteryBonus(int points) => WithBonus(points, BatteryPercent);
        /// <summary>
        /// Rounds the bonus up: 37 points at 15% gives 37 × 15 = 555, plus 99 is 654, and integer
        /// division by 100 gives 6, so the result is 43.
        /// </summary>
        internal static int WithBonus(int points, int percent) => points + (points * percent + 99) / 100;
        /// <summary>
        /// Fast charging at level 5 gives 1 + 5 × 10 / 100 = 1.5.
        /// </summary>
        internal static float ChargeFactor => 1f + Level(FastCharging) * ChargePercentPerLevel / 100f;

        // 10% less drain each, to 30%.
        internal static float FlightDrainAt(int level) => 1f - Math.Max(0, Math.Min(FlightLevels, level)) * FlightPercentPerLevel / 100f;
        /// <summary>
        /// FlightDrainAt clamps the level to 0–3, so level 2 gives 1 − 2 × 10 / 100 = 0.8, and any
        /// level above 3 stays at 0.7.
        /// </summary>
        internal static float FlightFactor => FlightDrainAt(Level(EfficientFlight));

        // 1.75x the cruise speed at level 5.
        internal static float BoostAt(int level) => 1.5f + BoostStep * Math.Max(0, Math.Min(BoostLevels, level));
        /// <summary>
        /// BoostAt clamps the level to 0–5, so with nothing bought the boost is 1.5, and level 2
        /// gives 1.5 + 0.05 × 2 = 1.6.
        /// </summary>
        internal static float BoostSpeed => BoostAt(Level(BoostThrusters));
        /// <summary>
        /// Two hull levels give 1 − 2 × 25 / 100 = 0.5. These factors don't clamp and rely on the
        /// live levels having passed Clean.
        /// </summary>
        internal static float HullFactor => 1f - Level(ReinforcedHull) * HullPercentPerLevel / 100f;
        internal static float ModuleCostFactor => 1f - Level(ModuleEfficiency) * EfficiencyPercentPerLevel / 100f;
        /// <summary>
        /// At level 5, CargoFrameFactor is 1 + 5 × 20 / 100 = 2.0, and ModuleCostFactor above is 1
        /// − 5 × 5 / 100 = 0.75.
        /// </summary>
        internal static float CargoFrameFactor => 1f + Level(CargoFrame) * FramePercentPerLevel / 100f;

        // Hidden rather than greyed: once the configured capacity already reaches five module slots, the
        // extra bay is not a purchase at all.
        internal static bool Hidden(int id) => id == ExtraBay && Level(ExtraBay) == 0 &&
            ModuleRules.ConfiguredCapacity >= ModuleRules.MaxCapacity;

        /// <summary>
        /// Five heavy-lifting levels give 1 − 5 × 10 / 100 = 0.5.
        /// </summary>
        internal static float CargoSlowdown => 1f - Level(HeavyLifting) * CargoPercentPerLevel / 100f;

        /// <summary>
        /// Checks run in a fixed order: maxed beats everything, then an unreachable upgrade is
        /// Locked, and only then is it Open or Waiting on its prerequisites. Blocked recurses
        /// through prerequisites, and a combined upgrade is Locked when the Levels of its
        /// still-reachable branches sum below RequireLevel. For example, with BatteryCells at 2 and
        /// BothSides off, FastCharging is not blocked but still needs 3, so it is Waiting, while an
        /// unbought Motors is excluded and so Locked.
        /// </summary>
        internal static int State(IReadOnlyList<Upgrade> tree, Upgrade upgrade, Func<int, int> level) =>
            level(upgrade.Id) >= upgrade.Levels
                ? Maxed
                : Blocked(tree, upgrade, level) ? Locked : RequirementsMet(upgrade, level) && !Excluded(upgrade, level)
                    ? Open
                    : Waiting;

        internal static string LevelText(Upgrade upgrade, int level) => $"LV {level}/{upgrade.Levels}";

        /// <summary>
        /// Open falls to the default arm and shows the price, such as $150 for a second-row
        /// upgrade, or FREE when Price is zero or less.
        /// </summary>
        internal static string PriceText(Upgrade upgrade, int state) => state switch
        {
            Waiting => $"NEEDS LV {upgrade.RequireLevel}", Locked => "LOCKED", Maxed => "MAXED",
            _ => upgrade.Price <= 0 ? "FREE" : "$" + upgrade.Price,
        };

        /// <summary>
        /// Picks the shop's status line from State and the current level. Waiting with nothing
        /// bought spells out the prerequisites. A combined upgrade reads as a sum, for example
        /// "Needs 2 levels across REINFORCED HULL and DEEPER STORAGE."
        /// </summary>
        internal static string NowText(IReadOnlyList<Upgrade> tree, Upgrade upgrade, Func<int, int> level)
        {
            // Inside this method, this local count shadows the static levels field.
            var levels = level(upgrade.Id);
            var state = State(tree, upgrade, level);
            if (state == Locked)
            {
                return "Locked: the crew chose the other branch.";
            }

            if (state == Waiting && levels == 0)
            {
                return upgrade.Combined
                    ? $"Needs {upgrade.RequireLevel} levels across {Needs(tree, upgrade).Replace(" or ", " and ")}."
                    : $"Needs {Needs(tree, upgrade)} at level {upgrade.RequireLevel}.";
            }

            // Open at level zero shows NotPurchased. A bought upgrade shows its Effect at the
            // current level and offers the next level at Price.
            return levels == 0
                ? NotPurchased
                : state == Maxed ? $"Maxed: {upgrade.Effect(levels)}." : $"Now {upgrade.Effect(levels)}. Click to buy level {levels + 1} for ${upgrade.Price}.";
        }

        /// <summary>
        /// Joins prerequisite names, using "?" for ids missing from the tree. With both lists
        /// filled the result is "A and B, and C or D," with its trailing comma, so it reads inside
        /// NowText's sentence. With only one list filled, it is that list alone.
        /// </summary>
        internal static string Needs(IReadOnlyList<Upgrade> tree, Upgrade upgrade)
        {
            string Names(int[] ids, string join) => string.Join(join, ids.Select(id => Find(tree, id)?.Name ?? "?"));
            var and = Names(upgrade.Requires, " and ");
            var or = Names(upgrade.RequiresAny, " or ");
            return and.Length > 0 && or.Length > 0 ? $"{and}, and {or}," : and.Length > 0 ? and : or;
        }

        // Summed from the levels the crew bought, not remembered.
        internal static int Spent(int[]? current)
        {
            var total = 0;
            if (current is null)
            {
                return 0;
            }  // Nothing to sum.
            // Each upgrade adds Price times its level clamped to 0..Levels, so BatteryCells at 5
            // and FastCharging at 3 give 5 × 100 + 3 × 150 = 950.
            foreach (var upgrade in All)
            {
                // Any length: ids beyond the array count for nothing.
                if (upgrade.Id >= 0 && upgrade.Id < current.Length)
                {
                    total += upgrade.Price * Math.Max(0, Math.Min(upgrade.Levels, current[upgrade.Id]));
                }
            }
            return total;
        }

        /// <summary>
        /// False for null or for an all-zero array.
        /// </summary>
        internal static bool AnyBought(int[]? current) => current?.Any(level => level > 0) ?? false;
        internal static string RespecText(int refund) => $"Upgrades reset. ${refund} refunded.";
        internal static string NeedCredits(int price) => $"Not enough credits. The next level costs {price}.";
        internal static string BoughtText(Upgrade upgrade, int level) => $"{upgrade.Name} level {level} bought.";
        /// <summary>
        /// The reserve can fire only when it is bought and not yet used. The caller tracks whether
        /// it has been used.
        /// </summary>
        internal static bool ReserveReady(int level, bool used) => level > 0 && !used;
        internal static bool NightVisionOwned => Level(NightVision) > 0;
        /// <summary>
        /// Integer division rounds down, so 950 spent refunds 950 × 75 / 100 = 712.
        /// </summary>
        internal static int Refund(int[]? current) => Spent(current) * RespecPercent / 100;

        // Full static for LinkSeconds, then a fade to nothing over LinkFadeSeconds.
        internal static float LinkStatic(float since)
        {
            // Elapsed time that Rules.Finite rejects, or negative time, gives no static.
            if (!Rules.Finite(since) || since < 0f)
            {
                return 0f;
            }
            if (since < LinkSeconds)
            {
                return 1f;
            }
            // Fades linearly between 2 and 2.8 seconds: at 2.4 the result is 1 − 0.4 / 0.8 = 0.5.
            return since < LinkSeconds + LinkFadeSeconds ? 1f - (since - LinkSeconds) / LinkFadeSeconds : 0f;
        }

        /// <summary>
        /// Returns the first upgrade with that id, or null when none has it.
        /// </summary>
        internal static Upgrade? Find(IReadOnlyList<Upgrade> tree, int id) => tree.FirstOrDefault(u => u.Id == id);
        /// <summary>
        /// Every Requires id must reach RequireLevel. RequiresAny is met by any one entry at that
        /// level, or, for Combined upgrades, by the sum of their levels with negatives counted as
        /// zero. An empty RequiresAny imposes nothing.
        /// </summary>
        internal static bool RequirementsMet(Upgrade upgrade, Func<int, int> level) =>
            upgrade.Requires.All(r => level(r) >= upgrade.RequireLevel)
            && (upgrade.RequiresAny.Length == 0 || (upgrade.Combined
                ? upgrade.RequiresAny.Sum(r => Math.Max(0, level(r))) >= upgrade.RequireLevel
                : upgrade.RequiresAny.Any(r => level(r) >= upgrade.RequireLevel)));
        /// <summary>
        /// Used by Bought: the upgrade must not be maxed, its prerequisites must be met, and an
        /// exclusive partner must not shut it out.
        /// </summary>
        internal static bool Unlockable(Upgrade upgrade, Func<int, int> level) => level(upgrade.Id) < upgrade.Levels && RequirementsMet(upgrade, level) && !Excluded(upgrade, level);
        /// <summary>
        /// An upgrade that already has a level bought is never excluded, so a save holding both
        /// sides keeps both.
        /// </summary>
        internal static bool Excluded(Upgrade upgrade, Func<int, int> level) => !BothSides && level(upgrade.Id) <= 0 && upgrade.Excludes.Any(e => level(e) > 0);

        // Whether an unbought upgrade can no longer be reached: it is excluded, or its prerequisites are
        // blocked in turn.
        internal static bool Blocked(IReadOnlyList<Upgrade> tree, Upgrade upgrade, Func<int, int> level) =>
            level(upgrade.Id) <= 0 && (Excluded(upgrade, level)
            || (upgrade.Combined && upgrade.RequiresAny.Length > 0 && upgrade.RequiresAny.Sum(id => Find(tree, id) is not { } branch || (level(id) <= 0 && Blocked(tree, branch, level)) ? 0 : branch.Levels) < upgrade.RequireLevel)
            || upgrade.Requires.Any(id => level(id) < upgrade.RequireLevel && (Find(tree, id) is not { } pre || Blocked(tree, pre, level)))
            || (!upgrade.Combined && upgrade.RequiresAny.Length > 0 && upgrade.RequiresAny.All(id => level(id) < upgrade.RequireLevel && (Find(tree, id) is not { } pre || Blocked(tree, pre, level)))));

        // The tree's promises: ids in order, prerequisites only on earlier and reachable ids, exclusions in
        // range, and one upgrade per board cell.
        internal static bool Valid(IReadOnlyList<Upgrade> tree)
        {
            // Each board cell becomes one number, Row × Columns + Column, so row 3, column 1 is
            // 19. A failed Add means two upgrades share that cell.
            var cells = new HashSet<int>();
            for (var i = 0; i < tree.Count; i++)
            {
                var upgrade = tree[i];
                // Range tests on Requires and RequiresAny run before tree[r] is read, so a bad id
                // fails the check instead of throwing. Requiring r < i keeps prerequisite links
                // pointing backwards, which makes the Blocked recursion end on a valid tree. The
                // Levels checks make each RequireLevel reachable, and a combined upgrade needs its
                // branches' Levels to sum to at least RequireLevel.
                if (upgrade is null || upgrade.Id != i || string.IsNullOrWhiteSpace(upgrade.Name) || upgrade.Price < 0 ||
                    upgrade.Levels < 1 || upgrade.Effect is null || upgrade.Requires is null || upgrade.Requires.Any(r => r < 0 || r >= i) ||
                    upgrade.RequiresAny is null || upgrade.RequiresAny.Any(r => r < 0 || r >= i) || upgrade.RequireLevel < 1 ||
                    upgrade.Requires.Any(r => tree[r].Levels < upgrade.RequireLevel) ||
                    (upgrade.Combined
                        ? upgrade.RequiresAny.Sum(r => tree[r].Levels) < upgrade.RequireLevel
                        : upgrade.RequiresAny.Any(r => tree[r].Levels < upgrade.RequireLevel)) ||
                    upgrade.Excludes is null || upgrade.Excludes.Any(e => e < 0 || e >= tree.Count || e == i) ||
                    upgrade.Column < 0 || upgrade.Column >= Columns || upgrade.Row < 0 || upgrade.Row >= Rows ||
                    !cells.Add(upgrade.Row * Columns + upgrade.Column))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Out-of-range ids read as zero, so the factors and Hidden never throw on an unknown id.
        /// </summary>
        internal static int Level(int id) => id < 0 || id >= levels.Length ? 0 : levels[id];
    }
}

/*
 * Defines the named drone setups a player can choose from. Each preset pairs a body and a chassis
 * colour with a bitmask of fitted modules and a battery kind. Module sets are built by Of, which
 * sets one bit per module mode number. Matches compares a drone's current setup with a preset
 * value by value, and WithoutDisabled fits a preset to the currently enabled modules and the
 * drone's capacity.
 */
namespace UtilityDrone
{
    internal static class PresetRules
    {
        internal const string StandardName = "STANDARD DRONE";

        /// <summary>
        /// An unchangeable description of one preset. Modules holds bit n for module mode n. Body
        /// and Chassis hold colours, given in All either as 0xRRGGBB numbers or as
        /// PaintRules.Factory.
        /// </summary>
        internal sealed class Preset
        {
            internal readonly string Name;
            internal readonly string Summary;
            internal readonly uint Body;
            internal readonly uint Chassis;
            internal readonly uint Modules;
            internal readonly int Battery;

            internal Preset(string name, string summary, uint body, uint chassis, uint modules, int battery)
            {
                Name = name;
                Summary = summary;
                Body = body;
                Chassis = chassis;
                Modules = modules;
                Battery = battery;
            }
        }

        /// <summary>
        /// Builds a mask with one bit per mode, so Of(0, 2) gives binary 101, which is 5. A
        /// repeated mode sets the same bit only once, and only modes 0 to 31 get a bit of their own
        /// in the uint.
        /// </summary>
        private static uint Of(params int[] modes)
        {
            uint mask = 0;
            foreach (int mode in modes) mask |= (uint)1 << mode;
            return mask;
        }

        /// <summary>
        /// Each entry's module set goes through Of, so its Modules value can be compared directly
        /// with a drone's mask in Matches. Entries mix literal mode numbers with named mode
        /// constants.
        /// </summary>
        internal static readonly Preset[] All = new Preset[]
        {
            // Standard is what a run starts with: a factory drone with the
            // built-in battery and nothing fitted.
            new Preset(PresetRules.StandardName, "The drone as it ships from the Company: factory paint, no modules, the standard battery.",
                PaintRules.Factory,
                PaintRules.Factory,
                0u, BatteryRules.Standard),
            new Preset("EMS", "An emergency services drone used to revive and heal teammates in a pinch.",
                0xFF0000u, 0xFFFFFFu,
                Of(ModuleRules.HealMode, DefibRules.Mode, NeedleRules.Mode, ModuleRules.GrappleMode), BatteryRules.Small),
            new Preset("ATTACK DRONE", "Deal with threats in and out of the facility",
                0x23395Bu, 0x1B1D1Fu,
                Of(0, ShotgunRules.Mode, ModuleRules.ThermalMode, ModuleRules.GrenadeMode), BatteryRules.Heavy),
            new Preset("SCOUT DRONE", "Navigates the facility by unlocking doors, marking paths, and disarming traps.",
                0xE8701Au, 0x6E7275u,
                Of(2, ModuleRules.HackMode, ModuleRules.PaintMode, ModuleRules.MagnetMode),
                BatteryRules.PowerPack),
            new Preset("NUCLEAR DRONE", "When you have to clean up the facility",
                0xFFD500u, 0x101010u,
                Of(BombRules.Mode),
                BatteryRules.Baby),
            new Preset("GUIDE DRONE", "Lights the way, marks where to go and keeps the crew's equipment charged.",
                0x8A8F93u, 0x8CCBF0u,
                Of(ModuleRules.BoomboxMode, ModuleRules.ChargerMode, ModuleRules.PingMode, ModuleRules.BeaconMode),
                BatteryRules.Lightning)
        };

        /// <summary>
        /// True only when all four setup values are equal. Name and Summary are not compared, so
        /// two presets with the same setup would both match.
        /// </summary>
        internal static bool Matches(Preset preset, uint body, uint chassis, uint modules, int battery)
        {
            return preset.Body == body && preset.Chassis == chassis
                && preset.Modules == modules && preset.Battery == battery;
        }

        // The preset with its disabled modules dropped and the rest trimmed to
        // what a drone can carry.
        internal static Preset WithoutDisabled(Preset preset)
        {
            // Disabled modules are removed before the mask is trimmed to ModuleRules.Capacity, so
            // the capacity applies only to modules that remain enabled.
            uint modules = ModuleRules.Trim(ModuleRules.WithoutDisabled(preset.Modules), ModuleRules.Capacity);
            // When nothing was dropped or trimmed, the caller gets the original Preset object back
            // and no new one is made.
            if (modules == preset.Modules) return preset;
            return new Preset(preset.Name, preset.Summary, preset.Body, preset.Chassis, modules, preset.Battery);
        }
    }
}

/*
 * Rules for the boombox mode. Toggling needs the mode selected, a deployed drone that is not
 * returning, and charge left. Playback continues while the module is fitted, the drone is deployed
 * and undocked, and charge remains. It drains the boombox cost share every second and emits a
 * periodic noise.
 */
using System;

namespace UtilityDrone
{
    /// <summary>Mode 9: continuous battery drain plus a noise that monsters hear.</summary>
    static internal class BoomboxRules
    {
        internal const float NoiseRange = 16f, NoiseLoudness = .9f, NoiseInterval = 1f;
        internal const int NoiseKind = 5, Songs = 1000;
        internal static float BatteryPerSecond => CostRules.Share(CostRules.Boombox);
        internal static bool CanToggle(uint modules, int mode, bool deployed, bool returning, float charge)
            => (ModuleRules.Has(modules, ModuleRules.BoomboxMode) && mode == ModuleRules.BoomboxMode) && deployed && !returning && Rules.Finite(charge) && charge > 0;
        internal static bool KeepsPlaying(uint modules, bool deployed, bool docked, float charge)
            => ModuleRules.Has(modules, ModuleRules.BoomboxMode) && deployed && !docked && Rules.Finite(charge) && charge > 0;
        internal static float Drain(float charge, float seconds)
            => Math.Max(0, charge - (Rules.Finite(seconds) ? Math.Max(0, seconds) : 0) * BatteryPerSecond);
        /// <summary>
        /// -1 is accepted as the no-song value.
        /// </summary>
        internal static bool ValidSong(int song) => song >= -1 && song < Songs;
        /// <summary>
        /// Song ids wrap onto the loaded clips, e.g. song 7 with 3 clips plays clip 1. No clips or
        /// a negative song gives -1.
        /// </summary>
        internal static int Clip(int song, int clips) => song >= 0 && clips > 0 ? song % clips : -1;
    }
}

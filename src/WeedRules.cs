/*
 * Constants and checks for the weed-clearing tool, where cadaver targets shrink faster and finish
 * at a larger scale. Use needs the weed module fitted and selected, a deployed, non-returning,
 * unlocked drone, and a charge that passes Rules.Finite and is above zero.
 */
using UnityEngine;

namespace UtilityDrone
{
    internal static class WeedRules
    {
        internal const float AimOffset = 1.8f;
        internal const float Radius = 2f;
        internal const float BurstSeconds = 0.5f;
        internal const float JetReach = 3.8f;

        internal static float ShrinkSpeed(bool cadaver)
        {
            return cadaver ? 2.2f : 1.7f;
        }

        internal static bool Finished(float scale, bool cadaver)
        {
            return scale < (cadaver ? 3f : 0.5f);
        }

        internal static bool CanUse(uint modules, int mode, bool deployed, bool returning, bool locked, float charge)
        {
            return ModuleRules.Has(modules, ModuleRules.WeedMode) && mode == ModuleRules.WeedMode && deployed && !returning && !locked && Rules.Finite(charge) && charge > 0f;
        }
    }
}

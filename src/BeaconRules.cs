/*
 * Rules for module 15, a headlight. Constants set its warm colour, range, brightness limits and
 * the dome and cage placement. Static predicates decide when the light is on, when an icon is
 * shown to players who are not flying this drone, and how bright it is.
 */
using System;

namespace UtilityDrone
{
    /// <summary>Module 15: a warm headlight.</summary>
    static internal class BeaconRules
    {
        internal const int Mode = 15;
        internal const float Range = 35f;
        internal const float Lumens = 2000f;
        internal const float FogDimmer = 0.4f;
        internal const float DefaultScale = 1f, MinScale = 0.25f, MaxScale = 4f;
        internal const float Red = 1f, Green = 0.86f, Blue = 0.62f;
        internal const float IconMinDistance = 4f, IconLift = 0.45f;
        internal const float X = 0.013f, Y = 0.322f, Z = 0.017f;
        internal const float DomeY = 0.392f, DomeWidth = 0.078f, DomeHeight = 0.092f;
        internal const int CageBars = 4;
        internal const float CageRadius = 0.047f, CageTop = 0.446f;
        /// <summary>
        /// Written as !(rebuild &gt; 0), so a NaN rebuild also counts as not rebuilding.
        /// </summary>
        internal static bool Lit(bool installed, bool deployed, bool docked, float charge, float rebuild)
            => installed && deployed && !docked && Rules.Finite(charge) && charge > 0 && !(rebuild > 0);
        /// <summary>
        /// The icon appears only at distances of 4 or more, so it is never drawn right next to the
        /// drone.
        /// </summary>
        internal static bool ShowIcon(bool installed, bool deployed, bool docked, float rebuild, bool flyingThisDrone, float distance)
            => installed && deployed && !docked && !(rebuild > 0) && !flyingThisDrone && Rules.Finite(distance) && distance >= IconMinDistance;
        /// <summary>
        /// Scale is clamped to 0.25..4 first, so 10 gives 8000 lumens and a non-finite scale gives
        /// 2000.
        /// </summary>
        internal static float Brightness(float scale) => Lumens * (Rules.Finite(scale) ? Math.Max(MinScale, Math.Min(MaxScale, scale)) : DefaultScale);
    }
}

/*
 * Rules for module 10, a self-destruct. Arming fills a meter over 3 seconds, an 8.5 second
 * countdown runs down, and a 180 second rebuild follows the blast. Distance helpers grade the far
 * effects: sound delay, volume, screen flash and shake fall off beyond the blast radius. Spendable
 * lets a fitted bomb module be used only while not yet spent.
 */
using System;

namespace UtilityDrone
{
    /// <summary>Module 10: deployed detonation, shock radii, rebuild and one-shot loss.</summary>
    static internal class BombRules
    {
        internal const int Mode = 10;
        internal const float Radius = 50f, ArmSeconds = 3f, Countdown = 8.5f, RebuildSeconds = 180f;
        internal const int ArrivedEvent = 32;
        internal const string NoticeHeader = "Utility drone";
        internal const string DestroyedNotice = "The company provided utility drone has been destroyed. Replacement is covered under warranty. Arrival in three minutes.";
        internal const string ArrivedNotice = "The company provided utility drone has arrived. Warranty does not cover further replacements for this mission.";
        internal const float StunSeconds = 10f;
        internal const int Damage = 1000;
        internal const float ShakeRadius = 120f;
        internal const float HiddenDepth = 25f, SpeedOfSound = 343f, MaxSoundDelay = 2f, Loudness = 2f;
        internal const float FullFlash = 300f, NoFlash = 1500f;
        internal static bool CanArm(uint modules, int mode, bool deployed, bool returning, bool locked, float charge)
            => (ModuleRules.Has(modules, Mode) && mode == Mode) && deployed && !returning && !locked && Rules.Finite(charge) && charge > 0;
        /// <summary>
        /// Adds seconds/3 to the meter: at 0.5 progress, a 0.6 s step gives 0.7. Negative or
        /// non-finite seconds add nothing.
        /// </summary>
        internal static float Arm(float progress, float seconds)
            => Rules.MeterFraction(progress + (Rules.Finite(seconds) ? Math.Max(0, seconds) : 0) / ArmSeconds);
        internal static float Tick(float timer, float seconds) => Math.Max(0, timer - (Rules.Finite(seconds) ? Math.Max(0, seconds) : 0));
        internal static bool InBlast(float distance) => Rules.Finite(distance) && distance >= 0 && distance <= Radius;
        /// <summary>
        /// Checks that arm is within 0..1, countdown within 0..8.5 and rebuild within 0..180, all
        /// finite.
        /// </summary>
        internal static bool Valid(float arm, float countdown, float rebuild)
            => Rules.Finite(arm) && Rules.Finite(countdown) && Rules.Finite(rebuild) && arm >= 0 && arm <= 1 && countdown >= 0 && countdown <= Countdown && rebuild >= 0 && rebuild <= RebuildSeconds;
        /// <summary>
        /// Rounds up, so 0.2 s left still reads 1s.
        /// </summary>
        internal static string Rebuilding(float seconds) => $"Drone destroyed. It flies back to the station in {(int)Math.Ceiling(seconds)}s.";
        /// <summary>
        /// No delay inside the blast radius. Beyond it the sound lags distance/343, capped at 2;
        /// 400 gives about 1.17.
        /// </summary>
        internal static float SoundDelay(float distance) => !Rules.Finite(distance) || distance <= Radius ? 0 : Math.Min(MaxSoundDelay, distance / SpeedOfSound);
        /// <summary>
        /// Volume falls linearly from 1 at the radius to .35 at 500; at 275 it is 1 - (225/450)*.65
        /// = 0.675.
        /// </summary>
        internal static float FarVolume(float distance) => !Rules.Finite(distance) ? .35f : Math.Max(.35f, Math.Min(1f, 1 - ((distance - Radius) / 450f) * .65f));
        /// <summary>
        /// Full flash out to 300, then linear to zero at 1500; 900 gives 0.5.
        /// </summary>
        internal static float FlashStrength(float distance) => !Rules.Finite(distance) ? 0 : distance <= FullFlash ? 1 : Math.Max(0, 1 - ((distance - FullFlash) / (NoFlash - FullFlash)));
        /// <summary>
        /// Shake levels 3, 2, 1 and 0 split at distances 120, 400 and 900.
        /// </summary>
        internal static int ShockShake(float distance) => !Rules.Finite(distance) ? 0 : distance <= ShakeRadius ? 3 : distance <= 400 ? 2 : distance <= 900 ? 1 : 0;
        /// <summary>
        /// True when not yet spent, or when the bomb module isn't fitted.
        /// </summary>
        internal static bool Spendable(uint modules, bool spent) => !spent || !ModuleRules.Has(modules, Mode);
        /// <summary>
        /// Beeps speed up near zero: every .5 s above 2, .3 s above 1, then .15 s.
        /// </summary>
        internal static float BeepInterval(float countdown) => countdown > 2f ? .5f : countdown > 1f ? .3f : .15f;
    }
}

using System;

namespace UtilityDrone
{
    /// <summary>How much health the drone has, and what happens as that runs out.</summary>
    internal static class HealthRules
    {
        /// <summary>Starting health, and the top of the range.</summary>
        internal const float Max = 100f;

        /// <summary>
        /// Scaling more or less than this stops making sense. A slider can be
        /// sloppy and overshoot — goes with the territory — so everything else
        /// holds it here rather than trusting the value it's handed.
        /// </summary>
        internal const float MinDamageScale = 0.1f;

        /// <summary>The top of the range; see <see cref="MinDamageScale"/>.</summary>
        internal const float MaxDamageScale = 5f;

        /// <summary>Unscaled, as always: 1× takes before-mod damage, exactly.</summary>
        internal const float DefaultDamageScale = 1f;

        internal const bool DefaultEnabled = true;

        /// <summary>How fast a wrecked drone heads back to its station.</summary>
        internal const float WreckedPace = 0.5f;

        internal const string WreckedMessage = "Drone critically damaged. Returning to its charging station.";
        internal const string WreckedStatus = "CRITICAL DAMAGE — RETURNING TO STATION";

        internal static bool Enabled = DefaultEnabled;

        static float damageScale = DefaultDamageScale;

        /// <summary>How hard hits on the drone land, relative to vanilla.</summary>
        internal static float DamageScale
        {
            // Reads the clamped value, never the raw one the setter was handed.
            get => damageScale;
            // Assigning 12 reads back as 5 and assigning NaN reads back as 1, so callers never see
            // an out-of-range scale.
            set => damageScale = ClampDamageScale(value);
        }

        /// <summary>
        /// Whatever lands in it, into the range. A non-finite value — `Mathf.Max`
        /// and `Mathf.Min` pass NaN straight through — resets to the default: a
        /// scale that corrupts a config file is worse than no scale.
        /// </summary>
        internal static float ClampDamageScale(float scale) =>
            !Rules.Finite(scale) ? DefaultDamageScale
            : Math.Max(MinDamageScale, Math.Min(MaxDamageScale, scale));

        /// <summary>
        /// Whatever is actually inflicted is multiplied by <see cref="DamageScale"/>,
        /// then softened by <see cref="UpgradeRules.HullFactor"/>.
        /// </summary>
        internal static float Scaled(float amount) =>
            !Rules.Finite(amount) ? amount : amount * DamageScale * UpgradeRules.HullFactor;

        /// <summary>Finite and in range.</summary>
        internal static bool Valid(float health) =>
            Rules.Finite(health) && health >= 0f && health <= Max;

        /// <summary>Out of health; a non-finite reading counts as wrecked too.</summary>
        internal static bool Wrecked(float health) =>
            !Rules.Finite(health) || health <= 0f;

        /// <summary>
        /// One blow off the bar, never below 0 or past <see cref="Max"/>. A
        /// non-finite health reads as 0; a non-finite or non-positive amount
        /// takes nothing.
        /// </summary>
        internal static float Damage(float health, float amount)
        {
            // Returning 0 keeps the result in line with Wrecked, which also treats a non-finite
            // health as out.
            if (!Rules.Finite(health)) return 0f;
            // Even with nothing to take, an over-full health comes back held to range: Damage(120,
            // 0) is 100.
            if (!Rules.Finite(amount) || amount <= 0f) return Math.Max(0f, Math.Min(Max, health));
            // Health is capped before the blow lands, so Damage(120, 30) is 70, not 90.
            return Math.Max(0f, Math.Min(Max, health) - amount);
        }

        /// <summary>What one bump takes.</summary>
        internal const float BumpDamage = 1f;

        /// <summary>Seconds before the next bump counts.</summary>
        internal const float BumpDamageCooldown = 1f;

        /// <summary>
        /// One bump, and whether it hurts: take the bump once, then wait for
        /// the cooldown before the next one counts. Positive damage or it's
        /// no bump.
        /// </summary>
        internal static bool BumpHurts(float bump, float now, float next) =>
            bump > 0f && Rules.Finite(now) && now >= next;

        internal const float ShovelDamage = 20f;
        internal const float ShovelSweep = 1.5f;
        internal const float ShovelBall = 0.8f;

        /// <summary>
        /// Added to ShovelBall in ShovelCatches, so a swing line passing within 0.8 + 0.3 = 1.1 m
        /// of the drone's centre catches it.
        /// </summary>
        internal const float DroneRadius = 0.3f;

        internal const float ShovelReach = 3.5f;
        internal const float ShovelCooldown = 0.5f;
        internal const float ShovelKnock = 1.5f;

        internal const int ShovelHitEvent = 33;

        /// <summary>A swing catches the drone when its line passes within the ball's radius plus the drone's.</summary>
        internal static bool ShovelCatches(float offLine) =>
            Rules.Finite(offLine) && offLine >= 0f && offLine <= ShovelBall + DroneRadius;

        /// <summary>How big the drone's blast is when it blows up.</summary>
        internal static float KamikazeScale => 1.2f;

        internal const int KamikazeBlastEvent = 52;
        internal const float KamikazeRadius = 6f;

        /// <summary>True on the tick the drone goes wrecked — the only tick worth a blast.</summary>
        internal static bool Blows(float before, float after) => Enabled && !Wrecked(before) && Wrecked(after);

        internal const int WreckBlastEvent = 34;
        internal const float WreckBlastRadius = 5f;
        internal const float WreckStunRadius = 10f;
        internal const float WreckStunSeconds = 3f;
        internal const int WreckDamageNear = 100, WreckDamageMid = 50, WreckDamageFar = 30;
        internal const int WreckEnemyNear = 5, WreckEnemyFar = 2;
        internal const float WreckNear = 3f, WreckMid = 4f;

        /// <summary>Damage falls off to the edge of the blast — never reaches zero inside it.</summary>
        internal static bool InWreckBlast(float distance) =>
            Rules.Finite(distance) && distance >= 0f && distance <= WreckBlastRadius;

        /// <summary>The stun reaches further than the damage.</summary>
        internal static bool InWreckStun(float distance) =>
            Rules.Finite(distance) && distance >= 0f && distance <= WreckStunRadius;

        /// <summary>What the blast takes the owner for standing that close: 100 within 3 m, then 50 at 4, 30 at the edge.</summary>
        internal static int WreckDamage(float distance)
        {
            if (!InWreckBlast(distance)) return 0;
            if (distance <= WreckNear) return WreckDamageNear;
            // A straight line from 100 at 3 m down to 50 at 4 m, so 3.5 m takes 75. Math.Round
            // rounds halves to even, so 87.5 becomes 88.
            if (distance <= WreckMid) return (int)Math.Round(WreckDamageNear + (WreckDamageMid - WreckDamageNear) * (distance - WreckNear) / (WreckMid - WreckNear));
            // A straight line from 50 at 4 m down to 30 at the 5 m edge, so 4.5 m takes 40.
            return (int)Math.Round(WreckDamageMid + (WreckDamageFar - WreckDamageMid) * (distance - WreckMid) / (WreckBlastRadius - WreckMid));
        }

        /// <summary>How hard the blast pushes enemies: 5 within 3 m, 2 at the edge.</summary>
        internal static int WreckEnemyForce(float distance)
        {
            if (!InWreckBlast(distance)) return 0;
            if (distance <= WreckNear) return WreckEnemyNear;
            // A straight line from 5 at 3 m down to 2 at 5 m. At 4 m it is 3.5, which rounds away
            // from zero to 4; 4.5 m gives 2.75, which becomes 3.
            return (int)Math.Round(WreckEnemyNear + (WreckEnemyFar - WreckEnemyNear) * (distance - WreckNear) / (WreckBlastRadius - WreckNear), MidpointRounding.AwayFromZero);
        }

        /// <summary>How much of the stun lands: all of it to 2 m, tapering to 30% at the edge.</summary>
        internal static float WreckDaze(float distance)
        {
            if (!InWreckStun(distance)) return 0f;
            // WreckNear - 1 is 2 m. Inside that, the full stun lands.
            if (distance <= WreckNear - 1f) return 1f;
            // Tapers over the stun radius rather than the blast radius: 6 m gives 1 - 0.7 × 4 / 8
            // = 0.65, and 10 m gives 0.3.
            return 1f - 0.7f * (distance - (WreckNear - 1f)) / (WreckStunRadius - (WreckNear - 1f));
        }

        /// <summary>
        /// Degrees off true, given seconds since the last shot landed — plus or
        /// minus, peaking at the hit and away to nothing by `WobbleSeconds`, on
        /// a squared ease.
        /// </summary>
        internal static float Wobble(float since)
        {
            // From 0.9 s on, the shake is over and reads exactly 0.
            if (!Rules.Finite(since) || since < 0f || since >= WobbleSeconds) return 0f;
            var left = 1f - since / WobbleSeconds;
            // The envelope shrinks quadratically: at 0.45 s it is 16 × 0.5² = 4°. The sine is 0 at
            // the moment of the hit, and its first crest comes a quarter cycle later, about 0.04
            // s.
            return WobbleDegrees * left * left * (float)Math.Sin(2 * Math.PI * WobbleHz * since);
        }

        /// <summary>Peak displacement either way, a shake not a lean.</summary>
        internal const float WobbleDegrees = 16f;

        /// <summary>How long one blow's shake takes to die.</summary>
        internal const float WobbleSeconds = 0.9f;

        internal const float WobbleHz = 6f;

        /// <summary>Static between bursts, once critical.</summary>
        internal const float CriticalStatic = 0.5f;

        /// <summary>Static during a burst.</summary>
        internal const float CriticalBurst = 1f;

        internal const float CriticalBurstEvery = 1.4f;

        /// <summary>
        /// How long each burst lasts within its interval — 0.12 s of a 1.4 s
        /// cycle, under a tenth of the time, so it reads as a snap, not a
        /// constant rumble.
        /// </summary>
        internal const float CriticalBurstSeconds = 0.12f;

        /// <summary>How fast the drone moves once critical.</summary>
        internal const float CriticalSpeed = 0.75f;

        /// <summary>The static over the drone's view: bursts on a steady cycle while critical, none otherwise.</summary>
        internal static float DamageStatic(float health, float time)
        {
            // Static appears only while the readout stays up, which means the Critical tier.
            if (!StaysUp(health) || !Rules.Finite(time)) return 0f;
            // C#'s % keeps the sign of the dividend, so a negative time gives a negative phase.
            var phase = time % CriticalBurstEvery;
            // Shifts a negative phase into the cycle: -0.1 becomes 1.3.
            if (phase < 0f) phase += CriticalBurstEvery;
            return phase < CriticalBurstSeconds ? CriticalBurst : CriticalStatic;
        }

        internal const float ShotgunCone = 30f;
        internal const float ShotgunRange = 30f;
        internal const float ShotgunHitRadius = 0.35f;

        /// <summary>What a shotgun blast takes at that distance: all of it up close, less in steps, nothing past its range.</summary>
        internal static float ShotgunDamage(float distance)
        {
            // Falls off in steps: 10 m takes 100, 20 m takes 40, 25 m takes 20, and 30 m or more
            // takes nothing.
            if (!Rules.Finite(distance) || distance < 0f) return 0f;
            if (distance < 15f) return 100f;
            if (distance < 23f) return 40f;
            if (distance < ShotgunRange) return 20f;
            return 0f;
        }

        /// <summary>Whether a blast fired that many degrees off the line to the drone still catches its hull.</summary>
        internal static bool InShotgunCone(float angle, float distance)
        {
            if (!Rules.Finite(angle) || !Rules.Finite(distance) || distance >= ShotgunRange) return false;
            // The angle the hull spans as seen from this distance. At 0.7 m, asin(0.35 / 0.7)
            // gives 30°.
            var half = distance > ShotgunHitRadius
                ? (float)(Math.Asin(ShotgunHitRadius / distance) * 180.0 / Math.PI)
                : 90f;
            // With a 30° span at 0.7 m, any angle under 60° still catches the hull.
            return angle - half < ShotgunCone;
        }

        /// <summary>Out in the field, not docked, not heading home and not rebuilding.</summary>
        internal static bool CanTakeDamage(bool deployed, bool docked, bool returning, float rebuild) =>
            Enabled && deployed && !docked && !returning && !(rebuild > 0f);

        internal static bool ShowWrecked(float health) => Enabled && Wrecked(health);

        /// <summary>A wrecked drone heading home is gone from sight once inside.</summary>
        internal static bool Vanished(bool returning, bool inside, float health) =>
            returning && inside && ShowWrecked(health);

        /// <summary>How fast the drone heads home.</summary>
        internal static float ReturnPace(float health) =>
            Wrecked(health) ? WreckedPace : SpeedFactor(health);

        /// <summary>
        /// Only Critical slows the drone, to 0.75. A wrecked drone heading home goes through
        /// ReturnPace and gets 0.5 instead.
        /// </summary>
        internal static float SpeedFactor(float health) =>
            !Enabled || Tier(health) != Critical ? 1f : CriticalSpeed;

        internal const int Unmarked = 0;
        internal const int Scratched = 1;
        internal const int Damaged = 2;
        internal const int Critical = 3;

        /// <summary>How damaged the drone looks, by quarters of the bar.</summary>
        internal static int Tier(float health)
        {
            if (!Enabled) return Unmarked;
            // Matches Wrecked, which also counts a non-finite health as down.
            if (!Rules.Finite(health)) return Critical;
            var left = health / Max;
            // Bounds are strict: 75 is already Scratched, and 25 is already Critical.
            if (left > 0.75f) return Unmarked;
            if (left > 0.5f) return Scratched;
            if (left > 0.25f) return Damaged;
            return Critical;
        }

        internal const float HudFadeInSeconds = 0.35f;
        internal const float HudHoldSeconds = 5f;
        internal const float HudFadeOutSeconds = 5f;
        internal const string CriticalWarning = "WARNING: CRITICAL DAMAGE";
        internal const float WarningFlashSeconds = 0.8f;

        /// <summary>The health readout after a hit: fades in, holds, then fades out.</summary>
        internal static float HudAlpha(float sinceHit)
        {
            if (!Enabled || !Rules.Finite(sinceHit) || sinceHit < 0f) return 0f;
            // Fading in: 0.2 s after a hit gives 0.2 / 0.35 ≈ 0.57.
            if (sinceHit < HudFadeInSeconds) return sinceHit / HudFadeInSeconds;
            // Fully opaque from 0.35 s to 5.35 s after the hit, half faded at 7.85 s, and gone
            // from 10.35 s.
            var fading = sinceHit - HudFadeInSeconds - HudHoldSeconds;
            if (fading <= 0f) return 1f;
            return Math.Max(0f, 1f - fading / HudFadeOutSeconds);
        }

        /// <summary>Critical: the readout stays up.</summary>
        internal static bool StaysUp(float health) => Enabled && Tier(health) == Critical;

        internal const float StruggleFrom = 50f;
        /// <summary>
        /// Struggle is (50 - health) / 40, so 30 health gives 0.5 and 10 or less gives 1. A wrecked
        /// drone gets 0.
        /// </summary>
        internal const float StruggleFull = 10f;

        /// <summary>How badly the drone struggles: none from half health, all of it at 10.</summary>
        internal static float Struggle(float health) =>
            Enabled && Rules.Finite(health) && !Wrecked(health)
                ? Math.Max(0f, Math.Min(1f, (StruggleFrom - health) / (StruggleFrom - StruggleFull)))
                : 0f;

        /// <summary>
        /// A critical bar stays fully opaque however long ago the last hit was.
        /// </summary>
        internal static float BarAlpha(float sinceHit, float health) =>
            StaysUp(health) ? 1f : HudAlpha(sinceHit);

        /// <summary>The critical warning blinks: on for most of each flash, dim for the rest.</summary>
        internal static float WarningAlpha(float time)
        {
            // Without a usable clock, the warning is shown solid rather than hidden.
            if (!Rules.Finite(time)) return 1f;
            var flashes = time / WarningFlashSeconds;
            // Of each 0.8 s flash, the first 0.48 s is bright and the remaining 0.32 s sits at
            // 0.2. Floor keeps negative times on the same cycle.
            return flashes - (float)Math.Floor(flashes) < 0.6f ? 1f : 0.2f;
        }

        internal const int NoAlert = 0;
        internal const int HeavyAlert = 1;
        internal const int WreckedAlert = 2;

        /// <summary>What a drop in health is worth telling: going wrecked, or just turning critical.</summary>
        internal static int Alert(float before, float after)
        {
            // A rise or no change is never an alert; !(after < before) rejects both.
            if (!Enabled || !Rules.Finite(before) || !Rules.Finite(after) || !(after < before)) return NoAlert;
            // Checked before the tier change, so a drop from 80 straight to 0 reports
            // WreckedAlert, not HeavyAlert.
            if (Wrecked(after) && !Wrecked(before)) return WreckedAlert;
            if (Tier(after) == Critical && Tier(before) != Critical) return HeavyAlert;
            return NoAlert;
        }

        /// <summary>A drop of more than half a point counts as a hit.</summary>
        internal static bool Hit(float before, float after) =>
            Rules.Finite(before) && Rules.Finite(after) && after < before - 0.5f;

        /// <summary>Health restored per second while docked, held to its range.</summary>
        internal static float RepairPerSecond
        {
            get => repairRate;
            // Clamped on write, just like DamageScale: 40 reads back as 25.
            set => repairRate = ClampRepairRate(value);
        }

        static float repairRate = DefaultRepairRate;

        /// <summary>An ordered repair starts this slow; faster is a slider's call alone.</summary>
        internal const float DefaultRepairRate = 2f,

        /// <summary>The slider will not go slower.</summary>
        MinRepairRate = 1f,

        /// <summary>And never faster than this.</summary>
        MaxRepairRate = 25f;

        /// <summary>
        /// <see cref="RepairPerSecond"/>, into its range: a non-finite value resets
        /// to the ordered rate.
        /// </summary>
        internal static float ClampRepairRate(float rate) =>
            !Rules.Finite(rate) ? DefaultRepairRate
            : Math.Max(MinRepairRate, Math.Min(MaxRepairRate, rate));

        /// <summary>One dock's worth of healing over <paramref name="dt"/> seconds.</summary>
        internal static float Repair(float health, float dt)
        {
            // NaN in is a full bar out.
            if (!Rules.Finite(health)) return Max;
            // Non-finite dt, or no time passing: nothing comes back.
            if (!Rules.Finite(dt) || dt <= 0f) return Math.Max(0f, Math.Min(Max, health));
            // At the default 2 per second, half a second docked adds 1 point; 99.5 tops out at
            // 100.
            return Math.Max(0f, Math.Min(Max, health + RepairPerSecond * dt));
        }

        /// <summary>Docked, not rebuilding, and short of full.</summary>
        internal static bool Repairing(bool docked, float health, float rebuild) =>
            Enabled && docked && !(rebuild > 0f) && Rules.Finite(health) && health < Max;
    }
}

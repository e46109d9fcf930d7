using System;

namespace UtilityDrone
{
    // The drone's flying rules, kept free of game classes so the dotnet test
    // project can run them too.
    internal static class FlightRules
    {
        /// <summary>
        /// Seconds to reach top speed from rest with nothing aboard. SpeedStep divides by
        /// Heaviness, so a loaded drone takes longer.
        /// </summary>
        internal const float AccelSeconds = 1f;

        /// <summary>
        /// Braking uses half the acceleration time, so stopping is twice as quick as starting under
        /// the same load.
        /// </summary>
        internal const float BrakeSeconds = 0.5f;

        // What counts as not moving.
        internal const float RestSpeed = 0.05f;

        // Host -> client sound number.
        internal const int BumpEvent = 28;

        // How loud the knock goes, before the volume slider.
        internal const float BumpPeak = 0.9f;

        internal const float BumpVolume = 0.7f;

        // Metres a second of lost speed below which there is no knock.
        internal const float BumpMinSpeed = 2f;

        // Lost speed at which a knock is at full strength, in metres a second.
        internal const float BumpFullSpeed = 10f;

        // Seconds between knocks, so dragging along a wall is not a buzz.
        internal const float BumpCooldown = 0.4f;

        // How long the knock and the shake last.
        internal const float BumpSeconds = 0.35f;

        // How hard the lens rattles at full strength, peaking at the hit.
        internal const float BumpShake = 2.5f;

        // Weight added for a tagged cargo body.
        internal const float CargoWeight = 0.6f;

        // Weight added for any worker the tractor beam carries.
        internal const float PlayerWeight = 0.5f;

        // Weight added for the cruiser.
        internal const float CruiserWeight = 1.5f;

        // How far the hull leans as it turns, before the strength setting.
        internal const float RollPerSpeed = 0.6f;

        // Steepest lean, no matter how hard it turns.
        internal const float MaxRoll = 8f;

        // How far the body leans forwards or back while flying, per metre a
        // second.
        internal const float PitchPerSpeed = 0.3f;

        // Steepest fore-aft tilt, whatever the speed.
        internal const float MaxPitch = 3.5f;

        // How hard the flying lean goes, before the strength setting.
        internal const float BodyLean = 2f;

        // How much of each new lean the body closes over one second.
        internal const float TiltResponse = 6f;

        // Above this the drone is being carried rather than flying on its own.
        internal const float TeleportSpeed = 40f;

        // Below this the drone counts as holding still.
        internal const float IdleSpeed = 0.25f;

        // How fast the idle weight changes, per second.
        internal const float IdleEase = 2f;

        // How high and low the idle bob carries, in metres.
        internal const float BobHeight = 0.012f;

        // Seconds per cycle of the idle bob.
        internal const float BobSeconds = 2.6f;

        // How far the idle glide carries each way, in side metres.
        internal const float SwayWidth = 0.008f;

        // Seconds per cycle of the idle glide.
        internal const float SwaySeconds = 3.7f;

        // How much harder the struggle sways.
        internal const float StruggleSway = 6f;

        // How much harder the struggle bobs.
        internal const float StruggleBob = 2f;

        // Metres the body drops once a cycle while it struggles.
        internal const float StruggleDip = 0.04f;

        // Seconds per cycle of the struggle dip.
        internal const float DipSeconds = 5.3f;

        // Degrees the struggle rocks the hull.
        internal const float RockDegrees = 9f;

        // Turn speed of the rotors at full spin.
        internal const float RotorDegreesPerSecond = 1800f;

        // Seconds for the rotors to get up to speed from rest.
        internal const float SpinUpSeconds = 2f;

        // Seconds for the rotors to slow to a stop once nothing is holding them.
        internal const float SpinDownSeconds = 2.5f;

        // How far the motor housing may tip, in degrees.
        internal const float HousingMaxPitch = 15f;

        // Speed that counts as full throttle.
        internal const float MotorTopSpeed = 8f;

        // Furthest throttle allowed past full.
        internal const float MotorMaxThrottle = 1.5f;

        // How fast the drone chases the noise its motor should make, in units
        // a second.
        internal const float MotorResponse = 4f;

        // Volume at rest: the quiet idle.
        internal const float MotorIdleVolume = 0.22f;

        // Volume at full flying speed.
        internal const float MotorFlyVolume = 0.44f;

        // Volume at full boost.
        internal const float MotorBoostVolume = 0.5f;

        // Pitch at each point.
        internal const float MotorIdlePitch = 0.9f;

        internal const float MotorFlyPitch = 1.15f;

        internal const float MotorBoostPitch = 1.25f;

        internal const float OneShotVolume = 0.7058824f;

        // The scale that brings a clip's loudest sample to the peak.
        internal static float Gain(float[] samples, float peak)
        {
            // A zero or negative peak leaves the clip unscaled.
            if (peak <= 0f) return 1f;
            float biggest = 0f;
            foreach (float s in samples) biggest = Math.Max(biggest, Math.Abs(s));
            // A silent or empty clip gives 1 instead of dividing by zero. Example: loudest sample
            // 0.45 with peak 0.9 gives a gain of 2.
            return biggest > 0f ? peak / biggest : 1f;
        }

        // How hard a sudden stop knocks, between 0.2 and 1, and zero under
        // two metres a second.
        internal static float BumpStrength(float lostSpeed)
        {
            if (!Rules.Finite(lostSpeed)) return 0f;
            // Example: 6 m/s lost gives (6 - 2) / 8 = 0.5, so the strength is 0.5 * 0.8 + 0.2 =
            // 0.6. At 2 m/s it is 0.2, and from 10 m/s up it is 1.
            float ramp = Math.Max(0f, Math.Min(1f, (lostSpeed - BumpMinSpeed) / (BumpFullSpeed - BumpMinSpeed)));
            float strength = ramp * 0.8f + 0.2f;
            // The 0.2 floor makes every knock that fires audible. Below the minimum the result is
            // forced to zero rather than left at the floor.
            return lostSpeed >= BumpMinSpeed ? strength : 0f;
        }

        // Of the knock, still left as the lens rattle, 0 to 1 — brightest at
        // the hit and quadratic so the shake dies away instead of buzzing.
        internal static float BumpLeft(float since)
        {
            // Example: 0.175 s after the hit leaves 0.5, squared to 0.25.
            if (!Rules.Finite(since) || since < 0f || since >= BumpSeconds) return 0f;
            float left = 1f - since / BumpSeconds;
            return left * left;
        }

        // How much more motor the drone needs as it gets heavier: 1 with nothing
        // aboard, 1.6 full, plus the worker or cruiser it is dragging.
        internal static float Heaviness(float pounds, int carryKind)
        {
            // Weight is clamped to 0..50 pounds, and a NaN weight counts as a full load. Example:
            // 25 pounds gives 0.5 here and 1.3 overall.
            float load = Rules.Finite(pounds) ? Math.Max(0f, Math.Min(50f, pounds)) / 50f : 1f;
            // A kind that MagnetRules.Employee accepts is checked first; kind 2 is the cruiser;
            // any other kind adds nothing.
            float carry = MagnetRules.Employee(carryKind) ? PlayerWeight
                : carryKind == MagnetRules.Cruiser ? CruiserWeight : 0f;
            return 1f + load * CargoWeight + carry;
        }

        // Speed gained this physics step. Braking works against the larger of
        // the top speed and the speed braked from.
        internal static float SpeedStep(float topSpeed, float brakeFrom, bool braking,
            float pounds, int carryKind, float dt)
        {
            if (!Rules.Finite(dt) || dt <= 0f || !Rules.Finite(topSpeed)) return 0f;
            float goal = Math.Max(0f, topSpeed);
            // Braking from above the top speed, for example after being carried, still stops in
            // BrakeSeconds instead of taking longer.
            if (braking && Rules.Finite(brakeFrom)) goal = Math.Max(goal, Math.Abs(brakeFrom));
            // Example: top speed 10 and dt 0.02 empty give 0.2 per step while accelerating and 0.4
            // while braking. With 50 pounds and the cruiser, Heaviness is 3.1, so reaching top
            // speed takes 3.1 s.
            return goal * dt / ((braking ? BrakeSeconds : AccelSeconds) * Heaviness(pounds, carryKind));
        }

        // The forwards speed to aim at while braking.
        internal static float BrakeFrom(float held, float speed, bool braking)
        {
            if (!braking) return 0f;
            float from = Rules.Finite(held) ? held : 0f;
            float now = Rules.Finite(speed) ? Math.Abs(speed) : 0f;
            // Keeping the larger of the held and current speed stops the brake rate from shrinking
            // as the drone slows, provided the caller feeds this result back in as held.
            return Math.Max(from, now);
        }

        // How much of each difference to close, between 0 and 1.
        internal static float Blend(float dt, float response)
        {
            // With a positive dt but an unusable response, the value snaps all the way. With no
            // usable dt, nothing moves.
            if (!Rules.Finite(dt) || dt <= 0f || !Rules.Finite(response) || response <= 0f)
                return dt > 0f ? 1f : 0f;
            // The exponential makes two steps of dt close the same as one step of 2dt, so the
            // easing does not depend on frame rate. Example: response 6 with dt 0.1 closes about
            // 45%.
            return 1f - (float)Math.Exp(-response * dt);
        }

        // The hull's roll in a turn, doubled for the body.
        internal static float BodyRoll(float sideSpeed) { return Roll(sideSpeed) * BodyLean; }

        // The body tips into the motion.
        internal static float BodyPitch(float forwardSpeed) { return Pitch(forwardSpeed) * BodyLean; }

        /// <summary>
        /// The sign is the opposite of the side speed. Example: 5 m/s sideways gives -3 degrees,
        /// and the 8 degree cap is reached near 13.3 m/s.
        /// </summary>
        internal static float Roll(float sideSpeed)
        {
            if (!Rules.Finite(sideSpeed)) return 0f;
            return Clamp(-sideSpeed * RollPerSpeed, MaxRoll);
        }

        /// <summary>
        /// Example: 5 m/s gives 1.5 degrees, capped at 3.5 from about 11.7 m/s. The body doubles
        /// this, up to 7 degrees.
        /// </summary>
        internal static float Pitch(float forwardSpeed)
        {
            if (!Rules.Finite(forwardSpeed)) return 0f;
            return Clamp(forwardSpeed * PitchPerSpeed, MaxPitch);
        }

        // The idle weight after one physics step of dt seconds: climbs while the
        // drone holds still, and eases back out while it flies.
        internal static float IdleWeight(float weight, float speed, float dt)
        {
            // A non-finite speed counts as moving.
            float still = Rules.Finite(speed) && speed < IdleSpeed ? 1f : 0f;
            if (!Rules.Finite(weight)) weight = 0f;
            if (!Rules.Finite(dt) || dt <= 0f) return Math.Max(0f, Math.Min(1f, weight));
            float step = IdleEase * dt;
            // The weight moves at most IdleEase * dt per step, so going from 0 to 1 takes half a
            // second.
            return Math.Max(0f, Math.Min(1f, weight + Math.Max(-step, Math.Min(step, still - weight))));
        }

        // The bob and glide that keep the hover alive, scaled by the idle
        // weight so a moving drone hangs still.
        internal static (float bob, float sway) Hover(double time, float phase, float weight, float struggle = 0f)
        {
            if (!Rules.Finite(weight) || weight <= 0f || double.IsNaN(time) || double.IsInfinity(time))
                return (0f, 0f);
            weight = Math.Min(1f, weight);
            struggle = Rules.Finite(struggle) ? Math.Max(0f, Math.Min(1f, struggle)) : 0f;
            // The phase shifts the whole pattern, so drones given different phases do not bob in
            // step.
            double t = time + phase;
            // Two sines are mixed 0.8 to 0.2, with the second 2.3 times slower, so the bob does
            // not repeat every cycle. Its peak is 0.012 m, or 0.036 m at full struggle. The dip
            // uses only the positive half of its sine, raised to the fourth power, so full
            // struggle drops the body up to 0.04 m in a short sag once per 5.3 s.
            float bob = (float)(Math.Sin(t * 2 * Math.PI / BobSeconds) * 0.8
                + Math.Sin(t * 2 * Math.PI / (BobSeconds * 2.3)) * 0.2) * BobHeight * (1f + struggle * StruggleBob)
                - (float)Math.Pow(Math.Max(0d, Math.Sin(t * 2 * Math.PI / DipSeconds)), 4) * StruggleDip * struggle;
            // The sway reaches 0.008 m, growing seven times to 0.056 m at full struggle.
            float sway = (float)Math.Sin(t * 2 * Math.PI / SwaySeconds) * SwayWidth * (1f + struggle * StruggleSway);
            return (bob * weight, sway * weight);
        }

        // The struggle's hull rock, in time with the sway.
        internal static (float roll, float pitch) Rock(double time, float phase, float weight, float struggle)
        {
            if (!Rules.Finite(weight) || weight <= 0f || !Rules.Finite(struggle) || struggle <= 0f)
                return (0f, 0f);
            if (double.IsNaN(time) || double.IsInfinity(time)) return (0f, 0f);
            float amount = Math.Min(1f, weight) * Math.Min(1f, struggle) * RockDegrees;
            double t = time + phase;
            // Pitch rocks up to 9 degrees, half a radian ahead of the sway. Roll rocks up to 0.45
            // of that, about 4 degrees, on a period 1.6 times longer.
            float pitch = -(float)Math.Sin(t * 2 * Math.PI / SwaySeconds + 0.5) * amount;
            float roll = (float)Math.Sin(t * 2 * Math.PI / (SwaySeconds * 1.6)) * amount * 0.45f;
            return (roll, pitch);
        }

        // The rotors' spin after this step: up while flying, down otherwise.
        // dt <= 0 holds the current speed.
        internal static float Spin(float spin, bool flying, float dt)
        {
            float value = Rules.Finite(spin) ? Math.Max(0f, Math.Min(1f, spin)) : 0f;
            if (!Rules.Finite(dt) || dt <= 0f) return value;
            // From full spin the rotors stop in 2.5 s, and from rest they reach full spin in 2 s.
            if (!flying) return Math.Max(0f, value - dt / SpinDownSeconds);
            return Math.Min(1f, value + dt / SpinUpSeconds);
        }

        internal static float RotorSpeed(float spin)
        {
            float value = Rules.Finite(spin) ? Math.Max(0f, Math.Min(1f, spin)) : 0f;
            // The smoothstep curve makes the rotors start and settle gently. Example: spin 0.5
            // gives 900 degrees a second, and spin 0.25 gives about 281.
            return RotorDegreesPerSecond * value * value * (3f - 2f * value);
        }

        // The motor housing's pitch: the aim less the body's lean.
        internal static float HousingPitch(float aimPitch, float bodyPitch)
        {
            // A non-finite aim leaves the housing level. A non-finite body pitch is treated as
            // zero.
            if (!Rules.Finite(aimPitch)) return 0f;
            float desired = aimPitch - (Rules.Finite(bodyPitch) ? bodyPitch : 0f);
            // Example: aim 20 degrees with the body leaning 3 gives 17, clamped to 15.
            return Clamp(desired, HousingMaxPitch);
        }

        // How fast the drone wants its sound to be, from 0 standing still to 1
        // at top speed. Faster pushes past 1.
        internal static float Throttle(float speed)
        {
            if (!Rules.Finite(speed)) return 0;
            // Example: 4 m/s gives 0.5. From 12 m/s up it holds at 1.5, and negative speeds give
            // 0.
            return Math.Max(0, Math.Min(MotorMaxThrottle, speed / MotorTopSpeed));
        }

        // The level to run the engine at now.
        internal static float EaseThrottle(float throttle, float speed, float dt)
        {
            float before = Rules.Finite(throttle) ? Math.Max(0f, Math.Min(MotorMaxThrottle, throttle)) : 0f;
            // The previous level is clamped first, so a stale or NaN value cannot carry into the
            // sound.
            return before + (Throttle(speed) - before) * Blend(dt, MotorResponse);
        }

        internal static float MotorVolume(float throttle)
        {
            return MotorCurve(throttle, MotorIdleVolume, MotorFlyVolume, MotorBoostVolume);
        }

        internal static float MotorPitch(float throttle)
        {
            return MotorCurve(throttle, MotorIdlePitch, MotorFlyPitch, MotorBoostPitch);
        }

        // idle..fly across 0..1 throttle, then fly..boost across 1..1.5.
        private static float MotorCurve(float throttle, float idle, float fly, float boost)
        {
            float t = Rules.Finite(throttle) ? Math.Max(0f, Math.Min(MotorMaxThrottle, throttle)) : 0f;
            if (t <= 1f) return idle + (fly - idle) * t;
            // Example: throttle 1.25 gives volume 0.44 + 0.06 * 0.5 = 0.47. Throttle 0.5 gives
            // pitch 0.9 + 0.25 * 0.5 = 1.025.
            return fly + (boost - fly) * (t - 1f) / (MotorMaxThrottle - 1f);
        }

        private static float Clamp(float value, float limit)
        {
            // Expects limit to be zero or more.
            return Math.Max(-limit, Math.Min(limit, value));
        }
    }
}

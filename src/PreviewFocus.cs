namespace UtilityDrone
{
    // The camera angles for each stop of the preview tour, each entry a key
    // frame the camera glides between.
    internal static class PreviewFocus
    {
        internal const float HomeYaw = -30;
        internal const float HomePitch = 20;
        internal const float Zoom = 0.62f;
        internal const float Shift = 0.6f;
        internal const float Speed = 8f;
        /// <summary>
        /// Yaws and Pitches pair up by slot and must keep the same length; Count reads Yaws.
        /// </summary>
        private static readonly float[] Yaws = { HomeYaw, HomeYaw, -20, 70, -70, 160 };
        private static readonly float[] Pitches = { 55, -50, 12, 12, 12, 25 };

        internal static int Count { get { return Yaws.Length; } }

        /// <summary>
        /// Slots outside the table fall back to the home angle, as Pitch does.
        /// </summary>
        internal static float Yaw(int slot)
        {
            return slot >= 0 && slot < Yaws.Length ? Yaws[slot] : HomeYaw;
        }

        internal static float Pitch(int slot)
        {
            return slot >= 0 && slot < Pitches.Length ? Pitches[slot] : HomePitch;
        }

        // How far to step towards the target angle: a fixed share of the remaining
        // distance per tick, fast at first and gentle on the way in, frame-rate
        // independent. The step is capped so a long pause between hops cannot
        // launch the camera around the drone.
        internal static float Ease(float seconds)
        {
            // Example: 0.05 s gives 1 - e^-0.4, about 0.33 of the way; anything over 0.1 s steps
            // about 0.55, and a negative time none.
            return 1f - (float)System.Math.Exp(-Speed * System.Math.Max(0f, System.Math.Min(seconds, 0.1f)));
        }

        // The shortest way from one heading to another, turning at most half a
        // circle.
        internal static float Turn(float from, float to)
        {
            // C# % keeps the sign, so 350 to 10 gives -340, corrected to +20.
            float turn = (to - from) % 360f;
            if (turn > 180f) turn -= 360f;
            else if (turn < -180f) turn += 360f;
            return turn;
        }
    }
}

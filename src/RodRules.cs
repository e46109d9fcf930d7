namespace UtilityDrone {
    /// <summary>Pure rules behind the chassis lightning rod: when a strike charges the drone and the rod's dimensions.</summary>
    internal static class RodRules {
        /// <summary>Module that fits the rod.</summary>
        internal const int Mode = 19;
        /// <summary>How close a strike has to land to count as catching the rod.</summary>
        internal const float Radius = 40f;
        internal const int Event = 51;
        internal const string Struck = "Lightning strike! The rod charged the battery to full.";
        /// <summary>How long the spike keeps the bolt's glow after a catch.</summary>
        internal const float GlowSeconds = 1.5f;

        // Placement and dimensions in drone-local space.
        internal const float X = 0.013f, Y = 0.322f, Z = 0.017f;
        internal const float BaseRadius = 0.04f, BaseHeight = 0.022f;
        internal const float InsulatorRadius = 0.022f, InsulatorHeight = 0.05f;
        internal const int Sheds = 3;
        internal const float SpikeRadius = 0.0075f, SpikeHeight = 0.34f;
        /// <summary>
        /// TipY is this stack's height: 0.322 + 0.022 + 0.05 + 0.34 + 0.045 = 0.779. Keep it in
        /// step with these values.
        /// </summary>
        internal const float TipHeight = 0.045f;
        /// <summary>Top of the tip.</summary>
        internal const float TipY = 0.779f;
        internal const string SpikeName = "Lightning rod spike";
        // Copper tint.
        internal const float Red = 0.80f, Green = 0.45f, Blue = 0.22f;

        /// <summary>
        /// Whether a strike should charge the drone: the rod only counts while it is fitted,
        /// deployed, undocked, outdoors, not rebuilding and with the modules on.
        /// </summary>
        internal static bool Catches(bool fitted, bool deployed, bool docked, bool inside, float rebuild, bool modulesOff) =>
            fitted && deployed && !docked && !inside && !(rebuild > 0f) && !modulesOff;

        /// <summary>Whether a stored strike position is close enough to the drone to have caught the rod.</summary>
        internal static bool InRadius(float distance) => Rules.Finite(distance) && distance >= 0f && distance <= Radius;
    }
}

/*
 * Holds the kit's constants (texts, price bounds, model and hold-pose sizes) and pure helpers for
 * price limits, the hold-to-use timer, its progress, and whether the drone needs maintenance.
 */
using System;
namespace UtilityDrone
{
    internal static class MaintenanceRules
    {
        internal const string ItemName = "Maintenance Kit", UseTip = "Repair and heal drone : [Hold E]",
            Prompt = "Repair and heal drone : [Hold E]", Done = "Drone maintained: full battery and health.",
            NotNeeded = "The drone doesn't need maintenance.", HoldKit = "Hold the maintenance kit to maintain the drone.",
            MoveCloser = "Move closer to the drone to maintain it.";
        internal const int ItemId = 847296, DefaultPrice = 150, MinPrice = 10, MaxPrice = 1000, Event = 50;
        internal const float Weight = 1.05f, HoldSeconds = 5f, Width = .32f, Height = .17f,
            Depth = .15f, LidHeight = .04f, HandleWidth = .14f, HandleHeight = .04f, HandleThick = .018f,
            Red = .93f, Green = .42f, Blue = .05f, HoldX = -.125f, HoldY = 0, HoldZ = 0,
            HoldPitch = 90, HoldYaw = 90, HoldRoll = 0;
        internal static int Price = DefaultPrice;
        internal static bool ValidPrice(int price) => price >= MinPrice && price <= MaxPrice;
        internal static int ClampPrice(int price) => Math.Max(MinPrice, Math.Min(MaxPrice, price));
        /// <summary>
        /// Adds seconds while pressed, for example held 4.9 plus 0.2 gives 5.1; releasing, or a
        /// non-finite or non-positive step, resets the timer to 0.
        /// </summary>
        internal static float Hold(float held, bool pressed, float seconds) =>
            pressed && Rules.Finite(seconds) && seconds > 0 ? held + seconds : 0;
        /// <summary>
        /// Divides by HoldSeconds, for example 2.5 seconds gives 0.5, before MeterFraction.
        /// </summary>
        internal static float Progress(float held) => Rules.MeterFraction(held / HoldSeconds);
        /// <summary>
        /// Non-finite values count as needing maintenance; health is checked only when healthOn is
        /// set.
        /// </summary>
        internal static bool Needed(float charge, float health, bool healthOn) =>
            !Rules.Finite(charge) || charge < .995f || (healthOn && (!Rules.Finite(health) || health < 99.99f));
        /// <summary>
        /// True only for the three refusal messages, not for Done or Prompt.
        /// </summary>
        internal static bool Failure(string text) =>
            text == NotNeeded || text == HoldKit || text == MoveCloser;
    }
}

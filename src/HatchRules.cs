using System;

namespace UtilityDrone
{
    // The hatch door's dimensions and timing, kept free of game classes so the
    // dotnet test project can run them. Geometry is in hull units.
    internal static class HatchRules
    {
        // Supply boxes the bay holds.
        internal const int Capacity = 32;

        // Held on the open prompt before one box comes out.
        internal const float HoldSeconds = 0.5f;

        // How close a drone may be for its prompt to exist at all.
        internal const float Reach = 3f;

        // Seconds between one drop and the next.
        internal const float Cooldown = 1f;

        // Game sound numbers.
        internal const int OpenEvent = 28;
        internal const int DropEvent = 29;

        // The door: a plate centred here, on the panel's front, across the
        // width and height the panel leaves over its own rim.
        internal const float CentreY = 0.4f;
        internal const float FaceZ = 0.494f;
        internal const float Width = 0.62f;
        internal const float Height = 0.44f;

        // The hinge: along the bottom edge of the hole, so the door falls
        // down and out.
        internal const float HingeY = 0.18f;
        internal const float HingeZ = 0.498f;

        // The interact trigger's depth ahead of the hinge, past the panel's
        // rim so the front face reads first.
        internal const float TriggerZ = 0.53f;
        internal const float TriggerDepth = 0.06f;

        // Fully open, and how long the door takes to get there, stays, and
        // closes again.
        internal const float OpenAngle = 80f;
        internal const float OpenSeconds = 0.25f;
        internal const float HoldOpenSeconds = 1.1f;
        internal const float CloseSeconds = 0.45f;

        // Where the boxes land. Three abreast and three deep on a 0.3 grid;
        // every other layer is shifted half a step.
        internal const float DropForward = 0.9f;
        internal const float DropSpacing = 0.3f;
        internal const float DropHeight = 0.35f;
        internal const int DropColumns = 3;

        // The lamp above the door: 0.08 wide, 0.02 tall.
        internal const float LightY = 0.642f;
        internal const float LightWidth = 0.08f;
        internal const float LightHeight = 0.02f;

        // The lamp blinks with this period while boxes are stored.
        internal const float BlinkSeconds = 0.8f;

        // How bright the lamp glows.
        internal const float LampGlow = 8f;

        // The drop's own light: how far it reaches and how bright it is.
        internal const float GlowRange = 1.6f;
        internal const float GlowIntensity = 4f;

        // One turn about the world up axis every this many seconds.
        internal const float SwingSeconds = 1.8f;

        // Rows of boxes on each layer.
        internal const int DropRows = 3;

        // The panel's front rim, from the hull's centre.
        private const float Half = 0.49f;

        // Only the hull stores boxes; the flying shell does not.
        internal static bool Stores(bool shell)
        {
            return !shell;
        }

        // Lit for the first half of each blink while boxes are stored.
        internal static bool LightOn(int stored, float time)
        {
            return stored > 0 && Rules.Finite(time)
                && time - (float)Math.Floor(time / BlinkSeconds) * BlinkSeconds < BlinkSeconds / 2f;
        }

        internal static int Room(int stored)
        {
            // A negative count is treated as empty, and overfilling gives 0 rather than a negative
            // room.
            return Math.Max(0, Capacity - Math.Max(0, stored));
        }

        // The door's angle `since` seconds after it started opening: swings
        // open, holds, then swings shut.
        internal static float Angle(float since)
        {
            // Written as a negated comparison so that NaN fails it and returns a closed door.
            if (!(since >= 0f)) return 0f;
            // Timeline: opening runs 0..0.25 s, open holds until 1.35 s, closing runs until 1.8 s,
            // then shut. Example: 0.125 s gives smoothstep 0.5, which is 40 degrees.
            if (since < OpenSeconds) return OpenAngle * Smooth(since / OpenSeconds);
            since -= OpenSeconds;
            if (since < HoldOpenSeconds) return OpenAngle;
            since -= HoldOpenSeconds;
            if (!(since < CloseSeconds)) return 0f;
            return OpenAngle * (1f - Smooth(since / CloseSeconds));
        }

        private static float Smooth(float t)
        {
            return t * t * (3f - 2f * t);
        }

        // Where the box with this index lands, ahead of the panel.
        internal static void DropPoint(int index, out float x, out float z)
        {
            // A negative index lands where index 0 does.
            index = Math.Max(0, index);
            int column = index % DropColumns;
            int row = index / DropColumns % DropRows;
            // Each layer holds nine boxes. Odd layers shift half a step in both x and z, and the
            // pattern repeats every two layers, so index 18 lands on index 0's spot. Example:
            // index 10 is column 1, row 0, layer 1, giving x = 0.15 and z = 0.49 + 0.9 + 0.15 =
            // 1.54.
            float stagger = index / (DropColumns * DropRows) % 2 == 1 ? DropSpacing / 2f : 0f;
            x = (column - 1f) * DropSpacing + stagger;
            z = Half + DropForward + row * DropSpacing + stagger;
        }
    }
}

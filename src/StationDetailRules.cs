/*
 * Builds the station's procedural trim as a flat list of Detail records around a body box 0.98
 * wide and deep. Each record is a box or cylinder with a name, shape, material kind, position,
 * size and three angles. Build fills one list in a fixed order. All and Hatch each run Build on
 * first access, keep only the parts OnHatch rejects or accepts, and cache the result. Stretch is a
 * linear remap that StationModel applies to landing-guide vertices, and most placements add small
 * offsets to Half so each layer sits just outside the one beneath it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UtilityDrone
{
    using Detail = DetailRules.Detail;

    internal static class StationDetailRules
    {
        internal const float Half = 0.49f;          // half-width/half-depth of the body box
        internal const float Top = 1.369f;
        internal const float Floor = 0f;
        internal const float TopClearance = 1.39f;
        internal const float FootHalf = 0.045f;

        internal static readonly float[] FootX = new[] { -0.39f, 0.39f };
        internal static readonly float[] FootZ = new[] { 0.35f, -0.43f };
        internal const float GuideBack = -0.485f;
        internal const float GuideInner = 0.34f;
        internal const float PostX = 0.305f;
        internal const float BlockBottom = 1.157f;
        internal const float BarBottom = 1.611f;
        internal const float RearFace = -0.598f;
        internal const float BoundsHalfX = 0.52f;
        internal const float BoundsFront = 0.56f;
        internal const float BoundsBack = -0.62f;

        /// <summary>
        /// Tablet dock layout for SideControlPortal: Y is the plate centre height, the shelf hangs
        /// HalfHeight below it (0.95 - 0.17 = 0.78), and the clips sit HalfWidth plus 0.006 to
        /// either side of Z.
        /// </summary>
        internal const float TabletDockY = 0.95f;
        internal const float TabletDockZ = 0.0f;
        internal const float TabletDockHalfWidth = 0.24f;
        internal const float TabletDockHalfHeight = 0.17f;
        internal const float TabletDockPlate = 0.004f;

        /// <summary>
        /// Caches for All and Hatch, filled on first read and never rebuilt afterwards.
        /// </summary>
        private static Detail[] all;
        private static Detail[] hatch;

        /// <summary>
        /// Linear remap that moves `from` onto `to` while `fixedEnd` stays where it is; e.g. value
        /// 0.2, from 0, fixedEnd 1, to -0.5 gives -0.5 + 0.2 * 1.5 / 1 = -0.2.
        /// </summary>
        internal static float Stretch(float value, float from, float fixedEnd, float to)
        {
            // When from and fixedEnd coincide the span is zero and the division would blow up, so
            // the value passes through unchanged.
            return Math.Abs(fixedEnd - from) < 0.000001f ? value : to + (value - from) * (fixedEnd - to) / (fixedEnd - from);
        }

        // Splits the rule list in two: hatch details ride the hinged maintenance hatch, the rest stay on the body
        internal static Detail[] All { get { return all ?? (all = Build().Where(d => !OnHatch(d)).ToArray()); } }

        /// <summary>
        /// Runs Build again rather than sharing All's pass; because the filters are exact
        /// opposites, the two arrays together hold every built part once.
        /// </summary>
        internal static Detail[] Hatch { get { return hatch ?? (hatch = Build().Where(OnHatch).ToArray()); } }

        // Parts named "Front hatch ..." are the hatch panel, its handle and vent; everything else is body
        internal static bool OnHatch(Detail d)
        {
            // Ordinal prefix match, so case matters; "Hatch opening" and the hatch screws, which
            // are named "Station screw", stay on the body.
            return d.Name.StartsWith("Front hatch", StringComparison.Ordinal);
        }

        /// <summary>
        /// Adds parts face by face: corners and top trim, kick bands, front hatch and controls,
        /// both sides, rear fans and power inlet, rear unit, contact bar cables, post plates, and
        /// top bolts and lights. Each call appends one part, so the array order follows the call
        /// order.
        /// </summary>
        private static Detail[] Build()
        {
            var list = new List<Detail>();
            // Four corners come from the sign pairs, and each part is pulled inward from Half;
            // e.g. a guard sits at ±(0.49 - 0.006) = ±0.484.
            foreach (var x in new[] { -1f, 1f }) foreach (var z in new[] { -1f, 1f })
            {
                Add("Edge guard", DetailRules.Box, DetailRules.Metal, x * (Half - 0.006f), 0.6845f, z * (Half - 0.006f), 0.03f, 1.359f, 0.03f, 0f, 0f, 0f, list);
                Add("Top corner cap", DetailRules.Box, DetailRules.Metal, x * (Half - 0.024f), 1.377f, z * (Half - 0.024f), 0.062f, 0.016f, 0.062f, 0f, 0f, 0f, list);
            }
            // Front and back trims differ in depth and inset (0.028 at 0.483 versus 0.02 at
            // -0.487), so they are added separately rather than in a loop.
            Add("Top edge trim", DetailRules.Box, DetailRules.Metal, 0f, 1.373f, Half - 0.007f, 0.91f, 0.014f, 0.028f, 0f, 0f, 0f, list);
            Add("Top edge trim", DetailRules.Box, DetailRules.Metal, 0f, 1.373f, -(Half - 0.003f), 0.91f, 0.014f, 0.02f, 0f, 0f, 0f, list);
            foreach (var x in new[] { -(Half - 0.007f), Half - 0.007f })
                Add("Top edge trim", DetailRules.Box, DetailRules.Metal, x, 1.373f, 0f, 0.028f, 0.014f, 0.91f, 0f, 0f, 0f, list);
            // Rubber bands sit 0.006 outside Half on all four faces, centred 0.03 above Floor.
            foreach (var z in new[] { -(Half + 0.006f), Half + 0.006f })
                Add("Kick band", DetailRules.Box, DetailRules.Rubber, 0f, Floor + 0.03f, z, 0.94f, 0.06f, 0.012f, 0f, 0f, 0f, list);
            foreach (var x in new[] { -(Half + 0.006f), Half + 0.006f })
                Add("Kick band", DetailRules.Box, DetailRules.Rubber, x, Floor + 0.03f, 0f, 0.012f, 0.06f, 0.94f, 0f, 0f, 0f, list);

            // Front-face parts step outward from Half by small amounts (0.0005 opening, 0.004
            // hatch, 0.0085 vent, 0.011 slats, 0.026 handle), so each sits in front of the layer
            // it covers.
            Add("Hatch opening", DetailRules.Box, DetailRules.Rubber, 0f, 0.4f, Half + 0.0005f, 0.58f, 0.4f, 0.003f, 0f, 0f, 0f, list);
            Add("Front hatch", DetailRules.Box, DetailRules.Body, 0f, HatchRules.CentreY, Half + 0.004f, HatchRules.Width, HatchRules.Height, 0.008f, 0f, 0f, 0f, list);
            // Four hatch screws at x ±0.285 and y 0.205 and 0.595, all named Station screw and so
            // kept on the body.
            foreach (var x in new[] { -0.285f, 0.285f }) foreach (var y in new[] { 0.205f, 0.595f })
                FaceScrew(x, y, Half + 0.0095f, list);
            Add("Front hatch vent", DetailRules.Box, DetailRules.Rubber, 0f, 0.33f, Half + 0.0085f,
                0.40f, TabletDockHalfHeight, 0.004f, 0f, 0f, 0f, list);
            // Six slats at y 0.265, 0.291, up to 0.395, each tilted 20 about X.
            for (var i = 0; i < 6; i++)
                Add("Front hatch vent slat", DetailRules.Box, DetailRules.Metal, 0f, 0.265f + 0.026f * i, Half + 0.011f,
                    0.38f, 0.012f, 0.008f, 20f, 0f, 0f, list);
            Add("Front hatch handle", DetailRules.Box, DetailRules.Metal, 0f, 0.54f, Half + 0.026f, 0.26f, 0.022f, 0.02f, 0f, 0f, 0f, list);
            foreach (var x in new[] { -0.11f, 0.11f })
                Add("Front hatch handle post", DetailRules.Box, DetailRules.Metal, x, 0.54f, Half + 0.015f, 0.02f, 0.02f, 0.024f, 0f, 0f, 0f, list);
            Add("Hazard label", DetailRules.Box, DetailRules.Hazard, -0.18f, 0.69f, Half + 0.0025f, 0.16f, 0.05f, 0.004f, 0f, 0f, 0f, list);
            // Three stripes at x -0.225, -0.18 and -0.135 across the label, each turned 45 about
            // Z.
            foreach (var offset in new[] { -0.045f, 0f, 0.045f })
                Add("Hazard stripe", DetailRules.Box, DetailRules.Rubber, -0.18f + offset, 0.69f, Half + 0.0045f,
                    0.014f, 0.068f, 0.002f, 0f, 0f, 45f, list);
            Add("Power light", DetailRules.Box, DetailRules.GreenLight, 0.13f, 0.69f, Half + 0.0035f, 0.022f, 0.012f, 0.006f, 0f, 0f, 0f, list);
            Add("Fault light", DetailRules.Box, DetailRules.Infrared, TabletDockHalfHeight, 0.69f, Half + 0.0035f,
                0.022f, 0.012f, 0.006f, 0f, 0f, 0f, list);
            // Cylinder turned 90 about X so its round face points forward, as in FaceScrew; the
            // slot sits 0.0075 further out.
            Add("Key switch", DetailRules.Cylinder, DetailRules.Metal, 0.235f, 0.69f, Half + 0.007f, 0.032f, 0.014f, 0.032f, 90f, 0f, 0f, list);
            Add("Key slot", DetailRules.Box, DetailRules.Rubber, 0.235f, 0.69f, Half + 0.0145f, 0.004f, 0.016f, 0.002f, 0f, 0f, 0f, list);

            // Four more screws at z 0.533, further forward than the front-face layers above.
            foreach (var x in new[] { -0.307f, 0.307f })
                foreach (var y in new[] { 0.757f, 1.171f })
                    FaceScrew(x, y, 0.533f, list);

            // side -1 builds the negative-X wall and +1 the positive one; every offset multiplied
            // by side pushes outward from x = side * Half.
            foreach (var side in new[] { -1f, 1f })
            {
                var x = side * Half;
                // Only the positive-X wall gets the vent and only the negative-X wall gets the
                // tablet dock; both then receive the same panel, screws, grab handle and ID plate.
                if (side > 0)
                {
                    const float ventX = Half + 0.002f;
                    Add("Side vent", DetailRules.Box, DetailRules.Rubber, ventX, TabletDockY, 0f, 0.004f, 0.3f, 0.5f, 0f, 0f, 0f, list);
                    // Eight slats from y 0.826 to 1.071 in 0.035 steps, 0.003 outside the vent
                    // backing.
                    for (var i = 0; i < 8; i++)
                        Add("Side vent slat", DetailRules.Box, DetailRules.Metal, ventX + 0.003f * side, 0.826f + 0.035f * i, 0f,
                            0.008f, 0.014f, 0.46f, 0f, 0f, 20f * side, list);
                }
                else
                {
                    SideControlPortal(x, list);
                }
                Add("Side panel", DetailRules.Box, DetailRules.Body, x + 0.004f * side, 0.38f, 0f, 0.008f, 0.5f, 0.7f, 0f, 0f, 0f, list);
                foreach (var y in new[] { 0.15f, 0.61f })
                    foreach (var z in new[] { -0.325f, 0.325f })
                        SideScrew(x + 0.0085f * side, y, z, list);

                Add("Grab handle recess", DetailRules.Box, DetailRules.Rubber, x + 0.0085f * side, BoundsHalfX, 0f, 0.002f, 0.06f, 0.22f, 0f, 0f, 0f, list);
                Add("Grab handle", DetailRules.Box, DetailRules.Metal, x + 0.021f * side, BoundsHalfX, 0f, 0.016f, 0.02f, 0.18f, 0f, 0f, 0f, list);
                foreach (var z in new[] { -0.08f, 0.08f })
                    Add("Grab handle post", DetailRules.Box, DetailRules.Metal, x + 0.013f * side, BoundsHalfX, z, 0.014f, 0.016f, 0.016f, 0f, 0f, 0f, list);

                Add("ID plate", DetailRules.Box, DetailRules.Plastic, x + 0.002f * side, 1.2f, 0.25f, 0.004f, 0.05f, 0.12f, 0f, 0f, 0f, list);
                Add("ID plate stripe", DetailRules.Box, DetailRules.Hazard, x + 0.0045f * side, 1.2f, 0.205f, 0.002f, 0.05f, 0.02f, 0f, 0f, 0f, list);
            }

            // Two rear fans at x ±0.21; the ring, well, crossed guards and hub each step further
            // behind the back face, from 0.0025 to 0.009 past Half.
            foreach (var x in new[] { -0.21f, 0.21f })
            {
                Add("Fan ring", DetailRules.Cylinder, DetailRules.Metal, x, 0.8f, -(Half + 0.0025f), 0.28f, 0.005f, 0.28f, 90f, 0f, 0f, list);
                Add("Fan well", DetailRules.Cylinder, DetailRules.Rubber, x, 0.8f, -(Half + 0.0045f), 0.25f, 0.006f, 0.25f, 90f, 0f, 0f, list);
                foreach (var tilt in new[] { 45f, -45f })
                    Add("Fan guard", DetailRules.Box, DetailRules.Metal, x, 0.8f, -(Half + 0.0085f), 0.25f, 0.01f, 0.006f, 0f, 0f, tilt, list);
                Add("Fan hub", DetailRules.Cylinder, DetailRules.Chassis, x, 0.8f, -(Half + 0.009f), 0.06f, 0.006f, 0.06f, 90f, 0f, 0f, list);
            }

            Add("Back panel", DetailRules.Box, DetailRules.Body, -0.12f, 0.3f, -(Half + 0.004f), 0.5f, 0.3f, 0.008f, 0f, 0f, 0f, list);
            // Screw X values -0.345 and 0.105 are the back panel's centre of -0.12 plus or minus
            // 0.225.
            foreach (var x in new[] { -0.345f, 0.105f })
                foreach (var y in new[] { 0.175f, 0.425f })
                    FaceScrew(x, y, -(Half + 0.0095f), list);

            // Power inlet group at x 0.3 on the back: box, label and light on its outer face, then
            // a gland and a 0.224-tall cable centred at 0.112, ending in a foot.
            Add("Power inlet box", DetailRules.Box, DetailRules.Chassis, 0.3f, 0.3f, -(Half + 0.02f), 0.14f, 0.12f, 0.04f, 0f, 0f, 0f, list);
            Add("Power inlet label", DetailRules.Box, DetailRules.Hazard, 0.3f, 0.325f, -(Half + 0.0415f), 0.1f, 0.03f, 0.003f, 0f, 0f, 0f, list);
            Add("Power inlet light", DetailRules.Box, DetailRules.GreenLight, 0.3f, 0.275f, -(Half + 0.0415f), 0.02f, 0.01f, 0.004f, 0f, 0f, 0f, list);
            Add("Power cable gland", DetailRules.Cylinder, DetailRules.Metal, 0.3f, 0.232f, -(Half + 0.025f), 0.034f, 0.016f, 0.034f, 0f, 0f, 0f, list);
            Add("Power cable", DetailRules.Cylinder, DetailRules.Rubber, 0.3f, 0.112f, -(Half + 0.025f), 0.026f, 0.224f, 0.026f, 0f, 0f, 0f, list);
            Add("Power cable foot", DetailRules.Box, DetailRules.Rubber, 0.3f, Floor + 0.008f, -(Half + 0.045f), 0.03f, 0.016f, 0.06f, 0f, 0f, 0f, list);

            // Rear unit vent at z -0.6 behind the body, with four slats from y 1.218 to 1.308
            // tilted -20.
            Add("Rear unit vent", DetailRules.Box, DetailRules.Rubber, 0f, 1.263f, -0.6f, 0.5f, 0.12f, 0.004f, 0f, 0f, 0f, list);
            for (var i = 0; i < 4; i++)
                Add("Rear unit vent slat", DetailRules.Box, DetailRules.Metal, 0f, 1.218f + 0.03f * i, -0.603f, 0.48f, 0.014f, 0.008f, -20f, 0f, 0f, list);

            // Each cable is centred at 1.49, with clamps 0.109 to either side at 1.381 and 1.599.
            foreach (var x in new[] { -0.19f, 0.19f })
            {
                Add("Contact bar cable", DetailRules.Cylinder, DetailRules.Rubber, x, 1.49f, -0.585f, 0.028f, 0.242f, 0.028f, 0f, 0f, 0f, list);
                foreach (var y in new[] { 1.381f, 1.599f })
                    Add("Contact bar cable clamp", DetailRules.Cylinder, DetailRules.Metal, x, y, -0.585f, 0.036f, 0.014f, 0.036f, 0f, 0f, 0f, list);
            }

            // Hazard plates on the outer faces of the posts at x ±0.333, each with three 45-degree
            // stripes along Z and a ready light above.
            foreach (var side in new[] { -1f, 1f })
            {
                var x = side * 0.333f;
                Add("Post hazard plate", DetailRules.Box, DetailRules.Hazard, x + 0.002f * side, 1.44f, -0.51f, 0.004f, 0.1f, 0.16f, 0f, 0f, 0f, list);
                foreach (var z in new[] { -0.555f, -0.51f, -0.465f })
                    Add("Post hazard stripe", DetailRules.Box, DetailRules.Rubber, x + 0.0045f * side, 1.44f, z, 0.002f, 0.014f, 0.068f, 45f, 0f, 0f, list);
                Add("Post ready light", DetailRules.Box, DetailRules.GreenLight, x + 0.003f * side, 1.56f, -0.51f, 0.006f, 0.036f, 0.02f, 0f, 0f, 0f, list);
            }

            // Six bolts in two rows at x ±0.4, with three positions along Z in each row.
            foreach (var x in new[] { -0.4f, 0.4f })
                foreach (var z in new[] { 0.44f, 0.1f, -0.25f })
                    Add("Landing guide bolt", DetailRules.Cylinder, DetailRules.Metal, x, 1.3865f, z, 0.02f, 0.004f, 0.02f, 0f, 0f, 0f, list);
            // Five lights spaced 0.12 apart from x -0.24 to 0.24.
            for (var i = 0; i < 5; i++)
                Add("Landing light", DetailRules.Box, DetailRules.GreenLight, -0.24f + 0.12f * i, 1.3720f, 0.45f, 0.030f, 0.006f, 0.012f, 0f, 0f, 0f, list);

            return list.ToArray();
        }

        /// <summary>
        /// Packs arguments into a Detail in the order name, shape, kind, position, size, angles;
        /// the final constructor argument is always null here.
        /// </summary>
        private static void Add(string name, int shape, int kind, float x, float y, float z, float sx, float sy, float sz,
            float tx, float ty, float tz, List<Detail> list)
        {
            list.Add(new Detail(name, shape, kind, x, y, z, sx, sy, sz, tx, ty, tz, null));
        }

        // Screw head facing along Z (front and back faces).
        private static void FaceScrew(float x, float y, float z, List<Detail> list)
        {
            Add("Station screw", DetailRules.Cylinder, DetailRules.Metal, x, y, z, 0.016f, 0.006f, 0.016f, 90f, 0f, 0f, list);
        }

        // Screw head facing along X (side faces).
        private static void SideScrew(float x, float y, float z, List<Detail> list)
        {
            Add("Station screw", DetailRules.Cylinder, DetailRules.Metal, x, y, z, 0.016f, 0.006f, 0.016f, 0f, 0f, 90f, list);
        }

        // Tablet dock on the west wall: a plate with a shelf, lip, charge light and two side clips.
        private static void SideControlPortal(float face, List<Detail> list)
        {
            // face is the wall's X (-0.49 from Build); every X here subtracts from it, which moves
            // parts outward only on the negative-X wall.
            var y = TabletDockY;
            // Shelf reference height 0.95 - 0.17 = 0.78; the shelf centre sits 0.012 below it and
            // the lip 0.026 below.
            var shelfY = y - TabletDockHalfHeight;
            Add("Tablet dock plate", DetailRules.Box, DetailRules.Rubber, face - 0.002f, y, TabletDockZ, TabletDockPlate, 0.38f, 0.53f, 0f, 0f, 0f, list);
            Add("Tablet dock shelf", DetailRules.Box, DetailRules.Metal, face - 0.014f, shelfY - 0.012f, TabletDockZ, 0.028f, 0.024f, 0.52f, 0f, 0f, 0f, list);
            Add("Tablet dock shelf lip", DetailRules.Box, DetailRules.Chassis, face - 0.014f, shelfY - 0.026f, TabletDockZ, 0.024f, 0.006f, 0.5f, 0f, 0f, 0f, list);
            Add("Tablet dock charge light", DetailRules.Box, DetailRules.GreenLight, face - 0.0285f, shelfY - 0.012f, 0.19f, 0.002f, 0.01f, 0.04f, 0f, 0f, 0f, list);
            // Clips straddle the tablet at z ±0.246, just outside the 0.24 half-width.
            foreach (var side in new[] { -1f, 1f })
                Add("Tablet dock clip", DetailRules.Box, DetailRules.Metal, face - 0.014f, y, TabletDockZ + side * (TabletDockHalfWidth + 0.006f),
                    0.028f, 0.1f, 0.01f, 0f, 0f, 0f, list);
            // Two screws above the plate, at x = face - 0.004 - 0.003, y = 0.95 + 0.17 + 0.008 =
            // 1.128 and z ±0.25.
            foreach (var side in new[] { -1f, 1f })
                SideScrew(face - TabletDockPlate - 0.003f, y + TabletDockHalfHeight + 0.008f, TabletDockZ + side * 0.25f, list);
        }
    }
}

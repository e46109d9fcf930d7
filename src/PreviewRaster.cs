/*
 * Renders the drone preview in software into an RGBA byte buffer with a depth buffer, and records
 * for each pixel the slot it was drawn for, so a point on the picture can be mapped back to a part
 * of the drone. Render clears the buffers and rotates each visible part's vertices by yaw and then
 * pitch. It projects them in perspective from a camera a fixed number of radii from the centre,
 * shades them from their normals and fills each triangle. Shrink then builds the half-size Smooth
 * copy, and Tint recolours one slot on either picture. SlotAt and Project map between picture
 * fractions, slots and model points.
 */
using System;
using System.Collections.Generic;

namespace UtilityDrone
{
    // A small software renderer for the drone preview.
    internal sealed class PreviewRaster
    {
        /// <summary>
        /// Direction of the light used by Shade, in camera space with x to the right of the
        /// picture, y up and z towards the viewer. Tint reuses LightZ as a brightness factor.
        /// </summary>
        private const float LightX = -0.42f;
        private const float LightY = 0.72f;
        private const float LightZ = 0.55f;

        // Camera distance in body radii.
        private const float Distance = 3.5f;

        /// <summary>
        /// Pixels holds four bytes per pixel, with rows running from the bottom of the picture up.
        /// Alpha is 255 wherever a triangle was drawn and 0 elsewhere.
        /// </summary>
        internal readonly int Width;
        internal readonly int Height;
        internal readonly byte[] Pixels;
        // The same picture at half size, each pixel the average of the drawn
        // pixels among the four it covers.
        internal readonly byte[] Smooth;
        /// <summary>
        /// The nearest surface's 1/distance for each pixel. A larger value is nearer, and the
        /// cleared value 0 lets any surface in front of the camera win.
        /// </summary>
        private readonly float[] depth;
        // Which slot a pixel was drawn for, plus one so the backdrop reads as zero.
        private readonly byte[] slots;

        // An emphasised slot is drawn 70 percent of the way towards red rather
        // than overwritten.
        private const float HighlightShare = 0.7f;
        private const byte HighlightRed = 235;
        private const byte HighlightGreen = 32;
        private const byte HighlightBlue = 24;

        /// <summary>
        /// A square raster.
        /// </summary>
        internal PreviewRaster(int size) : this(size, size) { }

        // The slot to draw in red, or -1 for none.
        internal int Highlight = -1;
        // The colours of the part being drawn, plain and highlighted.
        private byte drawRed;
        private byte drawGreen;
        private byte drawBlue;
        private byte litRed;
        private byte litGreen;
        private byte litBlue;
        /// <summary>
        /// Optional boxes of six floats each, the minimum x, y, z and then the maximum x, y, z, in
        /// model space. For a part with Slot -1, each pixel takes the index of the first box that
        /// holds its interpolated point.
        /// </summary>
        internal float[] Sections;
        /// <summary>
        /// Reusable output of Tint, reallocated only when the picture size changes, so each call
        /// overwrites the array returned by the previous one.
        /// </summary>
        private byte[] tinted;
        /// <summary>
        /// Scratch values for each vertex of the current part: screen position, 1/depth and light.
        /// Grow replaces these arrays when a part has more vertices than they hold.
        /// </summary>
        private float[] screenX = new float[512];
        private float[] screenY = new float[512];
        private float[] inverseZ = new float[512];
        private float[] shade = new float[512];

        /// <summary>
        /// Smooth uses whole halves of width and height, so an odd size leaves the last column or
        /// row out of the half-size copy.
        /// </summary>
        internal PreviewRaster(int width, int height)
        {
            Width = width;
            Height = height;
            Pixels = new byte[width * height * 4];
            Smooth = new byte[(width / 2) * (height / 2) * 4];
            depth = new float[width * height];
            slots = new byte[width * height];
        }

        internal float Aspect { get { return (float)Width / Height; } }

        // The slot a pixel belongs to, or -1.
        internal int SlotAt(float across, float up)
        {
            // across and up run from 0 to 1 from the left and the bottom. Anything outside that
            // range, including exactly 1, gives -1.
            if (across < 0 || across >= 1 || up < 0 || up >= 1) return -1;
            // The stored value is slot + 1, so a backdrop pixel and a pixel drawn with no section
            // both come back as -1.
            return slots[(int)(up * Height) * Width + (int)(across * Width)] - 1;
        }

        // The picture with a slot's pixels moved a share of the way towards red,
        // pixel for pixel.
        internal byte[] Tint(int slot, bool smooth)
        {
            // A negative slot returns the live buffer itself, not a copy.
            byte[] picture = smooth ? Smooth : Pixels;
            if (slot < 0) return picture;
            if (tinted == null || tinted.Length != picture.Length) tinted = new byte[picture.Length];
            Buffer.BlockCopy(picture, 0, tinted, 0, picture.Length);
            byte stamp = (byte)(slot + 1);
            int outputWidth = smooth ? Width / 2 : Width, outputHeight = smooth ? Height / 2 : Height;
            for (int y = 0; y < outputHeight; y++) for (int x = 0; x < outputWidth; x++)
            {
                int marked;
                if (smooth)
                {
                    // Each half-size pixel covers a 2 by 2 block of the full-size slots grid, and
                    // marked counts how many of those four samples were drawn for the slot, from 0
                    // to 4. Two of four give an amount of 0.7 × 2 / 4 = 0.35.
                    int source = (y * 2) * Width + x * 2;
                    marked = (slots[source] == stamp ? 1 : 0) + (slots[source + 1] == stamp ? 1 : 0)
                        + (slots[source + Width] == stamp ? 1 : 0) + (slots[source + Width + 1] == stamp ? 1 : 0);
                }
                else marked = slots[y * Width + x] == stamp ? 4 : 0;
                int offset = (y * outputWidth + x) * 4;
                // Pixels with no marked samples, or with zero alpha, keep their colour.
                if (marked == 0 || tinted[offset + 3] == 0) continue;
                float amount = HighlightShare * marked / 4f;
                byte red = tinted[offset], green = tinted[offset + 1], blue = tinted[offset + 2];
                // The shade already on the pixel, so the focus stays lit like the
                // rest of the part.
                float light = 0.45f + LightZ * System.Math.Max(red, System.Math.Max(green, blue)) / 255f;
                // Example: with all four samples marked the amount is 0.7, and a brightest channel
                // of 255 gives a light of 0.45 + 0.55 = 1.0. A red of 100 then becomes 100 + (235
                // − 100) × 0.7 + 0.5 = 195.
                tinted[offset] = (byte)(red + (HighlightRed * light - red) * amount + 0.5f);
                tinted[offset + 1] = (byte)(green + (HighlightGreen * light - green) * amount + 0.5f);
                tinted[offset + 2] = (byte)(blue + (HighlightBlue * light - blue) * amount + 0.5f);
            }
            return tinted;
        }

        /// <summary>
        /// Moves a channel 70 percent of the way to the highlight value and rounds it, so 100
        /// towards 235 gives 100 + 94.5 + 0.5, which is 195.
        /// </summary>
        private static byte Toward(byte from, byte to)
        {
            return (byte)(from + (to - from) * HighlightShare + 0.5f);
        }

        /// <summary>
        /// The camera orbits the given centre, and radius sets both the camera distance and the
        /// focal scale. yaw and pitch are in degrees: yaw turns about the vertical axis first, then
        /// pitch tilts.
        /// </summary>
        internal void Render(IList<PreviewPart> parts, float centerX, float centerY, float centerZ, float radius, float yaw, float pitch)
        {
            // All three buffers are cleared on each call, so one Render fully replaces the last
            // picture. Smooth is out of date until Shrink runs again.
            Array.Clear(Pixels, 0, Pixels.Length);
            Array.Clear(depth, 0, depth.Length);
            Array.Clear(slots, 0, slots.Length);
            float eye = radius * Distance;
            // Focal is a share of the picture height, so the model fills the same share of the
            // height whatever the width.
            float focal = Height * Focal(radius);
            float cosYaw = (float)Math.Cos(yaw * Math.PI / 180), sinYaw = (float)Math.Sin(yaw * Math.PI / 180);
            float cosPitch = (float)Math.Cos(pitch * Math.PI / 180), sinPitch = (float)Math.Sin(pitch * Math.PI / 180);
            float screenCenterX = Width * 0.5f, screenCenterY = Height * 0.5f;
            for (int part = 0; part < parts.Count; part++)
            {
                PreviewPart current = parts[part];
                if (!current.Visible) continue;
                drawRed = current.Red;
                drawGreen = current.Green;
                drawBlue = current.Blue;
                // The highlighted colour is worked out once per part, since every pixel of a part
                // shares its base colour.
                litRed = Toward(current.Red, HighlightRed);
                litGreen = Toward(current.Green, HighlightGreen);
                litBlue = Toward(current.Blue, HighlightBlue);
                // Positions hold three floats per vertex, and any trailing one or two floats are
                // ignored.
                int vertexCount = current.Positions.Length / 3;
                if (screenX.Length < vertexCount) Grow(vertexCount);
                for (int i = 0; i < vertexCount; i++)
                {
                    float x = current.Positions[i * 3] - centerX, y = current.Positions[i * 3 + 1] - centerY, z = current.Positions[i * 3 + 2] - centerZ;
                    // Yaw rotates about the vertical axis, then pitch tilts about the new
                    // horizontal axis. depth1 grows towards the camera.
                    float x1 = x * cosYaw + z * sinYaw, z1 = z * cosYaw - x * sinYaw;
                    float y1 = y * cosPitch - z1 * sinPitch, depth1 = y * sinPitch + z1 * cosPitch;
                    // The camera sits eye units along the depth axis, so a nearer point gives a
                    // larger 1/(eye − depth1).
                    float inverseDepth = 1 / (eye - depth1);
                    // x is subtracted, so a positive rotated x lands left of centre. y is added,
                    // so rows grow upward, as SlotAt expects.
                    screenX[i] = screenCenterX - focal * x1 * inverseDepth;
                    screenY[i] = screenCenterY + focal * y1 * inverseDepth;
                    inverseZ[i] = inverseDepth;
                    // An unlit part gets flat, full light of 1.
                    if (!current.Lit) shade[i] = 1;
                    else
                    {
                        // Normals go through the same rotation as positions. x is negated for
                        // Shade so it points to the right of the picture, like the light.
                        x = current.Normals[i * 3]; y = current.Normals[i * 3 + 1]; z = current.Normals[i * 3 + 2];
                        x1 = x * cosYaw + z * sinYaw; z1 = z * cosYaw - x * sinYaw;
                        y1 = y * cosPitch - z1 * sinPitch; depth1 = y * sinPitch + z1 * cosPitch;
                        shade[i] = Shade(-x1, y1, depth1);
                    }
                }
                int[] triangles = current.Triangles;
                // Indices are taken three at a time, and a trailing one or two are ignored.
                for (int i = 0; i + 2 < triangles.Length; i += 3) Triangle(triangles[i], triangles[i + 1], triangles[i + 2], current);
            }
        }

        // Where a point lands on the picture, from 0 to 1 across and up; the
        // aspect narrows the horizontal scale for frames that are not square.
        internal static void Project(float x, float y, float z, float centerX, float centerY, float centerZ, float radius,
            float yaw, float pitch, out float across, out float up)
        {
            // An aspect of 1 treats the frame as square.
            Project(x, y, z, centerX, centerY, centerZ, radius, yaw, pitch, 1f, out across, out up);
        }

        internal static void Project(float x, float y, float z, float centerX, float centerY, float centerZ, float radius,
            float yaw, float pitch, float aspect, out float across, out float up)
        {
            x -= centerX; y -= centerY; z -= centerZ;
            float cosYaw = (float)Math.Cos(yaw * Math.PI / 180), sinYaw = (float)Math.Sin(yaw * Math.PI / 180);
            float cosPitch = (float)Math.Cos(pitch * Math.PI / 180), sinPitch = (float)Math.Sin(pitch * Math.PI / 180);
            float x1 = x * cosYaw + z * sinYaw, z1 = z * cosYaw - x * sinYaw;
            float y1 = y * cosPitch - z1 * sinPitch, depth = y * sinPitch + z1 * cosPitch;
            // Uses the same camera as Render, but gives results as fractions of the picture rather
            // than pixels. Focal is per unit of height, and dividing by aspect turns the
            // horizontal offset into a share of the width.
            float inverseDepth = 1 / (radius * Distance - depth);
            float focal = Focal(radius);
            across = 0.5f - focal * x1 * inverseDepth / aspect; up = 0.5f + focal * y1 * inverseDepth;
        }

        // The focal scale for a camera Distance radii from the centre.
        private static float Focal(float radius)
        {
            float eye = radius * Distance;
            // With the eye at 3.5 radii, sqrt(3.5² − 1) = sqrt(11.25) ≈ 3.354 radii, so the scale
            // is 0.52 × 3.354 ≈ 1.744 whatever the radius.
            return 0.52f * (float)Math.Sqrt(eye * eye - radius * radius) / radius;
        }

        // Room for a part with more vertices than the buffers hold.
        private void Grow(int count)
        {
            // The old contents are dropped, since every entry is refilled for the current part
            // right after.
            screenX = new float[count]; screenY = new float[count]; inverseZ = new float[count]; shade = new float[count];
        }

        private static float Shade(float x, float y, float z)
        {
            // The light is a 0.28 floor, plus a sky term that grows as the normal points up, plus
            // a Lambert term against the fixed light, plus a term for facing the viewer. A normal
            // pointing straight up gives 0.28 + 0.3 + 0.72 / 0.9847 ≈ 1.31, and Channel then
            // clamps the colour.
            float dot = (x * LightX + y * LightY + z * LightZ) / 0.9847f;
            float hemisphere = 0.5f + 0.5f * y;
            return 0.28f + 0.3f * hemisphere + 1f * (dot > 0 ? dot : 0) + 0.2f * (z > 0 ? z : 0);
        }

        // The raster's width for a height and the frame's aspect, kept even so
        // the half-size copy loses nothing.
        internal static int PictureWidth(int height, float aspect)
        {
            // Example: a height of 100 at aspect 1.5 gives round(75) × 2 = 150. The result is
            // never less than 2.
            return Math.Max(2, (int)Math.Round(height * aspect * 0.5f) * 2);
        }

        /// <summary>
        /// Run this after Render. A half-size pixel with no drawn samples takes the backdrop
        /// colour.
        /// </summary>
        internal void Shrink(byte backdropRed, byte backdropGreen, byte backdropBlue)
        {
            int halfWidth = Width / 2, halfHeight = Height / 2;
            for (int y = 0; y < halfHeight; y++) for (int x = 0; x < halfWidth; x++)
            {
                int red = 0, green = 0, blue = 0, drawn = 0;
                for (int sample = 0; sample < 4; sample++)
                {
                    // Bit 1 of sample picks the row and bit 0 the column within the 2 by 2 block.
                    int source = ((y * 2 + (sample >> 1)) * Width + x * 2 + (sample & 1)) * 4;
                    if (Pixels[source + 3] == 0) continue;
                    red += Pixels[source];
                    green += Pixels[source + 1];
                    blue += Pixels[source + 2];
                    drawn++;
                }
                int offset = (y * halfWidth + x) * 4;
                // The colour averages only the drawn samples, so an edge pixel with one drawn
                // sample keeps that sample's full colour, and its alpha of 255 / 4 = 63 carries
                // the coverage.
                Smooth[offset] = drawn > 0 ? (byte)(red / drawn) : backdropRed;
                Smooth[offset + 1] = drawn > 0 ? (byte)(green / drawn) : backdropGreen;
                Smooth[offset + 2] = drawn > 0 ? (byte)(blue / drawn) : backdropBlue;
                // The drawn share as coverage, not the four-sample mean: the
                // backdrop samples would otherwise pull a corner wedge of a
                // triangle towards the backdrop and notch the silhouette.
                Smooth[offset + 3] = (byte)(drawn * 255 / 4);
            }
        }

        /// <summary>
        /// Finds the first section box that holds the model-space point given by the barycentric
        /// weights on the triangle's corners, or returns -1. It runs once per pixel, so its cost
        /// grows with the number of boxes.
        /// </summary>
        private int Section(float[] positions, int a, int b, int c, float weightA, float weightB, float weightC)
        {
            float x = weightA * positions[a * 3] + weightB * positions[b * 3] + weightC * positions[c * 3];
            float y = weightA * positions[a * 3 + 1] + weightB * positions[b * 3 + 1] + weightC * positions[c * 3 + 1];
            float z = weightA * positions[a * 3 + 2] + weightB * positions[b * 3 + 2] + weightC * positions[c * 3 + 2];
            float[] sections = Sections;
            for (int i = 0; i + 5 < sections.Length; i += 6)
                // The first section box the point lies in.
                if (x >= sections[i] && y >= sections[i + 1] && z >= sections[i + 2]
                    && x <= sections[i + 3] && y <= sections[i + 4] && z <= sections[i + 5]) return i / 6;
            return -1;
        }

        private void Triangle(int a, int b, int c, PreviewPart part)
        {
            float xa = screenX[a], ya = screenY[a], xb = screenX[b], yb = screenY[b], xc = screenX[c], yc = screenY[c];
            // Twice the signed area of the projected triangle, whose sign gives its winding on the
            // picture.
            float area = (xb - xa) * (yc - ya) - (yb - ya) * (xc - xa);
            // Only triangles facing the camera are drawn.
            if (area > -0.00001f) return;
            // The bounding box is clamped to the picture, so parts off the picture cost nothing
            // and indices stay in range.
            int minimumX = Math.Max(0, (int)Math.Floor(Math.Min(xa, Math.Min(xb, xc))));
            int maximumX = Math.Min(Width - 1, (int)Math.Ceiling(Math.Max(xa, Math.Max(xb, xc))));
            int minimumY = Math.Max(0, (int)Math.Floor(Math.Min(ya, Math.Min(yb, yc))));
            int maximumY = Math.Min(Height - 1, (int)Math.Ceiling(Math.Max(ya, Math.Max(yb, yc))));
            // Dividing by the area turns the edge functions into barycentric weights that sum to
            // 1.
            float denominator = 1 / area;
            // widthA to widthC are each weight's change per pixel to the right, and heightA to
            // heightC its change per row. The loops step by these instead of recomputing the
            // weights.
            float widthA = (yb - yc) * denominator, widthB = (yc - ya) * denominator, widthC = (ya - yb) * denominator;
            float heightA = (xc - xb) * denominator, heightB = (xa - xc) * denominator, heightC = (xb - xa) * denominator;
            // Weights are sampled at pixel centres.
            float firstX = minimumX + 0.5f, firstY = minimumY + 0.5f;
            float weightA = ((xc - xb) * (firstY - yb) - (yc - yb) * (firstX - xb)) * denominator;
            float weightB = ((xa - xc) * (firstY - yc) - (ya - yc) * (firstX - xc)) * denominator;
            float weightC = ((xb - xa) * (firstY - ya) - (yb - ya) * (firstX - xa)) * denominator;
            float invA = inverseZ[a], invB = inverseZ[b], invC = inverseZ[c];
            float shadeA = shade[a], shadeB = shade[b], shadeC = shade[c];
            for (int y = minimumY; y <= maximumY; y++)
            {
                float rowA = weightA, rowB = weightB, rowC = weightC;
                int offset = y * Width + minimumX;
                for (int x = minimumX; x <= maximumX; x++, rowA += widthA, rowB += widthB, rowC += widthC, offset++)
                {
                    // A pixel is inside when all three weights are zero or more, so a pixel on a
                    // shared edge can be drawn by both triangles.
                    if (rowA < 0 || rowB < 0 || rowC < 0) continue;
                    float inverse = rowA * invA + rowB * invB + rowC * invC;
                    // A larger interpolated 1/depth is nearer, and on a tie the pixel already
                    // drawn is kept.
                    if (inverse <= depth[offset]) continue;
                    depth[offset] = inverse;
                    float light = rowA * shadeA + rowB * shadeB + rowC * shadeC;
                    int pixel = offset * 4;
                    // A part with a fixed slot uses that slot. Otherwise, when Sections is set,
                    // the pixel's model-space point picks the section. Without Sections, the slot
                    // is -1.
                    int section = part.Slot >= 0 || Sections == null ? part.Slot : Section(part.Positions, a, b, c, rowA, rowB, rowC);
                    // Pixels of the highlighted slot take the red colours.
                    bool highlight = Highlight >= 0 && section == Highlight;
                    Pixels[pixel] = Channel(highlight ? litRed : drawRed, light);
                    Pixels[pixel + 1] = Channel(highlight ? litGreen : drawGreen, light);
                    Pixels[pixel + 2] = Channel(highlight ? litBlue : drawBlue, light);
                    Pixels[pixel + 3] = 255;
                    // Section -1 stores 0, the same value as the backdrop.
                    slots[offset] = (byte)(section + 1);
                }
                weightA += heightA;
                weightB += heightB;
                weightC += heightC;
            }
        }

        private static byte Channel(byte color, float light)
        {
            // Rounds to the nearest value and clamps at 255, since light can exceed 1: 200 × 1.31
            // + 0.5 = 262.5 gives 255.
            float value = color * light + 0.5f;
            return value >= 255 ? (byte)255 : (byte)value;
        }
    }
}

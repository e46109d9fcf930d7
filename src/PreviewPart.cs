/*
 * One mesh for PreviewRaster: its colour, flat xyz positions and normals, index triples, flags for
 * shading and visibility, and the slot its pixels are tagged with (-1 means none of its own).
 */
using System;
using UnityEngine;

namespace UtilityDrone
{
    internal sealed class PreviewPart
    {
        internal byte Red;
        internal byte Green;
        internal byte Blue;
        internal float[] Positions = Array.Empty<float>();
        internal float[] Normals = Array.Empty<float>();
        internal int[] Triangles = Array.Empty<int>();
        internal bool Lit = true;
        internal bool Visible = true;
        internal int Slot = -1;
    }
}

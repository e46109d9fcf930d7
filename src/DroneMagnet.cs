/*
 * Builds and animates a magnet module under a drone marker: a mount, a horseshoe mesh built from
 * outline points, steel poles with glowing faces, and field lines. For keeps one instance per
 * marker. Show and Tick build the model through EnsureReady, which waits five seconds between
 * failed attempts. Animate pulses the pole faces with a per-renderer property block and bends the
 * LineRenderers into arcs between the poles while carrying. The pole and field lists are filled
 * during the build and cleared when a build fails.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UtilityDrone
{
    internal sealed class DroneMagnet
    {
        internal const int Mode = ModuleRules.MagnetMode;
        /// <summary>
        /// Point in the marker's local space at the magnet's underside, just below the pole faces.
        /// </summary>
        internal static readonly Vector3 LocalPoint = new Vector3(MagnetRules.X, -0.310f, MagnetRules.Z);
        internal static readonly Color Red = new Color(0.95f, 0.25f, 0.2f);
        private static readonly Color Field = new Color(0.3f, 0.65f, 1f);
        private readonly DroneMarker marker;
        private GameObject model;
        /// <summary>
        /// Created on first use and reused for every pole, so the shared material is never changed.
        /// </summary>
        private MaterialPropertyBlock block;
        private readonly List<LineRenderer> field = new List<LineRenderer>();
        private readonly List<Renderer> poles = new List<Renderer>();
        private float nextBuild;
        /// <summary>
        /// Starts true so the first non-carrying Animate call writes the dimmed state once.
        /// </summary>
        private bool shownCarrying = true;

        private DroneMagnet(DroneMarker marker)
        {
            this.marker = marker;
        }

        /// <summary>
        /// The instance is cached on the marker, so repeated calls return the same object.
        /// </summary>
        internal static DroneMagnet For(DroneMarker marker)
        {
            return marker.MagnetModule ?? (marker.MagnetModule = new DroneMagnet(marker));
        }

        /// <summary>
        /// Each call makes a new Material; smoothness and metallic are set only when the shader
        /// exposes them.
        /// </summary>
        private static Material Lit(Shader shader, Color color, float smoothness, float metallic)
        {
            var material = new Material(shader);
            material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Smoothness"))
                material.SetFloat("_Smoothness", smoothness);
            if (material.HasProperty("_Metallic"))
                material.SetFloat("_Metallic", metallic);
            return material;
        }

        // A steel mount plate and a clamp with two bolts, a red horseshoe with two
        // steel poles and glowing pole faces, and three field lines that only appear
        // while something is carried.
        private bool EnsureReady()
        {
            if (model != null)
                return true;
            if (Time.unscaledTime < nextBuild)
                return false;
            // The deadline is set before building, so after a failure the next attempt waits five
            // seconds.
            nextBuild = Time.unscaledTime + 5f;
            try
            {
                model = new GameObject("Magnet module");
                model.layer = marker.gameObject.layer;
                model.transform.SetParent(marker.transform, false);
                var lit = Shader.Find("HDRP/Lit") ?? throw new InvalidOperationException("Missing HDRP/Lit shader.");
                var unlit = Shader.Find("HDRP/Unlit") ?? throw new InvalidOperationException("Missing HDRP/Unlit shader.");
                var steel = Lit(lit, new Color(0.12f, 0.14f, 0.15f), 0.4f, 0.2f);
                var paint = Lit(lit, new Color(0.78f, 0.08f, 0.06f), 0.6f, 0.1f);
                var metal = Lit(lit, new Color(0.75f, 0.76f, 0.77f), 0.7f, 0.85f);
                var trace = new Material(unlit);
                // Doubling gives an HDR colour (0.6, 1.3, 2.0) with channels above 1; the field
                // lines keep this value.
                trace.SetColor("_UnlitColor", Field * 2f);
                var t = model.transform;
                const float mountY = -0.25f;
                const float mountHalf = 0.006f;
                DroneHealBeam.Part(PrimitiveType.Cube, t, "Magnet mount", new Vector3(MagnetRules.X, mountY, MagnetRules.Z), new Vector3(0.16f, mountHalf, 0.08f), steel);
                DroneHealBeam.Part(PrimitiveType.Cube, t, "Magnet clamp", new Vector3(MagnetRules.X, -0.259f, MagnetRules.Z), new Vector3(0.04f, 0.014f, 0.068f), metal);
                const float boltSide = 0.06f;
                const float boltY = -0.254f;
                const float boltWidth = 0.009f;
                const float boltDepth = 0.009f;
                // Two bolts, mirrored 0.06 to either side of the magnet's centre.
                foreach (var sign in new[] { -1f, 1f })
                    DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Magnet mount bolt", new Vector3(MagnetRules.X + boltSide * sign, boltY, MagnetRules.Z), new Vector3(boltWidth, 0.001f, boltDepth), metal);
                var horseshoe = new GameObject("Magnet horseshoe") { layer = model.layer };
                horseshoe.transform.SetParent(t, false);
                // A new mesh is generated for each build.
                horseshoe.AddComponent<MeshFilter>().sharedMesh = HorseshoeMesh();
                horseshoe.AddComponent<MeshRenderer>().sharedMaterial = paint;
                const float poleWidth = 0.032f;
                const float poleHeight = 0.011f;
                foreach (var side in new[] { -1, 1 })
                {
                    DroneHealBeam.Part(PrimitiveType.Cube, t, "Magnet pole", new Vector3(MagnetRules.PoleX(side), MagnetRules.LegBottom - poleHeight * 0.5f, MagnetRules.Z), new Vector3(poleWidth, poleHeight, MagnetRules.Depth), metal);
                    // The face renderers are stored so Animate can tint them per frame.
                    poles.Add(DroneHealBeam.Part(PrimitiveType.Cube, t, "Magnet pole face", new Vector3(MagnetRules.PoleX(side), -0.3115f, MagnetRules.Z), new Vector3(poleWidth - 0.004f, 0.001f, 0.054f), trace).GetComponent<Renderer>());
                }
                for (int i = 0; i < MagnetRules.FieldArcs; i++)
                {
                    // Lines use local space under the model, so the arcs move with the drone; they
                    // start disabled until something is carried.
                    var line = new GameObject("Magnet field").AddComponent<LineRenderer>();
                    line.gameObject.layer = model.layer;
                    line.transform.SetParent(t, false);
                    line.sharedMaterial = trace;
                    line.useWorldSpace = false;
                    line.positionCount = MagnetRules.FieldPoints;
                    line.widthMultiplier = 0.004f;
                    line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    line.receiveShadows = false;
                    line.enabled = false;
                    field.Add(line);
                }
                marker.AddPaint(model, null, steel);
                return true;
            }
            catch (Exception error)
            {
                if (model != null)
                    UnityEngine.Object.Destroy(model);
                model = null;
                // The lists are cleared with the model, so a retry does not keep renderers that
                // belonged to the destroyed model.
                field.Clear();
                poles.Clear();
                Plugin.Instance.Report("Magnet module model failed", error);
                return false;
            }
        }

        // Extrudes the horseshoe outline between a front and a back face, with outer
        // and inner walls and closed ends at both pole tips.
        private static Mesh HorseshoeMesh()
        {
            // Outlines are flat x,y pairs, so count is the number of points; inner is indexed with
            // the same indices, so it needs at least as many points as outer.
            float[] outer = MagnetRules.Outline(true);
            float[] inner = MagnetRules.Outline(false);
            int count = outer.Length / 2;
            const float front = 0f;
            // The front face lies at z = 0 and the mesh extends backwards by Depth.
            const float back = -MagnetRules.Depth;
            var centre = new Vector3(MagnetRules.X, MagnetRules.ArchY, MagnetRules.Z);
            var vertices = new List<Vector3>();
            var triangles = new List<int>();

            // Each quad gets four vertices of its own, so RecalculateNormals gives flat,
            // hard-edged faces. Triangle order is flipped when the quad's cross product points
            // away from the given outward direction.
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward)
            {
                int start = vertices.Count;
                vertices.AddRange(new[] { a, b, c, d });
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) >= 0f)
                {
                    triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                    return;
                }
                triangles.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }

            Vector3 O(int index, float z)
            {
                return new Vector3(outer[index * 2], outer[index * 2 + 1], z);
            }

            Vector3 I(int index, float z)
            {
                return new Vector3(inner[index * 2], inner[index * 2 + 1], z);
            }

            for (int s = 0; s < count - 1; s++)
            {
                Quad(O(s, front), O(s + 1, front), I(s + 1, front), I(s, front), Vector3.forward);
                Quad(O(s, back), O(s + 1, back), I(s + 1, back), I(s, back), Vector3.back);
                var middle = (O(s, 0f) + O(s + 1, 0f)) * 0.5f;
                // The wall direction points away from the arch centre, with y clamped at 0. Below
                // the centre, along the legs, it is purely sideways; a midpoint at (X+0.05,
                // ArchY-0.1) gives (0.05, 0, 0).
                var normal = new Vector3(middle.x - centre.x, Mathf.Max(0f, middle.y - centre.y), 0f);
                Quad(O(s, front), O(s + 1, front), O(s + 1, back), O(s, back), normal);
                // Inner walls face the centre, so they take the opposite direction.
                Quad(I(s, front), I(s + 1, front), I(s + 1, back), I(s, back), -normal);
            }
            foreach (var end in new[] { 0, count - 1 })
                Quad(O(end, front), I(end, front), I(end, back), O(end, back), Vector3.down);
            var mesh = new Mesh();
            mesh.name = "Magnet horseshoe";
            mesh.vertices = vertices.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        internal void Show(bool installed)
        {
            if (EnsureReady())
            {
                model.SetActive(installed);
                // Passing false dims the pole faces and hides the field lines, whatever state they
                // showed before.
                Animate(false);
            }
        }

        // Does nothing while the magnet is not installed and not yet built.
        internal void Tick(bool installed, bool carrying)
        {
            if (!installed && model == null)
                return;
            if (!EnsureReady())
                return;
            model.SetActive(installed);
            // An uninstalled model is only hidden; its animation is left untouched.
            if (installed)
                Animate(carrying);
        }

        // Cheap animation: the pole faces pulse while something is carried and dim
        // otherwise; the field lines arc between the poles only while carrying.
        private void Animate(bool carrying)
        {
            // The dim state does not change over time, so it is written once and then skipped.
            // While carrying, every call redraws because the pulse and arcs move with time.
            if (!carrying && !shownCarrying)
                return;
            shownCarrying = carrying;
            if (block == null)
                block = new MaterialPropertyBlock();
            float now = Time.unscaledTime;
            foreach (var pole in poles)
            {
                if (pole == null)
                    continue;
                pole.GetPropertyBlock(block);
                // Carrying pulses the brightness between 1.4 and 3.0 times Field, at 12 rad/s or
                // about 1.9 Hz; idle is a steady 0.12.
                block.SetColor("_UnlitColor", carrying ? Field * (2.2f + 0.8f * Mathf.Sin(now * 12f)) : Field * 0.12f);
                pole.SetPropertyBlock(block);
            }
            float start = MagnetRules.PoleX(-1), end = MagnetRules.PoleX(1);
            const float depth = MagnetRules.Z;
            for (int i = 0; i < field.Count; i++)
            {
                var line = field[i];
                if (line == null)
                    continue;
                line.enabled = carrying;
                if (carrying)
                {
                    // Each line sags more than the one before: 0.55, 0.775 and 1.0 times FieldDrop
                    // for i = 0, 1, 2. spread shifts them in z by -0.018, 0 and 0.018.
                    float sag = MagnetRules.FieldDrop * (0.55f + 0.225f * i);
                    float spread = (i - 1) * 0.06f * 0.3f;
                    for (int k = 0; k < MagnetRules.FieldPoints; k++)
                    {
                        // phase reaches 1 at k = 13. sin(phase·π) is 0 at both ends and 1 in the
                        // middle, so the sag and jitter vanish at the poles and peak midway.
                        float phase = k / 13f;
                        float arc = Mathf.Sin(phase * Mathf.PI);
                        float noise = Mathf.Sin(now * (23f + i * 7f) + k * 2.1f) * 0.003f * arc;
                        line.SetPosition(k, new Vector3(Mathf.Lerp(start, end, phase) + noise, MagnetRules.PoleBottom - sag * arc, depth + spread + noise));
                    }
                    // Width flickers between 0.0015 and 0.0045, each line at a different phase.
                    line.widthMultiplier = 0.003f + 0.0015f * Mathf.Sin(now * 17f + i);
                }
            }
        }
    }
}

using UnityEngine;

namespace UtilityDrone
{
    /// <summary>
    /// The battery-charger module: an olive housing set into the drone's
    /// belly, holding a contact pad between two brass rails, a copper coil
    /// and a yellow pilot lamp. A cell swap flashes the lamp bright for a
    /// moment.
    /// </summary>
    internal sealed class DroneCharger
    {
        /// <summary>Flash duration when the cell is swapped, seconds.</summary>
        private const float FlashSeconds = 0.6f;

        private readonly DroneMarker marker;

        /// <summary>The fitted parts, a child of the drone; null until built.</summary>
        private GameObject model;

        /// <summary>The pilot lamp.</summary>
        private Renderer lamp;

        /// <summary>Reusable lamp material-property block for flashing it.</summary>
        private MaterialPropertyBlock block;

        /// <summary>When to retry building once a build has failed.</summary>
        private float nextBuild;

        /// <summary>When the swap flash ends.</summary>
        private float flashUntil;

        /// <summary>True while the lamp shows its flash colour.</summary>
        private bool flashing;

        /// <param name="marker">The drone the charger is fitted to.</param>
        private DroneCharger(DroneMarker marker)
        {
            this.marker = marker;
        }

        /// <summary>Gets the marker's charger, creating it on first use.</summary>
        /// <param name="marker">The drone marker.</param>
        /// <returns>Its charger module.</returns>
        internal static DroneCharger For(DroneMarker marker)
        {
            // The module is stored on the marker, so each drone gets one charger and every later
            // call returns that same one.
            return marker.ChargerModule ?? (marker.ChargerModule = new DroneCharger(marker));
        }

        /// <summary>
        /// Creates an HDRP material with a base colour, smoothness and metallic.
        /// </summary>
        /// <param name="shader">The HDRP/Lit shader.</param>
        /// <param name="color">The base colour.</param>
        /// <param name="smoothness">The surface smoothness.</param>
        /// <param name="metallic">The metallic amount.</param>
        /// <returns>The configured material.</returns>
        private static Material Lit(Shader shader, Color color, float smoothness, float metallic)
        {
            var result = new Material(shader);
            result.SetColor("_BaseColor", color);
            // Smoothness and metallic are set only when the shader exposes them, so a shader
            // without them still gives a usable coloured material.
            if (result.HasProperty("_Smoothness")) { result.SetFloat("_Smoothness", smoothness); }
            if (result.HasProperty("_Metallic")) { result.SetFloat("_Metallic", metallic); }
            return result;
        }

        /// <summary>Builds the module once, on first need.</summary>
        /// <returns>Whether the module is ready.</returns>
        private bool EnsureReady()
        {
            if (model)
            {
                return true;
            }

            // After a failed build, attempts wait for the retry time, so a failing build runs at
            // most once every five seconds rather than every frame. Unscaled time keeps this wait
            // running even when the game's time scale is zero.
            if (Time.unscaledTime < nextBuild)
            {
                return false;
            }

            // Set before building, so a build that throws still pushes the next try five seconds
            // out. After a successful build this is never read again, because model is then set.
            nextBuild = Time.unscaledTime + 5.0f;
            try
            {
                // The module uses the drone's layer, so cameras and layer masks treat it like the
                // drone's body. Parenting without keeping world position puts every offset below
                // in the drone's local space.
                model = new GameObject("Battery charger module") { layer = marker.gameObject.layer };
                model.transform.SetParent(marker.transform, false);
                var lit = Shader.Find("HDRP/Lit")
                    ?? throw new System.InvalidOperationException("Missing HDRP/Lit shader.");
                var unlit = Shader.Find("HDRP/Unlit")
                    ?? throw new System.InvalidOperationException("Missing HDRP/Unlit shader.");
                var green = Lit(lit, new Color(0.24f, 0.26f, 0.17f), 0.35f, 0.0f);
                var black = Lit(lit, new Color(0.035f, 0.037f, 0.04f), 0.3f, 0.0f);
                var steel = Lit(lit, new Color(0.17f, 0.175f, 0.18f), 0.45f, 0.0f);
                var brass = Lit(lit, new Color(0.72f, 0.73f, 0.72f), 0.6f, 0.8f);
                var copper = Lit(lit, new Color(0.85f, 0.46f, 0.2f), 0.75f, 0.9f);
                // The lamp is unlit, so it shows its colour whatever the scene lighting. Its
                // _UnlitColor is the property the flash overrides.
                var yellow = new Material(unlit);
                yellow.SetColor("_UnlitColor", Yellow);
                var parent = model.transform;

                // The housing panel set into the belly.
                var centre = new Vector3(ChargerRules.CenterX, -0.262f, ChargerRules.CenterZ);
                // The housing is 0.46 by 0.42, spanning ±0.23 in x and ±0.21 in z around the
                // centre. The parts below sit at small negative y offsets so they lie on its
                // underside.
                DroneHealBeam.Part(
                    PrimitiveType.Cube, parent, "Charger housing", centre,
                    new Vector3(ChargerRules.Width, 0.022f, ChargerRules.Length),
                    green);

                // An inset well with a contact pad and two contact rails
                // down its length.
                DroneHealBeam.Part(
                    PrimitiveType.Cube, parent, "Charger well", centre + new Vector3(0.0f, -0.0095f, 0.0f),
                    new Vector3(0.42f, 0.004f, 0.38f), black);
                DroneHealBeam.Part(
                    PrimitiveType.Cylinder, parent, "Charger pad", centre + new Vector3(0.0f, -0.0125f, 0.0f),
                    new Vector3(0.3f, 0.002f, 0.3f), steel);
                // Rails at ±0.2 in x stay inside the well's 0.21 half-width.
                foreach (var rail in new[] { -0.2f, 0.2f })
                {
                    DroneHealBeam.Part(
                        PrimitiveType.Cube, parent, "Charger rail", centre + new Vector3(rail, -0.0125f, 0.0f),
                        new Vector3(0.008f, 0.002f, 0.3f), brass);
                }

                // Four locating tabs, one per corner of the well, each with
                // a screw head.
                foreach (var side in new[] { -0.185f, 0.185f })
                {
                    foreach (var end in new[] { -0.165f, 0.165f })
                    {
                        // Tabs at ±0.185 in x and ±0.165 in z fall just inside the well's corners
                        // at ±0.21 and ±0.19.
                        var tab = centre + new Vector3(side, -0.0125f, end);
                        DroneHealBeam.Part(
                            PrimitiveType.Cube, parent, "Charger tab", tab,
                            new Vector3(0.024f, 0.002f, 0.018f), brass);
                        DroneHealBeam.Part(
                            PrimitiveType.Cylinder, parent, "Charger tab screw",
                            tab + new Vector3(0.0f, -0.0012f, 0.0f),
                            new Vector3(0.009f, 0.0006f, 0.009f), black);
                    }
                }

                // The copper coil: one flat wire swept along the coil path.
                var coil = new GameObject("Charger coil")
                {
                    layer = parent.gameObject.layer,
                };
                coil.transform.SetParent(parent, false);
                coil.AddComponent<MeshFilter>().sharedMesh = CoilMesh();
                coil.AddComponent<MeshRenderer>().sharedMaterial = copper;

                // The pilot lamp.
                var lampObject = DroneHealBeam.Part(
                    PrimitiveType.Cube, parent, "Charger lamp",
                    centre + new Vector3(
                        0.0f, -0.0115f, 0.21f - 0.04f),
                    new Vector3(0.05f, 0.004f, 0.012f), yellow);
                // The lamp sits 0.21 − 0.04 = 0.17 along z, 0.04 in from the housing's edge. Its
                // renderer is kept so the flash can recolour it.
                lamp = lampObject.GetComponent<Renderer>();
                marker.AddPaint(model, green, null);
                return true;
            }
            catch (System.Exception e)
            {
                if (model)
                {
                    // Destroy only takes effect at the end of the frame, so the field is also
                    // cleared. Otherwise model would still test true and a half-built module would
                    // count as ready.
                    Object.Destroy(model);
                }

                model = null;
                Plugin.Instance.Report("Battery charger module model failed", e);
                return false;
            }
        }

        /// <summary>
        /// Builds one open tube following the whole coil path: a rectangular
        /// cross section swept along the path, with both ends capped.
        /// </summary>
        /// <returns>The coil mesh, in the charger's local space.</returns>
        private static Mesh CoilMesh()
        {
            var path = ChargerRules.CoilPath();
            // The path is flat x, z pairs, so it holds half as many points as numbers.
            var count = path.Length / 2;
            const float HalfWidth = 0.003f;
            const float Level = -0.278f;
            const float HalfThickness = 0.0015f;
            var vertices = new Vector3[count * 4];
            for (var s = 0; s < count; s++)
            {
                // The index is clamped at both ends, so the end points get a one-sided difference
                // instead of reading past the array.
                var previous = System.Math.Max(0, s - 1);
                var next = System.Math.Min(count - 1, s + 1);
                var tangent = new Vector2(path[next * 2] - path[previous * 2], path[(next * 2) + 1] - path[(previous * 2) + 1])
                    .normalized;
                // The side vector is the tangent turned 90° in the horizontal plane. This gives a
                // flat wire 6 mm wide (2 × 0.003) and 3 mm thick (2 × 0.0015).
                var side = new Vector3(-tangent.y, 0.0f, tangent.x) * HalfWidth;
                var centre = new Vector3(path[s * 2], Level, path[(s * 2) + 1]);
                // Each path point gets four corners in a fixed order: top-left, top-right,
                // bottom-right, bottom-left. The side strips and both caps depend on that order.
                vertices[s * 4] = centre - side + (Vector3.up * HalfThickness);
                vertices[(s * 4) + 1] = centre + side + (Vector3.up * HalfThickness);
                vertices[(s * 4) + 2] = centre + side - (Vector3.up * HalfThickness);
                vertices[(s * 4) + 3] = centre - side - (Vector3.up * HalfThickness);
            }

            var triangles = new System.Collections.Generic.List<int>();
            for (var s = 0; s < count - 1; s++)
            {
                for (var f = 0; f < 4; f++)
                {
                    var here = (s * 4) + f;
                    // Each side face joins corners f and f+1 of one ring to the same corners of
                    // the next ring, with two triangles. That is 24 indices per segment, (count −
                    // 1) × 24 in all.
                    var around = (s * 4) + ((f + 1) % 4);
                    var there = here + 4;
                    var along = around + 4;
                    triangles.AddRange(new[] { here, around, there, around, along, there });
                }
            }

            // Cap each open end with two triangles.
            foreach (var offset in new[] { 0, (count - 1) * 4 })
            {
                // The start cap winds the opposite way to the end cap, because the two ends face
                // opposite directions.
                var fanned = offset == 0
                    ? new[] { 0, 2, 1, 0, 3, 2 }
                    : new[] { offset, offset + 1, offset + 2, offset, offset + 2, offset + 3 };
                triangles.AddRange(fanned);
            }

            var mesh = new Mesh { name = "Charger coil" };
            mesh.vertices = vertices;
            mesh.triangles = triangles.ToArray();
            // Corners are shared between faces, so the recalculated normals are averaged and the
            // wire shades smoothly round its edges.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Shows or hides the module, building it first if needed.</summary>
        /// <param name="installed">Whether the module should show.</param>
        internal void Show(bool installed)
        {
            if (EnsureReady())
            {
                model.SetActive(installed);
            }
        }

        /// <summary>Starts the lamp flash for a cell change.</summary>
        internal void Flash()
        {
            // Calling this again restarts the 0.6 s window from now.
            flashUntil = Time.unscaledTime + FlashSeconds;
        }

        /// <summary>
        /// Per-frame upkeep: builds the module on first need, shows or hides
        /// it and drives the lamp flash.
        /// </summary>
        /// <param name="installed">Whether the module should show.</param>
        internal void Tick(bool installed)
        {
            // An uninstalled drone whose module was never built is skipped, so no geometry is made
            // until the module is wanted.
            if (!installed && !model)
            {
                return;
            }

            if (!EnsureReady())
            {
                return;
            }

            model.SetActive(installed);
            var lit = Time.unscaledTime < flashUntil;
            // The property block is written only when the flash state flips, not every frame.
            // flashing starts false, which matches the plain lamp, so nothing is written before
            // the first flash.
            if (lit == flashing || !lamp)
            {
                return;
            }

            flashing = lit;
            block ??= new MaterialPropertyBlock();
            // The block is read first so other per-renderer overrides on the lamp survive. The
            // shared material is never changed.
            lamp.GetPropertyBlock(block);
            // The flash colour is Yellow × 4 = (4, 3.28, 0.48). These values above 1 make the lamp
            // read as bright under HDR.
            block.SetColor("_UnlitColor", lit ? Yellow * 4.0f : Yellow);
            lamp.SetPropertyBlock(block);
        }

        /// <summary>The charger hazard-yellow.</summary>
        internal static readonly Color Yellow = new Color(1.0f, 0.82f, 0.12f);
    }
}

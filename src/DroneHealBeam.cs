/*
 * Builds, animates and drives a healing pylon on a drone marker. The pylon is a lazily built model
 * of collider-free primitives and procedural crystal and ring meshes, with a LineRenderer beam and
 * a looping hum on the crystal. For caches one instance on each marker. Tick is the per-frame
 * entry: it works out whether the module is installed, builds the model if needed, animates it,
 * pulses the shared glow material and draws the beam to the locked player while that player is
 * alive, calling Stop otherwise. One glow material is shared by the band, strips, core, rings,
 * lens and beam, so a color change reaches them all.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GameNetcodeStuff;

namespace UtilityDrone
{
    // Module 6: the pylon (base, fins, lens) and the healing beam to whoever the drone has locked.
    internal sealed class DroneHealBeam
    {
        internal const int Mode = ModuleRules.HealMode;
        /// <summary>
        /// Number of beam vertices. Draw spaces them evenly with t running from 0 to 1, so 16
        /// points give 15 segments with t stepping by 1/15.
        /// </summary>
        private const int Points = 16;
        private readonly DroneMarker marker;
        private GameObject model;
        private LineRenderer beam;
        private Material glow;
        private AudioSource audio;
        private Transform crystal;
        private Transform lowerRing;
        private Transform upperRing;
        /// <summary>
        /// Unscaled time before which EnsureReady won't try another build. It starts at 0, so the
        /// first call builds at once.
        /// </summary>
        private float nextBuild;
        /// <summary>
        /// Accumulated angle in degrees, kept in [0, 360) by Animate, that drives the crystal and
        /// ring rotations.
        /// </summary>
        private float spin;

        internal static readonly Color Green = new Color(0.2f, 1f, 0.7f);
        /// <summary>
        /// Multiplied above 1 when applied: by 2 at build time, and by between 1.0 and 3.2 in Tick,
        /// so the unlit parts render brighter than this base color.
        /// </summary>
        private static readonly Color Glow = new Color(0.05f, 1f, 0.2f);

        private DroneHealBeam(DroneMarker marker)
        {
            this.marker = marker;
        }

        internal static DroneHealBeam For(DroneMarker marker)
        {
            // The first call stores the new instance on the marker, so later calls for the same
            // marker share one model and its animation state.
            return marker.HealModule ?? (marker.HealModule = new DroneHealBeam(marker));
        }

        // A primitive part without a collider.
        internal static GameObject Part(PrimitiveType type, Transform parent, string name,
            Vector3 position, Vector3 scale, Material material)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            // CreatePrimitive always adds a collider. DestroyImmediate removes it at once rather
            // than at frame end, so the decorative part never has a physics presence.
            UnityEngine.Object.DestroyImmediate(part.GetComponent<Collider>());
            part.name = name;
            part.layer = parent.gameObject.layer;
            // Passing false keeps the given local position and scale relative to the parent rather
            // than preserving a world pose.
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            part.GetComponent<MeshRenderer>().sharedMaterial = material;
            return part;
        }

        /// <summary>
        /// _BaseColor is set unconditionally, while smoothness and metallic are set only if the
        /// shader exposes them.
        /// </summary>
        private static Material Lit(Shader shader, Color color, float smoothness, float metallic)
        {
            Material m = new Material(shader);
            m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            return m;
        }

        /// <summary>
        /// Returns true once the model exists. Otherwise it tries a build, and any exception
        /// destroys the partial model and nulls every reference, so the null checks elsewhere see
        /// nothing and the next try starts clean.
        /// </summary>
        private bool EnsureReady()
        {
            if (model) return true;
            if (Time.unscaledTime < nextBuild) return false;
            // Set before building, so a failed build waits: a failure at t=10 allows the next try
            // only at t≥15.
            nextBuild = Time.unscaledTime + 5;
            try
            {
                model = new GameObject("Healing pylon");
                model.layer = marker.gameObject.layer;
                model.transform.SetParent(marker.transform, false);

                // Shader.Find returns null when the shader isn't loaded. Throwing routes that case
                // into the catch, which performs the cleanup.
                Shader shader = Shader.Find("HDRP/Lit") ?? throw new InvalidOperationException("Missing HDRP/Lit shader.");
                Material dark     = Lit(shader, new Color(0.12f, 0.14f, 0.15f), 0.4f, 0.2f);
                Material light    = Lit(shader, new Color(0.82f, 0.85f, 0.84f), 0.55f, 0.0f);
                Material chrome   = Lit(shader, new Color(0.5f, 0.52f, 0.52f), 0.55f, 0.8f);
                glow = new Material(Shader.Find("HDRP/Unlit") ?? throw new InvalidOperationException("Missing HDRP/Unlit shader."));
                // Only an initial value; Tick overwrites this color every frame once the module is
                // installed.
                glow.SetColor("_UnlitColor", Glow * 2f);

                Transform p = model.transform;
                const float collar = 0.344f;
                const float top = 0.487f;
                Part(PrimitiveType.Cylinder, p, "Pylon base plate", new Vector3(HealRules.X, 0.323f, HealRules.Z), new Vector3(0.13f, 0.009f, 0.13f), chrome);
                Part(PrimitiveType.Cylinder, p, "Pylon collar", new Vector3(HealRules.X, collar, HealRules.Z), new Vector3(0.1f, 0.012f, 0.1f), light);
                Part(PrimitiveType.Cylinder, p, "Pylon collar band", new Vector3(HealRules.X, 0.353f, HealRules.Z), new Vector3(0.103f, 0.0015f, 0.103f), glow);
                const float badgeY = 0.342f;
                // The badge sits on the +Z edge of the collar, facing outward.
                const float badgeZ = HealRules.Z + HealRules.CollarRadius;
                Part(PrimitiveType.Cube,     p, "Pylon badge", new Vector3(HealRules.X, badgeY, badgeZ), new Vector3(0.028f, 0.016f, 0.004f), light);
                // Offset 0.0025 forward with depth 0.002, so the cross spans 0.0015 to 0.0035 and
                // stands proud of the badge face, which ends at 0.002. This wide, flat bar and the
                // tall one below it form a plus.
                Part(PrimitiveType.Cube,     p, "Pylon badge cross", new Vector3(HealRules.X, badgeY, badgeZ + 0.0025f), new Vector3(0.012f, 0.0035f, 0.002f), glow);
                Part(PrimitiveType.Cube,     p, "Pylon badge cross", new Vector3(HealRules.X, badgeY, badgeZ + 0.0025f), new Vector3(0.0035f, 0.012f, 0.002f), glow);
                for (int i = 0; i < HealRules.Fins; i++)
                {
                    // Azimuths start at 45° and step by 90°; four fins would sit at 45°, 135°,
                    // 225° and 315°.
                    float azimuth = 45f + i * 90f;
                    float a = azimuth * Mathf.Deg2Rad;
                    Transform fin = new GameObject("Pylon fin").transform;
                    fin.gameObject.layer = model.layer;
                    fin.SetParent(p, false);
                    fin.localPosition = new Vector3(HealRules.X + Mathf.Cos(a) * HealRules.FinRadius, HealRules.CollarTop, HealRules.Z + Mathf.Sin(a) * HealRules.FinRadius);
                    // The right-hand lean about Z is applied first, then the yaw of -azimuth about
                    // Y. That yaw turns the fin's local +X to (cos a, 0, sin a), the same outward
                    // direction used for its position.
                    fin.localRotation = Quaternion.Euler(0, -azimuth, 0) * Quaternion.Euler(0, 0, HealRules.FinLean);
                    Part(PrimitiveType.Cube, fin, "Pylon fin", new Vector3(0f, 0.065f, 0f), new Vector3(HealRules.FinDepth, HealRules.FinHeight, HealRules.FinThickness), light);
                    // Offset along local +X, so the strip lies on the fin's outward face.
                    Part(PrimitiveType.Cube, fin, "Pylon fin strip", new Vector3(0.0092f, 0.065f, 0), new Vector3(0.0025f, 0.091f, 0.004f), glow);
                    Part(PrimitiveType.Cube, fin, "Pylon fin foot", new Vector3(0.002f, 0.005f, 0f), new Vector3(0.022f, 0.01f, 0.01f), dark);
                }
                Part(PrimitiveType.Capsule,  p, "Pylon core", new Vector3(HealRules.X, 0.42f, HealRules.Z), new Vector3(HealRules.CoreWidth, 0.06f, HealRules.CoreWidth), glow);
                Part(PrimitiveType.Cylinder, p, "Pylon core cap", new Vector3(HealRules.X, 0.362f, HealRules.Z), new Vector3(0.036f, 0.003f, 0.036f), dark);
                Part(PrimitiveType.Cylinder, p, "Pylon top cap", new Vector3(HealRules.X, top, HealRules.Z), new Vector3(0.08f, 0.003f, 0.08f), chrome);
                Part(PrimitiveType.Cylinder, p, "Pylon top hub", new Vector3(HealRules.X, top + 0.004f, HealRules.Z), new Vector3(0.03f, 0.003f, 0.03f), dark);
                // Each call to RingMesh creates a separate mesh, so the two rings don't share
                // geometry.
                lowerRing = Shape(p, "Pylon lower ring", new Vector3(HealRules.X, HealRules.LowerRingY, HealRules.Z), RingMesh(HealRules.LowerRingRadius), glow).transform;
                upperRing = Shape(p, "Pylon upper ring", new Vector3(HealRules.X, HealRules.UpperRingY, HealRules.Z), RingMesh(HealRules.UpperRingRadius), glow).transform;
                marker.AddPaint(model, null, light);

                GameObject lens = Shape(p, "Pylon crystal", LocalLens, CrystalMesh(), glow);
                crystal = lens.transform;
                beam = lens.AddComponent<LineRenderer>();
                beam.sharedMaterial = glow;
                // Draw supplies world-space points, so the line isn't affected by the drone's
                // transform.
                beam.useWorldSpace = true;
                beam.positionCount = Points;
                beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                beam.receiveShadows = false;
                // Stays hidden until Tick finds a living patient.
                beam.enabled = false;

                audio = lens.AddComponent<AudioSource>();
                audio.playOnAwake = false;
                audio.loop = true;
                audio.clip = DroneAudio.HealHum();
                // Fully 3D with linear falloff between 1.5 and 18 units and no doppler pitch
                // shift. Tick is the only place that starts it.
                audio.spatialBlend = 1.0f;
                audio.dopplerLevel = 0.0f;
                audio.volume = 0.35f;
                audio.minDistance = 1.5f;
                audio.maxDistance = 18f;
                audio.rolloffMode = AudioRolloffMode.Linear;
                return true;
            }
            catch (Exception e)
            {
                if (model) UnityEngine.Object.Destroy(model);
                // Destroy is deferred to frame end, so the fields are cleared here to make the
                // model check fail at once.
                model = null; beam = null; audio = null; glow = null; crystal = lowerRing = upperRing = null;
                Plugin.Instance.Report("Healing pylon failed", e);
                return false;
            }
        }

        private GameObject Shape(Transform parent, string name, Vector3 position, Mesh mesh, Material material)
        {
            // Unlike Part, this adds no collider at all, and the layer comes from the marker
            // rather than from the parent.
            GameObject shape = new GameObject(name) { layer = marker.gameObject.layer };
            shape.transform.SetParent(parent, false);
            shape.transform.localPosition = position;
            shape.AddComponent<MeshFilter>().sharedMesh = mesh;
            shape.AddComponent<MeshRenderer>().sharedMaterial = material;
            return shape;
        }

        /// <summary>
        /// Rest position of the crystal; Animate adds the vertical bob to it each frame.
        /// </summary>
        private static readonly Vector3 LocalLens = new Vector3(HealRules.X, HealRules.CrystalY, HealRules.Z);

        // A faceted diamond crystal (octahedron).
        private static Mesh CrystalMesh()
        {
            // Four equator points form eight faces. Each face gets its own three vertices (24 in
            // total), so RecalculateNormals yields flat facets instead of smoothing across edges,
            // and the index array is simply 0..23.
            Vector3 top = new Vector3(0, HealRules.CrystalHeight, 0);
            Vector3 bottom = new Vector3(0, -HealRules.CrystalHeight, 0);
            Vector3[] equator = {
                new Vector3(HealRules.CrystalWidth, 0, 0), new Vector3(0, 0, HealRules.CrystalWidth),
                new Vector3(-HealRules.CrystalWidth, 0, 0), new Vector3(0, 0, -HealRules.CrystalWidth)
            };
            List<Vector3> vertices = new List<Vector3>();
            for (int i = 0; i < equator.Length; i++)
            {
                Vector3 a = equator[i];
                Vector3 b = equator[(i + 1) % equator.Length];
                vertices.AddRange(new[] { top, b, a, bottom, a, b }); // wound so front faces out
            }
            int[] triangles = new int[vertices.Count];
            for (int i = 0; i < triangles.Length; i++) triangles[i] = i;

            Mesh mesh = new Mesh { name = "Pylon crystal" };
            mesh.vertices = vertices.ToArray();
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // Three arcs of a thin tube around the pylon, with gaps between them.
        private static Mesh RingMesh(float radius)
        {
            const int segments = 10;
            const int sides = 6;
            const float thickness = HealRules.RingTube;
            // turn is the angle per arc, and visible is that angle less the gap; with three arcs
            // and a 20° gap, turn is 120° and each arc covers 100°.
            const float turn = 360f / HealRules.RingArcs;
            const float visible = turn - HealRules.RingGap;
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<int> triangles = new List<int>();
            for (int band = 0; band < HealRules.RingArcs; band++)
            {
                // Each arc has its own vertices: 11 cross-sections of 6 vertices each, so 66 per
                // arc. Its indices are offset by first.
                int first = vertices.Count;
                for (int i = 0; i <= segments; i++)
                {
                    float azimuth = (band * turn + visible * i / segments) * Mathf.Deg2Rad;
                    Vector3 around = new Vector3(Mathf.Cos(azimuth), 0, Mathf.Sin(azimuth));
                    for (int j = 0; j < sides; j++)
                    {
                        float angle = j * Mathf.PI * 2 / sides;
                        // Angle 0 points radially outward and π/2 points straight up. The same
                        // vector serves as the vertex offset and its normal, so the tube shades
                        // smoothly.
                        Vector3 outward = around * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle);
                        vertices.Add(around * radius + outward * thickness);
                        normals.Add(outward);
                    }
                }
                for (int i = 0; i < segments; i++)
                    for (int j = 0; j < sides; j++)
                    {
                        int a = first + i * sides + j;
                        // The modulo wraps the last side back to the first, closing the tube.
                        int b = first + i * sides + (j + 1) % sides;
                        int c = a + sides;
                        int d = b + sides;
                        triangles.AddRange(new[] { a, b, c, b, d, c });
                    }
            }
            Mesh mesh = new Mesh { name = "Pylon ring" };
            mesh.vertices = vertices.ToArray();
            mesh.normals = normals.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        internal void Show(bool installed)
        {
            // Builds even when installed is false, then hides the model.
            if (EnsureReady()) model.SetActive(installed);
        }

        // The lens floats and turns; the two rings counter-rotate; faster with a patient.
        private void Animate(bool healing)
        {
            // unscaledDeltaTime keeps the animation running when the game's time scale changes.
            spin = Mathf.Repeat(spin + Time.unscaledDeltaTime * (healing ? HealRules.HealingSpin : HealRules.IdleSpin), 360f);
            if (crystal)
            {
                crystal.localRotation = Quaternion.Euler(0, spin, 0);
                // The bob cycles at 6 rad/s while healing and 2 rad/s idle, with amplitude Bob
                // around LocalLens.
                crystal.localPosition = LocalLens + Vector3.up
                    * (Mathf.Sin(Time.unscaledTime * (healing ? 6f : 2f)) * HealRules.Bob);
            }
            // The rings turn against each other at 0.6 and 0.8 of the crystal's rate.
            if (lowerRing) lowerRing.localRotation = Quaternion.Euler(0, -spin * 0.6f, 0);
            if (upperRing) upperRing.localRotation = Quaternion.Euler(0, spin * 0.8f, 0);
        }

        // A wavy line between the lens and the patient, rebuilt each frame with a pulsing width.
        private void Draw(Vector3 from, Vector3 to)
        {
            // A vertical beam gives a zero cross product, which normalizes to zero, so only the
            // vertical offset remains.
            Vector3 side = Vector3.Cross(to - from, Vector3.up).normalized;
            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                // A travelling sine scaled by sin(tπ), which is zero at both ends, so the beam
                // stays attached to lens and patient. The offset peaks at 0.02 at mid-beam
                // (t=0.5).
                float wave = Mathf.Sin(t * 18f - Time.unscaledTime * 14f) * Mathf.Sin(t * Mathf.PI) * 0.02f;
                beam.SetPosition(i, Vector3.Lerp(from, to, t) + side * wave + Vector3.up * wave);
            }
            // pulse swings between 0.8 and 1.2, so the width runs 0.02–0.03 at the lens and
            // 0.048–0.072 at the patient.
            float pulse = 1f + Mathf.Sin(Time.unscaledTime * 9f) * 0.2f;
            beam.startWidth = 0.025f * pulse;
            beam.endWidth = 0.06f * pulse;
        }

        internal void Tick(Plugin plugin, DroneState state, Vector3 position, float yaw)
        {
            // Installed requires the module in the appearance settings and modules not being
            // switched off for this state.
            bool installed = ModuleRules.Has(plugin.Appearance.Modules, ModuleRules.HealMode) && !plugin.ModulesOff(state);
            // A drone without the module that never built a pylon returns here, so nothing is
            // created for it.
            if (!installed && !model) return;
            if (!EnsureReady()) return;
            model.SetActive(installed);
            // Healing equal to ulong.MaxValue is treated as no lock.
            PlayerControllerB target = installed && state.Healing != ulong.MaxValue ? plugin.Player(state.Healing) : null;
            bool mending = target && !target.isPlayerDead;
            if (installed) Animate(mending);
            // Brighter and faster while mending (2.0 to 3.2) than idle (1.0 to 2.2). This pulse
            // follows scaled Time.time.
            if (glow) glow.SetColor("_UnlitColor", Glow * ((mending ? 2.6f : 1.6f) + Mathf.Sin(Time.time * (mending ? 9f : 3f)) * 0.6f));
            if (!mending)
            {
                Stop();
                return;
            }
            // Derived from the passed position and yaw rather than the scene transform: the
            // crystal's local offset, bob included, is rotated about Y and added to position.
            Vector3 from = position + Quaternion.Euler(0, yaw, 0) * crystal.localPosition;
            Draw(from, World.HealPoint(target));
            beam.enabled = true;
            // Only started when not already playing, so the looping clip isn't restarted every
            // frame.
            if (audio && !audio.isPlaying) audio.Play();
        }

        internal void Stop()
        {
            // Both are null-checked because Stop can run before a build has succeeded or after one
            // failed.
            if (beam) beam.enabled = false;
            if (audio) audio.Stop();
        }
    }
}

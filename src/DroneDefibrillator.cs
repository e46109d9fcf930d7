/*
 * Builds a defibrillator model from primitives and two generated meshes under the marker's
 * transform, then recolors its glowing parts each frame. For returns the one instance cached on
 * the marker. Show and Tick both call EnsureReady, which builds the model on first use and, after
 * a failed attempt, waits five seconds of unscaled time before trying again. Tick reads the charge
 * progress and a flash window that Shock sets, and colors the bolts, charge lights and ready lamp.
 * It sets the colors through a shared MaterialPropertyBlock, so the glow material shared by those
 * renderers is never changed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UtilityDrone
{
    // The defibrillator module: two pads under the chassis and a charge
    // screen that shows the charge that is left.

    internal sealed class DroneDefibrillator
    {
        private static readonly Color Cyan = new Color(DefibRules.Red, DefibRules.Green, DefibRules.Blue);
        private static readonly Color Amber = new Color(1f, 0.55f, 0.08f);
        private static readonly Color Off = new Color(0.04f, 0.08f, 0.09f);
        private static readonly Color Spark = new Color(0.8f, 0.95f, 1f);

        private readonly DroneMarker marker;
        private GameObject model;
        private Renderer lamp;
        private MaterialPropertyBlock block;
        /// <summary>
        /// Earliest unscaled time for the next build attempt; each attempt moves it five seconds
        /// ahead, so a failed build is not retried every frame.
        /// </summary>
        private float nextBuild;
        /// <summary>
        /// Unscaled time until which Tick shows the white flash; it starts at zero, so nothing
        /// flashes until Shock is called.
        /// </summary>
        private float flashUntil;
        /// <summary>
        /// Holds one renderer per pad and is cleared at the start of each build, so a rebuild does
        /// not keep renderers from a destroyed model.
        /// </summary>
        private readonly List<Renderer> bolts = new List<Renderer>();
        private readonly List<Renderer> lights = new List<Renderer>();

        // The lamps hold a steady color, so the script goes to sleep once
        // the last animated state has passed.
        private bool animating = true;

        private DroneDefibrillator(DroneMarker marker)
        {
            this.marker = marker;
        }

        /// <summary>
        /// Creates the instance once and stores it on the marker, so every caller for the same
        /// marker shares its model, timers and flash state.
        /// </summary>
        internal static DroneDefibrillator For(DroneMarker marker)
        {
            return marker.DefibModule
                ?? (marker.DefibModule = new DroneDefibrillator(marker));
        }

        // A lit material with the given base color, smoothness and metallic.
        private static Material Lit(Shader shader, Color color, float smoothness, float metallic)
        {
            Material material = new Material(shader);
            // The base color is set unguarded, while smoothness and metallic below are set only if
            // the shader exposes them.
            material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            return material;
        }

        // Builds the module: two pads hanging under the chassis, a cord and
        // a bolt screen on each, and a charge screen with a ready lamp.
        private bool EnsureReady()
        {
            // Unity's overloaded bool test is false for a destroyed object as well as null, so a
            // destroyed model leads to a rebuild.
            if (model) return true;
            if (Time.unscaledTime < nextBuild) return false;
            nextBuild = Time.unscaledTime + 5f; // HDRP finishes loading late
            try
            {
                bolts.Clear();
                lights.Clear();
                model = new GameObject("Defibrillator module");
                model.layer = marker.gameObject.layer;
                // Passing false keeps the local coordinates, so every position below is relative
                // to the drone.
                model.transform.SetParent(marker.transform, false);

                Shader lit = Shader.Find("HDRP/Lit");
                // A missing shader throws into the catch block, which destroys the partly built
                // model instead of leaving it half made.
                if (lit == null) throw new System.InvalidOperationException("Missing HDRP/Lit shader.");
                Shader unlit = Shader.Find("HDRP/Unlit")
                    ?? throw new System.InvalidOperationException("Missing HDRP/Unlit shader.");

                Material painted = Lit(lit, new Color(0.92f, 0.66f, 0.06f), 0.55f, 0f);
                Material white = Lit(lit, new Color(0.05f, 0.052f, 0.056f), 0.45f, 0f);
                Material dark = Lit(lit, new Color(0.02f, 0.02f, 0.022f), 0.15f, 0f);
                Material red = Lit(lit, new Color(0.72f, 0.05f, 0.035f), 0.5f, 0f);
                Material metal = Lit(lit, new Color(0.75f, 0.76f, 0.77f), 0.65f, 0.6f);
                Material bright = Lit(lit, new Color(0.9f, 0.9f, 0.88f), 0.5f, 0f);
                Material grille = Lit(lit, new Color(0.03f, 0.033f, 0.036f), 0.6f, 0f);
                // One unlit material is shared by the bolts, charge lights and lamp; Tick varies
                // their colors per renderer through the property block.
                Material glow = new Material(unlit);
                glow.SetColor("_UnlitColor", Cyan);

                // Each pad hangs from its own posts; the cord reaches up to
                // the shared plate below the chassis.
                Transform root = model.transform;
                // Unity's cylinder primitive stands along Y, and a 90 degree turn about X lays it
                // along Z, the length of the pad.
                Quaternion pivot = Quaternion.Euler(90f, 0f, 0f);
                // The same parts are placed at mirrored positions: side -1 gives one pad and side
                // 1 the other.
                foreach (int side in new[] { -1, 1 })
                {
                    float x = DefibRules.PadX(side);

                    // The two posts the pad hangs from.
                    const float grip = DefibRules.PadZ;
                    // The gripX values are used as z coordinates, so the two posts stand one
                    // behind the other along the pad.
                    foreach (float gripX in new[] { 0.14f, 0.205f })
                        DroneHealBeam.Part(PrimitiveType.Cube, root, "Defibrillator post",
                            new Vector3(x, DefibRules.PostY, gripX), new Vector3(0.03f, 0.006f, 0.02f), metal);

                    // The stacked plates: shell, body, red rim.
                    Stadium(root, "Defibrillator shell", x, DefibRules.ShellY, grip, DefibRules.Width, 0.010f, DefibRules.Length, painted);
                    Stadium(root, "Defibrillator body", x, DefibRules.BodyY, grip, 0.122f, 0.008f, 0.182f, white);
                    Stadium(root, "Defibrillator rim", x, DefibRules.RimY, grip, 0.116f, 0.002f, 0.176f, red);

                    // The metal contact plate.
                    Stadium(root, "Defibrillator electrode", x, DefibRules.PlateY, grip, 0.104f, 0.004f, 0.164f, metal);

                    // The glowing bolt on the pad.
                    GameObject slot = new GameObject("Defibrillator bolt");
                    slot.layer = root.gameObject.layer;
                    slot.transform.SetParent(root, false);
                    // The bolt mesh is built at the pad's coordinates, so its object needs no
                    // offset of its own.
                    slot.AddComponent<MeshFilter>().sharedMesh = BoltMesh(x, grip);
                    MeshRenderer bolt = slot.AddComponent<MeshRenderer>();
                    bolt.sharedMaterial = glow;
                    bolts.Add(bolt);

                    // The handgrip beside the pad, held by two mounts.
                    float gripR = x + side * DefibRules.GripOut;
                    float gripY = DefibRules.GripY;
                    foreach (float sideGap in new[] { -0.045f, 0.045f })
                        DroneHealBeam.Part(PrimitiveType.Cube, root, "Defibrillator grip mount",
                            new Vector3(x + side * 0.066f, gripY, grip + sideGap),
                            new Vector3(0.014f, 0.010f, 0.014f), white);
                    DroneHealBeam.Part(PrimitiveType.Cylinder, root, "Defibrillator grip",
                        new Vector3(gripR, gripY, grip), new Vector3(DefibRules.GripWidth, DefibRules.GripHalf, DefibRules.GripWidth), dark).transform.localRotation = pivot;
                    // The ribs sit at z offsets of -0.04, -0.02, 0, 0.02 and 0.04 from the grip
                    // center.
                    for (int rib = 0; rib < 5; rib++) // rubber ribs along the grip
                        DroneHealBeam.Part(PrimitiveType.Cylinder, root, "Defibrillator grip rib",
                            new Vector3(gripR, gripY, grip - 0.04f + rib * 0.02f), new Vector3(0.022f, 0.002f, 0.022f), white).transform.localRotation = pivot;
                    // The trigger and the cap sit 0.003 beyond the two ends of the grip cylinder.
                    DroneHealBeam.Part(PrimitiveType.Cylinder, root, "Defibrillator trigger",
                        new Vector3(gripR, gripY, grip + DefibRules.GripHalf + 0.003f), new Vector3(0.015f, 0.004f, 0.015f), red).transform.localRotation = pivot;
                    DroneHealBeam.Part(PrimitiveType.Cylinder, root, "Defibrillator grip cap",
                        new Vector3(gripR, gripY, grip - DefibRules.GripHalf - 0.003f), new Vector3(0.017f, 0.004f, 0.017f), painted).transform.localRotation = pivot;

                    // The cord: a tube along the path from the pad to the plate.
                    GameObject cord = new GameObject("Defibrillator cord");
                    cord.layer = root.gameObject.layer;
                    cord.transform.SetParent(root, false);
                    cord.AddComponent<MeshFilter>().sharedMesh = CordMesh(DefibRules.CordPath(side));
                    cord.AddComponent<MeshRenderer>().sharedMaterial = dark;

                    // The socket where the cord meets the capacitor.
                    DroneHealBeam.Part(PrimitiveType.Cylinder, root, "Defibrillator socket",
                        new Vector3(DefibRules.UnitX + side * 0.052f, DefibRules.UnitY, DefibRules.UnitZ),
                        new Vector3(0.012f, 0.004f, 0.012f), metal).transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                }

                // The charge screen on the plate: five lights for the energy
                // left, a lamp for the readiness.
                float panelX = DefibRules.UnitX, panelY = DefibRules.UnitY, panelZ = DefibRules.UnitZ;
                // plate is 0.009 below the capacitor center; the screen parts are placed a little
                // below it.
                float plate = panelY - 0.009f;
                DroneHealBeam.Part(PrimitiveType.Cube, root, "Defibrillator capacitor",
                    new Vector3(panelX, panelY, panelZ), new Vector3(DefibRules.UnitWidth, DefibRules.UnitHeight, DefibRules.UnitDepth), white);
                DroneHealBeam.Part(PrimitiveType.Cube, root, "Defibrillator capacitor plate",
                    new Vector3(panelX, -0.2475f, panelZ), new Vector3(0.11f, 0.003f, 0.08f), metal);
                DroneHealBeam.Part(PrimitiveType.Cube, root, "Defibrillator cross panel",
                    new Vector3(panelX - 0.030f, plate - 0.0002f, panelZ - 0.008f), new Vector3(0.026f, 0.0008f, 0.026f), red);
                DroneHealBeam.Part(PrimitiveType.Cube, root, "Defibrillator cross",
                    new Vector3(panelX - 0.030f, plate - 0.0008f, panelZ - 0.008f), new Vector3(0.016f, 0.0006f, 0.005f), bright);
                DroneHealBeam.Part(PrimitiveType.Cube, root, "Defibrillator cross",
                    new Vector3(panelX - 0.030f, plate - 0.0008f, panelZ - 0.008f), new Vector3(0.005f, 0.0006f, 0.016f), bright);
                // Each light sits 0.0105 further along X: the first at panelX + 0.002, and at i =
                // 4 panelX + 0.044.
                for (int i = 0; i < DefibRules.Segments; i++)
                    lights.Add(DroneHealBeam.Part(PrimitiveType.Cube, root, "Defibrillator charge light",
                        new Vector3(panelX + 0.002f + i * 0.0105f, plate - 0.0005f, panelZ + 0.015f),
                        new Vector3(0.008f, 0.0012f, 0.007f), glow).GetComponent<Renderer>());
                DroneHealBeam.Part(PrimitiveType.Cube, root, "Defibrillator grille",
                    new Vector3(panelX + 0.023f, plate - 0.0005f, panelZ - 0.010f),
                    new Vector3(0.050f, 0.0012f, 0.012f), grille);
                // Six slats spaced 0.0085 apart run from panelX + 0.002 to panelX + 0.0445.
                for (int slat = 0; slat < 6; slat++)
                    DroneHealBeam.Part(PrimitiveType.Cube, root, "Defibrillator grille slat",
                        new Vector3(panelX + 0.002f + slat * 0.0085f, plate - 0.0008f, panelZ - 0.010f),
                        new Vector3(0.004f, 0.0008f, 0.012f), painted);
                lamp = DroneHealBeam.Part(PrimitiveType.Cylinder, root, "Defibrillator ready lamp",
                    new Vector3(panelX + 0.043f, plate - 0.0005f, panelZ + 0.015f),
                    new Vector3(0.006f, 0.0008f, 0.006f), glow).GetComponent<Renderer>();
                // Set so the first Tick after a build paints the new renderers, even when the
                // drone is idle.
                animating = true;
                marker.AddPaint(model, painted, white);
                return true;
            }
            catch (System.Exception exception)
            {
                // nextBuild was already moved ahead, so the next attempt comes only after the
                // five-second pause.
                if (model) Object.Destroy(model);
                model = null;
                Plugin.Instance.Report("Defibrillator module model failed", exception);
                return false;
            }
        }

        // A flat capsule plate: a box between the rounded ends.
        private static void Stadium(Transform parent, string name, float x, float y, float z,
                                    float width, float thickness, float length, Material material)
        {
            // Unity's cylinder is one unit wide and two tall, so the caps have radius width/2 and
            // height thickness. They are centered on the ends of the box, making the total length
            // middle + width = length. For the body, 0.182 - 0.122 gives a 0.06 box with caps at z
            // ±0.03.
            float middle = length - width;
            DroneHealBeam.Part(PrimitiveType.Cube, parent, name, new Vector3(x, y, z),
                new Vector3(width, thickness, middle), material);
            foreach (float offset in new[] { -middle * 0.5f, middle * 0.5f })
                DroneHealBeam.Part(PrimitiveType.Cylinder, parent, name, new Vector3(x, y, z + offset),
                    new Vector3(width, thickness * 0.5f, width), material);
        }

        // The lightning bolt over the pad's electrode: the outline is
        // filled top and bottom and joined by side walls.
        private static Mesh BoltMesh(float x, float z)
        {
            // Copies a rim point to a given height, since the rim itself is built at y = 0.
            Vector3 At(Vector3 point, float y) { return new Vector3(point.x, y, point.z); }

            // The outline is read as x,z pairs centered on 0.5 and scaled by BoltSize; x is also
            // narrowed by BoltSlim. A pair of (1, 0.5) lands at x + 0.5 * BoltSize * BoltSlim and
            // at z itself.
            float[] outline = BatteryRules.FastBoltOutline;
            Vector3[] rim = new Vector3[outline.Length / 2];
            for (int i = 0; i < rim.Length; i++)
                rim[i] = new Vector3(x + (outline[i * 2] - 0.5f) * DefibRules.BoltSize * DefibRules.BoltSlim, 0f, z + (outline[i * 2 + 1] - 0.5f) * DefibRules.BoltSize);

            const float top = DefibRules.BoltY, bottom = DefibRules.Lowest;
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            // One triangle with its own flat normal, wound to face it.
            void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 normal)
            {
                // If the edge cross product points away from the requested normal, swapping b and
                // c flips the winding so the two agree.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) < 0)
                {
                    Vector3 swap = c;
                    c = b;
                    b = swap;
                }
                // Each triangle gets three vertices of its own rather than shared ones, so every
                // face keeps its flat normal.
                triangles.Add(vertices.Count);
                triangles.Add(vertices.Count + 1);
                triangles.Add(vertices.Count + 2);
                vertices.Add(a);
                vertices.Add(b);
                vertices.Add(c);
                normals.Add(normal);
                normals.Add(normal);
                normals.Add(normal);
            }

            int[] cuts = BatteryRules.FastBoltTriangles;
            // The triangle table indexes the rim in triples; each triangle is emitted twice, as a
            // floor facing down and a top facing up.
            for (int i = 0; i < cuts.Length; i += 3)
            {
                Vector3 a = rim[cuts[i]], b = rim[cuts[i + 1]], c = rim[cuts[i + 2]];
                Face(At(a, bottom), At(b, bottom), At(c, bottom), Vector3.down);
                Face(At(a, top), At(b, top), At(c, top), Vector3.up);
            }
            for (int i = 0; i < rim.Length; i++)
            {
                // The modulo joins the last rim point back to the first, closing the wall.
                Vector3 a = rim[i], b = rim[(i + 1) % rim.Length];
                // (dz, 0, -dx) is perpendicular to the edge in the horizontal plane; which side it
                // faces follows the direction the outline runs.
                Vector3 normal = new Vector3(b.z - a.z, 0, a.x - b.x).normalized;
                Face(At(a, top), At(b, top), At(b, bottom), normal);
                Face(At(a, top), At(b, bottom), At(a, bottom), normal);
            }

            Mesh mesh = new Mesh { name = "Defibrillator bolt" };
            mesh.vertices = vertices.ToArray();
            mesh.normals = normals.ToArray();
            mesh.triangles = triangles.ToArray();
            // Vertices were assigned by hand, so the bounds must be recalculated for culling to
            // see the mesh.
            mesh.RecalculateBounds();
            return mesh;
        }

        // The charger cord as a tube swept along the path's centerline.
        private static Mesh CordMesh(float[] path)
        {
            // The path holds x,y,z triples; any leftover values past the last full triple are
            // ignored.
            int points = path.Length / 3;
            Vector3[] center = new Vector3[points];
            for (int i = 0; i < points; i++)
                center[i] = new Vector3(path[i * 3], path[i * 3 + 1], path[i * 3 + 2]);

            const int round = 6;
            const float radius = DefibRules.CordWire;
            Vector3[] vertices = new Vector3[points * round];
            Vector3[] normals = new Vector3[points * round];
            Vector3 previous = Vector3.zero;
            for (int i = 0; i < points; i++)
            {
                // The direction is the difference of the two neighboring points; at the ends it
                // falls back to a one-sided difference, such as center[1] - center[0] for i = 0.
                Vector3 along = (center[Mathf.Min(points - 1, i + 1)]
                    - center[Mathf.Max(0, i - 1)]).normalized;
                Vector3 across;
                if (i == 0)
                {
                    // Crossing with up fails when the cord runs nearly vertical, so the right axis
                    // is used once |along.y| reaches 0.9.
                    across = Vector3.Cross(along,
                        Mathf.Abs(along.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                }
                else
                {
                    // The ring may only turn as the cord turns.
                    across = (previous - along * Vector3.Dot(previous, along)).normalized;
                }
                previous = across;
                // along and across are perpendicular unit vectors, so down is a unit vector too,
                // and each ring point below has length one.
                Vector3 down = Vector3.Cross(along, across);
                for (int k = 0; k < round; k++)
                {
                    // With six points the ring steps every 60 degrees, giving the tube a hexagonal
                    // section.
                    float angle = k * Mathf.PI * 2f / round;
                    Vector3 ring = across * Mathf.Cos(angle) + down * Mathf.Sin(angle);
                    vertices[i * round + k] = center[i] + ring * radius;
                    normals[i * round + k] = ring;
                }
            }

            var triangles = new List<int>();
            // Every quad winds outward.
            for (int i = 0; i < points - 1; i++)
            {
                for (int k = 0; k < round; k++)
                {
                    // a and b are neighbors on ring i, and c and d are the matching points on ring
                    // i + 1; the modulo wraps index 5 back to 0.
                    int a = i * round + k, b = i * round + (k + 1) % round;
                    int c = a + round, d = b + round;
                    Vector3 spanMid = (center[i] + center[i + 1]) * 0.5f;
                    Vector3 faceNormal = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                    // Only triangle a,b,c is tested against the span's midpoint; the second
                    // triangle takes the same winding, and together they form the quad.
                    if (Vector3.Dot(faceNormal, vertices[a] - spanMid) >= 0f)
                        triangles.AddRange(new[] { a, b, c, b, d, c });
                    else
                        triangles.AddRange(new[] { a, c, b, b, c, d });
                }
            }

            Mesh mesh = new Mesh { name = "Defibrillator cord" };
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        internal void Show(bool installed)
        {
            // If the build is still throttled, the call does nothing, and the model keeps whatever
            // active state it had.
            if (EnsureReady()) model.SetActive(installed);
        }

        // A fired pulse shows as a white flash for a moment.
        internal void Shock()
        {
            // Uses the same unscaled clock that Tick compares against.
            flashUntil = Time.unscaledTime + DefibRules.FlashSeconds;
        }

        // Lights the charge screen by the pads' charge, pulses the bolts
        // while charged and blinks the ready lamp.
        internal void Tick(bool installed, float progress)
        {
            // Leaving early here avoids building a model only to hide it.
            if (!installed && !model) return;
            if (!EnsureReady()) return;

            model.SetActive(installed);
            if (!installed) return;

            float now = Time.unscaledTime;
            bool flash = now < flashUntil;
            bool lit = DefibRules.Lit(progress) > 0;
            // animating stays true for one more pass after the flash or charge ends, so the idle
            // colors get painted once before updates stop.
            if (!flash && !lit && !animating) return; // the lamps are still

            animating = flash || lit;
            if (block == null) block = new MaterialPropertyBlock();
            // beat swings between 0.6 and 1.0 at 20 radians per second, roughly 3.2 times a
            // second.
            float beat = 0.8f + 0.2f * Mathf.Sin(now * 20f);
            // While charged, brightness grows with progress: halfway to ReviveSeconds gives Cyan
            // times 2.25 times beat, and the clamp caps the factor at 3.5. The flash overrides
            // everything, and an idle pad is a dim 0.35.
            Color pulse = flash ? Spark * 6f
                : lit ? Cyan * ((1f + 2.5f * Mathf.Clamp01(progress / Rules.ReviveSeconds)) * beat)
                : Cyan * 0.35f;
            foreach (Renderer one in bolts) Paint(one, pulse);
            int count = DefibRules.Lit(progress);
            // Lights with an index below count glow; the rest show Off. For example, with count 3,
            // lights 0 to 2 are lit.
            for (int i = 0; i < lights.Count; i++) Paint(lights[i], flash ? Spark * 4f
                : i < count ? Cyan * 2f : Off);
            // The lamp is bright for the first half of each quarter second: at time 1.1, 4.4 % 1 =
            // 0.4 gives bright, and at 1.2, 0.8 gives dim.
            if (lamp) Paint(lamp, flash ? Spark * 4f : lit
                // Blinks four times a second while charged.
                ? (now * 4f % 1f < 0.5f ? Amber * 3f : Amber * 0.3f) : Amber * 0.3f);
        }

        private void Paint(Renderer renderer, Color color)
        {
            // Skips a renderer that is null or already destroyed.
            if (!renderer) return;
            // The block is reloaded from each renderer before the color is set, so the values of
            // one renderer do not carry over to the next.
            renderer.GetPropertyBlock(block);
            block.SetColor("_UnlitColor", color);
            renderer.SetPropertyBlock(block);
        }
    }
}

/*
 * Builds the charging station under a given root from an embedded binary mesh resource plus
 * procedural details. Build checks a header and then each mesh in turn, creating one child object
 * per mesh with a lit, unlit or screen material. Along the way it records sizes and anchor points
 * in static fields that other code reads, so those fields are meaningful only after Build has run.
 * Left landing guide meshes are reshaped by StretchGuide before their mesh is made, and their top
 * height resets DockOffset.y. After the meshes it adds body details, a hinged hatch holding the
 * hatch details, the pilot tablet and a hatch light, handing references to the marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace UtilityDrone
{
    // Loads and builds the station model with its details.
    internal static class StationModel
    {
        private const string ResourceName = "UtilityDrone.station.bin";
        private const int Magic = 827147347;
        /// <summary>
        /// Upper bound on the header's mesh count; counts outside 1 to 128 reject the file.
        /// </summary>
        private const int MaxMeshes = 128;
        /// <summary>
        /// Exact part names with special handling: the screen gets flipped UVs and an image
        /// material, and the strip is handed to the marker.
        /// </summary>
        private const string DockScreenPartName = "Dock management screen";
        private const string ChargeMeterPartName = "Charging status strip";

        /// <summary>
        /// Subtracted from every mesh offset, so parts are placed relative to this point rather
        /// than the file's frame.
        /// </summary>
        internal static Vector3 ModelOrigin;

        /// <summary>
        /// Static, so the image is loaded once and shared by every later Build.
        /// </summary>
        private static Texture2D screenTexture;

        /// <summary>
        /// Set by Build: DockOffset and BodyCenter are shifted into root-local space, FullCenter is
        /// forced to zero, and the sizes are kept as read.
        /// </summary>
        internal static Vector3 DockOffset;
        internal static Vector3 BodyCenter;
        internal static Vector3 BodySize;
        internal static Vector3 FullCenter;
        internal static Vector3 FullSize;
        internal static Vector3 ScreenCenter;
        internal static Vector3 ScreenSize;
        /// <summary>
        /// Half the full height plus a 0.005 margin; e.g. FullSize.y 1.4 gives 0.705.
        /// </summary>
        internal static float FloorOffset { get { return FullSize.y * 0.5f + 0.005f; } }

        /// <summary>
        /// Reshapes a landing guide in place. Its back edge is pushed to Z -0.485 and its inner X
        /// edge to ±0.34, while the far edges keep their positions.
        /// </summary>
        private static void StretchGuide(Vector3[] positions, Vector3 pivot)
        {
            const float back = -0.485f, innerX = 0.34f;
            var from = float.MaxValue;
            var to = float.MinValue;
            var oldX = float.MaxValue;
            var oldZ = float.MinValue;
            foreach (var p in positions)
            {
                // Extents are taken in pivot-shifted space: from/to are the min and max X, and
                // oldX/oldZ are the min and max Z.
                from = Mathf.Min(from, p.x + pivot.x);
                to = Mathf.Max(to, p.x + pivot.x);
                oldX = Mathf.Min(oldX, p.z + pivot.z);
                oldZ = Mathf.Max(oldZ, p.z + pivot.z);
            }
            // A guide whose X span centres below zero counts as the left one and is stretched
            // toward -0.34; otherwise it is stretched toward +0.34.
            var left = from + to < 0f;
            for (var i = 0; i < positions.Length; i++)
            {
                var x = positions[i].x + pivot.x;
                var z = positions[i].z + pivot.z;
                // Min Z moves to -0.485 and max Z stays; e.g. with min -0.3 and max 0.1, a vertex
                // at -0.1 goes to -0.485 + 0.2 * 0.585 / 0.4 = -0.1925.
                z = StationDetailRules.Stretch(z, oldX, oldZ, back);
                // On the left guide the max X is the moving end and min X stays; on a right guide
                // the roles are reversed.
                x = left
                    ? StationDetailRules.Stretch(x, to, from, -innerX)
                    : StationDetailRules.Stretch(x, from, to, innerX);
                // Removes the pivot again to return to mesh-local coordinates.
                positions[i].x = x - pivot.x;
                positions[i].z = z - pivot.z;
            }
        }

        /// <summary>
        /// Combines the body's X and Y with the full model's Z extent.
        /// </summary>
        internal static Vector3 SolidCenter
        {
            get { return new Vector3(BodyCenter.x, BodyCenter.y, FullCenter.z); }
        }
        internal static Vector3 SolidSize
        {
            get { return new Vector3(BodySize.x, BodySize.y, FullSize.z); }
        }

        /// <summary>
        /// Reads in a fixed order that must match the resource: magic, mesh count, five header
        /// vectors, then per mesh its name, offset, colour, emission, counts, vertices, normals,
        /// UVs and indices. A failed check throws and leaves any children already created under
        /// root in place.
        /// </summary>
        internal static void Build(Transform root, DroneStationMarker marker)
        {
            using (var stream = typeof(StationModel).Assembly.GetManifestResourceStream(ResourceName) ??
                throw new InvalidOperationException("Missing station model."))
            using (var reader = new BinaryReader(stream, System.Text.Encoding.UTF8))
            {
                if (reader.ReadInt32() != Magic)
                    throw new InvalidDataException("Invalid station model.");
                var meshCount = reader.ReadInt32();
                if (meshCount < 1 || meshCount > MaxMeshes)
                    throw new InvalidDataException("Invalid station mesh count.");
                // Header vector order is DockOffset, BodyCenter, BodySize, ModelOrigin, FullSize;
                // ModelOrigin arrives fourth, so the first two are shifted by it afterwards.
                DockOffset = Vector(reader);
                BodyCenter = Vector(reader);
                BodySize = Vector(reader);
                ModelOrigin = Vector(reader);
                FullSize = Vector(reader);
                DockOffset -= ModelOrigin;
                BodyCenter -= ModelOrigin;
                FullCenter = Vector3.zero;

                // Shader.Find returns null for an absent shader, so ?? falls back from HDRP to the
                // built-in shader.
                var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
                // Highest top of any left landing guide; stays at negative infinity when there is
                // none.
                var armTopY = float.NegativeInfinity;
                for (var meshIndex = 0; meshIndex < meshCount; meshIndex++)
                {
                    var nameLength = reader.ReadInt32();
                    if (nameLength < 1 || nameLength > 256)
                        throw new InvalidDataException("Invalid station part name.");
                    var name = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
                    var offset = Vector(reader);
                    var color = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    var emission = Vector(reader);
                    var vertexCount = reader.ReadInt32();
                    var indexCount = reader.ReadInt32();
                    // 65000 stays under the 65535-vertex limit of Unity's default 16-bit mesh
                    // index format, and the index count must form whole triangles.
                    if (vertexCount < 3 || vertexCount > 65000 || indexCount < 3 || indexCount > 1000000 ||
                        indexCount % 3 != 0)
                        throw new InvalidDataException("Invalid station mesh dimensions.");
                    var vertices = new Vector3[vertexCount];
                    var normals = new Vector3[vertexCount];
                    var uv = new Vector2[vertexCount];
                    var indices = new int[indexCount];
                    for (var i = 0; i < vertexCount; i++) vertices[i] = Vector(reader);
                    for (var i = 0; i < vertexCount; i++) normals[i] = Vector(reader);
                    for (var i = 0; i < vertexCount; i++)
                    {
                        var u = reader.ReadSingle();
                        var v = reader.ReadSingle();
                        // The screen flips both coordinates, turning its image by 180 degrees:
                        // (0.2, 0.9) becomes (0.8, 0.1).
                        uv[i] = name == DockScreenPartName ?
                            new Vector2(1f - u, 1f - v) : new Vector2(u, v);
                    }
                    for (var i = 0; i < indexCount; i++)
                    {
                        indices[i] = reader.ReadInt32();
                        // The uint cast turns negative indices into huge values, so one comparison
                        // rejects both negative and too-large indices.
                        if ((uint)indices[i] >= vertexCount) throw new InvalidDataException("Invalid station mesh index.");
                    }
                    // Stretching runs before the Mesh is made, so the recalculated bounds and
                    // armTopY both see the reshaped guide.
                    if (name.StartsWith("Left landing guide", StringComparison.Ordinal))
                        StretchGuide(vertices, offset);
                    var mesh = new Mesh { name = name, vertices = vertices, normals = normals, uv = uv, triangles = indices };
                    mesh.RecalculateBounds();
                    if (name.StartsWith("Left landing guide", StringComparison.Ordinal))
                        armTopY = Mathf.Max(armTopY, offset.y + mesh.bounds.max.y);
                    var part = new GameObject(name) { layer = 0 };
                    part.transform.SetParent(root, false);
                    part.transform.localPosition = offset - ModelOrigin;
                    part.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var unlit = name == DockScreenPartName;
                    // The screen, and any part whose emission length exceeds 0.01 (0.0001
                    // squared), uses an unlit shader, trying HDRP first, then Unlit/Texture, then
                    // the lit one.
                    var unlitShader = unlit || emission.sqrMagnitude > 0.0001f ?
                        Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Texture") ?? shader : shader;
                    var material = new Material(unlitShader);
                    // Properties are set only where the shader has them, so the same code serves
                    // HDRP and built-in materials.
                    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
                    if (material.HasProperty("_UnlitColor"))
                        material.SetColor("_UnlitColor", emission.sqrMagnitude > 0.0001f ?
                            new Color(emission.x, emission.y, emission.z, 1f) : color);
                    if (unlit)
                    {
                        ApplyScreenImage(material);
                        // Screen centre in root space is the part's position plus its mesh bounds
                        // centre.
                        ScreenCenter = part.transform.localPosition + mesh.bounds.center;
                        ScreenSize = mesh.bounds.size;
                    }
                    else if (emission.sqrMagnitude <= 0.0001f)
                    {
                        // Only lit parts get DroneSurface treatment; names starting with Cylinder
                        // take 0.7 and 0.85, all others 0.45 and 0.
                        DroneSurface.Project(mesh, part.transform.localPosition);
                        DroneSurface.Apply(material, Contact(name) ? 0.7f : 0.45f, Contact(name) ? 0.85f : 0f);
                    }
                    var renderer = part.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = material;
                    if (name == ChargeMeterPartName)
                    {
                        marker.ChargeMeter = renderer;
                        marker.MeterPosition = part.transform.localPosition;
                        // MeterRight is in mesh-local X, not root space.
                        marker.MeterRight = mesh.bounds.max.x;
                    }
                }
                // The whole resource must be consumed; trailing bytes reject it.
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("Unexpected station model data.");
                // When a left guide was seen, the dock height comes from DockingRules.SeatHeight
                // of its top, moved into root space; otherwise the header value stands.
                if (!float.IsInfinity(armTopY))
                    DockOffset.y = DockingRules.SeatHeight(armTopY) - ModelOrigin.y;
                var detail = new GameObject("Station details") { layer = 0 };
                detail.transform.SetParent(root, false);
                // Body details share the meshes' -ModelOrigin shift; the fresh renderer lists are
                // not kept.
                DroneModel.Details(detail, shader, StationDetailRules.All, -ModelOrigin, new List<Renderer>(), new List<Renderer>(), null, null);

                // Maintenance hatch: its own child of the dock so it can swing while the body stays still.
                // Its pivot sits at the hatch panel's bottom edge.
                var hatch = new GameObject("Maintenance hatch") { layer = 0 };
                hatch.transform.SetParent(root, false);
                hatch.transform.localPosition = new Vector3(0f, HatchRules.HingeY, HatchRules.HingeZ) - ModelOrigin;
                // The hatch's own position is subtracted as well, so while the hatch is unrotated
                // its details land where they would under root.
                DroneModel.Details(hatch, shader, StationDetailRules.Hatch, -ModelOrigin - hatch.transform.localPosition, new List<Renderer>(), new List<Renderer>(), null, null);
                marker.Hatch = hatch.transform;

                var tablet = new GameObject("Station pilot tablet") { layer = 0 };
                tablet.transform.SetParent(root, false);
                // Placed DockOut toward negative X, beside the tablet dock on the negative-X wall,
                // and turned to face -X.
                tablet.transform.localPosition = new Vector3(-TabletRules.DockOut, TabletRules.DockY, TabletRules.DockZ) - ModelOrigin;
                tablet.transform.localRotation = Quaternion.LookRotation(Vector3.left, Vector3.up);
                tablet.transform.localScale = Vector3.one * TabletRules.Scale;
                PilotTablets.Model(tablet.transform);
                marker.Tablet = tablet;

                var housingMaterial = new Material(shader);
                if (housingMaterial.HasProperty("_BaseColor")) housingMaterial.SetColor("_BaseColor", new Color(0.03f, 0.03f, 0.03f));
                var glowMaterial = new Material(Shader.Find("HDRP/Unlit") ?? shader);
                // Unlit glow is the amber scaled by LampGlow; the base colour stays unscaled.
                if (glowMaterial.HasProperty("_UnlitColor")) glowMaterial.SetColor("_UnlitColor", new Color(1f, 0.7f, 0.05f) * HatchRules.LampGlow);
                if (glowMaterial.HasProperty("_BaseColor")) glowMaterial.SetColor("_BaseColor", new Color(1f, 0.7f, 0.05f));
                var housing = DroneHealBeam.Part(PrimitiveType.Cube, root, "Hatch light bezel", new Vector3(0f, HatchRules.LightY, 0.4925f) - ModelOrigin,
                    new Vector3(0.094f, 0.032f, 0.005f), housingMaterial);
                var glow = DroneHealBeam.Part(PrimitiveType.Cube, root, "Hatch light", new Vector3(0f, HatchRules.LightY, 0.4955f) - ModelOrigin,
                    new Vector3(HatchRules.LightWidth, HatchRules.LightHeight, 0.004f), glowMaterial);
                housing.layer = glow.layer = 0;
                // Glow renderer and point light both start disabled; the marker keeps references
                // to them.
                marker.HatchLight = glow.GetComponent<Renderer>();
                marker.HatchLight.enabled = false;
                var glowPoint = new GameObject("Hatch light glow") { layer = 0 };
                glowPoint.transform.SetParent(root, false);
                // Sits at z 0.554, in front of the bezel at 0.4925 and the glow at 0.4955.
                glowPoint.transform.localPosition = new Vector3(0f, HatchRules.LightY, 0.554f) - ModelOrigin;
                var light = glowPoint.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.7f, 0.1f);
                light.range = HatchRules.GlowRange;
                light.intensity = HatchRules.GlowIntensity;
                light.shadows = LightShadows.None;
                light.enabled = false;
                marker.HatchGlow = light;
            }
        }

        /// <summary>
        /// Loads the embedded PNG once into the static texture, sets it on whichever of three
        /// colour-map properties the material has, and forces an opaque, depth-writing setup in the
        /// geometry queue.
        /// </summary>
        private static void ApplyScreenImage(Material material)
        {
            if (!screenTexture)
            {
                using (var stream = typeof(StationModel).Assembly.GetManifestResourceStream(
                    "UtilityDrone.dock-screen.png") ??
                    throw new InvalidOperationException("Missing dock screen image."))
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    // The 2x2 size is replaced by LoadImage; passing true marks the texture
                    // non-readable, dropping its CPU copy after upload, and the mipmaps serve
                    // trilinear filtering.
                    screenTexture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (!screenTexture.LoadImage(buffer.ToArray(), true))
                        throw new InvalidDataException("Invalid dock screen image.");
                    screenTexture.name = "Drone management screen";
                    // Clamp stops edge texels from sampling the opposite side.
                    screenTexture.wrapMode = TextureWrapMode.Clamp;
                    screenTexture.filterMode = FilterMode.Trilinear;
                }
            }
            foreach (var property in new[] { "_UnlitColorMap", "_BaseColorMap", "_MainTex" })
                if (material.HasProperty(property)) material.SetTexture(property, screenTexture);
            if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", new Color(0.8f, 0.8f, 0.8f, 1f));
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            material.EnableKeyword("_UNLIT_COLOR_MAP");
            // Transparency and alpha testing are switched off so the screen renders as plain
            // opaque geometry.
            material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.DisableKeyword("_ALPHATEST_ON");
            if (material.HasProperty("_SurfaceType")) material.SetFloat("_SurfaceType", (float)SurfaceType.Opaque);
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 1);
            material.SetOverrideTag("RenderType", "Opaque");
            material.renderQueue = (int)RenderQueue.Geometry;
        }

        private static bool Contact(string name)
        {
            return name.StartsWith("Cylinder", StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads three floats in x, y, z order, the layout of every vector in the resource.
        /// </summary>
        private static Vector3 Vector(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        internal static readonly Vector3 RearUnitCenter = new Vector3(0f, 0.681f, -0.479f);
        internal static readonly Vector3 RearUnitSize = new Vector3(0.666f, 0.302f, 0.180f);
    }
}

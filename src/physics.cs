/*
 * Builds the charging station's visible model at runtime from an embedded binary mesh resource and
 * an embedded screen image. It also records the model's key offsets and sizes in static fields
 * that other code reads. Build parses a header and then one record per part, creating a child
 * object with mesh, material and renderer under the given root, and hands the charging strip's
 * renderer to the marker. ApplyScreenImage loads the screen texture once and reuses it for later
 * builds. ShockSession is a separate two-state flag whose Begin and End report whether the state
 * actually changed.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Toggle = UnityEngine.UI.Toggle;

namespace UtilityDrone
{
    #region Station model

    internal sealed class ShockSession
    {
        internal bool Started { get; private set; }
        /// <summary>
        /// Returns true only on the transition into the started state, so a caller can tell a
        /// duplicate Begin apart from a real start. End mirrors this for stopping.
        /// </summary>
        internal bool Begin()
        {
            if (Started)
                return false;
            Started = true;
            return true;
        }
        internal bool End()
        {
            if (!Started)
                return false;
            Started = false;
            return true;
        }
    }

    internal static class StationModel
    {
        /// <summary>
        /// Written by Build. DockOffset and BodyCenter are shifted by ModelOrigin and FullCenter is
        /// zero, so positions are in the root's local space. All of them stay zero until Build has
        /// run.
        /// </summary>
        internal static Vector3 ModelOrigin, DockOffset, BodyCenter, BodySize, FullCenter, FullSize;
        static Texture2D screenTexture;
        /// <summary>
        /// Half the full height plus 0.005, i.e. the centre-to-bottom distance with a small gap.
        /// </summary>
        internal static float FloorOffset { get { return FullSize.y * .5f + .005f; } }
        internal static void Build(Transform root, DroneStationMarker marker)
        {
            // A missing resource throws here, and truncated data makes the reader throw. Either
            // way, corrupt input aborts the build with an exception.
            using (var input = typeof(StationModel).Assembly.GetManifestResourceStream("UtilityDrone.station.bin") ?? throw new InvalidOperationException("Missing station model."))
            using (var reader = new BinaryReader(input, Encoding.UTF8))
            {
                // After the header tag the layout is: part count (1–128) and five vectors (dock
                // offset, body centre, body size, origin, full size). Each part then has a name
                // length and name, position, RGBA colour, emission, vertex and index counts,
                // vertices, normals, UVs and indices.
                if (reader.ReadInt32() != 0x314D4453) throw new InvalidDataException("Invalid station model.");
                var count = reader.ReadInt32(); if (count < 1 || count > 128) throw new InvalidDataException("Invalid station mesh count.");
                DockOffset = Vector(reader); BodyCenter = Vector(reader); BodySize = Vector(reader); ModelOrigin = Vector(reader); FullSize = Vector(reader);
                DockOffset -= ModelOrigin; BodyCenter -= ModelOrigin; FullCenter = Vector3.zero;
                // Falls back to the built-in Standard shader when the HDRP lit shader is
                // unavailable.
                var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
                for (var i = 0; i < count; i++)
                {
                    var nameLength = reader.ReadInt32(); if (nameLength < 1 || nameLength > 256) throw new InvalidDataException("Invalid station part name.");
                    var name = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
                    var position = Vector(reader);
                    var color = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    var emission = Vector(reader);
                    var vertexCount = reader.ReadInt32(); var indexCount = reader.ReadInt32();
                    // The bounds cap allocations, and the multiple-of-3 rule ensures the indices
                    // form whole triangles.
                    if (vertexCount < 3 || vertexCount > 65000 || indexCount < 3 || indexCount > 1000000 || indexCount % 3 != 0)
                        throw new InvalidDataException("Invalid station mesh dimensions.");
                    var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount]; var uvs = new Vector2[vertexCount]; var triangles = new int[indexCount];
                    for (var j = 0; j < vertexCount; j++) vertices[j] = Vector(reader);
                    for (var j = 0; j < vertexCount; j++) normals[j] = Vector(reader);
                    for (var j = 0; j < vertexCount; j++)
                    {
                        var x = reader.ReadSingle();
                        var y = reader.ReadSingle();
                        // The screen part's UVs are mirrored on both axes, which turns its image
                        // 180 degrees.
                        uvs[j] = name == "Dock management screen" ? new Vector2(1 - x, 1 - y) : new Vector2(x, y);
                    }
                    // The unsigned cast makes negative indices fail the same bound check as
                    // indices that are too large.
                    for (var j = 0; j < indexCount; j++) { triangles[j] = reader.ReadInt32(); if ((uint)triangles[j] >= vertexCount) throw new InvalidDataException("Invalid station mesh index."); }
                    var mesh = new Mesh { name = name, vertices = vertices, normals = normals, uv = uvs, triangles = triangles }; mesh.RecalculateBounds();
                    // Part positions are taken relative to ModelOrigin, which places the model
                    // origin at the root.
                    var go = new GameObject(name); go.layer = 0; go.transform.SetParent(root, false); go.transform.localPosition = position - ModelOrigin; var filter = go.AddComponent<MeshFilter>(); filter.sharedMesh = mesh;
                    // The screen and any part whose emission is not near zero use an unlit shader,
                    // falling back to the lit shader if none is found.
                    bool screen = name == "Dock management screen"; var material = new Material(screen || emission.sqrMagnitude > .0001f ? Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Texture") ?? shader : shader);
                    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
                    // Emissive parts show their emission colour at full alpha, and other parts
                    // show their base colour.
                    if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", emission.sqrMagnitude > .0001f ? new Color(emission.x, emission.y, emission.z, 1f) : color);
                    if (screen) ApplyScreenImage(material);
                    var renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
                    // The charging strip's renderer, local position and right mesh bound are
                    // stored on the marker for later use.
                    if (name == "Charging status strip")
                    {
                        marker.ChargeMeter = renderer;
                        marker.MeterPosition = go.transform.localPosition;
                        marker.MeterRight = mesh.bounds.max.x;
                    }
                }
                // Leftover bytes mean the count or layout disagreed with the file, so they are
                // rejected as well.
                if (input.Position != input.Length) throw new InvalidDataException("Unexpected station model data.");
            }
        }
        static void ApplyScreenImage(Material material)
        {
            // The texture is kept in a static field, so only the first screen material loads it
            // and later ones share it.
            if (!screenTexture)
            {
                using (var input = typeof(StationModel).Assembly.GetManifestResourceStream("UtilityDrone.dock-screen.png") ?? throw new InvalidOperationException("Missing dock screen image."))
                using (var memory = new MemoryStream()) { input.CopyTo(memory); screenTexture = new Texture2D(2, 2, TextureFormat.RGBA32, true); if (!ImageConversion.LoadImage(screenTexture, memory.ToArray(), true)) throw new InvalidDataException("Invalid dock screen image."); screenTexture.name = "Drone management screen"; screenTexture.wrapMode = TextureWrapMode.Clamp; screenTexture.filterMode = FilterMode.Trilinear; }
            }
            // Sets the image on whichever texture slot the chosen shader exposes: HDRP unlit, HDRP
            // lit or legacy.
            foreach (var property in new[] { "_UnlitColorMap", "_BaseColorMap", "_MainTex" }) if (material.HasProperty(property)) material.SetTexture(property, screenTexture);
            if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", new Color(.8f, .8f, .8f, 1)); if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            // Forces an opaque surface that writes depth, so the screen is neither blended nor
            // alpha-clipped.
            material.EnableKeyword("_UNLIT_COLOR_MAP"); material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT"); material.DisableKeyword("_ALPHATEST_ON"); if (material.HasProperty("_SurfaceType")) material.SetFloat("_SurfaceType", 0); if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 1);
            // Queue 2000 is Unity's opaque geometry queue.
            material.SetOverrideTag("RenderType", "Opaque"); material.renderQueue = 2000;
        }
        /// <summary>
        /// Reads x, y and z as three consecutive floats, the order every vector in the model file
        /// uses.
        /// </summary>
        static Vector3 Vector(BinaryReader reader) => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
    #endregion
}

/*
 * Builds the drone from a binary mesh file embedded in the assembly. It reads each part's name,
 * position, color, emission and mesh, creates a child GameObject with its own material, and sorts
 * the parts by name into the lists and fields that DroneMarker uses. After the last part it checks
 * that the stream has ended and that the required parts exist. It then reparents rotor sub-meshes
 * under their rotors and door parts under new hinge objects, and hands the arrays to the marker.
 * It also overwrites the static dock, top and camera measurements, which are shared state, so the
 * most recent Build sets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace UtilityDrone;

internal static class DroneModel
{
    internal const float ModelScale = 1.0f;
    internal static float DockHeight = 0.48f;
    internal static float TopHeight = 0.6f;
    internal static float CameraHeight = 0.052f, CameraForward = 0.39f;

    internal static MeshRenderer Build(GameObject root, DroneMarker marker, Shader shader)
    {
        using Stream stream = typeof(DroneModel).Assembly.GetManifestResourceStream("UtilityDrone.model.bin")
            ?? throw new InvalidOperationException("Missing drone model.");
        using BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);
        // The header must match this constant, and the part count that follows must lie between 1
        // and 128.
        if (reader.ReadInt32() != 0x314D4455) throw new InvalidDataException("Invalid drone model.");
        int count = reader.ReadInt32();
        if (count < 1 || count > 128) throw new InvalidDataException("Invalid model part count.");
        MeshRenderer body = null;
        // The lowest and highest y across all parts, taken from each mesh's bounds offset by the
        // part's position, set DockHeight and TopHeight.
        float minimum = float.PositiveInfinity, maximum = float.NegativeInfinity;
        List<Transform> propellers = new List<Transform>();
        List<Renderer> emptyLockMounts = new List<Renderer>();
        List<Renderer> emptySprayMounts = new List<Renderer>();
        List<Renderer>[] moduleParts = {new List<Renderer>(), new List<Renderer>(), new List<Renderer>(), new List<Renderer>()};
        List<Renderer> bodyPaint = new List<Renderer>(), chassisPaint = new List<Renderer>();
        for (int partIndex = 0; partIndex < count; partIndex++)
        {
            int nameLength = reader.ReadInt32();
            if (nameLength < 1 || nameLength > 256) throw new InvalidDataException("Invalid part name.");
            string name = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
            // Each part record is read in this order: name, position, RGBA color, emission, vertex
            // and index counts, then positions, normals, UVs and indices; changing the order would
            // misread every later part.
            Vector3 position = ReadVector(reader) * ModelScale;
            Color color = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            Vector3 emission = ReadVector(reader);
            int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32();
            // The vertex count stays within Unity's default 16-bit index format, and the index
            // count must form whole triangles.
            if (vertexCount < 3 || vertexCount > 65000 || indexCount < 3 || indexCount > 1000000 || indexCount % 3 != 0)
                throw new InvalidDataException("Invalid mesh size.");
            Vector3[] vertices = new Vector3[vertexCount];
            for (int i = 0; i < vertexCount; i++) vertices[i] = ReadVector(reader) * ModelScale;
            Vector3[] normals = new Vector3[vertexCount];
            for (int i = 0; i < vertexCount; i++) normals[i] = ReadVector(reader);
            Vector2[] uvs = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++) uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            int[] indices = new int[indexCount];
            for (int i = 0; i < indexCount; i++)
            {
                indices[i] = reader.ReadInt32();
                // The unsigned cast rejects negative indices as well as indices past the last
                // vertex.
                if ((uint)indices[i] >= vertexCount) throw new InvalidDataException("Invalid mesh index.");
            }
            Mesh mesh = new Mesh { name = name, vertices = vertices, normals = normals, uv = uvs, triangles = indices };
            mesh.RecalculateBounds();
            minimum = Mathf.Min(minimum, position.y + mesh.bounds.min.y);
            maximum = Mathf.Max(maximum, position.y + mesh.bounds.max.y);
            GameObject part = new GameObject(name) { layer = root.layer };
            part.transform.SetParent(root.transform, false);
            part.transform.localPosition = position;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer piece = part.AddComponent<MeshRenderer>();
            bool lamp = name == "Battery beacon lens", battery = name == "Battery charge meter";
            bool emissive = emission.sqrMagnitude > 0.0001f;
            // The beacon lens ignores the file's emission and gets green scaled by 3.75, which
            // gives (0.1875, 3.75, 0.45).
            if (lamp) emission = new Vector3(0.05f, 1, 0.12f) * 3.75f;
            // Lamp, emissive and battery parts use the HDRP unlit shader when it is found and the
            // passed shader otherwise.
            Material material = new Material(lamp || emissive || battery ? Shader.Find("HDRP/Unlit") ?? shader : shader);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_UnlitColor"))
                material.SetColor("_UnlitColor", lamp || emissive ? new Color(emission.x, emission.y, emission.z, 1) : color);
            piece.sharedMaterial = material;
            int mountModule = ModuleRules.EmptyMount(name);
            if (mountModule == 2) emptyLockMounts.Add(piece);
            else if (mountModule == 3) emptySprayMounts.Add(piece);
            int module = ModuleRules.Part(name);
            if (module >= 0)
            {
                moduleParts[module].Add(piece);
                piece.enabled = false;
                part.SetActive(false);
            }
            int paint = PaintRules.Group(name);
            if (paint == 1) bodyPaint.Add(piece);
            else if (paint == 2) chassisPaint.Add(piece);
            if (battery)
            {
                marker.BatteryMeter = piece;
                marker.MeterPosition = position;
                marker.MeterRight = mesh.bounds.max.x;
                // The meter starts full, and this call also starts DroneMarker's one-second meter
                // throttle.
                marker.UpdateBatteryMeter(1);
            }
            // The camera height is the vertical center of this lens's bounds, and the forward
            // distance is its front face plus 0.015.
            if (name == "Camera lens.001")
            {
                CameraHeight = position.y + mesh.bounds.center.y;
                CameraForward = position.z + mesh.bounds.max.z + 0.015f;
            }
            if (name == "Utility drone body") body = piece;
            // Rotor sub-meshes, whose names contain " material ", are left out here and attached
            // to their rotor after the loop.
            if (name.StartsWith("Rotor ", System.StringComparison.Ordinal) && !name.Contains(" material ")) propellers.Add(part.transform);
            if (lamp)
            {
                marker.BeaconLens = piece;
                // The part's own material becomes the lit state. The full and charging variants
                // copy it and change only its colors, while the idle variant uses the plain shader
                // with a dim green.
                marker.BeaconLitMaterial = material;
                Material full = new Material(material);
                Color brightGreen = new Color(0.75f / 16, 15.0f / 16, 1.8f / 16);
                if (full.HasProperty("_UnlitColor")) full.SetColor("_UnlitColor", brightGreen);
                if (full.HasProperty("_BaseColor")) full.SetColor("_BaseColor", new Color(0.2f / 16, 4.0f / 16, 0.48f / 16));
                marker.BeaconFullMaterial = full;
                Material charging = new Material(material);
                if (charging.HasProperty("_UnlitColor")) charging.SetColor("_UnlitColor", new Color(60.0f / 16, 3.0f / 16, 1.2f / 16));
                if (charging.HasProperty("_BaseColor")) charging.SetColor("_BaseColor", Color.red);
                marker.BeaconChargingMaterial = charging;
                Material off = new Material(shader);
                Color dim = new Color(0.05f, 0.32f, 0.08f);
                if (off.HasProperty("_BaseColor")) off.SetColor("_BaseColor", dim);
                if (off.HasProperty("_UnlitColor")) off.SetColor("_UnlitColor", dim);
                marker.BeaconIdleMaterial = off;
                marker.SetBeaconLit(false);
                // The beacon light sits 0.015 above the top of the lens bounds, and the headlight
                // below sits 0.003 in front of the camera lens.
                marker.BeaconPosition = position + mesh.bounds.center
                    + Vector3.up * (mesh.bounds.extents.y + 0.015f);
            }
            if (name == "Camera lens")
                marker.HeadlightPosition = position + mesh.bounds.center
                    + Vector3.forward * (mesh.bounds.extents.z + 0.003f);
        }
        // Trailing bytes, a rotor count other than four, or a missing body, lens or meter each
        // reject the model.
        if (stream.Position != stream.Length || propellers.Count != 4 || !body || !marker.BeaconLens || !marker.BatteryMeter)
            throw new InvalidDataException("Incomplete drone model.");
        foreach (Transform rotor in propellers)
            for (int material = 1; material < 16; material++)
            {
                // Sub-meshes are looked up as "<rotor> material 1", "2" and so on, stopping at the
                // first missing number. They keep their world pose, so they spin with the rotor.
                Transform child = root.transform.Find(rotor.name + " material " + material);
                if (!child) break;
                child.SetParent(rotor, true);
            }
        marker.EmptyLockMount = emptyLockMounts.ToArray();
        marker.EmptySprayMount = emptySprayMounts.ToArray();
        marker.ZapParts = moduleParts[0].ToArray();
        marker.DefibParts = moduleParts[1].ToArray();
        marker.LockParts = moduleParts[2].ToArray();
        marker.SprayParts = moduleParts[3].ToArray();
        marker.Rotors = propellers.ToArray();
        marker.BodyPaint = bodyPaint.ToArray();
        marker.ChassisPaint = chassisPaint.ToArray();
        marker.LeftCargoDoor = Hinge(root, "Left cargo door panel", "Left cargo door handle", true);
        marker.RightCargoDoor = Hinge(root, "Right cargo door panel", "Right cargo door handle", false);
        // Puts the lowest point 0.085 above the dock: with a minimum of −0.4, DockHeight is 0.485.
        DockHeight = 0.085f - minimum;
        TopHeight = maximum;
        return body;
    }

    /// <summary>
    /// Creates a pivot at one x edge of the panel, min x for the left door and max x for the right,
    /// at the panel's center height and depth. It then moves the panel and handle under the pivot
    /// while keeping their world pose, so rotating the hinge swings both.
    /// </summary>
    private static Transform Hinge(GameObject root, string panelName, string handleName, bool left)
    {
        Transform panel = root.transform.Find(panelName), handle = root.transform.Find(handleName);
        if (!panel || !handle) throw new InvalidDataException("Missing cargo door parts.");
        Bounds bounds = panel.GetComponent<MeshFilter>().sharedMesh.bounds;
        Transform hinge = new GameObject(left ? "Left cargo door hinge" : "Right cargo door hinge").transform;
        hinge.SetParent(root.transform, false);
        hinge.localPosition = panel.localPosition + new Vector3(left ? bounds.min.x : bounds.max.x, bounds.center.y, bounds.center.z);
        panel.SetParent(hinge, true);
        handle.SetParent(hinge, true);
        return hinge;
    }

    private static Vector3 ReadVector(BinaryReader reader) => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}

/*
 * Builds and drives a drone-mounted shotgun model. For returns one instance per marker and caches
 * it there. EnsureReady builds the model on first use from an embedded binary mesh resource,
 * creating child mesh parts with colored materials, a 3D audio source and a muzzle light. Show,
 * Tick and Blast each call EnsureReady first, so a failed build is tried again on the next call.
 * The shot sounds and the compatible ammo ID are copied once, into static fields, from the first
 * item prefab that carries a ShotgunItem. Aim is a static helper that turns a pose into the shot
 * ray.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace UtilityDrone;

internal sealed class DroneShotgun
{
    internal const int Mode = 4;
    /// <summary>
    /// Marker-local point for the flash light; it is used both as the light's local position under
    /// the model and, through TransformPoint, on each Blast.
    /// </summary>
    internal static readonly Vector3 LocalMuzzle = new(0.0125f, 0.45f, 0.335f);
    private readonly DroneMarker marker;
    private GameObject model;
    private AudioSource audio;
    private Light flash;
    /// <summary>
    /// Unscaled-time deadline; Tick keeps the flash lit only while the clock is below it.
    /// </summary>
    private float flashUntil;
    /// <summary>
    /// Null until an item prefab with a ShotgunItem is found; until then every load call searches
    /// again.
    /// </summary>
    private static int? ammoType;
    private static AudioClip[] reports;

    internal DroneShotgun(DroneMarker marker) { this.marker = marker; }

    internal static DroneShotgun For(DroneMarker marker)
    {
        // The compound assignment creates the module only once per marker and stores it on the
        // marker.
        return marker.ShotgunModule ??= new DroneShotgun(marker);
    }

    private static void LoadSoundsAndAmmoType()
    {
        // Returns early once loaded, or while the round or its item list does not exist yet, so
        // early calls simply try again later.
        if (ammoType.HasValue || !StartOfRound.Instance || !StartOfRound.Instance.allItemsList) return;
        var gun = StartOfRound.Instance.allItemsList.itemsList
            .Where(i => i && i.spawnPrefab).Select(i => i.spawnPrefab.GetComponent<ShotgunItem>()).FirstOrDefault(g => g);
        if (!gun) return;
        ammoType = gun.gunCompatibleAmmoID;
        reports = gun.gunShootSFX;
    }

    internal static bool IsShell(GrabbableObject item)
    { LoadSoundsAndAmmoType(); return item is GunAmmo ammo && ammoType.HasValue && ammo.ammoType == ammoType.Value; }

    internal bool EnsureReady()
    {
        // Unity's null check also treats a destroyed model as not built, which triggers a rebuild.
        if (model) return true;
        try
        {
            model = new GameObject("Custom single-barrel shotgun");
            model.transform.SetParent(marker.transform, false);
            using Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("UtilityDrone.shotgun.bin")
                ?? throw new InvalidOperationException("Missing custom shotgun model.");
            using BinaryReader r = new(stream);
            // The resource must start with a fixed header integer, otherwise the build is aborted.
            if (r.ReadInt32() != 0x314D4455) throw new InvalidDataException("Invalid shotgun mesh.");
            int parts = r.ReadInt32();
            // Each bound check throws, and the catch below rolls back everything built so far.
            if (parts is < 1 or > 32) throw new InvalidDataException("Invalid shotgun part count.");
            Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit");
            for (int p = 0; p < parts; p++)
            {
                // Name length in bytes must be 1 to 256; the name is decoded as UTF-8.
                int count = r.ReadInt32(); if (count is < 1 or > 256) throw new InvalidDataException();
                string name = System.Text.Encoding.UTF8.GetString(r.ReadBytes(count));
                // Part record layout: name, local position, RGBA color, then a second vector that
                // is read only to advance the stream.
                Vector3 localPosition = Vector(r); Color color = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                Vector3 _ = Vector(r);
                int vc = r.ReadInt32(), ic = r.ReadInt32();
                // The triangle index count must be a multiple of 3, so 36 indices make 12
                // triangles; a vertex count of at most 65000 fits Unity's default 16-bit index
                // format.
                if (vc is < 3 or > 65000 || ic is < 3 or > 200000 || ic % 3 != 0) throw new InvalidDataException();
                Vector3[] vertices = new Vector3[vc], normals = new Vector3[vc]; Vector2[] uv = new Vector2[vc]; int[] tri = new int[ic];
                for (int i = 0; i < vc; i++) vertices[i] = Vector(r);
                for (int i = 0; i < vc; i++) normals[i] = Vector(r);
                for (int i = 0; i < vc; i++) uv[i] = new(r.ReadSingle(), r.ReadSingle());
                // The unsigned cast turns negative indices into huge values, so one comparison
                // rejects both negative and out-of-range indices.
                for (int i = 0; i < ic; i++) { tri[i] = r.ReadInt32(); if ((uint)tri[i] >= vc) throw new InvalidDataException(); }
                GameObject part = new(name);
                part.transform.SetParent(model.transform, false);
                part.transform.localPosition = localPosition;
                // Vertices are assigned before triangles because Unity validates triangle indices
                // against the current vertex array.
                Mesh mesh = new() { name = name, vertices = vertices, normals = normals, uv = uv, triangles = tri };
                mesh.RecalculateBounds();
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = part.AddComponent<MeshRenderer>();
                Material mat = new(shader);
                mat.SetColor("_BaseColor", color);
                // The color is also set as the unlit color when the shader has that property, so
                // the part is colored whichever HDRP shader was found.
                if (mat.HasProperty("_UnlitColor")) mat.SetColor("_UnlitColor", color);
                renderer.sharedMaterial = mat;
                // Every part renderer is listed in ShotgunClamps, and parts whose names contain
                // "body" or "chassis" also join the marker's paint lists. The catch relies on
                // ShotgunClamps to strip them out again.
                marker.ShotgunClamps = marker.ShotgunClamps.Concat(new Renderer[] { renderer }).ToArray();
                if (name.Contains("body")) marker.BodyPaint = marker.BodyPaint.Concat(new Renderer[] { renderer }).ToArray();
                if (name.Contains("chassis")) marker.ChassisPaint = marker.ChassisPaint.Concat(new Renderer[] { renderer }).ToArray();
            }
            // Fully 3D sound with linear fade from 2 to 80 units and no Doppler shift.
            audio = model.AddComponent<AudioSource>(); audio.playOnAwake = false; audio.spatialBlend = 1; audio.dopplerLevel = 0;
            audio.minDistance = 2; audio.maxDistance = 80; audio.rolloffMode = AudioRolloffMode.Linear;
            GameObject light = new("Shotgun muzzle flash"); light.transform.SetParent(model.transform, false);
            light.transform.localPosition = LocalMuzzle; flash = light.AddComponent<Light>();
            // The light starts disabled; only Blast and Tick turn it on.
            flash.color = new Color(1f, .65f, .2f); flash.range = 4; flash.intensity = 12; flash.enabled = false;
            // Called after every renderer is registered so the marker repaints the new parts.
            marker.InvalidatePaint();
            return true;
        }
        catch (Exception ex)
        {
            // Rollback: destroys the partial model, removes its renderers from both paint lists
            // and empties ShotgunClamps, then returns false so callers skip their work.
            if (model) UnityEngine.Object.Destroy(model);
            model = null;
            marker.BodyPaint = marker.BodyPaint.Where(r => !marker.ShotgunClamps.Contains(r)).ToArray();
            marker.ChassisPaint = marker.ChassisPaint.Where(r => !marker.ShotgunClamps.Contains(r)).ToArray();
            marker.ShotgunClamps = Array.Empty<Renderer>();
            Plugin.Instance.Report("Custom shotgun model failed", ex); return false;
        }
    }

    internal void Show(bool installed)
    {
        if (EnsureReady()) model.SetActive(installed);
    }

    private static Vector3 Vector(BinaryReader r) { return new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

    internal void Tick(DroneState state, bool installed, float pitch)
    {
        // Avoids building the model just to hide it when the shotgun was never installed.
        if (!installed && !model) return;
        if (!EnsureReady()) return;
        model.SetActive(installed);
        // For example, a Blast at 10.00 s keeps the flash on until 10.08 s, and only while
        // installed.
        if (flash) flash.enabled = installed && Time.unscaledTime < flashUntil;
    }

    internal static void Aim(Vector3 position, float yaw, float pitch, out Vector3 origin, out Vector3 direction, out Vector3 target)
    {
        // Pitch rotates about X and yaw about Y; pitch 0 with yaw 90 gives +X.
        Quaternion rotation = Quaternion.Euler(pitch, yaw, 0); direction = rotation * Vector3.forward;
        // The same camera offset is used as the spray-paint anchor: up by CameraHeight, then
        // forward along the aim by CameraForward.
        origin = position + Vector3.up * DroneModel.CameraHeight + direction * DroneModel.CameraForward;
        target = origin + direction * ShotgunRules.Range;
    }

    internal void Blast(Plugin plugin, ulong operatorId, Vector3 position, Vector3 direction, bool inside, bool inShip)
    {
        if (!EnsureReady()) return;
        LoadSoundsAndAmmoType();
        // Plays a random report clip only when clips were loaded.
        if (audio && reports is { Length: > 0 }) audio.PlayOneShot(reports[UnityEngine.Random.Range(0, reports.Length)]);
        flashUntil = Time.unscaledTime + .08f;
        // The light is re-placed at the muzzle in world space on every shot.
        if (flash) { flash.transform.position = marker.transform.TransformPoint(LocalMuzzle); flash.enabled = true; }
    }
}

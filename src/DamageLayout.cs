/*
 * Supplies the drone's damage-mark layout from a JSON file in the BepInEx config folder, else from
 * an embedded resource, else from DamageLayoutData's defaults. Current loads on first use, Poll
 * reloads whenever the file's write time changes, and each load raises Version so users can notice
 * a new layout.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace UtilityDrone;

[Serializable]
public sealed class DamageLayoutData {
    public int version = 1;
    public DamagePoint smoke = new DamagePoint { x = 0f, y = DroneDamage.SmokeTop, z = 0f };
    public DamageMarkData[] marks = Array.Empty<DamageMarkData>();
}

[Serializable]
public sealed class DamagePoint {
    public float x, y, z;
}

[Serializable]
public sealed class DamageMarkData {
    public string kind = "";
    public int tier = HealthRules.Damaged;
    public float x, y, z, size, spin;
    public int seed;
}

internal static class DamageLayout {
    static DamageLayoutData current;
    /// <summary>
    /// MinValue means no file, so deleting the file also changes the stamp and causes a reload.
    /// </summary>
    static DateTime stamp = DateTime.MinValue;
    static float nextPoll;

    internal static int Version { get; private set; }

    internal static string CustomPath =>
        Path.Combine(Paths.ConfigPath, "UtilityDrone.damage-layout.json");

    internal static DamageLayoutData Current {
        get {
            if (current == null) Load();
            return current;
        }
    }

    internal static Vector3 SmokePoint {
        get {
            DamagePoint p = Current.smoke;
            return p == null || !DamageLayoutRules.ValidPoint(p.x, p.y, p.z)
                ? new Vector3(0f, DroneDamage.SmokeTop, 0f)
                : new Vector3(p.x, p.y, p.z);
        }
    }

    // Two-second cheap poll of the custom file's write time.
    internal static void Poll() {
        if (Time.unscaledTime < nextPoll) return;
        nextPoll = Time.unscaledTime + DamageLayoutRules.PollSeconds;
        DateTime write;
        // An I/O error skips this poll and leaves the stamp, so the next poll tries again.
        try { write = File.Exists(CustomPath) ? File.GetLastWriteTimeUtc(CustomPath) : DateTime.MinValue; }
        catch { return; }
        if (write != stamp) Load();
    }

    static void Load() {
        string path = CustomPath;
        DamageLayoutData loaded = null;
        try {
            // The stamp is taken before parsing, so a file that fails to parse is not retried
            // until it is written again.
            stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (stamp != DateTime.MinValue) {
                loaded = Parse(File.ReadAllText(path));
                if (loaded == null) Plugin.Instance?.Report("Drone damage layout", new InvalidDataException($"{path} could not be read; using the built-in layout."));
                else Plugin.Instance?.Info($"Drone damage layout loaded from {path}: {loaded.marks.Length} marks.");
            }
        } catch (Exception e) { Plugin.Instance?.Report("Drone damage layout", e); }
        if (loaded == null) {
            try {
                using var stream = typeof(DamageLayout).Assembly.GetManifestResourceStream("UtilityDrone.damage-layout.json");
                if (stream != null) using (var reader = new StreamReader(stream)) loaded = Parse(reader.ReadToEnd());
            } catch (Exception e) { Plugin.Instance?.Report("Drone damage layout", e); }
        }
        // Version rises on every load, even when the layout read is the same.
        current = loaded ?? new DamageLayoutData();
        Version++;
    }

    static DamageLayoutData Parse(string json) {
        DamageLayoutData value = JsonUtility.FromJson<DamageLayoutData>(json);
        if (value == null) return null;
        value.marks ??= Array.Empty<DamageMarkData>();
        // Null or invalid marks are dropped one by one instead of rejecting the file, and only the
        // first MaxMarks are kept.
        value.marks = Array.FindAll(value.marks, m => m != null && DamageLayoutRules.Valid(m.kind, m.tier, m.x, m.y, m.z, m.size, m.spin));
        if (value.marks.Length > DamageLayoutRules.MaxMarks) Array.Resize(ref value.marks, DamageLayoutRules.MaxMarks); // bounds the per-refresh work
        return value;
    }
}

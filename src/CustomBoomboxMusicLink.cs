/*
 * Builds the drone boombox playlist from another BepInEx plugin's song list, reached only through
 * reflection, and loads the drone's own decoded copy of each song that has a file on disk. Find
 * resolves the reflected properties once. Playlist rebuilds the list on each call and records in
 * paths which slots have a file behind them. Want starts a Load coroutine on the current
 * DroneRunner for one slot, and Give files the result in copies or unloadable, so the next
 * Playlist call uses either that copy or the plugin's clip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace UtilityDrone;

// Bridge to the CustomBoomboxMusic plugin. Nothing here names its assembly: the plugin is found by
// its GUID and its song list through reflection, and when either the plugin or the list is absent
// the drone keeps the game's own music.
internal static class CustomBoomboxMusicLink {
    internal const string PluginId = "songmodder.CustomBoomboxMusic";
    internal const string ManagerType = "CustomBoomboxMusic.AudioManager";
    internal const string PluginType = "CustomBoomboxMusic.CustomBoomboxMusic";

    /// <summary>
    /// searched makes the lookup run once per session even when it finds nothing; failed turns
    /// Playlist off after any exception it catches.
    /// </summary>
    static bool searched, failed;
    static PropertyInfo clips, includeVanilla;
    static PropertyInfo clipOf, pathOf;
    static object owner;

    /// <summary>
    /// Returns whether the song list property was found, searching the plugin's own assembly first
    /// and then all loaded types; owner is the target IncludeVanilla is read from.
    /// </summary>
    static bool Find() {
        if (searched) return clips != null;
        searched = true;
        bool installed = Chainloader.PluginInfos.ContainsKey(PluginId);
        Type manager = null;
        Type plugin = null;
        if (Chainloader.PluginInfos.TryGetValue(PluginId, out BepInEx.PluginInfo info) && info.Instance) {
            manager = info.Instance.GetType().Assembly.GetType(ManagerType);
            plugin = info.Instance.GetType();
        }
        manager ??= AccessTools.TypeByName(ManagerType);
        plugin ??= AccessTools.TypeByName(PluginType);
        clips = manager == null ? null : AccessTools.Property(manager, "AudioClips");
        if (plugin != null) {
            includeVanilla = AccessTools.Property(plugin, "IncludeVanilla");
            owner = AccessTools.Property(plugin, "Instance")?.GetValue(null) ?? (info?.Instance ? info.Instance : null);
        }
        if (clips != null) Plugin.Instance.Info("CustomBoomboxMusic found: the drone's boombox plays its songs.");
        else if (installed || manager != null)
            Plugin.Instance.Warn($"CustomBoomboxMusic is installed but its song list was not found (manager {(manager==null?"missing":"found")}); the drone plays the game's songs.");
        return clips != null;
    }

    // The mod's songs followed by the game's own where that mod includes them; null when there is
    // nothing to play.
    internal static AudioClip[] Playlist(AudioClip[] vanilla) {
        if (failed || !Find()) return null;
        try {
            // AudioClips is read as a static property; a value that is not enumerable gives no
            // playlist.
            if (clips.GetValue(null) is not IEnumerable list) return null;
            List<AudioClip> playable = new();
            List<string> recipe = new();
            foreach (object entry in list) {
                if (entry == null) continue;
                // Both entry properties are resolved from the first non-null entry and reused for
                // every later entry and call.
                clipOf ??= AccessTools.Property(entry.GetType(), "AudioClip");
                pathOf ??= AccessTools.Property(entry.GetType(), "FilePath");
                AudioClip clip = clipOf?.GetValue(entry) as AudioClip;
                string path = pathOf?.GetValue(entry) as string;
                // A song with a readable file plays the drone's own copy once it has loaded;
                // otherwise the mod's clip is used.
                if (path != null && !unloadable.Contains(path) && File.Exists(path)) {
                    // The slot stays null until a copy exists, while recipe keeps the path so Want
                    // can load it by this same index.
                    playable.Add(copies.TryGetValue(path, out AudioClip copy) && copy ? copy : null);
                    recipe.Add(path);
                    continue;
                }
                // An entry with neither a usable file nor a live clip is dropped, so indexes
                // follow the returned array rather than the plugin's list.
                if (clip) { playable.Add(clip); recipe.Add(null); }
            }
            // The game's songs are added when the plugin supplied none, when IncludeVanilla was
            // not found, or when it reads as anything but false.
            bool withVanilla = playable.Count == 0 || includeVanilla == null || includeVanilla.GetValue(owner) is not false;
            if (withVanilla && vanilla != null) {
                playable.AddRange(vanilla);
                for (int i = 0; i < vanilla.Length; i++) recipe.Add(null);
            }
            // paths is rebuilt on every call to stay index-aligned with the returned array; the
            // game's songs hold null there, so Want ignores them.
            paths = recipe.ToArray();
            // Counts only the plugin's songs, for example 7 entries with 3 of the game's appended
            // gives 4, and logs only when that count changes.
            int using_ = playable.Count - (withVanilla && vanilla != null ? vanilla.Length : 0);
            if (using_ != reported) {
                reported = using_;
                Plugin.Instance.Info($"Drone boombox: {using_} CustomBoomboxMusic songs{(withVanilla ? " plus the game's own" : "")}.");
            }
            return playable.Count > 0 ? playable.ToArray() : null;
        } catch (Exception e) {
            failed = true;
            Plugin.Instance.Report("CustomBoomboxMusic link failed; the drone plays the game's songs", e);
            return null;
        }
    }

    // The drone decodes its own copy of each song that has a file path; a file it cannot load
    // falls back to that mod's clip.
    static readonly Dictionary<string, AudioClip> copies = new();
    static readonly HashSet<string> loading = new(), unloadable = new();
    static string[] paths = Array.Empty<string>();
    static int reported = -1;

    internal static void Want(int index) {
        if (index < 0 || index >= paths.Length || paths[index] is not { } path) return;
        // Each path is loaded at most once: copied, failed or in-flight paths are skipped, and a
        // live DroneRunner is needed to host the coroutine.
        if (copies.ContainsKey(path) || unloadable.Contains(path) || loading.Contains(path) || !DroneRunner.Current) return;
        loading.Add(path);
        DroneRunner.Current.StartCoroutine(Load(path));
    }

    static IEnumerator Load(string path) {
        UnityWebRequest request = null;
        try {
            // A path that Uri cannot parse throws here, and the path is then marked unloadable.
            request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path), TypeOf(path));
            if (request.downloadHandler is DownloadHandlerAudioClip handler) {
                // Loaded whole rather than streamed, and kept compressed in memory.
                handler.streamAudio = false;
                handler.compressed = true;
            }
        } catch (Exception e) {
            request?.Dispose();
            Give(path, null, e.Message);
            yield break;
        }
        yield return request.SendWebRequest();
        try {
            if (request.result != UnityWebRequest.Result.Success) { Give(path, null, request.error); yield break; }
            // The clip is named after its file.
            AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
            if (clip)
                clip.name = Path.GetFileNameWithoutExtension(path);
            Give(path, clip, "no audio in the file");
        } catch (Exception e) {
            Give(path, null, e.Message);
        } finally { request.Dispose(); }
    }

    /// <summary>
    /// Clears the in-flight mark, so each finished path ends in copies or unloadable and Want never
    /// retries it.
    /// </summary>
    static void Give(string path, AudioClip clip, string problem) {
        loading.Remove(path);
        if (clip) { copies[path] = clip; Plugin.Instance.Info($"Drone boombox loaded {Path.GetFileName(path)}."); }
        else { unloadable.Add(path); Plugin.Instance.Warn($"The drone could not load {Path.GetFileName(path)} ({problem}); it uses CustomBoomboxMusic's own copy."); }
    }

    static AudioType TypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch {
        ".ogg" => AudioType.OGGVORBIS,
        ".mp3" => AudioType.MPEG,
        ".wav" => AudioType.WAV,
        ".m4a" => AudioType.ACC,
        ".aif" or ".aiff" => AudioType.AIFF,
        _ => AudioType.UNKNOWN
    };
}

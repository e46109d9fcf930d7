using System;
using System.Collections.Generic;
using UnityEngine;

namespace UtilityDrone;

// The warning sounds played when a drone's health drops: for its pilot over the HUD, and from
// the drone's body for everyone nearby.
internal static class DamageAlerts {
    internal const float CalloutVolume = 1f;
    internal const float CalloutRange = 20f;

    static AudioClip heavy, recalling;

    // What a change in health may announce: the pilot's drone by the HUD voice, every living
    // drone by a voice in its body.
    static ulong watched = ulong.MaxValue;
    static float last = float.NaN;
    static readonly Dictionary<ulong, float> heard = new();
    static readonly Dictionary<ulong, AudioSource> speakers = new();
    static readonly List<ulong> goneIds = new();

    internal static void Tick(Plugin plugin) { TickPilot(plugin); TickDrones(plugin); }

    static void TickPilot(Plugin plugin) {
        DroneState pilot = null;
        if (plugin.LocalId != ulong.MaxValue)
            foreach (DroneState state in plugin.Fleet.Values)
                if (state.Pilot == plugin.LocalId) { pilot = state; break; }
        // Only a newly flown drone sets the baseline.
        if (pilot != null && pilot.Id != watched) { watched = pilot.Id; last = pilot.Health; return; }
        if (watched == ulong.MaxValue) return;
        // The watched drone has left the fleet, so the reading resets.
        if (!plugin.Fleet.TryGetValue(watched, out DroneState state2)) { watched = ulong.MaxValue; last = float.NaN; return; }
        float health = state2.Health;
        AudioClip warned = ClipFor(HealthRules.Alert(last, health));
        if (warned) Play(warned);
        last = health;
        // When the pilot stops flying, this final comparison still runs before watching ends, so a
        // drop on that tick is announced.
        if (pilot == null) { watched = ulong.MaxValue; last = float.NaN; }
    }

    static void TickDrones(Plugin plugin) {
        goneIds.Clear();
        // Ids are collected first because heard cannot be changed while its keys are being
        // enumerated.
        foreach (ulong id in heard.Keys) if (!plugin.Fleet.ContainsKey(id)) goneIds.Add(id);
        foreach (ulong id in goneIds) {
            heard.Remove(id);
            if (speakers.TryGetValue(id, out AudioSource gone) && gone)
                UnityEngine.Object.Destroy(gone.gameObject);
            speakers.Remove(id);
        }
        foreach (DroneState state in plugin.Fleet.Values) {
            float health = state.Health;
            // A drone seen for the first time only records its health. An alert needs a previous
            // reading.
            if (heard.TryGetValue(state.Id, out float last)) {
                AudioClip warned = ClipFor(HealthRules.Alert(last, health));
                if (warned) PlayAtDrone(plugin, state, warned);
            }
            heard[state.Id] = health;
            // A callout still playing follows its drone as it moves.
            if (speakers.TryGetValue(state.Id, out AudioSource speaker) && speaker && speaker.isPlaying) {
                plugin.ModulePose(state, out Vector3 body, out _, out _);
                speaker.transform.position = body;
            }
        }
    }

    /// <summary>
    /// 1 is heavy damage, 2 is critical recalling, anything else is silent. Each clip loads on
    /// first use and is then cached.
    /// </summary>
    static AudioClip ClipFor(int alert) => alert switch {
        HealthRules.HeavyAlert => heavy ??= DroneAudio.Clip("UtilityDrone.heavy-damage-warning.pcm", "Drone heavy damage warning"),
        HealthRules.WreckedAlert => recalling ??= DroneAudio.Clip("UtilityDrone.critical-damage-recalling.pcm", "Drone critical damage recalling"),
        _ => null
    };

    // Flat and at the player's ear: the game's own HUD audio source.
    static void Play(AudioClip clip) {
        try {
            AudioSource voice = HUDManager.Instance ? HUDManager.Instance.UIAudio : null;
            if (voice) voice.PlayOneShot(clip, CalloutVolume);
        } catch (Exception e) { Plugin.Instance.Report("Drone damage alert", e); }
    }

    // The warning heard from inside the drone whose hull it was about.
    static void PlayAtDrone(Plugin plugin, DroneState state, AudioClip clip) {
        try {
            // One speaker per drone, rebuilt if it was destroyed. TickDrones destroys it when the
            // drone leaves the fleet.
            if (!speakers.TryGetValue(state.Id, out AudioSource speaker) || !speaker) {
                GameObject held = new("Drone damage callout");
                speaker = held.AddComponent<AudioSource>();
                speaker.playOnAwake = false;
                speaker.spatialBlend = 1f;
                speaker.minDistance = 2f;
                speaker.maxDistance = CalloutRange;
                // Full volume within 2 m, fading linearly to silence at CalloutRange (20 m).
                speaker.rolloffMode = AudioRolloffMode.Linear;
                speaker.dopplerLevel = 0;
                speakers[state.Id] = speaker;
            }
            plugin.ModulePose(state, out Vector3 body, out _, out _);
            speaker.transform.position = body;
            speaker.PlayOneShot(clip, CalloutVolume);
        } catch (Exception e) { Plugin.Instance.Report("Drone damage callout", e); }
    }
}

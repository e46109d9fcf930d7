/*
 * Drives a trap-hacker module on a drone marker: it builds two scanner models lazily, retrying a
 * failed build at most every 5 s, and plays sounds for the hack. Tick starts a looping working
 * sound when the module is installed and hacking, and stops it when either ends. Finish stops the
 * loop, blocks restarts for 0.5 s and plays a completion sound. Stop is shared by both.
 */
using UnityEngine;

namespace UtilityDrone;

/// <summary>
/// Trap hacker module: two scanners on the drone, with a looping working sound while hacking
/// and a sound when a hack finishes.
/// </summary>
internal sealed class DroneHacker {
    internal const int Mode = ModuleRules.HackMode;
    internal static readonly Color Magenta = new(1f, 0.35f, 0.8f);
    private readonly DroneMarker marker;
    private GameObject model;
    private AudioSource workingAudio, doneAudio;
    private bool working;
    /// <summary>
    /// quietUntil is the unscaled time before which Tick will not restart the loop, so a hack still
    /// reported as active just after Finish stays quiet.
    /// </summary>
    private float nextBuild, quietUntil;

    private DroneHacker(DroneMarker marker) { this.marker = marker; }
    internal static DroneHacker For(DroneMarker marker) => marker.HackModule ??= new(marker);

    /// <summary>
    /// Same throttled lazy build as the launcher. On failure the audio references are cleared as
    /// well, since those components were destroyed with the model.
    /// </summary>
    private bool EnsureReady() {
        if (model) return true;
        if (Time.unscaledTime < nextBuild) return false;
        nextBuild = Time.unscaledTime + 5f;
        try {
            model = new GameObject("Trap hacker scanners");
            model.layer = marker.gameObject.layer;
            model.transform.SetParent(marker.transform, false);
            var housing = new Material(Shader.Find("HDRP/Lit") ?? throw new System.InvalidOperationException("Missing HDRP/Lit shader."));
            housing.SetColor("_BaseColor", new(0.16f, 0.17f, 0.19f));
            // Unlit so the green lenses and magenta status lights stay bright.
            var screen = new Material(Shader.Find("HDRP/Unlit") ?? throw new System.InvalidOperationException("Missing HDRP/Unlit shader."));
            screen.SetColor("_UnlitColor", new Color(0.1f, 1f, 0.35f) * 2f);
            // A copy of the screen material recoloured magenta for the status lights.
            var light = new Material(screen);
            light.SetColor("_UnlitColor", Magenta * 3f);
            var t = model.transform;
            var lens = Quaternion.Euler(90f, 0f, 0f);
            // Two identical scanners, one at each of these x offsets.
            foreach (float x in (float[]) [-0.1915f, 0.2085f]) {
                DroneHealBeam.Part(PrimitiveType.Cube, t, "Scanner body", new(x, 0.14f, 0.43f), new(0.09f, 0.1f, 0.07f), housing);
                DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Scanner barrel", new(x, 0.14f, 0.49f), new(0.07f, 0.03f, 0.07f), housing).transform.localRotation = lens;
                DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Scanner lens", new(x, 0.14f, 0.522f), new(0.05f, 0.003f, 0.05f), screen).transform.localRotation = lens;
                DroneHealBeam.Part(PrimitiveType.Cube, t, "Scanner status light", new(x, 0.193f, 0.43f), new(0.015f, 0.006f, 0.015f), light);
            }
            workingAudio = Speaker();
            workingAudio.clip = DroneAudio.HackWorking();
            workingAudio.loop = true;
            doneAudio = Speaker();
            marker.AddPaint(model, null, housing);
            return true;
        } catch (System.Exception e) {
            if (model) Object.Destroy(model);
            model = null;
            workingAudio = doneAudio = null;
            Plugin.Instance.Report("Trap hacker model failed", e);
            return false;
        }
    }

    /// <summary>
    /// Adds the source to model, so it can only be called after the model exists, as it is inside
    /// EnsureReady.
    /// </summary>
    private AudioSource Speaker() {
        var speaker = model.AddComponent<AudioSource>();
        speaker.playOnAwake = false;
        speaker.spatialBlend = 1f;          // the panel is a spot, not an ambience
        speaker.dopplerLevel = 0f;
        speaker.minDistance = 1.5f;
        speaker.maxDistance = 25f;
        speaker.rolloffMode = AudioRolloffMode.Linear;
        return speaker;
    }

    internal void Show(bool installed) {
        if (EnsureReady()) model.SetActive(installed);
    }

    internal void Tick(bool installed, bool hacking) {
        if (!installed && !model) return;
        if (!EnsureReady()) return;
        model.SetActive(installed);
        bool wanted = installed && hacking;
        // working records that the loop has started, which keeps Play from being called again
        // every frame.
        if (wanted && !working && Time.unscaledTime >= quietUntil) {
            working = true;
            if (workingAudio) workingAudio.Play();
        } else if (!wanted && working) Stop();
    }

    internal void Finish() {
        Stop();
        quietUntil = Time.unscaledTime + 0.5f;
        // Stop has already run, so the loop ends even when the model cannot be built.
        if (EnsureReady() && doneAudio) doneAudio.PlayOneShot(DroneAudio.HackDone());
    }

    internal void Stop() {
        working = false;
        if (workingAudio) workingAudio.Stop();
    }
}

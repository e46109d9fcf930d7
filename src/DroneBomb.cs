/*
 * Builds and drives the self-destruct charge carried by a drone, and plays its detonation. For
 * returns one instance per marker, and EnsureReady builds the primitive model, the arming light
 * and the alarm source the first time they are needed. Tick is called with the installed state and
 * the seconds left on the countdown. It shows or hides the model, starts or stops the alarm, and
 * flashes the light at an interval taken from BombRules. The static Blast and Hear handle the
 * explosion itself: seven explosions and a cloud at the spot, and a delayed sound chosen by
 * distance.
 */
using System;
using System.Linq;
using UnityEngine;

namespace UtilityDrone;

/// <summary>
/// The self-destruct charge strapped to the drone. It is a plain local model on the chassis with an
/// arming light and an alarm that follow the countdown.
/// </summary>
internal sealed class DroneBomb
{
    internal const int Mode = 10;
    /// <summary>
    /// SetLight multiplies this colour by 4 while the arming light is lit.
    /// </summary>
    internal static readonly Color Red = new(1f, 0.12f, 0.08f);
    private readonly DroneMarker marker;
    private GameObject model;
    private AudioSource alarm;
    private Renderer light;
    private MaterialPropertyBlock lightBlock;
    /// <summary>
    /// Earliest unscaled time at which another build may be tried; each attempt pushes it 5 s
    /// ahead.
    /// </summary>
    private float nextBuild;
    /// <summary>
    /// Unscaled time of the next flash during a countdown; Stop sets it to zero so the next
    /// counting Tick flashes at once.
    /// </summary>
    private float nextFlash;
    /// <summary>
    /// The light counts as lit until this unscaled time.
    /// </summary>
    private float litUntil;

    private DroneBomb(DroneMarker marker) => this.marker = marker;

    /// <summary>
    /// The instance is stored on the marker, so the first call creates it and every later call for
    /// that marker returns the same object.
    /// </summary>
    internal static DroneBomb For(DroneMarker marker) =>
        marker.BombModule ?? (marker.BombModule = new(marker));

    /// <summary>
    /// Returns true at once when the model exists; otherwise builds it, at most once every 5 s of
    /// unscaled time. If the build fails, any partial model is destroyed and the references are
    /// cleared so the next attempt starts fresh.
    /// </summary>
    private bool EnsureReady()
    {
        if (model)
        {
            return true;
        }
        if (Time.unscaledTime < nextBuild)
        {
            return false;
        }
        // This is set before the try block, so a build that throws is also throttled rather than
        // retried every frame.
        nextBuild = Time.unscaledTime + 5f;
        try
        {
            model = new GameObject("Self-destruct charge");
            model.layer = marker.gameObject.layer;
            // Passing false keeps the local transform, so every part offset below is measured from
            // the drone.
            model.transform.SetParent(marker.transform, false);
            var lit = Shader.Find("HDRP/Lit") ?? throw new InvalidOperationException("Missing HDRP/Lit shader.");

            static Material Make(Color color, Shader lit)
            {
                var material = new Material(lit);
                material.SetColor("_BaseColor", color);
                return material;
            }

            var dark = Make(new(0.11f, 0.12f, 0.12f), lit);
            var strap = Make(new(0.5f, 0.51f, 0.5f), lit);
            var hazard = Make(new(0.95f, 0.72f, 0.05f), lit);
            var wire = Make(new(0.7f, 0.05f, 0.04f), lit);
            var bulb = new Material(Shader.Find("HDRP/Unlit") ?? throw new InvalidOperationException("Missing HDRP/Unlit shader."));
            bulb.SetColor("_UnlitColor", new Color(0.12f, 0.02f, 0.02f));

            var root = model.transform;
            // A 90° turn about X lays the capsules along local Z, so the casing runs lengthwise
            // between the end caps at z offsets of -0.22 and 0.22.
            var point = Quaternion.Euler(90f, 0f, 0f);
            foreach (var offset in new[] { -0.14f, 0.14f })
            {
                DroneHealBeam.Part(PrimitiveType.Cylinder, root, "Charge saddle", new(0.01f, 0.335f, -0.02f + offset), new(0.17f, 0.055f, 0.05f), strap);
            }
            DroneHealBeam.Part(PrimitiveType.Capsule, root, "Charge casing", new(0.01f, 0.457f, -0.02f), new(0.24f, 0.22f, 0.24f), dark).transform.localRotation = point;
            foreach (var cap in new[] { -0.22f, 0.22f })
            {
                DroneHealBeam.Part(PrimitiveType.Sphere, root, "Charge end cap", new(0.01f, 0.457f, -0.02f + cap), new(0.24f, 0.24f, 0.16f), dark);
            }
            foreach (var strapZ in new[] { -0.14f, 0.14f })
            {
                DroneHealBeam.Part(PrimitiveType.Capsule, root, "Charge strap", new(0.01f, 0.457f, -0.02f + strapZ), new(0.25f, 0.012f, 0.25f), strap).transform.localRotation = point;
            }
            DroneHealBeam.Part(PrimitiveType.Capsule, root, "Charge hazard band", new(0.01f, 0.457f, -0.02f), new(0.246f, 0.03f, 0.246f), hazard).transform.localRotation = point;
            DroneHealBeam.Part(PrimitiveType.Cube, root, "Charge detonator", new(0.01f, 0.592f, -0.09f), new(0.08f, 0.035f, 0.1f), dark);
            DroneHealBeam.Part(PrimitiveType.Cube, root, "Charge wire", new(0.04f, 0.582f, -0.01f), new(0.008f, 0.008f, 0.07f), wire);
            DroneHealBeam.Part(PrimitiveType.Cube, root, "Charge wire", new(-0.02f, 0.582f, -0.01f), new(0.008f, 0.008f, 0.07f), hazard);
            // Only this renderer is kept, because SetLight tints it through a property block.
            light = DroneHealBeam.Part(PrimitiveType.Cube, root, "Charge arming light", new(0.01f, 0.614f, -0.09f), new(0.026f, 0.012f, 0.026f), bulb).GetComponent<Renderer>();

            alarm = model.AddComponent<AudioSource>();
            alarm.playOnAwake = false;
            alarm.loop = false;
            alarm.spatialBlend = 1f;
            alarm.dopplerLevel = 0f;
            alarm.minDistance = 8f;
            alarm.maxDistance = 50f;
            alarm.rolloffMode = AudioRolloffMode.Linear;
            alarm.clip = DroneAudio.Alarm();

            marker.AddPaint(model, null, dark);
            return true;
        }
        catch (Exception error)
        {
            if (model)
            {
                UnityEngine.Object.Destroy(model);
            }
            model = null;
            alarm = null;
            light = null;
            Plugin.Instance.Report("Self-destruct model failed", error);
            return false;
        }
    }

    /// <summary>
    /// Builds the model if needed and sets its visibility; it does nothing while a build is
    /// throttled or has failed.
    /// </summary>
    internal void Show(bool installed)
    {
        if (EnsureReady())
        {
            model.SetActive(installed);
        }
    }

    internal void Tick(bool installed, float countdown)
    {
        // An uninstalled module that was never built returns here, so it never triggers a build.
        if (!installed && !model)
        {
            return;
        }
        if (!EnsureReady())
        {
            return;
        }
        model.SetActive(installed);
        var counting = installed && countdown > 0f;

        if (alarm)
        {
            if (counting && !alarm.isPlaying)
            {
                // The clip starts at the time already elapsed, which keeps the alarm in step when
                // playback begins mid-countdown. For example, a 10 s countdown with 7 s left
                // starts the clip at 3 s. The clamp keeps the start point inside the clip, 0.05 s
                // before its end.
                alarm.time = Mathf.Clamp(BombRules.Countdown - countdown, 0f, Mathf.Max(0f, alarm.clip.length - 0.05f));
                alarm.Play();
            }
            else if (!counting && alarm.isPlaying)
            {
                alarm.Stop();
            }
        }

        if (counting && Time.unscaledTime >= nextFlash)
        {
            // The wait before the next flash depends on the time left, and each flash lasts 0.08
            // s.
            nextFlash = Time.unscaledTime + BombRules.BeepInterval(countdown);
            litUntil = Time.unscaledTime + 0.08f;
        }
        // The light is lit only inside that 0.08 s window while the charge is installed, so it
        // goes dark by itself once counting ends.
        SetLight(installed && Time.unscaledTime < litUntil);
    }

    /// <summary>
    /// When lit, the block overrides the bulb colour. When unlit, passing null removes the
    /// override, so the bulb material's dark colour shows again.
    /// </summary>
    private void SetLight(bool lit)
    {
        if (!light)
        {
            return;
        }
        lightBlock ??= new();
        lightBlock.Clear();
        if (lit)
        {
            lightBlock.SetColor("_UnlitColor", Red * 4f);
        }
        light.SetPropertyBlock(lit ? lightBlock : null);
    }

    internal void Stop()
    {
        nextFlash = 0f;
        litUntil = 0f;
        SetLight(false);
        if (alarm)
        {
            alarm.Stop();
        }
    }

    /// <summary>
    /// One explosion at the drone and a ring of six around it, then the mushroom cloud.
    /// </summary>
    internal static void Blast(Vector3 position, bool inside)
    {
        // The first explosion is at the drone itself.
        Landmine.SpawnExplosion(position, true, 0f, 0f, 0, 0f, null, false);
        for (var i = 0; i < 6; i++)
        {
            // Steps of π/3 place six points 60° apart on a circle of radius 3.5, raised by 1. For
            // example, i = 1 gives an offset of about (1.75, 1, 3.03).
            var angle = i * Mathf.PI / 3f;
            Landmine.SpawnExplosion(
                position + new Vector3(Mathf.Cos(angle) * 3.5f, 1f, Mathf.Sin(angle) * 3.5f),
                true, 0f, 0f, 0, 0f, null, false);
        }
        MushroomCloud.Create(position, inside);
    }

    /// <summary>
    /// The close or the far explosion sound, depending on the distance, delayed by how long the
    /// sound takes to arrive and spread over several sources when it is louder than one can play.
    /// </summary>
    internal static void Hear(float distance)
    {
        var close = BombRules.InBlast(distance);
        var clip = close ? DroneAudio.CloseExplosion() : DroneAudio.FarExplosion();
        var delay = BombRules.SoundDelay(distance);
        var anchor = new GameObject("Self-destruct blast sound");
        // Loudness can push the volume above what one AudioSource plays (1). The volume is
        // therefore split over ceil(volume) sources. For example, 2.5 gives 3 sources at about
        // 0.83 each; a volume of 0 gives no sources.
        var volume = (close ? 1f : BombRules.FarVolume(distance)) * BombRules.Loudness;
        var voices = Mathf.CeilToInt(volume);
        for (var i = 0; i < voices; i++)
        {
            var source = anchor.AddComponent<AudioSource>();
            // The sources are fully 2D, so distance affects the sound only through the clip
            // choice, FarVolume and the delay.
            source.spatialBlend = 0f;
            source.playOnAwake = false;
            source.clip = clip;
            source.volume = volume / voices;
            source.PlayDelayed(delay);
        }
        // The anchor outlives the delayed clip by a 1 s margin before it is destroyed.
        UnityEngine.Object.Destroy(anchor, clip.length + delay + 1f);
    }
}

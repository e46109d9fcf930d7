using System;
using System.Linq;
using UnityEngine;

namespace UtilityDrone;

/// <summary>
/// A boombox mounted on the drone. It plays the game's boombox songs through a speaker set up like
/// the game's own, and its power light glows while a song is on.
/// </summary>
internal sealed class DroneBoombox
{
    internal const int Mode = ModuleRules.BoomboxMode;
    internal static readonly Color Lime = new(0.75f, 1f, 0.2f);
    /// <summary>
    /// How often, in unscaled seconds, the shared playlist is rebuilt.
    /// </summary>
    private const float PlaylistSeconds = 2f;
    /// <summary>
    /// The current playlist, which may come from the custom music link; vanilla keeps the songs
    /// found on the game's item as the fallback.
    /// </summary>
    private static AudioClip[] songs;
    private static AudioClip[] vanilla;
    private static float nextPlaylist;
    /// <summary>
    /// The game boombox's source whose settings CopySpeaker copies.
    /// </summary>
    private static AudioSource template;
    private static bool searched;
    private readonly DroneMarker marker;
    private GameObject model;
    private AudioSource music;
    private Renderer light;
    private MaterialPropertyBlock lightBlock;
    private BoomboxItem standIn;
    /// <summary>
    /// Index into songs of the clip now playing, or -1 when silent; Tick compares it with the
    /// wanted index to detect a change.
    /// </summary>
    private int playing = -1;
    private float nextBuild;
    /// <summary>
    /// The next two fields are unscaled times that throttle the noise to BoomboxRules.NoiseInterval
    /// and lend attempts to one per second.
    /// </summary>
    private float nextNoise;
    private float nextLend;

    private DroneBoombox(DroneMarker marker) => this.marker = marker;

    /// <summary>
    /// One instance per marker, created on the first call and cached on the marker.
    /// </summary>
    internal static DroneBoombox For(DroneMarker marker) =>
        marker.BoomboxModule ?? (marker.BoomboxModule = new(marker));

    /// <summary>
    /// Uses the same throttled, self-cleaning build as the charge: at most one attempt every 5 s,
    /// and a failed attempt destroys any partial model and clears music and light.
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
        nextBuild = Time.unscaledTime + 5f;
        try
        {
            model = new GameObject("Boombox");
            model.layer = marker.gameObject.layer;
            model.transform.SetParent(marker.transform, false);
            var lit = Shader.Find("HDRP/Lit") ?? throw new InvalidOperationException("Missing HDRP/Lit shader.");

            static Material Make(Color color, Shader lit)
            {
                var material = new Material(lit);
                material.SetColor("_BaseColor", color);
                return material;
            }

            var body = Make(new(0.13f, 0.13f, 0.14f), lit);
            var chrome = Make(new(0.55f, 0.56f, 0.58f), lit);
            var cone = Make(new(0.03f, 0.03f, 0.035f), lit);
            var artwork = Make(new(0.22f, 0.29f, 0.17f), lit);
            var bulb = new Material(Shader.Find("HDRP/Unlit") ?? throw new InvalidOperationException("Missing HDRP/Unlit shader."));
            bulb.SetColor("_UnlitColor", new Color(0.05f, 0.07f, 0.05f));

            var root = model.transform;
            // A 90° turn about Z moves the cylinder axis from Y to X, so the speaker discs face
            // outward along +X.
            var speaker = Quaternion.Euler(0f, 0f, 90f);
            var bracket = DroneHealBeam.Part(PrimitiveType.Cube, root, "Boombox bracket", new(0.392f, 0.140f, 0.0065f), new(0.028f, 0.200f, 0.200f), artwork).GetComponent<Renderer>();
            // The bracket and casing renderers are appended to the marker's paint lists, and
            // InvalidatePaint is called after both appends.
            marker.BodyPaint = marker.BodyPaint.Concat(new[] { bracket }).ToArray();
            var casing = DroneHealBeam.Part(PrimitiveType.Cube, root, "Boombox casing", new(0.448f, 0.140f, 0.0065f), new(0.088f, 0.150f, 0.300f), body).GetComponent<Renderer>();
            marker.ChassisPaint = marker.ChassisPaint.Concat(new[] { casing }).ToArray();
            marker.InvalidatePaint();
            foreach (var speakerZ in new[] { -0.085f, 0.085f })
            {
                DroneHealBeam.Part(PrimitiveType.Cylinder, root, "Boombox speaker rim", new(0.493f, 0.135f, 0.0065f + speakerZ), new(0.112f, 0.004f, 0.112f), chrome).transform.localRotation = speaker;
                DroneHealBeam.Part(PrimitiveType.Cylinder, root, "Boombox speaker cone", new(0.497f, 0.135f, 0.0065f + speakerZ), new(0.094f, 0.004f, 0.094f), cone).transform.localRotation = speaker;
                DroneHealBeam.Part(PrimitiveType.Cylinder, root, "Boombox speaker cap", new(0.500f, 0.135f, 0.0065f + speakerZ), new(0.030f, 0.003f, 0.030f), chrome).transform.localRotation = speaker;
                // Posts sit at 1.25 times the speaker offset, about ±0.106 from the centre line.
                DroneHealBeam.Part(PrimitiveType.Cube, root, "Boombox handle post", new(0.448f, 0.232f, 0.0065f + speakerZ * 1.25f), new(0.016f, 0.034f, 0.016f), chrome);
            }
            DroneHealBeam.Part(PrimitiveType.Cube, root, "Boombox handle", new(0.448f, 0.253f, 0.0065f), new(0.018f, 0.012f, 0.230f), chrome);
            DroneHealBeam.Part(PrimitiveType.Cube, root, "Boombox tape window", new(0.493f, 0.152f, 0.0065f), new(0.004f, 0.042f, 0.050f), cone);
            for (var button = 0; button < 3; button++)
            {
                // The three buttons sit at z offsets of -0.0135, 0.0065 and 0.0265, centred on the
                // same 0.0065 line as the other parts.
                DroneHealBeam.Part(PrimitiveType.Cube, root, "Boombox button", new(0.468f, 0.218f, -0.0135f + button * 0.020f), new(0.020f, 0.006f, 0.012f), chrome);
            }
            light = DroneHealBeam.Part(PrimitiveType.Cube, root, "Boombox play light", new(0.493f, 0.108f, 0.0065f), new(0.004f, 0.010f, 0.022f), bulb).GetComponent<Renderer>();

            music = model.AddComponent<AudioSource>();
            music.playOnAwake = false;
            music.spatialBlend = 1f;
            music.dopplerLevel = 0f;
            music.minDistance = 2f;
            music.maxDistance = 30f;
            music.rolloffMode = AudioRolloffMode.Linear;
            // When a template exists, its settings replace the spatial values set just above;
            // those values remain only when no game boombox was found.
            CopySpeaker(music);
            // Loop is set after the copy, so the copied settings cannot change it.
            music.loop = true;
            return true;
        }
        catch (Exception error)
        {
            if (model)
            {
                UnityEngine.Object.Destroy(model);
            }
            model = null;
            music = null;
            light = null;
            Plugin.Instance.Report("Boombox model failed", error);
            return false;
        }
    }

    // Takes the songs and the speaker settings from the game's own boombox item, once.
    private static void FindBoombox()
    {
        if (searched)
        {
            return;
        }
        // Before the round instance and its item list exist, this returns without setting
        // searched, so a later call tries again.
        var items = StartOfRound.Instance ? StartOfRound.Instance.allItemsList : null;
        if (!items)
        {
            return;
        }
        searched = true;
        // Takes the first item whose spawn prefab carries a BoomboxItem.
        var boombox = items.itemsList.Select(item => item && item.spawnPrefab
            ? item.spawnPrefab.GetComponent<BoomboxItem>() : null).FirstOrDefault(found => found);
        if (!boombox)
        {
            Plugin.Instance.Report("Boombox songs not found", new InvalidOperationException("No boombox in the item list."));
            return;
        }
        // Null clips are dropped. When musicAudios is null, both song lists stay null and Tick
        // plays nothing.
        vanilla = boombox.musicAudios?.Where(clip => clip).ToArray();
        songs = vanilla;
        template = boombox.boomboxAudio;
    }

    private static void CopySpeaker(AudioSource source)
    {
        FindBoombox();
        if (!template)
        {
            return;
        }
        source.outputAudioMixerGroup = template.outputAudioMixerGroup;
        source.volume = template.volume;
        source.spatialBlend = template.spatialBlend;
        source.rolloffMode = template.rolloffMode;
        source.minDistance = template.minDistance;
        source.maxDistance = template.maxDistance;
        source.spread = template.spread;
        // The custom rolloff curve is copied only when the template uses custom rolloff.
        if (template.rolloffMode == AudioRolloffMode.Custom)
        {
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, template.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        }
    }

    internal void Show(bool installed)
    {
        if (EnsureReady())
        {
            model.SetActive(installed);
        }
    }

    internal void Tick(bool installed, bool on, int song, Vector3 position)
    {
        // An uninstalled module that was never built returns here without triggering a build.
        if (!installed && !model)
        {
            return;
        }
        if (!EnsureReady())
        {
            return;
        }
        model.SetActive(installed);
        FindBoombox();

        if (Time.unscaledTime >= nextPlaylist)
        {
            nextPlaylist = Time.unscaledTime + PlaylistSeconds;
            songs = CustomBoomboxMusicLink.Playlist(vanilla) ?? vanilla;
        }
        // The wanted index is -1 when the boombox is not installed, is switched off, or has no
        // song list; otherwise BoomboxRules.Clip maps the requested song onto the list length.
        var want = installed && on && songs != null ? BoomboxRules.Clip(song, songs.Length) : -1;
        var clip = want >= 0 ? songs[want] : null;
        if (want >= 0 && !clip)
        {
            // The song is not loaded yet: ask for it and stay silent until it is there.
            CustomBoomboxMusicLink.Want(want);
            want = -1;
        }
        // Playback restarts when the wanted index changes, or when the same index now holds a
        // different loaded clip after a playlist refresh. For example, if slot 2 is playing and
        // the refresh swaps its clip, the new clip starts.
        if (want != playing || (music && music.clip != clip && clip))
        {
            Stop();
            if (want >= 0 && music)
            {
                // The speaker settings are copied again when no mixer group is set, for example
                // when the template was not yet found at build time.
                if (!music.outputAudioMixerGroup)
                {
                    CopySpeaker(music);
                }
                music.clip = clip;
                music.Play();
                // The song number in the log is one-based.
                Plugin.Instance.Info($"Drone boombox playing {(clip.name.Length > 0 ? clip.name : "a song")} (song {want + 1} of {songs.Length}).");
                playing = want;
            }
        }
        SetLight(playing >= 0);

        // While a song plays, a borrowed stand-in boombox is kept at the drone.
        if (playing >= 0 && !standIn && Time.unscaledTime >= nextLend)
        {
            nextLend = Time.unscaledTime + 1f;
            standIn = SickBeatsLink.Lend(position);
        }
        if (standIn)
        {
            standIn.transform.position = position;
        }

        // Once a second the music makes a noise that enemies can hear.
        if (playing < 0 || Time.unscaledTime < nextNoise)
        {
            return;
        }
        nextNoise = Time.unscaledTime + BoomboxRules.NoiseInterval;
        var ship = StartOfRound.Instance;
        // The noise counts as aboard only when the hangar doors are closed and the drone is inside
        // the ship's inner room bounds.
        var aboard = ship && ship.hangarDoorsClosed && ship.shipInnerRoomBounds && ship.shipInnerRoomBounds.bounds.Contains(position);
        // A range of zero or less from SickBeatsLink suppresses the noise.
        var draw = SickBeatsLink.NoiseRange(BoomboxRules.NoiseRange);
        if (RoundManager.Instance && draw > 0f)
        {
            RoundManager.Instance.PlayAudibleNoise(position, draw, BoomboxRules.NoiseLoudness, 0, aboard, BoomboxRules.NoiseKind);
        }
    }

    /// <summary>
    /// When lit, the block overrides the light with the lime colour at double brightness; when
    /// unlit, passing null removes the override.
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
            lightBlock.SetColor("_UnlitColor", Lime * 2f);
        }
        light.SetPropertyBlock(lit ? lightBlock : null);
    }

    internal void Stop()
    {
        playing = -1;
        if (music)
        {
            music.Stop();
        }
        SickBeatsLink.Return(standIn);
        standIn = null;
        SetLight(false);
    }
}

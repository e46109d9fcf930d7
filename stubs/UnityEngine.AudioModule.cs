// Stand-in for Unity's UnityEngine.AudioModule, written from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio {
    public partial class AudioMixer : Object { }

    public partial class AudioMixerGroup : Object {
        public AudioMixer audioMixer { get; set; }
    }
}

namespace UnityEngine {
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    // Sample data is kept for real (interleaved floats), so SetData/GetData round-trip.
    public sealed partial class AudioClip : Object {
        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        // Like Unity, reading or writing past the end wraps to the start of the clip.
        public bool SetData(float[] data, int offsetSamples) {
            if (data == null || this.data.Length == 0 || offsetSamples < 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }

        public bool GetData(float[] data, int offsetSamples) {
            if (data == null || this.data.Length == 0 || offsetSamples < 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % this.data.Length];
            return true;
        }
    }

    // Nothing is heard; the source keeps its settings and tracks play state against unscaled time.
    public partial class AudioSource : Behaviour {
        bool playing;
        float startedAt, offset;
        AnimationCurve rolloffCurve, blendCurve, reverbCurve, spreadCurve;
        internal readonly List<(AudioClip clip, float volume)> oneShots = new List<(AudioClip, float)>();
        // What PlayOneShot has played on this source, oldest first, so a test can hear it.
        public IReadOnlyList<(AudioClip clip, float volume)> OneShots => oneShots;

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; } = 128;
        public float reverbZoneMix { get; set; } = 1f;
        public float spread { get; set; }

        float Elapsed => MathF.Max(0f, offset + (Time.unscaledTime - startedAt) * MathF.Abs(pitch));
        bool Finished => !loop && clip && clip.length > 0f && Elapsed >= clip.length;
        public bool isPlaying => playing && isActiveAndEnabled && !Finished;
        // No voice limit here, so a playing source is never virtualized.
        public bool isVirtual => false;

        public float time {
            get => !playing ? offset : clip && clip.length > 0f ? (loop ? Elapsed % clip.length : MathF.Min(Elapsed, clip.length)) : Elapsed;
            set { offset = MathF.Max(0f, value); startedAt = Time.unscaledTime; }
        }

        public void Play() { playing = true; startedAt = Time.unscaledTime; }
        public void PlayDelayed(float delay) { playing = true; startedAt = Time.unscaledTime + delay / MathF.Max(MathF.Abs(pitch), 1e-6f); }
        public void Stop() { playing = false; offset = 0f; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// A one-shot is only recorded in oneShots and never makes isPlaying true. In Unity,
        /// isPlaying also reports true while a one-shot is sounding.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip) oneShots.Add((clip, volumeScale)); }

        // Stand-in helper: one audio-thread block of this source, as the mixer asks for it. A playing source's block
        // starts silent (no clip mixing here) and passes through each enabled script's OnAudioFilterRead on its
        // object, in component order; a stopped source gives silence.
        public float[] StandInReadBlock(int frames, int channels = 2) {
            var data = new float[frames * channels];
            if (!isPlaying) return data;
            foreach (var script in GetComponents<MonoBehaviour>()) {
                var filter = script.GetType().GetMethod("OnAudioFilterRead", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(float[]), typeof(int) }, null);
                if (filter != null && script.enabled) filter.Invoke(script, new object[] { data, channels });
            }
            return data;
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) {
            switch (type) {
                case AudioSourceCurveType.CustomRolloff: rolloffCurve = curve; break;
                case AudioSourceCurveType.SpatialBlend: blendCurve = curve; break;
                case AudioSourceCurveType.ReverbZoneMix: reverbCurve = curve; break;
                default: spreadCurve = curve; break;
            }
        }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => type switch {
            AudioSourceCurveType.CustomRolloff => rolloffCurve,
            AudioSourceCurveType.SpatialBlend => blendCurve,
            AudioSourceCurveType.ReverbZoneMix => reverbCurve,
            _ => spreadCurve
        };
    }

    public partial class AudioListener : Behaviour { }

    public partial class AudioHighPassFilter : Behaviour {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public partial class AudioLowPassFilter : Behaviour {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public static partial class AudioSettings {
        /// <summary>
        /// In this stub the rate stays at 48000 unless internal code sets it. In Unity it reports
        /// the rate the audio output is actually running at.
        /// </summary>
        public static int outputSampleRate { get; internal set; } = 48000;
    }
}

// Stand-in for Dissonance Voice Chat (Dissonance, Dissonance.Audio.Capture), written from the plug-in's calls; not Dissonance's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Dissonance.Audio.Capture;
using NAudio.Wave;
using UnityEngine;

namespace Dissonance {
    public enum ChannelPriority { None = -2, Low = -1, Default = 0, Medium = 1, High = 2 }

    public partial class VoicePlayerState {
        public VoicePlayerState(string name, bool isLocalPlayer = false) { Name = name; IsLocalPlayer = isLocalPlayer; }
        public string Name { get; }
        public bool IsLocalPlayer { get; }
        public bool IsConnected { get; set; } = true;
        public bool IsSpeaking { get; set; }
        public float Amplitude { get; set; }
        public float Volume { get; set; } = 1f;
        public bool IsLocallyMuted { get; set; }
        public ChannelPriority? SpeakerPriority { get; set; }
    }

    public partial struct RoomChannel {
        public RoomChannel(string roomName, bool positional, ChannelPriority priority, float amplitudeMultiplier, ushort subscriptionId) {
            TargetId = roomName; Positional = positional; Priority = priority; AmplitudeMultiplier = amplitudeMultiplier; SubscriptionId = subscriptionId;
        }
        public string TargetId { get; }
        public bool Positional { get; }
        public ChannelPriority Priority { get; }
        public float AmplitudeMultiplier { get; }
        public ushort SubscriptionId { get; }
    }

    public partial class RoomChannels : IEnumerable<RoomChannel> {
        readonly List<RoomChannel> open = new List<RoomChannel>();
        ushort next;
        public int Count => open.Count;
        /// <summary>
        /// Opening here only records the channel and hands out the next subscription id; unlike
        /// Dissonance, no voice is sent or received through it.
        /// </summary>
        public RoomChannel Open(string roomName, bool positional = false, ChannelPriority priority = ChannelPriority.Default, float amplitudeMultiplier = 1f) {
            var channel = new RoomChannel(roomName, positional, priority, amplitudeMultiplier, ++next);
            open.Add(channel);
            return channel;
        }
        public IEnumerator<RoomChannel> GetEnumerator() => open.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Voice sent to single players; the stand-in opens none.
    public partial class PlayerChannels {
        /// <summary>
        /// This stub always reports 0, while Dissonance's PlayerChannels counts the channels open
        /// to single players.
        /// </summary>
        public int Count => 0;
    }

    // The voice session. No audio device here: a test or the example feeds microphone samples with StandInPushMicrophoneAudio.
    public partial class DissonanceComms : MonoBehaviour {
        readonly List<IMicrophoneSubscriber> subscribers = new List<IMicrophoneSubscriber>();
        readonly List<VoicePlayerState> players = new List<VoicePlayerState>();
        public bool IsMuted { get; set; }
        public bool IsDeafened { get; set; }
        public bool IsStarted { get; set; } = true;
        public string LocalPlayerName { get; set; } = "local";
        public RoomChannels RoomChannels { get; } = new RoomChannels();
        public PlayerChannels PlayerChannels { get; } = new PlayerChannels();
        public ReadOnlyCollection<VoicePlayerState> Players => players.AsReadOnly();
        public VoicePlayerState FindPlayer(string playerId) => players.FirstOrDefault(p => p.Name == playerId);
        public int MicrophoneSubscriberCount { get { lock (subscribers) return subscribers.Count; } }

        public void SubscribeToRecordedAudio(IMicrophoneSubscriber listener) {
            if (listener == null) throw new ArgumentNullException(nameof(listener));
            lock (subscribers) subscribers.Add(listener);
        }
        public bool UnsubscribeFromRecordedAudio(IMicrophoneSubscriber listener) { lock (subscribers) return subscribers.Remove(listener); }

        // Stand-in helper: adds (or returns) a remote or local speaker known to the session.
        public VoicePlayerState StandInAddPlayer(string name, bool isLocal = false) {
            var found = FindPlayer(name);
            if (found != null) return found;
            found = new VoicePlayerState(name, isLocal);
            players.Add(found);
            return found;
        }
        public bool StandInRemovePlayer(string name) => players.RemoveAll(p => p.Name == name) > 0;

        // Stand-in helper: delivers one block of captured microphone samples (mono float PCM) to every subscriber,
        // as the capture pipeline does each frame; muting does not stop capture, as in Dissonance.
        public void StandInPushMicrophoneAudio(float[] samples, int sampleRate = 48000, int channels = 1) =>
            StandInPushMicrophoneAudio(new ArraySegment<float>(samples), WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels));
        public void StandInPushMicrophoneAudio(ArraySegment<float> samples, WaveFormat format) {
            IMicrophoneSubscriber[] current;
            lock (subscribers) current = subscribers.ToArray();
            foreach (var s in current) s.ReceiveMicrophoneData(samples, format);
        }
        // Stand-in helper: tells every subscriber the capture stream restarted.
        public void StandInResetMicrophone() {
            IMicrophoneSubscriber[] current;
            lock (subscribers) current = subscribers.ToArray();
            foreach (var s in current) s.Reset();
        }
    }
}

namespace Dissonance.Audio.Capture {
    public partial interface IMicrophoneSubscriber {
        void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format);
        void Reset();
    }
}

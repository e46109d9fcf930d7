/*
 * Relays a drone pilot's microphone to nearby players as positional radio audio. Each tick picks
 * an active drone session, captures microphone frames through a Dissonance subscription while the
 * local pilot is at the terminal, encodes them and sends them to the host. The host checks sender,
 * session, ship presence and the gate, plays each packet itself and forwards it to living clients
 * near the drone. Receivers decode into a PCM buffer that a per-session speaker object drains on
 * the audio thread through DroneVoiceSpeaker. Handlers, capture and playback are torn down and
 * rebuilt whenever the network or messaging manager changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Dissonance;
using Dissonance.Audio.Capture;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace UtilityDrone;

internal sealed class DroneVoiceRelay : IDisposable {
	const string Upload = "samplemaker.utilitydrone.radio.up.v1";
	const string Downlink = "samplemaker.utilitydrone.radio.down.v1";
	NetworkManager network;
	CustomMessagingManager messaging;
	Plugin owner;
	DissonanceComms comms;
	DroneMicrophoneRelay microphone;
	/// <summary>
	/// ulong.MaxValue means no capture session; StopCapture puts it back, so the next local tick
	/// starts a fresh session with sequence 0.
	/// </summary>
	ulong captureDrone = ulong.MaxValue;
	uint captureToken, captureEpoch, sendSequence;
	GameObject speakerObject;
	AudioSource speaker;
	DroneVoiceOutput output;
	DroneVoiceSpeaker audioReader;
	/// <summary>
	/// These counters only feed the diagnostic logs and are zeroed in Dispose.
	/// </summary>
	int uploaded, accepted, received, forwarded, rejected, speakerStarts, speakerStops;
	float diagnosticAt;
	readonly float[] captureFrame = new float[RadioVoiceCodec.Frame];
	VoicePcmBuffer playback;
	RadioVoicePacket playing;
	/// <summary>
	/// Reset to 0 by StopPlayback, so each new playback session accepts any sequence from 1 upward.
	/// </summary>
	uint receivedSequence;
	float lastAudio, nextError;
	bool sentLog;
	readonly RadioVoiceGate gate = new();
	string lastRejected = "";
	string lastBlock = "";

	/// <summary>
	/// A failure stops capture and playback but leaves handlers registered, so the next tick
	/// rebuilds from scratch; the report is throttled to once per 10 seconds.
	/// </summary>
	internal void Tick(Plugin plugin) {
		try {
			TickCore(plugin);
		} catch (Exception exc) {
			StopCapture(); StopPlayback();
			if (Time.unscaledTime >= nextError) { nextError = Time.unscaledTime + 10; plugin.Report("Drone radio failed; retrying", exc); }
		}
	}

	void TickCore(Plugin plugin) {
		NetworkManager network = NetworkManager.Singleton;
		// Dispose also unregisters the handlers, and the identity check below registers them again
		// once a listening manager returns.
		if (network == null || !network.IsListening || network.CustomMessagingManager == null) { Dispose(); return; }
		if (this.network != network || messaging != network.CustomMessagingManager) {
			Dispose(); this.network = network; messaging = network.CustomMessagingManager; owner = plugin;
			messaging.RegisterNamedMessageHandler(Upload, ReceiveUpload);
			messaging.RegisterNamedMessageHandler(Downlink, ReceiveDownlink);
		}
		owner = plugin;
		// A drone piloted by the local player wins; otherwise any deployed, charged drone with a
		// pilot is used, which non-pilots only need for diagnostics.
		DroneState state = plugin.Fleet.Values.FirstOrDefault(s => s.Deployed && !s.Returning && s.Pilot == plugin.LocalId && s.Charge > 0) ?? plugin.Fleet.Values.FirstOrDefault(s => s.Deployed && !s.Returning && s.Pilot != ulong.MaxValue && s.Charge > 0);
		bool local = state != null && state.Pilot == plugin.LocalId && plugin.View.Active && plugin.Local && !plugin.Local.isPlayerDead && plugin.Local.inTerminalMenu;
		if (local) {
			// A change of drone, token or epoch is a new session, so sequence numbering restarts
			// and the first packet carries 1.
			if (captureDrone != state.Id || captureToken != state.Token || captureEpoch != state.Epoch) {
				StopCapture();
				captureDrone = state.Id; captureToken = state.Token; captureEpoch = state.Epoch;
				sendSequence = 0; sentLog = false; diagnosticAt = 0;
			}
			StartOfRound start = StartOfRound.Instance;
			// The voice session is read by reflection from a private field; if the field is
			// missing the session is null and nothing is captured.
			DissonanceComms session = start ? AccessTools.Field(typeof(StartOfRound), "voiceChatModule")?.GetValue(start) as DissonanceComms : null;
			// The subscription belongs to one comms instance, so it must be dropped before
			// switching to another.
			if (comms != session) {
				if (comms && microphone != null) comms.UnsubscribeFromRecordedAudio(microphone);
				microphone?.Enable(false); microphone = null; comms = session;
			}
			if (comms && microphone == null) { microphone = new(); comms.SubscribeToRecordedAudio(microphone); }
			bool usable = comms && RadioVoiceCodec.CanTransmit(true, plugin.Local && !plugin.Local.isPlayerDead, comms.IsMuted, comms.RoomChannels.Count, comms.PlayerChannels.Count);
			microphone?.Enable(usable);
			// At most three frames are sent per tick, so a backlog drains over several ticks
			// instead of in one burst.
			for (int i = 0; usable && i < 3 && microphone != null && microphone.ReadFrame(captureFrame); i++) {
				byte[] audio = new byte[RadioVoiceCodec.Frame];
				for (int j = 0; j < audio.Length; j++) audio[j] = RadioVoiceCodec.EncodeSample(captureFrame[j]);
				// Sequence 0 is skipped: after uint.MaxValue the increment wraps to 0 and is
				// bumped to 1, because receivers drop anything not above their starting value of
				// 0.
				if (++sendSequence == 0) sendSequence++;
				RadioVoicePacket packet = new() { Pilot = plugin.LocalId, Drone = state.Id, Token = state.Token, Epoch = state.Epoch, Sequence = sendSequence, Audio = audio };
				uploaded++;
				// The host feeds its own packets straight into Accept instead of sending them over
				// the network.
				if (network.IsServer) Accept(packet, plugin.LocalId); else Send(Upload, NetworkManager.ServerClientId, RadioVoiceCodec.Encode(packet));
				if (!sentLog) { sentLog = true; plugin.VoiceLog("sending operator microphone audio"); }
			}
		} else {
			StopCapture();
		}
		if (state != null && Time.unscaledTime >= diagnosticAt) {
			diagnosticAt = Time.unscaledTime + 10;
			if (local) plugin.VoiceLog($"capture: session={(bool)comms}, enabled={microphone?.Enabled ?? false}, muted={(!(bool)comms || comms.IsMuted)}, rooms={((bool)comms ? comms.RoomChannels.Count : 0)}, players={((bool)comms ? comms.PlayerChannels.Count : 0)}, callbacks={microphone?.Callbacks ?? 0}, peak={microphone?.Peak ?? 0:F4}, sent={uploaded}");
			else if (plugin.LocalId == state.Pilot) plugin.VoiceLog($"capture blocked: view={plugin.View.Active}, terminal={plugin.Local && plugin.Local.inTerminalMenu}, alive={plugin.Local && !plugin.Local.isPlayerDead}");
			if (network.IsServer || received > 0) plugin.VoiceLog($"route: accepted={accepted}, forwarded={forwarded}, received={received}, rejected={rejected} ({lastRejected}), speakerStarts={speakerStarts}, speakerStops={speakerStops}, audioCallbacks={audioReader?.Callbacks ?? 0}, peak={audioReader?.Peak ?? 0:F4}, queued={playback?.BufferedFrames ?? 0}, playing={(bool)speaker && speaker.isPlaying}, virtual={(bool)speaker && speaker.isVirtual}, volume={((bool)speaker ? speaker.volume : 0):F2}, block={lastBlock}");
		}
		if (playing != null) {
			// Playback stops if the session becomes invalid or no audio arrived for 0.4 s.
			// Otherwise the speaker follows the rendered drone, and its volume is 0.85 times the
			// pilot's voice volume clamped to 0–2, e.g. 1.5 gives 1.275 and 3 gives 1.7.
			if (!ValidPlaybackSession(playing, out DroneState current) || Time.unscaledTime - lastAudio > .4f) StopPlayback();
			else if (speakerObject && speaker) { speakerObject.transform.position = RadioPosition(current); PlayerControllerB remote = plugin.Player(current.Pilot); speaker.volume = CanHear(playing, out _) ? .85f * Mathf.Clamp(remote.voicePlayerState.Volume, 0, 2) : 0; }
		}
	}

	void ReceiveUpload(ulong sender, FastBufferReader reader) {
		if (network && network.IsServer && TryRead(reader, out RadioVoicePacket packet)) Accept(packet, sender);
	}
	void Accept(RadioVoicePacket packet, ulong sender) {
		// The sender must still be connected, and the packet's pilot, drone, token and epoch must
		// match the drone's current deployed state.
		if (!network || !network.IsServer || owner == null || !network.ConnectedClients.ContainsKey(sender) || !owner.Fleet.TryGetValue(packet.Drone, out DroneState state) || !RadioVoiceCodec.Authorized(packet, sender, state.Id, state.Pilot, state.Token, state.Epoch, state.Deployed, state.Returning, state.Charge)) { rejected++; lastRejected = "sender or session"; return; }
		PlayerControllerB speaker = owner.Player(sender);
		if (!speaker || speaker.isPlayerDead || !speaker.isInHangarShipRoom) { rejected++; lastRejected = "pilot unavailable or outside ship"; return; }
		// The gate runs last, so packets already rejected never count toward its sequence or rate
		// checks.
		if (!gate.Accept(packet, Time.unscaledTime)) { rejected++; lastRejected = "sequence or rate limit"; return; }
		accepted++;
		// The host plays the packet itself before forwarding, which is why the loop below skips
		// the local client.
		Play(packet);
		byte[] bytes = RadioVoiceCodec.Encode(packet);
		foreach (ulong client in network.ConnectedClientsIds) {
			if (client == network.LocalClientId || client == sender) continue;
			PlayerControllerB listener = owner.Player(client);
			// Forwarding uses a 20-unit radius around the drone's state position, wider than the
			// 16-unit hearing range, so clients near the edge still get audio and decide
			// audibility themselves.
			if (listener && !listener.isPlayerDead && Vector3.Distance(listener.transform.position, state.Position) <= 20) { Send(Downlink, client, bytes); forwarded++; }
		}
	}
	void ReceiveDownlink(ulong sender, FastBufferReader reader) {
		// Only packets from the server are played; a client cannot inject downlink audio.
		if (network && !network.IsServer && sender == NetworkManager.ServerClientId && TryRead(reader, out RadioVoicePacket packet)) { received++; Play(packet); }
	}

	Vector3 RadioPosition(DroneState state) { VisualPose pose = owner.RenderPose(state); return new(pose.X, pose.Y, pose.Z); }
	bool ValidPlaybackSession(RadioVoicePacket packet, out DroneState state) {
		state = null; if (owner == null || !owner.Fleet.TryGetValue(packet.Drone, out state)) { lastBlock = "missing drone state"; return false; }
		PlayerControllerB pilot = owner.Player(state.Pilot);
		bool authorized = RadioVoiceCodec.Authorized(packet, packet.Pilot, state.Id, state.Pilot, state.Token, state.Epoch, state.Deployed, state.Returning, state.Charge);
		// The chain reports the first failing check. The pilot gets "own voice", so the pilot
		// never hears their own relay.
		lastBlock = !authorized ? "stale session" : !owner.Item(state.Id) ? "missing drone" : !owner.Local || owner.Local.isPlayerDead ? "listener unavailable" : state.Pilot == owner.LocalId ? "own voice" : !pilot || pilot.isPlayerDead ? "pilot unavailable" : "none";
		return lastBlock == "none";
	}
	bool CanHear(RadioVoicePacket packet, out DroneState state) {
		if (!ValidPlaybackSession(packet, out state)) return false;
		VoicePlayerState voice = owner.Player(state.Pilot).voicePlayerState;
		// Range is measured from the listener's camera to the rendered drone position, matching
		// the speaker's 16-unit maxDistance.
		lastBlock = voice == null ? "voice state unavailable" : voice.IsLocallyMuted || voice.Volume <= 0 ? "muted or zero volume" : Vector3.Distance(owner.Local.gameplayCamera.transform.position, RadioPosition(state)) > 16 ? "out of range" : "none";
		return lastBlock == "none";
	}
	void Play(RadioVoicePacket packet) {
		if (!ValidPlaybackSession(packet, out DroneState state)) return;
		// A different pilot, drone, token or epoch replaces the whole speaker, so audio from two
		// sessions is never mixed.
		if (playing == null || playing.Pilot != packet.Pilot || playing.Drone != packet.Drone || playing.Token != packet.Token || playing.Epoch != packet.Epoch) {
			StopPlayback(); playback = new VoicePcmBuffer(8192, 1600);
			speakerObject = new("Drone radio speaker");
			speakerObject.transform.position = RadioPosition(state);
			speaker = speakerObject.AddComponent<AudioSource>(); speaker.playOnAwake = false; speaker.loop = true;
			speaker.spatialBlend = 1; speaker.dopplerLevel = 0; speaker.priority = 0; speaker.minDistance = 2; speaker.maxDistance = 16;
			speaker.rolloffMode = AudioRolloffMode.Linear; speaker.reverbZoneMix = 0;
			DroneMarker marker = owner.Item(state.Id).GetComponent<DroneMarker>();
			if (marker && marker.Motor) speaker.outputAudioMixerGroup = marker.Motor.outputAudioMixerGroup;
			// The output rate never falls below the codec rate.
			int rate = Math.Max(RadioVoiceCodec.Rate, AudioSettings.outputSampleRate);
			audioReader = new DroneVoiceSpeaker(playback, rate);
			output = speakerObject.AddComponent<DroneVoiceOutput>(); output.Reader = audioReader;
			// The high-pass and low-pass filters keep roughly 300–3000 Hz, giving the narrow radio
			// band.
			speakerObject.AddComponent<AudioHighPassFilter>().cutoffFrequency = 300;
			speakerObject.AddComponent<AudioLowPassFilter>().cutoffFrequency = 3000;
			// The speaker loops with no clip and starts silent; DroneVoiceOutput supplies the
			// samples, and volume rises only once CanHear passes.
			speaker.clip = null; speaker.volume = 0; speaker.Play(); speakerStarts++;
			owner.VoiceLog("receiving operator audio at the drone");
		}
		// Duplicate or older packets are dropped, as are packets arriving before the speaker is
		// rebuilt for a later session.
		if (packet.Sequence <= receivedSequence) return;
		receivedSequence = packet.Sequence; playing = packet; lastAudio = Time.unscaledTime; float[] pcm = new float[RadioVoiceCodec.Frame];
		for (int i = 0; i < pcm.Length; i++) pcm[i] = RadioVoiceCodec.DecodeSample(packet.Audio[i]);
		playback.Write(pcm, 1, -1);
		speaker.volume = CanHear(packet, out _) ? .85f * Mathf.Clamp(owner.Player(state.Pilot).voicePlayerState.Volume, 0, 2) : 0;
	}
	/// <summary>
	/// Unreliable sequenced delivery lets the transport discard lost or late voice frames instead
	/// of resending stale audio.
	/// </summary>
	void Send(string name, ulong client, byte[] bytes) { if (messaging == null) return; using FastBufferWriter writer = new(bytes.Length, Allocator.Temp); writer.WriteBytesSafe(bytes); messaging.SendNamedMessage(name, client, writer, NetworkDelivery.UnreliableSequenced); }
	static bool TryRead(FastBufferReader reader, out RadioVoicePacket packet) {
		// The remaining payload must be exactly one packet; shorter or longer messages are
		// rejected before any byte is read.
		packet = null; if (reader.Length - reader.Position != RadioVoiceCodec.PacketSize || !reader.TryBeginRead(RadioVoiceCodec.PacketSize)) return false;
		byte[] bytes = new byte[RadioVoiceCodec.PacketSize]; reader.ReadBytesSafe(ref bytes, bytes.Length);
		// Only InvalidDataException becomes a rejection; any other exception from Decode
		// propagates.
		try { packet = RadioVoiceCodec.Decode(bytes); return true; } catch (InvalidDataException) { return false; }
	}
	/// <summary>
	/// Clearing comms as well makes the next local tick subscribe again from the start.
	/// </summary>
	void StopCapture() { microphone?.Enable(false); if (comms && microphone != null) comms.UnsubscribeFromRecordedAudio(microphone); microphone = null; comms = null; captureDrone = ulong.MaxValue; }
	void StopPlayback() {
		// The reader is cleared with a volatile write so the audio thread stops using the buffer
		// before the object is destroyed.
		if (output) Volatile.Write(ref output.Reader, null);
		if (speaker) { speaker.Stop(); speakerStops++; }
		// Destroy only runs at the end of the frame, so deactivating first silences the object
		// right away.
		if (speakerObject) { speakerObject.SetActive(false); UnityEngine.Object.Destroy(speakerObject); }
		speaker = null; speakerObject = null; output = null; audioReader = null; playback = null; playing = null; receivedSequence = 0;
	}
	public void Dispose() {
		// Besides stopping capture and playback, the gate and all diagnostic counters are reset,
		// so a new network session starts with clean state.
		StopCapture(); StopPlayback(); gate.Reset();
		uploaded = accepted = received = forwarded = rejected = speakerStarts = speakerStops = 0; diagnosticAt = 0; lastBlock = lastRejected = "";
		if (messaging != null) { messaging.UnregisterNamedMessageHandler(Upload); messaging.UnregisterNamedMessageHandler(Downlink); }
		messaging = null; network = null; owner = null;
	}
}

/// <summary>
/// Wraps the resampler for the audio thread and publishes callback count and peak with volatile and
/// interlocked writes, so main-thread diagnostics can read them without locks.
/// </summary>
internal sealed class DroneVoiceSpeaker {
	readonly VoicePlaybackResampler stream;
	int callbacks; float peak;
	internal int Callbacks => Volatile.Read(ref callbacks);
	internal float Peak => Volatile.Read(ref peak);
	internal DroneVoiceSpeaker(VoicePcmBuffer buffer, int sampleRate) => stream = new(buffer, sampleRate);
	/// <summary>
	/// Peak covers only the latest block: samples 0.1, -0.6 and 0.3 store 0.6.
	/// </summary>
	internal void Read(float[] data, int channels = 1) { stream.Read(data, channels); float loudest = 0; foreach (float value in data) loudest = Math.Max(loudest, Math.Abs(value)); Volatile.Write(ref peak, loudest); Interlocked.Increment(ref callbacks); }
}

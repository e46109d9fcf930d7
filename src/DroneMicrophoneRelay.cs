/*
 * Receives microphone audio from Dissonance, resamples it into a PCM buffer and lets the drone
 * pull fixed-size frames, along with the latest peak level and a callback count. Enabling creates
 * a fresh Session holding the buffer and converter, and disabling drops it, which discards any
 * buffered audio.
 */
using System;
using System.Threading;
using Dissonance.Audio.Capture;
using NAudio.Wave;

namespace UtilityDrone;

/// <summary>
/// Dissonance calls back on its recorder thread. The drone reads from Unity's
/// main thread, so the relay shares its current session through volatile reads and writes.
/// </summary>
internal sealed class DroneMicrophoneRelay : IMicrophoneSubscriber
{
    private Session session;
    private int callbacks;
    private float peak;
    internal int Callbacks => Volatile.Read(ref callbacks);
    internal float Peak => Volatile.Read(ref peak);
    internal bool Enabled => Volatile.Read(ref session) != null;

    internal void Enable(bool enabled)
    {
        if (enabled == Enabled) return;
        Volatile.Write(ref session, enabled ? new Session() : null);
    }

    internal bool ReadFrame(float[] frame)
    {
        // Each method reads the session once into a local, so a concurrent Enable swap cannot
        // change it midway.
        Session current = Volatile.Read(ref session);
        // Returns false without consuming anything until a whole frame is buffered.
        return current != null && current.Buffer.BufferedFrames >= frame.Length &&
            current.Buffer.Read(frame, 1) == frame.Length;
    }

    public void ReceiveMicrophoneData(System.ArraySegment<float> buffer, WaveFormat format)
    {
        Session current = Volatile.Read(ref session);
        if (current == null) return;
        current.Converter.Write(buffer, format.SampleRate, format.Channels);
        // The peak covers this callback's samples only, not a running maximum.
        float currentPeak = 0;
        if (buffer.Array != null)
            for (int index = buffer.Offset; index < buffer.Offset + buffer.Count; index++)
                currentPeak = Math.Max(currentPeak, Math.Abs(buffer.Array[index]));
        Volatile.Write(ref peak, currentPeak);
        Interlocked.Increment(ref callbacks);
    }

    public void Reset() => Volatile.Read(ref session)?.Converter.Reset();

    private sealed class Session
    {
        internal readonly VoicePcmBuffer Buffer = new VoicePcmBuffer(8192, 1600);
        internal readonly VoiceRateConverter Converter;

        internal Session() => Converter = new VoiceRateConverter(Buffer);
    }
}

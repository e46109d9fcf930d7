/*
 * Carries drone voice as 8 kHz mono samples. VoiceRateConverter averages incoming interleaved PCM
 * down to 8 kHz and writes it into a VoicePcmBuffer. VoicePlaybackResampler pulls from that
 * buffer, interpolates linearly back up to the output rate and copies the mono value to every
 * output channel. The buffer is a power-of-two ring indexed by two growing counters: written is
 * advanced only by Write, consumed only by Read, and each is published with a Volatile write.
 */
namespace UtilityDrone;

using System;
using System.Threading;
using UnityEngine;

internal readonly struct VisualPose(float x, float y, float z, float yaw, float pitch, double time, uint epoch)
{
    internal readonly float X = x;
    internal readonly float Y = y;
    internal readonly float Z = z;
    internal readonly float Yaw = yaw;
    internal readonly float Pitch = pitch;
    internal readonly double Time = time;
    internal readonly uint Epoch = epoch;
}

/// <summary>
/// Capacity must be a power of two so that counter &amp; mask wraps an index, e.g. capacity 16384
/// gives mask 16383 and counter 16390 maps to slot 6.
/// </summary>
internal sealed class VoicePcmBuffer
{
    private readonly float[] samples;
    private readonly int mask, maximumBuffered;
    private int written, consumed;
    internal VoicePcmBuffer(int capacity = 16384, int maximumBuffered = 4096)
    {
        if (capacity < 2 || (capacity & (capacity - 1)) != 0 || maximumBuffered < 1 || maximumBuffered > capacity)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        samples = new float[capacity];
        mask = capacity - 1;
        this.maximumBuffered = maximumBuffered;
    }
    internal int BufferedFrames => Math.Max(0, Volatile.Read(ref written) - Volatile.Read(ref consumed));
    /// <summary>
    /// Averages the channels of each frame to mono and clamps the result to [-1, 1]; NaN and
    /// infinite values are left out of the sum but still counted in the divisor. count is in
    /// samples, not frames, so count 10 with 2 channels writes at most 5 frames; frames beyond the
    /// free space are dropped, and the return value is the number stored.
    /// </summary>
    internal int Write(float[] data, int channels, int count = -1)
    {
        if (data is null || channels is < 1 or > 8)
            return 0;
        var start = written;
        var free = samples.Length - (start - Volatile.Read(ref consumed));
        var available = Math.Min((count < 0 ? data.Length : Math.Min(count, data.Length)) / channels, Math.Max(0, free));
        for (var frame = 0; frame < available; frame++)
        {
            var sum = 0f;
            for (var channel = 0; channel < channels; channel++)
            {
                var value = data[(frame * channels) + channel];
                if (!float.IsNaN(value) && !float.IsInfinity(value))
                    sum += value;
            }
            samples[(start + frame) & mask] = Math.Max(-1f, Math.Min(1f, sum / channels));
        }
        // Published only after the slots are filled, so a reader never sees the counter ahead of
        // its data.
        Volatile.Write(ref written, start + available);
        return available;
    }
    internal int Read(float[] data, int channels)
    {
        if (data is null || channels is < 1 or > 8)
            return 0;
        var start = consumed;
        var readable = Volatile.Read(ref written) - start;
        // Caps latency: when more than maximumBuffered frames are pending, the oldest are skipped,
        // e.g. 5000 pending with the default 4096 skips 904.
        if (readable > maximumBuffered)
        {
            start += readable - maximumBuffered;
            readable = maximumBuffered;
        }
        var frames = Math.Min(data.Length / channels, Math.Max(0, readable));
        for (var frame = 0; frame < frames; frame++)
        {
            var value = samples[(start + frame) & mask];
            for (var channel = 0; channel < channels; channel++)
                data[(frame * channels) + channel] = value;
        }
        Array.Clear(data, frames * channels, data.Length - (frames * channels));
        Volatile.Write(ref consumed, start + frames);
        return frames;
    }
}

/// <summary>
/// Box-filter downsampler: each output sample averages period = sourceRate / 8000 input frames. At
/// 48000 Hz it averages 6 frames; at 44100 Hz period is 5.5125, so a frame that straddles a
/// boundary is split by weight between two outputs.
/// </summary>
internal sealed class VoiceRateConverter(VoicePcmBuffer destination)
{
    private readonly VoicePcmBuffer destination = destination;
    private int rate, channels;
    private double remaining, sum, period;
    private readonly float[] scratch = new float[2048];
    internal void Reset()
    {
        rate = channels = 0;
        remaining = sum = period = 0;
    }
    internal void Write(ArraySegment<float> input, int sourceRate, int sourceChannels)
    {
        if (input.Array is null || sourceRate is < 8000 or > 192000 || sourceChannels is < 1 or > 8)
            return;
        // A change of rate or channel count restarts the averaging window and drops the partial
        // sum.
        if (rate != sourceRate || channels != sourceChannels)
        {
            rate = sourceRate;
            channels = sourceChannels;
            period = remaining = rate / 8000d;
            sum = 0;
        }
        var output = 0;
        for (var offset = input.Offset; offset + channels <= input.Offset + input.Count; offset += channels)
        {
            var frame = 0d;
            for (var channel = 0; channel < channels; channel++)
            {
                var value = input.Array[offset + channel];
                if (Rules.Finite(value))
                    frame += Math.Max(-1f, Math.Min(1f, value));
            }
            frame /= channels;
            var left = 1d;
            // The epsilon stops rounding leftovers of the fractional split from emitting extra
            // outputs.
            while (left > 0.0000001)
            {
                var take = Math.Min(left, remaining);
                sum += frame * take;
                remaining -= take;
                left -= take;
                if (remaining < 0.0000001)
                {
                    scratch[output++] = (float) (sum / period);
                    sum = 0;
                    remaining = period;
                    // Flush a full scratch block before reusing it; the final partial block is
                    // written after the loop with an explicit count.
                    if (output == scratch.Length)
                    {
                        destination.Write(scratch, 1);
                        output = 0;
                    }
                }
            }
        }
        if (output > 0)
            destination.Write(scratch, 1, output);
    }
}

/// <summary>
/// increment is the number of source frames advanced per output frame, e.g. 8000 / 48000 = 1/6, so
/// six outputs step between each pair of 8 kHz samples. Output rates below 8000 are treated as
/// 8000.
/// </summary>
internal sealed class VoicePlaybackResampler(VoicePcmBuffer buffer, int outputRate)
{
    internal readonly VoicePcmBuffer Buffer = buffer;
    private readonly double increment = 8000d / Math.Max(8000, outputRate);
    private bool ready, ending;
    private double phase;
    private float current, next;
    private readonly float[] one = new float[1];

    internal void Read(float[] output, int channels)
    {
        if (channels is < 1 or > 8)
        {
            Array.Clear(output, 0, output.Length);
            return;
        }
        var outputFrames = output.Length / channels;
        for (var outputFrame = 0; outputFrame < outputFrames; outputFrame++)
        {
            // Priming emits silence until 640 frames (80 ms at 8 kHz) are buffered, then loads the
            // first two samples as interpolation endpoints.
            if (!ready)
            {
                if (Buffer.BufferedFrames < 640)
                {
                    Array.Clear(output, outputFrame * channels, output.Length - (outputFrame * channels));
                    return;
                }
                Buffer.Read(one, 1);
                current = one[0];
                Buffer.Read(one, 1);
                next = one[0];
                phase = 0;
                ending = false;
                ready = true;
            }
            var value = current + ((next - current) * (float) phase);
            for (var channel = 0; channel < channels; channel++)
                output[(outputFrame * channels) + channel] = value;
            phase += increment;
            while (phase >= 1)
            {
                phase -= 1;
                if (ending)
                {
                    ready = false;
                    break;
                }
                current = next;
                // On underrun the last sample is held and ending is set. The next crossing then
                // clears ready, so playback re-primes instead of interpolating toward missing
                // data.
                if (Buffer.Read(one, 1) == 0)
                {
                    next = current;
                    ending = true;
                }
                else
                    next = one[0];
            }
        }
        Array.Clear(output, outputFrames * channels, output.Length - (outputFrames * channels));
    }
}

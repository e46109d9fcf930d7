/*
 * Carries pose snapshots and moves voice audio between two threads. VisualPose is an immutable
 * record of position, yaw, pitch, a time and an epoch. VoiceRateConverter downmixes incoming audio
 * at any supported rate and channel count to mono 8 kHz, batching results in a scratch array and
 * writing them into a VoicePcmBuffer. That buffer is a single-writer, single-reader ring whose
 * Read drops the oldest audio to cap latency and fills any shortfall with silence.
 */
using System;
using System.Threading;

namespace UtilityDrone
{
    internal readonly struct VisualPose
    {
        internal readonly float X, Y, Z, Yaw, Pitch;
        internal readonly double Time;
        internal readonly uint Epoch;

        internal VisualPose(float x, float y, float z, float yaw, float pitch, double time, uint epoch)
        {
            X = x;
            Y = y;
            Z = z;
            Yaw = yaw;
            Pitch = pitch;
            Time = time;
            Epoch = epoch;
        }
    }

    // Mono ring buffer for one writer and one reader. Read skips the oldest frames beyond maximumBuffered.
    internal sealed class VoicePcmBuffer
    {
        /// <summary>
        /// Capacity is a power of two, so (counter &amp; mask) is the slot. The written and
        /// consumed counters only grow, and their difference is the number of frames held.
        /// </summary>
        private readonly float[] samples;
        private readonly int mask, maximumBuffered;
        private int written, consumed;

        internal VoicePcmBuffer(int capacity = 16384, int maximumBuffered = 4096)
        {
            // A capacity of 16384 passes, while 10000 fails because 10000 & 9999 is nonzero.
            if (capacity < 2 || (capacity & (capacity - 1)) != 0 || maximumBuffered < 1 || maximumBuffered > capacity)
            {
                throw new ArgumentOutOfRangeException("capacity");
            }
            samples = new float[capacity];
            mask = capacity - 1;
            this.maximumBuffered = maximumBuffered;
        }
        internal int BufferedFrames => Math.Max(0, Volatile.Read(ref written) - Volatile.Read(ref consumed));
        internal int Write(float[] data, int channels, int count = -1)
        {
            if (data == null || channels < 1 || channels > 8) { return 0; }
            var w = written;
            // Consumed is read with Volatile because the reader thread moves it.
            var freeFrames = samples.Length - (w - Volatile.Read(ref consumed));
            // Counts whole frames only, so 7 stereo samples give 3 frames and the odd sample is
            // ignored.
            var requested = (count < 0 ? data.Length : Math.Min(count, data.Length)) / channels;
            // When the ring lacks room, the extra frames are not stored and the return value is
            // smaller than requested.
            var frames = Math.Min(requested, Math.Max(0, freeFrames));
            for (var i = 0; i < frames; i++)
            {
                float sum = 0;
                for (var c = 0; c < channels; c++)
                {
                    var sample = data[i * channels + c];
                    // Non-finite samples add nothing but still count in the divisor, so a stereo
                    // frame of 0.6 and NaN becomes 0.3.
                    if (!float.IsNaN(sample) && !float.IsInfinity(sample))
                    {
                        sum += sample;
                    }
                }
                samples[(w + i) & mask] = Math.Max(-1f, Math.Min(1f, sum / channels));
            }
            // Published after the samples are stored, so the reader never sees a count ahead of
            // the data.
            Volatile.Write(ref written, w + frames);
            return frames;
        }
        internal int Read(float[] data, int channels)
        {
            if (data == null || channels < 1 || channels > 8) { return 0; }
            var r = consumed;
            var available = Volatile.Read(ref written) - r;
            // Keeps latency bounded: with 5000 frames waiting and a limit of 4096, the 904 oldest
            // frames are skipped.
            if (available > maximumBuffered)
            {
                r += available - maximumBuffered;
                available = maximumBuffered;
            }
            var frames = Math.Min(data.Length / channels, Math.Max(0, available));
            for (var i = 0; i < frames; i++)
            {
                var sample = samples[(r + i) & mask];
                for (var c = 0; c < channels; c++) { data[i * channels + c] = sample; }
            }
            Array.Clear(data, frames * channels, data.Length - frames * channels); // underrun is silence
            // Advancing consumed frees those slots for the writer.
            Volatile.Write(ref consumed, r + frames);
            return frames;
        }
    }

    // Mixes each source frame to mono and averages it down to 8 kHz into the destination buffer.
    internal sealed class VoiceRateConverter
    {
        private readonly VoicePcmBuffer destination;
        private int rate, channels;
        private double remaining, sum, period;
        private readonly float[] scratch = new float[2048];

        internal VoiceRateConverter(VoicePcmBuffer destination)
        {
            this.destination = destination;
        }

        /// <summary>
        /// Zeroing rate forces the next Write to start a fresh averaging window.
        /// </summary>
        internal void Reset()
        {
            rate = channels = 0;
            remaining = sum = period = 0d;
        }

        internal void Write(ArraySegment<float> input, int sourceRate, int sourceChannels)
        {
            // Rates outside 8–192 kHz and channel counts outside 1–8 are ignored outright.
            if (input.Array == null || sourceRate < 8000 || sourceRate > 192000 || sourceChannels < 1 || sourceChannels > 8) { return; }
            // A new rate or channel count restarts the averaging window. Period is the number of
            // source frames per output sample, so 48000 gives 6.
            if (rate != sourceRate || channels != sourceChannels)
            {
                rate = sourceRate;
                channels = sourceChannels;
                period = remaining = rate / 8000d;
                sum = 0d;
            }
            var pending = 0;
            // Only whole frames are read, and a trailing partial frame in the segment is skipped.
            for (var frame = input.Offset; frame + channels <= input.Offset + input.Count; frame += channels)
            {
                var mixed = 0d;
                for (var c = 0; c < channels; c++)
                {
                    var sample = input.Array[frame + c];
                    if (Rules.Finite(sample))
                    {
                        mixed += Math.Max(-1f, Math.Min(1f, sample));
                    }
                }
                mixed /= channels;
                var left = 1d;
                // Each source frame contributes weight 1, split across output samples when a
                // window boundary falls inside it. At 44100 Hz the period is 5.5125, so one frame
                // lands partly in two outputs.
                while (left > 1e-7)
                {
                    var take = Math.Min(left, remaining);
                    sum += mixed * take;
                    remaining -= take;
                    left -= take;
                    if (remaining < 1e-7)
                    {
                        // Dividing by period turns the weighted sum into an average.
                        scratch[pending++] = (float)(sum / period);
                        sum = 0d;
                        remaining = period;
                        // Flushes a full scratch array so it never overflows within one call.
                        if (pending == scratch.Length)
                        {
                            destination.Write(scratch, 1);
                            pending = 0;
                        }
                    }
                }
            }
            // Sends the remaining samples. A partly filled window carries over to the next call
            // through sum and remaining.
            if (pending > 0)
            {
                destination.Write(scratch, 1, pending);
            }
        }
    }
}

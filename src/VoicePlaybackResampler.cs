/*
 * Converts mono samples held at 8000 Hz in a VoicePcmBuffer to the output rate by linear
 * interpolation between a current and a next sample. Each interpolated value is copied to every
 * channel of an interleaved block. Playback waits for 640 buffered frames and then runs until the
 * buffer empties. The last sample is held for one more step, then output stays silent until the
 * buffer refills.
 */
using System;
using UnityEngine;

namespace UtilityDrone
{
    internal sealed class VoicePlaybackResampler
    {
        internal readonly VoicePcmBuffer Buffer;
        private readonly double increment;
        private bool ready;
        private bool ending;
        private double phase;
        private float current;
        private float next;
        private readonly float[] one = new float[1];

        internal VoicePlaybackResampler(VoicePcmBuffer buffer, int outputRate)
        {
            Buffer = buffer;
            // At 48000 Hz the step is 1/6, so each input sample spans six output frames; rates
            // below 8000 clamp to a step of 1.
            increment = 8000.0 / Math.Max(8000, outputRate);
        }

        internal void Read(float[] output, int channels)
        {
            if (channels < 1 || channels > 8) { Array.Clear(output, 0, output.Length); return; }
            int frames = output.Length / channels;
            for (int i = 0; i < frames; i++)
            {
                if (!ready)
                {
                    // Re-primes only once 640 frames are buffered, so the rest of this block stays
                    // silent.
                    if (Buffer.BufferedFrames < 640)
                    {
                        Array.Clear(output, i * channels, output.Length - i * channels);
                        return;
                    }
                    Buffer.Read(one, 1); current = one[0];
                    Buffer.Read(one, 1); next = one[0];
                    phase = 0.0;
                    ending = false;
                    ready = true;
                }
                float value = current + (next - current) * (float)phase;
                for (int c = 0; c < channels; c++) output[i * channels + c] = value;
                phase += increment;
                while (phase >= 1.0)
                {
                    phase -= 1.0;
                    // The buffer already ran dry, so the held last sample has played out; stop and
                    // wait for a fresh prebuffer.
                    if (ending)
                    {
                        ready = false;
                        break;
                    }
                    current = next;
                    if (Buffer.Read(one, 1) == 0)
                    {
                        next = current;
                        ending = true;
                    }
                    else next = one[0];
                }
            }
            Array.Clear(output, frames * channels, output.Length - frames * channels);
        }
    }
}

/*
 * Moves pilot voice as fixed-size packets of 8-bit companded audio. EncodeSample and DecodeSample
 * map between float samples and single bytes. Encode and Decode wrap a 320-byte block with ids and
 * counters into a 354-byte packet and reject malformed input by throwing. Authorized matches a
 * packet against the live flight session, and RadioVoiceGate drops repeated, older or over-rate
 * frames per session.
 */
using System;
using System.IO;

namespace UtilityDrone {
    internal sealed class RadioVoicePacket {
        internal ulong Pilot, Drone;
        internal uint Token, Epoch, Sequence;
        internal byte[] Audio = Array.Empty<byte>();
    }

    internal static class RadioVoiceCodec {
        /// <summary>
        /// 4 magic + 8 + 8 ids + 3 × 4 counters + 2 length + 320 audio = 354 bytes; a 320-sample
        /// Frame at Rate 8000 is 25 frames per second.
        /// </summary>
        internal const int Rate = 8000, Frame = 320, PacketSize = 354;
        /// <summary>
        /// Fixed header word; Decode rejects any packet that does not start with it.
        /// </summary>
        const uint Magic = 0x31525644u;

        internal static byte EncodeSample(float sample) {
            // Non-finite samples encode as silence; other samples are clamped to ±1 and scaled to
            // 16-bit.
            int value = Rules.Finite(sample)
                ? (int)(Math.Max(-1f, Math.Min(1f, sample)) * short.MaxValue) : 0;
            int sign = value < 0 ? 0x80 : 0;
            // Magnitude is capped at 32635 and biased by 132, which keeps it within 15 bits (at
            // most 32767) for the exponent search.
            value = Math.Min(32635, Math.Abs(value)) + 132;
            int exponent = 7;
            // Finds the highest set bit from bit 14 down; exponent is 7 for bit 14 and 0 when bits
            // 14 to 8 are all clear.
            for (int mask = 0x4000; exponent > 0 && (value & mask) == 0; exponent--, mask >>= 1) { }
            // Packs sign, 3-bit exponent and the 4 bits below the leading one, then inverts every
            // bit.
            return (byte)~(sign | (exponent << 4) | ((value >> (exponent + 3)) & 0x0F));
        }

        internal static float DecodeSample(byte sample) {
            int value = ~sample & 0xFF;
            // Reverses the packing by restoring the mantissa with the bias, shifting by the
            // exponent and removing the bias; the result is the level scaled by 1/32768.
            int magnitude = ((((value & 0x0F) << 3) + 0x84) << ((value >> 4) & 7)) - 0x84;
            return (((value & 0x80) == 0 ? magnitude : -magnitude) / 32768f);
        }

        internal static byte[] Encode(RadioVoicePacket packet) {
            // Audio must be exactly one frame, and sequence 0 is refused because the gate never
            // accepts it.
            if (packet.Audio.Length != Frame || packet.Sequence == 0) throw new InvalidDataException("Invalid radio frame.");
            using (var stream = new MemoryStream(PacketSize))
            using (var writer = new BinaryWriter(stream)) {
                writer.Write(Magic);
                writer.Write(packet.Pilot);
                writer.Write(packet.Drone);
                writer.Write(packet.Token);
                writer.Write(packet.Epoch);
                writer.Write(packet.Sequence);
                writer.Write((ushort)Frame);
                writer.Write(packet.Audio);
                return stream.ToArray();
            }
        }

        internal static RadioVoicePacket Decode(byte[] data) {
            if (data.Length != PacketSize) throw new InvalidDataException("Invalid radio packet length.");
            using (var stream = new MemoryStream(data, false))
            using (var reader = new BinaryReader(stream)) {
                if (reader.ReadUInt32() != Magic) throw new InvalidDataException("Invalid radio packet.");
                var packet = new RadioVoicePacket {
                    Pilot = reader.ReadUInt64(), Drone = reader.ReadUInt64(),
                    Token = reader.ReadUInt32(), Epoch = reader.ReadUInt32(), Sequence = reader.ReadUInt32()
                };
                // The length field must equal Frame; with the fixed total length, ReadBytes then
                // returns all 320 audio bytes.
                if (reader.ReadUInt16() != Frame || packet.Sequence == 0) throw new InvalidDataException("Invalid radio frame.");
                packet.Audio = reader.ReadBytes(Frame);
                return packet;
            }
        }

        internal static bool CanTransmit(bool operatorView, bool alive, bool muted, int rooms, int players) =>
            operatorView && alive && !muted && (rooms > 0 || players > 0);

        /// <summary>
        /// Packet and sender must both be the current pilot, drone, token and epoch must match the
        /// live session, and the drone must be flying, not returning, with finite charge left.
        /// </summary>
        internal static bool Authorized(RadioVoicePacket packet, ulong sender, ulong drone,
                ulong pilot, uint token, uint epoch, bool flying, bool returning, float charge) =>
            packet.Pilot == sender && sender == pilot && packet.Drone == drone && packet.Token == token
            && packet.Epoch == epoch && flying && !returning && Rules.Finite(charge) && charge > 0f;
    }

    internal sealed class RadioVoiceGate {
        ulong pilot = Rules.Nobody, drone = Rules.Nobody;
        uint token, epoch, sequence;
        double updated, credit;
        internal void Reset() { pilot = drone = Rules.Nobody; token = epoch = sequence = 0; credit = updated = 0; }

        internal bool Accept(RadioVoicePacket packet, double now) {
            if (double.IsNaN(now) || double.IsInfinity(now)) return false;
            // Any change of pilot, drone, token or epoch starts a fresh session with a full burst
            // credit of 3 and no sequence seen.
            if (pilot != packet.Pilot || drone != packet.Drone || token != packet.Token || epoch != packet.Epoch) {
                pilot = packet.Pilot; drone = packet.Drone; token = packet.Token; epoch = packet.Epoch;
                sequence = 0; updated = now; credit = 3d;
            }
            // Credit refills at 25 frames per second, capped at 3; a call 0.02 s after the last
            // one adds 0.5.
            credit = Math.Min(3d,
                credit + Math.Max(0d, now - updated) * ((double)RadioVoiceCodec.Rate / RadioVoiceCodec.Frame));
            updated = now;
            // Rejects repeated or older sequence numbers and frames arriving faster than credit
            // allows; rejected frames still advance updated.
            if (packet.Sequence == 0 || packet.Sequence <= sequence || credit < 1d) return false;
            credit -= 1d;
            sequence = packet.Sequence;
            return true;
        }
    }
}

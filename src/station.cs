/*
 * Handles the drone's radio voice and revive timing. RadioVoiceCodec compresses audio to one byte
 * per sample, frames it into fixed-size packets and decides whether a packet may be played.
 * RadioVoiceGate then limits each stream to strictly increasing sequence numbers at a bounded
 * rate. ReviveChannel accumulates hold time on one revive target and reports completion once.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Toggle = UnityEngine.UI.Toggle;

namespace UtilityDrone
{
    #region Voice and authorization
    internal static class RadioVoiceCodec
    {
        /// <summary>
        /// A frame is 320 samples at 8000 Hz, which is 40 ms of audio or 25 frames per second. A
        /// packet is 354 bytes: tag, pilot, drone, token, epoch, sequence, frame length and audio.
        /// </summary>
        internal const int Rate = 8000, Frame = 320, PacketSize = 4 + 8 + 8 + 4 + 4 + 4 + 2 + Frame; const uint Magic = 0x31565244;
        internal static byte EncodeSample(float sample)
        {
            // Clamps the sample to [-1, 1] and scales it to 16 bits, then packs a sign bit, a
            // 3-bit exponent and a 4-bit mantissa into one byte, inverted on output. Non-finite
            // samples encode as silence.
            var value = Rules.Finite(sample)?(int)(Math.Max(-1,Math.Min(1,sample))*32767):0;const int bias=132,clip=32635,sign=128; var negative=value<0?sign:0;value=Math.Min(clip,Math.Abs(value))+bias;int exponent=7;
            // Finds the exponent from the highest set bit, searching from bit 14 down to bit 8 of
            // the biased magnitude. If none of those bits is set, the exponent is 0.
            for(int mask=0x4000;exponent>0&&(value&mask)==0;exponent--,mask>>=1){}
            return (byte)~(negative|exponent<<4|((value>>(exponent+3))&0x0F));
        }
        internal static float DecodeSample(byte sample)
        {
            // Reverses EncodeSample by rebuilding the magnitude from mantissa and exponent,
            // removing the bias, applying the sign and scaling back to roughly ±1.
            const int bias=132;var code=~sample&0xFF;var mantissa=((code&0x0F)<<3)+bias;var value=(mantissa<<((code&0x70)>>4))-bias;return((code&0x80)==0?value:-value)/32768f;
        }
        internal static byte[] Encode(RadioVoicePacket packet)
        {
            if(packet.Audio.Length!=Frame||packet.Sequence==0) throw new InvalidDataException("Invalid radio frame.");
            using var stream=new MemoryStream(PacketSize);using var writer=new BinaryWriter(stream);writer.Write(Magic);writer.Write(packet.Pilot);writer.Write(packet.Drone);writer.Write(packet.Token);writer.Write(packet.Epoch);writer.Write(packet.Sequence);writer.Write((ushort)Frame);writer.Write(packet.Audio);return stream.ToArray();
        }
        internal static RadioVoicePacket Decode(byte[] data)
        {
            // Any length other than exactly 354 bytes is rejected before parsing. The fields are
            // then read in the same order and widths that Encode writes them.
            if(data.Length!=PacketSize) throw new InvalidDataException("Invalid radio packet length.");using var reader=new BinaryReader(new MemoryStream(data,false));
            if(reader.ReadUInt32()!=Magic) throw new InvalidDataException("Invalid radio packet.");var packet=new RadioVoicePacket{Pilot=reader.ReadUInt64(),Drone=reader.ReadUInt64(),Token=reader.ReadUInt32(),Epoch=reader.ReadUInt32(),Sequence=reader.ReadUInt32()};if(reader.ReadUInt16()!=Frame||packet.Sequence==0)throw new InvalidDataException("Invalid radio frame.");packet.Audio=reader.ReadBytes(Frame);return packet;
        }
        internal static bool CanTransmit(bool operatorView,bool alive,bool muted,int rooms,int players)=>operatorView&&alive&&!muted&&(rooms>0||players>0);
        /// <summary>
        /// The sender must be both the pilot named in the packet and the current pilot, and drone,
        /// token and epoch must match. The drone must also be flying, not returning, and have
        /// charge left.
        /// </summary>
        internal static bool Authorized(RadioVoicePacket packet,ulong sender,ulong drone,ulong pilot,uint token,uint epoch,bool flying,bool returning,float charge)=>packet.Pilot==sender&&sender==pilot&&packet.Drone==drone&&packet.Token==token&&packet.Epoch==epoch&&flying&&!returning&&Rules.Finite(charge)&&charge>0;
    }
    internal sealed class RadioVoicePacket{internal ulong Pilot,Drone;internal uint Token,Epoch,Sequence;internal byte[] Audio=Array.Empty<byte>();}
    internal sealed class RadioVoiceGate
    {
        uint token,epoch,sequence;double updated,credit;ulong pilot=ulong.MaxValue,drone=ulong.MaxValue;
        internal void Reset(){pilot=drone=ulong.MaxValue;token=epoch=sequence=0;credit=updated=0;}
        internal bool Accept(RadioVoicePacket packet,double now)
        {
            if(double.IsNaN(now)||double.IsInfinity(now))return false;
            // A new pilot, drone, token or epoch starts a fresh stream with full credit and the
            // sequence reset to 0.
            if(pilot!=packet.Pilot||drone!=packet.Drone||token!=packet.Token||epoch!=packet.Epoch){pilot=packet.Pilot;drone=packet.Drone;token=packet.Token;epoch=packet.Epoch;sequence=0;updated=now;credit=3;}
            // Credit refills at 25 per second, matching the frame rate, and is capped at 3 to
            // allow only a short burst. For example, 0.02 s since the last packet adds 0.5.
            credit=Math.Min(3,credit+Math.Max(0,now-updated)*25);updated=now;
            // Each accepted packet spends one credit and must carry a higher sequence number than
            // the last accepted one.
            if(packet.Sequence==0||packet.Sequence<=sequence||credit<1)return false;credit--;sequence=packet.Sequence;return true;
        }
    }
    internal sealed class ReviveChannel
    {
        internal ulong Target = ulong.MaxValue;internal float Progress;
        internal bool Advance(ulong target,bool valid,float dt)
        {
            if(!valid||target==ulong.MaxValue){Reset();return false;}
            if(Target!=target){Target=target;Progress=0;}
            // Each step counts at most 0.1 s, so one long stall cannot finish the revive at once.
            // Negative dt counts as zero.
            Progress+=Math.Min(.1f,Math.Max(0,dt));
            // Completion triggers just under 5 seconds, which absorbs float rounding. The reset
            // afterwards makes it report true once per hold.
            if(Progress<4.9999f)return false;
            Reset();return true;
        }
        internal void Reset(){Target=ulong.MaxValue;Progress=0;}
    }
    #endregion
}

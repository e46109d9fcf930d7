/*
 * Turns three packet kinds (Command, Fleet and GameEvent) into byte arrays and back using
 * BinaryWriter and BinaryReader, and defines the paint and pilot-control rules those packets
 * carry. Every packet starts with a fixed magic number and a one-byte type tag, followed by that
 * type's fields. Decode must read the fields in exactly the order Encode writes them. It also
 * checks counts, text lengths, finite numbers and drone state, and it rejects packets that are
 * oversized or have leftover bytes. PaintRules packs two colours into one value and sorts mesh
 * names into paint groups. PilotLease lets one client at a time hold control, using an expiring
 * lease and a changing token.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace UtilityDrone
{
    internal static class PacketCodec
    {
        /// <summary>
        /// Decode compares this against Fleet.Protocol, so a fleet packet from a build with a
        /// different number is rejected.
        /// </summary>
        internal const int Protocol = 12;
        /// <summary>
        /// Upper limit in bytes that both Encode and Decode enforce on a whole packet.
        /// </summary>
        internal const int Maximum = 65536;
        const uint Magic = 0x334E5244; // DRN3
        internal static byte[] Encode<T>(T value)
        {
            // The writer is created with leaveOpen true, so the stream can still be measured and
            // copied after the packet has been written.
            using var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                w.Write(Magic);
                if (value is Command cmd)
                {
                    w.Write((byte)1); w.Write(cmd.Op); w.Write(cmd.Mode); w.Write(cmd.Modules); w.Write(cmd.Drone); w.Write(cmd.Item); w.Write(cmd.Seq); w.Write(cmd.Token);
                    w.Write(cmd.X); w.Write(cmd.Y); w.Write(cmd.Z); w.Write(cmd.Yaw); w.Write(cmd.Pitch); w.Write(cmd.Fire); w.Write(cmd.Lamp); w.Write(cmd.Boost);
                }
                else if (value is Fleet fleet)
                {
                    w.Write((byte)2); w.Write(fleet.Protocol); w.Write(fleet.Frame); w.Write(fleet.Price); w.Write(fleet.StationId); Vector(w, fleet.StationOffset); Vector(w, fleet.StationRotation); w.Write(fleet.BodyPaint); w.Write(fleet.ChassisPaint); w.Write(fleet.Modules);
                    // A null array or more than 128 drones throws before any count is written;
                    // Decode applies the same limit of 128 through Count.
                    if (fleet.Drones == null || fleet.Drones.Length > 128) throw new InvalidDataException("Invalid drone count.");
                    w.Write(fleet.Drones.Length);
                    foreach (var d in fleet.Drones)
                    {
                        w.Write(d.Id); w.Write(d.Pilot); w.Write(d.Enemy); w.Write(d.Reviving); w.Write(d.Token); w.Write(d.Epoch);
                        w.Write(d.Deployed); w.Write(d.Docked); w.Write(d.Returning); w.Write(d.Inside); w.Write(d.Lamp); w.Write(d.Zapping); w.Write(d.Spraying); Vector(w, d.Position); Vector(w, d.BeamEnd); w.Write(d.Yaw); w.Write(d.Pitch); w.Write(d.Charge); w.Write(d.ReviveProgress); w.Write(d.Mode); w.Write(d.PoseTime);
                        // Cargo is limited to 4 entries, the same limit Decode checks.
                        if (d.Cargo == null || d.Cargo.Length > 4) throw new InvalidDataException("Invalid cargo count.");
                        w.Write(d.Cargo.Length);
                        foreach (var item in d.Cargo) w.Write(item);
                        Text(w, d.ShockType);
                        w.Write(d.LockDoor); w.Write(d.LockRemaining); w.Write(d.CargoOpen); w.Write(d.CargoWeight);
                    }
                }
                else if (value is GameEvent ev)
                {
                    w.Write((byte)3); w.Write(ev.Id); w.Write(ev.Epoch); w.Write(ev.Kind); w.Write(ev.Client); w.Write(ev.Item); Vector(w, ev.Position); Vector(w, ev.Direction); w.Write(ev.Inside); w.Write(ev.InShip); Text(w, ev.Text);
                }
                else throw new InvalidDataException("Unknown drone packet type.");
                // The size is checked only after the whole packet has been written, and Decode
                // uses the same limit.
                if (stream.Length > Maximum) throw new InvalidDataException("Drone packet too large.");
                return stream.ToArray();
            }
        }
        internal static T Decode<T>(byte[] bytes) where T : class
        {
            if (bytes == null || bytes.Length > Maximum) throw new InvalidDataException("Invalid packet size.");
            using var stream = new MemoryStream(bytes, false);
            using var r = new BinaryReader(stream, Encoding.UTF8);
            // Checked before the tag is read, so bytes from an unrelated format fail here first.
            if (r.ReadUInt32() != Magic) throw new InvalidDataException("Drone protocol mismatch; install the same build on every player.");
            byte tag = r.ReadByte();
            object result;
            // Object initializers run in textual order, so these reads consume fields in the order
            // Encode wrote them. The tag must also match the requested T: a Command packet decoded
            // as Fleet falls through to the wrong-type exception.
            if (tag == 1 && typeof(T) == typeof(Command)) result = new Command { Op = r.ReadInt32(), Mode = r.ReadInt32(), Modules = r.ReadUInt32(), Drone = r.ReadUInt64(), Item = r.ReadUInt64(), Seq = r.ReadUInt32(), Token = r.ReadUInt32(), X = Number(r), Y = Number(r), Z = Number(r), Yaw = Number(r), Pitch = Number(r), Fire = r.ReadBoolean(), Lamp = r.ReadBoolean(), Boost = r.ReadBoolean() };
            else if (tag == 2 && typeof(T) == typeof(Fleet))
            {
                var f = new Fleet { Protocol = r.ReadInt32(), Frame = r.ReadUInt32(), Price = r.ReadInt32(), StationId = r.ReadUInt64(), StationOffset = Vector(r), StationRotation = Vector(r), BodyPaint = r.ReadUInt32(), ChassisPaint = r.ReadUInt32(), Modules = r.ReadUInt32() };
                // Modules and both paints are checked before Protocol, so a packet from a
                // mismatched build may fail here with a loadout or paint error rather than a
                // protocol error.
                if (!ModuleRules.Valid(f.Modules)) throw new InvalidDataException("Invalid module loadout.");
                if (!PaintRules.Valid(f.BodyPaint) || !PaintRules.Valid(f.ChassisPaint)) throw new InvalidDataException("Invalid drone paint.");
                if (f.Protocol != Protocol) throw new InvalidDataException("Drone protocol mismatch.");
                f.Drones = new DroneState[Count(r, 128)];
                for (int i = 0; i < f.Drones.Length; i++)
                {
                    var d = new DroneState { Id = r.ReadUInt64(), Pilot = r.ReadUInt64(), Enemy = r.ReadUInt64(), Reviving = r.ReadUInt64(), Token = r.ReadUInt32(), Epoch = r.ReadUInt32(), Deployed = r.ReadBoolean(), Docked = r.ReadBoolean(), Returning = r.ReadBoolean(), Inside = r.ReadBoolean(), Lamp = r.ReadBoolean(), Zapping = r.ReadBoolean(), Spraying = r.ReadBoolean(), Position = Vector(r), BeamEnd = Vector(r), Yaw = Number(r), Pitch = Number(r), Charge = Number(r), ReviveProgress = Number(r), Mode = r.ReadInt32(), PoseTime = r.ReadDouble() };
                    // Rejects a non-finite PoseTime, a Mode outside -1 to 3, a Charge outside 0 to
                    // 1, a drone that is docked while deployed or returning, and a drone returning
                    // without being deployed.
                    if (double.IsNaN(d.PoseTime) || double.IsInfinity(d.PoseTime) || d.Mode < -1 || d.Mode > 3 || d.Charge < 0f || d.Charge > 1f || (d.Docked && (d.Deployed || d.Returning)) || (d.Returning && !d.Deployed)) throw new InvalidDataException("Invalid drone state.");
                    d.Cargo = new ulong[Count(r, 4)];
                    for (int c = 0; c < d.Cargo.Length; c++) d.Cargo[c] = r.ReadUInt64();
                    d.ShockType = Text(r);
                    d.LockDoor = r.ReadUInt64();
                    d.LockRemaining = Number(r);
                    d.CargoOpen = r.ReadBoolean();
                    d.CargoWeight = Number(r);
                    // Cargo weight must be in 0 to 100000 and the lockpicker timer in 0 to 10.
                    // Because Number has already run, NaN cannot reach these comparisons.
                    if (d.CargoWeight < 0f || d.CargoWeight > 100000f) throw new InvalidDataException("Invalid cargo weight.");
                    if (d.LockRemaining < 0f || d.LockRemaining > 10f) throw new InvalidDataException("Invalid lockpicker timer.");
                    f.Drones[i] = d;
                }
                result = f;
            }
            else if (tag == 3 && typeof(T) == typeof(GameEvent)) result = new GameEvent { Id = r.ReadUInt32(), Epoch = r.ReadUInt32(), Kind = r.ReadInt32(), Client = r.ReadUInt64(), Item = r.ReadUInt64(), Position = Vector(r), Direction = Vector(r), Inside = r.ReadBoolean(), InShip = r.ReadBoolean(), Text = Text(r) };
            else throw new InvalidDataException("Wrong drone packet type.");
            // Trailing bytes are an error, so both sides must agree on the layout byte for byte.
            if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected packet data.");
            return (T)result;
        }
        /// <summary>
        /// Reads an Int32 count and accepts only values from 0 to maximum. With maximum 128, for
        /// example, 129 or -1 throws.
        /// </summary>
        static int Count(BinaryReader r, int maximum)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > maximum) throw new InvalidDataException("Invalid packet count.");
            return n;
        }
        /// <summary>
        /// Every float read goes through here, so a value that Rules.Finite rejects aborts the
        /// whole decode.
        /// </summary>
        static float Number(BinaryReader r)
        {
            float v = r.ReadSingle();
            if (!Rules.Finite(v)) throw new InvalidDataException("Invalid packet number.");
            return v;
        }
        /// <summary>
        /// Writes x, y and z in that order, which the reading overload below reads back in the same
        /// order.
        /// </summary>
        static void Vector(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        static Vector3 Vector(BinaryReader r) { return new Vector3(Number(r), Number(r), Number(r)); }
        static void Text(BinaryWriter w, string text)
        {
            // Null is written as empty text, so it decodes as an empty string rather than null.
            byte[] b = Encoding.UTF8.GetBytes(text ?? "");
            // The 2048 limit counts UTF-8 bytes, not characters, and matches the Count limit used
            // when reading.
            if (b.Length > 2048) throw new InvalidDataException("Text too long.");
            w.Write(b.Length); w.Write(b);
        }
        static string Text(BinaryReader r)
        {
            int n = Count(r, 2048);
            byte[] b = r.ReadBytes(n);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // short read is turned into an exception here.
            if (b.Length != n) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(b);
        }
    }
    internal static class PaintRules
    {
        /// <summary>
        /// Marker for the default colour; Resolve turns it into Olive for the body and Black for
        /// the chassis.
        /// </summary>
        internal const uint Factory = 0x01000000;
        internal const uint Olive = 0x384A2B;
        internal const uint Black = 0x0E110F;
        /// <summary>
        /// Accepts any value up to and including Factory, so the marker itself is valid.
        /// </summary>
        internal static bool Valid(uint color) { return color <= Factory; }
        /// <summary>
        /// Body goes in the low 32 bits and chassis in the high 32 bits. For example, body 0x10 and
        /// chassis 0x20 pack to 0x0000002000000010.
        /// </summary>
        internal static ulong Pack(uint body, uint chassis) { return body | ((ulong)chassis << 32); }
        internal static uint Body(ulong packed) { return (uint)packed; }
        internal static uint Chassis(ulong packed) { return (uint)(packed >> 32); }
        internal static uint Resolve(uint value, bool body) { return value == Factory ? (body ? Olive : Black) : value; }
        /// <summary>
        /// Maps a mesh name to paint group 1 or 2, or to 0 if the name is not listed. The checks
        /// run in order, so an earlier exact match wins.
        /// </summary>
        internal static int Group(string name)
        {
            if (name == "Olive outer cover" || name == "Sprayer mounting bracket" || name == "Sprayer mounting bracket.001" || name == "Sprayer pump housing") return 1;
            if (name == "Centre retaining strap material 1" || name == "Top power connector" || name == "Left mounting fastener" || name == "Right mounting fastener") return 2;
            if (name == "Black nose seal" || name == "Lockpicker motor housing" || name.StartsWith("Side vent ") || name == "Status lamp surround" || name == "Paint reservoir bottom" || name == "Paint reservoir cap" || name == "Sprayer forward barrel" || name == "Sprayer mounting arm" || name == "Sprayer nozzle face") return 2;
            if (name == "Utility drone body" || name == "Left cargo door panel" || name == "Right cargo door panel" || name == "Left battery cover" || name == "Right battery cover") return 1;
            if (name == "left-panel" || name == "right-panel" || name == "top-panel" || name == "Cargo compartment" || name == "Cabinet-backwall" || name == "Cube.010" || name == "Front camera housing" || name == "Upper mounting clip.001" || name == "Upper mounting clip.002" || name == "antenna" || name == "antenna material 1") return 2;
            // Names that contain " material " are excluded here, so "Motor arm 1" gives 2 but
            // "Motor arm material 1" gives 0. The exact match "Centre retaining strap material 1"
            // has already returned 2 above.
            if (!name.Contains(" material ") && (name.StartsWith("Motor arm ") || name.StartsWith("Motor ") || name.StartsWith("Rotor ") || name.StartsWith("Landing foot "))) return 2;
            return 0;
        }
    }
    internal sealed class PilotLease
    {
        /// <summary>
        /// ulong.MaxValue means no client holds the lease.
        /// </summary>
        internal ulong Owner = ulong.MaxValue;
        internal uint Token;
        internal double Expires;
        /// <summary>
        /// Succeeds when the lease is free, already held by the same client, or expired. Each
        /// success advances Token and skips 0, so an old token stops working even when the same
        /// client acquires again. For example, A acquires at 10 and gets token 1, expiring at 12. B
        /// fails at 11, then succeeds at 12 and gets token 2. After that, A's Renew with token 1
        /// fails.
        /// </summary>
        internal bool Acquire(ulong client, double now)
        {
            if (Owner != ulong.MaxValue && Owner != client && now < Expires) return false;
            Owner = client; Token++; if (Token == 0) Token = 1; Expires = now + 2;
            return true;
        }
        internal bool Renew(ulong client, uint token, double now)
        {
            // Renewal needs the current owner, its latest token and an unexpired lease, and it
            // extends the lease by 2 from now.
            if (Owner != client || Token != token || now >= Expires) return false;
            Expires = now + 2; return true;
        }
        /// <summary>
        /// Token is left unchanged, so the next Acquire still gives out a new token.
        /// </summary>
        internal void Release() { Owner = ulong.MaxValue; Expires = 0; }
    }
}

/*
 * Turns drone commands, whole-fleet snapshots and game events into length-checked byte packets and
 * back, using one fixed field order that Encode and Decode must both follow. Every packet starts
 * with a magic number and a kind byte. Field rules are checked through the various Rules classes,
 * and any failure throws InvalidDataException. PaintRules packs, checks and resolves body and
 * chassis colours, and sorts mesh names into paint groups. PilotLease gives one client at a time a
 * token-numbered control lease that expires two seconds after it is acquired or renewed.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace UtilityDrone {
    internal static class PacketCodec {
        /// <summary>
        /// Only Fleet packets carry this number, and Decode rejects a Fleet whose value differs;
        /// Command and GameEvent packets have no protocol field.
        /// </summary>
        internal const int Protocol = 56;
        /// <summary>
        /// Upper bound of 65536 bytes, applied to the whole encoded body (magic and kind byte
        /// included) and to the input of Decode.
        /// </summary>
        internal const int Maximum = 64 * 1024;
        private const uint Magic = 0x334E5244;

        /// <summary>
        /// Writes the magic number, then a kind byte (1 Command, 2 Fleet, 3 GameEvent), then that
        /// type's fields in a fixed order with no field tags. Decode reads positionally in the same
        /// order, so adding, removing or reordering a write here needs the same change there. When
        /// a check fails, an exception is thrown and no bytes are returned.
        /// </summary>
        internal static byte[] Encode<T>(T value) {
            // The writer's UTF-8 encoding matches the reader in Decode.
            using (var body = new MemoryStream()) using (var w = new BinaryWriter(body, Encoding.UTF8, true)) {
                w.Write(Magic);
                if (value is Command c) {
                    w.Write((byte)1); w.Write(c.Op);
                    w.Write(c.Mode); w.Write(c.Modules); w.Write(c.Battery); w.Write(c.Accessory);
                    w.Write(c.Drone); w.Write(c.Item);
                    w.Write(c.Seq); w.Write(c.Token);
                    w.Write(c.X); w.Write(c.Y); w.Write(c.Z); w.Write(c.Yaw); w.Write(c.Pitch);
                    w.Write(c.Fire); w.Write(c.Lamp); w.Write(c.Boost);
                    Text(w, c.Text);
                } else if (value is Fleet f) {
                    w.Write((byte)2); w.Write(f.Protocol); w.Write(f.Frame); w.Write(f.Price);
                    // Each Fleet check here matches one that Decode applies, so a snapshot that
                    // would be refused on arrival fails at the sender instead.
                    if (!Rules.ValidCargoLimit(f.CargoLimit)) throw new InvalidDataException("Invalid cargo limit.");
                    w.Write(f.CargoLimit);
                    // Only the low 20 bits may be set; for example 0x00100000 has bit 20 set and
                    // throws.
                    if ((f.DisabledModules & 0xFFF00000u) != 0u) throw new InvalidDataException("Invalid disabled modules.");
                    w.Write(f.DisabledModules);
                    if (!ModuleRules.ValidCapacity(f.MaxModules)) throw new InvalidDataException("Invalid module limit.");
                    w.Write(f.MaxModules);
                    if (!WorkshopRules.ValidPrice(f.WorkshopPrice)) throw new InvalidDataException("Invalid Workshop price.");
                    w.Write(f.WorkshopPrice); w.Write(f.WorkshopUnlocked);
                    if (!DefibRules.ValidUses(f.DefibUses) || !DefibRules.ValidCost(f.DefibCost) || !DefibRules.ValidUses(f.RevivesUsed))
                        throw new InvalidDataException("Invalid defibrillator settings.");
                    w.Write(f.DefibUses); w.Write(f.DefibCost); w.Write(f.RevivesUsed);
                    // Exactly CostRules.Count entries are required because the costs are written
                    // with no length prefix and Decode reads that fixed count back.
                    if (f.Costs == null || f.Costs.Length != CostRules.Count || !f.Costs.All(CostRules.ValidPoints) || !CostRules.ValidFlight(f.FlightCost))
                        throw new InvalidDataException("Invalid battery costs.");
                    foreach (var cost in f.Costs) w.Write(cost);
                    w.Write(f.FlightCost);
                    if (!DockingRules.ValidRechargeSpeed(f.RechargeSpeed))
                        throw new InvalidDataException("Invalid recharge speed.");
                    w.Write(f.RechargeSpeed);
                    w.Write(f.HealthEnabled);
                    if (!MagnetRules.ValidCarrySpeed(f.CarrySpeed)) throw new InvalidDataException("Invalid magnet carry speed.");
                    w.Write(f.CarrySpeed);
                    if (!GrappleRules.ValidRange(f.GrappleRange) || !GrappleRules.ValidMaxItemPounds(f.GrapplePounds)) throw new InvalidDataException("Invalid grapple winch settings.");
                    w.Write(f.GrappleRange); w.Write(f.GrapplePounds);
                    if (!MaintenanceRules.ValidPrice(f.KitPrice)) throw new InvalidDataException("Invalid maintenance kit price.");
                    w.Write(f.KitPrice);
                    // A Vector3 goes out as three floats, x then y then z.
                    w.Write(f.StationId); Vector(w, f.StationOffset); Vector(w, f.StationRotation);
                    w.Write(f.BodyPaint); w.Write(f.ChassisPaint);
                    w.Write(f.Modules); w.Write(f.Battery); w.Write(f.BombSpent);
                    if (!AccessoryRules.Valid(f.Accessory))
                        throw new InvalidDataException("Invalid accessory.");
                    w.Write(f.Accessory);
                    if (!UpgradeRules.ValidLevels(f.Upgrades)) throw new InvalidDataException("Invalid upgrades.");
                    // Upgrades is length-prefixed; Decode refuses a prefix above 64.
                    w.Write(f.Upgrades.Length);
                    foreach (var level in f.Upgrades) w.Write(level);
                    w.Write(f.BothSides);
                    // The caps here (HatchRules.Capacity for stored items, 128 for drones) are the
                    // same limits Decode passes to Count.
                    if (f.Stored == null || f.Stored.Length > HatchRules.Capacity)
                        throw new InvalidDataException("Invalid hatch contents.");
                    w.Write(f.Stored.Length);
                    foreach (var item in f.Stored) w.Write(item);
                    if (f.Drones == null || f.Drones.Length > 128)
                        throw new InvalidDataException("Invalid drone count.");
                    w.Write(f.Drones.Length);
                    foreach (var state in f.Drones) {
                        w.Write(state.Id); w.Write(state.Pilot); w.Write(state.Enemy); w.Write(state.Reviving);
                        w.Write(state.Token); w.Write(state.Epoch);
                        w.Write(state.Deployed); w.Write(state.Docked); w.Write(state.Returning); w.Write(state.Inside);
                        w.Write(state.Lamp); w.Write(state.Zapping); w.Write(state.Spraying);
                        Vector(w, state.Position); Vector(w, state.BeamEnd); w.Write(state.Yaw); w.Write(state.Pitch); w.Write(state.Charge);
                        w.Write(state.ReviveProgress); w.Write(state.Mode); w.Write(state.Shells); w.Write(state.ReloadingShotgun);
                        w.Write(state.ShotgunReadyAt);
                        w.Write(state.ReserveUsed);
                        w.Write(state.PoseTime);
                        // Cargo is length-prefixed and capped at Rules.MaxCargoSlots, matching the
                        // read side.
                        if (state.Cargo == null || state.Cargo.Length > Rules.MaxCargoSlots)
                            throw new InvalidDataException("Invalid cargo count.");
                        w.Write(state.Cargo.Length);
                        foreach (var item in state.Cargo) w.Write(item);
                        Text(w, state.ShockType);
                        w.Write(state.LockDoor); w.Write(state.LockRemaining); w.Write(state.CargoOpen);
                        w.Write(state.CargoWeight); w.Write(state.Healing);
                        w.Write(state.Carrying); w.Write(state.CarryKind); w.Write(state.DropProgress);
                        w.Write(state.Grappling); w.Write(state.GrappleKind); w.Write(state.Handheld);
                        w.Write(state.Hacking); w.Write(state.HackProgress);
                        w.Write(state.Boombox); w.Write(state.Song);
                        w.Write(state.BombArm); w.Write(state.BombTimer); w.Write(state.Rebuild);
                        w.Write(state.Needles);
                        w.Write(state.GrenadeReload); w.Write(state.Grenades);
                        w.Write(state.Health);
                    }
                } else if (value is GameEvent e) {
                    w.Write((byte)3); w.Write(e.Id); w.Write(e.Epoch); w.Write(e.Kind); w.Write(e.Client);
                    w.Write(e.Item);
                    Vector(w, e.Position); Vector(w, e.Direction);
                    w.Write(e.Inside); w.Write(e.InShip); Text(w, e.Text);
                } else throw new InvalidDataException("Unknown drone packet type.");
                // The size is checked only after the whole body is written, so an oversize fleet
                // still costs the full serialization before it throws.
                if (body.Length > Maximum) throw new InvalidDataException("Drone packet too large.");
                return body.ToArray();
            }
        }

        /// <summary>
        /// The caller's T picks the expected kind, and the kind byte must agree with it or the
        /// packet is rejected as the wrong type. Field values are checked as they are read. Content
        /// problems throw InvalidDataException, and a body cut short throws EndOfStreamException
        /// from BinaryReader.
        /// </summary>
        internal static T Decode<T>(byte[] bytes) where T : class {
            if (bytes == null || bytes.Length > Maximum) throw new InvalidDataException("Invalid packet size.");
            using (var body = new MemoryStream(bytes, false)) using (var r = new BinaryReader(body, Encoding.UTF8)) {
                // The magic number is checked before anything else, so a packet from a different
                // format fails here and not on some later field.
                if (r.ReadUInt32() != Magic)
                    throw new InvalidDataException("Drone protocol mismatch; install the same build on every player.");
                var kind = r.ReadByte();
                object value;
                // Floats pass through Number, which rejects non-finite values; the integer fields
                // are not range-checked here.
                if (kind == 1 && typeof(T) == typeof(Command)) {
                    value = new Command {
                        Op = r.ReadInt32(), Mode = r.ReadInt32(), Modules = r.ReadUInt32(), Battery = r.ReadInt32(),
                        Accessory = r.ReadInt32(),
                        Drone = r.ReadUInt64(), Item = r.ReadUInt64(), Seq = r.ReadUInt32(), Token = r.ReadUInt32(),
                        X = Number(r), Y = Number(r), Z = Number(r), Yaw = Number(r), Pitch = Number(r),
                        Fire = r.ReadBoolean(), Lamp = r.ReadBoolean(), Boost = r.ReadBoolean(), Text = Text(r)
                    };
                } else if (kind == 2 && typeof(T) == typeof(Fleet)) {
                    // C# runs object-initializer assignments in written order, so the order of
                    // this list is the wire read order and must match Encode.
                    var fleet = new Fleet {
                        Protocol = r.ReadInt32(), Frame = r.ReadUInt32(), Price = r.ReadInt32(),
                        CargoLimit = r.ReadSingle(), DisabledModules = r.ReadUInt32(), MaxModules = r.ReadInt32(),
                        WorkshopPrice = r.ReadInt32(), WorkshopUnlocked = r.ReadBoolean(),
                        DefibUses = r.ReadInt32(), DefibCost = r.ReadInt32(), RevivesUsed = r.ReadInt32(),
                        Costs = Enumerable.Range(0, CostRules.Count).Select(_ => r.ReadSingle()).ToArray(),
                        FlightCost = r.ReadSingle(), RechargeSpeed = r.ReadSingle(), HealthEnabled = r.ReadBoolean(), CarrySpeed = r.ReadSingle(), GrappleRange = r.ReadSingle(), GrapplePounds = r.ReadSingle(), KitPrice = r.ReadInt32(),
                        StationId = r.ReadUInt64(), StationOffset = Vector(r), StationRotation = Vector(r),
                        BodyPaint = r.ReadUInt32(), ChassisPaint = r.ReadUInt32(),
                        Modules = r.ReadUInt32(), Battery = r.ReadInt32(), BombSpent = r.ReadBoolean(), Accessory = r.ReadInt32()
                    };
                    // The upgrade count may be 0 to 64, and BothSides follows the levels.
                    fleet.Upgrades = new int[Count(r, 64)];
                    for (var i = 0; i < fleet.Upgrades.Length; i++) fleet.Upgrades[i] = r.ReadInt32();
                    fleet.BothSides = r.ReadBoolean();
                    // These checks run after all fixed-size Fleet fields are read and before the
                    // hatch and drone lists, so an invalid setting stops decoding early.
                    if (!UpgradeRules.ValidLevels(fleet.Upgrades))
                        throw new InvalidDataException("Invalid upgrades.");
                    if (!Rules.ValidCargoLimit(fleet.CargoLimit))
                        throw new InvalidDataException("Invalid cargo limit.");
                    if (!MagnetRules.ValidCarrySpeed(fleet.CarrySpeed))
                        throw new InvalidDataException("Invalid magnet carry speed.");
                    if (!GrappleRules.ValidRange(fleet.GrappleRange) || !GrappleRules.ValidMaxItemPounds(fleet.GrapplePounds))
                        throw new InvalidDataException("Invalid grapple winch settings.");
                    if (!MaintenanceRules.ValidPrice(fleet.KitPrice))
                        throw new InvalidDataException("Invalid maintenance kit price.");
                    if ((fleet.DisabledModules & 0xFFF00000u) != 0u)
                        throw new InvalidDataException("Invalid disabled modules.");
                    if (!WorkshopRules.ValidPrice(fleet.WorkshopPrice))
                        throw new InvalidDataException("Invalid Workshop price.");
                    if (!DefibRules.ValidUses(fleet.DefibUses) || !DefibRules.ValidCost(fleet.DefibCost) || !DefibRules.ValidUses(fleet.RevivesUsed))
                        throw new InvalidDataException("Invalid defibrillator settings.");
                    if (!fleet.Costs.All(CostRules.ValidPoints) || !CostRules.ValidFlight(fleet.FlightCost))
                        throw new InvalidDataException("Invalid battery costs.");
                    if (!DockingRules.ValidRechargeSpeed(fleet.RechargeSpeed))
                        throw new InvalidDataException("Invalid recharge speed.");
                    if (!ModuleRules.ValidCapacity(fleet.MaxModules)) throw new InvalidDataException("Invalid module limit.");
                    // The module loadout is checked against the limit from WithBay, which combines
                    // MaxModules with the level at UpgradeRules.ExtraBay. This line follows the
                    // ValidLevels and ValidCapacity checks that accepted those inputs.
                    if (!ModuleRules.Valid(fleet.Modules, ModuleRules.WithBay(fleet.MaxModules, fleet.Upgrades[UpgradeRules.ExtraBay]))) throw new InvalidDataException("Invalid module loadout.");
                    if (!BatteryRules.Valid(fleet.Battery)) throw new InvalidDataException("Invalid battery.");
                    if (!AccessoryRules.Valid(fleet.Accessory))
                        throw new InvalidDataException("Invalid accessory.");
                    if (!PaintRules.Valid(fleet.BodyPaint) || !PaintRules.Valid(fleet.ChassisPaint))
                        throw new InvalidDataException("Invalid drone paint.");
                    // Because this test comes after the field checks, a packet from another
                    // protocol whose fields also fail a rule reports that field error and not the
                    // mismatch.
                    if (fleet.Protocol != Protocol) throw new InvalidDataException("Drone protocol mismatch.");
                    fleet.Stored = new ulong[Count(r, HatchRules.Capacity)];
                    for (var i = 0; i < fleet.Stored.Length; i++) fleet.Stored[i] = r.ReadUInt64();
                    // Up to 128 drone records follow, each read in the order Encode writes them.
                    fleet.Drones = new DroneState[Count(r, 128)];
                    for (var i = 0; i < fleet.Drones.Length; i++) {
                        // This initializer also reads in written order, like the Fleet initializer
                        // above.
                        var state = new DroneState {
                            Id = r.ReadUInt64(), Pilot = r.ReadUInt64(), Enemy = r.ReadUInt64(), Reviving = r.ReadUInt64(),
                            Token = r.ReadUInt32(), Epoch = r.ReadUInt32(),
                            Deployed = r.ReadBoolean(), Docked = r.ReadBoolean(), Returning = r.ReadBoolean(), Inside = r.ReadBoolean(),
                            Lamp = r.ReadBoolean(), Zapping = r.ReadBoolean(), Spraying = r.ReadBoolean(),
                            Position = Vector(r), BeamEnd = Vector(r), Yaw = Number(r), Pitch = Number(r), Charge = Number(r),
                            ReviveProgress = Number(r), Mode = r.ReadInt32(), Shells = r.ReadInt32(),
                            ReloadingShotgun = r.ReadBoolean(), ShotgunReadyAt = r.ReadDouble(), ReserveUsed = r.ReadBoolean(),
                            PoseTime = r.ReadDouble()
                        };
                        // Per-drone invariants: ShotgunReadyAt is finite and not negative, and
                        // PoseTime is finite (it may be negative). Mode lies from -1 to
                        // CatalogSize minus 1, Shells passes ShotgunRules, and Charge lies in 0 to
                        // 1. A docked drone is neither deployed nor returning, and a returning
                        // drone must be deployed. For example Docked=true with Deployed=true
                        // throws.
                        if (double.IsNaN(state.ShotgunReadyAt) || double.IsInfinity(state.ShotgunReadyAt) ||
                            state.ShotgunReadyAt < 0 || double.IsNaN(state.PoseTime) || double.IsInfinity(state.PoseTime) ||
                            state.Mode < -1 || state.Mode >= ModuleRules.CatalogSize ||
                            !ShotgunRules.ValidAmmo(state.Shells) ||
                            state.Charge < 0 || state.Charge > 1 ||
                            (state.Docked && (state.Deployed || state.Returning)) ||
                            (state.Returning && !state.Deployed))
                            throw new InvalidDataException("Invalid drone state.");
                        // Cargo is read only after the fixed fields have passed the checks above.
                        state.Cargo = new ulong[Count(r, Rules.MaxCargoSlots)];
                        for (var j = 0; j < state.Cargo.Length; j++) state.Cargo[j] = r.ReadUInt64();
                        state.ShockType = Text(r);
                        state.LockDoor = r.ReadUInt64(); state.LockRemaining = Number(r); state.CargoOpen = r.ReadBoolean();
                        state.CargoWeight = Number(r); state.Healing = r.ReadUInt64();
                        state.Carrying = r.ReadUInt64(); state.CarryKind = r.ReadInt32(); state.DropProgress = Number(r);
                        state.Grappling = r.ReadUInt64(); state.GrappleKind = r.ReadInt32(); state.Handheld = r.ReadBoolean();
                        // GrappleKind is 0 exactly when Grappling is ulong.MaxValue. Kind 0 with
                        // Grappling 5 throws, and so does a nonzero kind with Grappling
                        // ulong.MaxValue.
                        if (!GrappleRules.ValidKind(state.GrappleKind) || (state.GrappleKind == 0) != (state.Grappling == ulong.MaxValue))
                            throw new InvalidDataException("Invalid grapple state.");
                        state.Hacking = r.ReadUInt64(); state.HackProgress = Number(r);
                        if (state.HackProgress < 0 || state.HackProgress > 1)
                            throw new InvalidDataException("Invalid hack progress.");
                        state.Boombox = r.ReadBoolean(); state.Song = r.ReadInt32();
                        if (!BoomboxRules.ValidSong(state.Song))
                            throw new InvalidDataException("Invalid boombox song.");
                        state.BombArm = Number(r); state.BombTimer = Number(r); state.Rebuild = Number(r);
                        // A positive Rebuild is allowed only while the drone is not deployed,
                        // docked or returning.
                        if (!BombRules.Valid(state.BombArm, state.BombTimer, state.Rebuild) ||
                            (state.Rebuild > 0 && (state.Deployed || state.Docked || state.Returning)))
                            throw new InvalidDataException("Invalid self-destruct state.");
                        state.Needles = r.ReadInt32();
                        if (!NeedleRules.ValidNeedles(state.Needles))
                            throw new InvalidDataException("Invalid needle count.");
                        state.GrenadeReload = Number(r);
                        if (!GrenadeRules.ValidReload(state.GrenadeReload))
                            throw new InvalidDataException("Invalid grenade reload.");
                        state.Grenades = r.ReadInt32();
                        if (!GrenadeRules.ValidGrenades(state.Grenades))
                            throw new InvalidDataException("Invalid grenade count.");
                        state.Health = Number(r); if (!HealthRules.Valid(state.Health)) throw new InvalidDataException("Invalid drone health.");
                        // DropProgress must lie in 0 to 1 and CarryKind must pass
                        // MagnetRules.ValidKind.
                        if (!MagnetRules.ValidKind(state.CarryKind) || state.DropProgress < 0 || state.DropProgress > 1)
                            throw new InvalidDataException("Invalid magnet state.");
                        // CargoWeight must lie in 0 to 100000 inclusive.
                        if (state.CargoWeight < 0 || state.CargoWeight > 100000)
                            throw new InvalidDataException("Invalid cargo weight.");
                        // LockRemaining may not be negative or exceed Rules.LockpickSeconds.
                        if (state.LockRemaining < 0 || state.LockRemaining > Rules.LockpickSeconds)
                            throw new InvalidDataException("Invalid lockpicker timer.");
                        fleet.Drones[i] = state;
                    }
                    value = fleet;
                } else if (kind == 3 && typeof(T) == typeof(GameEvent)) {
                    value = new GameEvent {
                        Id = r.ReadUInt32(), Epoch = r.ReadUInt32(), Kind = r.ReadInt32(), Client = r.ReadUInt64(), Item = r.ReadUInt64(),
                        Position = Vector(r), Direction = Vector(r), Inside = r.ReadBoolean(), InShip = r.ReadBoolean(), Text = Text(r)
                    };
                } else throw new InvalidDataException("Wrong drone packet type.");
                // Leftover bytes after the last expected field are refused, so a packet longer
                // than the layout fails even though every field parsed.
                if (body.Position != body.Length) throw new InvalidDataException("Unexpected packet data.");
                return (T)value;
            }
        }

        /// <summary>
        /// Reads an int32 length prefix and accepts 0 to maximum inclusive. A negative or oversize
        /// value throws before any array of that size is allocated.
        /// </summary>
        private static int Count(BinaryReader r, int maximum) {
            var value = r.ReadInt32();
            if (value < 0 || value > maximum) throw new InvalidDataException("Invalid packet count.");
            return value;
        }

        /// <summary>
        /// Every float read through here must pass Rules.Finite; Vector and most DroneState floats
        /// go through it.
        /// </summary>
        private static float Number(BinaryReader r) {
            var value = r.ReadSingle();
            if (!Rules.Finite(value)) throw new InvalidDataException("Invalid packet number.");
            return value;
        }

        private static void Vector(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        /// <summary>
        /// C# evaluates arguments left to right, so the three reads fill x, y and z in the order
        /// Vector writes them.
        /// </summary>
        private static Vector3 Vector(BinaryReader r) => new Vector3(Number(r), Number(r), Number(r));

        /// <summary>
        /// A null string is written as empty. The 2048 limit counts UTF-8 bytes, not characters, so
        /// 1000 three-byte characters (3000 bytes) throw.
        /// </summary>
        private static void Text(BinaryWriter w, string text) {
            var value = Encoding.UTF8.GetBytes(text ?? "");
            if (value.Length > 2048) throw new InvalidDataException("Text too long.");
            w.Write(value.Length); w.Write(value);
        }

        /// <summary>
        /// ReadBytes can return fewer bytes than asked for when the stream ends, so the length is
        /// compared explicitly and a short read becomes EndOfStreamException.
        /// </summary>
        private static string Text(BinaryReader r) {
            var count = Count(r, 2048); var bytes = r.ReadBytes(count);
            if (bytes.Length != count) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }
    }

    /// <summary>
    /// Factory is a marker value, not a colour; Resolve turns it into Olive for the body and Black
    /// for the chassis.
    /// </summary>
    internal static class PaintRules {
        internal const uint Factory = 0x1000000;
        internal const uint Olive = 0x384A2B;
        internal const uint Black = 0x0E110F;

        /// <summary>
        /// Accepts any value from 0 through Factory inclusive; anything larger is refused, for
        /// example by Decode.
        /// </summary>
        internal static bool Valid(uint color) => color <= Factory;
        /// <summary>
        /// The body colour goes in the low 32 bits and the chassis in the high 32. For example body
        /// 5 and chassis 7 pack to 0x0000000700000005, and Body and Chassis split that back into 5
        /// and 7.
        /// </summary>
        internal static ulong Pack(uint body, uint chassis) => body | ((ulong)chassis << 32);
        internal static uint Body(ulong packed) => (uint)packed;
        internal static uint Chassis(ulong packed) => (uint)(packed >> 32);

        internal static uint Resolve(uint value, bool body) =>
            value != Factory ? value : body ? Olive : Black;

        /// <summary>
        /// Maps a mesh name to paint group 1 or 2, or 0 for none. The tests run in order and the
        /// first match wins.
        /// </summary>
        internal static int Group(string name) {
            if (name == "Olive outer cover" ||
                name == "Sprayer mounting bracket" ||
                name == "Sprayer mounting bracket.001" ||
                name == "Sprayer pump housing") {
                return 1;
            }
            if (name == "Centre retaining strap material 1" ||
                name == "Top power connector" ||
                name == "Left mounting fastener" ||
                name == "Right mounting fastener") {
                return 2;
            }
            // Any name starting with "Side vent " falls in group 2, whatever follows the prefix.
            if (name == "Black nose seal" ||
                name == "Lockpicker motor housing" ||
                name.StartsWith("Side vent ") ||
                name == "Status lamp surround" ||
                name == "Paint reservoir bottom" ||
                name == "Paint reservoir cap" ||
                name == "Sprayer forward barrel" ||
                name == "Sprayer mounting arm" ||
                name == "Sprayer nozzle face") {
                return 2;
            }
            if (name == "Utility drone body" || name == "Left cargo door panel" || name == "Right cargo door panel" ||
                name == "Left battery cover" || name == "Right battery cover") return 1;
            if (name == "zap-gun-left" || name == "zap-gun-right") return 1;
            if (name == "left-panel" || name == "right-panel" || name == "top-panel" ||
                name == "Cargo compartment" || name == "Cabinet-backwall" || name == "Cube.010" ||
                name == "Front camera housing" || name == "Upper mounting clip.001" || name == "Upper mounting clip.002" ||
                name == "antenna" || name == "antenna material 1") return 2;
            // The prefix rules skip names containing " material ". For example "Motor arm 1" gives
            // 2, while "Motor 1 material 2" matches no earlier rule and gives 0.
            if (!name.Contains(" material ") &&
                (name.StartsWith("Motor arm ") || name.StartsWith("Motor ") ||
                 name.StartsWith("Rotor ") || name.StartsWith("Landing foot "))) return 2;
            // Names matched by no rule above get no paint group.
            return 0;
        }
    }

    /// <summary>
    /// A single-owner control lease. Owner is ulong.MaxValue when nobody holds it, and every
    /// successful Acquire issues a new Token and sets an expiry two seconds ahead.
    /// </summary>
    internal sealed class PilotLease {
        internal uint Token;
        internal double Expires;
        internal ulong Owner = ulong.MaxValue;
        internal bool Acquire(ulong client, double now) {
            // Acquire is refused only while a different client holds an unexpired lease; the same
            // client, or anyone after expiry, gets it. For example, A acquires at 10 and the lease
            // expires at 12; B is refused at 11.5 and succeeds at 12.
            if (Owner != ulong.MaxValue && Owner != client && now < Expires) return false;
            // The token changes on every acquire, even by the current owner, and skips 0 on wrap.
            // After uint.MaxValue the next token is 1, so a held lease never has token 0.
            Owner = client; Token++; if (Token == 0) Token = 1; Expires = now + 2; return true;
        }
        internal bool Renew(ulong client, uint token, double now) {
            // Renewal needs the same owner, the current token and an unexpired lease. A later
            // Acquire changes the token, so renewals quoting the old token fail.
            if (Owner != client || Token != token || now >= Expires) return false;
            Expires = now + 2; return true;
        }
        /// <summary>
        /// Token is left as it is, so the next Acquire still issues a number different from the
        /// last one.
        /// </summary>
        internal void Release() { Owner = ulong.MaxValue; Expires = 0; }
    }
}

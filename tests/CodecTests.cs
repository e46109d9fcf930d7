/*
 * Round-trips the three packet types through PacketCodec.Encode and Decode, and checks that a bad
 * header, a bad protocol or the wrong type is refused. It also checks which commands
 * Rules.ValidInput accepts. Decode is generic over the type it expects, and that type is part of
 * what it checks.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace UtilityDrone.Tests;

// The wire format the three network channels rest on, and the host's check of a command.
public class CodecTests
{
    [Fact]
    public void CommandEventAndFleetSurviveTheRoundTrip()
    {
        // Op, sequence, drone, yaw, fire flag and text must come back unchanged. Item and X are
        // sent but not compared.
        var command = PacketCodec.Decode<Command>(PacketCodec.Encode(new Command {
            Op = (int)Op.Ping, Seq = 7, Drone = 3, Item = 2, X = 1, Yaw = 90, Fire = true, Text = "loot" }));
        Assert.Equal(((int)Op.Ping, 7u, 3ul, 90f, true, "loot"), (command.Op, command.Seq, command.Drone, command.Yaw, command.Fire, command.Text));

        var e = PacketCodec.Decode<GameEvent>(PacketCodec.Encode(new GameEvent {
            Id = 9, Kind = PacketKind.RodStruck, Item = 4, Position = new Vector3(1, 2, 3), Text = "hit" }));
        // The kind comes back as its integer value, which the assertion expects to be 51 for
        // RodStruck.
        Assert.Equal((9u, 51, 4ul, new Vector3(1, 2, 3), "hit"), (e.Id, e.Kind, e.Item, e.Position, e.Text));

        var fleet = new Fleet { Frame = 5, Price = 700, Drones = new[] { new DroneState { Id = 11, Health = 40, Position = new Vector3(0, 1, 0) } } };
        var back = PacketCodec.Decode<Fleet>(PacketCodec.Encode(fleet));
        Assert.Equal((5u, 700, 11ul, 40f), (back.Frame, back.Price, back.Drones[0].Id, back.Drones[0].Health));
    }

    [Fact]
    public void WrongMagicProtocolOrTypeIsRefused()
    {
        var bytes = PacketCodec.Encode(new Fleet());
        // Flipping every bit of the first byte spoils the header, so decoding throws
        // InvalidDataException.
        bytes[0] ^= 0xFF;
        Assert.Throws<InvalidDataException>(() => PacketCodec.Decode<Fleet>(bytes));
        // A Fleet stamped with protocol 12 is refused, and so are a Command's bytes read as a
        // Fleet.
        Assert.Throws<InvalidDataException>(() => PacketCodec.Decode<Fleet>(PacketCodec.Encode(new Fleet { Protocol = 12 })));
        Assert.Throws<InvalidDataException>(() => PacketCodec.Decode<Fleet>(PacketCodec.Encode(new Command { Seq = 1 })));
    }

    [Fact]
    public void HostRefusesZeroSequenceAndOpsPastTheLast()
    {
        // LastOp is the highest op accepted, sequence 0 is refused, and text is allowed only on
        // pings.
        Assert.True(Rules.ValidInput(new Command { Op = Rules.LastOp, Seq = 1 }));
        Assert.False(Rules.ValidInput(new Command { Op = (int)Op.Input, Seq = 0 }));
        Assert.False(Rules.ValidInput(new Command { Op = Rules.LastOp + 1, Seq = 1 }));
        Assert.False(Rules.ValidInput(new Command { Op = (int)Op.Input, Seq = 1, Text = "only pings carry text" }));
    }
}

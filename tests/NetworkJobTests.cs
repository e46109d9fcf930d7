/*
 * Checks the drone plug-in's three named-message channels, for requests, fleet snapshots and
 * events, by posing as remote client 5. Join connects that client and gives it a player on the
 * ship, Leave disconnects it, and the bytes the host queues for it are read back with TakeSent and
 * decoded. Packet and Read add and strip the four-byte length prefix around the codec's payload.
 * AsClient runs a block under a second NetworkManager started as a client, then restores the
 * host's manager and waits for the plug-in to re-attach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace UtilityDrone.Tests;

// The three channels between the host and its clients, seen from a remote client's bytes.
public class NetworkJobTests
{
    /// <summary>
    /// Names of the three channels; only messages under these names are decoded in the checks.
    /// </summary>
    const string Requests = "fenvalio.utilitydrone.request.v1", States = "fenvalio.utilitydrone.fleet.v1", Events = "fenvalio.utilitydrone.event.v1";
    /// <summary>
    /// Client id the fake remote player connects under.
    /// </summary>
    const ulong Remote = 5;
    /// <summary>
    /// The tip the host sends back when a client asks to deploy.
    /// </summary>
    const string DeployReply = "Launch the drone from the ship terminal.";
    /// <summary>
    /// Created on the first Join and kept across tests, so its slot in the round's player arrays is
    /// added only once.
    /// </summary>
    static PlayerControllerB remote;

    /// <summary>
    /// Plugin.Instance, read only while the host's station exists.
    /// </summary>
    static Plugin Plugin => Host.Station ? Plugin.Instance : null;
    static CustomMessagingManager Messaging => NetworkManager.Singleton.CustomMessagingManager;

    [Fact]
    public void HostSendsTheFleetToAJoinedClientAtTheRulesIntervalAndAClientAppliesIt()
    {
        var plugin = Plugin;
        if (plugin.View.Active) Host.Press(Key.Escape);
        Join();
        const ulong loading = 6; // connected, but not yet on the ship
        NetworkManager.Singleton.ConnectRemoteClient(loading);
        List<(string Name, byte[] Bytes)> sent;
        // Queued messages are drained, then one second of frames collects what the host sends; the
        // loading client, absent from ClientPlayerList, must receive nothing.
        try { Messaging.TakeSent(Remote); Engine.Frames(60); sent = Messaging.TakeSent(Remote); Assert.Empty(Messaging.TakeSent(loading)); }
        finally { Leave(); NetworkManager.Singleton.DisconnectRemoteClient(loading); }
        var drone = plugin.Fleet.Values.Single();
        // The interval depends on whether the drone sits idle at the dock and whether anyone
        // pilots it.
        var interval = Rules.BroadcastInterval(drone.Docked && !drone.Deployed && !drone.Returning, drone.Pilot != ulong.MaxValue);
        var snapshots = sent.Where(m => m.Name == States).ToList();
        // One second yields about 1 / interval snapshots, give or take one for timing; at 0.1 s
        // that allows 9 to 11.
        Assert.InRange(snapshots.Count, (int)(1 / interval) - 1, (int)(1 / interval) + 1);
        // The newest snapshot is compared with the host's live state.
        var fleet = Read<Fleet>(snapshots[^1].Bytes);
        Assert.Equal((plugin.StorePrice, Rules.CargoLimit, plugin.Appearance.Modules, plugin.Docking.StationId), (fleet.Price, fleet.CargoLimit, fleet.Modules, fleet.StationId));
        Assert.Equal(UpgradeRules.Levels, fleet.Upgrades);
        Assert.Equal(plugin.HatchItems, fleet.Stored);
        var synced = fleet.Drones.Single();
        Assert.Equal((drone.Id, drone.Docked, drone.Pilot, drone.Mode), (synced.Id, synced.Docked, synced.Pilot, synced.Mode));
        // Charge can move between sending and reading, so a small gap is allowed.
        Assert.True(Mathf.Abs(drone.Charge - synced.Charge) < 0.02f);

        AsClient(client =>
        {
            // The client session starts with an empty fleet, so the drones seen next come from the
            // delivered snapshot.
            Assert.Empty(plugin.Fleet);
            // Sender 0 is the host.
            client.CustomMessagingManager.Deliver(States, 0, snapshots[^1].Bytes);
            Assert.Equal(fleet.Drones.Select(d => d.Id), plugin.Fleet.Keys);
            Assert.Equal((fleet.Modules, fleet.Price), (plugin.Appearance.Modules, plugin.StorePrice));
            // Only a newer frame, and only from the host, is applied.
            client.CustomMessagingManager.Deliver(States, 0, Packet(new Fleet { Frame = fleet.Frame, Price = 700 }));
            // A newer frame sent by Remote rather than the host is dropped as well, so the price
            // stays as the first snapshot set it.
            client.CustomMessagingManager.Deliver(States, Remote, Packet(new Fleet { Frame = fleet.Frame + 1, Price = 800 }));
            Assert.Equal(fleet.Price, plugin.StorePrice);
        });
        // Exceptions the engine caught during the test, including inside the client session, fail
        // it.
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void ACommandFromAConnectedClientIsRunByTheHostAndItsReplyReachesThatClient()
    {
        var drone = Plugin.Fleet.Values.Single();
        Join();
        try
        {
            Messaging.TakeSent(Remote);
            // Deliver returns true when a handler took the message.
            Assert.True(Messaging.Deliver(Requests, Remote, Packet(new Command { Op = (int)Op.Deploy, Drone = drone.Id, Seq = 1 })));
            // The host's only event for Remote is the reply, addressed back to it.
            var tip = Sent<GameEvent>(Events).Single();
            Assert.Equal((0, Remote, DeployReply), (tip.Kind, tip.Client, tip.Text));
        }
        finally { Leave(); }
    }

    [Fact]
    public void TheHostRefusesBadCommandsAndWarnsOfMalformedPackets()
    {
        var drone = Plugin.Fleet.Values.Single();
        // Builds a deploy command with the given sequence number.
        Command Deploy(uint seq) => new Command { Op = (int)Op.Deploy, Drone = drone.Id, Seq = seq };
        Join();
        try
        {
            // Accepted; its reply is the single event counted below.
            Messaging.Deliver(Requests, Remote, Packet(Deploy(5)));
            // Refused: a repeated and an older sequence, an op past Rules.LastOp, and deploys
            // carrying a pitch of 80 or text; none of them gets a reply.
            foreach (var refused in new[] { Deploy(5), Deploy(4), new Command { Op = Rules.LastOp + 1, Drone = drone.Id, Seq = 6 },
                new Command { Op = (int)Op.Deploy, Drone = drone.Id, Seq = 7, Pitch = 80 }, new Command { Op = (int)Op.Deploy, Drone = drone.Id, Seq = 8, Text = "x" } })
                Messaging.Deliver(Requests, Remote, Packet(refused));
            Assert.Single(Sent<GameEvent>(Events));
            // A client that never connected gets no answer at all.
            var dropped = Messaging.DroppedMessages;
            // Client 9 never connected, and DroppedMessages stays the same because nothing is sent
            // to it.
            Messaging.Deliver(Requests, 9, Packet(Deploy(9)));
            Assert.Equal(dropped, Messaging.DroppedMessages);

            // Flipping the first payload byte after the length prefix breaks the protocol check.
            var badMagic = Packet(Deploy(10)); badMagic[4] ^= 0xFF;
            // A bare four-byte prefix announcing 3 bytes with no payload, and the flipped packet;
            // each must log its own reason.
            foreach (var (bytes, reason) in new[] { (BitConverter.GetBytes(3), "Invalid Command packet length 3"), (badMagic, "Drone protocol mismatch") })
            {
                Engine.Advance(5.1f);
                // Only log lines written after this count are searched.
                var logged = BepInEx.Logging.Logger.History.Count;
                Messaging.Deliver(Requests, Remote, bytes);
                Assert.Contains(BepInEx.Logging.Logger.History.Skip(logged), l => l.Contains("Drone network: rejected Command packet") && l.Contains(reason));
            }
            Messaging.TakeSent(Remote);
            // The client is still served after its malformed packets: sequence 11 gets a reply.
            Messaging.Deliver(Requests, Remote, Packet(Deploy(11)));
            Assert.Single(Sent<GameEvent>(Events));
        }
        finally { Leave(); }
    }

    [Fact]
    public void EmitSendsEventsToJoinedClientsAndAClientAppliesTheOnesItReceives()
    {
        var plugin = Plugin; var drone = plugin.Fleet.Values.Single();
        // If an earlier test left the drone out, the host flies it, holds G for 70 frames and
        // waits up to a minute for it to dock.
        if (!drone.Docked) { Host.Fly(); Host.Press(Key.G, 70); for (int i = 0; i < 3600 && !drone.Docked; i++) Engine.Frame(); }
        if (plugin.View.Active) Host.Press(Key.Escape);
        Join();
        GameEvent charged;
        try
        {
            Messaging.TakeSent(Remote);
            drone.Charge = 0.995f; // nearly full: the dock finishes the charge
            // Stops as soon as the charge reaches 1, or after at most ten seconds.
            for (int i = 0; i < 600 && drone.Charge < 1; i++) Engine.Frame();
            // Finishing the charge must send exactly one event.
            charged = Sent<GameEvent>(Events).Single();
        }
        finally { Leave(); }
        // The event names the station the drone charged at.
        Assert.Equal((12, plugin.Docking.StationId), (charged.Kind, charged.Item));
        Assert.True(charged.Id > 0);

        AsClient(client =>
        {
            var local = client.LocalClientId;
            // Delivers a tip event with the given id and recipient, as if from the given sender.
            void Receive(ulong sender, uint id, ulong to, string text) =>
                client.CustomMessagingManager.Deliver(Events, sender, Packet(new GameEvent { Id = id, Kind = 0, Client = to, Text = text }));
            Receive(0, 40, local, "Tip for this client");
            // The repeated id 40, the recipient local + 1 and the sender Remote are each rejected,
            // so only the first tip is shown.
            Receive(0, 40, local, "Same event id again");
            Receive(0, 41, local + 1, "Tip for another client");
            Receive(Remote, 42, local, "Not from the host");
            // Two frames let the tips reach the screen.
            Engine.Frames(2);
            var shown = GUI.Drawn.Select(d => d.plain).ToList();
            Assert.Contains("Tip for this client", shown);
            Assert.DoesNotContain(shown, t => t is "Same event id again" or "Tip for another client" or "Not from the host");
        });
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void ADisconnectingClientReleasesItsDroneAndLeavingASessionDetaches()
    {
        var plugin = Plugin; var drone = plugin.Fleet.Values.Single();
        if (plugin.View.Active) Host.Press(Key.Escape);
        Join();
        // Remote is made the pilot so Leave has a drone to release.
        drone.Pilot = Remote;
        Leave();
        Assert.Equal(ulong.MaxValue, drone.Pilot);

        var host = Messaging;
        // The host's values, saved for comparison after the client session ends.
        var (price, cargo) = (plugin.StorePrice, Rules.CargoLimit);
        AsClient(client =>
        {
            // While the client manager is current, the host's manager holds none of the three
            // handlers.
            Assert.All(new[] { Requests, States, Events }, name => Assert.False(host.HasNamedMessageHandler(name)));
            client.CustomMessagingManager.Deliver(States, 0, Packet(new Fleet { Frame = 1, Price = 700, CargoLimit = 120 }));
            // The client applies the snapshot's price and cargo limit.
            Assert.Equal((700, 120f), (plugin.StorePrice, Rules.CargoLimit));
            // Shutting the client down restores the host's values within a frame.
            client.Shutdown();
            Engine.Frames(1);
            Assert.Equal((price, cargo), (plugin.StorePrice, Rules.CargoLimit));
        });
        // Back on the host, the handlers are registered again and the fleet holds one drone.
        Assert.All(new[] { Requests, States, Events }, name => Assert.True(host.HasNamedMessageHandler(name)));
        Assert.Single(plugin.Fleet);
        Assert.Empty(Engine.Exceptions);
    }

    // A remote client joins the host and the round gives it a player on the ship, as the game does
    // for a joining client; the crewmate's slot is made first so its player keeps its index.
    static void Join()
    {
        var round = Host.Crewmate ? StartOfRound.Instance : null;
        NetworkManager.Singleton.ConnectRemoteClient(Remote);
        if (!remote)
        {
            var body = new GameObject("Remote player"); body.AddComponent<NetworkObject>();
            remote = body.AddComponent<PlayerControllerB>();
            remote.transform.SetParent(round.elevatorTransform, false);
            // Appending gives the player the next index, which becomes its playerClientId below.
            round.allPlayerScripts = round.allPlayerScripts.Append(remote).ToArray();
            round.allPlayerObjects = round.allPlayerObjects.Append(body).ToArray();
            body.GetComponent<NetworkObject>().Spawn();
        }
        remote.playerClientId = (ulong)Array.IndexOf(round.allPlayerScripts, remote); remote.actualClientId = Remote;
        remote.isPlayerControlled = remote.isInHangarShipRoom = remote.isInElevator = true;
        // Mapping Remote to the player's slot marks the client as on the ship; the loading client
        // in the fleet test lacks the mapping and receives nothing.
        round.ClientPlayerList[Remote] = (int)remote.playerClientId;
    }

    static void Leave()
    {
        NetworkManager.Singleton.DisconnectRemoteClient(Remote);
        // The player object stays in the round's arrays for the next Join.
        StartOfRound.Instance.ClientPlayerList.Remove(Remote);
        remote.isPlayerControlled = false;
    }

    // The plug-in follows NetworkManager.Singleton: a second manager joining as a client takes it
    // over, so the plug-in leaves the host session for a client one. When that stops, the host's
    // manager is current again and the plug-in re-attaches, respawning the station and drone that
    // leaving the host session removed.
    static void AsClient(Action<NetworkManager> session)
    {
        var host = NetworkManager.Singleton;
        var client = new GameObject("Client NetworkManager").AddComponent<NetworkManager>();
        try
        {
            client.StartClient();
            Engine.Frames(2);
            session(client);
        }
        finally
        {
            client.Shutdown();
            Engine.Frames(1);
            // Makes the host's manager current again; the plug-in follows it back.
            host.SetSingleton();
            UnityEngine.Object.Destroy(client.gameObject);
            // Waits up to fifteen seconds for the station and a single drone to be respawned.
            for (int i = 0; i < 900 && !(DroneStation.Find() && Plugin.Instance.Fleet.Count == 1); i++) Engine.Frame();
            // Half a second more for the re-attached session to settle.
            Engine.Frames(30);
        }
    }

    static byte[] Packet(object value)
    {
        var payload = PacketCodec.Encode(value);
        // The payload's length as four bytes from BitConverter, then the payload itself.
        return BitConverter.GetBytes(payload.Length).Concat(payload).ToArray();
    }

    /// <summary>
    /// Skips the four-byte length prefix before decoding.
    /// </summary>
    static T Read<T>(byte[] bytes) where T : class => PacketCodec.Decode<T>(bytes[4..]);

    /// <summary>
    /// Drains every queued message for Remote, so messages on other channels are discarded as well.
    /// </summary>
    static List<T> Sent<T>(string channel) where T : class =>
        Messaging.TakeSent(Remote).Where(m => m.Name == channel).Select(m => Read<T>(m.Bytes)).ToList();
}

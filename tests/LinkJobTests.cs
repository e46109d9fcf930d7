/*
 * Checks the drone's radio voice relay and its links to other plug-ins by running the game engine
 * frame by frame. The voice tests either push microphone audio on the host or deliver encoded
 * packets on the up channel from a remote client, then read what the host sends down to the
 * crewmate's client. The link tests run a job with another plug-in installed through the
 * chainloader. Before and after the job, With clears the static fields where the links keep what
 * they looked up, so both the loaded and the unloaded state are tested. The radio client's player
 * object and its command sequence are static and last across tests, so every RadioJoin must be
 * paired with a RadioLeave.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace UtilityDrone.Tests;

// The pilot's radio voice, and the links to other plug-ins.
public class LinkJobTests
{
    /// <summary>
    /// The two custom message names: Up brings a remote pilot's voice frames to the host, and Down
    /// carries the frames the host passes on to nearby clients.
    /// </summary>
    const string Up = "samplemaker.utilitydrone.radio.up.v1", Down = "samplemaker.utilitydrone.radio.down.v1";
    /// <summary>
    /// This id is used as the sender of radio messages and as the key in ClientPlayerList;
    /// RadioJoin connects it and RadioLeave disconnects it.
    /// </summary>
    const ulong Radio = 3; // a remote client who pilots over the radio
    /// <summary>
    /// RadioJoin builds this player once and keeps it for later tests, which only reset its ids,
    /// flags and voice state.
    /// </summary>
    static PlayerControllerB radioPilot;
    /// <summary>
    /// FromRadio increments this before each use, so the first radio command carries 1 and every
    /// later one is higher.
    /// </summary>
    static uint radioSeq;

    /// <summary>
    /// Null when the host has no station, so a test that reaches the plug-in without one fails at
    /// once with a null reference.
    /// </summary>
    static Plugin P => Host.Station ? Plugin.Instance : null;
    static CustomMessagingManager Messaging => NetworkManager.Singleton.CustomMessagingManager;
    static Dissonance.DissonanceComms Comms => StartOfRound.Instance.voiceChatModule;

    [Fact]
    public void ThePilotsMicrophoneGoesDownToPlayersNearTheDroneAtTheHostsRate()
    {
        var drone = Flying();
        var mate = Host.Crewmate; var was = mate.transform.position;
        // At 5 m the crewmate is near enough to hear the drone; moving them to 25 m further down
        // takes them out of range, and Speak then returns nothing.
        mate.transform.position = drone.Position + Vector3.right * 5f;
        // Three 40 ms frames at a steady 0.25 must come down as three packets, each stamped with
        // the host player's id and the drone's id, token and epoch.
        var sent = Speak(drone, 3, 0.25f);
        Assert.Equal(3, sent.Length);
        Assert.All(sent, p => Assert.Equal((Host.Player.playerClientId, drone.Id, drone.Token, drone.Epoch), (p.Pilot, p.Drone, p.Token, p.Epoch)));
        Assert.All(sent, p => Assert.All(p.Audio, b => Assert.Equal(RadioVoiceCodec.EncodeSample(0.25f), b)));
        // Sequence numbers rise by one per packet, so the third is the first plus two.
        Assert.Equal(sent[0].Sequence + 2, sent[2].Sequence);
        // Five frames at once: the host's gate passes a burst of three.
        Assert.Equal(3, Speak(drone, 5, 0.25f).Length);
        // A muted microphone sends nothing, even with a listener in range.
        Comms.IsMuted = true;
        Assert.Empty(Speak(drone, 3, 0.25f));
        Comms.IsMuted = false;
        mate.transform.position = drone.Position + Vector3.right * 25f;
        Assert.Empty(Speak(drone, 3, 0.25f));
        mate.transform.position = was;
        // Escape closes the pilot view that Flying opened.
        Host.Press(Key.Escape);
    }

    [Fact]
    public void ARemotePilotsVoiceIsHeardAtTheDroneOnlyFromItsSession()
    {
        var drone = RadioPiloting();
        var mate = Host.Crewmate; var was = mate.transform.position;
        try
        {
            mate.transform.position = Host.Player.transform.position;
            // Empties the crewmate's queue, so the Down count at the end covers only frames
            // relayed in this test.
            Messaging.TakeSent(mate.actualClientId);
            // Refused: a player who is not the pilot, a stale session, a frame numbered 0.
            Upload(mate.actualClientId, Packet(mate.actualClientId, drone, drone.Token, 1));
            Upload(Radio, Packet(Radio, drone, drone.Token + 1, 1));
            // Zeroing this byte of a frame encoded with sequence 1 gives the frame numbered 0 that
            // must be refused.
            var zero = RadioVoiceCodec.Encode(Packet(Radio, drone, drone.Token, 1)); zero[28] = 0;
            Messaging.Deliver(Up, Radio, zero);
            // No speaker object exists yet, so none of the three refused packets reached playback.
            Assert.False(GameObject.Find("Drone radio speaker"));
            // Five valid frames arrive in one burst; only three pass the gate, as the sample count
            // and the Down count below confirm.
            for (uint seq = 1; seq <= 5; seq++) Upload(Radio, Packet(Radio, drone, drone.Token, seq));
            var speaker = GameObject.Find("Drone radio speaker").GetComponent<AudioSource>();
            Assert.True(Vector3.Distance(speaker.transform.position, drone.Position) < 1f && speaker.isPlaying);
            Assert.Equal(0.85f, speaker.volume, 2);
            // 9600 samples on one channel is 200 ms at 48 kHz, which is longer than the 120 ms of
            // audio that passed.
            var heard = speaker.StandInReadBlock(9600, 1);
            // Three frames of 320 samples passed the gate: 40 ms each, at the output's 48 kHz.
            Assert.InRange(heard.Count(s => s != 0f), 3 * 1920 - 12, 3 * 1920 + 12);
            // The loudest sample is 0.5 after one encode and decode, to three decimal places.
            Assert.Equal(RadioVoiceCodec.DecodeSample(RadioVoiceCodec.EncodeSample(0.5f)), heard.Max(), 3);
            // Every frame that passed is also relayed down to the crewmate, so there are three in
            // all.
            Assert.Equal(3, Messaging.TakeSent(mate.actualClientId).Count(m => m.Name == Down));
        }
        finally { RadioLeave(); mate.transform.position = was; }
    }

    [Fact]
    public void WithCustomBoomboxMusicLoadedTheBoomboxModulePlaysItsSongs()
    {
        // Writes one second of silent 16-bit mono audio at 8 kHz (8000 zero samples) to a file in
        // the game root.
        var file = Path.Combine(Paths.GameRootPath, "Drone Anthem.wav");
        using (var wav = new NAudio.Wave.WaveFileWriter(file, new NAudio.Wave.WaveFormat(8000, 16, 1))) wav.WriteSamples(new float[8000], 0, 8000);
        // Fits and selects module 9, whose speaker Playing reads.
        var drone = Fitted(9);
        With(typeof(CustomBoomboxMusic.CustomBoomboxMusic), () =>
        {
            // With the game's own songs excluded, the added entry is the only song in the
            // playlist.
            CustomBoomboxMusic.CustomBoomboxMusic.Instance.IncludeVanilla = false;
            CustomBoomboxMusic.AudioManager.AudioClips.Add(new(AudioClip.Create("Drone Anthem (mod copy)", 8000, 1, 8000, false), file));
            // The clip that plays is expected to carry the file's name without its extension, not
            // the name of the clip that was added.
            Assert.Equal("Drone Anthem", Playing(drone).clip.name);
            // A second click stops the music before the plug-in is unloaded.
            Host.Use(); Engine.Frames(2);
        });
        // Once the plug-in is gone, the module falls back to its own song.
        Assert.Equal("Boombox song", Playing(drone).clip.name);
        Host.Use(); Engine.Frames(2);
    }

    [Fact]
    public void WithStimpackBoughtTheHealingBeamHealsAPlayerToTheUpgradedCap()
    {
        var drone = Fitted(6);
        // The upgrade is looked up for this joined player rather than for the crewmate.
        var joined = RadioJoin();
        try
        {
            // The upgrade keys its health levels by this id, so the joined player needs one.
            joined.playerSteamId = 76561190000000003;
            With(typeof(MoreShipUpgrades.Plugin), () =>
            {
                // Level 0 of the upgrade for this player.
                MoreShipUpgrades.UpgradeComponents.TierUpgrades.AttributeUpgrades.Stimpack.Instance.playerHealthLevels[joined.playerSteamId] = 0;
                // Starting from 110, the beam heals up to 120, above the usual cap.
                Assert.Equal(120, Healed(drone, joined, 110));
            });
        }
        finally { RadioLeave(); }
        // With the upgrade plug-in unloaded, the crewmate starting from 95 stops at 100.
        Assert.Equal(100, Healed(drone, Host.Crewmate, 95));
    }

    [Fact]
    public void WithSickBeatsBoughtTheBoomboxMusicIsSilentToEnemies()
    {
        var drone = Fitted(9);
        With(typeof(MoreShipUpgrades.Plugin), () =>
        {
            var sickBeats = MoreShipUpgrades.UpgradeComponents.OneTimeUpgrades.Items.SickBeats.Instance;
            // Marks the upgrade as bought so that it takes over the drone's boombox.
            sickBeats.bought = true;
            var dog = Dog(drone);
            Playing(drone);
            // While the module plays, the upgrade holds exactly one boombox, the one the drone
            // registered with it.
            var lent = sickBeats.boomBoxes.Single();
            // The dog stays in state 0 while that boombox plays, so it has not reacted to the
            // music.
            Assert.Equal((0, true), (dog.currentBehaviourStateIndex, lent.isPlayingMusic));
            Host.Use(); Engine.Frames(2);
            // Stopping the music destroys the registered boombox, so the Unity object tests false.
            Assert.False(lent);
            // Despawns this dog so the second half starts with a fresh one.
            dog.NetworkObject.Despawn();
        });
        var heard = Dog(drone);
        Playing(drone);
        // Without the upgrade, the dog hears the music and moves to state 2.
        Assert.Equal(2, heard.currentBehaviourStateIndex);
        Host.Use(); Engine.Frames(2);
        heard.NetworkObject.Despawn();
    }

    [Fact]
    public void WithDeviousTrapsLoadedItsTurretsCanBeHacked()
    {
        var drone = Fitted(8);
        // A turret type from a plug-in that is not loaded yet.
        var unknown = Host.Spawned<global::DeviousTraps.src.FlameTurret>(Ahead(drone, 8f));
        Engine.Frames(40);
        Host.Use();
        // ulong.MaxValue marks that no hack is running, so the drone ignores a turret type whose
        // plug-in is absent.
        Assert.Equal(ulong.MaxValue, drone.Hacking);
        unknown.NetworkObject.Despawn();
        With(typeof(global::DeviousTraps.Plugin), () =>
        {
            var turret = Host.Spawned<global::DeviousTraps.src.SawTurret>(Ahead(drone, 8f));
            Engine.Frames(40);
            Host.Use();
            Assert.Equal(turret.NetworkObjectId, drone.Hacking);
            // Waits BigSeconds at 60 frames a second plus 30 frames; after that the hack has ended
            // and the turret has been despawned.
            Engine.Frames((int)(HackRules.BigSeconds * 60) + 30);
            Assert.Equal((ulong.MaxValue, false), (drone.Hacking, turret.IsSpawned));
        });
    }

    [Fact]
    public void WhilePilotingInsideTheCullerFollowsTheDroneUnlessCullFactoryIsLoaded()
    {
        var drone = Flying();
        var round = StartOfRound.Instance;
        // A culler, a start tile and start-room bounds give UpdateOcclusionCuller a facility to
        // follow.
        round.occlusionCuller = new GameObject("Facility culler").AddComponent<AdjacentRoomCullingModified>();
        var tile = new GameObject("Start tile").AddComponent<DunGen.Tile>();
        var start = new GameObject("Start room").AddComponent<BoxCollider>();
        RoundManager.Instance.startRoomSpecialBounds = start;
        drone.Inside = true; // as the host sets it when the drone passes an entrance
        Engine.Frames(2);
        // A 40 m start-room box around the drone's render camera makes the culler pick the start
        // tile at that spot.
        start.transform.position = P.View.RenderCamera.transform.position; start.size = Vector3.one * 40f;
        try
        {
            With(typeof(CullFactory.Plugin), () =>
            {
                // With the culling plug-in loaded, the culler stays at the player's own camera and
                // finds no tile.
                round.UpdateOcclusionCuller();
                Assert.Equal(Host.Player.gameplayCamera.transform.position, round.occlusionCuller.cullPosition);
                Assert.Null(Tile(round.occlusionCuller));
            });
            round.UpdateOcclusionCuller();
            // Without that plug-in, the culler follows the drone's camera into the start tile.
            Assert.Equal(P.View.RenderCamera.transform.position, round.occlusionCuller.cullPosition);
            Assert.Equal(tile, Tile(round.occlusionCuller));
        }
        finally
        {
            drone.Inside = false;
            // Removes the objects made for this test so the following tests run with no culler.
            UnityEngine.Object.Destroy(round.occlusionCuller.gameObject); UnityEngine.Object.Destroy(tile.gameObject); UnityEngine.Object.Destroy(start.gameObject);
            round.occlusionCuller = null; RoundManager.Instance.startRoomSpecialBounds = null;
            Host.Press(Key.Escape);
        }
    }

    // The drone flying from the tablet, its launch from the dock over.
    static DroneState Flying()
    {
        // The host has exactly one drone.
        var drone = P.Fleet.Values.Single();
        // Waits until it is rebuilt, not returning, and either away from the dock or fully
        // charged.
        Host.Wait(() => drone.Rebuild <= 0f && !drone.Returning && (!drone.Docked || drone.Charge >= 1f));
        // Remembered before Fly, because flying takes the drone off the dock.
        bool launch = drone.Docked;
        Host.Fly();
        // A launch from the dock gets 120 frames to finish before the view is checked.
        if (launch) Engine.Frames(120);
        Assert.True(P.View.Active);
        return drone;
    }

    // The pilot's microphone hears a steady tone for that many 40 ms frames (at 48 kHz, as Dissonance
    // captures); gives the radio frames the host sent down to the crewmate.
    static RadioVoicePacket[] Speak(DroneState drone, int frames, float level)
    {
        // Lets pending traffic settle, then empties the crewmate's queue so only this speech is
        // returned.
        Engine.Frames(10);
        Messaging.TakeSent(Host.Crewmate.actualClientId);
        // frames × 1920 samples, because a 40 ms frame at 48 kHz holds 1920.
        Comms.StandInPushMicrophoneAudio(Enumerable.Repeat(level, frames * 1920).ToArray());
        Engine.Frames(3);
        // Keeps only Down messages and decodes each one back into a packet.
        return Messaging.TakeSent(Host.Crewmate.actualClientId).Where(m => m.Name == Down).Select(m => RadioVoiceCodec.Decode(m.Bytes)).ToArray();
    }

    /// <summary>
    /// Every sample of the frame is 0.5 and the epoch is the drone's current one; the caller picks
    /// the pilot, token and sequence so a test can make a packet foreign, stale or numbered 0.
    /// </summary>
    static RadioVoicePacket Packet(ulong pilot, DroneState drone, uint token, uint seq) => new()
    {
        Pilot = pilot, Drone = drone.Id, Token = token, Epoch = drone.Epoch, Sequence = seq,
        Audio = Enumerable.Repeat(RadioVoiceCodec.EncodeSample(0.5f), RadioVoiceCodec.Frame).ToArray()
    };

    /// <summary>
    /// Delivers the encoded packet on the Up channel as if the given client had sent it.
    /// </summary>
    static void Upload(ulong from, RadioVoicePacket packet) => Messaging.Deliver(Up, from, RadioVoiceCodec.Encode(packet));

    // A third employee, who joined from their own client, takes the tablet and flies the drone:
    // the host gives the tablet (their client's grab reaches every peer) and launches on Connect.
    static DroneState RadioPiloting()
    {
        var drone = P.Fleet.Values.Single();
        // Closes any open view and returns a tablet the host holds, so that a tablet can be issued
        // to the radio client.
        if (P.View.Active) Host.Press(Key.Escape);
        if (PilotTabletItem.HeldBy(Host.Player)) { Host.LookAt(Host.Station.TabletTrigger); Host.Press(Key.E); Engine.Frames(30); }
        // The same readiness wait as in Flying, before the radio client connects.
        Host.Wait(() => drone.Rebuild <= 0f && !drone.Returning && (!drone.Docked || drone.Charge >= 1f));
        RadioJoin();
        FromRadio(new Command { Op = (int)Op.IssueTablet, Drone = drone.Id });
        // The issued tablet is the one owned by the radio client.
        var tablet = PilotTabletItem.All.Single(t => t.OwnerClientId == Radio);
        radioPilot.GrabObjectServerRpc(new NetworkObjectReference(tablet.NetworkObject));
        // The holder is set directly, as well as through the grab request.
        tablet.playerHeldBy = radioPilot;
        FromRadio(new Command { Op = (int)Op.Connect, Drone = drone.Id });
        // Connect makes the radio client the pilot and deploys the drone.
        Assert.Equal((Radio, true), (drone.Pilot, drone.Deployed));
        return drone;
    }

    // A third employee joins from their own client and is given a player on the ship.
    static PlayerControllerB RadioJoin()
    {
        var round = StartOfRound.Instance;
        NetworkManager.Singleton.ConnectRemoteClient(Radio);
        // The player object is built only on the first join; later joins reuse it.
        if (!radioPilot)
        {
            var body = new GameObject("Radio pilot"); body.AddComponent<NetworkObject>();
            radioPilot = body.AddComponent<PlayerControllerB>();
            radioPilot.playerUsername = "Radio pilot";
            radioPilot.transform.SetParent(round.elevatorTransform, false);
            // Appending to the round's arrays makes the new player's index its playerClientId
            // below.
            round.allPlayerScripts = round.allPlayerScripts.Append(radioPilot).ToArray();
            round.allPlayerObjects = round.allPlayerObjects.Append(body).ToArray();
            body.GetComponent<NetworkObject>().Spawn();
        }
        radioPilot.playerClientId = (ulong)Array.IndexOf(round.allPlayerScripts, radioPilot); radioPilot.actualClientId = Radio;
        radioPilot.isPlayerControlled = radioPilot.isInHangarShipRoom = radioPilot.isInElevator = true;
        // Registers a voice state under the player's name so voice can be attributed to them.
        radioPilot.voicePlayerState = Comms.StandInAddPlayer(radioPilot.playerUsername);
        // Maps the radio client id to the player's index, which the host uses to find who sent a
        // request.
        round.ClientPlayerList[Radio] = (int)radioPilot.playerClientId;
        return radioPilot;
    }

    /// <summary>
    /// Reverses RadioJoin but keeps the player object, which the next join reuses.
    /// </summary>
    static void RadioLeave()
    {
        NetworkManager.Singleton.DisconnectRemoteClient(Radio);
        StartOfRound.Instance.ClientPlayerList.Remove(Radio);
        radioPilot.isPlayerControlled = false;
        Comms.StandInRemovePlayer(radioPilot.playerUsername);
        // Gives the host 30 frames to react to the departure.
        Engine.Frames(30);
    }

    static void FromRadio(Command command)
    {
        // Each radio command gets a fresh, rising sequence number.
        command.Seq = ++radioSeq;
        var packet = PacketCodec.Encode(command);
        // The packet is preceded by its length as four bytes from BitConverter, in the machine's
        // byte order.
        Messaging.Deliver("fenvalio.utilitydrone.request.v1", Radio, BitConverter.GetBytes(packet.Length).Concat(packet).ToArray());
        Engine.Frames(2);
    }

    // Installs another mod's stand-in as the loader does (an entry in PluginInfos with its
    // instance), runs the job and uninstalls it again. The links look their plug-in up once, as
    // at a game start, so each look-up is made afresh for both states.
    static void With(Type plugin, Action job)
    {
        // Loading the type must yield exactly one plug-in info, whose GUID is used to unload it.
        var info = Chainloader.LoadPlugin(plugin).Single();
        // Clears the cached lookups so the links find the plug-in that is now loaded.
        Relink();
        try { job(); }
        finally { Chainloader.StandInUnloadPlugin(info.Metadata.GUID); Engine.Frames(1); Relink(); }
    }

    /// <summary>
    /// Each list names private static fields in which a link keeps its lookup; a name that matches
    /// no field makes Forget throw.
    /// </summary>
    static void Relink()
    {
        Forget(typeof(CustomBoomboxMusicLink), "searched", "failed", "clips", "includeVanilla", "clipOf", "pathOf", "owner");
        Forget(typeof(SickBeatsLink), "searched", "failed", "muteFailed", "instance", "boomBoxes", "mute");
        Forget(typeof(PlayerHealthCap), "searched", "instance", "levels", "healthFor");
        Forget(typeof(DeviousTraps), "types");
        Forget(typeof(DroneCullingPatch), "cullFactory");
    }

    /// <summary>
    /// A value-type field is reset to its default (false, 0 or a zeroed struct) and a reference
    /// field to null.
    /// </summary>
    static void Forget(Type link, params string[] fields)
    {
        foreach (var field in fields.Select(f => link.GetField(f, BindingFlags.Static | BindingFlags.NonPublic)))
            field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
    }

    // Fits the one module at the dock and selects it while flying (Esc closes a ping prompt the
    // opening click can leave).
    static DroneState Fitted(int mode)
    {
        // Fitting needs the host's station.
        Assert.True(Host.Station);
        Host.Fit(mode);
        var drone = Host.Select(mode);
        if (P.View.HoldsEscape) Host.Press(Key.Escape);
        // The pilot view must be open with the asked-for module selected.
        Assert.Equal((true, mode), (P.View.Active, drone.Mode));
        return drone;
    }

    // A click on the boombox module; gives its speaker once a song plays (the playlist is read
    // every two seconds).
    static AudioSource Playing(DroneState drone)
    {
        // When the boombox is already on, an extra click turns it off, so that the following click
        // starts a song afresh.
        if (drone.Boombox) Host.Use();
        Host.Use();
        // 300 frames is five seconds at 60 frames a second, long enough for the playlist to be
        // read, which happens every two seconds.
        Engine.Frames(300);
        // Exactly one source named Boombox under the drone's marker must be playing.
        return P.Marker(drone.Id).GetComponentsInChildren<AudioSource>().Single(a => a.isPlaying && a.gameObject.name == "Boombox");
    }


    // Holds the healing beam on a player, from that health, until they are healed as far as it goes.
    static int Healed(DroneState drone, PlayerControllerB player, int health)
    {
        var was = player.transform.position;
        // 3 m ahead and 1.2 m below the drone's eye places the player in the beam.
        player.transform.position = Ahead(drone, 3f) - Vector3.up * 1.2f;
        player.health = health;
        Mouse.current.leftButton.Press();
        // Holds the beam for 240 frames, four seconds at 60 frames a second.
        Engine.Frames(240);
        Mouse.current.leftButton.Release();
        Engine.Frames(2);
        // Moves the player back and returns the health the beam left.
        player.transform.position = was;
        return player.health;
    }

    static MouthDogAI Dog(DroneState drone)
    {
        var dog = Host.Spawned<MouthDogAI>(Ahead(drone, 10f));
        // Gives the dog an enemy type of its own so code that reads it finds one.
        dog.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        // A trigger hit box on layer 19 that points back to the dog, so the drone's checks can
        // find it.
        var box = new GameObject("HitBox"); box.transform.SetParent(dog.transform, false); box.layer = 19;
        box.AddComponent<BoxCollider>().isTrigger = true;
        box.AddComponent<EnemyAICollisionDetect>().mainScript = dog;
        return dog;
    }


    /// <summary>
    /// Reads the culler's private currentTile field by reflection.
    /// </summary>
    static object Tile(AdjacentRoomCullingModified culler) => typeof(AdjacentRoomCullingModified).GetField("currentTile", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(culler);

    /// <summary>
    /// A point the given distance ahead of the drone's eye, along its aim.
    /// </summary>
    static Vector3 Ahead(DroneState drone, float metres) => World.Eye(drone) + World.Aim(drone) * Vector3.forward * metres;

}

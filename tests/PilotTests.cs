/*
 * Flies the drone the way a player does, pressing keys and moving the mouse through the input
 * system while stepping frames, then checks DroneState, the pilot view, the terminal and the HUD.
 * Tests start from Flying, which launches the one drone from the tablet and parks it at a fixed
 * point, or from Grounded, which shuts the view and returns the tablet. Small builders make walls,
 * doors, entrances and boxes for the drone to meet. Some tests compare Engine.Exceptions before
 * and after, so any exception thrown along the way fails them.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace UtilityDrone.Tests;

// Piloting the drone, with the keys and the mouse as a player presses them.
public class PilotTests
{
    /// <summary>
    /// Shorthand for the running plugin instance, through which the tests read the fleet, the view
    /// and station checks.
    /// </summary>
    static Plugin P => Plugin.Instance;

    [Fact]
    public void TakingTheTabletAtTheStationPutsItInHand()
    {
        Grounded();
        // The exception count is taken first, so the last check shows that taking the tablet threw
        // nothing.
        int errors = Engine.Exceptions.Count;
        Host.LookAt(Host.Station.TabletTrigger);
        Host.Press(Key.E);
        Engine.Frames(30);
        Assert.True(PilotTabletItem.HeldBy(Host.Player));
        // Once the tablet is taken, the station trigger's tip changes to the prompt for returning
        // it.
        Assert.Equal(TabletRules.ReturnTip, Host.Station.TabletTrigger.hoverTip);
        Assert.Equal(errors, Engine.Exceptions.Count);
    }

    [Fact]
    public void EAtTheStationOrDroppingTheTabletSendsItBack()
    {
        Grounded();
        Host.LookAt(Host.Station.TabletTrigger);
        Host.Press(Key.E); Engine.Frames(30);
        // The second E, still aimed at the station trigger, hands the tablet back, leaving no
        // tablet anywhere and the tip back on the take prompt.
        Host.Press(Key.E); Engine.Frames(30);
        Assert.True(PilotTabletItem.All.Count == 0 && Host.Station.TabletTrigger.hoverTip == TabletRules.TakeTip);
        Host.Press(Key.E); Engine.Frames(30);
        Assert.True(PilotTabletItem.HeldBy(Host.Player));
        // G drops the held tablet; the tip shows at once, and the tablet is gone 30 frames later.
        Host.Press(Key.G);
        Assert.Equal("Tablet returned to docking station", HUDManager.Instance.lastTipBody);
        Engine.Frames(30);
        Assert.True(PilotTabletItem.All.Count == 0 && !PilotTabletItem.HeldBy(Host.Player));
    }

    [Fact]
    public void UsingTheTabletConnectsLaunchesAndOpensThePilotView()
    {
        int errors = Engine.Exceptions.Count;
        var drone = Flying();
        // Pilot holds the host's client id, and the drone counts as deployed and out of the dock.
        Assert.Equal((Host.Player.playerClientId, true, false), (drone.Pilot, drone.Deployed, drone.Docked));
        Assert.True(P.View.Active && Host.Player.inTerminalMenu);
        // After 220 frames the pilot HUD must show its title, an empty cargo count and the recall
        // hint.
        Engine.Frames(220);
        Assert.True(Shows("UTILITY DRONE") && Shows("CARGO 0/") && Shows("Recall"));
        Assert.Equal(errors, Engine.Exceptions.Count);
    }

    [Fact]
    public void TypingUtilitydroneAtTheTerminalConnectsAndEscapeLeavesTheTerminal()
    {
        // Flying then Escape leaves the drone in the air with no pilot, ready for the terminal
        // command to take it.
        Flying(); Host.Press(Key.Escape);
        var terminal = AtTerminal();
        Type(terminal, "utilitydrone");
        // Straight after submit the screen shows the connecting line; the view opens 5 frames
        // later with the terminal screen hidden.
        Assert.Equal("Connecting to drone...", terminal.screenText.text.Trim());
        Engine.Frames(5);
        Assert.True(P.View.Active && P.Fleet.Values.Single().Pilot == Host.Player.playerClientId && !terminal.terminalUIScreen.enabled);
        Host.Press(Key.Escape);
        Assert.False(P.View.Active || Host.Player.inTerminalMenu || terminal.terminalInUse);
        // ulong.MaxValue in Pilot means no one is piloting the drone.
        Assert.Equal(ulong.MaxValue, P.Fleet.Values.Single().Pilot);
    }

    [Fact]
    public void TheTerminalWantsTheTabletAndAnswersItsWords()
    {
        Grounded();
        var terminal = AtTerminal();
        Type(terminal, "utilitydrone");
        // Without the tablet in hand, UTILITYDRONE is refused.
        Assert.StartsWith("Only the player with the pilot tablet", terminal.screenText.text);
        Type(terminal, "utilitydrone list");
        Assert.Equal("Type UTILITYDRONE to pilot the drone.", terminal.screenText.text.Trim());
        // The older words: DRONE needs the tablet too, DRONE LIST lists, DRONE N and DRONE RECALL.
        Type(terminal, "drone");
        Assert.StartsWith("Only the player with the pilot tablet", terminal.screenText.text);
        Type(terminal, "drone list");
        Assert.StartsWith("DRONE 1: ", terminal.screenText.text);
        Type(terminal, "drone 2");
        // With only one drone in the fleet, asking for drone 2 gets the not-available answer.
        Assert.Equal("No drone available. Purchase DRONE STATION from the store.", terminal.screenText.text.Trim());
        Type(terminal, "drone recall");
        Assert.Equal("Drone return requested.", terminal.screenText.text.Trim());
        Engine.Frames(5);
        // The recall from the terminal must leave the pilot view shut.
        Assert.False(P.View.Active);
        // Leaving the terminal keeps it free for later tests.
        terminal.QuitTerminal();
    }

    [Fact]
    public void KeysAndMouseFlyTheDroneAndBoostDrainsTheBatteryFaster()
    {
        var drone = Flying();
        Vector3 start = drone.Position; float yaw = drone.Yaw;
        // A 100-pixel sideways mouse delta is expected to turn the drone by 12°, compared to one
        // decimal place.
        Mouse.current.SetDelta(new Vector2(100f, 0f));
        float plain = Drain(drone, Key.W, Key.Space);
        Assert.Equal(12f, Mathf.DeltaAngle(yaw, drone.Yaw), 1);
        Vector3 moved = drone.Position - start;
        // More than 1 m along the new heading and more than 0.5 m up show that W moved the drone
        // forward and Space made it climb.
        Assert.True(Vector3.Dot(moved, Quaternion.Euler(0f, drone.Yaw, 0f) * Vector3.forward) > 1f && moved.y > 0.5f);
        float boosted = Drain(drone, Key.S, Key.LeftShift);
        // S with Shift over the same 120 frames must spend more than 1.3 times the battery of the
        // plain flight.
        Assert.True(boosted > plain * 1.3f);
        float high = drone.Position.y;
        Drain(drone, Key.LeftCtrl, Key.A);
        // Ctrl held with A for 120 frames must bring the drone down by more than 0.5 m.
        Assert.True(drone.Position.y < high - 0.5f);
    }

    [Fact]
    public void FlyingIntoAWallStopsAndDamagesTheDrone()
    {
        var drone = Flying();
        float health = drone.Health;
        var forward = Quaternion.Euler(0f, drone.Yaw, 0f) * Vector3.forward;
        // The wall stands 2.5 m ahead, square to the drone's heading.
        var wall = Solid("Wall", drone.Position + forward * 2.5f, new Vector3(6f, 6f, 0.3f), Quaternion.LookRotation(forward));
        Drain(drone, Key.W, Key.LeftShift, 90);
        // The gap to the wall along the heading stays above World.Radius, so the drone stopped
        // short instead of passing through.
        Assert.True(Vector3.Dot(wall.transform.position - drone.Position, forward) > World.Radius);
        Assert.True(drone.Health < health);
        UnityEngine.Object.Destroy(wall);
    }

    [Fact]
    public void EOpensADoorCrossesAnEntranceAndPressesAModdedDoor()
    {
        var drone = Flying();
        // Spawned makes a networked door 1.5 m ahead of the drone's eye, and it starts locked.
        var door = Spawned<DoorLock>("Door", Ahead(drone, 1.5f)); door.isLocked = true;
        GameNetcodeStuff.PlayerControllerB opened = null, pressed = null;
        door.doorTrigger = door.gameObject.AddComponent<InteractTrigger>();
        door.doorTrigger.onInteract.AddListener(p => opened = p);
        Interact();
        // A locked door must not run its trigger and must show the locked message instead.
        Assert.True(opened == null && Shows("Door is locked."));
        door.isLocked = false;
        Interact();
        Assert.Equal(Host.Player, opened);
        UnityEngine.Object.Destroy(door.gameObject); Engine.Frames(1);

        // This outside entrance sits just ahead and below the drone's eye, with its inside partner
        // 40 m to the right; both get entrance id 7 from Entrance.
        var outside = Entrance(Ahead(drone, 1.5f) + Vector3.down * 0.5f, true);
        var inside = Entrance(drone.Position + Vector3.right * 40f, false);
        Interact();
        // E at the outside entrance must move the drone within 1.5 m of the inside entrance point
        // and mark it Inside.
        Assert.True(drone.Inside && Vector3.Distance(drone.Position, inside.entrancePoint.position) < 1.5f);
        // Inside is cleared by hand so the drone is treated as outside for the rest of the test.
        drone.Inside = false;
        UnityEngine.Object.Destroy(outside.gameObject); UnityEngine.Object.Destroy(inside.gameObject); Engine.Frames(1);

        // A plain box with only an InteractTrigger and a door-like hover tip; E must run its
        // onInteract with the host player.
        var modded = Solid("Modded door", Ahead(drone, 1.5f), Vector3.one, Quaternion.identity).AddComponent<InteractTrigger>();
        modded.hoverTip = "Open door : [E]";
        modded.onInteract.AddListener(p => pressed = p);
        Interact();
        Assert.Equal(Host.Player, pressed);
        UnityEngine.Object.Destroy(modded.gameObject);
    }

    [Fact]
    public void LampScanRadarAndListenChangeWhatThePilotSeesAndHears()
    {
        var drone = Flying();
        bool lamp = drone.Lamp;
        Host.Press(Key.F); Engine.Frames(3);
        Assert.NotEqual(lamp, drone.Lamp);

        var node = new GameObject("Scan node").AddComponent<ScanNodeProperties>();
        // The node is 8 m ahead, inside its 1–30 range, so the right-click scan must show its
        // header.
        node.transform.position = Ahead(drone, 8f); node.headerText = "Pilot test crate"; node.minRange = 1; node.maxRange = 30;
        Host.Click(Mouse.current.rightButton); Engine.Frames(3);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>(), t => t.text == node.headerText);
        UnityEngine.Object.Destroy(node.gameObject);

        var monitor = StartOfRound.Instance.mapScreen;
        // The crewmate is added to the radar targets only when missing, so a repeated run adds no
        // duplicate.
        if (!monitor.radarTargets.Any(t => t.transform == Host.Crewmate.transform))
            monitor.radarTargets.Add(new TransformAndName(Host.Crewmate.transform, Host.Crewmate.playerUsername));
        Host.Press(Key.X);
        // X opens the radar, and the map screen's current name must then be among the GUI draws.
        string before = StartOfRound.Instance.mapScreenPlayerName.text;
        Assert.True(Shows(before));
        Host.Press(Key.C);
        // C moves to the next target, so the MONITORING line names the target at
        // targetTransformIndex and the earlier name is gone.
        Assert.True(Shows("MONITORING: " + monitor.radarTargets[monitor.targetTransformIndex].name) && !Shows(before));
        Host.Press(Key.X);
        // A second X closes the radar and its MONITORING line.
        Assert.False(Shows("MONITORING"));

        var body = Host.Player.gameplayCamera.GetComponent<AudioListener>();
        var ear = GameObject.Find("Utility drone pilot camera").GetComponent<AudioListener>();
        // While piloting, the player body's listener is off; T switches hearing to the body and a
        // second T back to the drone camera.
        Assert.False(body.enabled);
        Host.Press(Key.T);
        Assert.True(body.enabled && !ear.enabled);
        Host.Press(Key.T);
        Assert.True(!body.enabled && ear.enabled);
    }

    [Fact]
    public void HoldingGForASecondRecallsTheDroneToItsDock()
    {
        var drone = Flying();
        Host.Press(Key.G, 30);
        // G held for 30 frames must not recall the drone; held for 70 frames it must recall it,
        // clear the pilot and close the view.
        Assert.False(drone.Returning);
        Host.Press(Key.G, 70);
        Assert.True(drone.Returning && drone.Pilot == ulong.MaxValue && !P.View.Active);
        Host.Wait(() => drone.Docked);
        // Once docked the drone must have stopped returning and sit on the station.
        Assert.True(drone.Docked && !drone.Returning && P.OnStation(drone.Position));
        Host.Wait(() => drone.Charge >= 1f);
    }

    [Fact]
    public void MMovesAWedgedDroneToOpenSpaceOnceInTenSeconds()
    {
        var drone = Flying();
        // A 3 m rock centred on the drone wedges it inside the rock.
        var block = Solid("Rock", drone.Position, Vector3.one * 3f, Quaternion.identity);
        Host.Press(Key.M); Engine.Frames(2);
        // M must move the drone to clear space more than 1.5 m above the rock's centre, which is
        // the rock's half-height.
        Assert.True(World.Clear(drone.Position, P.Item(drone.Id).transform) && drone.Position.y > block.transform.position.y + 1.5f);
        Assert.True(Shows("Drone moved to open space."));
        Vector3 moved = drone.Position;
        Host.Press(Key.M); Engine.Frames(2);
        // A second M straight after must leave the drone where it is and show the cooldown
        // message.
        Assert.True(drone.Position == moved && Shows("Unstuck ready in"));
        UnityEngine.Object.Destroy(block);
    }

    [Fact]
    public void EscapeOrTabClosesTheViewAndReleasesTheDrone()
    {
        // Both keys are checked on a fresh flight, since each press ends the piloting.
        foreach (var key in new[] { Key.Escape, Key.Tab })
        {
            var drone = Flying();
            Host.Press(key);
            Assert.False(P.View.Active || Host.Player.inTerminalMenu || Host.Player.disableMoveInput);
            Assert.Equal(ulong.MaxValue, drone.Pilot);
        }
    }

    // The drone flying from the tablet, its launch from the dock over, moved (as the host moves it
    // through an entrance) to open air away from what other tests leave about the ship.
    static DroneState Flying()
    {
        // The test fails at once when there is no station.
        Assert.True(Host.Station);
        var drone = P.Fleet.Values.Single();
        // The drone must be rebuilt, not returning, and fully charged if docked; the wait allows
        // up to 12000.
        Host.Wait(() => drone.Rebuild <= 0f && !drone.Returning && (!drone.Docked || drone.Charge >= 1f), 12000);
        bool launch = drone.Docked;
        Host.Fly();
        if (launch) Engine.Frames(120);
        Assert.True(P.View.Active);
        // Every test starts at (-40, 12, -40) with yaw and pitch zero, so its heading is +z; Epoch
        // is incremented after the pose is written.
        drone.Position = new Vector3(-40f, 12f, -40f); drone.Yaw = drone.Pitch = 0f; drone.Epoch++;
        Engine.Frames(2);
        return drone;
    }

    // On foot: the view shut and the tablet back at the station.
    static void Grounded()
    {
        Assert.True(Host.Station);
        if (P.View.Active) Host.Press(Key.Escape);
        // A held tablet is handed back by pressing E at the station trigger.
        if (PilotTabletItem.HeldBy(Host.Player)) { Host.LookAt(Host.Station.TabletTrigger); Host.Press(Key.E); Engine.Frames(30); }
    }

    // Holds two keys (and the mouse as set) for a while; gives the battery spent.
    static float Drain(DroneState drone, Key a, Key b, int frames = 120)
    {
        float charge = drone.Charge;
        Keyboard.current.Press(a); Keyboard.current.Press(b);
        Engine.Frames(frames);
        // The battery spent is measured before the keys are released, so the 30 settling frames
        // afterward are not counted.
        float spent = charge - drone.Charge;
        Keyboard.current.Release(a); Keyboard.current.Release(b);
        Engine.Frames(30);
        return spent;
    }

    static Terminal AtTerminal()
    {
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        // E on the terminal's trigger enters it; the check confirms both the player's terminal
        // state and the terminal screen.
        Host.LookAt(terminal.GetComponentInChildren<InteractTrigger>());
        Host.Press(Key.E);
        Assert.True(Host.Player.inTerminalMenu && terminal.terminalUIScreen.enabled);
        return terminal;
    }

    // Types a line into the terminal and submits it.
    static void Type(Terminal terminal, string words)
    {
        // The words go after a blank line, and textAdded is set to their length so OnSubmit reads
        // them as typed input.
        terminal.screenText.text += "\n\n" + words; terminal.textAdded = words.Length;
        terminal.OnSubmit();
    }

    /// <summary>
    /// Waits 35 frames before pressing E, then 2 frames for the interaction to run.
    /// </summary>
    static void Interact() { Engine.Frames(35); Host.Press(Key.E); Engine.Frames(2); }

    static Vector3 Ahead(DroneState drone, float metres) => World.Eye(drone) + World.Aim(drone) * Vector3.forward * metres;

    static GameObject Solid(string name, Vector3 at, Vector3 size, Quaternion rotation)
    {
        var box = new GameObject(name).AddComponent<BoxCollider>();
        box.transform.SetPositionAndRotation(at, rotation); box.size = size;
        return box.gameObject;
    }

    /// <summary>
    /// Builds a 1 m box, adds a NetworkObject and the component T, and only then spawns it on the
    /// network.
    /// </summary>
    static T Spawned<T>(string name, Vector3 at) where T : Component
    {
        var thing = Solid(name, at, Vector3.one, Quaternion.identity);
        var net = thing.AddComponent<Unity.Netcode.NetworkObject>();
        var part = thing.AddComponent<T>();
        net.Spawn();
        return part;
    }

    static EntranceTeleport Entrance(Vector3 at, bool toBuilding)
    {
        var door = new GameObject("Entrance").AddComponent<EntranceTeleport>();
        // Every entrance built here shares id 7, which is how the outside and inside entrances
        // made in the same test match each other.
        door.entranceId = 7; door.isEntranceToBuilding = toBuilding;
        door.entrancePoint = new GameObject("Entrance point").transform;
        door.entrancePoint.SetParent(door.transform, false);
        door.transform.position = at;
        return door;
    }

    /// <summary>
    /// True when the text appears inside the plain text of any recorded GUI draw.
    /// </summary>
    static bool Shows(string text) => GUI.Drawn.Any(d => d.plain.Contains(text));

}

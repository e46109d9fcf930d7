using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("UtilityDrone.Tests.ByName", "UtilityDrone.Tests")]
[assembly: TestCaseOrderer("UtilityDrone.Tests.ByName", "UtilityDrone.Tests")]

namespace UtilityDrone.Tests;

// All tests share one host session, so they run one at a time in one fixed order: the classes by
// name, each class's tests in xunit's own order.
public sealed class ByName : ITestCollectionOrderer, ITestCaseOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        => collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);

    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase
        => cases.OrderBy(c => c.UniqueID, StringComparer.Ordinal);
}

// The plug-in started as the loader and the game start it, once per test run: the loader loads the
// LethalLib stand-in and UtilityDrone.dll, the game starts a host session, the engine runs frames.
static class Host
{
    static readonly Lazy<PlayerControllerB> started = new(() =>
    {
        Paths.SetGameRoot(Directory.CreateTempSubdirectory("utility-drone-").FullName);
        ES3.StandInFolder = Path.Combine(Paths.GameRootPath, "saves"); // this run's own save files
        // A config left by an older version: a key since moved to [Drone] and a retired key.
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"), "[Store]\nDronePrice = 500\n\n[Controls]\nCycleModule = Q\n");
        Chainloader.LoadPlugins(typeof(LethalLib.Plugin).Assembly.Location, typeof(Plugin).Assembly.Location);
        Engine.Frames(3);
        var player = GameScene.StartHost();
        Engine.Frames(10);
        StartExceptions = Engine.Exceptions.Count;
        return player;
    });

    internal static PlayerControllerB Player => started.Value;
    internal static int StartExceptions;

    // The station, bought once at the terminal; the drone appears at its dock a few seconds later.
    static readonly Lazy<DroneStationMarker> station = new(() =>
    {
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        terminal.groupCredits = 900;
        terminal.screenText.text = "buy utility drone station"; terminal.textAdded = terminal.screenText.text.Length;
        terminal.OnSubmit();
        Engine.Frames(400);
        CreditsAfterStation = terminal.groupCredits;
        DockedAfterStation = Plugin.Instance.Fleet.Values.Select(d => d.Docked).ToArray();
        StationExceptions = Engine.Exceptions.Count - StartExceptions;
        return DroneStation.Find();
    });

    // The plug-in respawns the station after leaving and re-joining a session (NetworkJobTests).
    internal static DroneStationMarker Station => Player ? (station.Value ? station.Value : DroneStation.Find()) : null;
    internal static int CreditsAfterStation;
    internal static bool[] DockedAfterStation;
    internal static int StationExceptions;

    // The local player steps up to a thing and looks at the middle of its collider.
    internal static void LookAt(Component thing)
    {
        var point = thing.GetComponent<Collider>() is Collider c && c ? c.bounds.center : thing.transform.position;
        Player.transform.position = point - Vector3.forward * 1.2f - Vector3.up * 1.6f;
        Player.gameplayCamera.transform.LookAt(point);
        Engine.Frames(1);
    }

    // Takes the tablet at the station if it is not in hand, and flies the drone with it.
    internal static void Fly()
    {
        if (Station && Plugin.Instance.View.Active) return;
        if (!PilotTabletItem.HeldBy(Player)) { LookAt(Station.TabletTrigger); Press(Key.E); Engine.Frames(30); }
        Click(Mouse.current.leftButton);
        Engine.Frames(60);
    }

    internal static void Click(UnityEngine.InputSystem.Controls.ButtonControl button)
    {
        button.Press();
        Engine.Frames(1);
        button.Release();
        Engine.Frames(1);
    }

    // Holds a key down for the given frames, then lets it go for one.
    internal static void Press(Key key, int frames = 1)
    {
        Keyboard.current.Press(key);
        Engine.Frames(frames);
        Keyboard.current.Release(key);
        Engine.Frames(1);
    }

    // Fits modules as the dock screen's APPLY does: the drone is recalled (hold G) to its dock, the
    // player stands at the station, the Workshop is bought if closed, then Op.Configure saves the
    // loadout; waits for the full charge a launch needs.
    internal static void Fit(params int[] modes)
    {
        var plugin = Station ? Plugin.Instance : null; var drone = plugin.Fleet.Values.Single();
        if (!drone.Docked) { Fly(); Press(Key.G, 70); for (int i = 0; i < 3600 && !drone.Docked; i++) Engine.Frame(); }
        if (plugin.View.Active) Press(Key.Escape);
        LookAt(Station.TabletTrigger);
        if (!plugin.Appearance.WorkshopOpen)
        {
            UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits += WorkshopRules.Price;
            plugin.Submit(new Command { Op = (int)Op.UnlockWorkshop, Drone = drone.Id });
        }
        Engine.Frames(30);
        plugin.Submit(new Command { Op = (int)Op.Configure, Drone = drone.Id, Item = PaintRules.Pack(plugin.Appearance.Body, plugin.Appearance.Chassis),
            Modules = modes.Aggregate(0u, (mask, mode) => mask | 1u << mode), Battery = plugin.Appearance.Battery, Accessory = plugin.Appearance.Accessory });
        for (int i = 0; i < 3600 && drone.Charge < 1; i++) Engine.Frame();
    }

    // Flies (waiting out the launch) and turns the mouse wheel until the drone's mode is the module.
    internal static DroneState Select(int mode)
    {
        var drone = Plugin.Instance.Fleet.Values.Single();
        var launch = drone.Docked;
        Fly();
        if (launch) { Engine.Frames(120); Press(Key.W, 40); Engine.Frames(60); }
        for (int i = 0; i < 20 && drone.Mode != mode; i++) { Mouse.current.Scroll(120); Engine.Frames(2); }
        return drone;
    }

    // A second employee on the ship: a remote client (id 1) joins through the Netcode stand-in and
    // its player is added to the round, as the game adds a joining player.
    static readonly Lazy<PlayerControllerB> crewmate = new(() =>
    {
        var round = Player ? StartOfRound.Instance : null;
        NetworkManager.Singleton.ConnectRemoteClient(1);
        var mate = new GameObject("Crewmate"); mate.AddComponent<NetworkObject>();
        var player = mate.AddComponent<PlayerControllerB>();
        player.playerUsername = "Crewmate"; player.playerClientId = player.actualClientId = 1;
        player.thisController = mate.AddComponent<CharacterController>();
        player.transform.SetParent(round.elevatorTransform, false);
        player.isPlayerControlled = player.isInHangarShipRoom = player.isInElevator = true;
        round.allPlayerScripts = round.allPlayerScripts.Append(player).ToArray();
        round.allPlayerObjects = round.allPlayerObjects.Append(mate).ToArray();
        round.ClientPlayerList[1] = 1;
        mate.GetComponent<NetworkObject>().SpawnWithOwnership(1);
        return player;
    });

    internal static PlayerControllerB Crewmate => crewmate.Value;

    // The game's own item of that name and kind (zap gun, spray can …) in StartOfRound's item list,
    // added once.
    internal static T Vanilla<T>(string name) where T : GrabbableObject
    {
        var items = (Station ? StartOfRound.Instance : null).allItemsList.itemsList;
        var found = items.Where(i => i.itemName == name && i.spawnPrefab).Select(i => i.spawnPrefab.GetComponent<T>()).FirstOrDefault(g => g);
        if (found) return found;
        var item = ScriptableObject.CreateInstance<Item>(); item.itemName = name;
        item.spawnPrefab = new GameObject(name); item.spawnPrefab.SetActive(false);
        items.Add(item);
        return item.spawnPrefab.AddComponent<T>();
    }

    // Runs frames until done, at most that many.
    internal static void Wait(Func<bool> done, int frames = 12000) { for (int i = 0; i < frames && !done(); i++) Engine.Frame(); }

    // The use button held for a tenth of a second (the drone steps at 20 Hz).
    internal static void Use()
    {
        Mouse.current.leftButton.Press();
        Engine.Frames(6);
        Mouse.current.leftButton.Release();
        Engine.Frames(1);
    }

    // A game object of that kind spawned on the network at a point.
    internal static T Spawned<T>(Vector3 at, string name = null) where T : NetworkBehaviour
    {
        var go = new GameObject(name ?? typeof(T).Name);
        go.transform.position = at;
        var net = go.AddComponent<NetworkObject>();
        var part = go.AddComponent<T>();
        net.Spawn();
        return part;
    }
}

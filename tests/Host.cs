using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UtilityDrone.Tests;

// The plug-in started as the loader and the game start it, once per test run: the loader loads the
// LethalLib stand-in and UtilityDrone.dll, the game starts a host session, the engine runs frames.
static class Host
{
    static readonly Lazy<PlayerControllerB> started = new(() =>
    {
        Paths.SetGameRoot(Directory.CreateTempSubdirectory("utility-drone-").FullName);
        Chainloader.LoadPlugins(typeof(LethalLib.Plugin).Assembly.Location, typeof(Plugin).Assembly.Location);
        Engine.Frames(3);
        var player = GameScene.StartHost();
        Engine.Frames(10);
        return player;
    });

    internal static PlayerControllerB Player => started.Value;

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
        return DroneStation.Find();
    });

    internal static DroneStationMarker Station => Player ? station.Value : null;
    internal static int CreditsAfterStation;
    internal static bool[] DockedAfterStation;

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
        if (Plugin.Instance.View.Active) return;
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
}

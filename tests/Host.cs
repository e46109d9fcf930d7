using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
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
}

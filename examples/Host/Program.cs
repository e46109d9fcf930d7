// The host's part, done by hand because the game cannot run here: BepInEx's loader loads the
// LethalLib stand-in and then UtilityDrone.dll, the engine runs frames, and the game starts a host
// session with one player on the landed ship. The loader's log shows each step.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine.StandIn;

Chainloader.LoadPlugins(typeof(LethalLib.Plugin).Assembly.Location, Path.Combine(AppContext.BaseDirectory, "UtilityDrone.dll"));
var config = Path.Combine(Paths.ConfigPath, "fenvalio.utilitydrone.cfg");
Console.WriteLine($"[Host] Config written: {config} ({File.ReadLines(config).Count(l => l.Contains(" = "))} entries in {string.Join(", ", File.ReadLines(config).Where(l => l.StartsWith("[")))}).");
Console.WriteLine($"[Host] Harmony patched {Harmony.GetAllPatchedMethods().Count()} game methods.");
Engine.Frames(3);
Console.WriteLine("[Host] Starting a host session on the landed ship.");
GameScene.StartHost();
Engine.Frames(60);
var messaging = Unity.Netcode.NetworkManager.Singleton.CustomMessagingManager;
foreach (var channel in new[] { "request", "fleet", "event" })
    Console.WriteLine($"[Host] Handler for fenvalio.utilitydrone.{channel}.v1 registered: {messaging.HasNamedMessageHandler($"fenvalio.utilitydrone.{channel}.v1")}.");
Console.WriteLine($"[Host] Ran {UnityEngine.Time.frameCount} frames; {Engine.Exceptions.Count} exceptions.");
foreach (var e in Engine.Exceptions) Console.WriteLine(e);

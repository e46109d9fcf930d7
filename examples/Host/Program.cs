// The host's part, done by hand because the game cannot run here: BepInEx's loader loads the
// LethalLib stand-in and then UtilityDrone.dll, the engine runs frames, and the game starts a host
// session with one player on the landed ship. The loader's log shows each step.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine.StandIn;

Chainloader.LoadPlugins(typeof(LethalLib.Plugin).Assembly.Location, Path.Combine(AppContext.BaseDirectory, "UtilityDrone.dll"));
Engine.Frames(3);
Console.WriteLine("[Host] Starting a host session on the landed ship.");
GameScene.StartHost();
Engine.Frames(60);
Console.WriteLine($"[Host] Ran {UnityEngine.Time.frameCount} frames; {Engine.Exceptions.Count} exceptions.");
foreach (var e in Engine.Exceptions) Console.WriteLine(e);

// Plays the mod loader's part, and no more: loads the stand-in game, adds the plug-in to a
// GameObject as the loader does, runs the engine's frames for a few seconds, quits and prints the
// loader's log.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using FateDiagnostics;
using UnityEngine;

Paths.BepInExRootPath = Path.Combine(Directory.CreateTempSubdirectory("coop-example-").FullName, "BepInEx");
Assembly.Load("Assembly-CSharp");
var loader = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(loader);
loader.AddComponent<Plugin>();
for (var until = DateTime.UtcNow.AddSeconds(3); DateTime.UtcNow < until; Thread.Sleep(16)) EngineLoop.RunFrame();
EngineLoop.Quit();
Console.WriteLine("--- " + Path.Combine(Paths.BepInExRootPath, "LogOutput.log") + " ---");
Console.Write(File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Tableflip;
using Tivola.Framework;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FateDiagnostics.Tests;

/// <summary>
/// The loader's part for a test: a fresh loader folder and save folder, Plugin added to a
/// GameObject as the loader adds it (its Awake stops at the build pin), then set up behind the
/// pin with the stand-in game's assembly. Dispose quits and removes every hook and object.
/// </summary>
internal sealed class PluginRun : IDisposable
{
    internal readonly string Root, Saves;
    internal readonly Plugin Plugin;
    internal static System.Reflection.Assembly Game => typeof(Fate).Assembly;

    /// <param name="settings">config lines as "Section.Key=value"</param>
    internal PluginRun(string scene = "Scene_Town_First", bool setup = true, params string[] settings)
    {
        Root = Directory.CreateTempSubdirectory("coop-run-").FullName;
        Saves = Path.Combine(Root, "Saves");
        Directory.CreateDirectory(Saves);
        Paths.BepInExRootPath = Path.Combine(Root, "BepInEx");
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllLines(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"), settings.GroupBy(s => s.Substring(0, s.IndexOf('.')))
            .SelectMany(g => new[] { "[" + g.Key + "]" }.Concat(g.Select(s => s.Substring(s.IndexOf('.') + 1)))));
        SaveManagerStandalone.SaveFolder = Saves;
        SceneManager.LoadScene(scene);
        var loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        Plugin = loader.AddComponent<Plugin>();
        if (setup) Setup();
    }

    internal void Setup()
    {
        using var sha = SHA256.Create();
        Plugin.Setup(Game, Convert.ToHexString(sha.ComputeHash(File.ReadAllBytes(Game.Location))).ToLowerInvariant());
    }

    /// <summary>The village as the game has it once a character is loaded: status, player, tabs and pause menu.</summary>
    internal Player EnterVillage()
    {
        new GameObject("PlayerStatus").AddComponent<PlayerStatus>();
        new GameObject("UITabs").AddComponent<UITabs>();
        new GameObject("PauseUI").AddComponent<PauseUI>();
        return new GameObject("Player").AddComponent<Player>();
    }

    internal string SessionLog()
    {
        var folder = Path.Combine(Paths.BepInExRootPath, "diagnostics");
        var file = Directory.GetFiles(folder, "session-*.log").Single();
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>Runs engine frames until done or the time is up; each also ticks the extra sessions given.</summary>
    internal static bool Frames(Func<bool> done, double seconds = 10, Action tick = null)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            EngineLoop.RunFrame();
            tick?.Invoke();
            if (done()) return true;
            Thread.Sleep(10);
        }
        return false;
    }

    public void Dispose()
    {
        EngineLoop.Quit();
        new Harmony(Plugin.Id).UnpatchAll(Plugin.Id);
        foreach (var root in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => !t.parent)) UnityEngine.Object.Destroy(root.gameObject);
        Time.timeScale = 1;
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Tableflip;
using Tivola.Framework;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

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

/// <summary>
/// A teammate's plug-in as a test plays it: a second session that submits Frame every tick, keeps
/// every message that arrives in Inbox and answers each as Answer says.
/// </summary>
internal class Teammate : IDisposable
{
    internal static int Campaign => Fate.CurrentFateVer;
    internal readonly LoopbackSession Session = new();
    internal readonly List<WireMessage> Inbox = new();
    internal PlayerFrame Frame = new(true, "Scene_Town_First", Campaign, 0, 0, 0, 0, 0, 0, false);

    internal virtual void Tick()
    {
        Session.SubmitFrame(Frame);
        Session.Tick();
        while (Session.Messages.TryDequeue(out var message))
        {
            Inbox.Add(message);
            Answer(message);
        }
    }

    protected virtual void Answer(WireMessage message) { }

    /// <summary>
    /// The teammate's quest feature acknowledges every roster, as the village gate waits for it;
    /// given its own owner, it answers each with its own empty roster too.
    /// </summary>
    protected void Acknowledge(WireMessage message, string owner = null)
    {
        if (message.Kind != "quest-roster") return;
        var roster = PayloadCodec.Decode<QuestRoster>(message.Data);
        Send("quest-ack", new QuestRoster { owner = roster.owner, campaign = roster.campaign, revision = roster.revision, quests = Array.Empty<PartyQuest>() }, message.Source);
        if (owner != null) Send("quest-roster", new QuestRoster { owner = owner, campaign = Campaign, revision = 1, quests = Array.Empty<PartyQuest>() }, message.Source);
    }

    internal bool Until(Func<bool> done, double seconds = 10) => PluginRun.Frames(done, seconds, Tick);
    internal void Send(string kind, string data, string to = "host") => Session.SendTo(to, new WireMessage(kind, data));
    internal void Send<T>(string kind, T body, string to = "host") => Send(kind, PayloadCodec.Encode(body), to);
    internal IEnumerable<string> Data(string kind) => Inbox.Where(m => m.Kind == kind).Select(m => m.Data);
    internal IEnumerable<T> Got<T>(string kind) => Data(kind).Select(PayloadCodec.Decode<T>);
    internal bool Has(string kind) => Inbox.Any(m => m.Kind == kind);
    internal T Last<T>(string kind) => PayloadCodec.Decode<T>(Data(kind).Last());
    public virtual void Dispose() => Session.Dispose();
}

/// <summary>The plug-in's run with one teammate, who joins from 127.0.0.1 once Host() has hosted over LAN from the panel.</summary>
internal class Party : Teammate
{
    internal readonly PluginRun Run;

    internal Party(params string[] settings) => Run = new PluginRun(settings: settings.Length > 0 ? settings : new[] { "Networking.UseSteam=false" });

    internal static Transform Panel(string path) => GameObject.Find("FateCoop.CoopMenu")?.transform.Find("Sheet/" + path);
    internal static void Click(string name) => Panel(name).GetComponent<Button>().OnPointerClick(new PointerEventData(EventSystem.current));

    /// <summary>The player opens the panel with F8 once the first poll has found the player, and clicks the button.</summary>
    internal static void Open(string button)
    {
        PluginRun.Frames(() => false, 0.2);
        Input.Press(KeyCode.F8);
        Assert.True(PluginRun.Frames(() => Panel(button) != null));
        Click(button);
    }

    /// <summary>The teammate joins from its village and waits, as a real teammate's frames do, until the host has verified it there.</summary>
    internal void Host()
    {
        Open("Host");
        Session.Join(Campaign, IPAddress.Loopback.ToString());
        var host = Field<LoopbackSession>(Run.Plugin, "localSession");
        Assert.True(Until(() => Session.IsConnected && !host.WaitingForVillagePeer));
    }

    /// <summary>The teammate hosts and the plug-in joins it from its panel; the others join the teammate too, and all are verified in the village.</summary>
    internal LoopbackSession Join(params Teammate[] others)
    {
        Session.Host(Campaign);
        Open("Join");
        var plugin = Field<LoopbackSession>(Run.Plugin, "localSession");
        foreach (var other in others) other.Session.Join(Campaign);
        Assert.True(PluginRun.Frames(() => Session.PeerIds.Length == others.Length + 1 && !Session.WaitingForVillagePeer
            && others.All(o => plugin.PeerIds.Contains(o.Session.MemberId)), 10, () => { Tick(); foreach (var other in others) other.Tick(); }));
        return plugin;
    }

    /// <summary>A private field of the plug-in or one of its parts, as a test looks inside.</summary>
    internal static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

    public override void Dispose()
    {
        base.Dispose();
        Run.Dispose();
    }
}

/*
 * Exercises the session pause through a SessionPause built on a per-instance Harmony and the
 * game's assembly: the pause menu's effect on time scale, when the pause counts as ready, receipts
 * queued behind saves, and the on-screen notice. Dispose removes this instance's hooks, puts
 * Time.timeScale back to 1 and destroys every object a test made, so no pause or patch carries
 * into the next test. The save-queue test advances the engine one frame at a time and ticks the
 * queue after each frame, because receipts wait for a save that began after them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Tableflip;
using Tivola.Framework;
using UnityEngine;
using Xunit;

namespace FateDiagnostics.Tests;

public class PauseTests : IDisposable
{
    /// <summary>
    /// The GUID suffix gives each instance its own Harmony id, so UnpatchAll in Dispose removes
    /// only the hooks this instance applied.
    /// </summary>
    readonly Harmony harmony = new Harmony("pause-tests-" + Guid.NewGuid().ToString("N"));
    readonly List<GameObject> made = new List<GameObject>();

    public void Dispose()
    {
        harmony.UnpatchAll(harmony.Id);
        Time.timeScale = 1;
        foreach (var owner in made) UnityEngine.Object.Destroy(owner);
    }

    /// <summary>
    /// Hands SessionPause this instance's Harmony and the game's assembly; the one-argument
    /// callback discards what it receives.
    /// </summary>
    SessionPause Pause() => new SessionPause(harmony, typeof(Fate).Assembly, _ => { });

    T Add<T>() where T : Component
    {
        // Each component gets its own GameObject, recorded in made so Dispose destroys it.
        var owner = new GameObject(typeof(T).Name);
        made.Add(owner);
        return owner.AddComponent<T>();
    }

    [Fact]
    public void PauseMenuLeavesTheWorldRunningOnlyInASession()
    {
        var pause = Pause();
        var menu = Add<PauseUI>();
        // While connected, opening the menu leaves time at scale 1. Disconnected, the same menu
        // stops time at 0, and closing it restores 1.
        pause.SetConnected(true);
        menu.Open();
        Assert.Equal(1f, Time.timeScale);
        menu.Close();
        pause.SetConnected(false);
        menu.Open();
        Assert.Equal(0f, Time.timeScale);
        menu.Close();
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void ReadyOnlyOnceThePlayerTabsAndPauseUiExist()
    {
        var pause = Pause();
        var player = new GameObject("Player").transform;
        made.Add(player.gameObject);
        // Readiness needs a player, tabs, a pause menu and a fitting scene. Missing tabs and menu,
        // or the game-select scene, each leave it false.
        pause.Refresh(player, null, null, "Scene_Town_First");
        Assert.False(pause.Ready);
        var tabs = Add<UITabs>();
        var menu = Add<PauseUI>();
        pause.Refresh(player, tabs, menu, "Scene_GameSelect");
        Assert.False(pause.Ready);
        pause.Refresh(player, tabs, menu, "Scene_Town_First");
        Assert.True(pause.Ready);
        // Ready turns false again once the menu is destroyed, without another Refresh.
        UnityEngine.Object.Destroy(menu.gameObject);
        Assert.False(pause.Ready);
    }

    [Fact]
    public void ReceiptsRunAfterASaveThatBeganAfterThemAndWaitOnFailure()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        SaveManagerStandalone.SaveFolder = folder;
        var failures = new List<Exception>();
        var saved = new List<string>();
        var queue = new ReceiptSaveQueue(() => SaveData.isSaving, SaveData.RequestSave, failures.Add);
        // A save is already running before the two requests. Their receipts need a save that
        // starts after them, so the first frame and tick run neither.
        SaveData.RequestSave(null);
        queue.Request(() => saved.Add("a"));
        queue.Request(() => saved.Add("b"));
        EngineLoop.RunFrame(); queue.Tick();
        Assert.Empty(saved);
        Assert.True(SaveData.isSaving);
        // On the next frame both receipts run in request order, and nothing is left pending.
        EngineLoop.RunFrame(); queue.Tick();
        Assert.Equal(new[] { "a", "b" }, saved);
        Assert.False(queue.Pending);

        // A file named blocked turns the save folder path into a file, so the next save fails. The
        // failure callback gets one exception, and receipt c stays pending without running.
        File.WriteAllText(Path.Combine(folder, "blocked"), "");
        SaveManagerStandalone.SaveFolder = Path.Combine(folder, "blocked");
        queue.Request(() => saved.Add("c"));
        EngineLoop.RunFrame(); queue.Tick();
        Assert.Single(failures);
        Assert.True(queue.Pending);
        Assert.Equal(2, saved.Count);
    }

    [Fact]
    public void ShownNoticeIsDrawn()
    {
        SessionPause.ShowNotice("Quest floor 3 will regenerate on the next visit.");
        GUI.Drawn.Clear();
        SessionPause.DrawNotice();
        Assert.Contains("Quest floor 3 will regenerate on the next visit.", GUI.Drawn);
    }
}

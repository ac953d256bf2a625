/*
 * Starts the plug-in through PluginRun or Party and checks its startup. It covers Awake stopping
 * at the build pin, the config and session log that Setup writes, save-path redirection in
 * copied-save mode, the single verified backup in normal mode, and the panel's Host, Join, class
 * and Leave buttons inside and outside the village. Each test owns its run, and disposing the run
 * quits the engine loop, removes hooks and objects and deletes the temporary folders.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using TMPro;
using Tivola.Framework;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static FateDiagnostics.Tests.Party;

namespace FateDiagnostics.Tests;

public class PluginStartTests
{
    [Fact]
    public void AwakeStopsAtThePinAndSetupWritesConfigAndSessionLog()
    {
        // With setup false the plug-in stays as the loader adds it: disabled, with no diagnostics
        // folder until Setup runs.
        using var run = new PluginRun(setup: false);
        Assert.False(run.Plugin.enabled);
        Assert.False(Directory.Exists(Path.Combine(Paths.BepInExRootPath, "diagnostics")));
        run.Setup();
        var config = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"));
        // With no settings given, Setup writes a default line for each key, and these are the
        // expected defaults.
        foreach (var line in new[] { "SaveDirectory = ", "UseSteam = True", "LocalHostAddress = 127.0.0.1", "InstanceLabel = SINGLE TEST", "CosmeticClass = 0", "DetailedEvents = False" })
            Assert.Contains(line, config);
        // Loading another scene and running frames for a tenth of a second gives the session log a
        // SCENE entry naming the new scene.
        SceneManager.LoadScene("Scene_Town_Second");
        PluginRun.Frames(() => false, 0.1);
        var log = run.SessionLog();
        foreach (var tag in new[] { " START ", " MODE ", " INSTANCE ", " HOOK ", " SCENE Scene_Town_Second" }) Assert.Contains(tag, log);
        Assert.DoesNotContain(" MISSING ", log);
        // Only the pin's refusal says "disabled"; every feature was built.
        var loaderLog = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
        Assert.Single(loaderLog.Split('\n'), line => line.Contains("disabled") || line.Contains("unavailable"));
    }

    [Fact]
    public void CopiedSaveModeRedirectsEverySaveIntoItsFolder()
    {
        var copied = Directory.CreateTempSubdirectory("copied-").FullName;
        File.WriteAllText(Path.Combine(copied, "FateMainSave.save"), "{}");
        using var run = new PluginRun(settings: "Testing.SaveDirectory=" + copied);
        // With a copied save folder configured, save names resolve inside that folder. A name that
        // climbs out with .. is refused with InvalidOperationException instead of being resolved.
        Assert.Equal(Path.Combine(copied, "FateMainSave.save"), SaveManager.Backend.GetFilePath("FateMainSave"));
        Assert.Throws<InvalidOperationException>(() => SaveManager.Backend.GetFilePath(Path.Combine("..", "FateMainSave")));
        Directory.Delete(copied, true);
    }

    [Fact]
    public void CopiedSaveModeRefusesAFolderWithoutTheMainSave()
    {
        var empty = Directory.CreateTempSubdirectory("copied-").FullName;
        using var run = new PluginRun(setup: false, settings: "Testing.SaveDirectory=" + empty);
        // Setup checks the copied folder and throws if the main save file is absent.
        Assert.Contains("Copied test save is missing", Assert.Throws<InvalidOperationException>(run.Setup).Message);
        Directory.Delete(empty);
    }

    [Fact]
    public void NormalModeTakesOneVerifiedBackupOfEachSave()
    {
        using var run = new PluginRun();
        var save = Path.Combine(run.Saves, "FateMainSave.save");
        File.WriteAllText(save, "{\"gold\":12}");
        Assert.Equal(save, SaveManager.Backend.GetFilePath("FateMainSave"));
        // Resolving the same save a second time still leaves exactly one backup anywhere under
        // save-backups, and its contents equal the save's.
        SaveManager.Backend.GetFilePath("FateMainSave");
        var backups = Directory.GetFiles(Path.Combine(Paths.BepInExRootPath, "save-backups"), "*.save", SearchOption.AllDirectories);
        Assert.Equal(File.ReadAllText(save), File.ReadAllText(Assert.Single(backups)));
    }

    [Fact]
    public void PanelHostsInTheVillageListsTheJoinerAndLeaves()
    {
        using var party = new Party();
        party.Run.EnterVillage();
        party.Host();
        Assert.True(party.Until(() => party.Session.IsConnected && Panel("Member1") != null));
        // Row 0 lists the local player as host and row 1 lists the joiner.
        Assert.Equal("YOU / HOST", Panel("Member0/Role").GetComponent<TextMeshProUGUI>().text);
        Assert.Equal("ADVENTURER", Panel("Member1/Role").GetComponent<TextMeshProUGUI>().text);
        // The class chosen on the panel is written back to the config file for the next start.
        Click("Class2");
        Assert.Contains("CosmeticClass = 2", File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg")));
        // Leave ends the local session, so the teammate's session drops too.
        Click("Leave");
        Assert.True(party.Until(() => !party.Session.IsConnected));
    }

    [Fact]
    public void OutsideTheVillageHostAndJoinDoNothing()
    {
        // In the dungeon scene the panel still opens, but Host is not interactable. Clicking Join
        // adds no LOCAL_CONNECTION entry to the session log.
        using var run = new PluginRun(scene: "Scene_Dungeon", settings: "Networking.UseSteam=false");
        run.EnterVillage();
        Open("Host");
        Click("Join");
        PluginRun.Frames(() => false, 0.5);
        Assert.False(Panel("Host").GetComponent<Button>().interactable);
        Assert.DoesNotContain(" LOCAL_CONNECTION ", run.SessionLog());
    }
}

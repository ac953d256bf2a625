using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FateDiagnostics;

/// <summary>
/// Menu pause: while hosting or connected, a pause asked for by the game's pause menu or its
/// personal screens (tabs) is skipped, so the shared world keeps running, and gameplay input is
/// held back while such a screen is open. Also shows short notices on screen.
/// </summary>
internal sealed class SessionPause
{
    private static SessionPause current;
    private static int menuCalls;
    private static string notice;
    private static float noticeUntil;
    private readonly Action<string> log;
    private Component player, tabs, pauseUi;
    private bool found, hosting, connected;

    internal SessionPause(Harmony harmony, Assembly game, Action<string> log)
    {
        this.log = log;
        harmony.Patch(AccessTools.Method(game.GetType("Tableflip.Fate", true), "SetPause"),
            prefix: new HarmonyMethod(typeof(SessionPause), nameof(BeforePause)));
        // Every method of the pause menu and the tabs counts as a menu call, whatever path opens
        // them, so a pause asked for inside one is known to come from a menu.
        foreach (var type in new[] { game.GetType("Tableflip.PauseUI", true), game.GetType("Tableflip.UITabs", true) })
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                         BindingFlags.Static | BindingFlags.DeclaredOnly).Where(m => !m.IsAbstract && !m.ContainsGenericParameters))
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(SessionPause), nameof(EnterMenu)),
                    finalizer: new HarmonyMethod(typeof(SessionPause), nameof(LeaveMenu)));
        // The input gate: world clicks that a teammate click consumed, and gameplay buttons while
        // a screen is open over the running world, do not reach the game.
        var input = game.GetType("Cleverous.Prodigy.Input.InputBroker", true);
        foreach (string name in new[] { "Fire1", "Fire2" })
            harmony.Patch(AccessTools.PropertyGetter(input, name), postfix: new HarmonyMethod(typeof(SessionPause), nameof(GateClick)));
        foreach (string name in new[] { "Rage", "Interact", "AltInteract", "HotbarOne", "HotbarTwo", "HotbarThree", "HotbarFour" })
            harmony.Patch(AccessTools.PropertyGetter(input, name), postfix: new HarmonyMethod(typeof(SessionPause), nameof(GateButton)));
        current = this;
        log("MENU_PAUSE_HOOKS installed; menus keep the world running in a session");
    }

    /// <summary>
    /// False in menus and character selection; true once the player, the tabs and the pause UI
    /// are found and still alive.
    /// </summary>
    internal bool Ready => found && player && tabs && pauseUi;

    /// <summary>
    /// A pause menu or a tab open on this player's screen.
    /// </summary>
    internal static bool PersonalScreenOpen => current != null && current.ScreenOpen();

    private bool Shared => hosting || connected;

    internal void Refresh(Component player, Component uiTabs, Component pauseUi, string scene)
    {
        this.player = player; tabs = uiTabs; this.pauseUi = pauseUi;
        bool ready = !MenuScene(scene) && player && uiTabs && pauseUi;
        if (ready != found) log("MENU_PAUSE_READY " + ready + " scene=" + scene);
        found = ready;
    }

    internal void ResetScene() { found = false; player = tabs = pauseUi = null; }

    internal void SetHosting(bool value) { if (value != hosting) log("MENU_PAUSE hosting=" + value); hosting = value; }

    internal void SetConnected(bool value) { if (value != connected) log("MENU_PAUSE connected=" + value); connected = value; }

    internal static void ShowNotice(string text)
    {
        notice = text;
        noticeUntil = Time.realtimeSinceStartup + 5f;
        current?.log("NOTICE " + text);
    }

    internal static void DrawNotice()
    {
        if (notice == null || Time.realtimeSinceStartup > noticeUntil) return;
        var style = new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
        GUI.Box(new Rect(Screen.width * .5f - 320, Screen.height * .14f, 640, 64), notice, style);
    }

    private static bool MenuScene(string scene) => string.IsNullOrEmpty(scene) || scene.Contains("MainMenu") ||
        scene == "Scene_GameSelect" || scene == "Scene_Engagement" || scene == "Scene_Startup";

    private bool ScreenOpen() => tabs && Convert.ToInt32(NativeMember.Read(tabs, "currentTab") ?? -1) >= 0 ||
        pauseUi && NativeMember.Read(pauseUi, "IsOpen") is true;

    private static void EnterMenu(out bool __state) { __state = true; menuCalls++; }

    private static void LeaveMenu(bool __state) { if (__state) menuCalls--; }

    /// <summary>
    /// Resuming always runs; a pause is skipped only when a menu asks for it during a session.
    /// </summary>
    private static bool BeforePause(object[] __args) =>
        !(Convert.ToBoolean(__args[0]) && menuCalls > 0 && current?.Shared == true);

    private static void GateButton(ref bool __result)
    {
        if (__result && current?.Shared == true && PersonalScreenOpen) __result = false;
    }

    private static void GateClick(ref bool __result)
    {
        if (__result && (current?.Shared == true && PersonalScreenOpen || SupportSpells.SelectingWorldTarget || DownedState.ClickingDowned))
            __result = false;
    }
}

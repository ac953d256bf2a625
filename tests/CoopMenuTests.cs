/*
 * Drives NativeCoopMenu through its public calls and then checks the Unity objects it builds,
 * which are found by path under the root object named FateCoop.CoopMenu. The constructor wires
 * every action to add a tag to the shared calls list, so a test can check which callbacks fired
 * and in what order. Each test calls Tick with a state before looking anything up, because the
 * lookups expect the sheet to exist. xUnit makes a new instance for each test, and Dispose tears
 * that menu down afterwards.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace FateDiagnostics.Tests;

public class CoopMenuTests : IDisposable
{
    /// <summary>
    /// Plain actions add their own name, and value actions add the name followed by the value, so a
    /// single list records order and payload together.
    /// </summary>
    readonly List<string> calls = new();
    readonly NativeCoopMenu menu;

    public CoopMenuTests()
    {
        // The second constructor argument is a one-parameter callback that these tests ignore.
        menu = new NativeCoopMenu(new CoopMenuActions
        {
            host = () => calls.Add("host"), join = () => calls.Add("join"), paste = () => calls.Add("paste"),
            copy = () => calls.Add("copy"), nextAddress = () => calls.Add("next"), toggleTransport = () => calls.Add("transport"),
            close = () => calls.Add("close"), codeChanged = v => calls.Add("code " + v), classChanged = v => calls.Add("class " + v)
        }, _ => { });
        // Each test starts with the menu open; EachControlCallsItsActionOnce relies on this to see
        // Close turn IsOpen false.
        menu.SetOpen(true);
    }

    public void Dispose() => menu.Dispose();

    // Every control enabled: a LAN host with two addresses whose buttons all follow their own flags.
    static CoopMenuState State(bool canJoin = true) => new()
    {
        status = "Your party is ready for adventure.", code = "192.168.1.20", note = "TCP 28761.", footer = "F8 or Escape to close",
        names = new[] { "Ann", "Bo" }, roles = new[] { "YOU / HOST", "ADVENTURER" }, locations = new[] { "Village", "Floor 2" },
        classes = new[] { 1, 3 }, addressCount = 2, hosting = true, canConnect = true, canJoin = canJoin, inVillage = true
    };

    /// <summary>
    /// Returns null when the root is missing, through the ?. operator, or when the child is
    /// missing, through Transform.Find; the Member2 check relies on the second case.
    /// </summary>
    static Transform Find(string path) => GameObject.Find("FateCoop.CoopMenu")?.transform.Find("Sheet/" + path);
    static string Text(string path) => Find(path).GetComponent<TextMeshProUGUI>().text;
    /// <summary>
    /// Calls the Button's click handler directly, with no real pointer; DisabledJoinDoesNothing
    /// expects this to record nothing when canJoin is false.
    /// </summary>
    static void Click(string name) => Find(name).GetComponent<Button>().OnPointerClick(new PointerEventData(EventSystem.current));

    [Fact]
    public void TickBuildsOneRowPerMember()
    {
        menu.Tick(true, State());
        Assert.True(menu.BlocksInput);
        // Array index i of names, roles and locations fills row Memberi, so two members give
        // Member0 and Member1.
        Assert.Equal(new[] { "Ann", "YOU / HOST", "Village", "Bo", "ADVENTURER", "Floor 2" },
            new[] { Text("Member0/Name"), Text("Member0/Role"), Text("Member0/Location"), Text("Member1/Name"), Text("Member1/Role"), Text("Member1/Location") });
        var icon = Find("Member1/Icon").GetComponent<Image>();
        // classes[1] is 3, so Member1's icon must be class 3's sprite and tint.
        Assert.Same(PartyClass.Icon(3), icon.sprite);
        Assert.Equal(PartyClass.MenuTint(3), icon.color);
        Assert.Null(Find("Member2"));
        // Shown with addressCount 2 and a fresh menu.
        Assert.Equal("1 of 2", Text("AddressCount"));
    }

    [Fact]
    public void EachControlCallsItsActionOnce()
    {
        menu.Tick(true, State());
        foreach (var name in new[] { "Host", "Join", "Paste", "Copy", "NextAddress", "Transport" }) Click(name);
        Find("Code").GetComponent<TMP_InputField>().text = "10.0.0.7";
        Click("Close");
        Assert.False(menu.IsOpen);
        // The expected list has no "close" entry; closing is checked through IsOpen instead.
        Assert.Equal(new[] { "host", "join", "paste", "copy", "next", "transport", "code 10.0.0.7" }, calls);
    }

    [Fact]
    public void DisabledJoinDoesNothing()
    {
        menu.Tick(true, State(canJoin: false));
        Click("Join");
        Assert.Empty(calls);
    }

    [Fact]
    public void TickAfterDisposeBuildsAgain()
    {
        menu.Tick(true, State());
        // The second Dispose checks that disposing twice is tolerated; after it the root object is
        // gone, input is no longer blocked, and the next Tick builds the sheet again.
        menu.Dispose(); menu.Dispose();
        Assert.Null(GameObject.Find("FateCoop.CoopMenu"));
        Assert.False(menu.BlocksInput);
        menu.Tick(true, State());
        Assert.Equal("Bo", Text("Member1/Name"));
    }
}

/*
 * Runs two LoopbackSession instances against each other on the loopback address, one hosting and
 * one joining with a campaign number. Until polls up to a timeout; it calls the tick action and
 * then the condition, sleeping 20 ms between passes. Tick submits a frame and then ticks, just as
 * the plug-in does each frame. The tests cover the handshake, frame exchange, messages addressed
 * to one member, refusal when campaigns differ, and the waiting state when the peers are in
 * different villages.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace FateDiagnostics.Tests;

public class LanSessionTests
{
    // This machine's own loopback address: the tests never reach another host.
    static readonly string Address = IPAddress.Loopback.ToString();

    /// <summary>
    /// Only the scene and campaign vary; the yaw of 90 is read back in
    /// HostAndJoinSeeEachOtherAndExchangeMessages.
    /// </summary>
    internal static PlayerFrame Frame(string scene, int campaign = 7) => new PlayerFrame(true, scene, campaign, 0, 0, 1f, 2f, 3f, 90f, false);

    internal static bool Until(Func<bool> done, Action tick, double seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        // The tick runs before each check; after the timeout the method returns false, which the
        // tests either assert on or ignore when they want a fixed wait.
        while (clock.Elapsed.TotalSeconds < seconds) { tick(); if (done()) return true; Thread.Sleep(20); }
        return false;
    }

    // The plug-in submits its frame every tick; a new backend starts with none.
    static void Tick(LoopbackSession session, string scene, int campaign = 7) { session.SubmitFrame(Frame(scene, campaign)); session.Tick(); }

    [Fact]
    public void HostAndJoinSeeEachOtherAndExchangeMessages()
    {
        using var host = new LoopbackSession();
        using var guest = new LoopbackSession();
        host.Host(7, Address);
        guest.Join(7, Address);
        // Both sides tick in the same village until both are connected, the host has stopped
        // waiting for a village peer, and the guest has been given a member id.
        Assert.True(Until(() => host.IsConnected && guest.IsConnected && !host.WaitingForVillagePeer && guest.MemberId != "", () => { Tick(host, "Scene_Town_Grove"); Tick(guest, "Scene_Town_Grove"); }));
        Assert.Equal("host", host.MemberId);
        Assert.Contains(guest.MemberId, host.PeerIds);
        Assert.Contains("host", guest.PeerIds);
        // The tick action is empty here, so what is checked are the frames sent by the earlier
        // ticks.
        Assert.True(Until(() => host.Frame(guest.MemberId).Ready && guest.Frame("host").Ready, () => { }));
        Assert.Equal("Scene_Town_Grove", host.Frame(guest.MemberId).Scene);
        Assert.Equal(90f, guest.Frame("host").Yaw);
        host.SendTo(guest.MemberId, new WireMessage("hello", "from-host"));
        guest.SendTo("host", new WireMessage("hello", "from-guest"));
        WireMessage atGuest = null, atHost = null;
        // Each side dequeues only until it holds its first message, so later passes cannot discard
        // it.
        Assert.True(Until(() => atGuest != null && atHost != null, () => { if (atGuest == null) guest.Messages.TryDequeue(out atGuest); if (atHost == null) host.Messages.TryDequeue(out atHost); }));
        Assert.Equal("from-host", atGuest.Data);
        Assert.Equal("host", atGuest.Source);
        Assert.Equal("from-guest", atHost.Data);
        Assert.Equal(guest.MemberId, atHost.Source);
    }

    [Fact]
    public void JoinWithAnotherCampaignIsRefusedWithItsReason()
    {
        using var host = new LoopbackSession();
        using var guest = new LoopbackSession();
        host.Host(7, Address);
        guest.Join(8, Address);
        // The host uses campaign 7 and the guest campaign 8, both when connecting and in their
        // frames; the guest must log the reason and stay disconnected.
        Assert.True(Until(() => guest.Events.Any(e => e.Contains("campaigns differ")), () => { Tick(host, "Scene_Town_Grove", 7); Tick(guest, "Scene_Town_Grove", 8); }));
        Assert.False(guest.IsConnected);
    }

    [Fact]
    public void PeerInAnotherVillageStaysWaitingAndUnverified()
    {
        using var host = new LoopbackSession();
        using var guest = new LoopbackSession();
        host.Host(7, Address);
        guest.Join(7, Address);
        // A fixed 1.5 s with the peers in different village scenes, after which the host must
        // still be waiting and must have logged why.
        Until(() => false, () => { Tick(host, "Scene_Town_Grove"); Tick(guest, "Scene_Town_Harbour"); }, 1.5);
        Assert.True(host.WaitingForVillagePeer);
        Assert.Contains(host.Events, e => e.Contains("same village"));
    }
}

/*
 * Checks that the loopback session can host and join over Steam lobbies, using the SteamStandIn
 * type as the backend. Each Side is one player with its own Steam user. Every call and pump on a
 * side runs under that user, because SteamStandIn.User is one static value. A shared class fixture
 * sets the folder, app id and initialized flag for the whole class and restores them afterwards.
 * Tests cover a successful join with frames and messages in both directions, and refusals for a
 * garbled code, the same account and a different campaign.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Steamworks;
using Xunit;
using static FateDiagnostics.Tests.LanSessionTests;

namespace FateDiagnostics.Tests;

// The Steam stand-in reads STEAM_STANDIN_DIR once per process, so the folder is set before its first use and
// removed after the class; every test signs its own users in and out.
public sealed class SteamFolder : IDisposable
{
    readonly string path = Directory.CreateTempSubdirectory("steam-standin-").FullName;
    readonly (uint app, bool initialized) saved;
    public SteamFolder()
    {
        Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", path);
        // The previous app id and initialized flag are kept, so Dispose can restore them for other
        // test classes.
        saved = (SteamStandIn.AppId, SteamManager.Initialized);
        SteamStandIn.AppId = 3030720; SteamManager.Initialized = true;
    }
    public void Dispose() { (SteamStandIn.AppId, SteamManager.Initialized) = saved; Directory.Delete(path, true); }
}

public class SteamSessionTests : IClassFixture<SteamFolder>
{
    /// <summary>
    /// Seed for user ids; each Side without an explicit user takes the next value atomically, so no
    /// two sides share a user by accident.
    /// </summary>
    static long lastUser = 0x0110000100000000;

    // One player: its own Steam user, chosen before each of its calls and pumps as the stand-in asks.
    sealed class Side : IDisposable
    {
        internal readonly ulong User;
        internal readonly LoopbackSession Session = new LoopbackSession();
        internal Side(ulong user = 0) { User = user != 0 ? user : (ulong)Interlocked.Increment(ref lastUser); }
        /// <summary>
        /// Switches the active Steam user before act, so calls made for this side are attributed to
        /// it.
        /// </summary>
        internal void As(Action act) { SteamStandIn.User = User; act(); }
        /// <summary>
        /// One pump: Steam callbacks run first, then this side submits a village frame on the given
        /// campaign and ticks its session.
        /// </summary>
        internal void Tick(int campaign = 7) => As(() => { SteamAPI.RunCallbacks(); Session.SubmitFrame(Frame("Scene_Town_Grove", campaign)); Session.Tick(); });
        public void Dispose() => As(() => { Session.Dispose(); SteamAPI.Shutdown(); });
    }

    static string Hosted(Side host)
    {
        host.As(() => host.Session.HostSteam(7));
        // The lobby code stays empty until callbacks have run, so the host is ticked until one
        // appears.
        Assert.True(Until(() => host.Session.LobbyCode != "", () => host.Tick()));
        return host.Session.LobbyCode;
    }

    [Fact]
    public void HostAndJoinByLobbyCodeSeeEachOtherAndExchangeMessages()
    {
        using var host = new Side();
        using var guest = new Side();
        string code = Hosted(host);
        guest.As(() => guest.Session.JoinSteam(7, code));
        void Both() { host.Tick(); guest.Tick(); }
        Assert.True(Until(() => host.Session.IsConnected && guest.Session.IsConnected, Both));
        Assert.Equal("host", host.Session.MemberId);
        Assert.Contains(guest.Session.MemberId, host.Session.PeerIds);
        Assert.Contains("host", guest.Session.PeerIds);
        Assert.True(Until(() => host.Session.Frame(guest.Session.MemberId).Ready && guest.Session.Frame("host").Ready, Both));
        Assert.Equal("Scene_Town_Grove", host.Session.Frame(guest.Session.MemberId).Scene);
        // The host only submits LanSessionTests.Frame output, so the yaw of 90 the guest sees
        // comes from that helper's frame.
        Assert.Equal(90f, guest.Session.Frame("host").Yaw);
        host.As(() => host.Session.SendTo(guest.Session.MemberId, new WireMessage("hello", "from-host")));
        guest.As(() => guest.Session.SendTo("host", new WireMessage("hello", "from-guest")));
        WireMessage atGuest = null, atHost = null;
        // Each side keeps only the first message it dequeues, and both sides keep ticking until
        // each has one.
        Assert.True(Until(() => atGuest != null && atHost != null, () => { Both(); if (atGuest == null) guest.Session.Messages.TryDequeue(out atGuest); if (atHost == null) host.Session.Messages.TryDequeue(out atHost); }));
        Assert.Equal("from-host", atGuest.Data);
        Assert.Equal("host", atGuest.Source);
        Assert.Equal("from-guest", atHost.Data);
        Assert.Equal(guest.Session.MemberId, atHost.Source);
    }

    [Fact]
    public void GarbledCodeIsRefused()
    {
        using var guest = new Side();
        string[] parts = SteamLobbyCode.Encode(0x0186000012345678).Split('-');
        string garbled = parts[0] + "-" + parts[1][1] + parts[1][0] + parts[1][2..] + "-" + parts[2];
        // Swapping the first two characters of the middle group changes the code only if they
        // differ, which this guards.
        Assert.NotEqual(parts[1][0], parts[1][1]);
        Assert.Throws<IOException>(() => guest.As(() => guest.Session.JoinSteam(7, garbled)));
        Assert.False(guest.Session.IsConnected);
    }

    [Fact]
    public void JoiningALobbyOfTheSameSteamUserIsRefused()
    {
        using var host = new Side();
        // Passing the host's user makes both sides the same Steam account.
        using var twin = new Side(host.User);
        string code = Hosted(host);
        twin.As(() => twin.Session.JoinSteam(7, code));
        Assert.True(Until(() => twin.Session.Events.Any(e => e.Contains("different Steam account")), () => twin.Tick()));
        Assert.False(twin.Session.IsConnected);
    }

    [Fact]
    public void LobbyWithAnotherCampaignIsRefusedWithItsReason()
    {
        using var host = new Side();
        using var guest = new Side();
        string code = Hosted(host);
        guest.As(() => guest.Session.JoinSteam(8, code));
        // The guest pumps with campaign 8 so its frames match the campaign it asked to join; the
        // refusal reason shows up in both its events and its status.
        Assert.True(Until(() => guest.Session.Events.Any(e => e.Contains("campaign differs")), () => { host.Tick(); guest.Tick(8); }));
        Assert.False(guest.Session.IsConnected);
        Assert.Contains("campaign differs", guest.Session.Status);
    }
}

/*
 * Wraps a swappable PartyTransport behind one session object and forwards nearly every property
 * and call to whichever backend is current. The session starts on a LocalTransport unless one is
 * supplied. Each Host, Join, HostSteam or JoinSteam call disposes the old backend, creates a fresh
 * transport, assigns it and only then starts it, so callers keep one session reference across
 * transport changes. The serializable classes at the end hold item, quest, floor and migration
 * data as public fields and arrays.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace FateDiagnostics;

sealed class LoopbackSession : IDisposable
{
    /// <summary>
    /// A supplied transport is used as is, and null falls back to a new LocalTransport; every
    /// assignment in this class stores a non-null backend.
    /// </summary>
    internal LoopbackSession(PartyTransport? transport = null)
    { backend = transport ?? new LocalTransport(); }
    internal const int Port = 28761, MaxPlayers = 4; PartyTransport backend;
    internal string? ContextPeer { get => backend.ContextPeer; set => backend.ContextPeer = value; }
    internal string? MemberId => backend.MemberId;
    internal string? Role => MemberId;
    internal string? HostId => backend.HostId;
    internal bool Migrating => backend.Migrating;
    internal string? EarliestPeer => backend.EarliestPeer;
    internal bool IsHosting => backend.IsHosting;
    internal bool Busy => backend.Busy;
    internal bool IsConnected => backend.IsConnected;
    internal bool WaitingForVillagePeer => backend.WaitingForVillagePeer;
    internal string? Status => backend.Status;
    internal long FramesSent => backend.FramesSent;
    internal long FramesReceived => backend.FramesReceived;
    internal string[] PeerIds => backend.PeerIds;
    internal double SilenceSeconds => backend.SilenceSeconds;
    internal double RoundTripMs => backend.RoundTripMs;
    /// <summary>
    /// Uses the context peer when one is set, otherwise the first listed peer; with no peers, the
    /// id passed on is null.
    /// </summary>
    internal PlayerFrame? RemoteFrame => Frame(ContextPeer ?? (PeerIds.FirstOrDefault()));
    internal ConcurrentQueue<string> Events => backend.Events;
    internal ConcurrentQueue<WireMessage> Messages => backend.Messages;
    internal PlayerFrame? Frame(string? id) => backend.Frame(id);
    internal PlayerFrame? RecentFrame(string? id, double grace) => backend.RecentFrame(id, grace);
    internal void SubmitFrame(PlayerFrame frame) => backend.SubmitFrame(frame);
    internal string Authority(string scene, int campaign, int realm, int depth) => backend.Authority(scene, campaign, realm, depth);
    /// <summary>
    /// Addresses the message by its own Recipient field, while SendTo lets the caller pick a
    /// different recipient.
    /// </summary>
    internal void Send(WireMessage message) => backend.SendTo(message.Recipient, message);
    internal void SendTo(string? recipient, WireMessage message) => backend.SendTo(recipient, message);
    internal void Relay(WireMessage message) => backend.Relay(message);
    internal void DisconnectPeer(string? id, string reason) => backend.DisconnectPeer(id, reason);
    internal (double Silence, double RoundTripMs) Health(string? id) => backend.Health(id);
    internal void Tick() => backend.Tick();
    internal void Host(int campaign, string bind = "127.0.0.1")
    {
        // The address is parsed before Dispose, so if parsing throws, the current backend and its
        // connection are left untouched.
        LocalTransport.ParseAddress(bind, true); Dispose();
        var transport = new LocalTransport(); backend = transport;
        transport.Host(campaign, bind);
    }
    internal void Join(int campaign, string address = "127.0.0.1")
    {
        LocalTransport.ParseAddress(address, false); Dispose();
        var transport = new LocalTransport(); backend = transport;
        transport.Join(campaign, address);
    }
    /// <summary>
    /// The Steam paths skip address parsing, because a campaign and a code, not an address,
    /// identify the session.
    /// </summary>
    internal void HostSteam(int campaign) { Dispose(); var transport = new SteamTransport(campaign); backend = transport; transport.Host(); }
    internal void JoinSteam(int campaign, string code) { Dispose(); var transport = new SteamTransport(campaign); backend = transport; transport.Join(code); }
    /// <summary>
    /// LobbyCode is empty for any non-Steam backend; UsingSteam also counts SteamPartyCore, which
    /// this class never creates itself.
    /// </summary>
    internal string LobbyCode => (backend as SteamTransport)?.Code ?? ""; internal bool UsingSteam => backend is SteamTransport or SteamPartyCore;
    public void Dispose() => backend.Dispose();
}

[Serializable] sealed class MigrationPart { public string key; public string body; public long revision; public MigrationPart() {} }
[Serializable] sealed class ItemAuthorityState { public ItemJournal[] items; public ItemAuthorityState() {} }
[Serializable] sealed class QuestAuthorityState { public QuestCredit[] credits; public QuestReward[] rewards; public QuestReward[] groups; public QuestAuthorityState() {} }
[Serializable] sealed class FloorAuthorityState { public string expedition; public FloorPacket[] floors; public FloorPacket[] pending; public QuestFloorRepair[] repairs; public QuestFloorRepair[] resets; public FloorAuthorityState() {} }

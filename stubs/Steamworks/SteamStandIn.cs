// Stand-in for the Steam client behind Steamworks.NET: users, lobbies and the peer-to-peer message relay
// (SteamAPI, SteamUser, SteamUtils, SteamMatchmaking, SteamNetworkingMessages). Plain: only what src/ calls.
// Programs on this machine meet in a shared folder, every change under one file lock: lobbies/<id> (owner,
// members in join order, joinable, size, data), mail/<user> (messages waiting for a user) and users/<user>,
// locked while that user is signed in; a user whose lock is free is gone (left its lobbies, sessions fail).
// Settings, read at first use:
//   STEAM_STANDIN_USER   this program's Steam user id (a 64-bit number; unset or 0: nobody signed in)
//   STEAM_STANDIN_APPID  this program's app id (default 0)
//   STEAM_STANDIN_DIR    the shared folder (default <system temp>/steam-standin)
// Stand-in only: SteamStandIn.User chooses the user the calling code acts as (several in one process for tests),
// SteamStandIn.AppId overrides the app id, SteamAPI.RunCallbacks() pumps the current user's call results and
// callbacks, SteamAPI.Shutdown() signs the current user out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Steamworks;

public static class SteamStandIn
{
    private static readonly ulong settingsUser = ulong.TryParse(Environment.GetEnvironmentVariable("STEAM_STANDIN_USER"), out ulong id) ? id : 0;
    private static readonly AsyncLocal<ulong?> chosen = new AsyncLocal<ulong?>();
    public static ulong User { get => chosen.Value ?? settingsUser; set => chosen.Value = value; }
    public static uint AppId { get; set; } = uint.TryParse(Environment.GetEnvironmentVariable("STEAM_STANDIN_APPID"), out uint app) ? app : 0;

    private static readonly string root = Prepare(Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR") is { Length: > 0 } dir ? dir : Path.Combine(Path.GetTempPath(), "steam-standin"));
    internal const int ClosedByPeer = 1000, TimedOut = 4001;
    internal static readonly object Gate = new object();
    internal static readonly Dictionary<ulong, Action<object>> Calls = new Dictionary<ulong, Action<object>>();
    internal static readonly List<IListener> Listeners = new List<IListener>();
    private static readonly Dictionary<ulong, Account> accounts = new Dictionary<ulong, Account>();
    private static ulong lastCall;
    private static bool held;

    internal sealed class Account
    {
        public ulong Id; public FileStream SignIn;
        public readonly Queue<(ulong call, object value)> Posted = new Queue<(ulong, object)>();
        public readonly Dictionary<ulong, HashSet<int>> Sessions = new Dictionary<ulong, HashSet<int>>();
        public readonly HashSet<ulong> Requested = new HashSet<ulong>();
        public readonly List<(ulong from, int channel, byte[] data)> Inbox = new List<(ulong, int, byte[])>(), Pending = new List<(ulong, int, byte[])>();
        public readonly Dictionary<ulong, Lobby> Lobbies = new Dictionary<ulong, Lobby>();
    }
    internal sealed class Lobby
    {
        public ulong Id, Owner; public uint App; public bool Joinable = true; public int Max;
        public readonly List<ulong> Members = new List<ulong>();
        public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
    }

    private static string Prepare(string dir)
    {
        foreach (string part in new[] { "lobbies", "mail", "users" }) Directory.CreateDirectory(Path.Combine(dir, part));
        return dir;
    }
    private static string Place(string part, ulong id) => Path.Combine(root, part, id.ToString());

    internal static T Shared<T>(Func<T> body)
    {
        lock (Gate)
        {
            if (held) return body();
            FileStream gate = null;
            while (gate == null) try { gate = new FileStream(Path.Combine(root, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); } catch (IOException) { Thread.Sleep(1); }
            held = true;
            try { return body(); } finally { held = false; gate.Dispose(); }
        }
    }
    internal static Account Me()
    {
        ulong id = User;
        if (id == 0) throw new InvalidOperationException("No Steam user is signed in");
        lock (Gate)
        {
            if (accounts.TryGetValue(id, out Account account)) return account;
            return Shared(() =>
            {
                var signIn = new FileStream(Place("users", id), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                File.Delete(Place("mail", id));
                return accounts[id] = new Account { Id = id, SignIn = signIn };
            });
        }
    }
    private static bool Alive(ulong id)
    {
        if (accounts.ContainsKey(id)) return true;
        try { using (new FileStream(Place("users", id), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return false; }
        catch (FileNotFoundException) { return false; }
        catch (IOException) { return true; }
    }
    internal static void SignOut()
    {
        lock (Gate) if (accounts.Remove(User, out Account account)) account.SignIn.Dispose();
    }

    internal static Lobby Load(ulong id)
    {
        string path = Place("lobbies", id);
        if (!File.Exists(path)) return null;
        var lobby = new Lobby { Id = id };
        using (var reader = new BinaryReader(File.OpenRead(path)))
        {
            lobby.App = reader.ReadUInt32(); lobby.Owner = reader.ReadUInt64(); lobby.Joinable = reader.ReadBoolean(); lobby.Max = reader.ReadInt32();
            for (int count = reader.ReadInt32(); count > 0; count--) lobby.Members.Add(reader.ReadUInt64());
            for (int count = reader.ReadInt32(); count > 0; count--) lobby.Data[reader.ReadString()] = reader.ReadString();
        }
        if (lobby.Members.RemoveAll(member => !Alive(member)) > 0) Save(lobby);
        return lobby.Members.Count > 0 ? lobby : null;
    }
    internal static void Save(Lobby lobby)
    {
        string path = Place("lobbies", lobby.Id);
        if (lobby.Members.Count == 0) { File.Delete(path); return; }
        if (!lobby.Members.Contains(lobby.Owner)) lobby.Owner = lobby.Members[0];
        using (var writer = new BinaryWriter(File.Create(path + ".new")))
        {
            writer.Write(lobby.App); writer.Write(lobby.Owner); writer.Write(lobby.Joinable); writer.Write(lobby.Max);
            writer.Write(lobby.Members.Count); foreach (ulong member in lobby.Members) writer.Write(member);
            writer.Write(lobby.Data.Count); foreach (var pair in lobby.Data) { writer.Write(pair.Key); writer.Write(pair.Value); }
        }
        File.Move(path + ".new", path, true);
    }
    internal static Lobby Seen(ulong id) { lock (Gate) return Me().Lobbies.GetValueOrDefault(id); }
    internal static bool Edit(ulong id, Func<Lobby, bool> change) => Shared(() =>
    {
        Account me = Me(); Lobby lobby = Load(id);
        if (lobby == null || lobby.Owner != me.Id || !change(lobby)) return false;
        Save(lobby); me.Lobbies[id] = lobby;
        return true;
    });
    internal static SteamAPICall_t Result(Account me, object value)
    {
        me.Posted.Enqueue((++lastCall, value));
        return new SteamAPICall_t(lastCall);
    }
    internal static ulong NewLobbyId()
    {
        ulong id;
        do id = 0x0186000000000000UL | (uint)Random.Shared.Next(1, int.MaxValue); while (Load(id) != null);
        return id;
    }

    internal static void Post(ulong to, ulong from, int channel, byte[] data)
    {
        using var writer = new BinaryWriter(new FileStream(Place("mail", to), FileMode.Append));
        writer.Write(from); writer.Write(channel); writer.Write(data?.Length ?? -1);
        if (data != null) writer.Write(data);
    }
    internal static void Drain(Account me)
    {
        string path = Place("mail", me.Id);
        if (!File.Exists(path)) return;
        byte[] bytes = File.ReadAllBytes(path); File.Delete(path);
        using var reader = new BinaryReader(new MemoryStream(bytes));
        while (reader.BaseStream.Position < bytes.Length)
        {
            ulong from = reader.ReadUInt64(); int channel = reader.ReadInt32(), length = reader.ReadInt32();
            if (length < 0) { End(me, from, ClosedByPeer); continue; }
            var message = (from, channel, reader.ReadBytes(length));
            if (me.Sessions.TryGetValue(from, out HashSet<int> open)) { open.Add(channel); me.Inbox.Add(message); continue; }
            me.Pending.Add(message);
            if (me.Requested.Add(from)) me.Posted.Enqueue((0, new SteamNetworkingMessagesSessionRequest_t { m_identityRemote = Identity(from) }));
        }
    }
    internal static HashSet<int> Open(Account me, ulong peer)
    {
        if (me.Sessions.TryGetValue(peer, out HashSet<int> open)) return open;
        me.Sessions[peer] = open = new HashSet<int>();
        me.Requested.Remove(peer);
        foreach (var message in me.Pending.Where(m => m.from == peer)) { open.Add(message.channel); me.Inbox.Add(message); }
        me.Pending.RemoveAll(m => m.from == peer);
        return open;
    }
    internal static void End(Account me, ulong peer, int reason)
    {
        me.Requested.Remove(peer); me.Pending.RemoveAll(m => m.from == peer);
        if (me.Sessions.Remove(peer)) me.Posted.Enqueue((0, new SteamNetworkingMessagesSessionFailed_t { m_info = new SteamNetConnectionInfo_t { m_identityRemote = Identity(peer), m_eEndReason = reason } }));
    }
    internal static SteamNetworkingIdentity Identity(ulong id) { var identity = new SteamNetworkingIdentity(); identity.SetSteamID64(id); return identity; }

    internal static void Pump()
    {
        if (User == 0) return;
        var due = Shared(() =>
        {
            Account me = Me();
            foreach (ulong id in me.Lobbies.Keys.ToList()) { Lobby lobby = Load(id); if (lobby != null && lobby.Members.Contains(me.Id)) me.Lobbies[id] = lobby; else me.Lobbies.Remove(id); }
            Drain(me);
            foreach (ulong peer in me.Sessions.Keys.Where(peer => !Alive(peer)).ToList()) End(me, peer, TimedOut);
            var posted = me.Posted.ToArray(); me.Posted.Clear();
            return posted;
        });
        foreach (var (call, value) in due)
        {
            Action<object> fire = null; IListener[] listeners;
            lock (Gate) { if (call != 0) Calls.Remove(call, out fire); listeners = call != 0 ? Array.Empty<IListener>() : Listeners.Where(l => l.Owner == User).ToArray(); }
            fire?.Invoke(value);
            foreach (IListener listener in listeners) listener.Fire(value);
        }
    }
}

public static class SteamAPI
{
    public static void RunCallbacks() => SteamStandIn.Pump();
    public static void Shutdown() => SteamStandIn.SignOut();
}
public static class SteamUser
{
    public static CSteamID GetSteamID() => SteamStandIn.User == 0 ? CSteamID.Nil : new CSteamID(SteamStandIn.Me().Id);
}
public static class SteamUtils
{
    public static AppId_t GetAppID() => new AppId_t(SteamStandIn.AppId);
}

public static class SteamMatchmaking
{
    /// <summary>
    /// eLobbyType is ignored, so joining checks only the app, the joinable flag and the size,
    /// whereas Steam limits who may join by lobby type. Only the LobbyCreated_t call result is
    /// posted, whereas Steam also posts LobbyEnter_t for the creator.
    /// </summary>
    public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) => SteamStandIn.Shared(() =>
    {
        var me = SteamStandIn.Me();
        var lobby = new SteamStandIn.Lobby { Id = SteamStandIn.NewLobbyId(), Owner = me.Id, App = SteamStandIn.AppId, Max = cMaxMembers };
        lobby.Members.Add(me.Id);
        SteamStandIn.Save(lobby); me.Lobbies[lobby.Id] = lobby;
        return SteamStandIn.Result(me, new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = lobby.Id });
    });
    /// <summary>
    /// Other members get no LobbyChatUpdate_t here, unlike Steam; they see the new member only when
    /// their next RunCallbacks reloads the lobby from the shared folder.
    /// </summary>
    public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) => SteamStandIn.Shared(() =>
    {
        var me = SteamStandIn.Me(); ulong id = steamIDLobby.m_SteamID;
        var lobby = SteamStandIn.Load(id);
        var response = lobby == null || lobby.App != SteamStandIn.AppId ? EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist
            : lobby.Members.Contains(me.Id) ? EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess
            : !lobby.Joinable ? EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed
            : lobby.Members.Count >= lobby.Max ? EChatRoomEnterResponse.k_EChatRoomEnterResponseFull
            : EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
        if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
        {
            if (!lobby.Members.Contains(me.Id)) { lobby.Members.Add(me.Id); SteamStandIn.Save(lobby); }
            me.Lobbies[id] = lobby;
        }
        return SteamStandIn.Result(me, new LobbyEnter_t { m_ulSteamIDLobby = id, m_EChatRoomEnterResponse = (uint)response });
    });
    /// <summary>
    /// No LobbyDataUpdate_t is posted, whereas Steam posts one to the lobby's members. The owner's
    /// own copy changes at once; other members read the new value after their next RunCallbacks
    /// reloads the lobby.
    /// </summary>
    public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) => SteamStandIn.Edit(steamIDLobby.m_SteamID, lobby => { lobby.Data[pchKey] = pchValue; return true; });
    public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) => SteamStandIn.Seen(steamIDLobby.m_SteamID)?.Data.GetValueOrDefault(pchKey) ?? "";
    public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => new CSteamID(SteamStandIn.Seen(steamIDLobby.m_SteamID)?.Owner ?? 0);
    public static bool SetLobbyOwner(CSteamID steamIDLobby, CSteamID steamIDNewOwner) => SteamStandIn.Edit(steamIDLobby.m_SteamID, lobby =>
    {
        if (!lobby.Members.Contains(steamIDNewOwner.m_SteamID)) return false;
        lobby.Owner = steamIDNewOwner.m_SteamID; return true;
    });
    public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable) => SteamStandIn.Edit(steamIDLobby.m_SteamID, lobby => { lobby.Joinable = bLobbyJoinable; return true; });
    /// <summary>
    /// Remaining members get no LobbyChatUpdate_t, unlike Steam; this user drops out of their lists
    /// only when their next RunCallbacks reloads the lobby.
    /// </summary>
    public static void LeaveLobby(CSteamID steamIDLobby) => SteamStandIn.Shared(() =>
    {
        var me = SteamStandIn.Me(); ulong id = steamIDLobby.m_SteamID;
        me.Lobbies.Remove(id);
        var lobby = SteamStandIn.Load(id);
        if (lobby != null && lobby.Members.Remove(me.Id)) SteamStandIn.Save(lobby);
        return 0;
    });
    public static int GetNumLobbyMembers(CSteamID steamIDLobby) => SteamStandIn.Seen(steamIDLobby.m_SteamID)?.Members.Count ?? 0;
    public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
    {
        var members = SteamStandIn.Seen(steamIDLobby.m_SteamID)?.Members;
        return members != null && iMember >= 0 && iMember < members.Count ? new CSteamID(members[iMember]) : CSteamID.Nil;
    }
}

public static class SteamNetworkingMessages
{
    /// <summary>
    /// nSendFlags is ignored, so unreliable sends are queued just like reliable ones, whereas Steam
    /// may drop them. No message size limit is applied either, unlike Steam.
    /// </summary>
    public static EResult SendMessageToUser(ref SteamNetworkingIdentity identityRemote, IntPtr pubData, uint cubData, int nSendFlags, int nRemoteChannel)
    {
        ulong to = identityRemote.GetSteamID64();
        if (to == 0) return EResult.k_EResultInvalidParam;
        byte[] data = new byte[cubData]; Marshal.Copy(pubData, data, 0, data.Length);
        return SteamStandIn.Shared(() =>
        {
            var me = SteamStandIn.Me();
            SteamStandIn.Open(me, to).Add(nRemoteChannel);
            SteamStandIn.Post(to, me.Id, nRemoteChannel, data);
            return EResult.k_EResultOK;
        });
    }
    public static int ReceiveMessagesOnChannel(int nLocalChannel, IntPtr[] ppOutMessages, int nMaxMessages) => SteamStandIn.Shared(() =>
    {
        var me = SteamStandIn.Me(); int count = 0;
        SteamStandIn.Drain(me);
        for (int index = 0; index < me.Inbox.Count && count < nMaxMessages;)
        {
            var (from, channel, data) = me.Inbox[index];
            if (channel != nLocalChannel) { index++; continue; }
            me.Inbox.RemoveAt(index);
            ppOutMessages[count++] = SteamNetworkingMessage_t.Pack(from, channel, data);
        }
        return count;
    });
    public static bool AcceptSessionWithUser(ref SteamNetworkingIdentity identityRemote)
    {
        ulong peer = identityRemote.GetSteamID64();
        return SteamStandIn.Shared(() =>
        {
            var me = SteamStandIn.Me();
            if (!me.Requested.Contains(peer)) return false;
            SteamStandIn.Open(me, peer); return true;
        });
    }
    public static bool CloseChannelWithUser(ref SteamNetworkingIdentity identityRemote, int nLocalChannel)
    {
        ulong peer = identityRemote.GetSteamID64();
        return SteamStandIn.Shared(() =>
        {
            var me = SteamStandIn.Me();
            me.Inbox.RemoveAll(m => m.from == peer && m.channel == nLocalChannel);
            if (!me.Sessions.TryGetValue(peer, out HashSet<int> open) || !open.Remove(nLocalChannel)) return false;
            if (open.Count == 0) { me.Sessions.Remove(peer); SteamStandIn.Post(peer, me.Id, nLocalChannel, null); }
            return true;
        });
    }
}

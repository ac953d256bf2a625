// Stand-in for Steamworks.NET's plain types: ids, call handles, callback structs, CallResult and Callback.
// Plain: only what src/ calls. Results and callbacks are delivered by SteamAPI.RunCallbacks (SteamStandIn.cs).
using System;
using System.Runtime.InteropServices;

namespace Steamworks;

public struct CSteamID
{
    public ulong m_SteamID;
    public CSteamID(ulong id) { m_SteamID = id; }
    public static readonly CSteamID Nil = new CSteamID();
    /// <summary>
    /// Tests only for a nonzero id, whereas Steamworks.NET also checks the account type, universe
    /// and instance bits.
    /// </summary>
    public bool IsValid() => m_SteamID != 0;
}
public struct AppId_t { public uint m_AppId; public AppId_t(uint value) { m_AppId = value; } }
public struct SteamAPICall_t { public ulong m_SteamAPICall; public SteamAPICall_t(ulong value) { m_SteamAPICall = value; } }
public struct SteamNetworkingIdentity
{
    private ulong steamID;
    public ulong GetSteamID64() => steamID;
    public void SetSteamID64(ulong steamID) { this.steamID = steamID; }
}
[StructLayout(LayoutKind.Sequential)]
public struct SteamNetworkingMessage_t
{
    public IntPtr m_pData;
    public int m_cbSize;
    public SteamNetworkingIdentity m_identityPeer;
    public int m_nChannel;
    public static SteamNetworkingMessage_t FromIntPtr(IntPtr pointer) => Marshal.PtrToStructure<SteamNetworkingMessage_t>(pointer);
    /// <summary>
    /// Frees the two HGlobal blocks that Pack allocated, whereas Steamworks.NET passes the pointer
    /// to Steam's own release function.
    /// </summary>
    public static void Release(IntPtr pointer) { Marshal.FreeHGlobal(FromIntPtr(pointer).m_pData); Marshal.FreeHGlobal(pointer); }
    internal static IntPtr Pack(ulong from, int channel, byte[] data)
    {
        var message = new SteamNetworkingMessage_t { m_pData = Marshal.AllocHGlobal(Math.Max(1, data.Length)), m_cbSize = data.Length, m_nChannel = channel };
        Marshal.Copy(data, 0, message.m_pData, data.Length);
        message.m_identityPeer.SetSteamID64(from);
        IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf<SteamNetworkingMessage_t>());
        Marshal.StructureToPtr(message, pointer, false);
        return pointer;
    }
}

public enum ELobbyType { k_ELobbyTypePrivate, k_ELobbyTypeFriendsOnly, k_ELobbyTypePublic, k_ELobbyTypeInvisible }
public enum EResult { k_EResultOK = 1, k_EResultFail = 2, k_EResultNoConnection = 3, k_EResultInvalidParam = 8 }
public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist = 2, k_EChatRoomEnterResponseNotAllowed = 3, k_EChatRoomEnterResponseFull = 4 }

public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }
public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }
public struct SteamNetworkingMessagesSessionRequest_t { public SteamNetworkingIdentity m_identityRemote; }
public struct SteamNetworkingMessagesSessionFailed_t { public SteamNetConnectionInfo_t m_info; }
public struct SteamNetConnectionInfo_t { public SteamNetworkingIdentity m_identityRemote; public int m_eEndReason; }

public sealed class CallResult<T> where T : struct
{
    public delegate void APIDispatchDelegate(T param, bool bIOFailure);
    private APIDispatchDelegate handler;
    private ulong call;
    public static CallResult<T> Create(APIDispatchDelegate func) => new CallResult<T> { handler = func };
    public void Set(SteamAPICall_t hAPICall)
    {
        Cancel();
        ulong handle = call = hAPICall.m_SteamAPICall;
        // Delivery always passes bIOFailure as false, unlike Steamworks.NET, which sets it when
        // the call fails at the I/O level.
        lock (SteamStandIn.Gate) SteamStandIn.Calls[handle] = value => { if (call == handle) { call = 0; handler((T)value, false); } };
    }
    public void Cancel() { lock (SteamStandIn.Gate) SteamStandIn.Calls.Remove(call); call = 0; }
}

internal interface IListener { ulong Owner { get; } void Fire(object value); }

public sealed class Callback<T> : IListener, IDisposable where T : struct
{
    public delegate void DispatchDelegate(T param);
    private DispatchDelegate handler;
    private ulong owner;
    public static Callback<T> Create(DispatchDelegate func)
    {
        var callback = new Callback<T> { handler = func, owner = SteamStandIn.User };
        lock (SteamStandIn.Gate) SteamStandIn.Listeners.Add(callback);
        return callback;
    }
    public void Dispose() { lock (SteamStandIn.Gate) SteamStandIn.Listeners.Remove(this); handler = null; }
    ulong IListener.Owner => owner;
    void IListener.Fire(object value) { if (value is T param) handler?.Invoke(param); }
}

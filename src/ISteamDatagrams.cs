#if !NO_STEAM
using System.IO.Compression;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace FateDiagnostics;

internal interface ISteamDatagrams
{
    bool Send(ulong peer, byte[] data, bool reliable);
    bool LobbyMember(ulong peer);
    void Close(ulong peer);
}
#endif

// Stand-in for the game's SteamManager, which starts Steam, reports it (src reads Initialized by
// reflection) and pumps Steam's callbacks every frame. Plain: Initialized is true when the Steam
// stand-in's settings name a user (STEAM_STANDIN_USER, see stubs/Steamworks/SteamStandIn.cs); tests
// and tries may set it.
using System;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public static bool Initialized { get; set; } = ulong.TryParse(Environment.GetEnvironmentVariable("STEAM_STANDIN_USER"), out ulong user) && user != 0;

    void Update() { if (Initialized) Steamworks.SteamAPI.RunCallbacks(); }
}

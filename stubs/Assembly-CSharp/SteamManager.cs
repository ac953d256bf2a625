// Stand-in for the game's SteamManager, which starts Steam and reports it (src reads Initialized by reflection).
// Plain: Initialized is true when the Steam stand-in's settings name a user (STEAM_STANDIN_USER, see
// stubs/Steamworks/SteamStandIn.cs); tests and tries may set it.
using System;

public class SteamManager
{
    public static bool Initialized { get; set; } = ulong.TryParse(Environment.GetEnvironmentVariable("STEAM_STANDIN_USER"), out ulong user) && user != 0;
}

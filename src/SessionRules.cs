using System;
using System.Linq;

namespace FateDiagnostics;

/// <summary>
/// Who may join or follow whom: sessions form only between characters in the same village.
/// </summary>
internal static class SessionRules
{
    internal static bool Village(string scene) => !string.IsNullOrEmpty(scene) && scene.StartsWith("Scene_Town", StringComparison.Ordinal);

    internal static bool JoinAllowed(string localScene, string peerScene) => Village(localScene) && localScene == peerScene;

    internal static bool DragFollower(bool ready, string scene) => ready && Village(scene);

    internal static bool DragRecipient(string member, string[] followers) => followers != null && followers.Contains(member);
}

using System;
using UnityEngine;

namespace FateDiagnostics;

/// <summary>
/// One teammate on the game's minimap: a plain sprite like the local player's own minimap icon, in
/// the class tint, where the teammate's frame stands. Only the sprite is copied, so no game script
/// moves it.
/// </summary>
internal sealed class RemoteMinimap : IDisposable
{
    private readonly Action<string> log;
    private SpriteRenderer marker;
    private Vector3 offset;
    private Quaternion turn;

    internal RemoteMinimap(Action<string> log) { this.log = log; }

    internal void Tick(Component localPlayer, bool visible, PlayerFrame frame, Color tint)
    {
        if (!visible || frame == null || !frame.Ready || !localPlayer)
        {
            if (marker) marker.gameObject.SetActive(false);
            return;
        }
        if (!marker)
        {
            var icon = NativeMember.Read(localPlayer, "minimapIcon") as SpriteRenderer;
            if (!icon) return;
            // The icon's offset and turn relative to its character are kept, turned by the
            // teammate's yaw.
            var inverse = Quaternion.Inverse(localPlayer.transform.rotation);
            offset = inverse * (icon.transform.position - localPlayer.transform.position);
            turn = inverse * icon.transform.rotation;
            marker = new GameObject("FateDiagnostics.TeammateMinimap") { layer = icon.gameObject.layer }.AddComponent<SpriteRenderer>();
            marker.transform.localScale = icon.transform.lossyScale;
            marker.sprite = icon.sprite; marker.sharedMaterial = icon.sharedMaterial;
            marker.sortingLayerID = icon.sortingLayerID; marker.sortingOrder = icon.sortingOrder;
            log("TEAMMATE_MINIMAP_CREATED icon=" + icon.name);
        }
        var yaw = Quaternion.Euler(0f, frame.Yaw, 0f);
        marker.transform.SetPositionAndRotation(new Vector3(frame.X, frame.Y, frame.Z) + yaw * offset, yaw * turn);
        marker.color = tint;
        if (!marker.gameObject.activeSelf) marker.gameObject.SetActive(true);
    }

    public void Dispose()
    {
        if (marker) UnityEngine.Object.Destroy(marker.gameObject);
        marker = null;
    }
}

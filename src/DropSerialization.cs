/*
 * DragPacket is a serializable record of scene, depth, spawn position, follower ids and gold
 * drops. DropAnnouncements queues ids in first-in-first-out order and ignores any id that is
 * already waiting.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FateDiagnostics {
[Serializable]
internal sealed class DragPacket {
    public string id, expedition, sourceScene, floor, seed;
    public string[] followers;
    public int campaign, realm, depth;
    public bool portal, hasSpawn;
    public float spawnX, spawnY, spawnZ;
    public DropPacket[] gold;
}

internal sealed class DropAnnouncements {
    private readonly System.Collections.Generic.Queue<string> queued = new();
    private readonly System.Collections.Generic.HashSet<string> pending = new();
    internal int Count => queued.Count;
    /// <summary>
    /// pending mirrors the queue, so a duplicate id is dropped until Complete dequeues it, after
    /// which it can be added again.
    /// </summary>
    internal void Add(string id) { if (pending.Add(id)) queued.Enqueue(id); }
    internal bool Peek(out string id) {
        if (queued.Count == 0) { id = null; return false; }
        id = queued.Peek(); return true;
    }
    internal void Complete() { if (queued.Count > 0) pending.Remove(queued.Dequeue()); }
    internal void Clear() { queued.Clear(); pending.Clear(); }
}
}

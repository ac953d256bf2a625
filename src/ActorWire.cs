/*
 * Serializable records describe actors (static definitions, per-frame states, snapshots, catalogs,
 * hits and revive requests). ActorCodec packs a snapshot into a versioned binary Base64 string and
 * reads it back in the same fixed field order. It also fingerprints one state, so a change a guest
 * could see changes the number. ActorReceipts turns away repeated tickets, and
 * ReviveRequest.Validate throws on a malformed request.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FateDiagnostics;

[Serializable]
internal sealed class ActorDefinition
{
    public string id, key, name, questOwner, questToken;
    public int kind, alignment, slot, level, rank;
    public bool unique, npc, spawn;
    public float[] position, rotation, scale;
}

[Serializable]
internal sealed class ActorState
{
    public string id;
    public float[] position, rotation;
    public float health, shrineSeconds;
    public int state;
    public bool dead;
    public AnimationPose animation;
}

[Serializable]
internal sealed class ActorSnapshot
{
    public WorldScope scope;
    public string generation;
    public long sequence;
    public ActorState[] actors;
}

[Serializable]
internal sealed class ActorCatalog
{
    public WorldScope scope;
    public string generation;
    public ActorDefinition[] actors;
}

[Serializable]
internal sealed class ActorHit
{
    public WorldScope scope;
    public string generation, target, ticket;
    public int amount, type;
    public bool critical, raw, respond;
}

[Serializable]
internal sealed class ReviveRequest
{
    public string caster, target, episode;
    public WorldScope scope;
    /// <summary>
    /// Throws IOException, the type the codec also uses for bad data. Caster and target must be 1
    /// to 128 characters, and episode must be a GUID in the 32-digit "N" form, with no hyphens or
    /// braces.
    /// </summary>
    internal void Validate(){if(string.IsNullOrEmpty(caster)||caster.Length>128||string.IsNullOrEmpty(target)||target.Length>128||!Guid.TryParseExact(episode,"N",out _)||scope==null)throw new IOException("Invalid revive request");}
}

/// <summary>
/// Same bounded de-duplication as SupportSpells.Remember: past 512 tickets the oldest is forgotten.
/// </summary>
internal sealed class ActorReceipts
{
    readonly HashSet<string> seen=new HashSet<string>();
    readonly Queue<string> order=new Queue<string>();
    /// <summary>
    /// An empty ticket or one already in the set returns false. When the 513th ticket arrives, the
    /// first one leaves the set and would be accepted again if it came later.
    /// </summary>
    internal bool Accept(string ticket){if(string.IsNullOrEmpty(ticket)||!seen.Add(ticket))return false;order.Enqueue(ticket);while(order.Count>512)seen.Remove(order.Dequeue());return true;}
}

/// <summary>
/// Binary form of ActorSnapshot: 64 states of at most 8 layers and 128 values each stay near
/// 206 KiB of Base64, inside WireMessage's 256 KiB.
/// </summary>
static class ActorCodec
{
    internal static string Encode(ActorSnapshot packet)
    {
        // The 64-actor cap here matches the limit Decode passes to MotionCodec.Count.
        if(packet?.scope==null||packet.actors==null||packet.actors.Length>64) throw new IOException("Invalid actor snapshot");
        using var raw=new MemoryStream(); using var w=new BinaryWriter(raw);
        // The write order here is the wire format, and Decode reads it back step for step. A
        // layout change must touch both methods and the version byte.
        w.Write((byte)1); MotionCodec.Text(w,packet.scope.scene,128); MotionCodec.Text(w,packet.scope.expedition,128); w.Write(packet.scope.campaign); w.Write(packet.scope.realm); w.Write(packet.scope.depth);
        MotionCodec.Text(w,packet.generation,128); w.Write(packet.sequence); w.Write(packet.actors.Length);
        foreach(var actor in packet.actors){ MotionCodec.Text(w,actor.id,128); MotionCodec.Vector(w,actor.position,3); MotionCodec.Vector(w,actor.rotation,4); MotionCodec.Vector(w,new[]{actor.health,actor.shrineSeconds},2); w.Write(actor.state); w.Write(actor.dead); MotionCodec.WriteAnimation(w,actor.animation); }
        return Convert.ToBase64String(raw.ToArray());
    }
    internal static ActorSnapshot Decode(string value)
    {
        // The limit applies to the Base64 text and is checked before any bytes are decoded.
        if(value==null||value.Length>256*1024) throw new IOException("Actor payload too large");
        using var raw=new MemoryStream(Convert.FromBase64String(value)); using var r=new BinaryReader(raw);
        if(r.ReadByte()!=1) throw new IOException("Actor version mismatch");
        var packet=new ActorSnapshot{scope=new WorldScope{scene=MotionCodec.Text(r,128),expedition=MotionCodec.Text(r,128),campaign=r.ReadInt32(),realm=r.ReadInt32(),depth=r.ReadInt32()},generation=MotionCodec.Text(r,128),sequence=r.ReadInt64()};
        packet.actors=new ActorState[MotionCodec.Count(r,64)];
        for(int i=0;i<packet.actors.Length;i++){ var actor=new ActorState{id=MotionCodec.Text(r,128),position=MotionCodec.Vector(r,3),rotation=MotionCodec.Vector(r,4)}; var vitals=MotionCodec.Vector(r,2); actor.health=vitals[0]; actor.shrineSeconds=vitals[1]; actor.state=r.ReadInt32(); actor.dead=r.ReadBoolean(); actor.animation=MotionCodec.ReadAnimation(r); packet.actors[i]=actor; }
        // Leftover bytes mean the payload does not match this layout, so the whole snapshot is
        // refused.
        if(raw.Position!=raw.Length) throw new IOException("Trailing actor data");
        return packet;
    }
    /// <summary>
    /// Fingerprint of what a guest sees of one actor, in MotionCodec.Activity's manner; the shrine
    /// timer counts in whole seconds, as its display does.
    /// </summary>
    internal static int Activity(ActorState state)
    {
        unchecked {
            // Each value folds in as hash*31+value and wraps on overflow. Floats count in
            // hundredths: a health of 1.5 adds 150, so a first Add gives 17*31+150 = 677.
            int hash=17;
            void Add(int value){ hash=hash*31+value; }
            void AddFloat(float value){ Add((int)Math.Round(value*100f)); }
            foreach(float value in state.position) AddFloat(value); foreach(float value in state.rotation) AddFloat(value);
            // Flooring makes 4.1 and 4.9 seconds both add 4, so the timer changes the fingerprint
            // once per whole second.
            AddFloat(state.health); Add((int)Math.Floor(state.shrineSeconds)); Add(state.state); Add(state.dead?1:0);
            var pose=state.animation; AddFloat(pose.speed);
            // A looping layer's time is left out, so its playback alone never changes the
            // fingerprint.
            foreach(var layer in pose.layers){ Add(layer.hash); AddFloat(layer.weight); if(!layer.loop) AddFloat(layer.time); }
            foreach(var value in pose.values){ Add(value.hash); Add(value.type); Add(value.integer); AddFloat(value.value); Add(value.flag?1:0); }
            return hash;
        }
    }
}

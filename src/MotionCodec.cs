/*
 * Serializes visual motion snapshots into a version-2 binary layout wrapped in Base64 and reads
 * them back under strict limits. Each snapshot holds actor animation poses plus effects within a
 * world scope. Count bounds every length prefix, Text writes UTF-8 byte counts ahead of the bytes,
 * and Number and Vector reject NaN, infinities and magnitudes above 100000. Decode rebuilds actors
 * inline in WriteAnimation's field order. Activity condenses a packet into an int hash of rounded
 * values.
 */
using System;
using System.IO;
using System.Text;

namespace FateDiagnostics;

static class MotionCodec
{
    /// <summary>
    /// A negative or above-max prefix throws before any array is allocated, so a corrupt count
    /// cannot force a large allocation.
    /// </summary>
    internal static int Count(BinaryReader r,int max) { int n=r.ReadInt32(); if(n<0||n>max) throw new IOException("Invalid motion count"); return n; }
    /// <summary>
    /// Null is written as an empty string, and max limits UTF-8 bytes, not characters, so 64
    /// three-byte characters exceed a limit of 128.
    /// </summary>
    internal static void Text(BinaryWriter w,string value,int max) { byte[] bytes=Encoding.UTF8.GetBytes(value??""); if(bytes.Length>max) throw new IOException("Motion string too long"); w.Write(bytes.Length); w.Write(bytes); }
    /// <summary>
    /// ReadBytes returns fewer bytes at end of stream instead of throwing, so the length check
    /// reports truncation.
    /// </summary>
    internal static string Text(BinaryReader r,int max) { int n=Count(r,max); byte[] bytes=r.ReadBytes(n); if(bytes.Length!=n) throw new EndOfStreamException(); return Encoding.UTF8.GetString(bytes); }
    static float Number(BinaryReader r) { float v=r.ReadSingle(); if(float.IsNaN(v)||float.IsInfinity(v)||Math.Abs(v)>100000) throw new IOException("Invalid motion number"); return v; }
    internal static void Vector(BinaryWriter w,float[] values,int length) { if(values==null||values.Length!=length) throw new IOException("Invalid motion vector"); foreach(float x in values) { if(float.IsNaN(x)||float.IsInfinity(x)||Math.Abs(x)>100000) throw new IOException("Invalid motion number"); w.Write(x); } }
    internal static float[] Vector(BinaryReader r,int length) { var values=new float[length]; for(int i=0;i<length;i++) values[i]=Number(r); return values; }
    internal static void WriteAnimation(BinaryWriter w,AnimationPose actor)
    {
        if(actor?.layers==null||actor.layers.Length>8||actor.values==null||actor.values.Length>128) throw new IOException("Invalid animation count");
        Vector(w,new[]{actor.speed},1); w.Write(actor.layers.Length);
        foreach(var layer in actor.layers){ w.Write(layer.hash); Vector(w,new[]{layer.time,layer.weight},2); w.Write(layer.loop); }
        w.Write(actor.values.Length);
        foreach(var value in actor.values){ w.Write(value.hash); w.Write(value.type); w.Write(value.integer); Vector(w,new[]{value.value},1); w.Write(value.flag); }
    }
    internal static AnimationPose ReadAnimation(BinaryReader r)
    {
        var actor=new AnimationPose{speed=Number(r),layers=new AnimationLayer[Count(r,8)]};
        for(int i=0;i<actor.layers.Length;i++) actor.layers[i]=new AnimationLayer{hash=r.ReadInt32(),time=Number(r),weight=Number(r),loop=r.ReadBoolean()};
        actor.values=new AnimationValue[Count(r,128)];
        for(int i=0;i<actor.values.Length;i++) actor.values[i]=new AnimationValue{hash=r.ReadInt32(),type=r.ReadInt32(),integer=r.ReadInt32(),value=Number(r),flag=r.ReadBoolean()};
        return actor;
    }
    internal static string Encode(VisualMotion packet)
    {
        // The limits mirror the decoder: at most 5 actors and 64 effects, and a null scope or
        // array throws before anything is written.
        if(packet?.scope==null||packet.actors==null||packet.actors.Length>5||packet.effects==null||packet.effects.Length>64) throw new IOException("Invalid motion packet");
        using var raw=new MemoryStream(); using var w=new BinaryWriter(raw);
        // Leading byte 2 is the version Decode checks; fields follow in a fixed untagged order, so
        // reader and writer must change together.
        w.Write((byte)2); Text(w,packet.scope.scene,128); Text(w,packet.scope.expedition,128); w.Write(packet.scope.campaign); w.Write(packet.scope.realm); w.Write(packet.scope.depth); w.Write(packet.actors.Length);
        // Actor floats get the same range check that Decode applies, so a packet that encodes
        // can be decoded.
        foreach(var actor in packet.actors) WriteAnimation(w,actor);
        w.Write(packet.effects.Length);
        // Null particles are written as zero systems, so they decode as an empty array rather than
        // null.
        foreach(var effect in packet.effects) { Text(w,effect.id,64); Text(w,effect.prefab,256); Vector(w,effect.position,3); Vector(w,effect.rotation,4); Vector(w,effect.scale,3); Vector(w,new[]{effect.duration},1); var systems=effect.particles??Array.Empty<ParticleConfig>(); if(systems.Length>128) throw new IOException("Too many particle systems"); w.Write(systems.Length); foreach(var particle in systems){ w.Write(particle.seed); w.Write(particle.loop); } }
        return Convert.ToBase64String(raw.ToArray());
    }
    internal static VisualMotion Decode(string value)
    {
        // The cap of 131072 Base64 characters is checked before decoding, which bounds the raw
        // buffer to about 96 KiB.
        if(value==null||value.Length>128*1024) throw new IOException("Motion payload too large");
        using var raw=new MemoryStream(Convert.FromBase64String(value)); using var r=new BinaryReader(raw);
        if(r.ReadByte()!=2) throw new IOException("Motion version mismatch");
        var packet=new VisualMotion{scope=new WorldScope{scene=Text(r,128),expedition=Text(r,128),campaign=r.ReadInt32(),realm=r.ReadInt32(),depth=r.ReadInt32()},actors=new AnimationPose[Count(r,5)]};
        for(int a=0;a<packet.actors.Length;a++){ var actor=new AnimationPose{speed=Number(r),layers=new AnimationLayer[Count(r,8)]}; for(int i=0;i<actor.layers.Length;i++) actor.layers[i]=new AnimationLayer{hash=r.ReadInt32(),time=Number(r),weight=Number(r),loop=r.ReadBoolean()}; actor.values=new AnimationValue[Count(r,128)]; for(int i=0;i<actor.values.Length;i++) actor.values[i]=new AnimationValue{hash=r.ReadInt32(),type=r.ReadInt32(),integer=r.ReadInt32(),value=Number(r),flag=r.ReadBoolean()}; packet.actors[a]=actor; }
        packet.effects=new EffectPose[Count(r,64)];
        for(int e=0;e<packet.effects.Length;e++) { var effect=new EffectPose{id=Text(r,64),prefab=Text(r,256),position=Vector(r,3),rotation=Vector(r,4),scale=Vector(r,3),duration=Number(r),particles=new ParticleConfig[Count(r,128)]}; for(int i=0;i<effect.particles.Length;i++) effect.particles[i]=new ParticleConfig{seed=r.ReadUInt32(),loop=r.ReadBoolean()}; packet.effects[e]=effect; }
        // Leftover bytes mean a mismatched layout, so the whole packet is rejected.
        if(raw.Position!=raw.Length) throw new IOException("Trailing motion data");
        return packet;
    }
    internal static int Activity(VisualMotion packet)
    {
        unchecked {
            int hash=17;
            // Starting from 17, Add(150) gives 17*31+150 = 677, and each later value folds in the
            // same way, so order matters.
            void Add(int value){ hash=hash*31+value; }
            // Floats are quantized to hundredths before hashing: 1.5 adds 150, and 1.501 also
            // rounds to 150.
            void AddFloat(float value){ Add((int)Math.Round(value*100f)); }
            // A looping layer's time is left out, so a cycling layer affects the hash only through
            // its hash and weight.
            foreach(var actor in packet.actors){ AddFloat(actor.speed); foreach(var layer in actor.layers){ Add(layer.hash); AddFloat(layer.weight); if(!layer.loop) AddFloat(layer.time); } foreach(var value in actor.values){ Add(value.hash); Add(value.type); Add(value.integer); AddFloat(value.value); Add(value.flag?1:0); } }
            // Effects contribute id, position, rotation and scale only; prefab, duration,
            // particles and the scope are never hashed.
            foreach(var effect in packet.effects){ Add(effect.id.GetHashCode()); foreach(float value in effect.position) AddFloat(value); foreach(float value in effect.rotation) AddFloat(value); foreach(float value in effect.scale) AddFloat(value); }
            Add(packet.effects.Length);
            return hash;
        }
    }
}

/*
 * Defines a length-prefixed binary framing for text messages, plus the serializable records that
 * travel inside those messages. WireMessage writes four UTF-8 fields in a fixed order, each as a
 * 32-bit byte count followed by the bytes. Read takes them back in the same order, with a size cap
 * on each field. Actions, poses, effects and sounds each carry an optional WorldScope, which
 * Matches compares field by field. WorldIdentity builds a text key from a rounded position and
 * yaw, and SpellVisualPolicy is a fixed allow-list of two script type names.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace FateDiagnostics;

internal sealed class WireMessage
{
    internal readonly string Kind;
    internal readonly string Data;
    internal readonly string Source;
    internal readonly string Recipient;
    internal WireMessage(string kind, string data, string source = "", string recipient = "")
    {
        Kind = kind;
        Data = data;
        Source = source;
        Recipient = recipient;
    }

    /// <summary>
    /// The check runs before anything is written, so a rejected field leaves no partial length
    /// prefix in the stream, and null is written as an empty string. The cap counts UTF-8 bytes,
    /// not characters: 20 two-byte characters make 40 bytes and exceed a cap of 32.
    /// </summary>
    internal static void WriteText(BinaryWriter writer, string value, int max)
    {
        var bytes = Encoding.UTF8.GetBytes(value ?? "");
        if (bytes.Length > max) throw new IOException("Message field too large");
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>
    /// Negative or oversized prefixes are rejected before any buffer is allocated. ReadBytes
    /// returns fewer bytes on a truncated stream instead of throwing, so the length comparison
    /// turns that case into EndOfStreamException.
    /// </summary>
    internal static string ReadText(BinaryReader reader, int max)
    {
        var length = reader.ReadInt32();
        if (length < 0 || length > max) throw new IOException("Invalid message length");
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException();
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Field order and caps must stay identical to Read: Kind, Data (up to 262144 bytes), Source,
    /// Recipient.
    /// </summary>
    internal void Write(BinaryWriter writer)
    {
        WriteText(writer, Kind, 32);
        WriteText(writer, Data, 262144);
        WriteText(writer, Source, 32);
        WriteText(writer, Recipient, 32);
    }

    internal static WireMessage Read(BinaryReader reader)
    {
        // C# evaluates constructor arguments left to right, which keeps these reads in the order
        // Write used.
        return new WireMessage(ReadText(reader, 32), ReadText(reader, 262144), ReadText(reader, 32), ReadText(reader, 32));
    }
}

[Serializable]
internal sealed class WorldScope
{
    public string scene;
    public string expedition;
    public int campaign;
    public int realm;
    public int depth;
    /// <summary>
    /// Equal only when all five fields match. A null other never matches, and two null strings in
    /// the same field compare equal.
    /// </summary>
    internal bool Matches(WorldScope? other)
    {
        return other != null && scene == other.scene && expedition == other.expedition
            && campaign == other.campaign && realm == other.realm && depth == other.depth;
    }
}

[Serializable]
internal sealed class ObjectAction
{
    public WorldScope? scope;
    public string key;
    public string claim;
    public string recipient;
    public string state;
    public bool success;
}

[Serializable]
internal sealed class VisualMotion
{
    public WorldScope? scope;
    public AnimationPose[] actors;
    public EffectPose[] effects;
}

[Serializable]
internal sealed class AnimationPose
{
    public AnimationLayer[] layers;
    public AnimationValue[] values;
    public float speed;
}

[Serializable]
internal sealed class AnimationLayer
{
    public int hash;
    public float time;
    public float weight;
    public bool loop;
}

[Serializable]
internal sealed class AnimationValue
{
    public int hash;
    public int type;
    public int integer;
    public float value;
    public bool flag;
}

[Serializable]
internal sealed class EffectPose
{
    public string id;
    public string prefab;
    public float[] position;
    public float[] rotation;
    public float[] scale;
    public float duration;
    public ParticleConfig[] particles;
}

[Serializable]
internal sealed class ParticleConfig
{
    public uint seed;
    public bool loop;
}

[Serializable]
internal sealed class SpellSound
{
    public WorldScope? scope;
    public string id;
    public int clip;
    public float[] position;
    public bool footstep;
    public float minVolume = 1f;
    public float maxVolume = 1f;
}

internal static class WorldIdentity
{
    /// <summary>
    /// Each value is scaled by 100 and rounded half away from zero, then formatted with the
    /// invariant culture so the text does not depend on locale. For example, ("Chest", "Box",
    /// 1.234, 0, -2.5, 90) gives Chest|Box|123,0,-250|9000.
    /// </summary>
    internal static string Key(string type, string name, float x, float y, float z, float yaw)
    {
        string Q(float value) => Math.Round(value * 100f, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return type + "|" + name + "|" + Q(x) + "," + Q(y) + "," + Q(z) + "|" + Q(yaw);
    }
}

internal static class SpellVisualPolicy
{
    /// <summary>
    /// Exact, case-sensitive comparison against two type names; any other value, including null, is
    /// refused.
    /// </summary>
    internal static bool AllowsScript(string type) => type == "RibbonBinder" || type == "ShakeChildren";
}

/*
 * Turns values into compact text payloads and defines the per-player state frame with its binary
 * wire form. PayloadCodec serializes to JSON, gzips the UTF-8 bytes and Base64-encodes them,
 * limiting both raw and packed sizes, and Decode reverses the chain. PlayerFrame is immutable.
 * Write and Read share one field order, and Read rejects bad lengths, ranges and state
 * combinations and allows at most four pets, one level deep.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace FateDiagnostics
{
    internal static class PayloadCodec
    {
        /// <summary>
        /// limit bounds the UTF-8 input and defaults to 2 MiB. The Base64 result must also fit in
        /// 256 KiB, which is about 192 KiB of compressed bytes, since Base64 turns three bytes into
        /// four characters.
        /// </summary>
        internal static string Pack(string value, int limit = 2 * 1024 * 1024)
        {
            var raw = Encoding.UTF8.GetBytes(value);
            if (raw.Length > limit) throw new IOException("Payload exceeds limit");
            using (var output = new MemoryStream())
            {
                // leaveOpen is true so that disposing the gzip stream flushes its final block
                // without closing output, which is read next.
                using (var gzip = new GZipStream(output, CompressionLevel.Fastest, true))
                    gzip.Write(raw, 0, raw.Length);
                var packed = Convert.ToBase64String(output.ToArray());
                if (Encoding.UTF8.GetByteCount(packed) > 2 * 128 * 1024) throw new IOException("Compressed payload exceeds envelope limit");
                return packed;
            }
        }
        internal static string Unpack(string value, int limit = 2 * 1024 * 1024)
        {
            using (var input = new MemoryStream(Convert.FromBase64String(value)))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                var chunk = new byte[4096]; int count;
                // Reads in 4 KiB chunks and checks the running total before each write, so an
                // oversized stream fails before it is fully buffered.
                while ((count = gzip.Read(chunk, 0, chunk.Length)) > 0)
                {
                    if (output.Length + count > limit) throw new IOException("Decompressed payload exceeds limit");
                    output.Write(chunk, 0, count);
                }
                return Encoding.UTF8.GetString(output.ToArray());
            }
        }
        /// <summary>
        /// Relies on DataContractJsonSerializer, so T must be a type it can serialize. The JSON
        /// then goes through Pack with its default limits.
        /// </summary>
        internal static string Encode<T>(T value)
        {
            using (var memory = new MemoryStream())
            {
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T)).WriteObject(memory, value);
                return Pack(Encoding.UTF8.GetString(memory.ToArray()));
            }
        }
        internal static T Decode<T>(string value)
        {
            using (var memory = new MemoryStream(Encoding.UTF8.GetBytes(Unpack(value))))
                return (T)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T))
                    .ReadObject(memory);
        }
    }

    internal sealed class PlayerFrame
    {
        /// <summary>
        /// Standing is stored as true only when the frame is ready, standing and not downed. A null
        /// pet array and a null downedId both become empty.
        /// </summary>
        internal PlayerFrame(bool ready, string scene, int campaign, int realm, int depth,
            float x, float y, float z, float yaw, bool moving, PlayerFrame[] pets = null,
            int difficulty = -1, bool downed = false, bool standing = true, string downedId = "")
        {
            Ready = ready; Scene = scene; Campaign = campaign; Realm = realm; Depth = depth;
            Difficulty = difficulty;
            X = x; Y = y; Z = z; Yaw = yaw; Moving = moving; Downed = downed;
            DownedId = downedId ?? ""; Standing = ready && standing && !downed;
            Pets = pets ?? Array.Empty<PlayerFrame>();
        }
        internal readonly bool Ready, Moving, Downed, Standing;
        internal readonly string Scene, DownedId;
        internal readonly PlayerFrame[] Pets;
        internal readonly int Campaign;
        internal readonly int Realm, Depth, Difficulty;
        internal readonly float X, Y, Z, Yaw;
        /// <summary>
        /// The field order must match Read exactly. The scene is written as an Int32 length
        /// followed by the raw bytes, because BinaryWriter.Write(byte[]) writes no length of its
        /// own. The 16 GUID bytes follow only when downed, so DownedId must then be a 32-digit hex
        /// GUID or ParseExact throws.
        /// </summary>
        internal void Write(BinaryWriter writer)
        {
            var scene = Encoding.UTF8.GetBytes(Scene ?? "");
            if (scene.Length > 128) throw new IOException("Scene identifier too long");
            writer.Write(Ready); writer.Write(scene.Length); writer.Write(scene);
            writer.Write(Campaign); writer.Write(Realm); writer.Write(Depth);
            writer.Write(Difficulty);
            writer.Write(X); writer.Write(Y); writer.Write(Z); writer.Write(Yaw);
            writer.Write(Moving); writer.Write(Downed); writer.Write(Standing);
            if (Downed) writer.Write(Guid.ParseExact(DownedId, "N").ToByteArray());
            // Pets are written as full frames with no pets of their own, at most four of them.
            if (Pets.Length > 4) throw new IOException("Too many visual pets");
            writer.Write(Pets.Length);
            foreach (var pet in Pets)
            {
                if (pet.Pets.Length != 0) throw new IOException("Nested pets not supported");
                pet.Write(writer);
            }
        }
        internal static PlayerFrame Read(BinaryReader reader) { return Read(reader, false); }
        /// <summary>
        /// isPet tightens the rules: a pet may not be downed and must have zero pets, which limits
        /// nesting to one level.
        /// </summary>
        private static PlayerFrame Read(BinaryReader reader, bool isPet)
        {
            var ready = reader.ReadBoolean();
            var length = reader.ReadInt32();
            if (length < 0 || length > 128) throw new IOException("Invalid scene identifier length");
            var bytes = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // short read is turned into an exception here.
            if (bytes.Length != length) throw new EndOfStreamException();
            var scene = Encoding.UTF8.GetString(bytes);
            var campaign = reader.ReadInt32();
            var realm = reader.ReadInt32(); var depth = reader.ReadInt32();
            var difficulty = reader.ReadInt32();
            if (difficulty < -1 || difficulty > 4) throw new IOException("Invalid character difficulty");
            var x = reader.ReadSingle(); var y = reader.ReadSingle();
            var z = reader.ReadSingle(); var yaw = reader.ReadSingle();
            foreach (var value in new[] { x, y, z, yaw })
                if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 1000000f) throw new IOException("Invalid position value");
            var moving = reader.ReadBoolean(); var downed = reader.ReadBoolean();
            var standing = reader.ReadBoolean();
            // Rejects combinations the constructor cannot produce: a downed frame must be ready
            // and not standing, and a standing frame must be ready.
            if ((downed && (!ready || standing)) || (standing && !ready) || (isPet && downed))
                throw new IOException("Invalid incapacitation state");
            // new Guid(bytes) reverses ToByteArray, so the id comes back as the same N-format
            // string that Write parsed.
            var downedId = downed ? new Guid(reader.ReadBytes(16)).ToString("N") : "";
            var petCount = reader.ReadInt32();
            if (petCount < 0 || petCount > 4 || (isPet && petCount != 0)) throw new IOException("Invalid pet count");
            var pets = new PlayerFrame[petCount];
            for (var index = 0; index < petCount; index++) pets[index] = Read(reader, true);
            return new PlayerFrame(ready, scene, campaign, realm, depth, x, y, z, yaw,
                moving, pets, difficulty, downed, standing, downedId);
        }
        /// <summary>
        /// A not-ready frame at the origin with no pets. Standing is passed as true, but because
        /// Ready is false, Standing ends up false.
        /// </summary>
        internal static readonly PlayerFrame Unavailable = new PlayerFrame(
            false, "", 0, 0, 0, 0, 0, 0, 0, false, null, -1, false, true, "");
    }
}

/*
 * Hooks the game's audio manager and a set of gameplay methods through Harmony. Sounds played
 * while a locally owned action runs are sent to peers as "spell-sound" messages, and received
 * messages are replayed at their recorded positions. Prefixes on gameplay methods install a static
 * context holding a position and world/footstep flags, and finalizers restore the previous one so
 * nested calls unwind. Audio prefixes read that context and send only the outermost clip call. A
 * replay counter marks sounds this class plays itself so they are not sent back out.
 * SteamLobbyCode turns a lobby id into a base-36 join code with a mod-97 check and parses it back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace FateDiagnostics;

/// <summary>Shares locally caused game sounds with peers and replays sounds received from them.</summary>
internal sealed class SpellAudio {
    /// <summary>
    /// All static patches and helpers reach instance state through this field; the constructor sets
    /// it, so the most recently built instance is the one used.
    /// </summary>
    private static SpellAudio current;
    private readonly LoopbackSession network;
    private readonly Func<WorldScope> scope;
    private readonly Func<object, bool> local;
    private readonly Action<string> log;
    private readonly Type audioType;
    private readonly Type clipType;
    private readonly System.Reflection.MethodInfo play;
    private readonly System.Reflection.MethodInfo playVolume;
    private WorldScope audioScope;
    /// <summary>
    /// Non-null while a patched method attributed to the local player is running; BeforeAudio sends
    /// nothing without it.
    /// </summary>
    private Context context;
    /// <summary>
    /// Nesting depth of patched audio calls, so a clip method that calls another patched clip
    /// method sends only once.
    /// </summary>
    private int audioDepth;
    /// <summary>
    /// Above zero while this class plays a sound itself; every hook returns early so replayed
    /// sounds are not sent again.
    /// </summary>
    private int replay;
    /// <summary>
    /// Ids of received sounds already played in the current audioScope, used to drop duplicates.
    /// </summary>
    private readonly HashSet<string> played = new HashSet<string>();
    private sealed class Context {
        internal Vector3 position;
        internal bool world;
        internal bool footstep;
    }
    /// <summary>
    /// True only while a local context is active and no replay is running.
    /// </summary>
    internal static bool OwnedContext => current != null && current.context != null && current.replay == 0;
    /// <summary>
    /// Plays the MaleDeath clip at the actor under a temporary context without raising replay, so
    /// BeforeAudio sends it to peers; the previous context is restored even if the call throws.
    /// </summary>
    internal static void PlayDowned(Component actor) {
        SpellAudio active = current;
        if (active == null || !actor) return;
        Context previous = active.context;
        try {
            active.context = new Context { position = actor.transform.position };
            object audio = AccessTools.Property(active.audioType, "Instance").GetValue(null, null);
            active.play.Invoke(audio, new object[] { Enum.Parse(active.clipType, "MaleDeath"), actor.transform.position });
        } catch (Exception error) { active.log("DOWNED_SOUND_FAILED " + error.GetBaseException().Message); } finally { active.context = previous; }
    }
    /// <summary>Inventory cursor arrival in either menu direction, using the client's existing item-selection clips.</summary>
    internal static void PlaySelection(bool self) {
        SpellAudio active = current;
        if (active == null) return;
        // Raising replay keeps this purely local: BeforeAudio skips it. self picks LeatherDrop,
        // otherwise LeatherGet.
        active.replay++;
        try {
            object audio = AccessTools.Property(active.audioType, "Instance").GetValue(null, null);
            AccessTools.Method(active.audioType, "PlayAudioClip", new[] { active.clipType, typeof(bool) })
                .Invoke(audio, new object[] { Enum.Parse(active.clipType, self ? "LeatherDrop" : "LeatherGet"), true });
        } catch (Exception error) { active.log("SELECTION_SOUND_FAILED " + error.GetBaseException().Message); } finally { active.replay--; }
    }
    private static object Read(object target, string name) {
        return NativeMember.Read(target, name);
    }
    /// <summary>
    /// Throws if any named game type is missing or either Single lookup finds zero or several
    /// matching overloads, so a mismatched game build fails here rather than during play.
    /// </summary>
    internal SpellAudio(Harmony harmony, System.Reflection.Assembly game, LoopbackSession network, Func<WorldScope> scope, Func<object, bool> local, Action<string> log) {
        current = this;
        this.network = network; this.scope = scope; this.local = local; this.log = log;
        audioType = game.GetType("Tableflip.AudioManager", true);
        // The (clip, Vector3) overload; its first parameter type becomes clipType, which every
        // later filter compares against.
        play = audioType.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Single(m => m.Name == "PlayAudioClipOnLocation" && m.GetParameters().Length == 2 && m.GetParameters()[1].ParameterType == typeof(Vector3));
        clipType = play.GetParameters()[0].ParameterType;
        // Four-parameter overload, used on receive to replay footsteps with their min and max
        // volume.
        playVolume = audioType.GetMethods().Single(m => m.Name == "PlayAudioClip" && m.GetParameters().Length == 4 &&
            m.GetParameters()[0].ParameterType == clipType && m.GetParameters()[1].ParameterType == typeof(Vector3));
        // Both step handlers get Begin, which sets footstep for method name OnStep.
        foreach (string player in new[] { "Tableflip.Player", "Tableflip.PartyMember" })
            harmony.Patch(AccessTools.Method(game.GetType(player, true), "OnStep"), prefix: new HarmonyMethod(typeof(SpellAudio), nameof(Begin)),
                finalizer: new HarmonyMethod(typeof(SpellAudio), nameof(End)));
        string[] roots = {
            "Tableflip.Character.PerformAttack", "Tableflip.Character.Blocked", "Tableflip.Character.RollAttack", "Tableflip.Character.ModifyHP",
            "Tableflip.Character.Cast", "Tableflip.Character.CompleteSpell", "Tableflip.Character.CastingVFX", "Tableflip.Character.SpawnImpactVfxForSpell",
            "Tableflip.Character.ApplyInstantEffect", "Tableflip.Character.AddEffect", "Tableflip.SpellProjectile.Setup", "Tableflip.SpellProjectile.PerformImpact",
            "Tableflip.SpellArea.Setup", "Tableflip.Spell.StartCast"
        };
        foreach (string entry in roots) {
            // Each entry splits at its last dot, e.g. "Tableflip.SpellProjectile.Setup" gives type
            // "Tableflip.SpellProjectile" and method "Setup"; every overload declared on that type
            // is patched.
            int split = entry.LastIndexOf('.');
            Type type = game.GetType(entry.Substring(0, split), true);
            foreach (System.Reflection.MethodInfo method in type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)
                .Where(m => m.DeclaringType == type && m.Name == entry.Substring(split + 1))) {
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(SpellAudio), nameof(Begin)), finalizer: new HarmonyMethod(typeof(SpellAudio), nameof(End)));
            }
        }
        // Every public overload of these four play methods whose first parameter is the clip gets
        // the depth-tracking send hooks.
        foreach (System.Reflection.MethodInfo method in audioType.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Where(m =>
                (m.Name == "PlayAudioClip" || m.Name == "PlayAudioClipOnLocation" || m.Name == "PlayAudioClipPrio" || m.Name == "ForcePlayAudioClip") &&
                m.GetParameters().Length != 0 && m.GetParameters()[0].ParameterType == clipType)) {
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(SpellAudio), nameof(BeforeAudio)),
                finalizer: new HarmonyMethod(typeof(SpellAudio), nameof(AfterAudio)));
        }
        foreach (string entry in new[] { "Tableflip.ContainerDestroyable", "Tableflip.ContainerInteractable", "Tableflip.FountainInteractable", "Tableflip.MagicAnvilInteractable", "Tableflip.ShrineOfLearningInteractable", "Tableflip.FateStatueInteractable", "Tableflip.ItemSelectionUI" })
            PatchWorldAudio(harmony, game.GetType(entry, true));
        log("SPELL_AUDIO_HOOKS installed local cast/impact/effect contexts; replay guarded");
    }
    private static void PatchWorldAudio(Harmony harmony, Type type) {
        // Methods without a body are skipped. Nested types are searched too, and BeginWorld
        // reaches their enclosing component through the <>4__this field.
        foreach (System.Reflection.MethodInfo method in type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)
                .Where(m => m.GetMethodBody() != null && (m.Name == "Destroyed" || m.Name == "Interact" || m.Name == "OnUsed" || m.Name == "OnEnchantClick" || m.Name.StartsWith("<Interact>", StringComparison.Ordinal))))
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(SpellAudio), nameof(BeginWorld)), finalizer: new HarmonyMethod(typeof(SpellAudio), nameof(End)));
        foreach (Type nested in type.GetNestedTypes(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)) PatchWorldAudio(harmony, nested);
    }
    /// <summary>
    /// The prior context goes into __state for End to restore. Nothing is set during replay, under
    /// a remote presentation, or without a shared scope.
    /// </summary>
    private static void BeginWorld(object __instance, ref Context __state) {
        __state = current.context;
        if (current.replay != 0 || SharedWorld.RemotePresentation || current.scope() == null) return;
        Component source = __instance as Component ?? Read(__instance, "<>4__this") as Component;
        if (source) {
            // Item selection has no world position of its own, so the player character's position
            // is used.
            if (source.GetType().FullName == "Tableflip.ItemSelectionUI") source = AccessTools.Field(NativeTypes.Get("Tableflip.Player"), "PlayerChar").GetValue(null) as Component;
            if (source) current.context = new Context { position = source.transform.position, world = true };
        }
    }
    /// <summary>
    /// The caster is found per method: Setup uses its first argument's caster, and five-argument
    /// AddEffect uses its third argument. ApplyInstantEffect uses the first argument's source or
    /// the instance. Any other method uses the instance's data.caster, else its caster, else the
    /// instance itself.
    /// </summary>
    private static void Begin(object __instance, object[] __args, System.Reflection.MethodBase __originalMethod, ref Context __state) {
        __state = current.context;
        try {
            if (current.replay != 0) return;
            object caster;
            string method = __originalMethod.Name;
            if (method == "Setup" && __args.Length != 0) caster = Read(__args[0], "caster");
            else if (method == "AddEffect" && __args.Length == 5) caster = __args[2];
            else if (method == "ApplyInstantEffect" && __args.Length != 0) caster = Read(__args[0], "source") ?? __instance;
            else { object data = Read(__instance, "data"); caster = data != null ? Read(data, "caster") : Read(__instance, "caster") ?? __instance; }
            if (!current.local(caster) || current.scope() == null) return;
            Component source = __instance as Component;
            // The Unity bool check also rejects destroyed components; the fallback position is the
            // origin.
            Vector3 position = source != null && source ? source.transform.position : Vector3.zero;
            // For impact effects, a Vector3 third argument is the impact point and replaces the
            // actor position.
            if (method == "SpawnImpactVfxForSpell" && __args.Length > 2 && __args[2] is Vector3 point) position = point;
            current.context = new Context { position = position, footstep = method == "OnStep" };
        } catch (Exception error) { current.log("SPELL_AUDIO_CONTEXT_FAILED " + error.GetBaseException().Message); }
    }
    /// <summary>
    /// Finalizers restore the context captured by the matching prefix, so nested patched methods
    /// unwind correctly; the exception is returned unchanged.
    /// </summary>
    private static Exception End(Exception __exception, Context __state) { current.context = __state; return __exception; }
    /// <summary>
    /// __state keeps the depth before the increment so AfterAudio restores it even when the clip
    /// call throws. Only the outermost call with a context and a non-zero clip value sends.
    /// </summary>
    private static void BeforeAudio(object[] __args, ref int __state) {
        __state = current.audioDepth++;
        try {
            if (__state != 0 || current.replay != 0 || current.context == null || Convert.ToInt32(__args[0]) == 0) return;
            // World interactions skip these interface clicks so only their world sounds are
            // shared.
            if (current.context.world && new[] { "ButtonBasic", "NavigationTick", "ButtonBack" }.Contains(__args[0].ToString())) return;
            WorldScope shared = current.scope(); if (shared == null) return;
            Vector3 position = current.context.position;
            // The first Vector3 argument of the play call wins over the context position.
            foreach (object value in __args) if (value is Vector3 emitted) { position = emitted; break; }
            SpellSound sound = new SpellSound { scope = shared, id = Guid.NewGuid().ToString("N"), clip = Convert.ToInt32(__args[0]),
                position = new[] { position.x, position.y, position.z } };
            if (current.context.footstep) {
                float[] volumes = __args.OfType<float>().ToArray(); sound.footstep = true;
                // The first two float arguments become min and max, clamped so 0 ≤ min ≤ max ≤ 1;
                // e.g. 1.4 and 0.2 give min 1 and max Clamp(0.2, 1, 1) = 1.
                if (volumes.Length >= 2) { sound.minVolume = Mathf.Clamp01(volumes[0]); sound.maxVolume = Mathf.Clamp(volumes[1], sound.minVolume, 1); }
            }
            current.network.Send(new WireMessage("spell-sound", PayloadCodec.Encode(sound), "", ""));
        } catch (Exception error) { current.log("SPELL_AUDIO_SEND_FAILED " + error.GetBaseException().Message); }
    }
    private static Exception AfterAudio(Exception __exception, int __state) { current.audioDepth = __state; return __exception; }
    /// <summary>
    /// Returns false for other message kinds and true once a spell-sound is handled or ignored.
    /// Malformed payloads throw InvalidOperationException.
    /// </summary>
    internal bool Receive(WireMessage message) {
        if (message.Kind != "spell-sound") return false;
        SpellSound sound = PayloadCodec.Decode<SpellSound>(message.Data); WorldScope shared = scope();
        if (shared == null || sound?.scope == null || !shared.Matches(sound.scope)) return true;
        // A new scope starts a fresh duplicate set.
        if (audioScope == null || !audioScope.Matches(shared)) { played.Clear(); audioScope = shared; }
        // Rejects an id not in 32-hex "N" form, a position not of three finite values within
        // ±100000, or a clip number the game enum does not define.
        if (!Guid.TryParseExact(sound.id, "N", out _) || sound.position == null || sound.position.Length != 3 ||
                sound.position.Any(v => float.IsNaN(v) || float.IsInfinity(v) || Math.Abs(v) > 100000f) || !Enum.IsDefined(clipType, sound.clip))
            throw new InvalidOperationException("Invalid spell sound");
        if (sound.footstep && (float.IsNaN(sound.minVolume) || float.IsInfinity(sound.minVolume) ||
                float.IsNaN(sound.maxVolume) || float.IsInfinity(sound.maxVolume)))
            throw new InvalidOperationException("Invalid footstep volume");
        // A repeated id is dropped. Past 4096 entries the set is cleared but keeps the current id.
        if (!played.Add(sound.id)) return true; if (played.Count > 4096) { played.Clear(); played.Add(sound.id); }
        object audio = AccessTools.Property(audioType, "Instance").GetValue(null, null);
        // The random state is restored afterwards so replaying a peer's sound leaves the local
        // random sequence as it was.
        UnityEngine.Random.State random = UnityEngine.Random.state;
        replay++;
        try {
            Vector3 source = new Vector3(sound.position[0], sound.position[1], sound.position[2]);
            // Volumes are clamped again on receipt to the same 0 ≤ min ≤ max ≤ 1 rule.
            if (sound.footstep) playVolume.Invoke(audio, new object[] { Enum.ToObject(clipType, sound.clip), source, Mathf.Clamp01(sound.minVolume), Mathf.Clamp(sound.maxVolume, Mathf.Clamp01(sound.minVolume), 1) });
            else play.Invoke(audio, new object[] { Enum.ToObject(clipType, sound.clip), source });
        } finally { replay--; UnityEngine.Random.state = random; }
        return true;
    }
}

/// <summary>Readable, checksummed join code for a Steam lobby id.</summary>
internal static class SteamLobbyCode {
    /// <summary>
    /// Base-36 alphabet; a character's index is its digit value.
    /// </summary>
    private const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    internal static string Encode(ulong lobby) {
        if (lobby == 0) return "";
        // Digits are prepended most significant first. E.g. lobby 100 = 2·36 + 28 gives "2S", and
        // 100 % 97 = 3 gives "FATE-2S-03". Zero encodes as an empty string.
        StringBuilder body = new StringBuilder(); for (ulong value = lobby; value > 0; value /= 36) body.Insert(0, Digits[(int)(value % 36)]);
        return "FATE-" + body + "-" + (lobby % 97).ToString("D2");
    }
    internal static ulong Decode(string code) {
        string[] parts = (code ?? "").Trim().ToUpperInvariant().Split('-');
        // Thirteen base-36 digits are enough for any ulong.
        if (parts.Length != 3 || parts[0] != "FATE" || parts[1].Length is <1 or >13 || parts[2].Length != 2)
            throw new IOException("Enter the complete FATE lobby code");
        // Checked arithmetic throws OverflowException for a body too large for a ulong.
        ulong value = 0; foreach (char c in parts[1]) { int digit = Digits.IndexOf(c); if (digit < 0) throw new IOException("Invalid lobby code"); checked { value = value * 36UL + (ulong)digit; } }
        // Re-encoding must reproduce the input, so leading zeros fail: "FATE-02S-03" decodes to
        // 100 but encodes as "FATE-2S-03".
        if (value == 0 || !int.TryParse(parts[2], out int check) || (long)(value % 97) != check || Encode(value) != string.Join("-", parts)) throw new IOException("Lobby code checksum is incorrect");
        return value;
    }
}

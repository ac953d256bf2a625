/*
 * Captures local combat visuals (spell effects, casting effects, monster-summon bursts and actor
 * animator poses), exchanges them with peers over a loopback session, and rebuilds the remote ones
 * as visual-only objects. Harmony postfixes installed by the constructor feed game objects into a
 * table of tracked local effects. Tick samples those effects and up to five actors' animators
 * every 0.1 seconds, and sends a "visual-motion" message when activity changes or a second has
 * passed. Receive validates and applies incoming messages, storing per-member packets and revision
 * counters that ApplyAnimations reads. All remote state is dropped whenever the shared world scope
 * disappears or changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using DataPath = System.IO.Path;

[assembly: System.Reflection.AssemblyVersion("0.20.6.0")]
namespace FateDiagnostics
{
    /// <summary>
    /// The constructor writes itself into the static current, and every static patch callback works
    /// through that instance, so the newest instance receives all hook traffic.
    /// </summary>
    internal sealed class CombatVisuals
    {
        /// <summary>
        /// A local effect being broadcast: the transform that is sampled, a random 32-hex-digit id
        /// that stays fixed for the effect's life so peers can match updates, the cleaned prefab
        /// name, and the per-particle-system seed and loop flags, captured once.
        /// </summary>
        private sealed class Tracked { internal Component source; internal string id, prefab; internal ParticleConfig[] particles; }
        /// <summary>
        /// Latest packet from one member, a revision bumped on every motion receipt for that
        /// member, and the revision last applied; ApplyAnimations does nothing while the two are
        /// equal.
        /// </summary>
        private sealed class RemoteMotion { internal VisualMotion packet; internal long revision, applied; }
        private static CombatVisuals current;
        private readonly LoopbackSession network; private readonly Func<WorldScope> scope; private readonly Func<IReadOnlyList<Component>> actors; private readonly Action<string> log;
        /// <summary>
        /// Keyed by GameObject instance id, so repeated hook calls for the same object are ignored;
        /// Track stops adding at 64 entries.
        /// </summary>
        private readonly Dictionary<int, Tracked> localEffects = new Dictionary<int, Tracked>();
        /// <summary>
        /// Keyed by "source:effectId", so ids from different senders never collide and a sender's
        /// entries can be found by prefix.
        /// </summary>
        private readonly Dictionary<string, GameObject> remoteEffects = new Dictionary<string, GameObject>();
        /// <summary>
        /// Creates the member entry on first use. A null id falls back to the session's context
        /// peer, then to "host"; for example, Motion(null) with no context peer returns the "host"
        /// entry.
        /// </summary>
        private RemoteMotion Motion(string id) { id = id ?? network.ContextPeer ?? "host"; RemoteMotion value; if (!receivedByMember.TryGetValue(id, out value)) { value = new RemoteMotion(); receivedByMember[id] = value; } return value; }
        /// <summary>
        /// Reads and writes the packet of the entry that Motion(null) resolves, not necessarily the
        /// entry of the message being handled.
        /// </summary>
        private VisualMotion received { get { return Motion(null).packet; } set { Motion(null).packet = value; } }
        private static object Read(object target, string name) { return NativeMember.Read(target, name); }
        /// <summary>
        /// Case-insensitive, so a sender's prefab name matches regardless of letter case.
        /// </summary>
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// World positions that remote effects glide toward each frame in Tick, rather than jumping
        /// to them on receipt.
        /// </summary>
        private readonly Dictionary<string, Vector3> targets = new Dictionary<string, Vector3>();
        /// <summary>
        /// Prefab names already found missing, so each is logged once; Clear does not empty it, so
        /// a missing name stays skipped for this instance's lifetime.
        /// </summary>
        private readonly HashSet<string> missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Received one-shot effects still alive, capped at 64 in Receive.
        /// </summary>
        private readonly List<GameObject> oneShots = new List<GameObject>();
        /// <summary>
        /// Per-actor caches keyed by the actor component's instance id, so Capture avoids searching
        /// for the animator and re-reading its parameter list on every sample.
        /// </summary>
        private readonly Dictionary<int, Animator> sourceAnimators = new Dictionary<int, Animator>();
        private readonly Dictionary<int, AnimatorControllerParameter[]> sourceParameters = new Dictionary<int, AnimatorControllerParameter[]>();
        private readonly Dictionary<int, int> sourceControllers = new Dictionary<int, int>();
        internal string Status { get; private set; } = "Combat visuals: awaiting connection";
        private bool prefabsReady; private WorldScope lastScope; private float nextSend, lastSent, nextMetrics; private int lastActivity;
        /// <summary>
        /// Timing sums and counts, averaged into a log line and reset every 15 seconds.
        /// </summary>
        private double captureMilliseconds, encodeMilliseconds, decodeMilliseconds; private int captures, encodes, decodes;
        private readonly Stopwatch timer = new Stopwatch();
        /// <summary>
        /// Counts every motion packet received; Clear copies it into appliedRevision.
        /// </summary>
        private long revision; private long appliedRevision;
        private readonly Dictionary<string, RemoteMotion> receivedByMember = new Dictionary<string, RemoteMotion>();
        /// <summary>
        /// Hooks are installed once here. The spell setup types are looked up with throwOnError, so
        /// an absent type stops construction instead of being skipped.
        /// </summary>
        internal CombatVisuals(Harmony harmony, Assembly game, LoopbackSession network, Func<WorldScope> scope, Func<IReadOnlyList<Component>> actors, Action<string> log)
        {
            current = this; this.network = network; this.scope = scope; this.actors = actors; this.log = log;
            foreach (string name in new[] { "Tableflip.SpellProjectile", "Tableflip.SpellArea", "Tableflip.Spell" }) harmony.Patch(AccessTools.Method(game.GetType(name, true), "Setup"), postfix: new HarmonyMethod(typeof(CombatVisuals), "SpellSetup"));
            harmony.Patch(AccessTools.Method(game.GetType("Tableflip.Character"), "CastingVFX"), postfix: new HarmonyMethod(typeof(CombatVisuals), "Casting"));
            harmony.Patch(AccessTools.Method(game.GetType("Tableflip.SpellVfxAutoDestroy"), "SetLifeTime"), postfix: new HarmonyMethod(typeof(CombatVisuals), "TimedVisual"));
            foreach (string name in new[] { "Tableflip.SpellVfxAutoDestroy", "Tableflip.SpellArea" }) harmony.Patch(AccessTools.Method(game.GetType(name), "DestroySelf"), postfix: new HarmonyMethod(typeof(CombatVisuals), "EndVisual"));
            harmony.Patch(AccessTools.Method(game.GetType("Tableflip.Character"), "AddPSEffect"), postfix: new HarmonyMethod(typeof(CombatVisuals), "PersistentEffect"));
            foreach (string desired in new[] { "Tableflip.LevelGenerator.SpawnMonster", "Tableflip.Town.SpawnMonsterInTown" })
            {
                // Splits at the last dot; for "A.B.M" the owner type is "A.B" and the method is
                // "M".
                int split = desired.LastIndexOf('.'); Type owner = game.GetType(desired.Substring(0, split), true);
                // Only overloads declared on that type with a return value are patched, because
                // SummonBurst reads the spawned monster from __result.
                foreach (MethodInfo method in owner.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.DeclaringType == owner && m.Name == desired.Substring(split + 1) && m.ReturnType != typeof(void))) harmony.Patch(method, postfix: new HarmonyMethod(typeof(CombatVisuals), "SummonBurst"));
            }
            log("COMBAT_VISUAL_HOOKS installed spell projectile/area/buff/casting/impact");
        }
        /// <summary>
        /// Strips the seven-character "(Clone)" suffix Unity appends to instantiated objects, e.g.
        /// "Bolt(Clone)" becomes "Bolt"; null gives an empty string.
        /// </summary>
        private static string PrefabName(string name) { return name == null ? "" : name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - 7).TrimEnd() : name; }
        /// <summary>
        /// Reference comparison against the current local actors, so a caster counts as local only
        /// if it is exactly one of those components.
        /// </summary>
        internal bool IsLocal(object caster) { foreach (Component actor in actors()) if ((object)actor == caster) return true; return false; }
        private void Track(Component source, string prefab)
        {
            // Destroyed sources, already-tracked objects and a full table (64) are ignored.
            if (!source || localEffects.ContainsKey(source.gameObject.GetInstanceID()) || localEffects.Count >= 64) return;
            // At most 128 particle systems are recorded, in hierarchy order; Create applies them
            // by index, so the receiver's instance must have the same count.
            var particleConfig = source.GetComponentsInChildren<ParticleSystem>(true).Take(128).Select(ps => new ParticleConfig { seed = ps.randomSeed, loop = ps.main.loop }).ToArray();
            localEffects[source.gameObject.GetInstanceID()] = new Tracked { source = source.transform, id = Guid.NewGuid().ToString("N"), prefab = PrefabName(prefab), particles = particleConfig };
        }
        /// <summary>
        /// Postfix on the spell setup methods; only spells cast by a local actor are tracked.
        /// </summary>
        private static void SpellSetup(object __instance, object[] __args)
        {
            try
            {
                if (current.scope() == null || !(__instance is Component source) || !source || current.localEffects.Count >= 64) return;
                object caster = __args.Length != 0 ? Read(__args[0], "caster") : null;
                // The caster is taken from the first argument, then from the spell's data object,
                // then from the spell itself.
                if (caster == null) { object data = Read(source, "data"); caster = data == null ? Read(source, "caster") : Read(data, "caster"); }
                if (!current.IsLocal(caster)) return;
                string prefab = PrefabName(source.gameObject.name); current.Track(source, prefab); current.log("LOCAL_SPELL_VISUAL prefab=" + prefab);
            }
            catch (Exception error) { current.log("SPELL_CAPTURE_FAILED " + error.GetBaseException().Message); }
        }
        /// <summary>
        /// Runs only while SpellAudio.OwnedContext is set; the requested lifetime is only logged,
        /// and the game's own destroy call ends tracking through EndVisual.
        /// </summary>
        private static void TimedVisual(object __instance, object[] __args)
        {
            try
            {
                if (!SpellAudio.OwnedContext || current.scope() == null || !(__instance is Component source) || !source) return;
                current.Track(source, source.gameObject.name);
                current.log("LOCAL_TIMED_SPELL_VISUAL prefab=" + PrefabName(source.name) + " requested-life=" + __args[0] + " lifecycle=native");
            }
            catch (Exception error) { current.log("TIMED_VISUAL_FAILED " + error.GetBaseException().Message); }
        }
        /// <summary>
        /// Stops broadcasting an effect as soon as the game destroys it, instead of waiting for
        /// Tick to notice the destroyed source.
        /// </summary>
        private static void EndVisual(object __instance) { if (__instance is Component c && c) current.localEffects.Remove(c.gameObject.GetInstanceID()); }
        /// <summary>
        /// Matches the cast prefab name (first argument) against the names of the actor's particle
        /// systems and their ancestors below the actor, and tracks each match. With no match it
        /// sends a one-shot instead.
        /// </summary>
        private static void Casting(object __instance, object[] __args)
        {
            try
            {
                if (current.scope() == null || !current.IsLocal(__instance) || !(__instance is Component actor)) return;
                string prefab = Convert.ToString(__args[0]); bool tracked = false;
                foreach (ParticleSystem ps in actor.GetComponentsInChildren<ParticleSystem>(true))
                    for (Transform item = ps.transform; item && item != actor.transform; item = item.parent)
                        if (PrefabName(item.name).Equals(prefab, StringComparison.OrdinalIgnoreCase)) { current.Track(item, item.name); tracked = true; break; }
                // Spawned one metre above the actor for castTimer seconds, clamped to 0.2 to 10; a
                // null castTimer gives 1 second, and 15 gives 10.
                if (!tracked) current.OneShot(prefab, actor.transform.position + Vector3.up, actor.transform.rotation, Mathf.Clamp(Convert.ToSingle(Read(actor, "castTimer") ?? 1f), .2f, 10f));
            }
            catch (Exception error) { current.log("CAST_VISUAL_FAILED " + error.GetBaseException().Message); }
        }
        private static void PersistentEffect(object __instance, object[] __args)
        {
            // Accepts the effect when the target actor or the effect's source is local, then
            // re-scans the actor's effect children rather than using the argument itself.
            try { if (current.scope() == null || __args.Length == 0 || !(current.IsLocal(__instance) || current.IsLocal(Read(__args[0], "source")))) return; current.TrackEffectChildren(__instance); }
            catch (Exception error) { current.log("PERSISTENT_VISUAL_FAILED " + error.GetBaseException().Message); }
        }
        /// <summary>
        /// Also called every send tick for each local actor, so persistent effects added by other
        /// paths are still picked up.
        /// </summary>
        private void TrackEffectChildren(object actor)
        {
            if (!(Read(actor, "effectChildren") is System.Collections.IEnumerable items)) return;
            foreach (object item in items) if (item is GameObject go && go) Track(go.transform, go.name);
        }
        private static void SummonBurst(object __result)
        {
            try
            {
                // Like TimedVisual, gated on SpellAudio.OwnedContext; the burst is a two-second
                // one-shot at the spawned monster's position.
                if (!SpellAudio.OwnedContext || current.scope() == null || !(__result is Component monster) || !monster) return;
                current.OneShot("PS_summonMonster", monster.transform.position, Quaternion.identity, 2);
            }
            catch (Exception error) { current.log("SUMMON_BURST_FAILED " + error.GetBaseException().Message); }
        }
        /// <summary>
        /// One-shots are never tracked: a single "visual-once" packet with its own random id
        /// carries the duration, and receivers destroy the object after that time.
        /// </summary>
        private void OneShot(string prefab, Vector3 position, Quaternion rotation, float seconds)
        {
            if (string.IsNullOrEmpty(prefab)) return;
            var effect = Pose(Guid.NewGuid().ToString("N"), prefab, position, rotation, Vector3.one); effect.duration = seconds;
            var packet = new VisualMotion { scope = scope(), actors = Array.Empty<AnimationPose>(), effects = new[] { effect } };
            network.Send(new WireMessage("visual-once", MotionCodec.Encode(packet), "", ""));
        }
        /// <summary>
        /// Three-second burst; does nothing when there is no instance or no shared scope.
        /// </summary>
        internal static void WorldBurst(string prefab, Vector3 position) { if (current?.scope() != null) current.OneShot(prefab, position, Quaternion.identity, 3); }
        private static float[] Vec(Vector3 v) { return new[] { v.x, v.y, v.z }; }
        /// <summary>
        /// Rotation is packed x, y, z, w, the order in which Receive and Create rebuild the
        /// quaternion.
        /// </summary>
        private static EffectPose Pose(string id, string prefab, Vector3 p, Quaternion r, Vector3 s) { return new EffectPose { id = id, prefab = prefab, position = Vec(p), rotation = new[] { r.x, r.y, r.z, r.w }, scale = Vec(s) }; }
        internal AnimationPose Capture(Component actor) { return Capture(actor, false); }

        internal AnimationPose CaptureWorld(Component actor) { return Capture(actor, true); }

        /// <summary>
        /// Missing actors or animators yield an empty pose with speed 1, so the packet's actor
        /// slots keep their positions.
        /// </summary>
        private AnimationPose Capture(Component actor, bool compact)
        {
            if (!actor) return new AnimationPose { layers = Array.Empty<AnimationLayer>(), values = Array.Empty<AnimationValue>(), speed = 1 };
            int identity = actor.GetInstanceID(); Animator animator;
            // The cached animator is refreshed when it has been destroyed.
            if (!sourceAnimators.TryGetValue(identity, out animator) || !animator)
            {
                animator = actor.GetComponentInChildren<Animator>();
                sourceAnimators[identity] = animator;
            }
            if (!animator || !animator.runtimeAnimatorController) return new AnimationPose { layers = Array.Empty<AnimationLayer>(), values = Array.Empty<AnimationValue>(), speed = 1 };
            var layers = new List<AnimationLayer>();
            // Up to 8 layers. During a transition the next state is reported, so the receiver
            // moves toward the destination state.
            for (int layer = 0; layer < Math.Min(animator.layerCount, 8); layer++) { AnimatorStateInfo s = animator.IsInTransition(layer) ? animator.GetNextAnimatorStateInfo(layer) : animator.GetCurrentAnimatorStateInfo(layer); layers.Add(new AnimationLayer { hash = s.fullPathHash, time = s.normalizedTime, weight = animator.GetLayerWeight(layer), loop = s.loop }); }
            var values = new List<AnimationValue>();
            int controller = animator.runtimeAnimatorController.GetInstanceID(); int cachedController;
            // The parameter list is re-read only when the actor's controller instance changes, and
            // limited to 128 entries to match Validate.
            if (!sourceControllers.TryGetValue(identity, out cachedController) || cachedController != controller) { sourceControllers[identity] = controller; sourceParameters[identity] = animator.parameters.Take(128).ToArray(); }
            foreach (AnimatorControllerParameter parameter in sourceParameters[identity])
            {
                // CaptureWorld keeps only these movement and state parameters.
                if (compact && parameter.name != "IsWalking" && parameter.name != "IsRunning" && parameter.name != "IsAttacking" && parameter.name != "IsDead" && parameter.name != "IsCasting" && parameter.name != "SpeedMove" && parameter.name != "MoveX" && parameter.name != "MoveZ" && parameter.name != "Speed") continue;
                AnimationValue value = new AnimationValue { hash = parameter.nameHash, type = (int)parameter.type };
                if (parameter.type == AnimatorControllerParameterType.Float) value.value = animator.GetFloat(parameter.nameHash);
                else if (parameter.type == AnimatorControllerParameterType.Int) value.integer = animator.GetInteger(parameter.nameHash);
                else if (parameter.type == AnimatorControllerParameterType.Bool) value.flag = animator.GetBool(parameter.nameHash);
                else continue;
                values.Add(value);
            }
            return new AnimationPose { layers = layers.ToArray(), values = values.ToArray(), speed = animator.speed };
        }
        /// <summary>
        /// Per-frame update: scope check, smoothing of remote effects, then a 10 Hz capture and
        /// send.
        /// </summary>
        internal void Tick()
        {
            WorldScope sharedScope = scope();
            if (sharedScope == null) { Clear(); lastScope = null; return; }
            // A null or changed scope drops every remote and cached object, so visuals from
            // another scene never linger.
            if (lastScope == null || !lastScope.Matches(sharedScope)) { Clear(); lastScope = sharedScope; }
            foreach (KeyValuePair<string, Vector3> target in targets)
                if (remoteEffects.TryGetValue(target.Key, out GameObject visual) && visual)
                    visual.transform.position = Vector3.Lerp(visual.transform.position, target.Value, 1 - Mathf.Exp(-20 * Time.unscaledDeltaTime));
            if (Time.realtimeSinceStartup < nextSend) return; nextSend = Time.realtimeSinceStartup + .1f;
            timer.Restart();
            // Scans the local actors' effect children again on every send.
            foreach (Component actor in actors()) if (actor) TrackEffectChildren(actor);
            var effects = new List<EffectPose>();
            foreach (KeyValuePair<int, Tracked> pair in localEffects.ToArray())
            {
                Tracked tracked = pair.Value;
                // Sources that were destroyed without EndVisual running are pruned here.
                if (!tracked.source) { localEffects.Remove(pair.Key); continue; }
                var t = tracked.source.transform; var pose = Pose(tracked.id, tracked.prefab, t.position, t.rotation, t.lossyScale);
                pose.particles = tracked.particles;
                effects.Add(pose);
            }
            // Actor order is significant: ApplyAnimations gives the first pose to the avatar and
            // the rest to pets in order.
            var packet = new VisualMotion { scope = sharedScope, actors = actors().Take(5).Select(Capture).ToArray(), effects = effects.ToArray() };
            captureMilliseconds += timer.Elapsed.TotalMilliseconds; captures++;
            int activity = MotionCodec.Activity(packet);
            // Sends when the activity value changes, or at least once a second so peers recover
            // from a lost packet.
            if (activity != lastActivity || Time.realtimeSinceStartup - lastSent >= 1f)
            {
                timer.Restart();
                string wire = MotionCodec.Encode(packet);
                encodeMilliseconds += timer.Elapsed.TotalMilliseconds; encodes++;
                network.Send(new WireMessage("visual-motion", wire, "", ""));
                lastActivity = activity;
                lastSent = Time.realtimeSinceStartup;
            }
            // Averages are divided by at least 1 so zero encodes or decodes do not divide by zero.
            if (Time.realtimeSinceStartup >= nextMetrics && captures > 0)
            {
                nextMetrics = Time.realtimeSinceStartup + 15;
                log("VISUAL_TIMING capture-ms=" + (captureMilliseconds / captures).ToString("F3") + " encode-ms=" + (encodeMilliseconds / Math.Max(encodes, 1)).ToString("F3") + " decode-ms=" + (decodeMilliseconds / Math.Max(decodes, 1)).ToString("F3") + " captures=" + captures + " packets=" + encodes);
                captureMilliseconds = encodeMilliseconds = decodeMilliseconds = 0; captures = encodes = decodes = 0;
            }
        }

        internal void ApplyAnimations(string member, VisualAvatar avatar, IReadOnlyList<VisualAvatar> pets)
        {
            var motion = Motion(member); var packet = motion.packet;
            // Skips when nothing is stored or no new packet has arrived since the last apply.
            if (avatar == null || packet == null || motion.applied == motion.revision) return;
            WorldScope sharedScope = scope();
            if (sharedScope == null || !sharedScope.Matches(packet.scope)) return;
            if (packet.actors.Length > 0) avatar.ApplyPose(packet.actors[0]);
            // Pets beyond the received pose count are left unchanged, and extra poses are ignored.
            for (int i = 0; i < pets.Count && i + 1 < packet.actors.Length; i++) pets[i].ApplyPose(packet.actors[i + 1]);
            motion.applied = motion.revision;
        }
        /// <summary>
        /// Returns true for either visual kind even when the packet is dropped for a scope
        /// mismatch; Validate throws on malformed data, and that exception reaches the caller.
        /// </summary>
        internal bool Receive(WireMessage message)
        {
            if (message.Kind != "visual-motion" && message.Kind != "visual-once") return false;
            timer.Restart();
            VisualMotion packet = MotionCodec.Decode(message.Data);
            decodeMilliseconds += timer.Elapsed.TotalMilliseconds; decodes++;
            WorldScope sharedScope = scope();
            if (sharedScope == null || packet?.scope == null || !sharedScope.Matches(packet.scope)) return true;
            Validate(packet);
            if (message.Kind == "visual-once")
            {
                foreach (EffectPose pose in packet.effects)
                {
                    GameObject visual = Create(pose);
                    if (!visual) continue;
                    // Dead one-shots are pruned before the cap is checked; at 64 live ones the new
                    // object is destroyed at once.
                    oneShots.RemoveAll(obj => !obj);
                    if (oneShots.Count >= 64) UnityEngine.Object.Destroy(visual);
                    else { oneShots.Add(visual); UnityEngine.Object.Destroy(visual, Mathf.Clamp(pose.duration, .2f, 10)); }
                }
                return true;
            }
            received = packet;
            // The per-sender counter and the overall counter both advance on every motion packet.
            Motion(message.Source).revision++; revision++;
            var live = new HashSet<string>();
            foreach (EffectPose pose in packet.effects)
            {
                // Every effect in this packet is recorded as live, so the loop below can remove
                // this sender's effects that were not listed.
                string key = message.Source + ":" + pose.id; live.Add(key);
                // Objects are created only for new or destroyed keys; existing ones just get new
                // targets, rotation and scale.
                if (!remoteEffects.TryGetValue(key, out GameObject visual) || !visual) { visual = Create(pose); if (!visual) continue; remoteEffects[key] = visual; }
                targets[key] = new Vector3(pose.position[0], pose.position[1], pose.position[2]);
                visual.transform.rotation = new Quaternion(pose.rotation[0], pose.rotation[1], pose.rotation[2], pose.rotation[3]);
                visual.transform.localScale = new Vector3(pose.scale[0], pose.scale[1], pose.scale[2]);
            }
            // Effects a sender stops reporting are destroyed; other senders' entries are left
            // alone.
            foreach (string key in remoteEffects.Keys.ToArray())
                if (key.StartsWith(message.Source + ":", StringComparison.Ordinal) && !live.Contains(key)) { if (remoteEffects[key]) UnityEngine.Object.Destroy(remoteEffects[key]); remoteEffects.Remove(key); targets.Remove(key); }
            Status = "Combat poses synced | spell visuals: " + remoteEffects.Count;
            return true;
        }
        /// <summary>
        /// Builds the name lookup from the game's database singleton: particle and spell prefab
        /// lists, then each spell's projectile and impact prefabs, with later entries overwriting
        /// earlier ones of the same name.
        /// </summary>
        private void RefreshPrefabs()
        {
            object database = AccessTools.Property(NativeTypes.Get("Tableflip.FateDB"), "Instance").GetValue(null, null);
            foreach (string field in new[] { "particlePrefabs", "spellPrefabs" }) if (Read(database, field) is System.Collections.IEnumerable items) foreach (object item in items) if (item is GameObject go && go) prefabs[go.name] = go;
            if (Read(database, "allSpells") is System.Collections.IEnumerable spells) foreach (object spell in spells) foreach (string field in new[] { "particleProjectilePrefab", "particleImpactPrefab" }) if (Read(spell, field) is GameObject value && value) prefabs[value.name] = value;
            // Also registers each "PS_" name without its prefix, so "PS_summonMonster" is also
            // found as "summonMonster".
            foreach (var item in prefabs.ToArray()) if (item.Key.StartsWith("PS_", StringComparison.OrdinalIgnoreCase)) prefabs[item.Key.Substring(3)] = item.Value;
            prefabsReady = true;
        }
        private GameObject Create(EffectPose pose)
        {
            // The lookup is built only once per instance, on the first effect created.
            if (missing.Contains(pose.prefab)) return null; if (!prefabsReady) RefreshPrefabs();
            prefabs.TryGetValue(pose.prefab, out GameObject prefab);
            if (!prefab) { if (missing.Add(pose.prefab)) log("REMOTE_SPELL_ASSET_MISSING " + pose.prefab); return null; }
            // The copy is made under an inactive root, so its scripts do not start before they are
            // stripped below.
            var root = new GameObject("Fate.RemoteSpellVisual"); root.SetActive(false);
            try
            {
                var visual = UnityEngine.Object.Instantiate(prefab, root.transform, false);
                visual.transform.localPosition = Vector3.zero; visual.transform.localRotation = Quaternion.identity; visual.transform.localScale = Vector3.one;
                // Removes every component except transforms, renderers, mesh filters, particle
                // systems, animators, lights and scripts that SpellVisualPolicy allows.
                foreach (Component component in visual.GetComponentsInChildren<Component>(true))
                {
                    if (component && !(component is Transform) && !(component is Renderer) && !(component is MeshFilter)
                        && !(component is ParticleSystem) && !(component is Animator) && !(component is Light)
                        && !SpellVisualPolicy.AllowsScript(component.GetType().FullName))
                        UnityEngine.Object.DestroyImmediate(component);
                }
                // Animation events and root motion could call into game code or move the object,
                // so both are turned off.
                foreach (var animator in visual.GetComponentsInChildren<Animator>(true)) { animator.fireEvents = false; animator.applyRootMotion = false; }
                var systems = visual.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < systems.Length; i++)
                {
                    // Collision and trigger modules are disabled, and the stop action is cleared
                    // so the copy stays alive after playback.
                    var ps = systems[i]; var collision = ps.collision; collision.enabled = false; var trigger = ps.trigger; trigger.enabled = false; var main = ps.main; main.stopAction = ParticleSystemStopAction.None;
                    // The sender's loop and seed settings apply only when the particle system
                    // counts match; a seed of 0 leaves the prefab's seed.
                    if (pose.particles != null && pose.particles.Length == systems.Length) { main.loop = pose.particles[i].loop; if (pose.particles[i].seed != 0) ps.randomSeed = pose.particles[i].seed; }
                }
                // Final check: any remaining disallowed script, collider or rigidbody aborts the
                // creation.
                foreach (var component in visual.GetComponentsInChildren<Component>(true))
                    if ((component is MonoBehaviour && !SpellVisualPolicy.AllowsScript(component.GetType().FullName))
                        || component is Collider || component is Rigidbody)
                        throw new InvalidOperationException("Gameplay component survived spell visual filtering");
                // The world pose goes on the root, with the copy at identity beneath it, and only
                // then is the root activated.
                root.transform.position = new Vector3(pose.position[0], pose.position[1], pose.position[2]); root.transform.rotation = new Quaternion(pose.rotation[0], pose.rotation[1], pose.rotation[2], pose.rotation[3]); root.transform.localScale = new Vector3(pose.scale[0], pose.scale[1], pose.scale[2]); root.SetActive(true);
                log("REMOTE_SPELL_VISUAL_CREATED prefab=" + pose.prefab + " gameplay-scripts=0 colliders=0 audited-visual-helpers=allowed");
                return root;
            }
            catch { UnityEngine.Object.Destroy(root); throw; }
        }
        /// <summary>
        /// Throws when the array is null, its length is outside min to max, or any value is NaN,
        /// infinite, or larger than 100000 in magnitude.
        /// </summary>
        private static void Numbers(float[] values, int min, int max) { if (values == null || values.Length < min || values.Length > max || values.Any(x => float.IsNaN(x) || float.IsInfinity(x) || Math.Abs(x) > 100000)) throw new InvalidOperationException("Invalid visual numeric values"); }
        private static void Validate(VisualMotion packet)
        {
            // The limits match the sender's caps: 5 actors, 8 layers, 128 parameters, 64 effects,
            // 128 particle entries.
            if (packet.actors == null || packet.actors.Length > 5 || packet.effects == null || packet.effects.Length > 64) throw new InvalidOperationException("Invalid combat visual count");
            foreach (AnimationPose actor in packet.actors) { if (actor?.layers == null || actor.layers.Length > 8 || actor.values == null || actor.values.Length > 128 || float.IsNaN(actor.speed) || float.IsInfinity(actor.speed)) throw new InvalidOperationException("Invalid animator pose"); foreach (var layer in actor.layers) { if (layer == null) throw new InvalidOperationException("Invalid animation layer"); Numbers(new[] { layer.time, layer.weight }, 2, 2); } foreach (var value in actor.values) { if (value == null) throw new InvalidOperationException("Invalid animation parameter"); Numbers(new[] { value.value }, 1, 1); } }
            // Effect ids must be 32-digit hex GUIDs, as produced by Track and OneShot.
            foreach (EffectPose pose in packet.effects) { if (pose == null || !Guid.TryParseExact(pose.id, "N", out _) || string.IsNullOrEmpty(pose.prefab) || pose.prefab.Length > 256) throw new InvalidOperationException("Invalid spell identity"); Numbers(pose.position, 3, 3); Numbers(pose.rotation, 4, 4); Numbers(pose.scale, 3, 3); Numbers(new[] { pose.duration }, 1, 1); if (pose.particles != null && (pose.particles.Length > 128 || pose.particles.Any(p => p == null))) throw new InvalidOperationException("Invalid particle configuration"); }
        }
        /// <summary>
        /// Removes a departed member's packet and every remote effect keyed with that member's
        /// prefix.
        /// </summary>
        internal void RemoveMember(string member)
        {
            receivedByMember.Remove(member);
            foreach (string key in remoteEffects.Keys.Where(key => key.StartsWith(member + ":", StringComparison.Ordinal)).ToArray()) { if (remoteEffects[key]) UnityEngine.Object.Destroy(remoteEffects[key]); remoteEffects.Remove(key); targets.Remove(key); }
        }

        private void Clear()
        {
            foreach (GameObject visual in remoteEffects.Values) if (visual) UnityEngine.Object.Destroy(visual);
            foreach (GameObject visual in oneShots) if (visual) UnityEngine.Object.Destroy(visual);
            oneShots.Clear();
            remoteEffects.Clear(); targets.Clear(); localEffects.Clear(); receivedByMember.Clear(); sourceAnimators.Clear(); sourceParameters.Clear(); sourceControllers.Clear();
            // A lastSent of -10 makes the next sampled packet go out regardless of activity, since
            // any current time is at least one second later.
            lastSent = -10; appliedRevision = revision;
            Status = "Combat visuals: waiting for same shared scene";
        }
    }
}

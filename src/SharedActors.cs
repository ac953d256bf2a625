/*
 * Keeps a game's NPCs and dungeon enemies in step across a networked party by patching the game's
 * actor code at runtime with Harmony prefixes. Whichever member is the authority for the active
 * scope lists its actors once a second in a catalog and sends position, health, AI state and
 * animation snapshots every 0.2 seconds. Other members bind those ids to their own copies, blend
 * those copies toward the received state and send their hits to the authority instead of applying
 * them. Every reset goes through Clear, which runs when the scope, authority or catalog generation
 * changes. Clear drops all bindings and restores the locally changed animator and pathing flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FateDiagnostics
{
    internal sealed class SharedActors
    {
        /// <summary>
        /// The most recently constructed instance; the static Harmony prefixes reach instance state
        /// only through this field, so while it is null every patched method runs unchanged.
        /// </summary>
        static SharedActors current;
        /// <summary>
        /// Bindings keyed by the catalog id ("n0", "e3" and so on); together with byInstance it
        /// indexes the same Binding objects, and Add is the only place that fills both.
        /// </summary>
        readonly Dictionary<string, Binding> bindings = new Dictionary<string, Binding>();
        /// <summary>
        /// The same bindings keyed by Unity instance id, so patched methods that receive only a
        /// component can find the binding.
        /// </summary>
        readonly Dictionary<int, Binding> byInstance = new Dictionary<int, Binding>();
        /// <summary>
        /// Keys and ids already logged as ambiguous or unbindable, so each is logged once until
        /// Clear empties the set.
        /// </summary>
        readonly HashSet<string> missing = new HashSet<string>();
        /// <summary>
        /// Replaced with a fresh instance on every Clear; a guest hit whose ticket it does not
        /// accept is dropped.
        /// </summary>
        ActorReceipts receipts = new ActorReceipts();
        readonly LoopbackSession network;
        readonly Func<WorldScope> scope;
        readonly Func<Component> player;
        readonly Func<object, bool> localActor;
        readonly Func<Component, AnimationPose> capture;
        readonly Action<string> log;
        readonly Type characterType;
        readonly Type monsterType;
        readonly Type npcType;
        readonly Type damageType;
        readonly Type levelType;
        readonly FieldInfo hp;
        readonly FieldInfo ai;
        readonly FieldInfo master;
        readonly FieldInfo path;
        readonly FieldInfo animatorField;
        readonly FieldInfo vitalsField;
        readonly FieldInfo deadField;
        readonly FieldInfo colliderField;
        readonly FieldInfo minimapField;
        readonly MethodInfo applyDamage;
        readonly MethodInfo rawDamage;
        /// <summary>
        /// The scope the current bindings belong to; null after Clear until Tick or Receive adopts
        /// the active scope.
        /// </summary>
        WorldScope indexed;
        /// <summary>
        /// The authority member id seen when indexed was set; if the network later reports a
        /// different one, the next Tick or Receive resets everything.
        /// </summary>
        string authority;
        /// <summary>
        /// Random "N"-format Guid that tags a catalog and its snapshots; the authority makes a new
        /// one on every reset, and joiners copy it from the catalog.
        /// </summary>
        string generation;
        /// <summary>
        /// Snapshot counter, incremented before each send, so the first snapshot after a reset
        /// carries 1 and passes the joiner's initial lastSequence of -1.
        /// </summary>
        long sequence;
        float nextCatalog;
        float nextSend;
        float nextMetrics;
        /// <summary>
        /// End of the current one-second hit budget window; hitCount counts SendHit calls inside
        /// it.
        /// </summary>
        float hitWindow;
        /// <summary>
        /// Round-robin position into the binding array for the extra snapshot slots in Tick; it
        /// grows without bound and is reduced with modulo at use.
        /// </summary>
        int cursor;
        int hitCount;
        int sent;
        int received;
        int accepted;
        /// <summary>
        /// False until the first Catalog after a reset; enemies found on later passes are flagged
        /// spawn so joiners create them if they have no match.
        /// </summary>
        bool firstCatalog;
        internal string Status { get; private set; } = "NPC/enemies: awaiting connection";
        internal string Generation => generation;

        /// <summary>
        /// Returns the catalog id of a bound enemy, or null for unknown actors and for NPC
        /// bindings.
        /// </summary>
        internal string EnemyId(Component actor) {
            Binding info;
            return actor != null && byInstance.TryGetValue(actor.GetInstanceID(), out info) && !info.definition.npc ? info.definition.id : null;
        }

        /// <summary>
        /// Reverse of EnemyId: returns the bound component for an enemy id, or null when the id is
        /// unknown or names an NPC.
        /// </summary>
        internal Component EnemyById(string id) {
            Binding info;
            return id != null && bindings.TryGetValue(id, out info) && !info.definition.npc ? info.actor : null;
        }

        /// <summary>
        /// Raised on the authority after a guest's hit has been applied to the bound enemy.
        /// </summary>
        internal event Action<Component> GuestAttack;

        static object Read(object value, string field) => NativeMember.Read(value, field);
        /// <summary>
        /// Takes the shared session and the callbacks that supply the active scope, the local
        /// player, the test for a locally controlled actor, pose capture and logging, then installs
        /// the Harmony prefixes.
        /// </summary>
        internal SharedActors(
            Harmony harmony, Assembly game, LoopbackSession network,
            Func<WorldScope> scope, Func<Component> player, Func<object, bool> localActor,
            Func<Component, AnimationPose> capture, Action<string> log)
        {
            // Set before any patching so the prefixes see this instance as soon as they can fire.
            current = this;
            this.network = network;
            this.scope = scope;
            this.player = player;
            this.localActor = localActor;
            this.capture = capture;
            this.log = log;
            // The type lookups pass true, so a missing game type throws here rather than leaving a
            // null type behind.
            characterType = game.GetType("Tableflip.Character", true);
            monsterType = game.GetType("Tableflip.Monster", true);
            npcType = game.GetType("Tableflip.NPC", true);
            levelType = game.GetType("Tableflip.LevelGenerator", true);
            hp = AccessTools.Field(characterType, "hp");
            ai = AccessTools.Field(characterType, "eAIState");
            master = AccessTools.Field(characterType, "masterCharacter");
            minimapField = AccessTools.Field(characterType, "minimapIcon");
            path = AccessTools.Field(characterType, "path");
            animatorField = AccessTools.Field(characterType, "animator");
            vitalsField = AccessTools.Field(characterType, "myVitals");
            colliderField = AccessTools.Field(characterType, "myCollider");
            Type vitalsType = game.GetType("Tableflip.CharacterVitals", true);
            deadField = AccessTools.Field(vitalsType, "m_isDead");
            applyDamage = AccessTools.Method(vitalsType, "ApplyDamage");
            // The first parameter of the vitals ApplyDamage method is the damage object; its type
            // is reused both to validate guest hit types and to build damage objects in Receive
            // and ApplyHealth.
            damageType = applyDamage?.GetParameters()[0].ParameterType;
            // Single throws unless exactly one instance overload named ApplyDamage has three
            // parameters with a float second; BeforeRawDamage reads its arguments as source,
            // amount and respond flag.
            rawDamage = characterType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(m => m.Name == "ApplyDamage" && m.GetParameters().Length == 3
                    && m.GetParameters()[1].ParameterType == typeof(float));
            // Any member that could not be resolved stops construction with
            // MissingMemberException, so no prefix is installed against a partial set of members.
            if (new[] { hp, ai, master, path, animatorField, vitalsField,
                deadField, colliderField, minimapField }.Any(f => f == null)
                || damageType == null || applyDamage == null || rawDamage == null)
                throw new MissingMemberException("Actor contract changed");
            // Character.Update and NPC.UpdateAI share one prefix that cancels them for replicas,
            // so local AI and movement never fight the received state.
            harmony.Patch(AccessTools.Method(characterType, "Update"),
                prefix: new HarmonyMethod(typeof(SharedActors), nameof(BeforeUpdate)));
            harmony.Patch(AccessTools.Method(npcType, "UpdateAI"),
                prefix: new HarmonyMethod(typeof(SharedActors), nameof(BeforeUpdate)));
            harmony.Patch(applyDamage,
                prefix: new HarmonyMethod(typeof(SharedActors), nameof(BeforeVitalsDamage)));
            harmony.Patch(rawDamage,
                prefix: new HarmonyMethod(typeof(SharedActors), nameof(BeforeRawDamage)));
            // Patches each Die method declared directly on the character, monster or vitals type;
            // inherited overrides are not patched twice because of the DeclaringType filter.
            foreach (Type type in new[] { characterType, monsterType, vitalsType })
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(m => m.DeclaringType == type && m.Name == "Die"))
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(SharedActors), nameof(BeforeDeath)));
            log("SHARED_ACTOR_HOOKS installed NPC/enemy movement, vitals, death and guest hit routing");
        }

        /// <summary>
        /// True only when a scope is indexed and the network names this member as the authority for
        /// its scene, campaign, realm and depth.
        /// </summary>
        internal bool Authority => indexed != null &&
            network.Authority(indexed.scene, indexed.campaign, indexed.realm, indexed.depth) == network.MemberId;

        /// <summary>
        /// Audio belongs to the authority's own, non-replica bindings; a destroyed component fails
        /// the Unity null check and returns false.
        /// </summary>
        internal bool OwnsAudio(object actor) => Authority
            && actor is Component component && component != null && byInstance.TryGetValue(component.GetInstanceID(), out Binding binding)
            && !binding.replica;

        string AuthorityId(WorldScope active) => network.Authority(
            active.scene, active.campaign, active.realm, active.depth);

        /// <summary>
        /// A replica is a bound, replica-flagged component seen while connected and not authority;
        /// the out binding is only meaningful when this returns true.
        /// </summary>
        bool Replica(object value, out Binding binding)
        {
            binding = null;
            return !Authority && network.IsConnected && value is Component component
                && component && byInstance.TryGetValue(component.GetInstanceID(), out binding)
                && binding.replica && indexed != null;
        }

        /// <summary>
        /// Harmony skips the original when a prefix returns false: updates pause everywhere while a
        /// floor entry is pending and stay off for replica actors.
        /// </summary>
        static bool BeforeUpdate(object __instance) =>
            !Plugin.FloorEntryPending && (current == null
            || !current.Replica(__instance, out _));

        /// <summary>
        /// The animator's GameObject must carry a character component that is bound as a replica; a
        /// destroyed animator returns false.
        /// </summary>
        internal bool IsReplicaAnimator(Animator animator) =>
            animator && Replica(animator.GetComponent(characterType), out _);

        /// <summary>
        /// Fills a floor-arrival packet on the sending side with every enemy in the level's active
        /// character list. Ids are "arrival" plus list index, and slot records that index. States
        /// are cut into chunks of 64, and each chunk is encoded as its own snapshot with a fresh
        /// generation and sequence 1. For example, 150 enemies give chunks of 64, 64 and 22 states.
        /// </summary>
        internal void CaptureArrival(FloorArrival packet, WorldScope active)
        {
            List<ActorDefinition> definitions = new List<ActorDefinition>();
            List<ActorState> states = new List<ActorState>();
            List<Component> actors = DungeonActors();
            for (int index = 0; index < actors.Count; index++)
                if (Enemy(actors[index]))
                {
                    Component actor = actors[index];
                    Vector3 position = actor.transform.position;
                    Quaternion rotation = actor.transform.rotation;
                    Vector3 scale = actor.transform.localScale;
                    var definition = new ActorDefinition { id = "arrival" + index, kind = Kind(actor),
                        alignment = Convert.ToInt32(Read(actor, "alignment")),
                        key = MonsterKey(actor), name = Convert.ToString(Read(actor, "CharacterName")),
                        slot = index, unique = Convert.ToBoolean(Read(actor, "isUnique")),
                        level = Convert.ToInt32(Read(actor, "Level")),
                        rank = Convert.ToInt32(Read(actor, "monsterRank")),
                        position = new[] { position.x, position.y, position.z },
                        rotation = new[] { rotation.x, rotation.y, rotation.z, rotation.w },
                        scale = new[] { scale.x, scale.y, scale.z } };
                    // Writes quest data for this actor into the definition before it is sent;
                    // ApplyArrival reads it back with BindQuestActor.
                    PartyQuests.StampQuestActor(actor, definition);
                    definitions.Add(definition);
                    // The Binding is temporary and only feeds State; it is not added to either
                    // dictionary.
                    states.Add(State(new Binding { actor = actor, definition = definition }));
                }
            packet.definitions = definitions.ToArray();
            List<string> chunks = new List<string>();
            for (int index = 0; index < states.Count; index += 64)
                chunks.Add(ActorCodec.Encode(new ActorSnapshot { scope = active, generation = Guid.NewGuid().ToString("N"),
                    sequence = 1, actors = states.Skip(index).Take(64).ToArray() }));
            packet.actors = chunks.ToArray();
        }

        /// <summary>
        /// Rebuilds the receiver's enemies from an arrival packet. Each definition is matched to an
        /// unused local enemy with the same monster key and name, taking the one nearest to the
        /// sent position. A replica is spawned only when nothing matches and the sender's state is
        /// alive. Matched actors get the sent health, transform and animation. Any local enemy left
        /// unmatched is forced dead.
        /// </summary>
        internal void ApplyArrival(FloorArrival packet)
        {
            // Clearing first drops bindings from the previous scope; the actors touched here are
            // not added to the binding dictionaries.
            Clear();
            List<Component> actors = DungeonActors().Where(Enemy).ToList();
            HashSet<int> used = new HashSet<int>();
            // 512 definitions and 8 chunks of 64 states mark the same ceiling; larger packets
            // throw before any decoding.
            if (packet.definitions.Length > 512
                || packet.actors.Length > 8)
                throw new InvalidOperationException("Oversized arrival actors");
            // ToDictionary throws on a duplicate id across chunks, and every definition must have
            // a state, so a malformed packet stops the apply instead of being partly applied.
            Dictionary<string, ActorState> states = packet.actors
                .SelectMany(a => ActorCodec.Decode(a).actors).ToDictionary(a => a.id);
            foreach (ActorDefinition def in packet.definitions)
            {
                if (!states.TryGetValue(def.id, out ActorState state))
                    throw new InvalidOperationException("Missing arrival actor state");
                // Filters by key and name, then orders by squared distance to the sent position;
                // two identical monsters resolve to whichever copy is nearest.
                Component actor = actors.Where(a => !used.Contains(a.GetInstanceID())
                    && MonsterKey(a) == def.key && Convert.ToString(Read(a, "CharacterName")) == def.name)
                    .OrderBy(a => (a.transform.position
                        - new Vector3(state.position[0], state.position[1], state.position[2])).sqrMagnitude)
                    .FirstOrDefault();
                // A definition whose state says dead is never spawned; with no match it is skipped
                // by the continue below.
                if (!actor && !state.dead)
                {
                    actor = SpawnReplica(def);
                    if (actor) AccessTools.Property(characterType, "CharacterName").SetValue(actor, def.name, null);
                }
                if (!actor) continue;
                PartyQuests.BindQuestActor(actor, def);
                used.Add(actor.GetInstanceID());
                Binding binding = new Binding { actor = actor, definition = def };
                ApplyHealth(binding, state);
                actor.transform.position = new Vector3(state.position[0], state.position[1], state.position[2]);
                actor.transform.rotation = new Quaternion(state.rotation[0], state.rotation[1],
                    state.rotation[2], state.rotation[3]);
                if (animatorField.GetValue(actor) is Animator animator && animator)
                {
                    binding.animator = animator;
                    binding.parameters = animator.parameters;
                    ApplyAnimation(binding, state.animation);
                }
            }
            // Enemies the sender did not list are set to health 0, dead, AI state 6; the throwaway
            // definition carries only alignment so ApplyMinimapDeath can grey hostile icons.
            foreach (Component actor in actors)
                if (!used.Contains(actor.GetInstanceID()))
                    ApplyHealth(new Binding { actor = actor,
                        definition = new ActorDefinition { alignment = Convert.ToInt32(Read(actor, "alignment")) } },
                        new ActorState { health = 0, dead = true, state = 6 });
            log("FLOOR_ARRIVAL_ACTORS_APPLIED count=" + used.Count);
        }

        /// <summary>
        /// Die is called either on the character or on its vitals component; for vitals the owning
        /// character is read first. Death is suppressed only for replica enemies, whose death
        /// arrives from the authority through ApplyHealth; NPC replicas still die locally.
        /// </summary>
        static bool BeforeDeath(object __instance)
        {
            object actor = __instance.GetType().FullName == "Tableflip.CharacterVitals"
                ? Read(__instance, "character") : __instance;
            return current == null || !current.Replica(actor, out Binding binding) || binding.definition.npc;
        }

        /// <summary>
        /// For a replica enemy the local vitals damage is always cancelled. The hit is forwarded
        /// only when the damage source's character is locally controlled, so damage dealt by other
        /// players' copies is not forwarded twice. Arguments are read as the damage object, respond
        /// flag and raw flag, the same order Receive uses when it invokes ApplyDamage.
        /// </summary>
        static bool BeforeVitalsDamage(object __instance, object[] __args)
        {
            if (current == null || !current.Replica(Read(__instance, "character"), out Binding binding)
                || binding.definition.npc) return true;
            object damage = __args[0];
            object source = Read(Read(damage, "source"), "character");
            if (current.localActor(source))
                current.SendHit(binding, Convert.ToInt32(Read(damage, "value")),
                    Convert.ToInt32(Read(damage, "damageType")), (bool)__args[2],
                    Convert.ToBoolean(Read(damage, "isCritical")), (bool)__args[1]);
            return false;
        }

        /// <summary>
        /// The raw overload carries source, float amount and respond flag; the amount is clamped to
        /// 0 to 1,000,000 and truncated, and is sent with damage type 0, raw and not critical.
        /// </summary>
        static bool BeforeRawDamage(object __instance, object[] __args)
        {
            if (current == null || !current.Replica(__instance, out Binding binding) || binding.definition.npc)
                return true;
            if (current.localActor(__args[0]))
                current.SendHit(binding, (int)Math.Min(1000000,
                    Math.Max(0, Convert.ToSingle(__args[1]))), 0, true, false, (bool)__args[2]);
            return false;
        }

        /// <summary>
        /// Drops hits outside 1 to 1,000,000, hits on an enemy with no received state yet, and hits
        /// on one already reported dead. At most 128 hits pass per one-second window: the 129th
        /// call inside the same window only sets Status. Each hit gets a fresh ticket and goes only
        /// to the current authority, not to all peers.
        /// </summary>
        void SendHit(Binding binding, int amount, int type, bool raw, bool critical, bool respond)
        {
            if (amount <= 0 || amount > 1000000 || binding.target == null || binding.target.dead) return;
            if (Time.realtimeSinceStartup >= hitWindow)
            {
                // The window restarts on the first call after it has expired, not on a fixed
                // clock, so a burst always gets the full second.
                hitWindow = Time.realtimeSinceStartup + 1f;
                hitCount = 0;
            }
            if (++hitCount > 128)
            {
                Status = "Combat hit budget exceeded";
                return;
            }
            ActorHit hit = new ActorHit { scope = indexed, generation = generation,
                target = binding.definition.id, ticket = Guid.NewGuid().ToString("N"),
                amount = amount, type = type, raw = raw, critical = critical, respond = respond };
            network.SendTo(AuthorityId(hit.scope), new WireMessage("actor-hit",
                PayloadCodec.Encode(hit), "", ""));
        }

        /// <summary>
        /// Builds the full hierarchy path such as "Root/Town/Guard", used as a stable NPC key; two
        /// NPCs with the same path are treated as ambiguous by Catalog and Receive.
        /// </summary>
        static string NpcKey(Component actor)
        {
            List<string> parts = new List<string>();
            for (Transform transform = actor.transform; transform != null; transform = transform.parent)
                parts.Add(transform.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Enemies are keyed by their monster data's display name; SpawnReplica looks the same name
        /// up to create a copy.
        /// </summary>
        static string MonsterKey(Component actor) => Convert.ToString(
            Read(Read(actor, "monsterData"), "displayName"), CultureInfo.InvariantCulture);

        /// <summary>
        /// 1 and 2 mark the two special actor types by full type name; every other character is
        /// kind 0.
        /// </summary>
        int Kind(Component actor) =>
            actor.GetType().FullName == "Tableflip.Ward" ? 1
            : actor.GetType().FullName == "Tableflip.Shrine" ? 2 : 0;

        /// <summary>
        /// An exact monster-type instance counts when its alignment is 2 and it is not a minion
        /// whose master is locally controlled; the two special kinds count regardless of alignment.
        /// A null entry, as DungeonActors may return, is never an enemy.
        /// </summary>
        bool Enemy(Component actor)
        {
            if (actor == null) return false;
            if (actor.GetType() == monsterType && Convert.ToInt32(Read(actor, "alignment")) == 2
                && !(Read(actor, "masterCharacter") is Component master && master
                && localActor(master))) return true;
            return Kind(actor) > 0;
        }

        /// <summary>
        /// Returns one entry per element of the level's active character list, with null where an
        /// entry is not a live GameObject or lacks a character component. Keeping those nulls keeps
        /// indexes aligned, since list position is used as an enemy's slot. With no current level
        /// the list is empty.
        /// </summary>
        List<Component> DungeonActors()
        {
            List<Component> actors = new List<Component>();
            object level = AccessTools.Field(levelType, "currentInstance").GetValue(null);
            if (level != null && Read(level, "activeCharacters") is IEnumerable active)
                foreach (object value in active) actors.Add(value is GameObject game && game
                    ? game.GetComponent(characterType) : null);
            return actors;
        }

        /// <summary>
        /// Returns null without binding when 512 bindings already exist or the component is already
        /// bound. The actor's original pathing, animator event and root motion settings are saved
        /// first so Clear can restore them. Replicas then lose pathing, animation events and root
        /// motion, leaving their movement to Interpolate and ApplyAnimation.
        /// </summary>
        Binding Add(ActorDefinition definition, Component actor, bool replica)
        {
            if (bindings.Count >= 512 || byInstance.ContainsKey(actor.GetInstanceID())) return null;
            if (replica) PartyQuests.BindQuestActor(actor, definition);
            else PartyQuests.StampQuestActor(actor, definition);
            Binding binding = new Binding { definition = definition, actor = actor,
                path = path.GetValue(actor) as Behaviour,
                animator = animatorField.GetValue(actor) as Animator, replica = replica };
            if (binding.path)
            {
                binding.pathEnabled = binding.path.enabled;
                if (replica) binding.path.enabled = false;
            }
            if (binding.animator)
            {
                binding.parameters = binding.animator.parameters;
                binding.fireEvents = binding.animator.fireEvents;
                binding.rootMotion = binding.animator.applyRootMotion;
                if (replica) { binding.animator.fireEvents = false; binding.animator.applyRootMotion = false; }
            }
            bindings.Add(definition.id, binding);
            byInstance.Add(actor.GetInstanceID(), binding);
            return binding;
        }

        /// <summary>
        /// Registers new actors and broadcasts the complete catalog. At depth 0 it takes movable
        /// NPCs in the active scene that have a unique hierarchy path, with ids "n" plus binding
        /// count. In dungeons it takes enemies from the level list, with ids "e" plus binding count
        /// and slot set to the list index. Already bound actors are skipped, so ids stay stable
        /// across the one-second passes.
        /// </summary>
        void Catalog(WorldScope active)
        {
            if (active.depth == 0)
            {
                IEnumerable<Component> labelledScene = UnityEngine.Object.FindObjectsOfType(npcType)
                    .OfType<Component>().Where(a => a
                        && a.gameObject.scene.name == active.scene
                        && Convert.ToBoolean(Read(a, "canMove")));
                foreach (var group in labelledScene.GroupBy(NpcKey))
                {
                    // Two NPCs sharing one path cannot be told apart on a joiner, so neither is
                    // bound.
                    if (group.Count() != 1)
                    {
                        if (missing.Add(group.Key)) log("ACTOR_AMBIGUOUS_NPC " + group.Key);
                        continue;
                    }
                    Component actor = group.First();
                    if (!byInstance.ContainsKey(actor.GetInstanceID()))
                        Add(new ActorDefinition { id = "n" + bindings.Count, key = group.Key,
                            npc = true, slot = -1 }, actor, false);
                }
            }
            else
            {
                List<Component> dungeon = DungeonActors();
                for (int index = 0; index < dungeon.Count; index++)
                    if (Enemy(dungeon[index]) && !byInstance.ContainsKey(dungeon[index].GetInstanceID()))
                    {
                        Component actor = dungeon[index];
                        Vector3 position = actor.transform.position;
                        Quaternion rotation = actor.transform.rotation;
                        Vector3 scale = actor.transform.localScale;
                        // The id uses bindings.Count before insertion; because bindings are only
                        // removed by Clear, counts grow monotonically and ids are not reused
                        // within a generation.
                        Add(new ActorDefinition { id = "e" + bindings.Count, kind = Kind(actor),
                            alignment = Convert.ToInt32(Read(actor, "alignment")),
                            key = MonsterKey(actor),
                            name = Convert.ToString(Read(actor, "CharacterName")),
                            slot = index, spawn = firstCatalog,
                            unique = Convert.ToBoolean(Read(actor, "isUnique")),
                            level = Convert.ToInt32(Read(actor, "Level")),
                            rank = Convert.ToInt32(Read(actor, "monsterRank")),
                            position = new[] { position.x, position.y, position.z },
                            rotation = new[] { rotation.x, rotation.y, rotation.z, rotation.w },
                            scale = new[] { scale.x, scale.y, scale.z } }, actor, false);
                    }
            }
            // Set after the first pass, so only enemies appearing on later passes carry spawn =
            // true.
            firstCatalog = true;
            // The whole catalog is sent every time, so a joiner that missed one still binds on the
            // next pass.
            network.Send(new WireMessage("actor-catalog", PayloadCodec.Encode(
                new ActorCatalog { scope = active, generation = generation,
                    actors = bindings.Values.Select(b => b.definition).ToArray() }), "", ""));
        }

        /// <summary>
        /// Called every frame. Resets when the scope, its match or the authority changes.
        /// Non-authorities only interpolate. The authority catalogs once a second and, every 0.2
        /// seconds, builds a snapshot. That snapshot takes up to 32 actors near the host or a guest
        /// plus up to 32 more by round robin. It then drops any state whose activity is unchanged
        /// and was sent under a second ago.
        /// </summary>
        internal void Tick()
        {
            WorldScope active = scope();
            // Losing the scope clears once; later frames with no scope return without work because
            // indexed is already null.
            if (active == null) { if (indexed != null) Clear(); return; }
            string currentAuthority = AuthorityId(active);
            if (indexed == null || !indexed.Matches(active) || authority != currentAuthority)
            {
                Clear();
                indexed = active;
                authority = currentAuthority;
                // Only the authority invents a generation; joiners leave it null until a catalog
                // supplies one.
                generation = Authority ? Guid.NewGuid().ToString("N") : null;
                // Zero timers make the first catalog and snapshot go out on the next eligible
                // frame.
                nextCatalog = nextSend = 0;
            }
            if (!Authority) { Interpolate(); return; }
            if (Time.realtimeSinceStartup >= nextCatalog)
            {
                nextCatalog = Time.realtimeSinceStartup + 1f;
                Catalog(active);
            }
            if (Time.realtimeSinceStartup < nextSend || bindings.Count == 0) return;
            nextSend = Time.realtimeSinceStartup + 0.2f;
            Binding[] owned = bindings.Values.ToArray();
            List<ActorState> states = new List<ActorState>();
            Component host = player();
            // Guest frames count when they are ready and in the same scene; in a dungeon they must
            // also share realm and depth, while in town the scene alone is enough.
            PlayerFrame[] guests = network.PeerIds.Select(network.Frame)
                .Where(f => f.Ready && f.Scene == active.scene && (active.depth == 0
                    || (f.Realm == active.realm && f.Depth == active.depth))).ToArray();
            HashSet<string> sentActors = new HashSet<string>();
            foreach (Binding binding in owned)
            {
                if (states.Count >= 32) break;
                // Skips destroyed actors and those whose last built state was dead; these can
                // still be sent by the round-robin pass below.
                if (!binding.actor || (binding.target?.dead ?? false)) continue;
                // 2500 is 50 squared: an enemy 50 or more units from the host and from every guest
                // is left out of the near pass, while NPCs are always included.
                if (binding.actor && host
                    && !binding.definition.npc
                    && (binding.actor.transform.position - host.transform.position).sqrMagnitude >= 2500f
                    && !guests.Any(peer => (binding.actor.transform.position
                        - new Vector3(peer.X, peer.Y, peer.Z)).sqrMagnitude < 2500f)) continue;
                states.Add(State(binding));
                sentActors.Add(binding.definition.id);
            }
            // Adds up to min(32, bindings) further actors starting at cursor. With 10 bindings and
            // cursor 27 it visits indexes 7, 8, 9, 0 and on through 6, adding any not already
            // sent, so distant and dead actors still refresh.
            for (int remaining = Math.Min(32, owned.Length); remaining > 0; remaining--)
            {
                Binding binding = owned[cursor++ % owned.Length];
                if (sentActors.Add(binding.definition.id)) states.Add(State(binding));
            }
            // Each binding records the activity value and time of its last send; an actor whose
            // activity is unchanged goes out at most once per second. The -10 initial lastSent
            // makes the first send always pass.
            states = states.Where(state =>
            {
                Binding binding = bindings[state.id];
                int activity = ActorCodec.Activity(state);
                if (activity == binding.activity
                    && Time.realtimeSinceStartup - binding.lastSent < 1f) return false;
                binding.activity = activity;
                binding.lastSent = Time.realtimeSinceStartup;
                return true;
            }).ToList();
            if (states.Count > 0)
            {
                network.Send(new WireMessage("actor-state", ActorCodec.Encode(new ActorSnapshot
                    { scope = active, generation = generation, sequence = ++sequence,
                        actors = states.ToArray() }), "", ""));
                sent++;
            }
            Status = "Host: NPC/enemies " + bindings.Count + " | shared health";
            if (Time.realtimeSinceStartup >= nextMetrics)
            {
                // A metrics line is logged every 15 seconds at most.
                nextMetrics = Time.realtimeSinceStartup + 15f;
                log("ACTOR_SYNC actors=" + bindings.Count + " snapshots=" + sent + " hits=" + accepted);
            }
        }

        /// <summary>
        /// Builds the state to send and stores it as binding.target. A destroyed actor reuses its
        /// last state, or a zero placeholder with identity rotation and empty pose, marked dead
        /// with health 0 and AI state 6. Otherwise it reads position, rotation, hp clamped to at
        /// least 0, AI state, vitals death flag, shrine timer and captured pose.
        /// </summary>
        ActorState State(Binding binding)
        {
            if (!binding.actor)
            {
                ActorState state = binding.target ?? new ActorState { id = binding.definition.id,
                    position = new float[3], rotation = new[] { 0f, 0f, 0f, 1f },
                    animation = new AnimationPose { layers = Array.Empty<AnimationLayer>(), values = Array.Empty<AnimationValue>(), speed = 1 } };
                // These assignments change the stored target itself when one exists, so the actor
                // is then treated as dead by the near pass in Tick.
                state.dead = true;
                state.health = 0;
                state.state = 6;
                return state;
            }
            Vector3 position = binding.actor.transform.position;
            Quaternion rotation = binding.actor.transform.rotation;
            ActorState built = new ActorState { id = binding.definition.id,
                position = new[] { position.x, position.y, position.z },
                rotation = new[] { rotation.x, rotation.y, rotation.z, rotation.w },
                health = Math.Max(0, Convert.ToSingle(hp.GetValue(binding.actor))),
                shrineSeconds = PartyQuests.ShrineRemaining(binding.actor),
                state = Convert.ToInt32(ai.GetValue(binding.actor)),
                dead = Convert.ToBoolean(deadField.GetValue(vitalsField.GetValue(binding.actor))),
                animation = capture(binding.actor) };
            binding.target = built;
            return built;
        }

        /// <summary>
        /// Handles the three actor messages after the same scope and authority check Tick performs.
        /// Catalogs and snapshots are accepted only from the current authority and only by
        /// non-authorities; hits only by the authority.
        /// </summary>
        internal void Receive(WireMessage message)
        {
            WorldScope active = scope();
            if (active == null) return;
            // A new scene or town/floor change invalidates every stable key.
            string currentAuthority = AuthorityId(active);
            if (indexed == null || !indexed.Matches(active) || authority != currentAuthority)
            {
                Clear();
                indexed = active;
                authority = currentAuthority;
                generation = Authority ? Guid.NewGuid().ToString("N") : null;
                nextCatalog = nextSend = 0;
            }
            // A catalog or snapshot from a member other than the current authority is logged and
            // ignored.
            if ((message.Kind == "actor-catalog" || message.Kind == "actor-state")
                && message.Source != AuthorityId(active))
            {
                log("ACTOR_STALE_AUTHORITY_PACKET " + message.Source);
                return;
            }
            // A catalog must have a valid "N" Guid generation and at most 512 actors; breaking
            // either throws rather than being ignored.
            if (message.Kind == "actor-catalog" && !Authority)
            {
                ActorCatalog catalog = PayloadCodec.Decode<ActorCatalog>(message.Data);
                if (catalog?.scope == null || !active.Matches(catalog.scope)) return;
                if (!Guid.TryParseExact(catalog.generation, "N", out _)
                    || catalog.actors == null || catalog.actors.Length > 512)
                    throw new InvalidOperationException("Invalid actor catalog");
                // A new generation means the authority reset, so old bindings go; Clear nulls
                // indexed, which is restored at once.
                if (generation != null && generation != catalog.generation) { Clear(); indexed = active; }
                generation = catalog.generation;
                HashSet<string> ids = new HashSet<string>();
                HashSet<int> slots = new HashSet<int>();
                // Only the lookup source for the current depth is built: the dungeon list for
                // floors, the unique-path NPC map for town.
                List<Component> dungeon = active.depth > 0 ? DungeonActors() : null;
                Dictionary<string, Component> labelled = active.depth == 0
                    ? UnityEngine.Object.FindObjectsOfType(npcType).OfType<Component>()
                        .Where(a => a && a.gameObject.scene.name == active.scene
                            && Convert.ToBoolean(Read(a, "canMove"))).GroupBy(NpcKey)
                        .Where(g => g.Count() == 1)
                        .ToDictionary(g => g.Key, g => g.First()) : null;
                foreach (ActorDefinition definition in catalog.actors)
                {
                    // Each definition needs an id of at most 128 characters, a key of at most
                    // 2048, an id unique in this catalog, an npc flag matching depth 0, and, for
                    // enemies, a slot unique in this catalog; any breach throws.
                    if (definition == null || string.IsNullOrEmpty(definition.id)
                        || definition.id.Length > 128 || string.IsNullOrEmpty(definition.key)
                        || definition.key.Length > 2048 || !ids.Add(definition.id)
                        || definition.npc != (active.depth == 0)
                        || !definition.npc && !slots.Add(definition.slot))
                        throw new InvalidOperationException("Invalid actor identity");
                    // An id already bound must keep its key and slot; a repeat with the same
                    // identity is skipped, which keeps repeated catalogs cheap.
                    if (bindings.TryGetValue(definition.id, out Binding existing))
                    {
                        if (existing.definition.key != definition.key || existing.definition.slot != definition.slot)
                            throw new InvalidOperationException("Actor identity changed");
                        continue;
                    }
                    Component actor = null;
                    // NPCs match by hierarchy path. Enemies match by slot index into the local
                    // level list, but only when that entry is an enemy with the same monster key.
                    if (definition.npc) labelled.TryGetValue(definition.key, out actor);
                    else if (definition.slot >= 0 && definition.slot < dungeon.Count
                        && Enemy(dungeon[definition.slot])
                        && MonsterKey(dungeon[definition.slot]) == definition.key)
                        actor = dungeon[definition.slot];
                    // Only definitions flagged spawn by the authority may be created locally;
                    // unmatched ones from the first catalog pass are logged as missing instead.
                    if (!actor && !definition.npc && definition.spawn) actor = SpawnReplica(definition);
                    if (actor)
                    {
                        if (Add(definition, actor, true) != null)
                            log("ACTOR_BOUND id=" + definition.id + " key=" + definition.key
                                + " slot=" + definition.slot);
                    }
                    else if (missing.Add(definition.id)) log("ACTOR_BIND_MISSING id=" + definition.id
                        + " key=" + definition.key + " slot=" + definition.slot);
                }
                Status = "Joiner: NPC/enemies matched " + bindings.Count + "/" + catalog.actors.Length;
            }
            else if (message.Kind == "actor-state" && !Authority)
            {
                ActorSnapshot snapshot = ActorCodec.Decode(message.Data);
                // Snapshots from another scope or generation are ignored, which drops those sent
                // before a catalog has set the generation.
                if (!active.Matches(snapshot.scope) || snapshot.generation != generation) return;
                foreach (ActorState update in snapshot.actors)
                    if (bindings.TryGetValue(update.id, out Binding binding) && binding.actor
                        && snapshot.sequence > binding.lastSequence)
                    {
                        binding.lastSequence = snapshot.sequence;
                        binding.receivedAt = Time.realtimeSinceStartup;
                        binding.target = update;
                        // Health, death and AI state are applied only to enemies; NPCs receive
                        // transform and animation only.
                        if (!binding.definition.npc) ApplyHealth(binding, update);
                        ApplyAnimation(binding, update.animation);
                    }
                received++;
                Status = "Joiner: NPC/enemies " + bindings.Count + " | snapshots " + received;
            }
            else if (message.Kind == "actor-hit" && Authority)
            {
                ActorHit hit = PayloadCodec.Decode<ActorHit>(message.Data);
                // Hits for another scope or generation are dropped silently; an amount outside 1
                // to 1,000,000 or a type not defined in the damage field's enum throws.
                if (hit?.scope == null || !active.Matches(hit.scope) || hit.generation != generation) return;
                if (hit.amount <= 0 || hit.amount > 1000000
                    || !Enum.IsDefined(AccessTools.Field(damageType, "damageType").FieldType, hit.type))
                    throw new InvalidOperationException("Invalid guest hit");
                // The hit is also dropped when its ticket is refused by receipts, the target is
                // unknown or an NPC, the component reference is null, or the vitals already report
                // dead.
                if (!receipts.Accept(hit.ticket) || !bindings.TryGetValue(hit.target ?? "", out Binding binding)
                    || binding.definition.npc || binding.actor == null
                    || Convert.ToBoolean(deadField.GetValue(vitalsField.GetValue(binding.actor)))) return;
                object damage = Activator.CreateInstance(damageType);
                AccessTools.Field(damageType, "value").SetValue(damage, hit.amount);
                AccessTools.Field(damageType, "damageType").SetValue(
                    damage, Enum.ToObject(AccessTools.Field(damageType, "damageType").FieldType, hit.type));
                AccessTools.Field(damageType, "isCritical").SetValue(damage, hit.critical);
                // Calls the original vitals ApplyDamage with respond set to false and the guest's
                // raw flag. On the authority the damage prefix lets it run, since Replica is false
                // here.
                applyDamage.Invoke(vitalsField.GetValue(binding.actor), new[] { damage, false, hit.raw });
                accepted++;
                GuestAttack?.Invoke(binding.actor);
                // A zero nextSend makes the next Tick build a snapshot, so the resulting health
                // reaches guests without waiting up to 0.2 seconds.
                nextSend = 0;
                log("ACTOR_HIT_ACCEPTED target=" + hit.target + " damage=" + hit.amount);
            }
        }

        /// <summary>
        /// Creates a local monster for a definition the authority flagged for spawning. It throws
        /// when kind, alignment, level, rank or vector lengths fall outside range, or any component
        /// is NaN, infinite or over 100,000 in size. It returns null when there is no level, no
        /// monster data for the key, or the spawned object is not a monster of the same kind.
        /// </summary>
        Component SpawnReplica(ActorDefinition definition)
        {
            if (definition.kind < 0 || definition.kind > 2 || definition.alignment < 0 || definition.alignment > 3
                || definition.level < 1 || definition.level > 10000 || definition.rank < 0 || definition.rank > 10
                || definition.position == null || definition.position.Length != 3
                || definition.rotation == null || definition.rotation.Length != 4
                || definition.scale == null || definition.scale.Length != 3
                || new[] { definition.position, definition.rotation, definition.scale }
                    .SelectMany(a => a).Any(v => float.IsNaN(v) || float.IsInfinity(v) || Math.Abs(v) > 100000))
                throw new InvalidOperationException("Invalid enemy spawn");
            object instance = AccessTools.Field(levelType, "currentInstance").GetValue(null);
            if (instance == null) return null;
            object data = AccessTools.Method(levelType, "FindMonsterDataByName")
                .Invoke(instance, new object[] { definition.key });
            if (data == null) return null;
            MethodInfo spawn = AccessTools.Method(levelType, "SpawnMonster");
            // The sixth SpawnMonster parameter is the alignment enum; its type is read from the
            // method so the value can be boxed correctly.
            Type alignmentType = spawn.GetParameters()[5].ParameterType;
            // The global Random state is saved and restored in finally, so spawning a replica does
            // not shift the random sequence the game uses elsewhere.
            UnityEngine.Random.State random = UnityEngine.Random.state;
            try
            {
                Vector3 position = new Vector3(definition.position[0], definition.position[1], definition.position[2]);
                Component actor = spawn.Invoke(instance, new[] {
                    data, position, definition.unique, definition.level, false,
                    Enum.ToObject(alignmentType, definition.kind == 0 ? 2 : definition.alignment) }) as Component;
                if (!actor || !monsterType.IsAssignableFrom(actor.GetType()) || Kind(actor) != definition.kind)
                    return null;
                if (definition.name != null)
                    AccessTools.Property(characterType, "CharacterName").SetValue(actor, definition.name, null);
                actor.transform.rotation = new Quaternion(definition.rotation[0], definition.rotation[1],
                    definition.rotation[2], definition.rotation[3]);
                actor.transform.localScale = new Vector3(definition.scale[0], definition.scale[1], definition.scale[2]);
                log("ACTOR_DYNAMIC_SPAWN id=" + definition.id + " key=" + definition.key);
                return actor;
            }
            finally { UnityEngine.Random.state = random; }
        }

        /// <summary>
        /// Pushes a received state into a local actor. Shrine timer and minimap icon are refreshed
        /// every call. The rest returns early when hp, death flag and AI state already match.
        /// Otherwise it writes them, disables the collider and ground marker on death, raises
        /// OnHealthChanged, and on an hp or death change calls only target-bar listeners of
        /// OnDamaged, plus OnKilled on a live-to-dead transition.
        /// </summary>
        void ApplyHealth(Binding binding, ActorState state)
        {
            PartyQuests.ApplyShrineTimer(binding.actor, state.shrineSeconds, state.state);
            ApplyMinimapDeath(binding, state.dead);
            float health = Convert.ToSingle(hp.GetValue(binding.actor));
            bool dead = Convert.ToBoolean(deadField.GetValue(vitalsField.GetValue(binding.actor)));
            if (health == state.health && dead == state.dead
                && Convert.ToInt32(ai.GetValue(binding.actor)) == state.state) return;
            hp.SetValue(binding.actor, state.health);
            ai.SetValue(binding.actor, Enum.ToObject(ai.FieldType, state.state));
            deadField.SetValue(vitalsField.GetValue(binding.actor), state.dead);
            if (colliderField.GetValue(binding.actor) is Collider collider && collider && state.dead)
                collider.enabled = false;
            if (state.dead)
                AccessTools.Method(characterType, "RemoveGroundMarker").Invoke(binding.actor, null);
            if (Read(vitalsField.GetValue(binding.actor), "OnHealthChanged") is Delegate changed)
                changed.DynamicInvoke(state.health);
            if (health != state.health || dead != state.dead)
            {
                // The damage object carries the drop truncated to an int: from 80 to 55.5 gives
                // (int)24.5 = 24, while a heal from 50 to 70 gives 0.
                object damage = Activator.CreateInstance(damageType);
                AccessTools.Field(damageType, "value").SetValue(damage,
                    Math.Max(0, (int)(health - state.health)));
                string[] handlers = state.dead && !dead
                    ? new[] { "OnDamaged", "OnKilled" } : new[] { "OnDamaged" };
                foreach (string name in handlers)
                    if (Read(vitalsField.GetValue(binding.actor), name) is Delegate handler)
                        foreach (Delegate one in handler.GetInvocationList())
                            if (one.Target?.GetType().FullName == "Tableflip.TargetBar")
                                one.DynamicInvoke(damage);
            }
        }

        /// <summary>
        /// Greys the minimap icon of a dead hostile monster and restores its color when it is alive
        /// again. The live color is recorded whenever the icon object changes, so the restore uses
        /// that icon's own color. NPCs and monsters with alignment other than 2 are left alone.
        /// </summary>
        void ApplyMinimapDeath(Binding binding, bool dead)
        {
            if (binding.definition.npc || !monsterType.IsAssignableFrom(binding.actor.GetType()) || binding.definition.alignment != 2)
                return;
            SpriteRenderer icon = minimapField.GetValue(binding.actor) as SpriteRenderer;
            if (!icon) return;
            if (binding.minimap != icon)
            {
                binding.minimap = icon;
                binding.liveMinimapColor = icon.color;
                binding.minimapGrey = false;
            }
            if (dead)
            {
                icon.color = new Color(0.5f, 0.5f, 0.5f);
                binding.minimapGrey = true;
            }
            else if (binding.minimapGrey)
            {
                icon.color = binding.liveMinimapColor;
                binding.minimapGrey = false;
            }
        }

        /// <summary>
        /// Moves every replica toward its last received transform without local AI. The blend 1 -
        /// e^(-20·dt) keeps the rate frame-independent: at 60 fps dt is about 0.0167 and the blend
        /// about 0.28. Pathing is switched off again each frame in case the game re-enabled it.
        /// </summary>
        void Interpolate()
        {
            float blend = 1 - Mathf.Exp(-20f * Time.unscaledDeltaTime);
            foreach (Binding binding in bindings.Values)
            {
                if (!binding.actor || binding.target == null) continue;
                Component actor = binding.actor;
                ActorState state = binding.target;
                if (binding.path && binding.path.enabled) binding.path.enabled = false;
                Vector3 target = new Vector3(state.position[0], state.position[1], state.position[2]);
                Quaternion rotation = new Quaternion(state.rotation[0], state.rotation[1],
                    state.rotation[2], state.rotation[3]);
                float distance = (actor.transform.position - target).sqrMagnitude;
                // Squared distances under 0.000001 are left alone; above 100, a gap of more than
                // 10 units, the actor snaps instead of sliding.
                if (distance > 0.000001f)
                    actor.transform.position = distance > 100f ? target
                        : Vector3.Lerp(actor.transform.position, target, blend);
                if (Quaternion.Angle(actor.transform.rotation, rotation) > 0.05f)
                    actor.transform.rotation = Quaternion.Slerp(actor.transform.rotation, rotation, blend);
            }
        }

        /// <summary>
        /// Applies a captured pose to a bound animator. Speed is clamped to 0 to 10, and values are
        /// set only where a parameter with the same hash and type exists. Float, int and bool are
        /// applied, while other parameter types are ignored. Per layer, a differing state is
        /// cross-faded over 0.05. A matching state is replayed at the sent time when not in
        /// transition and off by more than 0.25 normalized time.
        /// </summary>
        static void ApplyAnimation(Binding binding, AnimationPose pose)
        {
            Animator animator = binding.animator;
            if (!animator || !animator.runtimeAnimatorController || pose == null) return;
            animator.speed = Mathf.Clamp(pose.speed, 0f, 10f);
            foreach (AnimationValue value in pose.values)
                foreach (AnimatorControllerParameter parameter in binding.parameters)
                    if (parameter.nameHash == value.hash && parameter.type == (AnimatorControllerParameterType)value.type)
                    {
                        if (parameter.type == AnimatorControllerParameterType.Float) animator.SetFloat(value.hash, value.value);
                        else if (parameter.type == AnimatorControllerParameterType.Int) animator.SetInteger(value.hash, value.integer);
                        else if (parameter.type == AnimatorControllerParameterType.Bool) animator.SetBool(value.hash, value.flag);
                        break;
                    }
            // Only layers present both in the pose and on the animator are touched, and only
            // states the layer actually has.
            for (int layer = 0; layer < Math.Min(animator.layerCount, pose.layers.Length); layer++)
            {
                AnimationLayer wanted = pose.layers[layer];
                if (wanted.hash != 0 && animator.HasState(layer, wanted.hash))
                {
                    animator.SetLayerWeight(layer, Mathf.Clamp01(wanted.weight));
                    AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(layer);
                    if (current.fullPathHash != wanted.hash) animator.CrossFade(wanted.hash, 0.05f, layer, wanted.time);
                    else if (!animator.IsInTransition(layer) && Math.Abs(current.normalizedTime - wanted.time) > 0.25f)
                        animator.Play(wanted.hash, layer, wanted.time);
                }
            }
        }

        /// <summary>
        /// Restores each live replica's saved pathing, animator event and root motion settings and
        /// resumes its solo shrine. Pathing stays off for actors whose last state was dead. Then
        /// all bindings, logged keys, hit receipts, generation, sequence, cursor and the
        /// first-catalog flag are reset. authority and the traffic counters are kept.
        /// </summary>
        void Clear()
        {
            foreach (Binding binding in bindings.Values)
                if (binding.replica && binding.actor)
                {
                    if (binding.path && !(binding.target?.dead ?? false)) binding.path.enabled = binding.pathEnabled;
                    if (binding.animator)
                    {
                        binding.animator.fireEvents = binding.fireEvents;
                        binding.animator.applyRootMotion = binding.rootMotion;
                    }
                    PartyQuests.ResumeSoloShrine(binding.actor);
                }
            bindings.Clear();
            byInstance.Clear();
            missing.Clear();
            receipts = new ActorReceipts();
            indexed = null;
            generation = null;
            sequence = 0;
            cursor = 0;
            firstCatalog = false;
            Status = "NPC/enemies: awaiting shared scene";
        }


        /// <summary>
        /// Per-actor record shared by the host and joiner paths: identity, the scene component,
        /// settings saved for restoring, the last built or received state, and bookkeeping for
        /// snapshot throttling, sequence checks and minimap color.
        /// </summary>
        sealed class Binding
        {
            internal ActorDefinition definition;
            internal Component actor;
            internal Behaviour path;
            internal Animator animator;
            internal AnimatorControllerParameter[] parameters;
            internal bool pathEnabled;
            internal bool fireEvents;
            internal bool rootMotion;
            internal bool replica;
            internal float receivedAt;
            /// <summary>
            /// On the authority, the last state built by State; on a joiner, the last accepted
            /// snapshot entry that Interpolate moves toward and SendHit checks for death.
            /// </summary>
            internal ActorState target;
            /// <summary>
            /// Activity value of the last state sent; Tick compares it to skip unchanged actors for
            /// up to one second.
            /// </summary>
            internal int activity;
            internal SpriteRenderer minimap;
            internal Color liveMinimapColor;
            internal bool minimapGrey;
            /// <summary>
            /// Starts below any real sequence so the first snapshot, numbered 1, is accepted.
            /// </summary>
            internal long lastSequence = -1;
            internal float lastSent = -10f;
        }
    }
}

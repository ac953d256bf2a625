/*
 * Coordinates a party entering a dungeon floor together from town over a LoopbackSession. A
 * Harmony prefix on the scene loader catches the initiator's town-to-dungeon load, backs up the
 * save and sends drag-begin, and each follower backs up and waits. Once the initiator's floor has
 * loaded and settled, Tick serializes that floor's save, seed and gold and sends drag-floor.
 * Followers write it into their realm save and force the same load, then verify the seed, apply
 * gold, move to the portal spawn and answer drag-ready. The pending packet, with the initiator,
 * sent and loadingFollower flags, is the state that Receive, Tick and the patches share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FateDiagnostics
{
    internal sealed class DungeonDrag
    {
        /// <summary>
        /// The Harmony patch methods are static and reach the live instance through this, so the
        /// most recently constructed instance receives every patched call.
        /// </summary>
        static DungeonDrag current;
        readonly LoopbackSession network;
        readonly Func<bool> ready;
        readonly Func<int> campaign;
        readonly Action<string> log;
        readonly Func<string> saveDirectory;
        readonly MethodInfo load;
        readonly Type levelType;
        readonly Type floorType;
        /// <summary>
        /// Non-null while a drag is in progress; its id ties every later message to this drag.
        /// </summary>
        DragPacket pending;
        /// <summary>
        /// Member id of the initiator: ready, skip and reject are addressed to it, and a floor is
        /// accepted only from it.
        /// </summary>
        string sourceMember;
        /// <summary>
        /// Id of the last finished drag, so late ready or skip acknowledgements are dropped instead
        /// of failing as stale.
        /// </summary>
        string completedDrag;
        /// <summary>
        /// forced is set only around the follower's own load call so BeforeLoad lets that load
        /// through; sent marks that the initiator dispatched the floor; loadingFollower marks that
        /// a follower applied it.
        /// </summary>
        bool initiator, sent, forced, loadingFollower;
        /// <summary>
        /// deadline is 90 seconds after the drag starts; floorReadyAfter of 0 means the settle
        /// timer has not started yet.
        /// </summary>
        float deadline, floorReadyAfter;
        readonly HashSet<string> awaitingMembers = new HashSet<string>();
        int sharedRealm = -1, sharedDepth;
        bool joinPaused;
        /// <summary>
        /// Tick calls CaptureGold without a null check, so it must be assigned before an initiator
        /// reaches the floor-send step.
        /// </summary>
        internal Func<WorldScope, DropPacket[]> CaptureGold;
        internal Action<WorldScope, DropPacket[]> ApplyGold;

        internal string Status { get; private set; } = "Dungeon drag: town entry ready for testing";
        internal bool Pending { get { return pending != null; } }
        internal string Expedition { get; private set; }
        /// <summary>
        /// sharedRealm of -1 never matches, because received realms are checked to lie in 0 to 20.
        /// </summary>
        internal bool SharedFloor(int realm, int depth) { return realm == sharedRealm && depth == sharedDepth; }

        static object Read(object target, string name) { return NativeMember.Read(target, name); }

        /// <summary>
        /// Tries a field first, then a property; the property lookup is used unchecked, so a name
        /// that is neither throws.
        /// </summary>
        static void Write(object target, string name, object value)
        {
            var field = AccessTools.Field(target.GetType(), name);
            if (field != null) { field.SetValue(target, value); return; }
            AccessTools.Property(target.GetType(), name).SetValue(target, value, null);
        }

        static object Instance(string type) { return AccessTools.Property(NativeTypes.Get(type), "Instance").GetValue(null, null); }
        static object Data { get { return AccessTools.Property(NativeTypes.Get("Tableflip.SaveData"), "CurrentSaveData").GetValue(null, null); } }

        /// <summary>
        /// GetRealmSave takes an enum, so the int realm is converted to that parameter's enum type
        /// before the call.
        /// </summary>
        static object Realm(int realm)
        {
            var data = Data;
            MethodInfo method = AccessTools.Method(data.GetType(), "GetRealmSave");
            return method.Invoke(data, new object[] { Enum.ToObject(method.GetParameters()[0].ParameterType, realm) });
        }

        /// <summary>
        /// GetType with throwOnError true and Single both throw when a type or a unique
        /// six-parameter LoadAsync overload with an enum first parameter is missing. PortalSpawn
        /// runs before RequestPlayerSpawn, CaptureSpawn after it, and BeforeLoad before LoadAsync.
        /// </summary>
        internal DungeonDrag(Harmony harmony, Assembly game, LoopbackSession network, Func<bool> ready, Func<int> campaign, Func<string> saveDirectory, Action<string> log)
        {
            current = this;
            this.network = network;
            this.ready = ready;
            this.campaign = campaign;
            this.saveDirectory = saveDirectory;
            this.log = log;
            levelType = game.GetType("Tableflip.LevelGenerator", true);
            floorType = game.GetType("Tableflip.DungeonSaveData", true);
            Type sceneLoad = game.GetType("Tableflip.SceneLoad", true);
            load = sceneLoad.GetMethods(BindingFlags.Public | BindingFlags.Static).Single(m => m.Name == "LoadAsync" && m.GetParameters().Length == 6 && m.GetParameters()[0].ParameterType.IsEnum);
            harmony.Patch(AccessTools.Method(game.GetType("Tableflip.PlayerManager", true), "RequestPlayerSpawn"), new HarmonyMethod(typeof(DungeonDrag), "PortalSpawn"), new HarmonyMethod(typeof(DungeonDrag), "CaptureSpawn"));
            harmony.Patch(load, new HarmonyMethod(typeof(DungeonDrag), "BeforeLoad"));
        }

        static void PortalSpawn(object[] __args)
        {
            DungeonDrag drag = current;
            // Acts only on a follower loading a portal drag into the dungeon scene, and only after
            // the initiator's arrival point is known.
            if (drag?.pending == null || !drag.pending.portal || drag.initiator || !drag.loadingFollower || !drag.pending.hasSpawn || SceneManager.GetActiveScene().name != "Scene_Dungeon") return;
            // Overwrites the requested spawn position so the follower appears where the initiator
            // arrived.
            __args[0] = new Vector3(drag.pending.spawnX, drag.pending.spawnY, drag.pending.spawnZ);
        }

        static void CaptureSpawn(object[] __args)
        {
            DungeonDrag drag = current;
            // Records the initiator's portal arrival point so Tick can ship it with the floor.
            if (drag?.pending == null || !drag.initiator || !drag.pending.portal || SceneManager.GetActiveScene().name != "Scene_Dungeon" || !(__args[0] is Vector3)) return;
            Vector3 spawn = (Vector3)__args[0];
            drag.pending.hasSpawn = true;
            drag.pending.spawnX = spawn.x; drag.pending.spawnY = spawn.y; drag.pending.spawnZ = spawn.z;
        }

        static bool BeforeLoad(object[] __args)
        {
            // Returning true lets the original load run. Only an unforced, connected load of scene
            // index 8 from a town scene is intercepted; the follower's own load sets forced and
            // passes straight through.
            if (current.forced || !current.network.IsConnected || Convert.ToInt32(__args[0]) != 8 || !SceneManager.GetActiveScene().name.StartsWith("Scene_Town", StringComparison.Ordinal)) return true;
            try
            {
                if (current.pending != null) throw new InvalidOperationException("Another dungeon entry is pending");
                int realm = Convert.ToInt32(Read(Instance("Tableflip.PlayerStatus"), "DungeonRealm"));
                object quests = Instance("Tableflip.QuestManager");
                MethodInfo access = AccessTools.Method(quests.GetType(), "CanAccessRealm");
                // The realm is checked on the initiator only; followers later receive the floor
                // without their own access check.
                if (!(bool)access.Invoke(quests, new object[] { Enum.ToObject(access.GetParameters()[0].ParameterType, realm) })) throw new InvalidOperationException("This character cannot initiate entry to the locked realm");
                string scene = SceneManager.GetActiveScene().name;
                // Every peer still in a village must have finished loading, so no follower misses
                // the begin message.
                if (current.network.PeerIds.Any(id => SessionRules.Village(current.network.Frame(id).Scene) && !current.network.Frame(id).Ready)) throw new InvalidOperationException("All party members must finish loading before entry");
                // The save is copied before anything changes; a failed copy lands in the catch and
                // blocks the drag.
                current.Backup();
                current.pending = new DragPacket { id = Guid.NewGuid().ToString("N"), sourceScene = scene, campaign = current.campaign(), realm = realm, depth = Convert.ToInt32(Read(Realm(realm), "latestDungeonDepth")), portal = Convert.ToBoolean(Read(Instance("Tableflip.PortalManager"), "IsUsingTownPortal")) };
                // The first drag's id becomes the expedition, and later drags reuse it.
                current.pending.expedition = current.Expedition ?? current.pending.id;
                current.pending.followers = current.network.PeerIds.Where(id => SessionRules.DragFollower(current.network.Frame(id).Ready, current.network.Frame(id).Scene)).ToArray();
                current.sourceMember = current.network.MemberId;
                current.awaitingMembers.Clear();
                foreach (string follower in current.pending.followers) current.awaitingMembers.Add(follower);
                // Resets per-drag state; the 90-second deadline covers the whole transfer.
                current.initiator = true; current.sent = false; current.loadingFollower = false; current.deadline = Time.realtimeSinceStartup + 90f; current.floorReadyAfter = 0f; current.sharedRealm = -1;
                current.Send("drag-begin", current.pending);
                current.Status = "Dungeon drag: initiator loading floor";
                current.log("DRAG_BEGIN realm=" + realm + " depth=" + current.pending.depth);
                // The initiator's own load proceeds; the floor is sent later from Tick once it is
                // loaded.
                return true;
            }
            catch (Exception exception)
            {
                current.Status = "Dungeon drag blocked: " + exception.GetBaseException().Message;
                current.log("DRAG_BLOCKED " + current.Status);
                object player = AccessTools.Field(NativeTypes.Get("Tableflip.Player"), "PlayerChar").GetValue(null);
                if (player is Component playerComponent && playerComponent) AccessTools.Method(player.GetType(), "SetInvincible").Invoke(player, new object[] { false });
                AccessTools.Method(NativeTypes.Get("Tableflip.Fate"), "SetPause").Invoke(null, new object[] { false });
                return false;
            }
        }

        void Backup()
        {
            string directory = Path.Combine(saveDirectory(), "drag-backups"); Directory.CreateDirectory(directory);
            // The timestamp goes down to ten-millionths of a second. File.Copy without overwrite
            // throws if that name already exists or the main save is missing.
            File.Copy(Path.Combine(saveDirectory(), "FateMainSave.save"), Path.Combine(directory, "before-drag-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".save"));
        }

        void Send(string kind, DragPacket packet)
        {
            // Copies the packet so only drag-floor carries the floor JSON and gold; every other
            // kind is sent without them.
            var copy = new DragPacket { id = packet.id, expedition = packet.expedition, followers = packet.followers, sourceScene = packet.sourceScene, campaign = packet.campaign, realm = packet.realm, depth = packet.depth, portal = packet.portal, hasSpawn = packet.hasSpawn, spawnX = packet.spawnX, spawnY = packet.spawnY, spawnZ = packet.spawnZ, seed = packet.seed, gold = kind == "drag-floor" ? packet.gold : null, floor = kind == "drag-floor" ? packet.floor : null };
            // Acknowledgement kinds go to the initiator; every other kind is sent with an empty
            // recipient.
            string recipient = kind == "drag-ready" || kind == "drag-skip" || kind == "drag-reject" ? sourceMember : "";
            network.SendTo(recipient, new WireMessage(kind, PayloadCodec.Encode(copy), "", ""));
        }

        /// <summary>
        /// Returns false only for non-drag kinds, so the caller can route those elsewhere;
        /// malformed or out-of-order drag input throws IOException.
        /// </summary>
        internal bool Receive(WireMessage message)
        {
            if (!message.Kind.StartsWith("drag-", StringComparison.Ordinal)) return false;
            DragPacket packet = PayloadCodec.Decode<DragPacket>(message.Data);
            Guid guid;
            // Bounds: realm 0 to 20, depth 1 to 100000, and a source scene name of at most 128
            // characters that starts with the town prefix.
            if (packet == null || packet.campaign != campaign() || !Guid.TryParseExact(packet.id, "N", out guid) || packet.realm < 0 || packet.realm > 20 || packet.depth < 1 || packet.depth > 100000 || packet.sourceScene == null || packet.sourceScene.Length > 128 || !packet.sourceScene.StartsWith("Scene_Town", StringComparison.Ordinal)) throw new IOException("Invalid dungeon drag destination");
            // At most three distinct, non-empty followers.
            if (!Guid.TryParseExact(packet.expedition, "N", out guid) || packet.followers == null || packet.followers.Length > 3 || packet.followers.Distinct().Count() != packet.followers.Length || packet.followers.Any(string.IsNullOrEmpty)) throw new IOException("Invalid dungeon drag followers");
            if (packet.hasSpawn)
            {
                float[] position = { packet.spawnX, packet.spawnY, packet.spawnZ };
                // Spawn coordinates must be finite and no more than 100000 in absolute value.
                foreach (float value in position) if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 100000f) throw new IOException("Invalid portal arrival position");
            }
            // The host relays messages addressed to another member, and only acknowledgement kinds
            // may be addressed that way.
            if (network.IsHosting && !string.IsNullOrEmpty(message.Recipient) && message.Recipient != network.MemberId) { if (message.Kind != "drag-ready" && message.Kind != "drag-skip" && message.Kind != "drag-reject") throw new IOException("Invalid drag routing"); network.Relay(message); return true; }
            if ((message.Kind == "drag-ready" || message.Kind == "drag-skip") && packet.id == completedDrag) return true;
            // Non-followers ignore begin, floor and cancel, but take the expedition from a begin
            // so a later drag they start shares it.
            if ((message.Kind == "drag-begin" || message.Kind == "drag-floor" || message.Kind == "drag-cancel") && !SessionRules.DragRecipient(network.MemberId, packet.followers) && !(initiator && pending?.id == packet.id)) { if (network.IsHosting) network.Relay(message); if (message.Kind == "drag-begin" && Expedition == null) Expedition = packet.expedition; log("DRAG_IGNORED not a village follower kind=" + message.Kind); return true; }
            if (message.Kind == "drag-begin")
            {
                // A follower already outside the village answers skip so the initiator stops
                // waiting for it.
                if (!SessionRules.Village(SceneManager.GetActiveScene().name)) { if (network.IsHosting) network.Relay(message); network.SendTo(message.Source, new WireMessage("drag-skip", PayloadCodec.Encode(packet), "", "")); log("DRAG_SKIPPED already outside village"); return true; }
                // A busy or unready member rejects, and the initiator cancels its pending drag
                // when the reject arrives.
                if (pending != null || !ready()) { network.SendTo(message.Source, new WireMessage("drag-reject", PayloadCodec.Encode(packet), "", "")); Status = "Dungeon drag rejected: entry collision or peer unavailable"; return true; }
                sourceMember = message.Source;
                Expedition = packet.expedition;
                Backup();
                pending = packet; initiator = sent = loadingFollower = false; deadline = Time.realtimeSinceStartup + 90f; sharedRealm = -1; floorReadyAfter = 0f;
                if (network.IsHosting) network.Relay(message);
                Status = "Dungeon drag: waiting for initiator's saved floor";
            }
            else
            {
                // Every kind except begin must carry the id of the drag this member is pending on.
                if (pending == null || pending.id != packet.id) throw new IOException("Stale dungeon drag message");
                if (pending.expedition != packet.expedition || !pending.followers.SequenceEqual(packet.followers)) throw new IOException("Dungeon drag follower set changed");
                if (pending.realm != packet.realm || pending.depth != packet.depth || pending.portal != packet.portal || pending.sourceScene != packet.sourceScene) throw new IOException("Dungeon drag destination changed during transfer");
                // Reject or cancel ends the drag here; only cancel is relayed by the host.
                if (message.Kind == "drag-reject" || message.Kind == "drag-cancel") { if (network.IsHosting && message.Kind == "drag-cancel") network.Relay(message); pending = null; sharedRealm = -1; ReleaseJoinPause(); Status = "Dungeon drag cancelled by peer"; }
                else if (message.Kind == "drag-floor")
                {
                    // The floor is accepted once, from the initiator, before this member starts
                    // loading.
                    if (initiator || loadingFollower || !ready() || message.Source != sourceMember) throw new IOException("Unexpected floor transfer");
                    if (!SessionRules.Village(SceneManager.GetActiveScene().name)) { if (network.IsHosting) network.Relay(message); Send("drag-skip", pending); pending = null; ReleaseJoinPause(); log("DRAG_SKIPPED left village before transfer"); return true; }
                    object floor = JsonUtility.FromJson(packet.floor, floorType);
                    // The depth and the seed JSON in the received floor must match the packet
                    // before anything is written.
                    if (floor == null || Convert.ToInt32(Read(floor, "depth")) != packet.depth || JsonUtility.ToJson(Read(floor, "savedSeed")) != packet.seed) throw new IOException("Floor/seed verification failed");
                    foreach (string collection in new[] { "monsters", "containers", "droppedItems" }) if (Read(floor, collection) == null) throw new IOException("Missing floor save collection: " + collection);
                    if (network.IsHosting) network.Relay(message);
                    object realm = Realm(packet.realm);
                    AccessTools.Method(realm.GetType(), "SetLastVisitedDungeonDepth").Invoke(realm, new object[] { packet.depth });
                    // Installs the floor into the realm save at that depth, so the forced load
                    // reads it rather than generating a new one.
                    AccessTools.Method(realm.GetType(), "SetDungeonSave").Invoke(realm, new object[] { packet.depth, floor });
                    object status = Instance("Tableflip.PlayerStatus");
                    PropertyInfo targetRealm = AccessTools.Property(status.GetType(), "DungeonRealm");
                    targetRealm.SetValue(status, Enum.ToObject(targetRealm.PropertyType, packet.realm), null);
                    Write(Instance("Tableflip.PortalManager"), "IsUsingTownPortal", packet.portal);
                    Type player = NativeTypes.Get("Tableflip.Player");
                    AccessTools.Field(player, "isComingFromMenu")?.SetValue(null, false);
                    AccessTools.Field(player, "latestStairsUsedWasDown").SetValue(null, true);
                    // The town-door flag is set only for non-portal entries from a town scene.
                    AccessTools.Field(player, "isEnteringDungeonFromTownDoor").SetValue(null, packet.sourceScene != "Scene_Dungeon" && !packet.portal);
                    pending = packet; loadingFollower = true; floorReadyAfter = 0f;
                    Status = "Dungeon drag: loading shared floor";
                    // forced brackets the call so BeforeLoad passes it; the finally clears it even
                    // if Invoke throws.
                    forced = true; try { load.Invoke(null, new[] { Enum.ToObject(load.GetParameters()[0].ParameterType, 8), true, true, null, true, true }); } finally { forced = false; }
                    log("DRAG_FLOOR_APPLIED realm=" + packet.realm + " depth=" + packet.depth + " unlocks=untouched");
                }
                else if (message.Kind == "drag-ready" && sent || message.Kind == "drag-skip")
                {
                    if (initiator)
                    {
                        if (!pending.followers.Contains(message.Source)) throw new IOException("Unexpected drag acknowledgement");
                        awaitingMembers.Remove(message.Source);
                        // Members who left the session are no longer waited for.
                        awaitingMembers.RemoveWhere(id => !network.PeerIds.Contains(id));
                        // The drag completes only once the floor has been sent and no followers
                        // remain outstanding.
                        if (sent && awaitingMembers.Count == 0) { sharedRealm = packet.realm; sharedDepth = packet.depth; Expedition = pending.expedition; completedDrag = pending.id; pending = null; ReleaseJoinPause(); Status = "Dungeon drag: party on shared starting floor"; log("DRAG_COMPLETE initiator"); }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Expected to be polled repeatedly; each step returns early until its condition holds.
        /// </summary>
        internal void Tick()
        {
            // Losing the connection clears all drag and shared-floor state.
            if (!network.IsConnected) { pending = null; sharedRealm = -1; Expedition = null; ReleaseJoinPause(); return; }
            // Back in town with no drag pending, the party is no longer on a shared floor.
            if (pending == null) { if (SceneManager.GetActiveScene().name.StartsWith("Scene_Town", StringComparison.Ordinal)) sharedRealm = -1; return; }
            // A follower drops the drag once the initiator leaves the session.
            if (!initiator && sourceMember != network.MemberId && !network.PeerIds.Contains(sourceMember)) { pending = null; sharedRealm = -1; ReleaseJoinPause(); Status = "Dungeon drag cancelled: initiator disconnected"; return; }
            if (initiator && sent)
            {
                awaitingMembers.RemoveWhere(id => !network.PeerIds.Contains(id));
                if (awaitingMembers.Count == 0) { sharedRealm = pending.realm; sharedDepth = pending.depth; Expedition = pending.expedition; completedDrag = pending.id; pending = null; ReleaseJoinPause(); Status = "Dungeon drag: remaining party loaded"; return; }
            }
            // 90 seconds after the start, the drag is cancelled for everyone.
            if (Time.realtimeSinceStartup > deadline) { Send("drag-cancel", pending); pending = null; sharedRealm = -1; ReleaseJoinPause(); Status = "Dungeon drag timed out"; return; }
            if (!ready() || SceneManager.GetActiveScene().name.StartsWith("Scene_Town", StringComparison.Ordinal)) return;
            if (!Convert.ToBoolean(Read(Instance("Tableflip.QuestManager"), "HasLoaded")) || !Convert.ToBoolean(Read(Instance("Tableflip.PlayerUI"), "InventoryInitialized"))) return;
            // Settle delay: the first qualifying tick at t=50 sets 52, and work proceeds on the
            // first tick at or after 52.
            if (floorReadyAfter == 0f) { floorReadyAfter = Time.realtimeSinceStartup + 2f; return; }
            if (Time.realtimeSinceStartup < floorReadyAfter) return;
            object level = AccessTools.Field(levelType, "currentInstance").GetValue(null);
            if (!(level is Component component) || !component) return;
            int realm = Convert.ToInt32(Read(level, "levelRealm")), depth = Convert.ToInt32(Read(level, "levelDepth"));
            // The loaded level must be exactly the drag destination, or the drag fails.
            if (realm != pending.realm || depth != pending.depth) throw new IOException("Loaded floor differs from drag destination");
            if (initiator && !sent)
            {
                // PreSaveTask writes the live level into the save data, so GetDungeonSave returns
                // the current floor.
                AccessTools.Method(levelType, "PreSaveTask").Invoke(level, new object[] { Data });
                object saved = AccessTools.Method(Realm(realm).GetType(), "GetDungeonSave").Invoke(Realm(realm), new object[] { depth });
                if (saved == null) throw new IOException("Initiator floor save unavailable");
                // Falls back to the player's current position when CaptureSpawn recorded nothing.
                if (pending.portal && !pending.hasSpawn) { Vector3 spawn = (AccessTools.Field(NativeTypes.Get("Tableflip.Player"), "PlayerChar").GetValue(null) as Component).transform.position; pending.hasSpawn = true; pending.spawnX = spawn.x; pending.spawnY = spawn.y; pending.spawnZ = spawn.z; }
                pending.floor = JsonUtility.ToJson(saved);
                pending.seed = JsonUtility.ToJson(Read(saved, "savedSeed"));
                // Round-trips the JSON to confirm the seed survives serialization.
                if (!Read(JsonUtility.FromJson(pending.floor, floorType), "savedSeed").Equals(Read(saved, "savedSeed"))) throw new IOException("Floor serialization lost generation seed");
                pending.gold = CaptureGold(new WorldScope { scene = "Scene_Dungeon", expedition = pending.expedition, campaign = campaign(), realm = realm, depth = depth });
                Send("drag-floor", pending); sent = true; Status = "Dungeon drag: waiting for follower";
                log("DRAG_FLOOR_SENT depth=" + depth + " bytes=" + pending.floor.Length);
            }
            else if (!initiator && loadingFollower)
            {
                // The follower's generated creation seed must equal the initiator's saved seed,
                // both compared as JSON.
                if (JsonUtility.ToJson(Read(level, "creationSeed")) != pending.seed) throw new IOException("Loaded floor generation seed mismatch");
                if (pending.gold != null) ApplyGold(new WorldScope { scene = "Scene_Dungeon", expedition = pending.expedition, campaign = campaign(), realm = realm, depth = depth }, pending.gold);
                if (pending.portal && pending.hasSpawn)
                {
                    object player = AccessTools.Field(NativeTypes.Get("Tableflip.Player"), "PlayerChar").GetValue(null);
                    AccessTools.Method(player.GetType(), "TeleportToPosition").Invoke(player, new object[] { new Vector3(pending.spawnX, pending.spawnY, pending.spawnZ) });
                    log("DRAG_PORTAL_ARRIVAL at initiator portal endpoint");
                }
                // Sends the ready acknowledgement and records the shared floor before clearing
                // pending.
                completedDrag = pending.id; Send("drag-ready", pending); sharedRealm = realm; sharedDepth = depth; Expedition = pending.expedition; pending = null; RestoreArrivalInput("drag-follower"); Status = "Dungeon drag: shared starting floor loaded"; log("DRAG_COMPLETE follower");
            }
        }

        void ReleaseJoinPause()
        {
            // Unpauses only when this instance recorded that it paused the game for the join.
            if (!joinPaused) return;
            joinPaused = false;
            AccessTools.Method(NativeTypes.Get("Tableflip.Fate"), "SetPause").Invoke(null, new object[] { false });
        }

        /// <summary>
        /// Static so it can be called without an instance; re-enables input, unpauses, and logs the
        /// player's input-blocked state only when an instance exists.
        /// </summary>
        internal static void RestoreArrivalInput(string reason)
        {
            Type broker = NativeTypes.Get("Cleverous.Prodigy.Input.InputBroker");
            object instance = AccessTools.Property(broker, "Instance").GetValue(null, null);
            AccessTools.Method(broker, "EnableAllInput").Invoke(instance, null);
            AccessTools.Method(NativeTypes.Get("Tableflip.Fate"), "SetPause").Invoke(null, new object[] { false });
            object player = AccessTools.Field(NativeTypes.Get("Tableflip.Player"), "PlayerChar").GetValue(null);
            object inputBlocked = player == null ? null : AccessTools.Property(NativeTypes.Get("Cleverous.Prodigy.ProdigyPlayer"), "IsInputBlocked").GetValue(player, null);
            current?.log("ARRIVAL_INPUT_RESTORED reason=" + reason + " input-blocked=" + (inputBlocked?.ToString()) + " time-scale=" + Time.timeScale + "; personal menu input gate retained");
        }

        internal void Fail(Exception exception)
        {
            // Peers are told to cancel only while connected; local drag state is cleared in any
            // case.
            if (pending != null && network.IsConnected) Send("drag-cancel", pending);
            pending = null; sharedRealm = -1; ReleaseJoinPause();
            Status = "Dungeon drag failed: " + exception.GetBaseException().Message;
            log("DRAG_FAILED " + Status);
        }
    }
}

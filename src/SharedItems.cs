/*
 * Mirrors item, gold and orb drops between connected players, with the host as the single
 * authority over who receives each one. Harmony hooks on the game's drop, landing, pickup and
 * spawn methods turn local events into DropPacket messages: peers send "item-propose" and
 * "item-claim", and the host answers with "item-spawn", "item-reserved", "item-offer",
 * "item-remove" or "item-restore". Pickups never grant directly. The host reserves the claim in a
 * DropLedger and offers it to one recipient. The recipient grants locally, saves a receipt and
 * reports back, and the host then resolves the drop as claimed or restores it. Every record change
 * is appended to a journal, which the constructor replays so interrupted transfers are held rather
 * than granted twice, while the static `current` instance and the `replay` counter connect the
 * static hook callbacks to this state.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace FateDiagnostics
{
    internal sealed class SharedItems
    {
        /// <summary>
        /// The patched hook methods are static, so they reach the live instance only through this
        /// field. Constructing another instance redirects every hook to the newer one.
        /// </summary>
        static SharedItems current;
        readonly LoopbackSession network;
        readonly Func<Component> player;
        readonly Func<int> campaign;
        readonly Func<string> scene;
        readonly Func<bool> ready;
        readonly Func<WorldScope> scope;
        readonly Action<string> log;
        readonly string journalPath;
        /// <summary>
        /// Keyed by drop id, or by quest group id for quest rewards. State moves through strings
        /// such as "available", "reserved", "grant-started", "grant-pending-save", "received",
        /// "claimed", "floor-saved" and "replica-removed". Other methods compare those exact
        /// strings.
        /// </summary>
        readonly Dictionary<string, Record> records = new Dictionary<string, Record>();
        /// <summary>
        /// Maps the Unity instance id of a live world object to its drop id. Hooks use it to tell
        /// shared objects from ordinary ones, so every path that detaches or destroys a shared
        /// object must remove its entry.
        /// </summary>
        readonly Dictionary<int, string> nativeIds = new Dictionary<int, string>();
        /// <summary>
        /// Landing points reported by DroppedItem.Drop or DoDropBounce, keyed by object instance
        /// id. AfterDrop reads and removes each entry in the same drop call.
        /// </summary>
        readonly Dictionary<int, Vector3> landingTargets = new Dictionary<int, Vector3>();
        /// <summary>
        /// Items the local player removed from inventory with the reason "Drop", stamped with
        /// realtimeSinceStartup. BeforeDrop treats such an item as player-dropped for 3 seconds.
        /// </summary>
        readonly Dictionary<object, float> recentlyRemoved = new Dictionary<object, float>();
        /// <summary>
        /// Drop id to the time of the last local orb claim. OrbPickup uses it to ignore repeated
        /// touches within 0.5 s, and RemoveNative clears the entry.
        /// </summary>
        readonly Dictionary<string, float> orbClaims = new Dictionary<string, float>();
        /// <summary>
        /// Claim ids this process has already started granting. The set lives in memory only, and
        /// the journal covers restarts.
        /// </summary>
        readonly HashSet<string> granted = new HashSet<string>();
        readonly DropLedger ledger = new DropLedger();
        internal string Status { get; private set; } = "Shared items/gold: ready for connected testing";
        readonly DropAnnouncements announcements = new DropAnnouncements();
        readonly HashSet<string> pendingQuestRewards = new HashSet<string>();
        /// <summary>
        /// replay is a nesting counter that stays above zero while the plugin calls native methods
        /// itself, so the hooks let those calls run untouched. spawnedGold receives the pile that
        /// GoldCreated sees during such a call.
        /// </summary>
        GameObject root; int replay; Type itemType, saveType; Component spawnedGold;
        /// <summary>
        /// Optional callbacks assigned after construction. Callers null-check each one before use,
        /// so an unset callback yields no expedition, no quest key or no owner.
        /// </summary>
        internal Func<string> Expedition;
        internal Func<object, string> QuestItemKey;
        internal Func<object, string[]> QuestItemOwners;
        internal Func<string, string> QuestOwnerForMember;
        /// <summary>
        /// indexedDrops is the floor scope Tick last indexed, and null forces a re-index.
        /// arrivalResend asks Tick to rebroadcast after ApplyArrival. nextReceiptQuery paces
        /// receipt queries. endedWhileWaiting makes a host disconnect end the session once.
        /// </summary>
        WorldScope indexedDrops; bool arrivalResend; float nextReceiptQuery; bool endedWhileWaiting;
        /// <summary>
        /// True only when the session is ready and the scene name begins with "Scene_Town".
        /// LocalMatch uses it for drops with no scope or depth 0.
        /// </summary>
        bool Town => ready() && scene().StartsWith("Scene_Town", StringComparison.Ordinal);
        WorldScope ActiveScope => scope() ?? SoloDungeonScope();
        /// <summary>
        /// Most hooks check this before doing anything, so nothing is shared while disconnected,
        /// while the plugin's connection block is set, before the session is ready, or outside a
        /// known scope.
        /// </summary>
        bool CanShare => network.IsConnected && !Plugin.ConnectionBlocked && ready() && ActiveScope != null;
        /// <summary>
        /// Returns the current level generator's creationSeed as JSON, or null when no level is
        /// active. Saved gold stores it so CaptureDragGold only restores piles to the same
        /// generated floor.
        /// </summary>
        string NativeSeed()
        {
            object level = AccessTools.Field(NativeTypes.Get("Tableflip.LevelGenerator"), "currentInstance").GetValue(null);
            return level == null ? null : JsonUtility.ToJson(Read(level, "creationSeed"));
        }
        WorldScope SoloDungeonScope()
        {
            // Compatibility fallback while an unchanged older client is the selected host.
            if (!network.IsConnected || !ready() || scene() != "Scene_Dungeon" || Expedition?.Invoke() == null) return null;
            // Realm and depth come from the live level generator, so the fallback scope always
            // describes the floor currently loaded.
            var active = AccessTools.Field(NativeTypes.Get("Tableflip.LevelGenerator"), "currentInstance").GetValue(null);
            return new WorldScope { scene = scene(), campaign = campaign(), expedition = Expedition(), realm = Convert.ToInt32(Read(active, "levelRealm")), depth = Convert.ToInt32(Read(active, "levelDepth")) };
        }
        /// <summary>
        /// A drop is local when campaign and scene match. Town drops (null scope or depth 0) also
        /// need Town, and floor drops must match the fallback dungeon scope built from the loaded
        /// level rather than the value of scope().
        /// </summary>
        bool LocalMatch(DropPacket data) =>
            data.campaign == campaign() && data.scene == scene() && ready() &&
            (data.scope == null || data.scope.depth == 0 ? Town : data.scope.Matches(SoloDungeonScope()));
        /// <summary>
        /// Checks a drop against a peer's recent frame instead of local state. The peer is the
        /// given member, else the context peer, else the first peer whose frame is Ready. Floor
        /// drops must also share the local expedition and the frame's realm and depth.
        /// </summary>
        bool PeerMatch(DropPacket data, string member = null)
        {
            var frame = network.RecentFrame(member ?? network.ContextPeer ?? Array.Find(network.PeerIds, id => network.Frame(id).Ready), 2);
            if (!frame.Ready || frame.Campaign != campaign() || frame.Scene != data.scene) return false;
            return data.scope == null || data.scope.depth == 0 ? true : data.scope.expedition == Expedition?.Invoke() && data.scope.realm == frame.Realm && data.scope.depth == frame.Depth;
        }
        string Role => network.MemberId;
        /// <summary>
        /// Data is the shared packet. Native is the live world object, or null while off-floor or
        /// taken. HolderSlot is the save slot uniqueId at record time. Canonical means the host
        /// created or confirmed the record, and only canonical records are exported or used for
        /// duplicate and floor filtering.
        /// </summary>
        sealed class Record { internal DropPacket Data; internal Component Native; internal bool LocalOrigin; internal uint HolderSlot; internal bool Canonical; internal string State = "available"; }

        /// <summary>
        /// Resolves the game types, installs every hook, then rebuilds records from the journal.
        /// Every patch target is looked up by name, so a renamed native method fails here rather
        /// than later.
        /// </summary>
        internal SharedItems(Harmony harmony, Assembly game, LoopbackSession network, Func<Component> player, Func<int> campaign,
            Func<string> scene, Func<bool> ready, Func<WorldScope> scope, string journalPath, Action<string> log)
        {
            // Set before patching so any hook that fires during construction already reaches this
            // instance.
            current = this;
            this.network = network; this.player = player; this.campaign = campaign; this.scene = scene; this.ready = ready; this.scope = scope; this.journalPath = journalPath; this.log = log;
            itemType = game.GetType("Tableflip.Item", true); saveType = game.GetType("Tableflip.ItemSaveData", true);
            harmony.Patch(AccessTools.Method(itemType, "Drop"), prefix: new HarmonyMethod(typeof(SharedItems), nameof(BeforeDrop)), postfix: new HarmonyMethod(typeof(SharedItems), nameof(AfterDrop)));
            harmony.Patch(AccessTools.Method(game.GetType("Tableflip.Character"), "RemoveItemFromInventory"), prefix: new HarmonyMethod(typeof(SharedItems), nameof(Removed)));
            harmony.Patch(AccessTools.Method(game.GetType("Tableflip.DroppedItem"), "Interact"), prefix: new HarmonyMethod(typeof(SharedItems), nameof(Pickup)));
            harmony.Patch(AccessTools.Method(game.GetType("Tableflip.DroppedItem"), "Drop"), postfix: new HarmonyMethod(typeof(SharedItems), nameof(Landing)));
            harmony.Patch(AccessTools.Method(game.GetType("Tableflip.DroppedItem"), "DoDropBounce"), prefix: new HarmonyMethod(typeof(SharedItems), nameof(BounceDestination)));
            harmony.Patch(AccessTools.Method(game.GetType("Tableflip.GoldPileTrigger"), "Init"), postfix: new HarmonyMethod(typeof(SharedItems), nameof(GoldCreated)));
            harmony.Patch(AccessTools.Method(game.GetType("Tableflip.GoldPileTrigger"), "OnTriggerEnter"), prefix: new HarmonyMethod(typeof(SharedItems), nameof(GoldPickup)));
            harmony.Patch(AccessTools.Method(game.GetType("Tableflip.LevelGenerator"), "UpdateSaveData"), prefix: new HarmonyMethod(typeof(SharedItems), nameof(CleanSaveList)));
            var orb = game.GetType("Tableflip.OrbTrigger", true);
            harmony.Patch(AccessTools.Method(orb, "Init"), postfix: new HarmonyMethod(typeof(SharedItems), nameof(OrbCreated)));
            harmony.Patch(AccessTools.Method(orb, "TryCollision"), prefix: new HarmonyMethod(typeof(SharedItems), nameof(OrbPickup)));
            harmony.Patch(AccessTools.Method(orb, "Start"), prefix: new HarmonyMethod(typeof(SharedItems), nameof(OrbStart)));
            log("SHARED_ORB_HOOKS installed native effects and exclusive pickup claims");
            // Each journal line is one encoded record snapshot. Later lines overwrite earlier ones
            // for the same id, so only the last known state of each drop is kept. A line that
            // fails to decode is skipped rather than aborting startup.
            if (File.Exists(journalPath))
            {
                var values = new Dictionary<string, ItemJournal>();
                foreach (string line in File.ReadLines(journalPath))
                {
                    try { var item = PayloadCodec.Decode<ItemJournal>(PayloadCodec.Pack(line, 2<<20)); if (item?.drop?.id != null) values[item.drop.id] = item; }
                    catch { }
                }
                // Only some states are rebuilt. Received, failed and reserved transfers keep their
                // state, and a reserved one also has its ledger reservation restored with the
                // saved claim, so a new claim cannot take it. Claimed, removed and superseded
                // drops are not reloaded.
                foreach (ItemJournal item in values.Values)
                    if (item.state == "received" || item.state == "grant-failed" || item.state == "reserved")
                    {
                        records[item.drop.id] = new Record { Data = item.drop, LocalOrigin = item.localOrigin, State = item.state, HolderSlot = item.holderSlot };
                        if (item.state == "reserved") { ledger.Register(item.drop.id); ledger.Reserve(item.drop.id, item.drop.claim); }
                    }
                // Quest reward entries are reloaded so GrantQuestReward can recognise a group it
                // already started or finished.
                foreach (ItemJournal item in values.Values)
                    if (item.state.StartsWith("quest-reward-", StringComparison.Ordinal))
                        records[item.drop.id] = new Record { Data = item.drop, LocalOrigin = true, State = item.state, HolderSlot = item.holderSlot };
                // Only drops this client created come back as available. Replicas of other
                // players' drops are rebuilt from the host instead.
                foreach (ItemJournal item in values.Values)
                    if (item.localOrigin && item.state == "available")
                        records[item.drop.id] = new Record { Data = item.drop, LocalOrigin = true, HolderSlot = item.holderSlot };
                // Floor-saved entries return only for gold that has a level seed, because
                // CaptureDragGold needs that seed to match them to a floor.
                foreach (ItemJournal item in values.Values)
                    if (item.state == "floor-saved" && item.drop.gold > 0 && item.drop.nativeSeed != null)
                        records[item.drop.id] = new Record { Data = item.drop, State = item.state, LocalOrigin = item.localOrigin, HolderSlot = item.holderSlot };
                // A grant that was reserved or started when the journal ended only sets this
                // status. No pass above rebuilds grant-started records, so nothing is granted
                // again automatically.
                foreach (ItemJournal item in values.Values)
                    if (item.state == "reserved" || item.state == "grant-started") Status = "Interrupted item transfer held in journal; no automatic duplicate grant";
            }
        }
        /// <summary>
        /// Null-tolerant wrapper. A null target reads as null instead of throwing, so chained reads
        /// on missing objects give null.
        /// </summary>
        static object Read(object value, string name) => value == null ? null : NativeMember.Read(value, name);
        /// <summary>
        /// Finds the method by name on the runtime type and invokes it. The arguments must bind to
        /// that method's parameters.
        /// </summary>
        static object Invoke(object value, string name, params object[] args) => AccessTools.Method(value.GetType(), name).Invoke(value, args);
        /// <summary>
        /// The current save slot's uniqueId. It tags records so town returns and saved gold only
        /// apply to the character that dropped them.
        /// </summary>
        uint Slot() => Convert.ToUInt32(Read(AccessTools.Property(NativeTypes.Get("Tableflip.SaveData"), "CurrentSaveSlot").GetValue(null, null), "uniqueId"));
        /// <summary>
        /// Prefix on Character.RemoveItemFromInventory. When the local player removes an item and
        /// the second argument reads "Drop", the item object is stamped so the following Item.Drop
        /// counts as a player throw.
        /// </summary>
        static void Removed(object __instance, object[] __args) { if (current.replay == 0 && current.CanShare && __instance == (object)current.player() && __args.Length >= 2 && __args[1].ToString() == "Drop") current.recentlyRemoved[__args[0]] = Time.realtimeSinceStartup; }
        /// <summary>
        /// Prefix on Item.Drop. Harmony passes __state on to AfterDrop. The drop is shared on any
        /// floor (depth above 0), when the item is still in the player's inventory, or when it was
        /// removed under 3 s ago. For example, removed at 10.0 and dropped at 12.5 is shared in
        /// town, while a drop at 13.1 is not.
        /// </summary>
        static void BeforeDrop(object __instance, ref bool __state)
        {
            __state = false;
            if (current.replay != 0 || !current.CanShare) return;
            var list = Read(current.player(), "inventory") as IList;
            __state = current.ActiveScope.depth > 0 || (list != null && list.Contains(__instance)) || current.recentlyRemoved.TryGetValue(__instance, out float at) && Time.realtimeSinceStartup - at < 3;
        }
        /// <summary>
        /// Postfix on DroppedItem.Drop. When the fourth argument is true, the object's current
        /// position is the landing point. Otherwise the third argument is used, unless a landing
        /// point is already stored for that object.
        /// </summary>
        static void Landing(object __instance, object[] __args)
        {
            if (current.replay != 0 || !current.CanShare || !(__instance is Component native) || __args.Length < 4) return;
            int instance = native.GetInstanceID();
            if (Convert.ToBoolean(__args[3])) current.landingTargets[instance] = native.transform.position;
            else if (!current.landingTargets.ContainsKey(instance)) current.landingTargets[instance] = (Vector3)__args[2];
        }
        /// <summary>
        /// Prefix on DoDropBounce. The bounce target in the second argument overrides any earlier
        /// landing point.
        /// </summary>
        static void BounceDestination(object __instance, object[] __args)
        {
            if (current.replay != 0 || !current.CanShare || !(__instance is Component native)) return;
            current.landingTargets[native.GetInstanceID()] = (Vector3)__args[1];
        }
        /// <summary>
        /// Postfix on Item.Drop. The landing entry is removed even for unshared drops, so the
        /// dictionary does not grow. The packet animates when the second argument is false and
        /// starts from the first argument when that is a Vector3. Failures are logged, and the
        /// native drop already in the world stays.
        /// </summary>
        static void AfterDrop(object __instance, object __result, bool __state, object[] __args)
        {
            if (!(__result is Component native)) return;
            int instance = native.GetInstanceID();
            Vector3 landing = current.landingTargets.TryGetValue(instance, out Vector3 known) ? known : native.transform.position;
            current.landingTargets.Remove(instance);
            if (!__state) return;
            try { current.LocalDrop(__instance, native, landing, __args.Length > 1 && !Convert.ToBoolean(__args[1]), __args.Length > 0 && __args[0] is Vector3 v ? v : landing); }
            catch (Exception ex) { current.log("SHARED_DROP_FAILED " + ex.Message); }
        }
        /// <summary>
        /// Prefix on DroppedItem.Interact. Returning true runs the native pickup, which only
        /// happens for untracked objects. Tracked objects always return false, and the pickup
        /// becomes a claim with a fresh GUID that the host checks in HostClaim.
        /// </summary>
        static bool Pickup(object __instance, object[] __args)
        {
            if (current.replay != 0 || !(__instance is Component native)) return true;
            if (!current.nativeIds.TryGetValue(native.GetInstanceID(), out string id))
            {
                // An untracked quest item during a connected session is probably still awaiting
                // its record, so the pickup is refused with a notice instead of being taken
                // natively.
                if (current.network.IsConnected && Convert.ToBoolean(Read(Read(native, "Item"), "isQuestItem")))
                {
                    SessionPause.ShowNotice("Synchronizing quest item. Try again in a moment.");
                    return false;
                }
                return true;
            }
            // Only the local player can claim, and only while connected, unblocked and in the same
            // scene and floor as the drop.
            if (!current.network.IsConnected || Plugin.ConnectionBlocked || !current.LocalMatch(current.records[id].Data) || __args.Length == 0 || __args[0] != (object)current.player()) return false;
            // The claim works on a copy, so the stored record keeps its own claim and recipient
            // until the host answers.
            var request = current.Copy(current.records[id].Data);
            current.StampQuestItem(request);
            if (!ItemTransferRules.CanClaimQuest(request, current.QuestOwnerForMember?.Invoke(current.Role)))
            {
                SessionPause.ShowNotice("Quest item reserved for its quest owner. They can pick it up and drop it to share.");
                return false;
            }
            request.claim = Guid.NewGuid().ToString("N"); request.recipient = current.Role;
            if (current.network.IsHosting) current.HostClaim(request); else current.Send("item-claim", request);
            return false;
        }
        /// <summary>
        /// Postfix on GoldPileTrigger.Init. During replay it only hands the new pile to Spawn
        /// through spawnedGold. Otherwise a connected client on a floor (depth 1 or more) records
        /// each positive pile with the level seed and the death-gold flag and announces it.
        /// </summary>
        static void GoldCreated(object __instance)
        {
            if (!(__instance is Component native)) return; if (current.replay != 0) { current.spawnedGold = native; return; }
            var active = current.scope() ?? current.SoloDungeonScope();
            if (!current.network.IsConnected || active == null || active.depth < 1) return;
            int amount = Convert.ToInt32(Read(native, "GoldAmount")); if (amount <= 0) return;
            Vector3 position = native.transform.position;
            DropPacket data = new DropPacket { id = Guid.NewGuid().ToString("N"), scope = active, nativeSeed = current.NativeSeed(), deathGold = SharedDeath.DroppingDeathGold, scene = current.scene(), campaign = current.campaign(), sourceSlot = current.Slot(), gold = amount, x = position.x, y = position.y, z = position.z };
            current.AddRecord(data, native, true);
            if (current.network.IsHosting) { current.ledger.Register(data.id); current.Send("item-spawn", data); }
            else current.Send("item-propose", data);
        }
        /// <summary>
        /// Prefix on GoldPileTrigger.OnTriggerEnter. Untracked piles behave natively. A tracked
        /// pile is never collected locally: the entering collider must carry the local player's
        /// component, and then a claim goes to the host.
        /// </summary>
        static bool GoldPickup(object __instance, object[] __args)
        {
            if (current.replay != 0 || !(__instance is Component native) || !current.nativeIds.TryGetValue(native.GetInstanceID(), out string id)) return true;
            if (!current.network.IsConnected || Plugin.ConnectionBlocked || !current.LocalMatch(current.records[id].Data) || !(__args[0] is Collider c) || !c || (object)c.GetComponent(current.player().GetType()) != current.player()) return false;
            DropPacket request = current.Copy(current.records[id].Data); request.claim = Guid.NewGuid().ToString("N"); request.recipient = current.Role;
            if (current.network.IsHosting) current.HostClaim(request); else current.Send("item-claim", request);
            return false;
        }
        /// <summary>
        /// Postfix on OrbTrigger.Init for orbs created on a floor while sharing. The orb's item
        /// snapshot becomes the packet, so every client builds the same orb.
        /// </summary>
        static void OrbCreated(object __instance)
        {
            if (current.replay != 0 || !current.CanShare || current.ActiveScope.depth < 1 || !(__instance is Component native)) return;
            object item = Read(native, "Item"); if (item == null) return;
            Vector3 position = native.transform.position;
            DropPacket data = new DropPacket { id = Guid.NewGuid().ToString("N"), orb = true, scope = current.ActiveScope, scene = current.scene(), campaign = current.campaign(), sourceSlot = current.Slot(), item = JsonUtility.ToJson(Invoke(item, "GetItemSave")), x = position.x, y = position.y, z = position.z };
            current.AddRecord(data, native, true);
            if (current.network.IsHosting) { current.ledger.Register(data.id); current.Send("item-spawn", data); } else current.Send("item-propose", data);
            current.log("SHARED_ORB_CREATED id=" + data.id + " name=" + Read(item, "displayName"));
        }
        /// <summary>
        /// Prefix on OrbTrigger.Start. For shared orbs the native Start is skipped. The orb goes on
        /// the "PlayerTrigger" layer, stops dropping and floats through its own DoFloat coroutine.
        /// </summary>
        static bool OrbStart(object __instance)
        {
            if (!(__instance is Component native) || !current.nativeIds.ContainsKey(native.GetInstanceID())) return true;
            native.gameObject.layer = LayerMask.NameToLayer("PlayerTrigger");
            AccessTools.Field(native.GetType(), "isDropping").SetValue(native, false);
            ((MonoBehaviour)native).StartCoroutine((IEnumerator)Invoke(native, "DoFloat"));
            return false;
        }
        /// <summary>
        /// Prefix on OrbTrigger.TryCollision. Untracked orbs behave natively. A shared orb is only
        /// claimed when it is still available and untriggered and the local player touches it.
        /// Repeat touches within 0.5 s are ignored: a touch at 5.0 blocks 5.3, while 5.6 sends a
        /// new claim with a new GUID.
        /// </summary>
        static bool OrbPickup(object __instance, object[] __args)
        {
            if (current.replay != 0 || !(__instance is Component native) || !current.nativeIds.TryGetValue(native.GetInstanceID(), out string id)) return true;
            if (!current.CanShare || current.records[id].State != "available" || Convert.ToBoolean(Read(native, "HasTriggered")) || Convert.ToBoolean(Read(native, "isDropping"))) return false;
            if (!(__args[0] is Collider collider) || !collider || (object)collider.GetComponent(current.player().GetType()) != current.player()) return false;
            if (current.orbClaims.TryGetValue(id, out float at) && Time.realtimeSinceStartup - at < 0.5f) return false;
            current.orbClaims[id] = Time.realtimeSinceStartup;
            DropPacket request = current.Copy(current.records[id].Data); request.claim = Guid.NewGuid().ToString("N"); request.recipient = current.Role;
            if (current.network.IsHosting) current.HostClaim(request); else current.Send("item-claim", request);
            return false;
        }
        /// <summary>
        /// Instantiates the database's orbPrefab at the packet position and runs Init inside
        /// replay, so OrbCreated does not mistake it for a new drop.
        /// </summary>
        Component SpawnOrb(DropPacket data)
        {
            var prefabHost = AccessTools.Property(NativeTypes.Get("Tableflip.FateDB"), "Instance").GetValue(null, null);
            object prefab = Read(prefabHost, "orbPrefab");
            UnityEngine.Object raw = UnityEngine.Object.Instantiate(prefab as UnityEngine.Object, new Vector3(data.x, data.y, data.z), Quaternion.identity);
            Component native = raw as Component ?? ((GameObject)raw).GetComponent(NativeTypes.Get("Tableflip.OrbTrigger"));
            replay++; try { Invoke(native, "Init", MakeItem(data.item)); } finally { replay--; }
            return native;
        }
        /// <summary>
        /// Grants an orb by spawning a temporary copy and colliding it with the player inside
        /// replay, so OrbPickup lets the native effect run. HasTriggered reports success. The copy
        /// is destroyed whether or not it applied, and a missing player collider throws to
        /// ReceiveOffer.
        /// </summary>
        bool GrantOrb(DropPacket data)
        {
            Collider playerCollider = Read(player(), "myCollider") as Collider;
            if (!playerCollider) throw new InvalidOperationException("Player orb pickup collider missing");
            Component native = SpawnOrb(data);
            try
            {
                AccessTools.Field(native.GetType(), "isDropping").SetValue(native, false);
                replay++; try { Invoke(native, "TryCollision", playerCollider); } finally { replay--; }
                bool success = Convert.ToBoolean(Read(native, "HasTriggered"));
                log("SHARED_ORB_APPLIED id=" + data.id + " recipient=" + Role + " success=" + success);
                return success;
            }
            finally { if (native) UnityEngine.Object.Destroy(native.gameObject); }
        }
        /// <summary>
        /// Deep copy through an encode and decode round trip, so later edits never reach the stored
        /// record.
        /// </summary>
        DropPacket Copy(DropPacket data) => PayloadCodec.Decode<DropPacket>(PayloadCodec.Encode(data));
        /// <summary>
        /// Builds the shared packet for a drop accepted by BeforeDrop. playerDropped is true when
        /// the item came out of the inventory. questReleased also requires a quest item that the
        /// local member could claim.
        /// </summary>
        void LocalDrop(object item, Component native, Vector3 pos, bool animate, Vector3 start)
        {
            bool removedFirst = recentlyRemoved.ContainsKey(item) || (Read(player(), "inventory") is IList list && list.Contains(item));
            recentlyRemoved.Remove(item);
            DropPacket data = new DropPacket { id = Guid.NewGuid().ToString("N"), scene = scene(), campaign = campaign(), sourceSlot = Slot(), scope = ActiveScope, item = JsonUtility.ToJson(Invoke(item, "GetItemSave")), x = pos.x, y = pos.y, z = pos.z,
                animate = animate, startX = start.x, startY = start.y, startZ = start.z, playerDropped = removedFirst, questKey = Convert.ToBoolean(Read(item, "isQuestItem")) ? QuestItemKey?.Invoke(item) : null };
            StampQuestItem(data);
            data.questReleased = data.questItem && removedFirst && ItemTransferRules.CanClaimQuest(data, QuestOwnerForMember?.Invoke(Role));
            // A host drop that duplicates a canonical quest item is removed from the world with no
            // record or message, leaving one copy in play.
            if (network.IsHosting && DuplicateQuestDrop(data))
            {
                var duplicate = new Record { Data = data, Native = native };
                RemoveNative(duplicate);
                log("QUEST_DUPLICATE_DROP_SUPPRESSED key=" + data.questKey);
                return;
            }
            AddRecord(data, native, true);
            if (network.IsHosting) { ledger.Register(data.id); Send("item-spawn", data); } else Send("item-propose", data);
            Status = "Shared drop created";
            log("SHARED_DROP " + data.id);
        }
        /// <summary>
        /// Only canonical records count, so a peer's unconfirmed replica cannot block a drop.
        /// </summary>
        bool DuplicateQuestDrop(DropPacket data) =>
            records.Values.Any(r => r.Canonical && ItemTransferRules.DuplicateQuest(data, r.Data, r.State));
        /// <summary>
        /// One persistent parent survives scene loads so town drops outlive scene changes. The
        /// parent is recreated if it was destroyed.
        /// </summary>
        void EnsureRoot()
        {
            if (root) return; root = new GameObject("Fate.SharedTownDrops");
            UnityEngine.Object.DontDestroyOnLoad(root);
        }
        /// <summary>
        /// Every new record goes through here. Non-gold objects are moved under the persistent root
        /// while gold piles keep their parent. The id mapping is set, and the record is journaled
        /// at once. Host records are canonical immediately, while a peer's record becomes canonical
        /// when the host's item-spawn returns.
        /// </summary>
        void AddRecord(DropPacket data, Component native, bool localOrigin)
        {
            StampQuestItem(data);
            if (native)
            {
                EnsureRoot();
                if (data.gold == 0) native.transform.SetParent(root.transform, true);
            }
            var record = new Record { Data = data, Native = native, LocalOrigin = localOrigin, HolderSlot = Slot(), Canonical = network.IsHosting };
            records[data.id] = record; if (native) nativeIds[native.GetInstanceID()] = data.id;
            Journal(record);
        }
        /// <summary>
        /// Append-only. Each state change adds one encoded line, and the constructor keeps the last
        /// line per id.
        /// </summary>
        void Journal(Record record) => File.AppendAllText(journalPath, PayloadCodec.Unpack(PayloadCodec.Encode(new ItemJournal { drop = record.Data, state = record.State, localOrigin = record.LocalOrigin, holderSlot = record.HolderSlot }), 2<<20) + Environment.NewLine);
        /// <summary>
        /// Fills the quest fields from the item snapshot. Non-quest items have release and owners
        /// cleared. A quest item that already has a key and owners is left alone. Otherwise the
        /// item is rebuilt to ask the callbacks, and owners are only replaced by a non-empty
        /// result.
        /// </summary>
        void StampQuestItem(DropPacket data)
        {
            if (string.IsNullOrEmpty(data.item)) return;
            var save = JsonUtility.FromJson(data.item, saveType);
            data.questItem = Convert.ToBoolean(Read(save, "isQuestItem"));
            if (!data.questItem) { data.questReleased = false; data.questOwners = null; return; }
            if (data.questKey != null && data.questOwners != null && data.questOwners.Length > 0) return;
            var item = MakeItem(data.item);
            data.questKey = data.questKey ?? QuestItemKey?.Invoke(item);
            var owners = QuestItemOwners?.Invoke(item);
            if (owners != null && owners.Length > 0) data.questOwners = owners;
        }
        /// <summary>
        /// Only the host's offers and receipt queries name the recipient. Every other kind, and
        /// everything a peer sends, goes with an empty target.
        /// </summary>
        void Send(string kind, DropPacket data)
        {
            // Outcomes are personal messages from the one host; peers still reject any sender mismatch.
            string to = network.IsHosting && (kind == "item-offer" || kind == "item-receipt-query") ? data.recipient : "";
            network.SendTo(to, new WireMessage(kind, PayloadCodec.Encode(data), "", ""));
        }
        /// <summary>
        /// Returns false for messages outside the "item-" family and true for every item message,
        /// handled or dropped. Messages from a wrong sender throw IOException to the caller instead
        /// of being logged.
        /// </summary>
        internal bool Receive(WireMessage message)
        {
            if (!message.Kind.StartsWith("item-", StringComparison.Ordinal)) return false;
            if (!network.IsHosting && message.Source != network.HostId) throw new IOException("Only host sends item decisions");
            DropPacket data = PayloadCodec.Decode<DropPacket>(message.Data);
            if (network.IsHosting && (message.Kind == "item-result" || message.Kind == "item-receipt-result") && data?.recipient != message.Source) throw new IOException("Wrong item receipt owner");
            // Receipt recovery deliberately survives a host's temporary connection hold.
            if (data != null && network.IsConnected && data.campaign == campaign() && !string.IsNullOrEmpty(data.id) && !string.IsNullOrEmpty(data.claim))
            {
                if (message.Kind == "item-receipt-query" && !network.IsHosting)
                {
                    // A peer answers only for a record with the same claim in one of four states.
                    // Received or claimed answers success, grant-failed answers failure, and
                    // reserved answers "unstarted". Records in grant-started or grant-pending-save
                    // get no answer, so the host keeps asking.
                    if (records.TryGetValue(data.id, out Record candidate) && candidate.Data.claim == data.claim && (candidate.State == "received" || candidate.State == "claimed" || candidate.State == "reserved" || candidate.State == "grant-failed"))
                    {
                        data.success = candidate.State == "received" || candidate.State == "claimed"; data.receiptState = data.success ? "received" : candidate.State == "grant-failed" ? "grant-failed" : "unstarted"; Send("item-receipt-result", data);
                    }
                    return true;
                }
                if (message.Kind == "item-receipt-result" && network.IsHosting)
                {
                    // The host resolves when ResolveReceipt accepts the reported state. If the
                    // grant never started and the record is still reserved for the same claim and
                    // recipient, the offer is delivered again.
                    if (ItemTransferRules.ResolveReceipt(data.receiptState, data.success)) Resolve(data);
                    else if (data.receiptState == "unstarted" && records.TryGetValue(data.id, out Record held) && held.State == "reserved" && held.Data.claim == data.claim && held.Data.recipient == data.recipient)
                        DeliverReserved(Copy(held.Data));
                    return true;
                }
            }
            // Other item messages still obey that hold and simply timeout on the sender.
            bool liveResult = data != null && message.Kind == "item-result" && network.IsHosting && records.TryGetValue(data.id, out Record answered) && answered.Data.claim == data.claim && answered.Data.recipient == message.Source;
            bool liveOffer = data != null && !network.IsHosting && (message.Kind == "item-spawn" || message.Kind == "item-reserved" || message.Kind == "item-remove" || message.Kind == "item-restore" || message.Kind == "item-reject" || message.Kind == "item-denied");
            bool playerRequest = network.IsHosting && (message.Kind == "item-propose" || message.Kind == "item-claim");
            if (data == null || string.IsNullOrEmpty(data.id) || data.id.Length > 64 || data.campaign != campaign() || !network.IsConnected
                || Plugin.ConnectionBlocked && !liveResult && !liveOffer
                || !liveResult && !liveOffer && !(playerRequest ? PeerMatch(data) : LocalMatch(data)))
            {
                log("ITEM_STALE_MESSAGE " + message.Kind);
                return true;
            }
            // A repeated proposal for a known id is ignored. The sender's quest key and owners are
            // discarded and recomputed on the host, and release is judged against the sender's own
            // quest ownership.
            if (message.Kind == "item-propose" && network.IsHosting)
            {
                if (records.ContainsKey(data.id)) return true;
                data.questOwners = null; data.questKey = null; StampQuestItem(data);
                // Sender reports a genuine player throw after linking. Host does not invent those owners.
                data.questReleased = data.questItem && data.playerDropped && ItemTransferRules.CanClaimQuest(data, QuestOwnerForMember?.Invoke(message.Source));
                if (DuplicateQuestDrop(data))
                {
                    data.success = false;
                    Send("item-reject", data);
                    log("QUEST_DUPLICATE_PROPOSAL_SUPPRESSED key=" + data.questKey);
                    return true;
                }
                // The host builds or adopts its own copy only when it stands on that floor.
                // Otherwise the record holds no object until Tick indexes the floor later.
                Component spawned = LocalMatch(data) ? AdoptOrSpawn(data) : null;
                AddRecord(data, spawned, false); ledger.Register(data.id); Send("item-spawn", data);
            }
            else if (message.Kind == "item-spawn" && !network.IsHosting)
            {
                // The host's item-spawn makes the record canonical. A peer that lacks the record
                // creates it, adopting a matching local object when one exists.
                if (!records.ContainsKey(data.id)) AddRecord(data, LocalMatch(data) ? AdoptOrSpawn(data) : null, false);
                records[data.id].Canonical = true; log("ITEM_CANONICAL_SPAWN id=" + data.id + " floor=" + (data.scope?.depth ?? 0));
            }
            else if (message.Kind == "item-claim" && network.IsHosting)
            {
                // The recipient is taken from the actual sender, so a peer can only claim for
                // itself.
                data.recipient = message.Source; HostClaim(data);
            }
            else if (message.Kind == "item-denied" && !network.IsHosting && data.recipient == Role)
            {
                Status = "Quest item reserved for its owner";
                SessionPause.ShowNotice("Quest item reserved for its quest owner. They can pick it up and drop it to share.");
            }
            else if (message.Kind == "item-reject" && !network.IsHosting && records.TryGetValue(data.id, out Record canceled))
            {
                // A rejected proposal or claim removes the local replica, and the journaled
                // "replica-removed" keeps it from returning after a restart.
                RemoveNative(canceled); canceled.State = "replica-removed"; Journal(canceled);
            }
            else if (message.Kind == "item-reserved")
            {
                // A reservation can arrive for an id this peer never saw. That happens when
                // HostClaim replays authority to a late claimer, so a canonical record without an
                // object is created first.
                if (!records.ContainsKey(data.id)) { AddRecord(data, null, false); records[data.id].Canonical = true; }
                ReserveVisual(data);
            }
            else if (message.Kind == "item-offer" && !network.IsHosting)
            {
                ReceiveOffer(data);
            }
            else if (message.Kind == "item-result" && network.IsHosting)
            {
                Resolve(data);
            }
            else if (message.Kind == "item-remove" && !network.IsHosting && records.TryGetValue(data.id, out Record removed))
            {
                RemoveNative(removed); removed.State = "claimed"; Journal(removed);
            }
            else if (message.Kind == "item-restore" && !network.IsHosting && records.TryGetValue(data.id, out Record restored))
            {
                // CanRestore decides whether this restore applies to the record's state and claim.
                // A restored drop is rebuilt with initial set, so Spawn places it without the
                // bounce animation, and only when this client is in the matching scene.
                if (!ItemTransferRules.CanRestore(restored.State, restored.Data.claim, data.claim)) return true;
                RemoveNative(restored); restored.State = "available"; DropPacket copy = Copy(restored.Data); copy.initial = true;
                restored.Native = LocalMatch(data) ? Spawn(copy) : null; if (restored.Native) Attach(restored); Journal(restored);
            }
            return true;
        }
        /// <summary>
        /// Only canonical records are exported, without the localOrigin flag, for a new host to
        /// import.
        /// </summary>
        internal string ExportAuthority() => PayloadCodec.Encode(new ItemAuthorityState
        {
            items = records.Values.Where(r => r.Canonical).Select(r => new ItemJournal { drop = r.Data, state = r.State, holderSlot = r.HolderSlot }).ToArray()
        });
        /// <summary>
        /// Replaces local authority with a migrated ledger of at most 10000 entries. Unknown ids
        /// are added, and known ones are overwritten unless KeepLocalOnMigration keeps the local
        /// state and claim. Quest reward entries are only marked canonical, and the other entries
        /// also update world objects and the ledger.
        /// </summary>
        internal void ImportAuthority(string encoded)
        {
            var state = PayloadCodec.Decode<ItemAuthorityState>(encoded);
            if (state.items == null || state.items.Length > 10000) throw new IOException("Oversized migrated item ledger");
            foreach (ItemJournal data in state.items)
            {
                if (data.drop == null || string.IsNullOrEmpty(data.drop.id)) throw new IOException("Invalid migrated item record");
                if (!records.TryGetValue(data.drop.id, out Record record))
                { record = new Record { Data = data.drop, State = data.state, HolderSlot = Slot() }; records[data.drop.id] = record; }
                else if (!ItemTransferRules.KeepLocalOnMigration(record.State, record.Data.claim, data.state, data.drop.claim))
                { record.Data = data.drop; record.State = data.state; }
                record.Canonical = true;
                if (data.state.StartsWith("quest-", StringComparison.Ordinal)) continue;
                // Removal messages are best-effort. Migration is authoritative and idempotent.
                bool claimed = record.State == "claimed" || record.State == "received", held = record.State == "reserved" || record.State.StartsWith("grant-", StringComparison.Ordinal);
                if (claimed || held) RemoveNative(record);
                ledger.Restore(record.Data.id, claimed ? "claimed" : held ? "reserved" : "available", record.Data.claim); Journal(record);
            }
            log("HOST_MIGRATION_ITEM_LEDGER_IMPORTED records=" + state.items.Length);
        }
        /// <summary>
        /// When the host itself is the recipient, the offer goes straight to ReceiveOffer without a
        /// network round trip.
        /// </summary>
        void DeliverReserved(DropPacket offer)
        {
            if (offer.recipient == Role) ReceiveOffer(offer);
            else Send("item-offer", offer);
        }
        /// <summary>
        /// Host side of every pickup. In order it checks that the drop exists, the recipient's
        /// scene, quest ownership and availability, then reserves the claim in the ledger. Failures
        /// return early, and peers are told why where a message applies. A ledger refusal, such as
        /// another claim already reserved, is silent.
        /// </summary>
        void HostClaim(DropPacket request)
        {
            if (!network.IsConnected || Plugin.ConnectionBlocked || string.IsNullOrEmpty(request.claim)) return;
            if (!records.TryGetValue(request.id, out Record record))
            {
                // A peer can attach while the host remains in Town and owns no replica.
                if (request.recipient != Role) network.SendTo(request.recipient, new WireMessage("item-reject", PayloadCodec.Encode(request), "", ""));
                log("ITEM_VERIFY_MISSING id=" + request.id + " recipient=" + request.recipient); return;
            }
            // The recipient must stand where the drop is: the host checks its own state, and a
            // peer is checked through its recent frame.
            if (request.recipient == Role ? !LocalMatch(record.Data) : !PeerMatch(record.Data, request.recipient)) return;
            StampQuestItem(record.Data);
            if (!ItemTransferRules.CanClaimQuest(record.Data, QuestOwnerForMember?.Invoke(request.recipient)))
            {
                var denial = Copy(record.Data); denial.recipient = request.recipient;
                if (request.recipient == Role) SessionPause.ShowNotice("Quest item reserved for its quest owner.");
                else network.SendTo(request.recipient, new WireMessage("item-denied", PayloadCodec.Encode(denial), "", ""));
                log("QUEST_PICKUP_DENIED id=" + request.id + " recipient=" + request.recipient); return;
            }
            // A drop already taken or reserved is not offered again. A peer gets the host's
            // current decision replayed: remove for taken drops, reserved for drops mid-transfer,
            // and reject for any other state.
            if (record.State != "available" && record.State != "floor-saved" && record.State != "world-detached")
            {
                if (request.recipient != Role)
                {
                    var duplicate = Copy(record.Data);
                    // Replay the exact known authority rather than inferring it from verify's timeout.
                    string kind = record.State == "claimed" || record.State == "received" ? "item-remove"
                        : record.State == "reserved" || record.State.StartsWith("grant-", StringComparison.Ordinal) ? "item-reserved" : "item-reject";
                    network.SendTo(request.recipient, new WireMessage(kind, PayloadCodec.Encode(duplicate), "", ""));
                }
                log("ITEM_VERIFY_UNAVAILABLE id=" + request.id + " state=" + record.State); return;
            }
            if (!ledger.Reserve(request.id, request.claim)) return;
            DropPacket offer = Copy(record.Data); offer.claim = request.claim; offer.recipient = request.recipient;
            // The reservation is journaled before the object is removed and the offer sent, so a
            // restart in between reloads it as reserved with its claim.
            record.Data.claim = offer.claim; record.Data.recipient = offer.recipient; record.State = "reserved"; Journal(record);
            RemoveNative(record); Send("item-reserved", offer); DeliverReserved(offer);
        }
        /// <summary>
        /// Peers mirror a reservation by hiding the object. Records already delivered are left as
        /// they are.
        /// </summary>
        void ReserveVisual(DropPacket data)
        {
            if (!records.TryGetValue(data.id, out Record record)) return;
            if (ItemTransferRules.Delivered(record.State)) return;
            record.Data.claim = data.claim; record.Data.recipient = data.recipient; record.State = "reserved"; Journal(record);
            RemoveNative(record);
        }
        /// <summary>
        /// Recipient side of a transfer. The offer must name this member, match the stored claim
        /// and find the record reserved. A claim id is granted at most once per process, and
        /// "grant-started" is journaled before any native call.
        /// </summary>
        void ReceiveOffer(DropPacket data)
        {
            if (data.recipient != Role) return;
            if (!records.TryGetValue(data.id, out Record record) || record.Data.claim != data.claim) { log("ITEM_STALE_OFFER id=" + data.id); return; }
            if (ItemTransferRules.Delivered(record.State)) return;
            if (record.State != "reserved") { log("ITEM_STALE_OFFER id=" + data.id + " state=" + record.State); return; }
            if (!granted.Add(data.claim)) return;
            record.State = "grant-started"; Journal(record);
            bool success = false;
            try
            {
                if (data.orb) success = GrantOrb(data);
                else if (data.gold > 0)
                {
                    // Gold is capped at 100,000,000 and converted to AddGold's parameter type
                    // before the call.
                    if (data.gold > 100000000) throw new InvalidOperationException("Invalid gold amount");
                    object wallet = AccessTools.Property(NativeTypes.Get("Tableflip.PlayerStatus"), "Instance").GetValue(null, null);
                    var add = AccessTools.Method(wallet.GetType(), "AddGold"); add.Invoke(wallet, new[] { Convert.ChangeType(data.gold, add.GetParameters()[0].ParameterType) }); success = true;
                }
                else
                {
                    object item = MakeItem(data.item);
                    var method = AccessTools.Method(player().GetType(), "AddItemToInventory");
                    // Inventory additions use the "Loot" value of the method's own enum parameter.
                    object loot = Enum.Parse(method.GetParameters()[1].ParameterType, "Loot");
                    // Inside replay the inventory and drop hooks ignore the grant, so it is not
                    // shared again.
                    replay++;
                    try
                    {
                        // Items whose itemType reads 8 first try the first free hotbar slot, and
                        // the inventory call runs only if that fails.
                        if (Convert.ToInt32(Read(item, "itemType")) == 8)
                        {
                            object[] slot = new object[] { 0 };
                            if ((bool)Invoke(player(), "TryGetFirstFreeHotbarSlot", slot)) success = (bool)Invoke(player(), "AddItemToHotbar", item, slot[0], loot);
                        }
                        if (!success) success = (bool)method.Invoke(player(), new object[] { item, loot, -1, false });
                        log("ITEM_GRANT_ATTEMPT id=" + data.id + " recipient=" + Role + " name=" + Read(item, "displayName") + " success=" + success +
                            " inventory-count=" + ((Read(player(), "inventory") as IList)?.Count ?? -1));
                        if (success) Invoke(item, "PlayTakeSound");
                    }
                    finally { replay--; }
                }
            }
            catch (Exception ex) { log("ITEM_GRANT_FAILED " + ex.Message); }
            // On success the record waits in grant-pending-save until SaveReceipt runs the
            // callback, which marks it received and reports to the host. If SaveReceipt throws,
            // nothing is reported, and the host's receipt queries get no answer for that state.
            data.success = success;
            if (success)
            {
                PartyQuests.ReconcileLocalQuestItems();
                record.State = "grant-pending-save"; Journal(record);
                Action complete = () => {
                    record.State = "received"; Journal(record);
                    if (network.IsHosting) Resolve(data);
                    else if (network.IsConnected) Send("item-result", data);
                };
                try { Plugin.SaveReceipt(complete); }
                catch (Exception ex) { log("ITEM_SAVE_PENDING " + ex.GetBaseException()); }
            }
            else
            {
                // A failed grant is reported at once with success false, so the host restores the
                // drop to the floor.
                record.State = "grant-failed"; Journal(record);
                if (network.IsHosting) Resolve(data);
                else if (network.IsConnected) Send("item-result", data);
            }
            Status = success ? "Shared item received; saving transfer receipt" : "Inventory full / item grant failed; drop will return";
        }
        /// <summary>
        /// Applies a grant outcome on the host. The recipient must match the record, and the ledger
        /// must accept the claim and result, so a late or repeated result changes nothing. Success
        /// marks the drop claimed and tells peers to remove it. Failure makes it available again,
        /// respawns it locally when in scene, and sends the record, claim included, as a restore.
        /// </summary>
        void Resolve(DropPacket result)
        {
            if (!records.TryGetValue(result.id, out Record record) || record.Data.recipient != result.recipient || !ledger.Resolve(result.id, result.claim, result.success)) return;
            record.State = result.success ? "claimed" : "available"; Journal(record);
            if (result.success)
            {
                if (network.IsConnected) Send("item-remove", result);
            }
            else
            {
                if (LocalMatch(record.Data)) { record.Native = Spawn(record.Data); Attach(record); }
                if (network.IsConnected) Send("item-restore", record.Data);
            }
            log("ITEM_CLAIM_RESOLVED " + result.id + " success=" + result.success);
        }
        /// <summary>
        /// Rebuilds a live item from a snapshot of at most 65536 characters. The prototype is the
        /// first database item whose displayName equals the snapshot's baseName, and an unknown
        /// name throws. The snapshot is applied, then slotIndex is set to -1 so the saved value
        /// does not carry over.
        /// </summary>
        object MakeItem(string json)
        {
            if (string.IsNullOrEmpty(json) || json.Length > 65536) throw new InvalidOperationException("Invalid item snapshot");
            object save = JsonUtility.FromJson(json, saveType);
            string name = Read(save, "baseName")?.ToString();
            var database = AccessTools.Property(NativeTypes.Get("Tableflip.FateDB"), "Instance").GetValue(null, null);
            object prototype = null;
            foreach (object candidate in Read(database, "AllItems") as IEnumerable ?? new object[0])
                if (Read(candidate, "displayName")?.ToString() == name) { prototype = candidate; break; }
            if (prototype == null) throw new InvalidOperationException("Unknown item definition: " + name);
            object item = Activator.CreateInstance(itemType, prototype);
            Invoke(item, "ApplyInstance", save);
            AccessTools.Field(itemType, "slotIndex").SetValue(item, -1);
            return item;
        }
        /// <summary>
        /// Creates the world object for a packet. Every coordinate must be finite and within 100000
        /// of zero, and a packet cannot be both orb and gold.
        /// </summary>
        Component Spawn(DropPacket data)
        {
            foreach (float value in new[] { data.x, data.y, data.z })
                if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 100000) throw new InvalidOperationException("Invalid drop position");
            if (data.orb && data.gold != 0) throw new InvalidOperationException("Orb cannot also be gold");
            if (data.gold > 0)
            {
                if (data.gold > 100000000) throw new InvalidOperationException("Invalid gold amount");
                // spawnedGold is cleared before SpawnGoldPile, so only the pile that GoldCreated
                // reports during this call can be returned. If none arrives, the call throws.
                spawnedGold = null; replay++;
                try { AccessTools.Method(NativeTypes.Get("Tableflip.ActiveLevel"), "SpawnGoldPile").Invoke(null, new object[] { new Vector3(data.x, data.y, data.z), data.gold }); if (!spawnedGold) throw new InvalidOperationException("Gold pile spawn failed"); return spawnedGold; }
                finally { replay--; }
            }
            if (data.orb) return SpawnOrb(data);
            object item = MakeItem(data.item);
            replay++;
            try
            {
                // The destination is already canonical in the network event. Use the native animation
                // and collision path, but do not subject the replica to its isolated RNG/scatter math.
                Component native = (Component)Invoke(item, "Drop", new Vector3(data.x, data.y, data.z), true);
                // The bounce and sounds only play for fresh drops. Initial, restored and rebuilt
                // drops appear in place. A presentation failure is logged, and the item stays.
                if (data.animate && !data.initial)
                {
                    Vector3 start = new Vector3(data.startX, data.startY, data.startZ);
                    foreach (float value in new[] { start.x, start.y, start.z })
                        if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 100000) throw new InvalidOperationException("Invalid drop origin");
                    try
                    {
                        ((MonoBehaviour)native).StartCoroutine((IEnumerator)Invoke(native, "DoDropBounce", start, new Vector3(data.x, data.y, data.z), 0.5f));
                        NativeMember.InvokeSingleFloat(item, "PlayLandSound", 0.3f);
                        object audio = AccessTools.Property(NativeTypes.Get("Tableflip.AudioManager"), "Instance").GetValue(null, null);
                        var play = audio.GetType().GetMethods().Single(m => m.Name == "PlayAudioClip" && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType.IsEnum && m.GetParameters()[1].ParameterType == typeof(bool));
                        if (play != null) play.Invoke(audio, new[] { Enum.ToObject(play.GetParameters()[0].ParameterType, 84), true });
                    }
                    catch (Exception ex) { log("ITEM_PRESENTATION_FAILED id=" + data.id + " " + ex.GetBaseException().Message + "; canonical item retained"); }
                }
                // Floor drops are registered with the level generator so its save data includes
                // them.
                if (data.scope?.depth > 0) Invoke(AccessTools.Field(NativeTypes.Get("Tableflip.LevelGenerator"), "currentInstance").GetValue(null), "AddDroppedItem", native);
                return native;
            }
            finally { replay--; }
        }
        /// <summary>
        /// Links an object assigned after the record was created, with the same parenting and id
        /// mapping AddRecord applies.
        /// </summary>
        void Attach(Record record)
        {
            EnsureRoot();
            if (record.Data.gold == 0) record.Native.transform.SetParent(root.transform, true);
            nativeIds[record.Native.GetInstanceID()] = record.Data.id;
        }
        /// <summary>
        /// Takes a record's object out of the world and leaves State to the caller. It does nothing
        /// when there is no object. The object is deactivated and unmapped first. Items also leave
        /// the level's dropped list through their Remove method, and gold piles and orbs are
        /// destroyed.
        /// </summary>
        void RemoveNative(Record record)
        {
            if (!record.Native) return;
            nativeIds.Remove(record.Native.GetInstanceID()); orbClaims.Remove(record.Data.id); record.Native.gameObject.SetActive(false);
            if (record.Data.gold == 0 && !record.Data.orb)
            {
                object active = AccessTools.Field(NativeTypes.Get("Tableflip.LevelGenerator"), "currentInstance").GetValue(null);
                if (active != null) Invoke(active, "RemoveDroppedItem", record.Native);
            }
            if (record.Data.gold > 0 || record.Data.orb) UnityEngine.Object.Destroy(record.Native.gameObject);
            else Invoke(record.Native, "Remove");
            record.Native = null;
        }
        /// <summary>
        /// Prefix on LevelGenerator.UpdateSaveData. Destroyed Unity objects are removed from the
        /// dropped list, which is walked backwards so each removal leaves the unvisited indices
        /// unchanged.
        /// </summary>
        static void CleanSaveList(object __instance)
        {
            var saved = Read(__instance, "droppedItems") as IList;
            if (saved == null) return;
            for (int index = saved.Count - 1; index >= 0; index--) if (!(saved[index] is UnityEngine.Object unity) || !unity) saved.RemoveAt(index);
        }
        /// <summary>
        /// For an initial floor packet, looks for a non-canonical initial replica with the same
        /// scope, kind, amount and snapshot within 0.1 units (squared distance 0.01). Its object
        /// moves to the canonical record, and the old record becomes "superseded".
        /// </summary>
        Component AdoptProvisional(DropPacket data)
        {
            if (!data.initial || data.scope?.depth < 1) return null;
            // A provisional matching replica must not become a permanent second pickup.
            foreach (Record record in new List<Record>(records.Values))
                if (!record.Canonical && record.State == "available" && record.Data.initial && record.Native &&
                    record.Data.scope?.Matches(data.scope) == true && record.Data.gold == data.gold &&
                    record.Data.orb == data.orb && record.Data.item == data.item &&
                    (record.Native.transform.position - new Vector3(data.x, data.y, data.z)).sqrMagnitude <= 0.01f)
                {
                    Component native = record.Native;
                    nativeIds.Remove(native.GetInstanceID()); record.Native = null; record.State = "superseded"; Journal(record);
                    log("ITEM_PROVISIONAL_ADOPTED old=" + record.Data.id + " canonical=" + data.id);
                    return native;
                }
            return null;
        }
        /// <summary>
        /// Reuses an existing object before spawning: first a provisional replica, then an
        /// untracked orb with the same snapshot, a gold pile with the same amount, or a floor item
        /// with the same baseName within 0.1 units. For example, a pile at (1,0,0) matches a packet
        /// at (1.05,0,0) because 0.0025 &lt; 0.01.
        /// </summary>
        Component AdoptOrSpawn(DropPacket data)
        {
            Component existing = AdoptProvisional(data);
            if (existing) return existing;
            if (data.initial && data.orb)
                foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(NativeTypes.Get("Tableflip.OrbTrigger")))
                    if (raw is Component native && native && !nativeIds.ContainsKey(native.GetInstanceID()) && !Convert.ToBoolean(Read(native, "HasTriggered")) &&
                        (native.transform.position - new Vector3(data.x, data.y, data.z)).sqrMagnitude < 0.01f)
                    {
                        object item = Read(native, "Item");
                        if (item != null && JsonUtility.ToJson(Invoke(item, "GetItemSave")) == data.item) return native;
                    }
            if (data.initial && data.gold > 0)
                foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(NativeTypes.Get("Tableflip.GoldPileTrigger")))
                    if (raw is Component native && native && !nativeIds.ContainsKey(native.GetInstanceID()) && Convert.ToInt32(Read(native, "GoldAmount")) == data.gold &&
                        (native.transform.position - new Vector3(data.x, data.y, data.z)).sqrMagnitude < 0.01f) return native;
            if (data.initial && !data.orb && data.scope?.depth > 0)
            {
                object save = JsonUtility.FromJson(data.item, saveType);
                string baseName = Convert.ToString(Read(save, "baseName"));
                foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(NativeTypes.Get("Tableflip.DroppedItem")))
                    if (raw is Component native && native && !nativeIds.ContainsKey(native.GetInstanceID()) &&
                        (native.transform.position - new Vector3(data.x, data.y, data.z)).sqrMagnitude < 0.01f)
                    {
                        object item = Read(native, "Item");
                        // Only baseName has to match, so the packet's full snapshot is applied to
                        // the adopted item to make it identical.
                        if (item != null && Convert.ToString(Read(Invoke(item, "GetItemSave"), "baseName")) == baseName) { Invoke(item, "ApplyInstance", save); return native; }
                    }
            }
            return Spawn(data);
        }
        /// <summary>
        /// Builds initial packets with fresh ids for every active dropped item, gold pile and
        /// untriggered orb on the floor. ArrivalDrop swaps in the existing id for anything already
        /// tracked.
        /// </summary>
        internal DropPacket[] CaptureArrival(WorldScope active)
        {
            List<DropPacket> result = new List<DropPacket>();
            foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(NativeTypes.Get("Tableflip.DroppedItem")))
                if (raw is Component native && native && native.gameObject.activeInHierarchy)
                {
                    object item = Read(native, "Item");
                    if (item == null) continue;
                    Vector3 p = native.transform.position;
                    result.Add(ArrivalDrop(native, new DropPacket { id = Guid.NewGuid().ToString("N"), scene = scene(), campaign = campaign(), sourceSlot = Slot(), scope = active, initial = true, item = JsonUtility.ToJson(Invoke(item, "GetItemSave")), x = p.x, y = p.y, z = p.z }));
                }
            foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(NativeTypes.Get("Tableflip.GoldPileTrigger")))
                if (raw is Component native && native && native.gameObject.activeInHierarchy)
                {
                    Vector3 p = native.transform.position;
                    result.Add(ArrivalDrop(native, new DropPacket { id = Guid.NewGuid().ToString("N"), scene = scene(), campaign = campaign(), sourceSlot = Slot(), scope = active, initial = true, nativeSeed = NativeSeed(), gold = Convert.ToInt32(Read(native, "GoldAmount")), x = p.x, y = p.y, z = p.z }));
                }
            foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(NativeTypes.Get("Tableflip.OrbTrigger")))
                if (raw is Component native && native && native.gameObject.activeInHierarchy && !Convert.ToBoolean(Read(native, "HasTriggered")))
                {
                    object item = Read(native, "Item");
                    if (item == null) continue;
                    Vector3 p = native.transform.position;
                    result.Add(ArrivalDrop(native, new DropPacket { id = Guid.NewGuid().ToString("N"), orb = true, scene = scene(), campaign = campaign(), sourceSlot = Slot(), scope = active, initial = true, item = JsonUtility.ToJson(Invoke(item, "GetItemSave")), x = p.x, y = p.y, z = p.z }));
                }
            return result.ToArray();
        }
        /// <summary>
        /// A tracked object keeps its id, death-gold flag and quest fields. If it is no longer
        /// available, its stored packet is returned unchanged and not re-registered. Untracked
        /// objects get a new local record.
        /// </summary>
        DropPacket ArrivalDrop(Component native, DropPacket candidate)
        {
            StampQuestItem(candidate);
            if (nativeIds.TryGetValue(native.GetInstanceID(), out string existing) && records.TryGetValue(existing, out Record record))
            {
                candidate.id = existing; candidate.deathGold = record.Data.deathGold; candidate.playerDropped = record.Data.playerDropped; candidate.questReleased = record.Data.questReleased; candidate.questOwners = record.Data.questOwners; candidate.questKey = record.Data.questKey ?? candidate.questKey;
                if (record.State != "available") return record.Data;
                record.Data = candidate; Journal(record);
            }
            else AddRecord(candidate, native, true);
            if (network.IsHosting) ledger.Register(candidate.id);
            return candidate;
        }
        /// <summary>
        /// Before capturing, restores this slot's floor-saved gold whose level seed, realm and
        /// depth match. Each copy keeps its id, so AddRecord replaces the saved record with an
        /// available one. The list is built first because AddRecord writes to the dictionary being
        /// read.
        /// </summary>
        internal DropPacket[] CaptureDragGold(WorldScope active)
        {
            string seed = NativeSeed();
            List<Record> floorSaved = new List<Record>();
            foreach (Record record in records.Values)
                if (record.State == "floor-saved" && record.Data.gold > 0 && record.HolderSlot == Slot() && record.Data.nativeSeed == seed &&
                    record.Data.scope?.realm == active.realm && record.Data.scope.depth == active.depth) floorSaved.Add(record);
            foreach (Record record in floorSaved)
            {
                DropPacket data = Copy(record.Data); data.scope = active;
                AddRecord(data, Spawn(data), record.LocalOrigin);
                if (network.IsHosting) ledger.Register(data.id);
            }
            List<DropPacket> dropped = new List<DropPacket>();
            // Only gold is returned, and FilterSavedGold then drops piles that were already taken.
            foreach (DropPacket capture in CaptureArrival(active))
                if (capture.gold > 0) dropped.Add(capture);
            return FilterSavedGold(dropped.ToArray());
        }
        /// <summary>
        /// Strips native floor-save entries for items a canonical shared record has already taken:
        /// reserved, claimed, received or granting on the same expedition, realm and depth, with
        /// the same snapshot within 0.2 units (squared distance 0.04). Each record removes at most
        /// one entry.
        /// </summary>
        internal string FilterFloorSnapshot(FloorPacket packet)
        {
            if (string.IsNullOrEmpty(packet.floor)) return packet.floor;
            object floor = JsonUtility.FromJson(packet.floor, NativeTypes.Get("Tableflip.DungeonSaveData"));
            var drops = Read(floor, "droppedItems") as IList; if (drops == null) return packet.floor;
            var used = new HashSet<string>();
            int removed = 0;
            // A native uint source-slot alone is ambiguous when two characters share a save slot.
            // Require the host to have actually had that canonical shared pickup a moment ago.
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                string item = JsonUtility.ToJson(Read(drops[i], "item"));
                Vector3 position = (Vector3)Read(drops[i], "position");
                Record match = records.Values.FirstOrDefault(r => !used.Contains(r.Data.id) && r.Canonical && r.Data.gold == 0 && !r.Data.orb &&
                    r.Data.scope?.expedition == packet.expedition && r.Data.scope.realm == packet.realm && r.Data.scope.depth == packet.depth &&
                    (r.State == "reserved" || r.State == "claimed" || r.State == "received" || r.State.StartsWith("grant-", StringComparison.Ordinal)) && r.Data.item == item &&
                    (position - new Vector3(r.Data.x, r.Data.y, r.Data.z)).sqrMagnitude < 0.04f);
                // The reverse walk keeps unvisited indices stable as entries are removed.
                if (match != null) { used.Add(match.Data.id); drops.RemoveAt(i); removed++; }
            }
            if (removed > 0) log("FLOOR_CONSUMED_ITEMS_FILTERED count=" + removed);
            return JsonUtility.ToJson(floor);
        }
        /// <summary>
        /// Keeps gold packets that are untracked or still in an on-floor state. Non-gold packets
        /// and taken piles are dropped.
        /// </summary>
        internal DropPacket[] FilterSavedGold(DropPacket[] drops)
        {
            var result = new List<DropPacket>();
            foreach (DropPacket data in drops)
                if (data.gold > 0 && (!records.TryGetValue(data.id, out Record record) || record.State == "available" || record.State == "floor-saved" || record.State == "world-detached" || record.State == "arrival-replaced")) result.Add(data);
            return result.ToArray();
        }
        /// <summary>
        /// Replaces all gold on the current floor with the saved list of at most 2048 piles.
        /// Tracked piles become "arrival-replaced", untracked active piles are destroyed, and each
        /// untaken pile is spawned as a canonical record.
        /// </summary>
        internal void ApplySavedGold(WorldScope active, DropPacket[] drops)
        {
            if (drops.Length > 2048) throw new InvalidOperationException("Too many saved gold piles");
            foreach (Record record in records.Values)
                if (record.Data.gold > 0 && record.Native && record.Data.scope?.Matches(active) == true)
                { RemoveNative(record); record.State = "arrival-replaced"; Journal(record); }
            foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(NativeTypes.Get("Tableflip.GoldPileTrigger")))
                if (raw is Component native && native && native.gameObject.activeInHierarchy) { native.gameObject.SetActive(false); UnityEngine.Object.Destroy(native.gameObject); }
            foreach (DropPacket data in FilterSavedGold(drops))
            {
                if (!data.scope.Matches(active)) throw new InvalidOperationException("Saved gold scope mismatch");
                AddRecord(data, Spawn(data), false); records[data.id].Canonical = true;
                if (network.IsHosting) ledger.Register(data.id);
            }
            log("SAVED_FLOOR_GOLD_APPLIED count=" + drops.Length);
        }
        /// <summary>
        /// Replaces the floor with the host's list of at most 2048 drops. Available records for
        /// this scope are retired, every active item, pile and orb is removed, and each packet is
        /// spawned as canonical. A scope mismatch throws at that packet.
        /// </summary>
        internal void ApplyArrival(WorldScope active, DropPacket[] drops)
        {
            if (drops.Length > 2048) throw new InvalidOperationException("Too many arrival drops");
            foreach (Record record in records.Values)
                if (record.State == "available" && record.Data.scope?.Matches(active) == true)
                { RemoveNative(record); record.State = "arrival-replaced"; Journal(record); }
            foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(NativeTypes.Get("Tableflip.DroppedItem")))
                if (raw is Component native && native && native.gameObject.activeInHierarchy)
                { Invoke(AccessTools.Field(NativeTypes.Get("Tableflip.LevelGenerator"), "currentInstance").GetValue(null), "RemoveDroppedItem", native); Invoke(native, "Remove"); }
            foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(NativeTypes.Get("Tableflip.GoldPileTrigger")))
                if (raw is Component native && native && native.gameObject.activeInHierarchy) UnityEngine.Object.Destroy(native.gameObject);
            foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(NativeTypes.Get("Tableflip.OrbTrigger")))
                if (raw is Component native && native && native.gameObject.activeInHierarchy) UnityEngine.Object.Destroy(native.gameObject);
            foreach (DropPacket data in drops)
            {
                if (!data.scope.Matches(active)) throw new InvalidOperationException("Arrival drop scope mismatch");
                AddRecord(data, Spawn(data), false); records[data.id].Canonical = true;
                if (network.IsHosting) ledger.Register(data.id);
            }
            // Clearing indexedDrops makes Tick re-index the floor, and arrivalResend makes a host
            // rebroadcast drops for peers that arrive later.
            indexedDrops = null; arrivalResend = true;
            log("FLOOR_ARRIVAL_DROPS_APPLIED count=" + drops.Length);
        }
        internal void GrantQuestReward(QuestReward reward, Action saved)
        {
            // A duplicate file or a player denial must not create a second reward. Started/received are
            // both replay-safe; one client keeps one reward slot per quest group.
            if (records.TryGetValue(reward.group, out Record existing))
            {
                if (existing.State == "quest-reward-received") { saved(); return; }
                if (existing.State == "quest-reward-started") { log("QUEST_ITEM_RECOVERY_HELD group=" + reward.group); return; }
            }
            // The pending set stops a second call while the receipt save for that group is still
            // outstanding.
            if (!player() || pendingQuestRewards.Contains(reward.group)) return;
            Record record = new Record { Data = new DropPacket { id = reward.group, item = reward.item, recipient = reward.recipient, campaign = campaign() }, State = "quest-reward-started", LocalOrigin = true };
            records[reward.group] = record; Journal(record);
            pendingQuestRewards.Add(reward.group);
            try
            {
                object item = MakeItem(reward.item);
                var add = AccessTools.Method(player().GetType(), "AddItemToInventory");
                // Placement is value 3 of the method's own enum parameter. If the inventory
                // refuses, the item is dropped at the player's position instead.
                object placement = System.Enum.ToObject(add.GetParameters()[1].ParameterType, 3);
                if (!(bool)add.Invoke(player(), new[] { item, placement, -1, false })) Invoke(item, "Drop", player().transform.position, false);
                log("QUEST_ITEM_GRANTED group=" + reward.group + " name=" + Read(item, "displayName"));
                // The reward only counts as received, and saved only runs, after the receipt save
                // calls back.
                Plugin.SaveReceipt(() => {
                    record.State = "quest-reward-received"; Journal(record); pendingQuestRewards.Remove(reward.group); saved();
                });
            }
            catch (Exception ex) { pendingQuestRewards.Remove(reward.group); log("QUEST_ITEM_GRANT_HELD " + ex.GetBaseException()); }
        }

        /// <summary>
        /// Ends sharing for every available drop that has an object. The host hands each object to
        /// the scene as an ordinary game object under the level's or town's container, marked
        /// "world-detached". Peers remove their replicas. Transient claim, index and announcement
        /// state is cleared afterwards.
        /// </summary>
        internal void EndSession(bool host, string expedition)
        {
            foreach (Record record in records.Values)
                if (record.Native && record.State == "available")
                {
                    if (host)
                    {
                        var active = UnityEngine.Object.FindObjectOfType(NativeTypes.Get(scene() == "Scene_Dungeon" ? "Tableflip.LevelGenerator" : "Tableflip.Town"));
                        var townContainers = Read(active, "GetActiveContainersParent") as Transform;
                        nativeIds.Remove(record.Native.GetInstanceID()); record.Native.gameObject.SetActive(true);
                        if (townContainers) record.Native.transform.SetParent(townContainers, true);
                        record.Native = null;
                        record.State = "world-detached";
                    }
                    else { RemoveNative(record); record.State = "replica-removed"; }
                    Journal(record);
                }
            // A peer also empties the native dropped-item list of each dungeon save touched by
            // this expedition, once per realm and depth key, so shared drops are not kept in its
            // own save.
            if (!host && player() && expedition != null)
            {
                object save = AccessTools.Property(NativeTypes.Get("Tableflip.SaveData"), "CurrentSaveData").GetValue(null, null);
                var getRealm = AccessTools.Method(save.GetType(), "GetRealmSave"); var touched = new HashSet<string>();
                foreach (Record record in records.Values)
                {
                    DropPacket data = record.Data;
                    if (data.scope?.depth < 1 || data.scope == null || data.campaign != campaign() || data.scope.expedition != expedition) continue;
                    string key = data.scope.realm + ":" + data.scope.depth;
                    if (!touched.Add(key)) continue;
                    object dungeon = Invoke(getRealm.Invoke(save, new[] { Enum.ToObject(getRealm.GetParameters()[0].ParameterType, data.scope.realm) }), "GetDungeonSave", data.scope.depth);
                    if (dungeon == null) continue;
                    var dropsField = AccessTools.Field(dungeon.GetType(), "droppedItems"); var value = dropsField.GetValue(dungeon);
                    if (value is Array array) dropsField.SetValue(dungeon, Array.CreateInstance(array.GetType().GetElementType(), 0));
                    else if (value is IList list) list.Clear();
                }
                log("ITEM_SHARED_SAVE_SCRUB floors=" + touched.Count);
            }
            orbClaims.Clear(); indexedDrops = null; announcements.Clear();
            log("ITEM_SESSION_ENDED canonical-retained=" + host + " unresolved-transfers=held");
        }
        /// <summary>
        /// Called before leaving a floor. Each available floor drop with an object is taken out of
        /// the world as "floor-saved", and CaptureDragGold later restores only the gold among them.
        /// </summary>
        internal void ReleaseDungeonObjects()
        {
            foreach (Record record in records.Values)
                if (record.Data.scope?.depth > 0 && record.State == "available" && record.Native)
                { RemoveNative(record); record.State = "floor-saved"; Journal(record); }
            indexedDrops = null;
        }
        /// <summary>
        /// Runs the periodic work in a fixed order: host disconnect handling, receipt queries,
        /// arrival rebroadcast, floor indexing, announcements, and then visibility and offline
        /// cleanup.
        /// </summary>
        internal void Tick(bool connected)
        {
            // A local split/quit hold is deliberately biased toward hiding pickups rather than letting
            // a second local actor consume or announce them.
            if (connected && Plugin.ConnectionBlocked) return;
            // A host that loses its connection ends the session once, keeping canonical drops in
            // the world. The flag resets when the connection returns.
            if (connected) endedWhileWaiting = false;
            if (!connected && network.IsHosting)
            {
                if (!endedWhileWaiting) { EndSession(true, Expedition?.Invoke()); endedWhileWaiting = true; }
                return;
            }
            // Every 2 seconds the host asks up to 4 connected recipients with reserved records
            // whether their grant landed. The answers go to the receipt branch in Receive.
            if (connected && network.IsHosting && Time.realtimeSinceStartup >= nextReceiptQuery)
            {
                nextReceiptQuery = Time.realtimeSinceStartup + 2;
                int queried = 0;
                foreach (Record record in records.Values)
                    if (record.State == "reserved" && record.Data.recipient != Role && Array.IndexOf(network.PeerIds, record.Data.recipient) >= 0)
                    { Send("item-receipt-query", record.Data); if (++queried >= 4) break; }
            }
            WorldScope active = CanShare ? ActiveScope : null;
            if (active != null && arrivalResend)
            {
                arrivalResend = false;
                // A peer can arrive after the host's own replacement ran.
                if (network.IsHosting)
                    foreach (Record record in records.Values)
                        if (record.State == "available" && record.Native && record.Data.scope?.Matches(active) == true)
                            Send("item-spawn", record.Data);
            }
            // On entering a floor scope, canonical available records without an object are adopted
            // or spawned. The member that network.Authority names for the floor then queues known
            // drops for announcement and records untracked native items and positive gold piles as
            // new shared drops.
            if (active != null && active.depth > 0)
            {
                if (indexedDrops == null || !indexedDrops.Matches(active))
                {
                    indexedDrops = active;
                    foreach (Record record in new List<Record>(records.Values))
                        if (record.Canonical && record.State == "available" && !record.Native && record.Data.scope?.Matches(active) == true)
                        {
                            DropPacket data = Copy(record.Data); data.initial = true; record.Native = AdoptOrSpawn(data);
                            if (record.Native) Attach(record);
                        }
                    if (network.Authority(active.scene, active.campaign, active.realm, active.depth) == Role)
                    {
                        foreach (Record record in new List<Record>(records.Values))
                            if (record.State == "available" && record.Native && record.Data.scope?.Matches(active) == true)
                                announcements.Add(record.Data.id);
                        foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(NativeTypes.Get("Tableflip.DroppedItem")))
                            if (raw is Component native && native && !nativeIds.ContainsKey(native.GetInstanceID()))
                            {
                                object item = Read(native, "Item"); if (item == null) continue;
                                Vector3 p = native.transform.position;
                                DropPacket data = new DropPacket { id = Guid.NewGuid().ToString("N"), scene = scene(), campaign = campaign(), sourceSlot = Slot(), scope = active, initial = true,
                                    item = JsonUtility.ToJson(Invoke(item, "GetItemSave")), x = p.x, y = p.y, z = p.z };
                                AddRecord(data, native, true);
                                if (network.IsHosting) { ledger.Register(data.id); Send("item-spawn", data); } else Send("item-propose", data);
                            }
                        foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(NativeTypes.Get("Tableflip.GoldPileTrigger")))
                            if (raw is Component native && native && !nativeIds.ContainsKey(native.GetInstanceID()))
                            {
                                Vector3 p = native.transform.position; int gold = Convert.ToInt32(Read(native, "GoldAmount"));
                                if (gold > 0)
                                {
                                    DropPacket data = new DropPacket { id = Guid.NewGuid().ToString("N"), scene = scene(), campaign = campaign(), sourceSlot = Slot(), scope = active, initial = true, gold = gold, x = p.x, y = p.y, z = p.z };
                                    AddRecord(data, native, true);
                                    if (network.IsHosting) { ledger.Register(data.id); Send("item-spawn", data); } else Send("item-propose", data);
                                }
                            }
                    }
                }
            }
            // Leaving any shared scope forgets the index, so re-entering the same floor indexes it
            // again.
            if (active == null) indexedDrops = null;
            // Keep retrying announcements until each is sent or no longer applicable.
            for (int i = 0; connected && i < 8 && announcements.Peek(out string announcement); i++)
            {
                if (!records.TryGetValue(announcement, out Record spawned) || spawned.State != "available" || !spawned.Native || !LocalMatch(spawned.Data)) { announcements.Complete(); continue; }
                if (network.IsHosting) { spawned.Canonical = true; ledger.Register(announcement); Send("item-spawn", spawned.Data); }
                else Send("item-propose", spawned.Data);
                announcements.Complete(); log("ITEM_SNAPSHOT_ANNOUNCED id=" + announcement + " depth=" + (spawned.Data.scope?.depth ?? 0));
            }
            // Shared objects are shown only where LocalMatch holds, which hides other floors' and
            // scenes' replicas without destroying them.
            foreach (Record record in records.Values)
            {
                bool visible = LocalMatch(record.Data);
                if (record.Native && record.Native.gameObject.activeSelf != visible) record.Native.gameObject.SetActive(visible);
                if (!connected && record.State == "available")
                {
                    // Offline, this slot's own town drops are handed back to the town as ordinary
                    // objects, marked "returned-to-owner". Other players' available replicas are
                    // removed instead.
                    if (record.LocalOrigin && Town && record.Data.scene == scene() && record.Data.sourceSlot == Slot())
                    {
                        if (!record.Native) record.Native = Spawn(record.Data);
                        var localWorld = Read(UnityEngine.Object.FindObjectOfType(NativeTypes.Get("Tableflip.Town")), "GetActiveContainersParent") as Transform;
                        nativeIds.Remove(record.Native.GetInstanceID()); record.Native.transform.SetParent(localWorld, true); record.Native = null;
                        record.State = "returned-to-owner"; Journal(record);
                    }
                    else if (!record.LocalOrigin) { RemoveNative(record); record.State = "replica-removed"; Journal(record); }
                }
            }
        }
    }
}

/*
 * Plays the shared-world rules of a co-op party against the plug-in: drops proposed by a teammate,
 * gold, quest items, portals and chests. DropParty writes a save, stages the objects a loaded
 * character has, and forms the party, either with the plug-in hosting or with the plug-in and
 * another member joining a teammate host. It then waits for quest rosters to be acknowledged and,
 * given a floor, drags everyone into the dungeon and waits until the plug-in has indexed it. Each
 * test sends wire messages as the teammate and runs frames with Until until the expected reply
 * arrives, then checks that grants happen once and that duplicate claims or approvals from the
 * wrong member are refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Tableflip;
using Tivola.Framework;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace FateDiagnostics.Tests;

public class SharedDropsTests
{
    /// <summary>
    /// The plug-in hosting over LAN from its panel, and the teammate a second session that sends
    /// what its plug-in sends; given a floor, the teammate drags the party into the dungeon. Given
    /// another member, the teammate hosts instead, the plug-in and the other member join it, and
    /// the teammate relays what is not addressed to it alone.
    /// </summary>
    sealed class DropParty : Party
    {
        /// <summary>
        /// The floor that drags and drops use: the dungeon scene at realm 0 and depth 1, with a
        /// fresh expedition id for each party.
        /// </summary>
        internal readonly WorldScope Floor = new WorldScope { scene = "Scene_Dungeon", expedition = Guid.NewGuid().ToString("N"), campaign = Fate.CurrentFateVer, realm = 0, depth = 1 };
        internal Player Hero;
        /// <summary>
        /// The address used for the plug-in: host while it hosts, replaced by its member id when it
        /// joins the teammate.
        /// </summary>
        internal string PluginId = "host";
        readonly Teammate other;

        /// <summary>
        /// Replaces the teammate's frame and submits it at once, so the plug-in sees the teammate
        /// at the given scene, realm and depth.
        /// </summary>
        internal void Stand(string scene, int realm, int depth) => Session.SubmitFrame(Frame = new PlayerFrame(true, scene, Fate.CurrentFateVer, realm, depth, 0, 0, 0, 0, false));

        internal DropParty(Action floor = null, Teammate other = null)
        {
            this.other = other;
            // A failed start disposes the party before rethrowing, because the using statement
            // never receives the object and would leave its sessions, hooks and folders behind.
            try { Start(floor); } catch { Dispose(); throw; }
        }

        /// <summary>
        /// The other member is ticked as well, so its session keeps answering while the party
        /// waits.
        /// </summary>
        internal override void Tick() { base.Tick(); other?.Tick(); }

        void Start(Action floor)
        {
            // An empty save exists both in memory and on disk, and its path is resolved once
            // through the save backend before the party forms.
            SaveData.CurrentSaveData = new SaveGameData();
            File.WriteAllText(Path.Combine(Run.Saves, SaveData.MainSave + ".save"), "{}");
            SaveManager.Backend.GetFilePath(SaveData.MainSave);
            Stage();
            new GameObject("Town").AddComponent<Town>();
            // With no other member the plug-in hosts. Otherwise the teammate hosts, the plug-in
            // joins, and PluginId becomes the plug-in's member id.
            if (other == null) Host(); else PluginId = Join(other).MemberId;
            Assert.True(Until(() => Session.IsConnected && Session.PeerIds.Contains(PluginId)));
            // The teammate's own empty roster goes out with an empty recipient, like the other
            // party-wide messages here.
            Send("quest-roster", new QuestRoster { owner = "teammate:0:1", campaign = Floor.campaign, revision = 1, quests = Array.Empty<PartyQuest>() }, "");
            // Travel waits until every member has the plug-in's quest roster and acknowledged it.
            Assert.True(Until(() => Has("quest-roster") && Field<PartyQuests>(Run.Plugin, "partyQuests").Ready));
            // Without a floor action the party stays in the village.
            if (floor == null) return;
            // The drag names the plug-in as its only follower and carries the seed. drag-begin
            // goes first, then the same packet with floor data is sent as drag-floor, and the test
            // waits for the plug-in to load the dungeon scene.
            var drag = new DragPacket { id = Guid.NewGuid().ToString("N"), expedition = Floor.expedition, followers = new[] { PluginId }, sourceScene = "Scene_Town_First",
                campaign = Floor.campaign, realm = 0, depth = 1, seed = JsonUtility.ToJson(new DungeonSeed { seed = 4242 }) };
            Send("drag-begin", drag, "");
            drag.floor = JsonUtility.ToJson(new DungeonSaveData { depth = 1, savedSeed = new DungeonSeed { seed = 4242 } });
            Send("drag-floor", drag, "");
            Assert.True(Until(() => SceneManager.GetActiveScene().name == "Scene_Dungeon"));
            // The dungeon scene needs the loaded-character objects again, then the test's floor
            // objects, then a generated level, before the wait for drag-ready.
            Stage();
            floor();
            new GameObject("Level").AddComponent<LevelGenerator>().Create(0, 0, 1, 0, true);
            Assert.True(Until(() => Has("drag-ready")));
            // The teammate moves onto depth 1 only after drag-ready, and the wait below checks
            // that the plug-in's copy of its frame shows that depth.
            Stand("Scene_Dungeon", 0, 1);
            // The plug-in has indexed the floor's objects and sees the teammate on the floor.
            var plugin = Field<LoopbackSession>(Run.Plugin, "localSession");
            Assert.True(Until(() => Run.SessionLog().Contains(" WORLD_INDEX ") && plugin.Frame(Session.MemberId).Depth == 1));
        }

        // What the game has once a character is loaded, in the scene now active.
        void Stage()
        {
            Hero = Run.EnterVillage();
            // The gold test hands this collider to the pile's trigger as the player walking in.
            Hero.myCollider = Hero.gameObject.AddComponent<CapsuleCollider>();
            // The database holds a weapon named Sword and a quest item named Relic, the two items
            // the drop tests use.
            var items = new GameObject("FateDB").AddComponent<FateDB>().AllItems;
            items.Add(new Item { displayName = "Sword", itemType = ItemType.Weapon });
            items.Add(new Item { displayName = "Relic", isQuestItem = true });
            // Each of these game types gets its own GameObject in the scene that is active at the
            // time.
            foreach (var type in new[] { typeof(PortalManager), typeof(QuestManager), typeof(PlayerUI), typeof(Cleverous.Prodigy.Input.InputBroker) }) new GameObject(type.Name).AddComponent(type);
        }

        protected override void Answer(WireMessage message)
        {
            // Every roster is acknowledged. While the teammate hosts, messages not addressed to it
            // are relayed so the plug-in and the member reach each other.
            Acknowledge(message);
            if (Session.IsHosting && message.Recipient != Session.MemberId) Session.Relay(message);
        }

        // A drop as the teammate's plug-in proposes it.
        internal DropPacket Drop(Item item, float x, float z) => new DropPacket { id = Guid.NewGuid().ToString("N"), scene = Floor.scene, campaign = Floor.campaign, scope = Floor,
            item = item == null ? null : JsonUtility.ToJson(item.GetItemSave()), x = x, z = z };

        /// <summary>
        /// Each claim carries a new claim id and names the teammate as recipient.
        /// </summary>
        internal void Claim(DropPacket drop) { drop.claim = Guid.NewGuid().ToString("N"); drop.recipient = Session.MemberId; Send("item-claim", drop, ""); }
    }

    /// <summary>A member who takes part in the quest check before travel.</summary>
    sealed class Member : Teammate
    {
        /// <summary>
        /// Acknowledges each roster and answers with its own empty roster owned by member:0:1.
        /// </summary>
        protected override void Answer(WireMessage message) => Acknowledge(message, "member:0:1");
    }

    /// <summary>
    /// Returns the first active component of the type that passes match, or null, so an object that
    /// has been picked up or deactivated no longer counts.
    /// </summary>
    static T Lying<T>(Func<T, bool> match = null) where T : Component => UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault(t => t.gameObject.activeInHierarchy && (match == null || match(t)));

    [Fact]
    public void TeammatesDropLiesOnTheHostsFloorAndIsGrantedOnce()
    {
        // An empty floor action sends the party to the dungeon with no extra objects.
        using var party = new DropParty(() => { });
        var drop = party.Drop(new Item { displayName = "Sword", itemType = ItemType.Weapon }, 3, 4);
        party.Send("item-propose", drop, "");
        DroppedItem sword = null;
        // Until assigns sword while it polls, so the lying drop is at hand once the wait ends.
        Assert.True(party.Until(() => (sword = Lying<DroppedItem>()) != null));
        Assert.Equal((new Vector3(3, 0, 4), "Sword"), (sword.transform.position, sword.Item.displayName));
        // The host's hero picks up the sword; the teammate gets an item-remove and the hero holds
        // one Sword.
        sword.Interact(party.Hero);
        Assert.True(party.Until(() => party.Got<DropPacket>("item-remove").Any()));
        Assert.Equal("Sword", Assert.Single(party.Hero.inventory).displayName);
        // The teammate then claims the same drop. It gets a second item-remove but no item-offer,
        // and the hero's inventory stays at one item.
        party.Claim(drop);
        Assert.True(party.Until(() => party.Got<DropPacket>("item-remove").Count() == 2));
        Assert.Empty(party.Got<DropPacket>("item-offer"));
        Assert.Single(party.Hero.inventory);
    }

    [Fact]
    public void GoldPickedUpIsAddedOnce()
    {
        using var party = new DropParty(() => { });
        var gold = party.Drop(null, -2, 1);
        // A null item with a gold amount turns the drop into a gold pile.
        gold.gold = 75;
        party.Send("item-propose", gold, "");
        GoldPileTrigger pile = null;
        Assert.True(party.Until(() => (pile = Lying<GoldPileTrigger>()) != null));
        // The engine's trigger message as the player walks into the pile.
        typeof(GoldPileTrigger).GetMethod("OnTriggerEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pile, new object[] { party.Hero.myCollider });
        // The removal is reported under the pile's id, the pile object is destroyed, and 75 gold
        // reaches the player status.
        Assert.True(party.Until(() => party.Got<DropPacket>("item-remove").Any(d => d.id == gold.id)));
        Assert.False(pile);
        Assert.Equal(75, PlayerStatus.Instance.gold);
    }

    [Fact]
    public void QuestItemIsRefusedToAMemberWithoutThatQuest()
    {
        using var party = new DropParty(() => { });
        var relic = new Item { displayName = "Relic", isQuestItem = true };
        // Accepting a quest whose quest item is the relic makes the plug-in's roster carry one
        // quest, which is awaited before the drop.
        QuestManager.Instance.acceptedQuests.Add(new Quest { QuestId = 5, QuestName = "Relic", Status = QuestStatus.Accepted, questItem = new QuestItemInfo { itemSaveData = relic.GetItemSave(), targetDepth = 1 } });
        Assert.True(party.Until(() => party.Got<QuestRoster>("quest-roster").Any(r => r.quests.Length == 1)));
        // The host drops the relic, and the shared spawn is flagged as a quest item with a single
        // quest owner.
        relic.Drop(new Vector3(1, 0, 1), false);
        DropPacket shared = null;
        Assert.True(party.Until(() => (shared = party.Got<DropPacket>("item-spawn").FirstOrDefault(d => d.questItem)) != null));
        Assert.Single(shared.questOwners);
        // The teammate, whose roster has no quests, claims the relic and is denied. Nothing is
        // offered, and the relic still lies on the floor.
        party.Claim(shared);
        Assert.True(party.Until(() => party.Got<DropPacket>("item-denied").Any(d => d.id == shared.id)));
        Assert.Empty(party.Got<DropPacket>("item-offer"));
        Assert.NotNull(Lying<DroppedItem>(d => d.Item == relic));
    }

    [Fact]
    public void PortalProposedByTheTeammateIsCommittedAndApplied()
    {
        using var party = new DropParty();
        // The teammate stands at depth 2, so of the two proposals only the depth-2 portal may be
        // committed; the depth-3 one is logged as outside the joiner's floor.
        party.Stand("Scene_Dungeon", 0, 2);
        PortalPacket Portal(int depth) => new PortalPacket { id = Guid.NewGuid().ToString("N"), campaign = Fate.CurrentFateVer, realm = 0, depth = depth, x = 6, z = -3 };
        var portal = Portal(2);
        // These go through SendTo with plain JsonUtility JSON, whereas Send encodes with
        // PayloadCodec.
        party.Session.SendTo("", new WireMessage("portal-propose", JsonUtility.ToJson(Portal(3))));
        party.Session.SendTo("", new WireMessage("portal-propose", JsonUtility.ToJson(portal)));
        Assert.True(party.Until(() => party.Inbox.Any(m => m.Kind == "portal-state")));
        // Every portal-state the teammate received carries the depth-2 portal's id.
        Assert.All(party.Inbox.Where(m => m.Kind == "portal-state"), m => Assert.Equal(portal.id, JsonUtility.FromJson<PortalPacket>(m.Data).id));
        // The committed portal is saved in the First realm at depth 2, with x and z kept and y set
        // to 0, and that realm's portal is active.
        var saved = Assert.Single(SaveData.CurrentSaveData.GetRealmSave(Realm.First).portalSave.portalSaves);
        Assert.Equal((2, new Vector3(6, 0, -3)), (saved.levelDepth, saved.dungeonPosition));
        Assert.True(PortalManager.Instance.activePortals[Realm.First]);
        Assert.Contains("Portal proposal outside joiner floor", party.Run.SessionLog());
    }

    [Fact]
    public void ChestOpenedByTheTeammateOpensOnTheHostOnce()
    {
        ContainerInteractable chest = null;
        // The chest is created by the floor action, at (5, 0, 5) and before the level is
        // generated, so the plug-in's index includes it.
        using var party = new DropParty(() => { chest = new GameObject("Chest").AddComponent<ContainerInteractable>(); chest.transform.position = new Vector3(5, 0, 5); });
        // The key is built from the chest's type name, object name and coordinates, matching what
        // the host indexed.
        var claim = new ObjectAction { scope = party.Floor, key = WorldIdentity.Key(typeof(ContainerInteractable).FullName, "Chest", 5, 0, 5, 0), claim = Guid.NewGuid().ToString("N"), recipient = party.Session.MemberId };
        // Claim and result come from the teammate addressed to host. After success the host
        // reports the chest as used and opens it.
        party.Send("world-claim", claim, "host");
        Assert.True(party.Until(() => party.Got<ObjectAction>("world-approved").Any()));
        claim.success = true;
        party.Send("world-result", claim, "host");
        Assert.True(party.Until(() => party.Got<ObjectAction>("world-state").Any(a => a.key == claim.key && a.state == "used")));
        Assert.True(chest.IsOpen);
        // A second claim with a new id on the used chest is denied, and the approval count stays
        // at one.
        claim.claim = Guid.NewGuid().ToString("N");
        claim.success = false;
        party.Send("world-claim", claim, "host");
        Assert.True(party.Until(() => party.Got<ObjectAction>("world-denied").Any(a => a.claim == claim.claim)));
        Assert.Single(party.Got<ObjectAction>("world-approved"));
    }

    [Fact]
    public void ChestOpensHereOnlyOnTheFloorAuthoritysApproval()
    {
        ContainerInteractable chest = null;
        using var member = new Member();
        // Here the teammate hosts, so the member joins it as well and the plug-in is a joiner.
        using var party = new DropParty(() => { chest = new GameObject("Chest").AddComponent<ContainerInteractable>(); chest.transform.position = new Vector3(5, 0, 5); }, member);
        // The member comes down to the floor too; the teammate, who hosts, stays its authority.
        member.Frame = party.Frame;
        // The chest test waits until the plug-in also sees the member at depth 1.
        Assert.True(party.Until(() => Party.Field<LoopbackSession>(party.Run.Plugin, "localSession").Frame(member.Session.MemberId).Depth == 1));
        // The hero's interaction only sends a world-claim; the chest stays shut until approval
        // arrives.
        chest.Interact(party.Hero);
        Assert.True(party.Until(() => party.Has("world-claim")));
        var claim = party.Last<ObjectAction>("world-claim");
        Assert.False(chest.IsOpen);
        // An approval from the member, who is not the floor's authority, is logged as a failed
        // message and leaves the chest shut.
        member.Send("world-approved", claim, party.PluginId);
        Assert.True(party.Until(() => party.Run.SessionLog().Contains("NETWORK_MESSAGE_FAILED world-approved")));
        Assert.False(chest.IsOpen);
        // The teammate's approval opens the chest, and the plug-in answers with a successful
        // world-result under the same claim id.
        party.Send("world-approved", claim, party.PluginId);
        Assert.True(party.Until(() => party.Got<ObjectAction>("world-result").Any(a => a.claim == claim.claim && a.success)));
        Assert.True(chest.IsOpen);
    }
}

/*
 * Runs the plug-in as host through the game's own dungeon entry, stairs and death screens, while
 * the test session plays a teammate that answers by hand. FloorParty builds each scene, and tests
 * then drive the floor protocol message by message: drag-begin and drag-floor, floor-request,
 * floor-saved-query and floor-grant, floor-publish, arrival state and floor-cache. Every step
 * waits on a condition with a timeout and reports the session log on failure. Each party resets
 * the save data on disposal so later tests start from a fresh save.
 */
using System;
using System.Linq;
using Cleverous.Prodigy.Input;
using Tableflip;
using Tivola.Framework;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace FateDiagnostics.Tests;

public class SharedFloorTests
{
    static int Campaign => Fate.CurrentFateVer;
    /// <summary>
    /// The teammate's frame while it is still in the village, on the current campaign.
    /// </summary>
    static PlayerFrame Town => new(true, "Scene_Town_First", Campaign, 0, 0, 0, 0, 0, 0, false);
    /// <summary>
    /// The teammate's frame already inside the dungeon, with the given depth as the fifth argument.
    /// </summary>
    static PlayerFrame Floor(int depth) => new(true, "Scene_Dungeon", Campaign, 0, depth, 0, 0, 0, 0, false);

    /// <summary>
    /// The plug-in hosting from its panel in the village, the teammate a second session that
    /// answers as a teammate's plug-in does; then the host walks through the dungeon door, with
    /// the teammate at <c>Frame</c>, and the game builds floor 1 with a fountain on it.
    /// </summary>
    sealed class FloorParty : Party
    {
        internal LevelGenerator Level;
        internal DragPacket Begin;

        /// <summary>
        /// The using in each test never receives the party if the constructor throws, so the
        /// session and save data are released here before rethrowing.
        /// </summary>
        internal FloorParty(PlayerFrame frame)
        {
            try { Enter(frame); }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Order matters: the save records depth 1, so the dungeon door has a floor to enter. The
        /// roster and the frame must reach the plug-in before the door is used, or the teammate
        /// would not count as ready. The level and fountain are built only after the second Place,
        /// so they belong to the floor and not the village.
        /// </summary>
        void Enter(PlayerFrame frame)
        {
            SaveData.CurrentSaveData = new SaveGameData();
            SaveData.CurrentSaveData.GetRealmSave(Realm.First).latestDungeonDepth = 1;
            SaveManager.SaveAsync(SaveData.MainSave, JsonUtility.ToJson(SaveData.CurrentSaveData), null);
            Place();
            Host();
            Wait(() => Session.IsConnected && Session.PeerIds.Length > 0);
            Send("quest-roster", new QuestRoster { owner = "teammate", campaign = Campaign, revision = 1, quests = new PartyQuest[0] }, "");
            Frame = frame;
            Wait(() => Feature<PartyQuests>("partyQuests").Ready && Feature<LoopbackSession>("localSession").Frame(Session.MemberId).Scene == frame.Scene);
            new GameObject("Door").AddComponent<EnterDungeon>().Interact(Player.PlayerChar);
            Place();
            Level = new GameObject("Level").AddComponent<LevelGenerator>();
            new GameObject("Fountain").AddComponent<FountainInteractable>().transform.position = new Vector3(3, 0, 3);
            Level.Create(0, 0, 1, 0, true);
            Wait(() => Has("drag-begin"));
            Begin = Last<DragPacket>("drag-begin");
        }

        /// <summary>What the game has in a loaded village or floor: the status, the player, the screens and the death choice.</summary>
        void Place()
        {
            Run.EnterVillage();
            new GameObject("Game", typeof(QuestManager), typeof(PortalManager), typeof(PlayerUI), typeof(InputBroker), typeof(FateChoice), typeof(FateChoiceUI));
        }

        /// <summary>
        /// Reads the plug-in's member called name through Field, so tests can inspect its internal
        /// features.
        /// </summary>
        internal T Feature<T>(string name) => Field<T>(Run.Plugin, name);
        internal string Log => Run.SessionLog();
        internal string Me => Session.MemberId;

        /// <summary>
        /// Every incoming message is acknowledged, as a teammate's plug-in would do.
        /// </summary>
        protected override void Answer(WireMessage message) => Acknowledge(message);
        /// <summary>
        /// Fails the test with the whole session log as its message if done is still false after
        /// the timeout, 10 seconds by default.
        /// </summary>
        internal void Wait(Func<bool> done, double seconds = 10) => Assert.True(Until(done, seconds), Log);
        /// <summary>
        /// Uses the host's most recent floor-plan for that depth, or null if none has arrived yet.
        /// </summary>
        internal FloorPacket Plan(int depth) => Got<FloorPacket>("floor-plan").LastOrDefault(p => p.depth == depth);

        /// <summary>
        /// Depends on a plan for depth having arrived, since it reads Plan(depth).seed; tests call
        /// Settled first. Each request gets a fresh 32-hex-digit ticket, so the grant can be
        /// matched to it.
        /// </summary>
        internal FloorPacket Request(int depth) => new()
        { expedition = Begin.expedition, ticket = Guid.NewGuid().ToString("N"), role = Me, campaign = Campaign, realm = 0, depth = depth, seed = Plan(depth).seed };

        /// <summary>Waits until the host is on floor 1 of the expedition and has planned the seeds around it.</summary>
        internal void Settled() => Wait(() => Plan(2) != null);

        /// <summary>
        /// Clears the save after the session closes, so the next test does not inherit
        /// latestDungeonDepth = 1.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            SaveData.CurrentSaveData = new SaveGameData();
        }
    }

    [Fact]
    public void EnteringTheDungeonBringsTheReadyTeammateOntoTheSameFloor()
    {
        using var party = new FloorParty(Town);
        // Only the teammate is a follower, because its frame was in the village when the host took
        // the door.
        Assert.Equal(new[] { party.Me }, party.Begin.followers);
        party.Wait(() => party.Has("drag-floor"));
        var floor = party.Last<DragPacket>("drag-floor");
        var save = JsonUtility.FromJson<DungeonSaveData>(floor.floor);
        // The floor sent to the teammate must carry the host's generated level. The save's depth
        // and seed match it, and the packet seed is the JSON of the creation seed.
        Assert.Equal((1, party.Level.currentSeed, JsonUtility.ToJson(party.Level.creationSeed)), (save.depth, save.savedSeed.seed, floor.seed));
        // The predicate is always false, so this ticks the party for the full 0.6 seconds; the
        // drag must still be pending because no drag-ready has been sent.
        PluginRun.Frames(() => false, 0.6, party.Tick);
        Assert.True(party.Feature<DungeonDrag>("dungeonDrag").Pending);
        // The ready reply goes back as the same packet with its floor payload cleared.
        floor.floor = null;
        party.Send("drag-ready", floor, "host");
        party.Wait(() => party.Log.Contains("DRAG_COMPLETE initiator"));
        Assert.True(party.Feature<DungeonDrag>("dungeonDrag").SharedFloor(0, 1));
    }

    [Fact]
    public void ATeammateWhoAlreadyLeftTheVillageIsSkipped()
    {
        using var party = new FloorParty(Floor(2));
        // A teammate already on floor 2 is not dragged along, yet the host still reaches floor 1
        // of the same expedition alone.
        Assert.Empty(party.Begin.followers);
        var drag = party.Feature<DungeonDrag>("dungeonDrag");
        party.Wait(() => drag.SharedFloor(0, 1));
        Assert.Equal(party.Begin.expedition, drag.Expedition);
    }

    [Fact]
    public void StairsTakenByTheTeammateAreGrantedWithTheSharedSeedAndARequestWhileOneIsPendingWaits()
    {
        using var party = new FloorParty(Floor(1));
        party.Settled();
        var request = party.Request(2);
        party.Send("floor-request", request, "host");
        // The host first asks whether the teammate holds a saved floor 2; answering that it is
        // missing makes the grant ask for generation.
        party.Wait(() => party.Has("floor-saved-query"));
        party.Send("floor-saved-missing", party.Last<FloorPacket>("floor-saved-query"), "host");
        party.Wait(() => party.Has("floor-grant"));
        var grant = party.Last<FloorPacket>("floor-grant");
        Assert.Equal((request.ticket, true, FloorPlan.Seed(party.Begin.expedition, 0, 2)), (grant.ticket, grant.generate, grant.seed));
        // The granted seed equals the one the host planned, which the request copied from the
        // floor-plan.
        Assert.Equal(request.seed, grant.seed);

        // The teammate loads floor 2; the host takes the same stairs meanwhile and waits for it.
        party.Frame = PlayerFrame.Unavailable;
        var stairs = new GameObject("Stairs").AddComponent<MoveUpOrDownDungeon>();
        stairs.levelDepth = 2;
        stairs.goesDown = true;
        stairs.Interact(Player.PlayerChar);
        PluginRun.Frames(() => false, 0.5, party.Tick);
        // Half a second later the host is still on depth 1 with an entry pending, because the
        // teammate holds floor 2 and has not published it.
        Assert.True(Plugin.FloorEntryPending);
        Assert.Equal(1, party.Level.levelDepth);
        var seed = new DungeonSeed { seed = grant.seed };
        party.Send("floor-publish", new FloorPacket { expedition = grant.expedition, role = party.Me, campaign = Campaign, realm = 0, depth = 2, seed = grant.seed,
            floor = JsonUtility.ToJson(new DungeonSaveData { depth = 2, savedSeed = seed }), creationSeed = JsonUtility.ToJson(seed) }, "host");
        // Publishing floor 2 releases the host, which then loads it with the granted seed and not
        // a seed of its own.
        party.Wait(() => party.Level.levelDepth == 2);
        Assert.Equal(grant.seed, party.Level.currentSeed);
    }

    [Fact]
    public void AnArrivingTeammateReceivesTheFloorsDropsAndObjects()
    {
        using var party = new FloorParty(Floor(2));
        party.Settled();
        // Using the fountain gives the floor one object whose state the arrival must carry as
        // "used".
        Object.FindObjectOfType<FountainInteractable>().Interact(Player.PlayerChar);
        new Item { displayName = "Sword" }.Drop(new Vector3(1, 0, 1), true);
        ActiveLevel.SpawnGoldPile(new Vector3(2, 0, 2), 25);
        party.Send("floor-request", party.Request(1), "host");
        party.Wait(() => party.Has("floor-grant"));
        var grant = party.Last<FloorPacket>("floor-grant");
        // Catch-up marks a grant to an existing floor; the arrival state is then asked of the
        // provider named in the grant.
        Assert.True(grant.catchup);
        party.Send("floor-arrival-request", grant, grant.provider);
        party.Wait(() => party.Has("floor-arrival-state"));
        var arrival = party.Last<FloorArrival>("floor-arrival-state");
        Assert.Equal(grant.ticket, arrival.ticket);
        Assert.Contains(arrival.drops, d => d.item != null && JsonUtility.FromJson<ItemSaveData>(d.item).baseName == "Sword");
        Assert.Contains(arrival.drops, d => d.gold == 25);
        Assert.Equal("used", Assert.Single(arrival.objects).state);
    }

    [Fact]
    public void EachDeathChoiceLeadsWhereItSays()
    {
        using var party = new FloorParty(Floor(2));
        party.Settled();
        var player = Player.PlayerChar;
        var choice = Object.FindObjectOfType<FateChoice>();
        var monster = new GameObject("Monster");
        // Registering the monster lets the test see whether the floor was rebuilt: Unity reports a
        // destroyed object as false.
        party.Level.activeCharacters.Add(monster);

        // Revive in place: the floor stays as it was.
        player.ModifyHP(-1000);
        Assert.True(player.myVitals.IsDead);
        choice.OnFirstChoice();
        // Reviving restores the player alive at full maximum HP, idle and free to move.
        Assert.Equal((false, player.MaxHP(true), AIState.Idle, MovementState.Free), (player.myVitals.IsDead, player.hp, player.eAIState, player.eMovementState));
        Assert.True(monster);

        // A recovery floor: the floor is entered again through the host's grant.
        player.ModifyHP(-1000);
        choice.OnSecondChoice();
        party.Wait(() => party.Log.Contains("FLOOR_LOADED depth=1"));
        Assert.Contains("DEATH_RECOVERY_FLOOR requested=1", party.Log);
        Assert.False(monster);
        Assert.False(player.myVitals.IsDead);

        // Town: the floor left behind, with the gold dropped there, goes to the party.
        ActiveLevel.SpawnGoldPile(new Vector3(1, 0, 1), 40);
        choice.OnThirdChoice();
        Assert.Equal("Scene_Town_First", SceneManager.GetActiveScene().name);
        // The floor-cache may arrive among other messages, so the inbox is searched for one whose
        // gold includes the 40 dropped before leaving.
        party.Wait(() => party.Inbox.Any(m => m.Kind == "floor-cache" && PayloadCodec.Decode<FloorPacket>(m.Data).gold?.Any(g => g.gold == 40) == true));
    }
}

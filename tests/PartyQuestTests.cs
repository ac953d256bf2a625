using System;
using System.IO;
using System.Linq;
using Tableflip;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace FateDiagnostics.Tests;

public class PartyQuestTests
{
    const string Mate = "mate-installation:0:9";

    /// <summary>
    /// The plug-in hosts over LAN from its panel in the village; the teammate is a second session on
    /// this machine that sends and answers what a teammate's plug-in does.
    /// </summary>
    sealed class QuestParty : Party
    {
        readonly string copied;
        long revision;

        internal QuestParty() : this(Directory.CreateTempSubdirectory("copied-").FullName) { }

        QuestParty(string copied) : base(CopiedSave(copied))
        {
            this.copied = copied;
            Frame = new PlayerFrame(true, "Scene_Town_First", Campaign, -1, 0, 0, 0, 0, 0, false);
            Run.EnterVillage();
            new GameObject("QuestManager").AddComponent<QuestManager>();
            Host();
            Assert.True(Until(() => Has("quest-roster")));
        }

        static string CopiedSave(string copied)
        {
            File.WriteAllText(Path.Combine(copied, "FateMainSave.save"), "{}");
            return "Testing.SaveDirectory=" + copied;
        }

        // The teammate's plug-in acknowledges every roster and every host checkpoint.
        protected override void Answer(WireMessage message)
        {
            Acknowledge(message);
            if (message.Kind != "migration-state") return;
            var part = PayloadCodec.Decode<MigrationPart>(message.Data);
            Send("migration-ack", new MigrationPart { key = part.key, revision = part.revision });
        }

        /// <summary>The teammate sends its roster and waits for the plug-in's acknowledgement, which follows all it sent before.</summary>
        internal void Agree(params PartyQuest[] quests)
        {
            Send("quest-roster", new QuestRoster { owner = Mate, campaign = Fate.CurrentFateVer, revision = ++revision, quests = quests });
            Assert.True(Until(() => Got<QuestRoster>("quest-ack").Any(a => a.owner == Mate && a.revision == revision)));
        }

        /// <summary>The plug-in leaves the village through the game's entrance and makes floor 2; the teammate follows.</summary>
        internal LevelGenerator EnterFloor()
        {
            new GameObject("Entrance").AddComponent<EnterDungeon>().Interact(Player.PlayerChar);
            Assert.Equal("Scene_Dungeon", SceneManager.GetActiveScene().name);
            Run.EnterVillage();
            new GameObject("QuestManager").AddComponent<QuestManager>();
            var level = new GameObject("Level").AddComponent<LevelGenerator>();
            level.Create(0, 0, 2, 0, true);
            Frame = new PlayerFrame(true, "Scene_Dungeon", Campaign, 0, 2, 0, 0, 0, 0, false);
            Assert.True(Until(() => Session.Frame(Session.HostId)?.Depth == 2));
            return level;
        }

        public override void Dispose()
        {
            base.Dispose();
            Directory.Delete(copied, true);
        }
    }

    // A quest of the teammate's game as its plug-in describes it: the floor clamped at 0.
    static PartyQuest Quest(string name, string giver, int type, int count, QuestMonsterInfo target)
    {
        var save = new QuestSaveData { questId = type, questgiver = giver, status = QuestStatus.Accepted, targetCount = count, originalTargetCount = count, xpReward = 400, monsterInfo = new[] { target } };
        return new PartyQuest { owner = Mate, token = Hex(), objective = Hex(), save = JsonUtility.ToJson(save), name = name, realm = 0,
            depth = Math.Max(0, new Tableflip.Quest(save, Realm.First, false).TargetDepth), id = type, type = type, status = 1, count = count, xp = 400 };
    }

    static string Hex() => Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");

    readonly PartyQuest bones = Quest("Old Bones", "<b>Warden</b> Ilsa", 0, 1, new QuestMonsterInfo { uniqueName = "Old Bones", monsterDataId = "Skeleton", targetDepth = 2 });
    readonly PartyQuest ghouls = Quest("Ghoul Cull", "Sexton <i>Rook</i>", 1, 3, new QuestMonsterInfo { monsterDataId = "Ghoul", targetDepth = 2 });
    // Its target floor is below 0, so the roster carries floor 0.
    readonly PartyQuest hymn = Quest("Ash Hymn", "Cantor <color=#c0a060>Vey</color>", 0, 1, new QuestMonsterInfo { uniqueName = "Cantor", monsterDataId = "Wraith", targetDepth = -1 });

    [Fact]
    public void TeammatesRosterBecomesShadowsOnItsFloorAndIsAcknowledged()
    {
        using var party = new QuestParty();
        // Refused: a roster of another campaign is neither taken nor acknowledged.
        party.Send("quest-roster", new QuestRoster { owner = Mate, campaign = Fate.CurrentFateVer + 1, revision = 9, quests = new[] { bones } });
        party.Agree(bones, ghouls, hymn);
        Assert.Equal(1, party.Got<QuestRoster>("quest-ack").Single(a => a.owner == Mate).revision);
        // The game's monster data, none of it on a floor yet.
        foreach (var kind in new[] { "Skeleton", "Ghoul" }) ScriptableObject.CreateInstance<MonsterData>().displayName = kind;
        // Ready: the village lets the party out, and the floor being made holds the teammate's objectives, which the check finds complete.
        var level = party.EnterFloor();
        Assert.Equal("Skeleton", level.activeCharacters.Select(g => g.GetComponent<Monster>()).Single(m => m.CharacterName == "Old Bones").monsterData.displayName);
        Assert.Equal(3, level.activeCharacters.Count(g => g.GetComponent<Monster>().monsterData?.displayName == "Ghoul"));
        Assert.True(party.Until(() => party.Run.SessionLog().Contains("QUEST_FLOOR_VALIDATED")), party.Run.SessionLog());
    }

    [Fact]
    public void KillOfTheTeammatesTargetAdvancesItForItsOwner()
    {
        using var party = new QuestParty();
        party.Agree(bones, ghouls, hymn);
        var level = party.EnterFloor();
        var data = ScriptableObject.CreateInstance<MonsterData>();
        data.displayName = "Ghoul";
        // Refused: a shadow advances only in the player's own dungeon realm.
        PlayerStatus.Instance.DungeonRealm = Realm.Second;
        level.SpawnMonster(data, Vector3.zero, false, 1, false, Alignment.Enemy).Die();
        PlayerStatus.Instance.DungeonRealm = Realm.First;
        level.SpawnMonster(data, Vector3.zero, false, 1, false, Alignment.Enemy).Die();
        party.Agree(bones, ghouls, hymn);
        var progress = Assert.Single(party.Got<QuestProgress>("quest-progress"));
        Assert.Equal((Mate, ghouls.token, 2, 2, 2), (progress.owner, progress.token, progress.count, progress.status, progress.depth));
    }

    [Fact]
    public void OwnersClaimAwardsTheHelperItsShareOnce()
    {
        using var party = new QuestParty();
        party.Agree(bones, ghouls, hymn);
        party.EnterFloor();
        Assert.True(party.Until(() => party.Run.SessionLog().Contains("QUEST_ASSIST_ELIGIBLE token=" + ghouls.token)));
        var player = Player.PlayerChar;
        var before = player.experience;
        ghouls.status = 4;
        party.Send("quest-claim", ghouls);
        Assert.True(party.Until(() => player.experience == before + 300));
        // Refused: the same claim again awards nothing more.
        party.Send("quest-claim", ghouls);
        Assert.True(party.Until(() => party.Run.SessionLog().Split("QUEST_REWARD_CLAIM").Length == 3));
        Assert.Single(party.Run.SessionLog().Split('\n'), l => l.Contains("QUEST_ASSIST_APPROVED"));
        Assert.Equal(before + 300, player.experience);
    }

    [Fact]
    public void QuestScreenListsTheTeammatesQuestsAsPlainText()
    {
        using var party = new QuestParty();
        party.Session.SendTo(party.Session.HostId, new WireMessage("player-name", "Brannoc"));
        party.Agree(bones, ghouls, hymn);
        var screen = new GameObject("QuestUI").AddComponent<QuestUI>();
        screen.realmImage = new GameObject("RealmImage").AddComponent<Image>();
        screen.realmImage.transform.SetParent(screen.transform, false);
        string[] Texts() => screen.transform.Find("FateCoop.TeammateQuests")?.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray() ?? Array.Empty<string>();
        Assert.True(party.Until(() => Texts().Contains("Cantor Vey")));
        Assert.Contains("Brannoc", Texts());
        Assert.Contains("Warden Ilsa", Texts());
        Assert.Contains("Sexton Rook", Texts());
        Assert.DoesNotContain(Texts(), t => t.Contains('<'));
        Assert.False(screen.realmImage.enabled);
        // With no teammate left, the panel goes and the screen's own image is back.
        party.Session.Dispose();
        Assert.True(PluginRun.Frames(() => Texts().Length == 0));
        Assert.True(screen.realmImage.enabled);
    }

    [Fact]
    public void LeavingTheVillageWaitsUntilTheQuestsAreReady()
    {
        using var party = new QuestParty();
        new GameObject("Entrance").AddComponent<EnterDungeon>().Interact(Player.PlayerChar);
        Assert.Equal("Scene_Town_First", SceneManager.GetActiveScene().name);
        Assert.Contains("VILLAGE_ENTRY_BLOCKED", party.Run.SessionLog());
        party.Agree(bones);
        party.EnterFloor();
        Assert.True(party.Until(() => party.Has("drag-begin")));
    }
}

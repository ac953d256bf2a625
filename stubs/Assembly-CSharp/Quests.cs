// Stand-in for the game's own assembly (Assembly-CSharp): quests, their saves and the quest manager. Plain: only what src/ names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

namespace Tableflip
{
    public enum QuestStatus { Available, Accepted, InProgress, Failed, Complete, Claimed }

    [Serializable]
    public class QuestItemInfo
    {
        public ItemSaveData itemSaveData;
        public Realm targetRealm;
        public int targetDepth;
    }

    [Serializable]
    public class QuestMonsterInfo
    {
        public string uniqueName;
        public string monsterDataId;
        public Realm targetRealm;
        public int targetDepth;
        public QuestItemInfo targetItem;
    }

    [Serializable]
    public class QuestSaveData
    {
        public int questId;
        public string questgiver;
        public int questLevel;
        public QuestStatus status;
        public int targetCount, originalTargetCount, goldReward, xpReward, fameReward;
        public bool hasPlayedCompleteSound;
        public QuestItemInfo questItem;
        public QuestMonsterInfo wardInfo;
        public ItemType heroType;
        public string minionMonsterId;
        public ItemSaveData rewardItem;
        public QuestMonsterInfo[] monsterInfo;
    }

    public class RealmQuestData : ScriptableObject { }

    public class Quest
    {
        public int QuestId;
        public string QuestName;
        public string QuestGiverName;
        public int QuestLevel;
        public int QuestType;
        public Realm RealmId;
        public QuestStatus Status { get; set; }
        public int TargetCount, OriginalTargetCount, GoldReward, XPReward, FameReward;
        public bool hasPlayedCompleteSound;
        public QuestItemInfo questItem;
        public QuestMonsterInfo questWard;
        public QuestMonsterInfo uniqueQuestMonster;
        public List<QuestMonsterInfo> questMonsters = new List<QuestMonsterInfo>();
        public ItemType heroItemType;
        public MonsterData MinionData;
        public Item ItemReward;
        public RealmQuestData realmQuestData;

        public string QuestGiverDisplayName => QuestGiverName;
        public string MonsterId => questMonsters.Count > 0 ? questMonsters[0].monsterDataId : uniqueQuestMonster?.monsterDataId;
        public int TargetDepth => new[] { uniqueQuestMonster?.targetDepth, questMonsters.Count > 0 ? questMonsters[0].targetDepth : (int?)null,
            questItem?.targetDepth, questWard?.targetDepth }.Max() ?? 0;

        public Quest() { }

        /// <summary>Rebuilds a quest from its save in <paramref name="realm"/>.</summary>
        public Quest(QuestSaveData save, Realm realm, bool story)
        {
            QuestId = save.questId; QuestGiverName = save.questgiver; QuestLevel = save.questLevel; Status = save.status;
            TargetCount = save.targetCount; OriginalTargetCount = save.originalTargetCount;
            GoldReward = save.goldReward; XPReward = save.xpReward; FameReward = save.fameReward;
            hasPlayedCompleteSound = save.hasPlayedCompleteSound; questItem = save.questItem; questWard = save.wardInfo;
            heroItemType = save.heroType; RealmId = realm;
            if (save.monsterInfo != null) questMonsters.AddRange(save.monsterInfo);
            uniqueQuestMonster = questMonsters.Find(m => !string.IsNullOrEmpty(m.uniqueName));
            if (!string.IsNullOrEmpty(save.minionMonsterId))
            {
                MinionData = ScriptableObject.CreateInstance<MonsterData>();
                MinionData.displayName = save.minionMonsterId;
            }
            if (story) realmQuestData = ScriptableObject.CreateInstance<RealmQuestData>();
        }

        bool Active => Status == QuestStatus.Accepted || Status == QuestStatus.InProgress;
        bool Wanted(Item item) => questItem?.itemSaveData != null && questItem.itemSaveData.MatchesItem(item);

        void Progress()
        {
            TargetCount = Math.Max(0, TargetCount - 1);
            Status = TargetCount == 0 ? QuestStatus.Complete : QuestStatus.InProgress;
        }

        public string GetShortDesc() => QuestName;

        /// <summary>Places a kill quest's missing targets, and the quest's unique monster unless it is already there, on the floor.</summary>
        public void GenerateObjective(LevelGenerator level)
        {
            var kind = questMonsters.Find(m => string.IsNullOrEmpty(m.uniqueName))?.monsterDataId;
            if (kind != null)
                for (int placed = level.activeCharacters.Count(g => g && g.GetComponent<Monster>() is { } m && m.Alive() && m.monsterData && m.monsterData.displayName == kind);
                     placed < TargetCount; placed++)
                    level.SpawnMonster(level.FindMonsterDataByName(kind), level.transform.position, false, QuestLevel, false, Alignment.Enemy);
            var unique = uniqueQuestMonster;
            if (unique == null || string.IsNullOrEmpty(unique.uniqueName) ||
                level.activeCharacters.Any(g => g && g.GetComponent<Character>()?.CharacterName == unique.uniqueName)) return;
            var monster = level.SpawnMonster(level.FindMonsterDataByName(unique.monsterDataId), level.transform.position, true, QuestLevel, false, Alignment.Enemy);
            monster.CharacterName = unique.uniqueName;
        }

        public void OnUniqueMonsterKilled(Monster monster) { if (Active && monster.CharacterName == uniqueQuestMonster?.uniqueName) Progress(); }
        public void OnTargetMonsterKilled(Monster monster) { if (Active && monster.monsterData && questMonsters.Any(m => m.monsterDataId == monster.monsterData.displayName)) Progress(); }
        public void OnWardInteracted(Ward ward) { if (Active && ward.connectedQuest == this) Progress(); }
        public void OnWardEscortKilled(Ward ward) { if (Active && ward.connectedQuest == this) Status = QuestStatus.Failed; }
        public void OnShrineDestroyed(Shrine shrine) { if (Active && shrine.ConnectedQuest == this) Status = QuestStatus.Failed; }
        public void OnShrineSurvived(Shrine shrine) { if (Active && shrine.ConnectedQuest == this) Progress(); }
        public void OnItemLooted(Item item) { if (Active && Wanted(item)) Progress(); }
        public void OnItemLost(Item item) { if (Status == QuestStatus.Complete && Wanted(item)) { TargetCount = 1; Status = QuestStatus.InProgress; } }
        public void OnItemPreEnchantment(Item item) { if (Active && Wanted(item)) Progress(); }
        public void OnItemEquippedOnStatue(Item item) { if (Active && item.itemType == heroItemType) Progress(); }
        public void OnReachedTown() { if (Active && !string.IsNullOrEmpty(questWard?.uniqueName)) Progress(); }
        public void OnNewLevelDepth(int depth) { if (Status == QuestStatus.Accepted && depth == TargetDepth) Status = QuestStatus.InProgress; }

        public void ClaimRewards()
        {
            if (Status != QuestStatus.Complete) return;
            if (PlayerStatus.Instance) PlayerStatus.Instance.AddGold(GoldReward);
            var player = Player.PlayerChar;
            if (player)
            {
                player.AwardExperience(XPReward, true, false);
                player.fame += FameReward;
                if (ItemReward != null && !player.AddItemToInventory(ItemReward, ItemPlacement.Loot, -1, false)) ItemReward.Drop(player.transform.position, false);
            }
            Status = QuestStatus.Claimed;
        }
    }

    public class QuestManager : MonoBehaviour
    {
        public static QuestManager Instance { get; private set; }
        public bool HasLoaded;
        public List<Quest> acceptedQuests = new List<Quest>();
        public List<Quest> realmQuests = new List<Quest>();
        public List<Quest> hiddenQuests = new List<Quest>();

        void Awake() { Instance = this; HasLoaded = true; }

        public List<Quest> GetAllQuests() => acceptedQuests;
        public List<Quest> GetAllRealmQuests() => realmQuests;
        public List<Quest> GetHiddenQuests() => hiddenQuests;

        [MethodImpl(NoInlining)]
        public List<Quest> GetQuests(int realm) => acceptedQuests.FindAll(q => (int)q.RealmId == realm && q.Status < QuestStatus.Failed);

        [MethodImpl(NoInlining)]
        public List<Quest> GetQuests(Func<Quest, bool> predicate) => acceptedQuests.Where(predicate).ToList();

        public bool CanAccessRealm(Realm realm) => Enum.IsDefined(typeof(Realm), realm);

        public bool IsKnownPlayerItem(ItemSaveData item) => Player.PlayerChar && Player.PlayerChar.inventory.Exists(item.MatchesItem);

        [MethodImpl(NoInlining)]
        public void AcceptQuest(Quest quest)
        {
            if (!acceptedQuests.Contains(quest)) acceptedQuests.Add(quest);
            quest.Status = QuestStatus.Accepted;
        }

        [MethodImpl(NoInlining)]
        public void CancelQuest(Quest quest)
        {
            acceptedQuests.Remove(quest);
            quest.Status = QuestStatus.Available;
        }

        [MethodImpl(NoInlining)] public void RemoveQuest(Quest quest) => acceptedQuests.Remove(quest);
        [MethodImpl(NoInlining)] public void ClaimRewards(Quest quest) => quest.ClaimRewards();

        void Each(Action<Quest> handle) { foreach (var quest in acceptedQuests.ToArray()) handle(quest); }
        public void UniqueMonsterKilled(Monster monster) => Each(q => q.OnUniqueMonsterKilled(monster));
        public void TargetMonsterKilled(Monster monster) => Each(q => q.OnTargetMonsterKilled(monster));
        public void WardEscortKilled(Ward ward) => Each(q => q.OnWardEscortKilled(ward));
        public void ShrineDestroyed(Shrine shrine) => Each(q => q.OnShrineDestroyed(shrine));
        public void ReachedTown() => Each(q => q.OnReachedTown());
        public void OnItemEnteredPlayerControl(Item item) => Each(q => q.OnItemLooted(item));
        public void OnItemExitedPlayerControl(Item item) => Each(q => q.OnItemLost(item));
        public void OnQuestItemPreEnchantment(Item item) => Each(q => q.OnItemPreEnchantment(item));
        public void OnItemEquippedInHeroStatue(Item item) => Each(q => q.OnItemEquippedOnStatue(item));
    }
}

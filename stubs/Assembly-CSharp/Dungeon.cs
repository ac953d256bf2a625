// Stand-in for the game's own assembly (Assembly-CSharp): dungeon floors, stairs, portals, containers and other world objects. Plain: only what src/ names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

namespace Tableflip
{
    public class LevelGenerator : MonoBehaviour
    {
        public static LevelGenerator currentInstance;
        public Realm levelRealm;
        public int levelDepth;
        public bool useSeed;
        public int seed;
        public int currentSeed;
        public DungeonSeed creationSeed;
        public int activeTemplateIndex;
        public List<GameObject> activeCharacters = new List<GameObject>();
        public List<DroppedItem> droppedItems = new List<DroppedItem>();
        public GameObject activeContainersParent;
        public List<int> usedFountainIndexes = new List<int>();
        public bool usedMagicAnvil, usedShrineOfLearning, usedFateStatue;
        DungeonSaveData floorSave;

        void Awake() => currentInstance = this;

        /// <summary>Builds floor <paramref name="depth"/> of <paramref name="realm"/>: from its save when there is one, else from a seed.</summary>
        public void Create(float fadeOut, float fadeIn, int depth, int realm, bool goingDown)
        {
            levelDepth = depth;
            levelRealm = (Realm)realm;
            var saved = SaveData.CurrentSaveData.GetRealmSave(levelRealm).GetDungeonSave(depth);
            if (saved != null) { LoadSaveData(saved); return; }
            currentSeed = useSeed ? seed : UnityEngine.Random.Range(1, int.MaxValue);
            creationSeed = new DungeonSeed { seed = currentSeed };
            GenerateQuests();
            OnFinishCreation();
        }

        public void LoadSaveData(DungeonSaveData floor)
        {
            creationSeed = floor.savedSeed;
            currentSeed = floor.savedSeed.seed;
            activeTemplateIndex = floor.templateIndex;
            ValidateQuestsPostLoad();
            FinishLoadSave();
        }

        [MethodImpl(NoInlining)] public void OnFinishCreation() { }
        [MethodImpl(NoInlining)] public void FinishLoadSave() { }

        public void UpdateSaveData()
        {
            floorSave = new DungeonSaveData { depth = levelDepth, templateIndex = activeTemplateIndex, savedSeed = creationSeed };
            foreach (var drop in droppedItems)
                floorSave.droppedItems.Add(new DroppedItemSaveData { item = drop.Item?.GetItemSave(), position = drop.transform.position });
            foreach (var monster in activeCharacters.Where(g => g).Select(g => g.GetComponent<Monster>()).Where(m => m && m.Alive()))
                floorSave.monsters.Add(new MonsterSaveData { name = monster.CharacterName, position = monster.transform.position, hp = monster.hp });
        }

        public void PreSaveTask(SaveGameData data)
        {
            UpdateSaveData();
            var realm = data.GetRealmSave(levelRealm);
            realm.SetDungeonSave(levelDepth, floorSave);
            realm.SetLastVisitedDungeonDepth(levelDepth);
        }

        public void Remove()
        {
            foreach (var actor in activeCharacters) if (actor) Destroy(actor);
            foreach (var drop in droppedItems) if (drop) Destroy(drop.gameObject);
            activeCharacters.Clear();
            droppedItems.Clear();
        }

        public void ReplaceDungeon(float fadeOut, float fadeIn, int depth, int realm, bool goingDown, bool afterDeath, bool fresh, bool fromPortal)
        {
            PreSaveTask(SaveData.CurrentSaveData);
            Remove();
            if (fresh) SaveData.CurrentSaveData.GetRealmSave((Realm)realm).dungeonSave.dungeons.RemoveAll(d => d.depth == depth);
            Create(fadeOut, fadeIn, depth, realm, goingDown);
        }

        public void GenerateQuests()
        {
            if (!QuestManager.Instance) return;
            foreach (var quest in QuestManager.Instance.GetQuests((int)levelRealm).Where(q => q.TargetDepth == levelDepth))
            {
                quest.GenerateObjective(this);
                if (!string.IsNullOrEmpty(quest.questWard?.uniqueName)) StartCoroutine(HookupWardToQuest(quest));
            }
        }

        public void ValidateQuestsPostLoad()
        {
            if (!QuestManager.Instance) return;
            foreach (var quest in QuestManager.Instance.GetQuests(q => q.RealmId == levelRealm && q.TargetDepth == levelDepth))
                quest.GenerateObjective(this);
        }

        IEnumerator HookupWardToQuest(Quest quest)
        {
            yield return null;
            var ward = Monster.Spawn<Ward>(FindMonsterDataByName(quest.questWard.monsterDataId), transform.position, true, quest.QuestLevel, Alignment.Companion);
            ward.CharacterName = quest.questWard.uniqueName;
            ward.SetQuest(quest);
            ward.SetMasterCharacter(Player.PlayerChar);
            activeCharacters.Add(ward.gameObject);
        }

        public MonsterData FindMonsterDataByName(string name) => Resources.FindObjectsOfTypeAll<MonsterData>().FirstOrDefault(d => d.displayName == name);

        public Monster SpawnMonster(MonsterData data, Vector3 position, bool unique, int level, bool elite, Alignment alignment)
        {
            var monster = Monster.Spawn<Monster>(data, position, unique, level, alignment);
            activeCharacters.Add(monster.gameObject);
            return monster;
        }

        public bool CheckValidLineSight(Character target, Alignment alignment, Transform origin, float motionRadius, float viewRadius, float attentionRadius, int layerMask) =>
            target && origin && target.alignment == alignment && target.Alive() &&
            Vector3.Distance(target.transform.position, origin.position) <= Math.Max(viewRadius, attentionRadius);

        public Character FindCharacterWithinView(Transform origin, Alignment alignment, float motionRadius, float viewRadius, float attentionRadius) =>
            FindObjectsOfType<Character>().Where(c => CheckValidLineSight(c, alignment, origin, motionRadius, viewRadius, attentionRadius, ~0))
                .OrderBy(c => Vector3.Distance(c.transform.position, origin.position)).FirstOrDefault();

        [MethodImpl(NoInlining)] public void AddDroppedItem(DroppedItem item) { if (!droppedItems.Contains(item)) droppedItems.Add(item); }
        [MethodImpl(NoInlining)] public void RemoveDroppedItem(DroppedItem item) => droppedItems.Remove(item);
        public Transform GetActiveContainersParent() => activeContainersParent ? activeContainersParent.transform : transform;
    }

    public class MoveUpOrDownDungeon : Cleverous.VaultInventory.InteractableSceneObject
    {
        public int levelDepth;
        public bool goesDown;

        [MethodImpl(NoInlining)] public void Interact(Character interactor) => GenerateNextLevel();

        public void GenerateNextLevel()
        {
            var level = LevelGenerator.currentInstance;
            if (!level) return;
            Player.latestStairsUsedWasDown = goesDown;
            level.ReplaceDungeon(0, 0, levelDepth, (int)level.levelRealm, goesDown, false, false, false);
        }
    }

    public class EnterDungeon : Cleverous.VaultInventory.InteractableSceneObject
    {
        public void Interact(Character interactor)
        {
            Player.isEnteringDungeonFromTownDoor = true;
            SceneLoad.LoadAsync(SceneName.Scene_Dungeon, true, true, null, true, true);
        }
    }

    public class EnterPortal : Cleverous.VaultInventory.InteractableSceneObject
    {
        public void Interact(Character interactor)
        {
            if (PortalManager.Instance) PortalManager.Instance.IsUsingTownPortal = true;
            SceneLoad.LoadAsync(SceneName.Scene_Dungeon, true, true, null, true, true);
        }
    }

    public class DLCPortal : Cleverous.VaultInventory.InteractableSceneObject
    {
        public void Interact(Character interactor) => SceneLoad.LoadAsync(SceneName.Scene_Dungeon, true, true, null, true, true);
    }

    public class MerchantInteractable : Cleverous.VaultInventory.InteractableSceneObject
    {
        public void Interact(Character interactor)
        {
            var tabs = FindObjectOfType<UITabs>();
            if (tabs) tabs.SetTab(TabType.Merchant);
        }
    }

    public class PortalManager : MonoBehaviour
    {
        public static PortalManager Instance { get; private set; }
        public bool IsUsingTownPortal;
        public GameObject activeDungeonPortal;
        public Dictionary<Realm, GameObject> activePortals = new Dictionary<Realm, GameObject>();

        void Awake() => Instance = this;

        /// <summary>Opens a portal at the player and records it under the village of the current dungeon realm.</summary>
        public bool TryCreatePortal()
        {
            var player = Player.PlayerChar; var level = LevelGenerator.currentInstance; var status = PlayerStatus.Instance;
            if (!player || !level || !status) return false;
            var position = player.transform.position;
            var prefab = FateDB.Instance ? FateDB.Instance.portalPrefab : null;
            var portal = prefab ? Instantiate(prefab, position, Quaternion.identity) : new GameObject("Portal");
            portal.transform.position = position;
            SetPortal(portal);
            var saves = SaveData.CurrentSaveData.GetRealmSave(Fate.GetDungeonTownRealm(status.DungeonRealm)).portalSave.portalSaves;
            saves.RemoveAll(p => p.dungeonRealm == status.DungeonRealm);
            saves.Add(new PortalSaveData { dungeonRealm = status.DungeonRealm, levelDepth = level.levelDepth, dungeonPosition = position });
            return true;
        }

        public void SetPortal(GameObject portal)
        {
            if (activeDungeonPortal && activeDungeonPortal != portal) Destroy(activeDungeonPortal);
            activeDungeonPortal = portal;
        }

        public void RemoveCurrentActivePortal()
        {
            if (activeDungeonPortal) Destroy(activeDungeonPortal);
            activeDungeonPortal = null;
        }
    }

    public enum TrapType { None, Poison, Explosion }

    public class ContainerDestroyable : Cleverous.VaultInventory.InteractableSceneObject
    {
        public Item Item;
        public bool IsDestroyed;
        public int ContainedGold;
        public TrapType TrapType;
        public List<Item> ContainedItems = new List<Item>();
        public GameObject simulatedObject;
        public GameObject replacingObject;

        public void Init(bool destroyed, int gold, TrapType trap, List<Item> items)
        {
            IsDestroyed = destroyed; ContainedGold = gold; TrapType = trap; ContainedItems = items ?? new List<Item>();
        }

        /// <summary>Breaks the container and spills its gold and items.</summary>
        public void Destroyed()
        {
            if (IsDestroyed) return;
            IsDestroyed = true;
            if (ContainedGold > 0) ActiveLevel.SpawnGoldPile(transform.position, ContainedGold);
            foreach (var item in ContainedItems) item.Drop(transform.position, false);
            ContainedGold = 0;
            ContainedItems.Clear();
        }
    }

    public class ContainerInteractable : Cleverous.VaultInventory.InteractableSceneObject
    {
        public Item Item;
        public bool IsOpen;
        public int ContainedGold;
        public TrapType TrapType;
        public List<Item> ContainedItems = new List<Item>();
        public GameObject chestLid;

        public void Init(bool opened, int gold, TrapType trap, List<Item> items, bool animate)
        {
            IsOpen = opened; ContainedGold = gold; TrapType = trap; ContainedItems = items ?? new List<Item>();
            if (opened && animate) StartCoroutine(RotateToTarget());
        }

        /// <summary>Opens the chest and spills its gold and items.</summary>
        public void Interact(Character interactor)
        {
            if (IsOpen) return;
            IsOpen = true;
            if (ContainedGold > 0) ActiveLevel.SpawnGoldPile(transform.position, ContainedGold);
            foreach (var item in ContainedItems) item.Drop(transform.position, false);
            ContainedGold = 0;
            ContainedItems.Clear();
            StartCoroutine(RotateToTarget());
        }

        IEnumerator RotateToTarget()
        {
            if (!chestLid) yield break;
            Quaternion from = chestLid.transform.localRotation, to = Quaternion.Euler(-110, 0, 0);
            for (float time = 0; time < 1; time += Time.deltaTime * 2)
            {
                chestLid.transform.localRotation = Quaternion.Slerp(from, to, time);
                yield return null;
            }
            chestLid.transform.localRotation = to;
        }
    }

    public class FountainInteractable : Cleverous.VaultInventory.InteractableSceneObject
    {
        public bool IsUsed;
        public int fountainIndex;
        public List<SpellEffect> fountainEffects = new List<SpellEffect>();

        public void Interact(Character interactor)
        {
            if (IsUsed || !interactor) return;
            foreach (var effect in fountainEffects) interactor.AddEffect(effect, 1, interactor, -1, true);
            SetAsUsed();
            var level = LevelGenerator.currentInstance;
            if (level && !level.usedFountainIndexes.Contains(fountainIndex)) level.usedFountainIndexes.Add(fountainIndex);
        }

        public void SetAsUsed() => IsUsed = true;
    }

    public class MagicAnvilInteractable : Cleverous.VaultInventory.InteractableSceneObject
    {
        public bool used;

        public void Interact(Character interactor)
        {
            if (used) return;
            SetUsed();
            if (LevelGenerator.currentInstance) LevelGenerator.currentInstance.usedMagicAnvil = true;
        }

        public void SetUsed() => used = true;
    }

    public class ShrineOfLearningInteractable : Cleverous.VaultInventory.InteractableSceneObject
    {
        public bool used;

        public void Interact(Character interactor)
        {
            if (used) return;
            SetUsed();
            if (LevelGenerator.currentInstance) LevelGenerator.currentInstance.usedShrineOfLearning = true;
        }

        public void SetUsed() => used = true;
    }

    public class FateStatueInteractable : Cleverous.VaultInventory.InteractableSceneObject
    {
        public bool used;

        public void Interact(Character interactor)
        {
            if (used) return;
            SetUsed();
            if (LevelGenerator.currentInstance) LevelGenerator.currentInstance.usedFateStatue = true;
        }

        public void SetUsed() => used = true;
    }

    public class ShrineInteractable : Cleverous.VaultInventory.InteractableSceneObject
    {
        public Shrine shrine;

        /// <summary>Starts the shrine's defense.</summary>
        public void Interact(Character interactor)
        {
            if (!shrine || !CanInteract) return;
            shrine.SetAIState(AIState.Defend);
            CanInteract = false;
        }
    }
}

namespace Cleverous.VaultInventory
{
    public class InteractableSceneObject : MonoBehaviour
    {
        public bool CanInteract { [MethodImpl(NoInlining)] get; set; } = true;
    }
}

namespace Deftly
{
    public class Door : MonoBehaviour
    {
        public int Occupancy;
        public bool ManuallyTriggered;
        public bool DoorIsOpen;

        /// <summary>An automatic door stands open while someone is in it.</summary>
        void Update() { if (!ManuallyTriggered) DoorIsOpen = Occupancy > 0; }

        void OnTriggerEnter(Collider other) { if (other && other.GetComponent<Tableflip.Character>()) Occupancy++; }
        void OnTriggerExit(Collider other) { if (other && other.GetComponent<Tableflip.Character>()) Occupancy = Math.Max(0, Occupancy - 1); }

        public void Open() { ManuallyTriggered = true; DoorIsOpen = true; }
        public void Close() { ManuallyTriggered = true; DoorIsOpen = false; }
    }
}

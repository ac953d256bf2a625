// Stand-in for the game's own assembly (Assembly-CSharp): the save back end and the saved game. Plain: only what src/ names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Tivola.Framework
{
    public static class SaveManager
    {
        public static bool HasEverLoaded { get; private set; }
        public static SaveManagerStandalone Backend { get; } = new SaveManagerStandalone();

        public static void SaveAsync(string fileName, string json, Action<bool> completed)
        {
            bool ok;
            try
            {
                var path = Backend.GetFilePath(fileName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, json);
                ok = true;
            }
            catch (IOException) { ok = false; }
            completed?.Invoke(ok);
        }

        public static void LoadAsync(string fileName, Action<string> loaded)
        {
            var path = Backend.GetFilePath(fileName);
            HasEverLoaded = true;
            loaded?.Invoke(File.Exists(path) ? File.ReadAllText(path) : null);
        }
    }

    public class SaveManagerStandalone
    {
        /// <summary>Folder of the save files; tests point it at a temporary folder.</summary>
        public static string SaveFolder { get; set; } = Path.Combine(Environment.CurrentDirectory, "Saves");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetFilePath(string fileName) => Path.Combine(SaveFolder, fileName + ".save");
    }
}

namespace Tableflip
{
    using Tivola.Framework;

    public static class SaveData
    {
        public const string MainSave = "FateMainSave";
        public static bool isSaving;
        public static SaveSlot CurrentSaveSlot { get; set; } = new SaveSlot();
        public static SaveGameData CurrentSaveData { get; set; } = new SaveGameData();

        public static void RequestSave(Action<bool> completed)
        {
            isSaving = true;
            LevelGenerator.currentInstance?.PreSaveTask(CurrentSaveData);
            // The save completes on a later frame, through a coroutine that outlives scene loads.
            if (!saver) { saver = new GameObject("SaveData").AddComponent<Saver>(); UnityEngine.Object.DontDestroyOnLoad(saver); }
            saver.StartCoroutine(Write(JsonUtility.ToJson(CurrentSaveData), completed));
        }

        static Saver saver;
        class Saver : MonoBehaviour { }

        static System.Collections.IEnumerator Write(string json, Action<bool> completed)
        {
            yield return null;
            SaveManager.SaveAsync(MainSave, json, ok => { isSaving = false; completed?.Invoke(ok); });
        }

        public static void ParseSave(string json)
        {
            if (!string.IsNullOrEmpty(json)) CurrentSaveData = JsonUtility.FromJson<SaveGameData>(json);
        }

        public static void SetSaveSlotDead(SaveSlot slot) => slot.isDead = true;
    }

    [Serializable]
    public class SaveSlot
    {
        public uint uniqueId;
        public bool isDead;
    }

    [Serializable]
    public class SaveGameData
    {
        public RealmSaves realmSaveData = new RealmSaves();

        public RealmSaveData GetRealmSave(Realm realm)
        {
            var save = realmSaveData.realms.Find(r => r.realm == realm);
            if (save == null) realmSaveData.realms.Add(save = new RealmSaveData { realm = realm });
            return save;
        }
    }

    [Serializable]
    public class RealmSaves
    {
        public List<RealmSaveData> realms = new List<RealmSaveData>();
    }

    [Serializable]
    public class RealmSaveData
    {
        public Realm realm;
        public int latestDungeonDepth;
        public PortalSave portalSave = new PortalSave();
        public DungeonSaves dungeonSave = new DungeonSaves();

        public DungeonSaveData GetDungeonSave(int depth) => dungeonSave.dungeons.Find(d => d.depth == depth);

        public void SetDungeonSave(int depth, DungeonSaveData floor)
        {
            dungeonSave.dungeons.RemoveAll(d => d.depth == depth);
            floor.depth = depth;
            dungeonSave.dungeons.Add(floor);
        }

        public void SetLastVisitedDungeonDepth(int depth) => latestDungeonDepth = depth;
    }

    [Serializable]
    public class DungeonSaves
    {
        public List<DungeonSaveData> dungeons = new List<DungeonSaveData>();
    }

    [Serializable]
    public struct DungeonSeed
    {
        public int seed;
    }

    [Serializable]
    public class DungeonSaveData
    {
        public int depth;
        public int templateIndex;
        public DungeonSeed savedSeed;
        public List<MonsterSaveData> monsters = new List<MonsterSaveData>();
        public List<ContainerSaveData> containers = new List<ContainerSaveData>();
        public List<DroppedItemSaveData> droppedItems = new List<DroppedItemSaveData>();
    }

    [Serializable]
    public class MonsterSaveData
    {
        public string name;
        public Vector3 position;
        public float hp;
    }

    [Serializable]
    public class ContainerSaveData
    {
        public Vector3 position;
        public bool used;
    }

    [Serializable]
    public class DroppedItemSaveData
    {
        public ItemSaveData item;
        public Vector3 position;
    }

    [Serializable]
    public class PortalSave
    {
        public List<PortalSaveData> portalSaves = new List<PortalSaveData>();
    }

    [Serializable]
    public class PortalSaveData
    {
        public Realm dungeonRealm;
        public int levelDepth;
        public Vector3 dungeonPosition;
    }
}

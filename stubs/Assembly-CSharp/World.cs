// Stand-in for the game's own assembly (Assembly-CSharp): campaign, realms, scene loading, player status, database, audio, village. Plain: only what src/ names.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Tableflip
{
    public enum Realm { First, Second, Third, Fourth }

    public enum SceneName { Scene_Startup, Scene_Engagement, Scene_MainMenu, Scene_GameSelect, Scene_Town_First, Scene_Town_Second, Scene_Town_Third, Scene_Town_Fourth, Scene_Dungeon }

    public static class Fate
    {
        public static int CurrentFateVer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetPause(bool pause) => Time.timeScale = pause ? 0 : 1;

        public static Realm GetDungeonTownRealm(Realm dungeonRealm) => dungeonRealm;

        public static string GetRealmName(Realm realm, bool full) => full ? "Realm " + realm : realm.ToString();
    }

    public static class SceneLoad
    {
        public static SceneName GetTownScene(Realm realm) => SceneName.Scene_Town_First + (int)realm;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadAsync(SceneName scene, bool fade, bool loadingScreen, Action loaded, bool savePlayer, bool unloadUnused)
        {
            SceneManager.LoadScene(scene.ToString());
            loaded?.Invoke();
        }

        public static void LoadMainMenuCurrentGame(bool fade, Action loaded, bool savePlayer) =>
            LoadAsync(SceneName.Scene_MainMenu, fade, true, loaded, savePlayer, true);
    }

    public class PlayerManager : MonoBehaviour
    {
        public Player playerPrefab;

        public Player RequestPlayerSpawn(Vector3 position, Quaternion rotation)
        {
            var player = playerPrefab ? Instantiate(playerPrefab) : new GameObject("Player").AddComponent<Player>();
            player.SetPositionProper(position);
            player.transform.rotation = rotation;
            return player;
        }
    }

    public class PlayerStatus : MonoBehaviour
    {
        public static PlayerStatus Instance { get; private set; }
        public int gold;
        public int Difficulty;
        public Realm DungeonRealm { get; set; }
        public Realm TownRealm { get; set; }

        void Awake() => Instance = this;

        public void AddGold(int amount) => gold += amount;
    }

    public class FateDB : MonoBehaviour
    {
        public static FateDB Instance { get; private set; }
        public GameObject orbPrefab;
        public GameObject portalPrefab;
        public List<Item> AllItems = new List<Item>();
        public List<SpellData> allSpells = new List<SpellData>();
        public List<GameObject> particlePrefabs = new List<GameObject>();
        public List<GameObject> spellPrefabs = new List<GameObject>();

        void Awake() => Instance = this;
    }

    public enum AudioClipType { None, ButtonBasic, ButtonBack, NavigationTick, MaleDeath, LeatherDrop, LeatherGet, Footstep, ItemLand = 84 }

    public class AudioManager : MonoBehaviour
    {
        public static AudioManager Instance { get; private set; }

        /// <summary>What it was asked to play at a place, in order.</summary>
        public readonly List<(AudioClipType clip, Vector3 position)> played = new List<(AudioClipType, Vector3)>();

        void Awake() => Instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayAudioClip(AudioClipType clip, bool ui) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayAudioClip(AudioClipType clip, Vector3 position, float minVolume, float maxVolume) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayAudioClipOnLocation(AudioClipType clip, Vector3 position) => played.Add((clip, position));
    }

    public class Town : MonoBehaviour
    {
        public static Town Instance { get; private set; }

        void Awake() => Instance = this;

        public Transform GetActiveContainersParent() => transform;

        public GameObject SpawnPortal(Realm dungeonRealm)
        {
            var prefab = FateDB.Instance ? FateDB.Instance.portalPrefab : null;
            var portal = prefab ? Instantiate(prefab, transform.position, Quaternion.identity) : new GameObject("Portal " + dungeonRealm);
            if (PortalManager.Instance) PortalManager.Instance.activePortals[dungeonRealm] = portal;
            return portal;
        }

        public Monster SpawnMonsterInTown(MonsterData data, Vector3 position) => Monster.Spawn<Monster>(data, position, false, 1, Alignment.Neutral);
    }

    public static class ActiveLevel
    {
        public static GoldPileTrigger SpawnGoldPile(Vector3 position, int amount)
        {
            var pile = new GameObject("Gold").AddComponent<GoldPileTrigger>();
            pile.transform.position = position;
            pile.Init(amount);
            return pile;
        }
    }
}

// Stand-in for the game's own assembly (Assembly-CSharp): screens, menus, the death choice, HUD panels and animation state callbacks. Plain: only what src/ names.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static System.Runtime.CompilerServices.MethodImplOptions;

namespace Tableflip
{
    public enum TabType { None = -1, Inventory, Spellbook, Skills, Quests, Merchant }

    /// <summary>The personal screens; an open one pauses the game.</summary>
    public class UITabs : MonoBehaviour
    {
        public TabType currentTab = TabType.None;

        [MethodImpl(NoInlining)]
        public void SetTab(TabType tab)
        {
            currentTab = tab;
            Fate.SetPause(tab != TabType.None);
        }
    }

    public class PauseUI : MonoBehaviour
    {
        public bool IsOpen;

        public void Open() { IsOpen = true; Fate.SetPause(true); }
        public void Close() { IsOpen = false; Fate.SetPause(false); }
    }

    public class PlayerUI : MonoBehaviour
    {
        public static PlayerUI Instance { get; private set; }
        public bool InventoryInitialized;

        void Awake() => Instance = this;

        void Start()
        {
            InventoryInitialized = true;
            if (Player.PlayerChar && Player.PlayerChar.myVitals) Player.PlayerChar.myVitals.OnKilled += Vitals_OnKilled;
        }

        [MethodImpl(NoInlining)]
        void Vitals_OnKilled(DamageInfo damage) { var prompt = FindObjectOfType<FateChoiceUI>(); if (prompt) prompt.ShowFatePrompt(); }
    }

    public class FateChoiceUI : MonoBehaviour
    {
        [MethodImpl(NoInlining)]
        public void ShowFatePrompt() { var choice = GetComponent<FateChoice>(); if (choice) choice.ShowFateChoice(null); }
    }

    /// <summary>The death choice: revive in place, revive on a fresh floor, or return to the village.</summary>
    public class FateChoice : MonoBehaviour
    {
        Action<bool> continued;

        public void ShowFateChoice(Action<bool> continued) => this.continued = continued;

        public void OnFirstChoice() => Replace(false);
        public void OnSecondChoice() => Replace(true);

        public void OnThirdChoice()
        {
            var player = Player.PlayerChar;
            if (player) { player.myVitals.Revive(); player.hp = player.MaxHP(true); }
            var town = PlayerStatus.Instance ? PlayerStatus.Instance.TownRealm : Realm.First;
            SceneLoad.LoadAsync(SceneLoad.GetTownScene(town), true, true, null, true, true);
            continued?.Invoke(true);
        }

        void Replace(bool fresh)
        {
            var player = Player.PlayerChar;
            if (player) { player.myVitals.Revive(); player.hp = player.MaxHP(true); player.eAIState = AIState.Idle; }
            var level = LevelGenerator.currentInstance;
            if (level) level.ReplaceDungeon(0, 0, level.levelDepth, (int)level.levelRealm, false, true, fresh, false);
            continued?.Invoke(true);
        }
    }

    public class MainMenuUI : MonoBehaviour
    {
        public static MainMenuUI Instance;

        void Awake() => Instance = this;

        public void OnContinueButton() => SceneLoad.LoadAsync(SceneName.Scene_GameSelect, true, true, null, false, true);
    }

    /// <summary>The native party panel: one pet row is the template that the teammate rows copy.</summary>
    public class PartyUI : MonoBehaviour
    {
        public PetUI petUI;
    }

    public class PetUI : MonoBehaviour
    {
        public Image hpMeter;
        public Image manaMeter;
        public RawImage profilePictureImage;
        public TextMeshProUGUI nameText;
        public Sprite hpRedSprite;
        public GameObject potionImageGO, lootImageGO, consoleButtonsParent, controllerButtonFeedbackImage, keyboardMouseHomeButton,
            controllerSendHomeButton, inTownParent, controllerFrame, keyboardMouseFrame, notInTownParent;
    }

    public class QuestUI : MonoBehaviour
    {
        public TextMeshProUGUI descriptionText;
        public Image realmImage;
        public Realm activeRealm;
        public QuestEntryUI[] sideQuests = new QuestEntryUI[0];
    }

    public class QuestEntryUI : MonoBehaviour
    {
        public Button questButton;
    }

    /// <summary>The enemy health bar; it follows the vitals of its target.</summary>
    public class TargetBar : MonoBehaviour
    {
        public Character target;

        public void SetTarget(Character character)
        {
            if (target && target.myVitals) { target.myVitals.OnDamaged -= OnTargetDamaged; target.myVitals.OnKilled -= OnTargetKilled; }
            target = character;
            if (target && target.myVitals) { target.myVitals.OnDamaged += OnTargetDamaged; target.myVitals.OnKilled += OnTargetKilled; }
        }

        void OnTargetDamaged(DamageInfo damage) => gameObject.SetActive(target && target.Alive());
        void OnTargetKilled(DamageInfo damage) => target = null;
    }

    public class ItemSelectionUI : MonoBehaviour
    {
        public void OnEnchantClick() { if (AudioManager.Instance) AudioManager.Instance.PlayAudioClip(AudioClipType.ButtonBasic, true); }
    }

    /// <summary>Animation state callbacks (state machine behaviours) on character animators.</summary>
    public class UniqueIdleAnimationState : ScriptableObject
    {
        public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) => animator.SetBool("UniqueIdle", false);
    }

    public class AttackAnimationState : ScriptableObject
    {
        public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) => animator.GetComponent<Character>().attackTimer = 0;
    }

    public class DeathAnimationState : ScriptableObject
    {
        public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) => animator.SetBool("IsDead", !animator.GetComponent<Character>().Alive());
    }
}

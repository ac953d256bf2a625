// Stand-in for the game's own assembly (Assembly-CSharp): characters, the player, vitals, movement and input. Plain: only what src/ names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Tableflip;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

namespace Tableflip
{
    public enum Alignment { Neutral, Player, Enemy, Companion }
    public enum AIState { Idle = 0, Chase = 4, Dead = 6, Defend = 21 }
    public enum MovementState { Free = 0, Stopped = 1 }
    public enum DamageType { Physical, Fire, Ice, Lightning, Poison }
    public enum ItemPlacement { Equip, Inventory, Hotbar, Loot }
    public enum RemovalReason { Drop, Sell, Use, Destroy }
    public enum WeaponHand { Main, Off }

    [Serializable]
    public class CharacterAttributes
    {
        public int strength, dexterity, vitality, magic;
        public Character owner;
        public CharacterAttributes(int strength, int dexterity, int vitality, int magic, Character owner)
        {
            this.strength = strength; this.dexterity = dexterity; this.vitality = vitality; this.magic = magic; this.owner = owner;
        }
    }

    public class DamageInfo
    {
        public CharacterVitals source;
        public int value;
        public DamageType damageType;
        public bool isCritical;
    }

    public class AttackData
    {
        public Character target;
    }

    public class Character : MonoBehaviour
    {
        public float hp = 100;
        public int maxHpBase = 100;
        public float mana = 50;
        public int maxManaBase = 50;
        public float moveSpeed = 4;
        public int baseLevel = 1;
        public ulong experience;
        public int fame;
        public bool running;
        public bool blocking;
        protected bool invincible;
        public AIState eAIState;
        public MovementState eMovementState;
        public Alignment alignment;
        public Character masterCharacter;
        public Character targetCharacter;
        public SpriteRenderer minimapIcon;
        public Cleverous.Prodigy.ProdigyAgentLocomotion path;
        public Animator animator;
        public CharacterVitals myVitals;
        public Collider myCollider;
        public Transform myTransform;
        public CharacterAttributes attributes = new CharacterAttributes(10, 10, 10, 10, null);
        public List<Character> petCharacters = new List<Character>();
        public List<Character> wardCharacters = new List<Character>();
        public List<Character> partyCharacters = new List<Character>();
        public List<Item> inventory = new List<Item>();
        public List<GameObject> effectChildren = new List<GameObject>();
        public List<ActiveEffect> effects = new List<ActiveEffect>();
        public List<float> currentEffectValues = new List<float>();
        public List<int> damageResists = new List<int>();
        public List<SpellData> knownSpells = new List<SpellData>();
        public AttackData currentAttack;
        public SpellData activeSpell;
        public SpellData activeRageSpell;

        public string CharacterName { get; set; }
        public int Level { get => baseLevel; set => baseLevel = value; }
        public int Strength => attributes != null ? attributes.strength : 0;
        public float castTimer { get; set; }
        public float attackTimer { get; set; }

        protected virtual void Awake()
        {
            myTransform = transform;
            if (!myVitals) myVitals = GetComponent<CharacterVitals>() ?? gameObject.AddComponent<CharacterVitals>();
            myVitals.character = this;
            if (!path) path = GetComponent<Cleverous.Prodigy.ProdigyAgentLocomotion>();
            if (path) path.character = this;
            if (!animator) animator = GetComponentInChildren<Animator>();
            if (!myCollider) myCollider = GetComponent<Collider>();
            if (string.IsNullOrEmpty(CharacterName)) CharacterName = name;
        }

        /// <summary>Characters farther than the activation distance (squared 3000) from the player stay idle.</summary>
        protected void Update()
        {
            var player = Player.PlayerChar;
            if (player && player != this && (player.transform.position - transform.position).sqrMagnitude > 3000f) return;
            castTimer = Math.Max(0, castTimer - Time.deltaTime);
            attackTimer = Math.Max(0, attackTimer - Time.deltaTime);
            UpdateAI();
        }

        protected virtual void UpdateAI() { }

        [MethodImpl(NoInlining)] public float MaxHP(bool withEffects) => maxHpBase;
        [MethodImpl(NoInlining)] public float HP() => hp;
        [MethodImpl(NoInlining)] public float MaxMana(bool withEffects) => maxManaBase;
        [MethodImpl(NoInlining)] public float Mana() => mana;
        [MethodImpl(NoInlining)] public bool Alive() => hp > 0 && !(myVitals && myVitals.IsDead);
        [MethodImpl(NoInlining)] public float GetFinalMoveSpeed() => running ? moveSpeed * 1.5f : moveSpeed;
        [MethodImpl(NoInlining)] public void SetRunning(bool run) => running = run;
        [MethodImpl(NoInlining)] public bool Running() => running;
        [MethodImpl(NoInlining)] public bool Blocked() => blocking;
        [MethodImpl(NoInlining)] public int AC(bool withEffects) => attributes != null ? attributes.dexterity : 0;
        [MethodImpl(NoInlining)] public virtual void SetAIState(AIState state) => eAIState = state;
        [MethodImpl(NoInlining)] public void SetMovementState(MovementState state) => eMovementState = state;
        [MethodImpl(NoInlining)] public void SetTarget(Character target, bool force, bool alert) => targetCharacter = target;
        [MethodImpl(NoInlining)] public void SetMasterCharacter(Character master) => masterCharacter = master;
        [MethodImpl(NoInlining)] public void StopPathing() { if (path) path.destination = null; }
        [MethodImpl(NoInlining)] public void SetPositionProper(Vector3 position) { StopPathing(); transform.position = position; }
        [MethodImpl(NoInlining)] public void Knockbacked(Vector3 push) => transform.position += push;
        [MethodImpl(NoInlining)] public void AwardExperience(int amount, bool showText, bool shared) => experience += (ulong)Math.Max(0, amount);
        [MethodImpl(NoInlining)] public void ItemMovedInInventory(Item item, int slot) => item.slotIndex = slot;
        [MethodImpl(NoInlining)] public int RollAttack() => UnityEngine.Random.Range(1, Strength + 1);
        public int GetPetCount() => petCharacters.Count;
        public Character GetPet(int index) => petCharacters[index];
        public int GetPartyMemberCount() => partyCharacters.Count;
        public Character GetPartyMember(int index) => partyCharacters[index];
        public int GetSpellSphereSkillLevel(SphereType sphere) => knownSpells.Count(spell => spell && spell.sphereType == sphere);

        [MethodImpl(NoInlining)]
        public void ModifyHP(float amount)
        {
            if (invincible && amount < 0) return;
            hp = Mathf.Clamp(hp + amount, 0, MaxHP(true));
            if (!myVitals) return;
            myVitals.OnResourcesUpdated();
            if (hp <= 0) myVitals.Die();
        }

        [MethodImpl(NoInlining)]
        public int ModifyDamage(int amount, DamageType type, out int resisted)
        {
            resisted = (int)type < damageResists.Count ? Math.Min(amount, damageResists[(int)type]) : 0;
            return amount - resisted;
        }

        [MethodImpl(NoInlining)]
        public void ApplyDamage(Character source, float amount, bool respond)
        {
            ModifyHP(-amount);
            if (respond && source) SetTarget(source, false, true);
        }

        /// <summary>Death goes through the vitals first, which call back here once they are dead.</summary>
        public virtual void Die()
        {
            if (myVitals && !myVitals.IsDead) { myVitals.Die(); return; }
            eAIState = AIState.Dead;
            eMovementState = MovementState.Stopped;
            RemoveGroundMarker();
        }

        public void RemoveGroundMarker()
        {
            foreach (Transform child in transform) if (child.name == "GroundMarker") Destroy(child.gameObject);
        }

        public void Attack()
        {
            if (!targetCharacter || attackTimer > 0) return;
            currentAttack = new AttackData { target = targetCharacter };
            attackTimer = 1;
            PerformAttack();
        }

        public void PerformAttack()
        {
            var target = currentAttack?.target;
            currentAttack = null;
            if (target && target.myVitals) target.myVitals.ApplyDamage(new DamageInfo { source = myVitals, value = RollAttack() }, true, false);
        }

        public void Cast() => TryCastCurrentSpell(targetCharacter, null, null, null);

        public bool TryCastCurrentSpell(Character target, GameObject targetObject, Character friendlyTarget, Action cast)
        {
            if (!activeSpell || castTimer > 0) return false;
            castTimer = 1;
            CompleteSpell(target, targetObject, friendlyTarget, target ? target.transform.position : transform.position, activeSpell);
            cast?.Invoke();
            return true;
        }

        public void CastRageSpell()
        {
            if (activeRageSpell) CompleteSpell(targetCharacter, null, null, transform.position, activeRageSpell);
        }

        public void CompleteSpell(Character target, GameObject targetObject, Character friendlyTarget, Vector3 point, SpellData spell)
        {
            spell = spell ? spell : activeSpell;
            if (!spell) return;
            var recipient = friendlyTarget ? friendlyTarget : target ? target : this;
            recipient.WasHitBySpell(spell, this, point);
        }

        public void WasHitBySpell(SpellData spell, Character caster, Vector3 point)
        {
            int skill = caster ? caster.GetSpellSphereSkillLevel(spell.sphereType) : 0;
            foreach (var effect in spell.effects) AddEffect(effect, skill, caster, -1, true);
            SpawnImpactVfxForSpellOnSelf(spell, 1f);
        }

        public void SpawnImpactVfxForSpellOnSelf(SpellData spell, float scale) => SpawnImpactVfxForSpell(spell, this, transform.position);

        public void SpawnImpactVfxForSpell(SpellData spell, Character target, Vector3 point)
        {
            if (spell && spell.particleImpactPrefab) Destroy(Instantiate(spell.particleImpactPrefab, point, Quaternion.identity), 2f);
        }

        public void CastingVFX(string prefabName)
        {
            var prefab = FateDB.Instance ? FateDB.Instance.particlePrefabs.FirstOrDefault(p => p && p.name == prefabName) : null;
            if (prefab) Instantiate(prefab, transform, false);
        }

        public ActiveEffect AddEffect(SpellEffect effect, int skill, Character caster, int duration, bool showParticles)
        {
            var active = new ActiveEffect { effect = effect, skill = skill, source = caster };
            effects.Add(active);
            ApplyInstantEffect(active);
            if (showParticles) AddPSEffect(active);
            return active;
        }

        public void ApplyInstantEffect(ActiveEffect effect) => currentEffectValues.Add(effect.skill);

        public void AddPSEffect(ActiveEffect effect)
        {
            var child = new GameObject(effect.sourceSpriteName ?? "Effect");
            child.transform.SetParent(transform, false);
            effectChildren.Add(child);
        }

        public bool AddItemToInventory(Item item, ItemPlacement placement, int slot, bool silent)
        {
            if (item == null || inventory.Contains(item)) return false;
            item.slotIndex = slot >= 0 ? slot : inventory.Count;
            inventory.Add(item);
            if (this is Player && QuestManager.Instance) QuestManager.Instance.OnItemEnteredPlayerControl(item);
            return true;
        }

        public bool RemoveItemFromInventory(Item item, RemovalReason reason)
        {
            if (!inventory.Remove(item)) return false;
            item.slotIndex = -1;
            item.equipped = false;
            if (this is Player && QuestManager.Instance) QuestManager.Instance.OnItemExitedPlayerControl(item);
            return true;
        }
    }

    public class Player : Cleverous.Prodigy.ProdigyPlayer
    {
        public static Player PlayerChar;
        public static bool isComingFromMenu;
        public static bool latestStairsUsedWasDown;
        public static bool isEnteringDungeonFromTownDoor;
        public bool hasInitialized;
        public Texture profilePicture;
        public Item[] hotbar = new Item[4];
        public Item activeWeapon { get; set; }

        protected override void Awake()
        {
            base.Awake();
            PlayerChar = this;
            alignment = Alignment.Player;
            hasInitialized = true;
        }

        [MethodImpl(NoInlining)] public void SetInvincible(bool value) => invincible = value;
        [MethodImpl(NoInlining)] public void SetIntentionToRun(bool run) => SetRunning(run);
        [MethodImpl(NoInlining)] public void StartAttack() => Attack();
        [MethodImpl(NoInlining)] public void PerformHitSweep() => PerformAttack();
        [MethodImpl(NoInlining)] public void AttackFrameReached() => PerformHitSweep();
        [MethodImpl(NoInlining)] public void TeleportToPosition(Vector3 position) => SetPositionProper(position);
        [MethodImpl(NoInlining)] public void OnStep() { if (AudioManager.Instance) AudioManager.Instance.PlayAudioClip(AudioClipType.Footstep, transform.position, .5f, 1f); }
        public Texture GetProfilePicture() => profilePicture;
        public Item GetEquippedWeapon(WeaponHand hand) => inventory.Where(i => i.equipped && i.itemType == ItemType.Weapon).ElementAtOrDefault((int)hand);
        public void ResetEquipment(Item item) => item.equipped = inventory.Contains(item);
        public void OnEquippedItemEffectsChanged(Item item) => activeWeapon = GetEquippedWeapon(WeaponHand.Main);

        public bool EquipItem(Item item)
        {
            if (!inventory.Contains(item)) return false;
            item.equipped = true;
            OnEquippedItemEffectsChanged(item);
            return true;
        }

        public bool UnequipItem(Item item)
        {
            item.equipped = false;
            OnEquippedItemEffectsChanged(item);
            return true;
        }

        public bool TryGetFirstFreeHotbarSlot(out int slot)
        {
            slot = Array.IndexOf(hotbar, null);
            return slot >= 0;
        }

        public bool AddItemToHotbar(Item item, int slot, ItemPlacement placement)
        {
            if (slot < 0 || slot >= hotbar.Length || hotbar[slot] != null) return false;
            hotbar[slot] = item;
            item.slotIndex = slot;
            return true;
        }
    }

    public class PartyMember : Character
    {
        [MethodImpl(NoInlining)] public void OnStep() { if (AudioManager.Instance) AudioManager.Instance.PlayAudioClip(AudioClipType.Footstep, transform.position, .3f, .8f); }
    }

    public class NPC : Character
    {
        public bool canMove = true;

        protected override void UpdateAI()
        {
            if (canMove && path && targetCharacter) path.destination = targetCharacter.transform.position;
        }
    }

    public class CharacterVitals : MonoBehaviour
    {
        public Character character;
        public bool m_isDead;
        public Action<float> OnHealthChanged;
        public Action<DamageInfo> OnDamaged;
        public Action<DamageInfo> OnKilled;
        public bool IsDead => m_isDead;

        void Awake() { if (!character) character = GetComponent<Character>(); }

        [MethodImpl(NoInlining)]
        public void ApplyDamage(DamageInfo damage, bool respond, bool raw)
        {
            if (m_isDead || !character) return;
            int amount = raw ? damage.value : character.ModifyDamage(damage.value, damage.damageType, out _);
            character.ModifyHP(-amount);
            OnDamaged?.Invoke(damage);
            if (respond && character is Monster monster) monster.RespondToAttack(damage);
        }

        public void Die()
        {
            if (m_isDead) return;
            m_isDead = true;
            OnKilled?.Invoke(new DamageInfo());
            if (character) character.Die();
        }

        [MethodImpl(NoInlining)] public void Revive() => m_isDead = false;
        [MethodImpl(NoInlining)] public void OnResourcesUpdated() => OnHealthChanged?.Invoke(character ? character.hp : 0);
    }
}

namespace Cleverous.Prodigy
{
    public class ProdigyPlayer : Character
    {
        public bool IsInputBlocked { get; set; }
    }

    public class ProdigyAgentLocomotion : MonoBehaviour
    {
        public Character character;
        public float currentSpeed;
        public Vector3? destination;

        void Update() => Motion();

        public void Motion()
        {
            if (destination == null) return;
            if (character) currentSpeed = character.GetFinalMoveSpeed();
            float step = currentSpeed * Time.deltaTime, distance = Vector3.Distance(transform.position, destination.Value);
            if (distance <= step) { transform.position = destination.Value; destination = null; }
            else transform.position += (destination.Value - transform.position) * (step / distance);
        }
    }
}

namespace Cleverous.Prodigy.Input
{
    public class InputBroker : MonoBehaviour
    {
        public static InputBroker Instance { get; private set; }

        void Awake() => Instance = this;

        static bool Open => !(Player.PlayerChar && Player.PlayerChar.IsInputBlocked);
        static bool Key(char key) => Open && UnityEngine.Input.GetKeyDown((KeyCode)key);

        public bool Fire1 { [MethodImpl(NoInlining)] get => Open && UnityEngine.Input.GetMouseButton(0); }
        public bool Fire2 { [MethodImpl(NoInlining)] get => Open && UnityEngine.Input.GetMouseButton(1); }
        public bool ToggleRun { [MethodImpl(NoInlining)] get => Key('r'); }
        public bool Rage { [MethodImpl(NoInlining)] get => Key('q'); }
        public bool Interact { [MethodImpl(NoInlining)] get => Key('e'); }
        public bool AltInteract { [MethodImpl(NoInlining)] get => Key('f'); }
        public bool CycleEquipment { [MethodImpl(NoInlining)] get => Key('x'); }
        public bool Inventory { [MethodImpl(NoInlining)] get => Key('i'); }
        public bool InventorySort { [MethodImpl(NoInlining)] get => Key('o'); }
        public bool Spellbook { [MethodImpl(NoInlining)] get => Key('b'); }
        public bool Skills { [MethodImpl(NoInlining)] get => Key('k'); }
        public bool HotbarOne { [MethodImpl(NoInlining)] get => Key('1'); }
        public bool HotbarTwo { [MethodImpl(NoInlining)] get => Key('2'); }
        public bool HotbarThree { [MethodImpl(NoInlining)] get => Key('3'); }
        public bool HotbarFour { [MethodImpl(NoInlining)] get => Key('4'); }

        public void EnableAllInput() { if (Player.PlayerChar) Player.PlayerChar.IsInputBlocked = false; }

        public void SetMoveDestination(Vector3 destination) { if (Player.PlayerChar && Player.PlayerChar.path) Player.PlayerChar.path.destination = destination; }

        public void StopMove() { if (Player.PlayerChar) Player.PlayerChar.StopPathing(); }

        /// <summary>The point under the pointer on the ground plane (y = 0).</summary>
        public bool TryGetMousePositionRaycastHit(out Vector3 point)
        {
            point = default;
            var camera = Camera.main;
            if (!camera) return false;
            var ray = camera.ScreenPointToRay(UnityEngine.Input.mousePosition);
            if (ray.direction.y >= 0) return false;
            point = ray.origin + ray.direction * (-ray.origin.y / ray.direction.y);
            return true;
        }

        public bool IsTargetValid(Component target)
        {
            var character = target ? target.GetComponent<Character>() : null;
            return character && character.Alive() && character.alignment != Alignment.Player;
        }
    }
}

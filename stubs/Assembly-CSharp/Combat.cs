// Stand-in for the game's own assembly (Assembly-CSharp): monsters, wards, shrines, spells and their effects. Plain: only what src/ names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

namespace Tableflip
{
    public enum SphereType { Offense, Defense, Support }

    public class MonsterData : ScriptableObject
    {
        public string displayName;
        public float motionRadius, viewRadius, attentionRadius;
    }

    public class Monster : Character
    {
        public MonsterData monsterData;
        public bool isUnique;
        public int monsterRank;

        internal static T Spawn<T>(MonsterData data, Vector3 position, bool unique, int level, Alignment alignment) where T : Monster
        {
            var monster = new GameObject(data ? data.displayName : typeof(T).Name).AddComponent<T>();
            monster.transform.position = position;
            monster.monsterData = data;
            monster.isUnique = unique;
            monster.Level = level;
            monster.alignment = alignment;
            return monster;
        }

        public override void Die()
        {
            if (myVitals && !myVitals.IsDead) { myVitals.Die(); return; }
            base.Die();
            var quests = QuestManager.Instance;
            if (!quests) return;
            if (this is Ward ward) quests.WardEscortKilled(ward);
            else if (this is Shrine shrine) quests.ShrineDestroyed(shrine);
            else if (isUnique) quests.UniqueMonsterKilled(this);
            else quests.TargetMonsterKilled(this);
        }

        [MethodImpl(NoInlining)]
        public void RespondToAttack(DamageInfo damage)
        {
            if (damage?.source && damage.source.character) SetTarget(damage.source.character, true, true);
            SetAIState(AIState.Chase);
        }
    }

    public class Ward : Monster
    {
        public Quest connectedQuest;

        protected override void UpdateAI() => FollowAI();

        [MethodImpl(NoInlining)]
        public void FollowAI() { if (masterCharacter && path) path.destination = masterCharacter.transform.position; }

        public void SetQuest(Quest quest) => connectedQuest = quest;
    }

    public class Shrine : Monster
    {
        public Quest ConnectedQuest;
        public GameObject timerParent;
        public TextMeshProUGUI timerText;
        public float defendSeconds = 60;

        public void ConnectToQuest(Quest quest) => ConnectedQuest = quest;

        public override void SetAIState(AIState state)
        {
            bool start = state == AIState.Defend && eAIState != AIState.Defend;
            base.SetAIState(state);
            if (start) StartCoroutine(DoSurvive());
        }

        /// <summary>Counts the defense down; the shrine survives when aliveTime reaches zero.</summary>
        IEnumerator DoSurvive()
        {
            var quest = ConnectedQuest;
            var aliveTime = TimeSpan.FromSeconds(defendSeconds);
            if (timerParent) timerParent.SetActive(true);
            while (aliveTime > TimeSpan.Zero && Alive())
            {
                if (timerText) timerText.text = aliveTime.ToString(@"mm\:ss");
                yield return null;
                aliveTime -= TimeSpan.FromSeconds(Time.deltaTime);
            }
            if (timerParent) timerParent.SetActive(false);
            if (!Alive()) yield break;
            eAIState = AIState.Idle;
            quest?.OnShrineSurvived(this);
        }
    }

    public class SpellData : ScriptableObject
    {
        public string spellName;
        public string IconName;
        public SphereType sphereType;
        public int targetAlignment;
        public int targetType;
        public List<SpellEffect> effects = new List<SpellEffect>();
        public GameObject particleProjectilePrefab;
        public GameObject particleImpactPrefab;
    }

    [Serializable]
    public class SpellEffect
    {
        public int buffType;
        public int chance;
    }

    public class ActiveEffect
    {
        public SpellEffect effect;
        public int skill;
        public Character source;
        public string sourceSpriteName;
    }

    public class SpellCast
    {
        public Character caster;
        public Character target;
        public SpellData spell;
        public Vector3 point;
    }

    public class Spell : MonoBehaviour
    {
        public SpellCast data;

        [MethodImpl(NoInlining)] public void Setup(SpellCast cast) => data = cast;

        public void StartCast() { if (data?.caster && data.spell) data.caster.CastingVFX(data.spell.spellName); }
    }

    public class SpellProjectile : MonoBehaviour
    {
        public SpellCast data;

        [MethodImpl(NoInlining)] public void Setup(SpellCast cast) => data = cast;

        public void PerformImpact()
        {
            if (data?.target) data.target.WasHitBySpell(data.spell, data.caster, transform.position);
            Destroy(gameObject);
        }
    }

    public class SpellArea : MonoBehaviour
    {
        public SpellCast data;

        [MethodImpl(NoInlining)] public void Setup(SpellCast cast) => data = cast;

        [MethodImpl(NoInlining)] public void DestroySelf() => Destroy(gameObject);
    }

    public class SpellVfxAutoDestroy : MonoBehaviour
    {
        [MethodImpl(NoInlining)] public void SetLifeTime(float seconds) => StartCoroutine(Expire(seconds));

        IEnumerator Expire(float seconds)
        {
            for (float time = 0; time < seconds; time += Time.deltaTime) yield return null;
            DestroySelf();
        }

        [MethodImpl(NoInlining)] public void DestroySelf() => Destroy(gameObject);
    }
}

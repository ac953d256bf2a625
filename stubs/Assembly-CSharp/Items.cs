// Stand-in for the game's own assembly (Assembly-CSharp): items, their saves, and what lies on the floor (drops, gold, orbs). Plain: only what src/ names.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

namespace Tableflip
{
    public enum ItemType { Other, Weapon, Armor, Consumable = 8 }

    [Serializable]
    public class ItemSaveData
    {
        public string baseName;
        public string name;
        public ItemType itemType;
        public bool isQuestItem;

        public bool MatchesItem(Item item) => item != null && item.displayName == baseName && item.isQuestItem == isQuestItem;
    }

    [Serializable]
    public class Item
    {
        public string displayName;
        public ItemType itemType;
        public bool isQuestItem;
        public int slotIndex = -1;
        public bool equipped;
        public string itemBaseName => displayName;

        public Item() { }

        public Item(Item prototype)
        {
            displayName = prototype.displayName; itemType = prototype.itemType; isQuestItem = prototype.isQuestItem;
        }

        public ItemSaveData GetItemSave() => new ItemSaveData { baseName = displayName, name = displayName, itemType = itemType, isQuestItem = isQuestItem };

        public void ApplyInstance(ItemSaveData save)
        {
            itemType = save.itemType; isQuestItem = save.isQuestItem;
        }

        [MethodImpl(NoInlining)]
        public DroppedItem Drop(Vector3 position, bool exact)
        {
            var dropped = new GameObject(displayName).AddComponent<DroppedItem>();
            dropped.Drop(this, position, position, exact);
            if (LevelGenerator.currentInstance) LevelGenerator.currentInstance.AddDroppedItem(dropped);
            return dropped;
        }

        public bool Use(Character user)
        {
            if (!user) return false;
            user.RemoveItemFromInventory(this, RemovalReason.Use);
            return true;
        }

        public void PlayLandSound(float volume) { if (AudioManager.Instance) AudioManager.Instance.PlayAudioClip(AudioClipType.ItemLand, true); }

        public void PlayTakeSound() { if (AudioManager.Instance) AudioManager.Instance.PlayAudioClip(AudioClipType.LeatherGet, true); }
    }

    public class DroppedItem : Cleverous.VaultInventory.InteractableSceneObject
    {
        public Item Item;

        [MethodImpl(NoInlining)]
        public void Drop(Item item, Vector3 start, Vector3 target, bool instant)
        {
            Item = item;
            transform.position = instant ? target : start;
            if (!instant) StartCoroutine(DoDropBounce(start, target, .5f));
        }

        public IEnumerator DoDropBounce(Vector3 start, Vector3 destination, float duration)
        {
            for (float time = 0; time < duration; time += Time.deltaTime)
            {
                transform.position = Vector3.Lerp(start, destination, time / duration);
                yield return null;
            }
            transform.position = destination;
            Item?.PlayLandSound(.3f);
        }

        [MethodImpl(NoInlining)]
        public void Interact(Character interactor)
        {
            if (Item != null && interactor && interactor.AddItemToInventory(Item, ItemPlacement.Loot, -1, false)) Remove();
        }

        [MethodImpl(NoInlining)] public void Remove() => Destroy(gameObject);
    }

    public class GoldPileTrigger : MonoBehaviour
    {
        public int GoldAmount;

        [MethodImpl(NoInlining)] public void Init(int amount) => GoldAmount = amount;

        [MethodImpl(NoInlining)]
        void OnTriggerEnter(Collider other)
        {
            if (!other || !other.GetComponent<Player>() || !PlayerStatus.Instance) return;
            PlayerStatus.Instance.AddGold(GoldAmount);
            Destroy(gameObject);
        }
    }

    public class OrbTrigger : MonoBehaviour
    {
        public Item Item;
        public bool HasTriggered;
        public bool isDropping;

        [MethodImpl(NoInlining)]
        public void Init(Item item)
        {
            Item = item;
            isDropping = true;
        }

        [MethodImpl(NoInlining)]
        void Start()
        {
            isDropping = false;
            StartCoroutine(DoFloat());
        }

        IEnumerator DoFloat()
        {
            var origin = transform.position;
            while (!HasTriggered)
            {
                transform.position = origin + Vector3.up * (float)(.25 * Math.Sin(Time.time * 2));
                yield return null;
            }
        }

        [MethodImpl(NoInlining)]
        public void TryCollision(Collider other)
        {
            var player = other ? other.GetComponent<Player>() : null;
            if (HasTriggered || isDropping || !player) return;
            HasTriggered = Item == null || Item.Use(player);
            if (HasTriggered) Destroy(gameObject);
        }
    }
}

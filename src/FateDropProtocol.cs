/*
 * Declares the two serializable records of the drop protocol. DropPacket carries one dropped item
 * or gold pile: its claim, recipient, scope, quest ownership, position and outcome. ItemJournal
 * pairs a packet with a state string, a local-origin flag and a holder slot.
 */
using System;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace FateDiagnostics
{
    [Serializable]
    internal sealed class DropPacket
    {
        public string id, scene, item, claim, recipient, nativeSeed, receiptState, questKey;
        public int campaign;
        public WorldScope scope;
        public bool initial, orb, deathGold, animate, playerDropped, questItem, questReleased;
        public string[] questOwners;
        public int gold;
        public uint sourceSlot;
        public float x, y, z, startX, startY, startZ;
        public bool success;
    }

    [Serializable]
    internal sealed class ItemJournal
    {
        public DropPacket drop;
        public string state;
        public bool localOrigin;
        public uint holderSlot;
    }
}

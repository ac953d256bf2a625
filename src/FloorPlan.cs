/*
 * Declares the serializable packets for sharing floors: FloorArrival bundles a floor with actors,
 * objects and drops, QuestFloorRepair names a quest objective on a floor, and FloorPacket carries
 * a serialized floor with its seed and gold. FloorPlan derives a repeatable floor seed from an
 * expedition, realm and depth.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace FateDiagnostics
{
    [Serializable]
    internal sealed class FloorArrival
    {
        public string ticket;
        public string[] actors;
        public FloorPacket floor;
        public ActorDefinition[] definitions;
        public ObjectAction[] objects;
        public DropPacket[] drops;
    }

    [Serializable]
    internal sealed class QuestFloorRepair
    {
        public string expedition, objective;
        public int campaign, realm, depth, seed, attempt;
    }

    [Serializable]
    internal sealed class FloorPacket
    {
        public string expedition, ticket, role, floor, creationSeed, provider;
        public int campaign, realm, depth, seed;
        public bool generate, down, catchup;
        public DropPacket[] gold;
    }

    internal static class FloorPlan
    {
        /// <summary>
        /// FNV-1a over "expedition:realm:depth", using the 32-bit offset basis and prime; unchecked
        /// lets the multiply wrap, and masking off the top bit makes the result non-negative, so
        /// the same inputs always give the same seed on every member.
        /// </summary>
        internal static int Seed(string expedition, int realm, int depth)
        {
            unchecked
            {
                uint hash = 2166136261;
                string text = expedition + ":" + realm + ":" + depth;
                for (int i = 0; i < text.Length; i++) { hash ^= text[i]; hash *= 16777619; }
                return (int)(hash & 0x7fffffff);
            }
        }
    }
}

/*
 * Holds a serializable snapshot of joiner defense stats; Validate throws IOException unless the
 * generation is a 32-digit hyphen-free GUID and every number lies in its fixed range.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace FateDiagnostics
{
    [Serializable]
    internal sealed class JoinerDefense
    {
        public WorldScope scope;
        public string generation;
        public float health;
        public int armor;
        public int level;
        public int maxHealth;
        public int strength;
        public bool dead;

        internal void Validate()
        {
            // NaN or infinite health fails, as do level 0 and a maxHealth of 0; level runs from 1
            // to 10000.
            if (!Guid.TryParseExact(generation, "N", out _) || float.IsNaN(health) || float.IsInfinity(health) || health < 0f || health > 100000000f || armor < 0 || armor > 10000000 || level < 1 || level > 10000 || maxHealth < 1 || maxHealth > 100000000 || strength < 0 || strength > 10000000)
                throw new IOException("Invalid joiner defenses");
        }
    }
}

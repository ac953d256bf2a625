/*
 * Blocks travel out of the village until the session is ready. Harmony prefixes go on the Interact
 * methods of four entrance types and on one scene-loader overload. A prefix that returns false
 * skips the original call, and these prefixes do so only while Locked holds.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace FateDiagnostics
{
    internal sealed class VillageEntryGate
    {
        private static VillageEntryGate current;
        private readonly LoopbackSession network;
        private readonly Action<string> log;
        internal static Func<bool> QuestReady;

        internal VillageEntryGate(Harmony harmony, Assembly game, LoopbackSession network, Action<string> log)
        {
            current = this;
            this.network = network;
            this.log = log;
            foreach (string type in new[] { "Tableflip.EnterDungeon", "Tableflip.EnterPortal", "Tableflip.DLCPortal", "Tableflip.MoveUpOrDownDungeon" })
                harmony.Patch(AccessTools.Method(game.GetType(type, true), "Interact"),
                    prefix: new HarmonyMethod(typeof(VillageEntryGate), nameof(Interact)));
            // Single throws unless exactly one public static LoadAsync overload has six parameters
            // with an enum first.
            MethodInfo load = game.GetType("Tableflip.SceneLoad", true).GetMethods(
                BindingFlags.Public | BindingFlags.Static).Single(m => m.Name == "LoadAsync" &&
                m.GetParameters().Length == 6 && m.GetParameters()[0].ParameterType.IsEnum);
            harmony.Patch(load, prefix: new HarmonyMethod(typeof(VillageEntryGate), nameof(Load)));
            log("VILLAGE_SESSION_GATE installed host waiting travel lock");
        }

        /// <summary>
        /// Locked holds only in a village scene, and then when a village peer is awaited or a
        /// connected session lacks quest readiness. A null QuestReady counts as not ready.
        /// </summary>
        private static bool Locked => (current.network.WaitingForVillagePeer ||
            current.network.IsConnected && QuestReady?.Invoke() != true) &&
            SessionRules.Village(SceneManager.GetActiveScene().name);
        private static bool Interact()
        {
            if (!Locked) return true;
            current.log("VILLAGE_ENTRY_BLOCKED waiting for joiner; stop hosting to leave alone");
            return false;
        }
        private static bool Load(object[] __args)
        {
            if (!Locked) return true;
            // A load is blocked only if its first argument converts to 8 or its name contains
            // "Town".
            if (Convert.ToInt32(__args[0]) != 8 &&
                __args[0].ToString().IndexOf("Town", StringComparison.OrdinalIgnoreCase) < 0) return true;
            current.log("VILLAGE_LOAD_BLOCKED waiting for joiner");
            return false;
        }
    }
}

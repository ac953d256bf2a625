/*
 * Changes what a connected player's death does by patching the game's fate-choice,
 * dungeon-replacement and scene-load methods with Harmony. The constructor installs the hooks and
 * makes itself the static instance that every hook reads. Each hook falls through to the game
 * whenever that instance is missing or the session is not connected. A choice hook records which
 * option was picked, and a postfix clears it once the game's handler returns, so the dungeon and
 * scene hooks act only on calls made while that handler runs. On difficulty 4, the slot is marked
 * dead before any choice is shown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace FateDiagnostics
{
    internal sealed class SharedDeath
    {
        /// <summary>
        /// Last constructed instance; the static hook methods reach instance state only through it.
        /// </summary>
        private static SharedDeath current;
        private readonly LoopbackSession network;
        private readonly SharedFloors floors;
        private readonly Action<string> log;
        /// <summary>
        /// 0 means no choice in progress; 1 revives in place, 2 enters a recovery floor, and 3 is
        /// the town return that BeforeTownReturn and DroppingDeathGold look for.
        /// </summary>
        private int choice;
        /// <summary>
        /// Set while EnterRecoveryFloor runs, so any ReplaceDungeon call it triggers reaches the
        /// game's own method instead of being rerouted again.
        /// </summary>
        private bool rerouting;
        /// <summary>
        /// True only while the third choice's handler runs on a difficulty other than 4.
        /// </summary>
        internal static bool DroppingDeathGold => current != null && current.choice == 3;

        internal SharedDeath(Harmony harmony, Assembly game, LoopbackSession network, SharedFloors floors, Action<string> log)
        {
            current = this; this.network = network; this.floors = floors; this.log = log;
            var type = game.GetType("Tableflip.FateChoice", true);
            harmony.Patch(AccessTools.Method(type, "ShowFateChoice"), prefix: new HarmonyMethod(typeof(SharedDeath), nameof(HardcoreDeath)));
            foreach (string name in new[] { "OnFirstChoice", "OnSecondChoice", "OnThirdChoice" })
                harmony.Patch(AccessTools.Method(type, name), prefix: new HarmonyMethod(typeof(SharedDeath), nameof(BeginChoice)), postfix: new HarmonyMethod(typeof(SharedDeath), nameof(EndChoice)));
            harmony.Patch(AccessTools.Method(game.GetType("Tableflip.LevelGenerator", true), "ReplaceDungeon"), prefix: new HarmonyMethod(typeof(SharedDeath), nameof(ReplaceForDeath)));
            var sceneLoadType = game.GetType("Tableflip.SceneLoad", true);
            // Only public static LoadAsync overloads with six parameters and an enum first
            // parameter are patched; BeforeTownReturn reads that enum as __args[0].
            foreach (var method in sceneLoadType.GetMethods(BindingFlags.Public | BindingFlags.Static))
                if (method.Name == "LoadAsync" && method.GetParameters().Length == 6 && method.GetParameters()[0].ParameterType.IsEnum)
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(SharedDeath), nameof(BeforeTownReturn)));
            log("SHARED_DEATH_HOOKS installed personal native penalties, in-place revival and individual floor recovery");
        }

        private static bool HardcoreDeath(object[] __args)
        {
            var self = current;
            if (self == null || !self.network.IsConnected) return true;
            object status = AccessTools.Property(NativeTypes.Get("Tableflip.PlayerStatus"), "Instance").GetValue(null, null);
            int difficulty = Convert.ToInt32(NativeMember.Read(status, "Difficulty"));
            if (difficulty != 4) return true;

            var saveType = NativeTypes.Get("Tableflip.SaveData");
            object slot = AccessTools.Property(saveType, "CurrentSaveSlot").GetValue(null, null);
            AccessTools.Method(saveType, "SetSaveSlotDead").Invoke(null, new[] { slot });
            // Any Action<bool> argument is called with false so the caller's continuation still
            // runs, although the original ShowFateChoice is skipped below.
            foreach (object arg in __args) if (arg is Action<bool> continueChoice) continueChoice(false);
            self.log("HARDCORE_PERMANENT_DEATH marked native save slot dead; no revival choices");
            Plugin.ReturnToCharacterSelection("Hardcore character died");
            return false;
        }

        private static void BeginChoice(MethodBase __originalMethod)
        {
            var self = current;
            if (self == null || !self.network.IsConnected) return;
            object status = AccessTools.Property(NativeTypes.Get("Tableflip.PlayerStatus"), "Instance").GetValue(null, null);
            if (Convert.ToInt32(NativeMember.Read(status, "Difficulty")) == 4)
            {
                // On difficulty 4 only the third option maps to an in-place revival (1); the other
                // two set 0, so ReplaceForDeath lets the game proceed.
                self.choice = __originalMethod.Name == "OnThirdChoice" ? 1 : 0;
                self.log("DEATH_HARDCORE native penalties retained");
                return;
            }
            // Example: OnSecondChoice on any other difficulty sets 2, the recovery-floor path.
            self.choice = __originalMethod.Name == "OnFirstChoice" ? 1 : __originalMethod.Name == "OnSecondChoice" ? 2 : 3;
            self.log("DEATH_CHOICE selected=" + self.choice + " personal-costs=true party-drag=false");
        }

        /// <summary>
        /// Runs after the handler returns, so a recorded choice never outlives one handler call.
        /// </summary>
        private static void EndChoice() { if (current != null) current.choice = 0; }

        private static bool ReplaceForDeath(object[] __args)
        {
            var self = current;
            // Passes through to the game when disconnected, while rerouting, or when no choice is
            // recorded.
            if (self == null || !self.network.IsConnected || self.rerouting || self.choice == 0) return true;
            if (self.choice == 1)
            {
                var playerType = NativeTypes.Get("Tableflip.Player");
                var player = AccessTools.Field(playerType, "PlayerChar").GetValue(null) as UnityEngine.Component;
                object vitals = NativeMember.Read(player, "myVitals");
                AccessTools.Method(vitals.GetType(), "Revive").Invoke(vitals, null);

                var setAIState = AccessTools.Method(player.GetType(), "SetAIState");
                // The enum value 0 is built from the parameter type found by reflection, because
                // that type is not referenced directly.
                setAIState.Invoke(player, new[] { Enum.ToObject(setAIState.GetParameters()[0].ParameterType, 0) });

                // Equipped items are gathered into a separate list first, so ResetEquipment and
                // OnEquippedItemEffectsChanged are not called while inventory is being enumerated.
                var equipped = new System.Collections.Generic.List<object>();
                if (NativeMember.Read(player, "inventory") is System.Collections.IEnumerable inventory)
                    foreach (object item in inventory)
                        if (Convert.ToBoolean(NativeMember.Read(item, "equipped"))) equipped.Add(item);
                foreach (object item in equipped)
                {
                    AccessTools.Method(player.GetType(), "ResetEquipment").Invoke(player, new[] { item });
                    AccessTools.Method(player.GetType(), "OnEquippedItemEffectsChanged").Invoke(player, new[] { item });
                }
                var getWeapon = AccessTools.Method(player.GetType(), "GetEquippedWeapon");
                AccessTools.Property(player.GetType(), "activeWeapon").SetValue(player, getWeapon.Invoke(player, new[] { Enum.ToObject(getWeapon.GetParameters()[0].ParameterType, 0) }), null);

                var animator = NativeMember.Read(player, "animator") as UnityEngine.Animator;
                if (animator) { animator.Rebind(); animator.SetBool("IsDead", false); }
                var path = NativeMember.Read(player, "path") as UnityEngine.Behaviour;
                if (path) path.enabled = true;
                var setMovementState = AccessTools.Method(player.GetType(), "SetMovementState");
                setMovementState.Invoke(player, new[] { Enum.ToObject(setMovementState.GetParameters()[0].ParameterType, 0) });
                AccessTools.Method(player.GetType(), "SetPositionProper").Invoke(player, new object[] { player.transform.position });
                // HP is set to the value of MaxHP(true) before OnResourcesUpdated is called on
                // vitals.
                AccessTools.Field(player.GetType(), "hp").SetValue(player, Convert.ToSingle(AccessTools.Method(player.GetType(), "MaxHP").Invoke(player, new object[] { true })));
                AccessTools.Method(vitals.GetType(), "OnResourcesUpdated").Invoke(vitals, null);

                var inputType = NativeTypes.Get("Cleverous.Prodigy.Input.InputBroker");
                object input = AccessTools.Property(inputType, "Instance").GetValue(null, null);
                AccessTools.Method(inputType, "EnableAllInput").Invoke(input, null);
                AccessTools.Field(player.GetType(), "activeSpell").SetValue(player, null);
                Plugin.SaveReceipt(() => self.log("DEATH_REVIVE_COST_SAVED"));
                self.log("DEATH_REVIVE world retained; vitals, equipment, animation and input restored");
                // Returning false skips ReplaceDungeon, so the current level stays loaded.
                return false;
            }
            // Choice 3 leaves dungeon replacement to the game; the town path is handled in
            // BeforeTownReturn.
            if (self.choice != 2) return true;
            self.rerouting = true;
            // The third ReplaceDungeon argument is passed to EnterRecoveryFloor; finally clears
            // the flag even if that call throws.
            try { self.floors.EnterRecoveryFloor(Convert.ToInt32(__args[2])); }
            finally { self.rerouting = false; }
            return false;
        }

        private static void BeforeTownReturn(object[] __args)
        {
            var self = current;
            // Departure is published only during the third choice, when the load's enum argument
            // is not 8 and the active scene is Scene_Dungeon; this prefix returns void, so it
            // never blocks the load.
            if (self == null || !self.network.IsConnected || self.choice != 3 ||
                Convert.ToInt32(__args[0]) == 8 || SceneManager.GetActiveScene().name != "Scene_Dungeon") return;
            self.floors.PublishDeparture();
            self.log("DEATH_RETURN personal town return; death gold captured");
        }
    }
}

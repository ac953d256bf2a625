/*
 * Keeps the local player in a timed downed state instead of dying when a teammate in the same
 * space could rescue them. Harmony prefixes on the death and HP-change methods send lethal events
 * into Enter, which pins HP to a held value. Other patches block sprint, attacks, tabs, items,
 * interactions and input buttons, and slow movement, all keyed to the static current instance
 * being Active. Tick reapplies the held HP each frame and calls Die once DownedRules reports
 * expiry, while LateTick adds a grayscale post-processing volume. Revival comes from a qualifying
 * support cast through ReceiveSupport, or from a click request that the host validates and
 * forwards to the downed player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace FateDiagnostics {
/// <summary>Source-of-truth downed state for same-party same-floor play.</summary>
internal sealed class DownedState {
    private readonly LoopbackSession network;
    private readonly Func<Component> player;
    private readonly Func<WorldScope> scope;
    private readonly Action<string> log;
    /// <summary>
    /// Set only while downed; Active tests it with Unity's boolean check, so a destroyed player
    /// also reads as not downed. Clear nulls it.
    /// </summary>
    private Component owner;
    /// <summary>
    /// Scope recorded at entry; Tick compares it with the live scope to tell DownedRules whether
    /// the player is still in the same space.
    /// </summary>
    private WorldScope enteredScope;
    /// <summary>
    /// Absolute time on the realtimeSinceStartup clock, so Remaining keeps counting down even when
    /// game time is scaled or paused.
    /// </summary>
    private float deadline;
    /// <summary>
    /// Raised only around the native Die call so that BeforeDeath, BeforeHP and BlockDeathPrompt
    /// let the real death through.
    /// </summary>
    private bool dying;
    /// <summary>
    /// Sprint state captured at entry so Clear can turn running back on afterwards.
    /// </summary>
    private bool wasRunning;
    /// <summary>
    /// HP value forced back onto the player every Tick for as long as the downing lasts.
    /// </summary>
    private float heldHealth;
    /// <summary>
    /// Fresh GUID per downing; Episode exposes it, or an empty string when not downed.
    /// </summary>
    private string episode;
    internal static string Episode => Active ? current.episode : "";
    private Volume volume;
    private VolumeProfile profile;
    private UniversalAdditionalCameraData cameraData;
    /// <summary>
    /// The camera's renderPostProcessing value before it was forced on; it is written back when the
    /// camera changes or on Clear.
    /// </summary>
    private bool oldPostProcessing;
    /// <summary>
    /// Peer id the local player is walking toward to revive; null when no click revive is in
    /// progress.
    /// </summary>
    private string clickTarget;
    private float nextClickRequest;
    private float nextApproach;
    /// <summary>
    /// World distance within which the walk stops and revive requests start being sent.
    /// </summary>
    private const float Reach = 3f;
    internal static readonly Color ReviveColour = new(1, 0.19f, 0.035f);
    private readonly DownedPose pose = new();
    internal static bool Active => current != null && current.owner;
    /// <summary>
    /// Also false whenever the local player is downed, even when actor is some other component.
    /// </summary>
    internal static bool Standing(Component actor) => actor && !Active &&
        Convert.ToSingle(NativeMember.Read(actor, "hp")) > 0 && !Convert.ToBoolean(NativeMember.Read(NativeMember.Read(actor, "myVitals"), "IsDead"));
    /// <summary>
    /// Static hooks reach the instance through this; until the constructor assigns it, every hook
    /// passes through.
    /// </summary>
    private static DownedState current { get; set; }
    /// <summary>
    /// Goes negative after the deadline; Draw clamps it at zero for display.
    /// </summary>
    private float Remaining => deadline - Time.realtimeSinceStartup;

    /// <summary>
    /// Installs every patch, then publishes this instance as current. GetType is called with
    /// throwOnError true, so a missing game type stops construction.
    /// </summary>
    internal DownedState(Harmony harmony, Assembly game, LoopbackSession network,
        Func<Component> player, Func<WorldScope> scope, Action<string> log) {
        this.network = network; this.player = player; this.scope = scope; this.log = log;
        Type characterType = game.GetType("Tableflip.Character", true);
        // Every public overload named Die is patched, because death can arrive through any of
        // them.
        var deathMethods = game.GetType("Tableflip.CharacterVitals", true).GetMethods().Where(m => m.Name == "Die");
        foreach (var method in deathMethods) harmony.Patch(method,
            prefix: new HarmonyMethod(typeof(DownedState), nameof(BeforeDeath)));
        harmony.Patch(AccessTools.Method(characterType, "Die"), prefix: new HarmonyMethod(typeof(DownedState), nameof(BeforeDeath)));
        harmony.Patch(AccessTools.Method(characterType, "ModifyHP"), prefix: new HarmonyMethod(typeof(DownedState), nameof(BeforeHP)));
        Type fateChoice = game.GetType("Tableflip.FateChoiceUI", true);
        harmony.Patch(AccessTools.Method(fateChoice, "ShowFatePrompt"),
            prefix: new HarmonyMethod(typeof(DownedState), nameof(BlockDeathPrompt)));
        harmony.Patch(AccessTools.Method(game.GetType("Tableflip.PlayerUI", true), "Vitals_OnKilled"),
            prefix: new HarmonyMethod(typeof(DownedState), nameof(BlockDeathPrompt)));
        harmony.Patch(AccessTools.Method(characterType, "GetFinalMoveSpeed"),
            postfix: new HarmonyMethod(typeof(DownedState), nameof(SlowMovement)));
        // Transpiler rather than postfix, so the speed is capped inside Motion itself.
        harmony.Patch(AccessTools.Method(game.GetType("Cleverous.Prodigy.ProdigyAgentLocomotion", true), "Motion"),
            transpiler: new HarmonyMethod(typeof(DownedState), nameof(CrawlMotion)));

        // Sprint cannot restore speed or burn stamina during the downed state.
        harmony.Patch(AccessTools.Method(characterType, "SetRunning"),
            prefix: new HarmonyMethod(typeof(DownedState), nameof(NoSprint)));
        harmony.Patch(AccessTools.Method(game.GetType("Tableflip.Player", true), "SetIntentionToRun"),
            prefix: new HarmonyMethod(typeof(DownedState), nameof(NoSprint)));
        // Spells, physical attacks, inventory tabs and consumables cause no visible action.
        foreach (string name in new[] { "TryCastCurrentSpell", "CastRageSpell", "Attack", "PerformAttack", "CompleteSpell" })
            harmony.Patch(AccessTools.Method(characterType, name),
                prefix: new HarmonyMethod(typeof(DownedState), nameof(BlockAction)));
        var playerType = game.GetType("Tableflip.Player", true);
        foreach (string name in new[] { "StartAttack", "PerformHitSweep" })
            harmony.Patch(AccessTools.Method(playerType, name),
                prefix: new HarmonyMethod(typeof(DownedState), nameof(BlockAction)));
        harmony.Patch(AccessTools.Method(game.GetType("Tableflip.UITabs", true), "SetTab"),
            prefix: new HarmonyMethod(typeof(DownedState), nameof(BlockTabs)));
        foreach (var use in game.GetType("Tableflip.Item", true).GetMethods().Where(m => m.Name == "Use"))
            harmony.Patch(use, prefix: new HarmonyMethod(typeof(DownedState), nameof(BlockItem)));
        // Spawn locations, portals, merchants and stairs are blocked while downed.
        foreach (string name in new[] { "Tableflip.EnterDungeon", "Tableflip.EnterPortal",
                 "Tableflip.DLCPortal", "Tableflip.MoveUpOrDownDungeon", "Tableflip.MerchantInteractable" })
            harmony.Patch(AccessTools.Method(game.GetType(name, true), "Interact"),
                prefix: new HarmonyMethod(typeof(DownedState), nameof(BlockInteraction)));
        // Polling inputs remain observable while every gameplay action button is no-op.
        var broker = game.GetType("Cleverous.Prodigy.Input.InputBroker", true);
        foreach (string name in new[] { "ToggleRun", "Fire1", "Fire2", "Rage", "Interact",
                 "AltInteract", "CycleEquipment", "Inventory", "InventorySort", "Spellbook",
                 "Skills", "HotbarOne", "HotbarTwo", "HotbarThree", "HotbarFour" })
            harmony.Patch(AccessTools.PropertyGetter(broker, name),
                postfix: new HarmonyMethod(typeof(DownedState), nameof(BlockButton)));
        // Assigned after all patches, so no hook sees a half-built instance.
        current = this;
        log("DOWNED_HOOKS installed duration=15 hardcore=native revive=targeted-MinorHeal");
    }

    /// <summary>
    /// A rescuer is any connected peer whose recent frame is in the same space, standing and not
    /// downed.
    /// </summary>
    private bool HasRescuer() => network.IsConnected && network.PeerIds.Any(id => {
        PlayerFrame frame = network.RecentFrame(id, 2d);
        return DownedRules.SameSpace(frame, scope()) && frame.Standing && !frame.Downed;
    });

    /// <summary>
    /// Returning true runs the original death and false cancels it. Order matters: deaths during
    /// Die, and deaths of anyone other than the local player, pass through. A repeat death while
    /// already downed is swallowed. An ineligible death is logged with each peer's frame and
    /// proceeds. Otherwise the player is downed.
    /// </summary>
    private static bool BeforeDeath(object __instance) {
        var self = current;
        if (self == null || self.dying) return true;
        // Vitals patches pass the vitals object, so its character field is compared; Character patches
        // pass the character itself.
        if ((NativeMember.Read(__instance, "character") ?? __instance) != self.player()) return true;
        if (Active) return false;
        if (!self.Eligible()) {
            self.log("DOWNED_BYPASS path=" + __instance.GetType().Name + " connected=" + self.network.IsConnected +
                " peers=" + string.Join(";", self.network.PeerIds.Select(id => { var f = self.network.RecentFrame(id, 2d);
                    return id + ":" + f.Scene + "/" + f.Depth + " ready=" + f.Ready + " standing=" + f.Standing + " downed=" + f.Downed; })));
            return true;
        }
        // Death carries no HP delta, so held health is derived from zero current HP and zero
        // change.
        self.Enter(DownedRules.HeldHealth(0f, 0f, self.Maximum()), __instance.GetType().Name);
        return false;
    }

    private float Maximum() => Convert.ToSingle(AccessTools.Method(player().GetType(), "MaxHP")
        .Invoke(player(), new object[] { true }));

    /// <summary>
    /// Requires a connection, a scope, a live player, and a rescuer; whether Difficulty equals 4 is
    /// passed to CanEnter as its second argument.
    /// </summary>
    private bool Eligible() {
        if (!network.IsConnected || scope() == null || !player()) return false;
        object status = AccessTools.Property(NativeTypes.Get("Tableflip.PlayerStatus"), "Instance").GetValue(null, null);
        return DownedRules.CanEnter(true, Convert.ToInt32(NativeMember.Read(status, "Difficulty")) == 4, HasRescuer());
    }

    /// <summary>
    /// owner is set first, so Active is already true while the later reflective calls go through
    /// the patched methods; for example, the SetTab call with -1 is the one value BlockTabs still
    /// allows.
    /// </summary>
    private void Enter(float health, string path) {
        owner = player(); enteredScope = scope(); deadline = Time.realtimeSinceStartup + DownedRules.Duration;
        episode = Guid.NewGuid().ToString("N"); heldHealth = health;
        SetHP(health);
        // Running is read before SetRunning(false) below, otherwise Clear would always see false.
        wasRunning = Convert.ToBoolean(AccessTools.Method(owner.GetType(), "Running").Invoke(owner, null));
        AccessTools.Method(owner.GetType(), "SetRunning").Invoke(owner, new object[] { false });
        AccessTools.Method(owner.GetType(), "SetIntentionToRun").Invoke(owner, new object[] { false });
        SpellAudio.PlayDowned(owner);
        AccessTools.Method(owner.GetType(), "StopPathing").Invoke(owner, null);
        AccessTools.Field(owner.GetType(), "currentAttack").SetValue(owner, null);
        AccessTools.Property(owner.GetType(), "castTimer").SetValue(owner, 0f);
        AccessTools.Property(owner.GetType(), "attackTimer").SetValue(owner, 0f);
        MethodInfo setAiState = AccessTools.Method(owner.GetType(), "SetAIState");
        // Resets the AI state to the enum member whose value is 0, whatever type that parameter
        // has.
        setAiState.Invoke(owner, new object[] { Enum.ToObject(setAiState.GetParameters()[0].ParameterType, 0) });
        foreach (UnityEngine.Object tabUi in UnityEngine.Object.FindObjectsOfType(NativeTypes.Get("Tableflip.UITabs"))) {
            MethodInfo setTab = AccessTools.Method(tabUi.GetType(), "SetTab");
            setTab.Invoke(tabUi, new object[] { Enum.ToObject(setTab.GetParameters()[0].ParameterType, -1) });
        }
        log("DOWNED_ENTER path=" + path + " hp=" + health + " duration=15 floor=" + enteredScope.depth);
    }

    /// <summary>
    /// __0 is the HP delta passed to ModifyHP. While downed, every ModifyHP on the player is
    /// skipped, so neither damage nor healing can move the held HP.
    /// </summary>
    private static bool BeforeHP(object __instance, float __0) {
        var self = current;
        if (self == null || self.dying || __instance != self.player()) return true;
        if (Active) return false;
        float health = Convert.ToSingle(NativeMember.Read(__instance, "hp"));
        float maximum = self.Maximum();
        // Non-lethal changes, or lethal ones without eligibility, run natively.
        if (!DownedRules.CrossesThreshold(health, __0, maximum) || !self.Eligible()) return true;
        // Skips the original ModifyHP, because Enter has already written the held HP.
        self.Enter(DownedRules.HeldHealth(health, __0, maximum), "ModifyHP");
        return false;
    }

    /// <summary>
    /// Hides the death prompt while downed, except during the native death that Die triggers.
    /// </summary>
    private static bool BlockDeathPrompt() => !Active || current.dying;

    /// <summary>
    /// Only the downed player's own actions are skipped; other characters act normally.
    /// </summary>
    private static bool BlockAction(object __instance) => !Active || __instance != current.owner;

    /// <summary>
    /// While downed, only closing the tabs (index -1) is allowed.
    /// </summary>
    private static bool BlockTabs(object[] __args) =>
        !Active || Convert.ToInt32(__args[0]) == -1;

    /// <summary>
    /// Item use is skipped when any argument is the downed player.
    /// </summary>
    private static bool BlockItem(object[] __args) =>
        !Active || !__args.Any(value => value == current.owner);

    private static bool BlockInteraction() => !Active;

    private static void BlockButton(ref bool __result) { if (Active) __result = false; }

    /// <summary>
    /// After each load of the currentSpeed field, pushes the locomotion instance and calls
    /// CapCrawlSpeed, which takes the speed and instance from the stack and leaves the capped
    /// speed. Throwing when no load was found makes the patch fail at install.
    /// </summary>
    private static IEnumerable<CodeInstruction> CrawlMotion(IEnumerable<CodeInstruction> instructions) {
        int replaced = 0;
        foreach (CodeInstruction instruction in instructions) {
            yield return instruction;
            if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo field && field.Name == "currentSpeed") {
                replaced++;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(DownedState), nameof(CapCrawlSpeed)));
            }
        }
        if (replaced == 0) throw new InvalidOperationException("Player movement speed hook not found");
    }

    /// <summary>
    /// Applies only to the downed player's locomotion; for example, 4.0 becomes 0.675 and 0.5 stays
    /// 0.5.
    /// </summary>
    private static float CapCrawlSpeed(float speed, object locomotion) =>
        !Active || NativeMember.Read(locomotion, "character") != current.owner
            ? speed : Mathf.Min(speed, 0.675f);

    /// <summary>
    /// Rewrites the argument, so the original still runs but always with false.
    /// </summary>
    private static void NoSprint(object __instance, ref bool __0) {
        if (Active && __instance == current.owner) __0 = false;
    }

    /// <summary>
    /// Scales the final speed, e.g. 5 becomes 0.6; the crawl cap in Motion applies on top of this.
    /// </summary>
    private static void SlowMovement(object __instance, ref float __result) {
        if (Active && __instance == current.owner) __result *= 0.12f;
    }

    /// <summary>
    /// Writes the hp field directly, so the BeforeHP prefix is not involved, then calls
    /// OnResourcesUpdated.
    /// </summary>
    private void SetHP(float value) {
        AccessTools.Field(owner.GetType(), "hp").SetValue(owner, value);
        object vitals = NativeMember.Read(owner, "myVitals");
        AccessTools.Method(vitals.GetType(), "OnResourcesUpdated").Invoke(vitals, null);
    }

    internal void Tick() {
        // Runs before the downed checks, because click revives are driven from the standing
        // player's side.
        TickReviveInteraction();
        if (!owner) { Clear(); return; }
        // A player object that was destroyed or replaced ends the downing without death.
        if (owner != player()) { Clear(); return; }
        bool sameSpace = enteredScope.Matches(scope());
        // Expiration reveals this client's original Fate prompt/death; no invisible rollback.
        if (DownedRules.Expired(Remaining, sameSpace, HasRescuer())) Die();
        else SetHP(heldHealth);
    }

    /// <summary>
    /// Returns true when not downed or when revived, false when the cast does not qualify. A cast
    /// from this member's own id does not count, and a rescuer must still be present.
    /// </summary>
    internal static bool ReceiveSupport(SupportCast packet) {
        var self = current;
        if (!Active) return true;
        if (!DownedRules.CanRevive(packet.spell, packet.group, packet.caster != self.network.MemberId, self.Remaining)
                || !self.HasRescuer()) return false;
        // Never lowers HP; e.g. max 200 and held 4 gives max(4, 11) = 11.
        self.SetHP(Math.Max(self.heldHealth, self.Maximum() * 0.05f + 1f));
        self.Clear();
        self.log("DOWNED_REVIVED caster=" + packet.caster + " spell=" + packet.spell);
        return true;
    }

    /// <summary>
    /// Clear runs first, so Active is false and the prompt and death hooks pass through; dying then
    /// lets BeforeDeath run the native parameterless Die, and finally resets the flag even if Die
    /// throws.
    /// </summary>
    private void Die() {
        Component condemned = owner;
        Clear();
        if (!condemned) return;
        dying = true;
        try {
            AccessTools.Field(condemned.GetType(), "hp").SetValue(condemned, 0f);
            object vitals = NativeMember.Read(condemned, "myVitals");
            AccessTools.Method(vitals.GetType(), "Die", Type.EmptyTypes).Invoke(vitals, null);
            log("DOWNED_EXPIRED native-death=true");
        } finally { dying = false; }
    }

    /// <summary>
    /// owner is captured, then nulled before running is restored, so NoSprint no longer rewrites
    /// the true arguments.
    /// </summary>
    private void Clear() {
        Component restore = owner;
        pose.Restore();
        owner = null;
        if (restore && wasRunning) {
            AccessTools.Method(restore.GetType(), "SetRunning").Invoke(restore, new object[] { true });
            AccessTools.Method(restore.GetType(), "SetIntentionToRun").Invoke(restore, new object[] { true });
        }
        wasRunning = false; enteredScope = null; episode = null;
        if (volume) UnityEngine.Object.Destroy(volume.gameObject);
        volume = null;
        if (profile) UnityEngine.Object.Destroy(profile);
        profile = null;
        if (cameraData) cameraData.renderPostProcessing = oldPostProcessing;
        cameraData = null;
    }

    /// <summary>
    /// Runs only while downed. The volume is built once per downing and destroyed by Clear.
    /// </summary>
    internal static void LateTick() {
        var self = current;
        if (!Active) return;
        self.pose.Tick(self.owner.gameObject, true);
        // No colour texture replacement or overlay surface. Native post-processing
        // converts the rendered frame only while downed.
        if (!self.volume) {
            var go = new GameObject("FATE downed grayscale");
            self.volume = go.AddComponent<Volume>();
            self.volume.isGlobal = true; self.volume.priority = 100000; self.volume.weight = 1;
            self.profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var saturation = self.profile.Add<ColorAdjustments>(true).saturation;
            saturation.Override(-100); self.volume.sharedProfile = self.profile;
        }
        Camera camera = Camera.main;
        var data = camera ? camera.GetComponent<UniversalAdditionalCameraData>() : null;
        // On a camera change, the previous camera's post-processing flag is restored before the
        // new one is forced on.
        if (camera && data != self.cameraData) {
            if (self.cameraData) self.cameraData.renderPostProcessing = self.oldPostProcessing;
            self.cameraData = data = camera.GetComponent<UniversalAdditionalCameraData>();
            if (data) { self.oldPostProcessing = data.renderPostProcessing; data.renderPostProcessing = true; }
        }
        if (!self.cameraData || !self.volume) return;
        int mask = self.cameraData.volumeLayerMask.value;
        // Moves the volume to the lowest layer in the camera's volume mask, e.g. mask 0b1000 puts
        // it on layer 3, so the camera picks it up.
        for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) { self.volume.gameObject.layer = i; break; }
    }

    internal static void Draw() {
        if (!Active) return;
        var style = new GUIStyle(GUI.skin.box) { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        // Seconds are rounded up, so 4.2 left shows as 5s.
        GUI.Box(new Rect(Screen.width * .5f - 270, Screen.height * .73f, 540, 80),
            "DOWNED — " + Mathf.CeilToInt(Mathf.Max(0, current.Remaining)) + "s\nA teammate can click you or cast Minor Heal", style);
    }

    /// <summary>
    /// True while the left button is held or released over a downed teammate, only when the local
    /// player is not downed and neither the panel nor a teammate portrait owns the pointer.
    /// </summary>
    internal static bool ClickingDowned => current is var state && state != null && !Active && !Plugin.PanelOwnsInput &&
        !TeammateHud.PointerOverPortrait && (Input.GetMouseButton(0) || Input.GetMouseButtonUp(0))
        && state.HoveredDowned() != null;

    /// <summary>
    /// Picks the downed peer in the same space whose screen point, 0.35 above its position, is
    /// nearest the mouse within a radius scaled by screen height, e.g. 72 pixels at 1440 high.
    /// Points with z at or below zero are behind the camera and skipped.
    /// </summary>
    private string HoveredDowned() {
        if (!network.IsConnected || !Standing(player()) || scope() == null || !Camera.main) return null;
        var camera = Camera.main;
        string hovered = null;
        float best = 36f * Mathf.Max(1, Screen.height / 720f);
        foreach (string id in network.PeerIds) {
            var peer = network.RecentFrame(id, 2d);
            if (!peer.Downed || !DownedRules.SameSpace(peer, scope())) continue;
            Vector3 p = camera.WorldToScreenPoint(new Vector3(peer.X, peer.Y + .35f, peer.Z));
            if (p.z <= 0) continue;
            float distance = Vector2.Distance(p, Input.mousePosition);
            if (distance < best) { best = distance; hovered = id; }
        }
        return hovered;
    }

    /// <summary>
    /// A left press chooses the target, and a right click or Escape cancels it. Beyond Reach the
    /// player is steered toward the target every 0.25 s; within Reach movement stops and a request
    /// goes out at most every 0.5 s, handled in place when hosting.
    /// </summary>
    private void TickReviveInteraction() {
        if (!network.IsConnected || !Standing(player()) || Plugin.PanelOwnsInput) { clickTarget = null; return; }
        if (Input.GetMouseButtonDown(0)) {
            clickTarget = TeammateHud.PointerOverPortrait ? null : HoveredDowned();
            nextClickRequest = nextApproach = 0;
        }
        if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape)) clickTarget = null;
        if (clickTarget == null) return;
        var target = network.RecentFrame(clickTarget, 2d);
        // Drops the target once it is no longer downed or has left this space.
        if (!target.Downed || !DownedRules.SameSpace(target, scope())) { clickTarget = null; return; }
        var destination = new Vector3(target.X, target.Y, target.Z);
        var broker = NativeTypes.Get("Cleverous.Prodigy.Input.InputBroker");
        object input = AccessTools.Property(broker, "Instance").GetValue(null, null);
        if (Vector3.Distance(player().transform.position, destination) > Reach) {
            if (Time.realtimeSinceStartup >= nextApproach) {
                nextApproach = Time.realtimeSinceStartup + .25f;
                AccessTools.Method(broker, "SetMoveDestination").Invoke(input, new object[] { destination });
            }
            return;
        }
        AccessTools.Method(broker, "StopMove").Invoke(input, null);
        if (Time.realtimeSinceStartup < nextClickRequest) return;
        nextClickRequest = Time.realtimeSinceStartup + .5f;
        var request = new ReviveRequest { caster = network.MemberId, target = clickTarget,
            episode = target.DownedId, scope = scope() };
        if (network.IsHosting) ApproveRevive(request);
        else network.Send(new WireMessage("revive-request", PayloadCodec.Encode(request), "", ""));
    }

    /// <summary>
    /// For this member's own id, the frame is built from the local player rather than read from the
    /// network.
    /// </summary>
    private PlayerFrame MemberFrame(string id) {
        if (id != network.MemberId) return network.RecentFrame(id, 2d);
        Component actor = player(); WorldScope scope = this.scope();
        if (!actor || scope == null) return PlayerFrame.Unavailable;
        var position = actor.transform.position;
        return new PlayerFrame(true, scope.scene, scope.campaign, scope.realm, scope.depth,
            position.x, position.y, position.z, 0, false, null, -1, Active, Standing(actor), Episode);
    }

    private bool ValidRevive(ReviveRequest request) {
        request.Validate();
        var caster = MemberFrame(request.caster); var target = MemberFrame(request.target);
        return DownedRules.CanClickRevive(caster, target, request.scope, request.episode);
    }

    /// <summary>
    /// Requests are accepted only on the host and only from a connected peer naming itself as
    /// caster; approvals only from the host. Anything else throws IOException, and other kinds are
    /// ignored.
    /// </summary>
    internal void ReceiveRevive(WireMessage message) {
        var request = PayloadCodec.Decode<ReviveRequest>(message.Data); request.Validate();
        if (message.Kind == "revive-request") {
            if (!network.IsHosting || message.Source != request.caster || !network.PeerIds.Contains(message.Source))
                throw new System.IO.IOException("Invalid revive sender");
            ApproveRevive(request);
        } else if (message.Kind == "revive-approved") {
            if (network.IsHosting || message.Source != network.HostId) throw new System.IO.IOException("Only host approves revival");
            ApplyRevive(request);
        }
    }

    private void ApproveRevive(ReviveRequest request) {
        if (!ValidRevive(request)) return;
        // The host applies its own revive directly instead of sending itself a message.
        if (request.target == network.MemberId) ApplyRevive(request);
        else network.SendTo(request.target, new WireMessage("revive-approved",
            PayloadCodec.Encode(request), "", ""));
    }

    /// <summary>
    /// Revalidates on the downed player's side. Held HP is written back, then Clear lifts the
    /// BeforeHP block, then ModifyHP applies the difference through the game's own path; e.g. held
    /// 1 and revived 30 gives a delta of 29.
    /// </summary>
    private void ApplyRevive(ReviveRequest request) {
        if (!Active || Remaining <= 0 || request.target != network.MemberId || !ValidRevive(request)) return;
        Component actor = owner; float before = heldHealth, max = Maximum(); SetHP(before); Clear();
        AccessTools.Method(actor.GetType(), "ModifyHP").Invoke(actor, new object[] {
            DownedRules.RevivedHealth(before, max) - before });
        SupportSpells.PlayManualReviveEffect(actor); log("DOWNED_CLICK_REVIVED caster=" + request.caster);
    }
}
}

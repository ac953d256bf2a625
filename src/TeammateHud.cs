/*
 * Draws a row of teammate portraits beside the game's own party panel, and trades each player's
 * name, health, mana, class and portrait with connected peers. Tick runs every frame. It drops
 * members whose peer left and sends the local status at most every quarter second, and then only
 * when it changed, a portrait was refreshed or the one-second heartbeat lapsed. After that it
 * places and fills one cloned row per member. Receive stores incoming statuses by sender id for
 * Tick to draw. Clear resets all state when the session has no peers, and rows are rebuilt
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace FateDiagnostics
{
    internal sealed class TeammateHud
    {
        private readonly LoopbackSession network;
        private readonly Func<Component> player;
        private readonly Func<bool> ready;
        private readonly Action<string> log;
        /// <summary>
        /// Rows for remote players, keyed by member id. Tick adds one for every listed peer,
        /// Receive adds one for any accepted sender, and both Tick's pruning and Clear remove them.
        /// </summary>
        private readonly Dictionary<string, Member> members = new Dictionary<string, Member>();
        /// <summary>
        /// The local player's row, always drawn first. It is never stored in members, so pruning
        /// and Clear handle it on their own.
        /// </summary>
        private readonly Member selfMember = new Member();
        /// <summary>
        /// Last cleaned name read from the actor. It is sent while the player is not ready, so
        /// peers still have a label to show.
        /// </summary>
        private string localName = "Adventurer";
        private readonly Type partyType;
        internal Action<string> SelectTarget;
        internal Action<string> CastTarget;
        internal Func<string> SelectedTarget;
        internal Func<string, bool> SameSpace;
        internal Func<int> CosmeticClass;
        /// <summary>
        /// The most recently constructed instance, which the static PointerOverPortrait property
        /// reads.
        /// </summary>
        private static TeammateHud current;
        /// <summary>
        /// Realtime deadlines: status send (0.25 s), template lookup (2 s), portrait capture (2 s,
        /// or 10 s after a failure) and forced resend heartbeat (1 s).
        /// </summary>
        private float nextSend, nextTemplate, nextPortrait, nextHeartbeat;
        /// <summary>
        /// lastBody is the encoded status without any portrait and is used to spot changes.
        /// lastPeers is the comma-joined peer list. The portrait strings hold base64 PNG data.
        /// </summary>
        private string lastBody, lastPeers, lastPortraitSent, cachedPortrait;
        private Texture portraitSource;
        private Component template;
        private GameObject staging;

        internal TeammateHud(Assembly game, LoopbackSession network, Func<Component> player, Func<bool> ready, Action<string> log)
        {
            current = this;
            this.network = network;
            this.player = player;
            this.ready = ready;
            this.log = log;
            // Passing true makes GetType throw when the type is absent, so construction fails at
            // once instead of later in Tick.
            partyType = game.GetType("Tableflip.PartyUI", true);
        }

        private static object Read(object target, string name) { return NativeMember.Read(target, name); }

        /// <summary>
        /// Calls an instance method on the actor by reflection. With maximum set, it picks the
        /// overload taking one bool and passes true; otherwise it calls the parameterless overload.
        /// The result is converted to float.
        /// </summary>
        private static float Stat(Component actor, string method, bool maximum = false)
        {
            MethodInfo read = AccessTools.Method(actor.GetType(), method, maximum ? new[] { typeof(bool) } : Type.EmptyTypes);
            return Convert.ToSingle(read.Invoke(actor, maximum ? new object[] { true } : null));
        }

        internal void Receive(WireMessage message)
        {
            // Only broadcasts (empty Recipient) from a currently listed peer are accepted.
            // Anything else throws instead of being silently dropped.
            if (!network.IsConnected || !network.PeerIds.Contains(message.Source) ||
                !string.IsNullOrEmpty(message.Recipient)) throw new InvalidOperationException("Invalid party HUD source");

            PartyHudStatus status = PayloadCodec.Decode<PartyHudStatus>(message.Data) ??
                                    throw new InvalidOperationException("Missing party HUD status");
            status.Validate();
            // Strips control characters and angle brackets, which keeps rich-text tags out of the
            // name label.
            status.name = new string(status.name.Where(c => !char.IsControl(c) && c != '<' && c != '>').ToArray());
            // A sender may get a row here before Tick has added it from the peer list.
            if (!members.TryGetValue(message.Source, out Member member))
            {
                member = new Member();
                members[message.Source] = member;
            }
            // The portrait is decoded only when present and different from the last accepted
            // string. Senders omit unchanged portraits, so a status without one keeps the previous
            // texture.
            if (status.portrait != null && status.portrait != member.portraitData)
            {
                // The 2x2 size is only a starting point: LoadImage resizes the texture to the
                // decoded image, and its final true argument makes the texture non-readable
                // afterwards.
                Texture2D portrait = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Fate.PartyPortrait",
                    filterMode = FilterMode.Bilinear };
                try
                {
                    if (!ImageConversion.LoadImage(portrait, Convert.FromBase64String(status.portrait), true))
                        throw new InvalidOperationException("Cannot decode party portrait");
                    // The old texture is destroyed only after a successful decode. If decoding
                    // fails, the catch destroys the new texture and the old portrait stays.
                    if (member.portrait) Object.Destroy(member.portrait);
                    member.portrait = portrait;
                    member.portraitData = status.portrait;
                }
                catch { Object.Destroy(portrait); throw; }
            }
            member.status = status;
            // Realtime stamp. Tick dims any row whose last status is 3 seconds old or more.
            member.received = Time.realtimeSinceStartup;
        }

        internal void Tick()
        {
            // With no session or no peers, everything is torn down every frame; Clear returns
            // early once it is already empty.
            if (!network.IsConnected || network.PeerIds.Length == 0) { Clear(); return; }
            string[] peers = network.PeerIds;
            // ToArray takes a snapshot, because removing from the dictionary while enumerating its
            // Keys would throw.
            foreach (string id in members.Keys.Where(id => !peers.Contains(id)).ToArray())
            { Dispose(members[id]); members.Remove(id); }
            string peerKey = string.Join(",", peers);
            // Any change to the peer set forces an immediate full resend, portrait included, so
            // newly joined peers receive it.
            if (lastPeers != peerKey) { lastPeers = peerKey; lastBody = null; lastPortraitSent = null; nextSend = 0; }
            foreach (string id in peers) if (!members.ContainsKey(id)) members[id] = new Member();
            // Both checks rely on Unity's object truthiness, so a destroyed player component
            // counts as not local.
            bool local = ready() && player();
            if (Time.realtimeSinceStartup >= nextSend)
            {
                nextSend = Time.realtimeSinceStartup + .25f;
                var actor = player();
                var payload = new PartyHudStatus { name = localName, ready = local };
                if (local)
                {
                    payload.name = Read(actor, "CharacterName") as string ?? "Adventurer";
                    payload.name = new string(payload.name.Where(c => !char.IsControl(c) && c != '<' && c != '>')
                        .Take(48).ToArray());
                    localName = payload.name;
                    // The maximum health is floored at 1 so the fill ratio never divides by zero.
                    // A maximum mana of 0 is allowed, and the fill code checks for it. Example: HP
                    // 130 with MaxHP 100 is clamped to 100.
                    payload.maxHealth = Math.Max(1f, Stat(actor, "MaxHP", true));
                    payload.health = Mathf.Clamp(Stat(actor, "HP"), 0f, payload.maxHealth);
                    payload.maxMana = Math.Max(0f, Stat(actor, "MaxMana", true));
                    payload.mana = Mathf.Clamp(Stat(actor, "Mana"), 0f, payload.maxMana);
                    if (Time.realtimeSinceStartup >= nextPortrait)
                    {
                        nextPortrait = Time.realtimeSinceStartup + 2f;
                        // A capture runs only when the profile texture object changed or nothing
                        // is cached yet. On failure, the next attempt is pushed 10 seconds out and
                        // the error is logged.
                        if (Read(actor, "GetProfilePicture") is Texture profile && profile)
                            if (profile != portraitSource || cachedPortrait is null)
                            {
                                try { cachedPortrait = CapturePortrait(profile); portraitSource = profile; }
                                catch (Exception error) { nextPortrait = Time.realtimeSinceStartup + 10f;
                                    log("PARTY_HUD_PORTRAIT_RETRY " + error.GetBaseException().Message); }
                            }
                    }
                }
                payload.partyClass = PartyClass.Clamp(CosmeticClass?.Invoke() ?? 0);
                // The local row is fed the same payload directly, without a round trip over the
                // network.
                selfMember.status = payload; selfMember.received = Time.realtimeSinceStartup;
                // The body is encoded before any portrait is attached, so portrait changes are
                // tracked separately through lastPortraitSent.
                string body = PayloadCodec.Encode(payload);
                if (body != lastBody || Time.realtimeSinceStartup >= nextHeartbeat ||
                    cachedPortrait != lastPortraitSent)
                {
                    // Each new portrait is attached to one send only. Later heartbeats omit it,
                    // and Receive keeps the texture it already decoded.
                    payload.portrait = cachedPortrait != lastPortraitSent ? cachedPortrait : null;
                    payload.Validate();
                    network.Send(new WireMessage("party-hud", PayloadCodec.Encode(payload)));
                    lastBody = body; lastPortraitSent = cachedPortrait;
                    nextHeartbeat = Time.realtimeSinceStartup + 1f;
                }
            }
            if (!local)
            {
                // When the local player is not ready, every row, including the player's own, is
                // hidden but kept.
                foreach (Member member in members.Values.Concat(new[] { selfMember }))
                    if (member.root) member.root.SetActive(false);
                return;
            }
            if (!template && Time.realtimeSinceStartup >= nextTemplate)
            {
                nextTemplate = Time.realtimeSinceStartup + 2f;
                // The template is the component held in the petUI field of the scene's PartyUI
                // object. The lookup repeats at most every 2 seconds until it succeeds.
                template = Read(Object.FindObjectOfType(partyType), "petUI") as Component;
            }
            if (!template) return;
            int order = 0;
            // The local id comes first, then peers in session order. order counts a slot even for
            // rows still waiting to retry, so the other rows keep their positions.
            foreach (string id in new[] { network.MemberId }.Concat(peers))
            {
                bool self = id == network.MemberId;
                Member member = self ? selfMember : members[id];
                if (!member.root)
                {
                    // After a failed Create, the row is skipped for 10 seconds. The exception is
                    // rethrown to the caller.
                    if (Time.realtimeSinceStartup < member.retryAt) { order++; continue; }
                    try { Create(member, id); }
                    catch { member.retryAt = Time.realtimeSinceStartup + 10f; throw; }
                }
                RectTransform templateRect = (RectTransform)template.transform;
                ((RectTransform)member.root.transform).anchoredPosition = templateRect.anchoredPosition +
                    new Vector2((Math.Max(90f, templateRect.rect.width) + 12f) * ++order, 0f);
                // Rows follow the visibility of the native panel's parent.
                member.root.SetActive(template.transform.parent.gameObject.activeInHierarchy);
                bool sameSpace = self || (SameSpace?.Invoke(id) ?? false);
                // Clicks count only for members in the same space: the left button selects the
                // member and the right button casts on them.
                if (sameSpace && member.root.activeInHierarchy &&
                    RectTransformUtility.RectangleContainsScreenPoint(member.face.rectTransform,
                        Input.mousePosition, member.face.canvas?.worldCamera))
                {
                    if (Input.GetMouseButtonDown(0)) SelectTarget?.Invoke(id);
                    if (Input.GetMouseButtonDown(1)) CastTarget?.Invoke(id);
                }
                // A row is fully shown only if its status is ready, fresher than 3 seconds, in the
                // same space and, for peers, their network frame reports ready. Otherwise it is
                // dimmed to 40 percent.
                bool visible = member.status?.ready == true && Time.realtimeSinceStartup - member.received < 3f &&
                               sameSpace && (self || network.Frame(id).Ready);
                member.group.alpha = visible ? 1f : .4f;
                // Bars fill to at most half. Example: health 50 of 100 gives 0.5 * 0.5 = 0.25.
                member.hp.fillAmount = visible
                    ? .5f * member.status.health / Math.Max(1f, member.status.maxHealth) : 0f;
                member.mana.fillAmount = visible && member.status.maxMana > 0
                    ? .5f * member.status.mana / member.status.maxMana : 0f;
                // The local row reads the live profile picture. Peers use their decoded portrait.
                // Either falls back to the class texture.
                member.face.texture = self
                    ? Read(player(), "GetProfilePicture") as Texture ?? PartyClass.Texture(member.status?.partyClass ?? 0)
                    : member.portrait ? member.portrait : PartyClass.Texture(member.status?.partyClass ?? 0);
                bool selected = SelectedTarget?.Invoke() == id;
                member.portraitGlow.SetActive(selected);
                // Downed state for the local player comes from DownedState; for peers it comes
                // from their network frame. It is shown only on rows that are fully visible.
                bool downed = visible && (self ? DownedState.Active : network.Frame(id).Downed);
                member.downedGlow.SetActive(downed);
                string displayName = member.status?.name ?? "Adventurer";
                // Text and colour are set by reflection, so any label component that has text and
                // color properties works.
                AccessTools.Property(member.label.GetType(), "text").SetValue(member.label, displayName, null);
                AccessTools.Property(member.label.GetType(), "color").SetValue(member.label,
                    PartyClass.NameTint(member.status?.partyClass ?? 0, false), null);
            }
        }

        internal static bool PointerOverPortrait
        {
            get
            {
                // Returns false when there is no instance, no session or no peers, or when neither
                // mouse button is held or released this frame.
                if (!(current is TeammateHud hud) || !hud.network.IsConnected || hud.network.PeerIds.Length == 0 ||
                    !Input.GetMouseButton(0) && !Input.GetMouseButtonUp(0) && !Input.GetMouseButton(1) &&
                    !Input.GetMouseButtonUp(1)) return false;
                // True if the pointer lies over any active row's portrait, the local row included.
                return hud.members.Values.Concat(new[] { hud.selfMember }).Any(m =>
                    m.face && m.root && m.root.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(
                        m.face.rectTransform, Input.mousePosition, m.face.canvas?.worldCamera));
            }
        }

        /// <summary>
        /// Blits the source into a 64x64 temporary render target, reads it back into a readable
        /// texture, then PNG-encodes and base64-encodes it. The finally block restores the previous
        /// active render target and frees both temporaries even when validation throws.
        /// </summary>
        private static string CapturePortrait(Texture source)
        {
            RenderTexture previous = RenderTexture.active;
            RenderTexture temp = RenderTexture.GetTemporary(64, 64, 0, RenderTextureFormat.ARGB32);
            Texture2D readable = null;
            try
            {
                Graphics.Blit(source, temp);
                RenderTexture.active = temp;
                readable = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0, 0, 64, 64), 0, 0);
                readable.Apply();
                byte[] data = readable.EncodeToPNG();
                PartyHudStatus.ValidatePortrait(data);
                return Convert.ToBase64String(data);
            }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(temp); if (readable) Object.Destroy(readable); }
        }

        /// <summary>
        /// Finds the clone's counterpart of a template component. It records sibling indices from
        /// the source up to the template root, then replays them from the clone root in reverse.
        /// Example: child 0 of child 2 records [0, 2] and replays as GetChild(2).GetChild(0). A
        /// null source yields null, and a source outside the template throws.
        /// </summary>
        private Component Mapped(Component source, GameObject clone)
        {
            if (!source) return null;
            List<int> path = new List<int>();
            Transform current = source.transform;
            while (current != template.transform)
            {
                if (!current.parent) throw new InvalidOperationException("Party HUD field outside template");
                path.Add(current.GetSiblingIndex());
                current = current.parent;
            }
            current = clone.transform;
            for (int i = path.Count - 1; i >= 0; i--) current = current.GetChild(path[i]);
            return current.GetComponent(source.GetType());
        }

        private void Create(Member member, string id)
        {
            // No loose runtime assets: the clone receives TextMesh Pro components from
            // the native player list while still disconnected from the native UI tree.
            if (!staging)
            {
                // The staging parent is inactive, so the clone stays inactive in the hierarchy.
                // Its scripts therefore do not wake before they are stripped below.
                staging = new GameObject("Fate.PartyHud.Staging", typeof(RectTransform));
                staging.SetActive(false);
                staging.transform.SetParent(template.transform.parent, false);
            }
            GameObject clone = Object.Instantiate(template.gameObject, staging.transform, false);
            clone.name = "Fate.TeammateHud";
            try
            {
                // Each field is read from the template and mapped to the same position in the
                // clone.
                member.hp = Mapped(Read(template, "hpMeter") as Component, clone) as Image;
                member.mana = Mapped(Read(template, "manaMeter") as Component, clone) as Image;
                member.face = Mapped(Read(template, "profilePictureImage") as Component, clone) as RawImage;
                member.label = Mapped(Read(template, "nameText") as Component, clone);
                // All four parts are required. A missing part aborts creation, and the catch below
                // destroys the clone.
                if (!member.hp || !member.mana || !member.face || !member.label)
                    throw new InvalidOperationException("Native party HUD fields missing");
                member.hp.sprite = Read(template, "hpRedSprite") as Sprite;
                member.mana.gameObject.SetActive(true);
                member.mana.enabled = true;
                // Switches the clone's counterpart of a template field, given either as a
                // GameObject or as a Component. Absent fields are skipped.
                void Hide(string field, bool active)
                {
                    object value = Read(template, field);
                    GameObject source = value as GameObject ?? (value as Component)?.gameObject;
                    if (!source) return;
                    Component mapped = Mapped(source.transform, clone);
                    if (mapped) mapped.gameObject.SetActive(active);
                }
                foreach (string field in new[] { "potionImageGO", "lootImageGO", "consoleButtonsParent",
                             "controllerButtonFeedbackImage", "keyboardMouseHomeButton",
                             "controllerSendHomeButton", "inTownParent", "controllerFrame" }) Hide(field, false);
                Hide("keyboardMouseFrame", true); Hide("notInTownParent", true);
                // The native clone still carries member/global scripts and animators.
                // Once scene-relative references are disposed those scripts must not Update.
                foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // UnityEngine.UI and TMPro components stay, except Selectables. All other
                    // MonoBehaviours are destroyed immediately, so they are gone before
                    // activation.
                    string ns = behaviour.GetType().Namespace ?? "";
                    if (!(behaviour is Selectable) && (ns.StartsWith("UnityEngine.UI", StringComparison.Ordinal) ||
                        ns.StartsWith("TMPro", StringComparison.Ordinal))) continue;
                    Object.DestroyImmediate(behaviour);
                }
                foreach (Animator animator in clone.GetComponentsInChildren<Animator>(true)) Object.DestroyImmediate(animator);
                foreach (Animation animation in clone.GetComponentsInChildren<Animation>(true)) Object.DestroyImmediate(animation);
                // Every graphic stops catching raycasts. Only the face is re-enabled further down,
                // so the portrait is the sole hit area.
                foreach (Graphic graphic in clone.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
                // ignoreLayout keeps any parent layout group from moving the row; Tick positions
                // it through anchoredPosition.
                LayoutElement layout = clone.GetComponent<LayoutElement>() ?? clone.AddComponent<LayoutElement>();
                layout.ignoreLayout = true;
                member.group = clone.GetComponent<CanvasGroup>() ?? clone.AddComponent<CanvasGroup>();
                member.group.blocksRaycasts = true; member.group.interactable = true;
                member.face.raycastTarget = true;
                // A bare Button with no transition and no navigation. Tick itself handles the
                // clicks by polling Input.
                Button clickTarget = member.face.gameObject.AddComponent<Button>();
                clickTarget.targetGraphic = member.face;
                clickTarget.transition = Selectable.Transition.None;
                clickTarget.navigation = new Navigation { mode = Navigation.Mode.None };
                // The downed glow uses a wider margin (52) than the selection glow (20), so both
                // rings can show at once.
                member.downedGlow = CreateSelectionGlow(member.face.rectTransform, 52);
                member.downedGlow.GetComponent<Image>().color = DownedState.ReviveColour;
                member.portraitGlow = CreateSelectionGlow(member.face.rectTransform, 20);
                member.portraitGlow.GetComponent<Image>().color = new Color(1f, 1f, .02f);
                // The row is moved out of staging into the native panel's parent only after
                // stripping. member.root is set last, so a failure leaves it unset and Tick
                // retries.
                clone.transform.SetParent(template.transform.parent, false);
                clone.SetActive(true);
                member.root = clone;
                log("PARTY_HUD_ROW_CREATED native-art=true read-only=true");
            }
            catch { Object.Destroy(clone); throw; }
        }

        /// <summary>
        /// A shared ring sprite, built once on first use and reused by every glow.
        /// </summary>
        private static Sprite selectionGlow;

        private static GameObject CreateSelectionGlow(RectTransform target, float margin)
        {
            if (!selectionGlow)
            {
                const int size = 128;
                Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                    { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                Color[] pixels = new Color[size * size];
                for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
                {
                    // p is the distance from the centre as a fraction of the half-size, offset by
                    // 0.73 and scaled by 0.13. Alpha peaks at 0.85 on radius 0.73. At radius 0.86,
                    // p = 1 and alpha ≈ 0.31. Near the centre, alpha is effectively 0.
                    float p = ((new Vector2(x + .5f - size / 2f, y + .5f - size / 2f) / (size / 2f)).magnitude - .73f) / .13f;
                    pixels[y * size + x] = new Color(1, 1, 1, Mathf.Exp(-p * p) * .85f);
                }
                texture.SetPixels(pixels);
                texture.Apply();
                selectionGlow = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f));
            }
            // The glow copies the target's anchors, pivot, position, rotation and scale, grows by
            // margin on each axis and is added as last sibling so it draws over the face. It
            // starts hidden.
            GameObject glow = new GameObject("Selected player glow", typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)glow.transform;
            rect.SetParent(target.parent, false);
            rect.SetAsLastSibling();
            rect.anchorMin = target.anchorMin; rect.anchorMax = target.anchorMax; rect.pivot = target.pivot;
            rect.anchoredPosition = target.anchoredPosition; rect.sizeDelta = target.sizeDelta + Vector2.one * margin;
            rect.localRotation = target.localRotation; rect.localScale = target.localScale;
            Image image = glow.GetComponent<Image>();
            image.sprite = selectionGlow;
            image.raycastTarget = false;
            glow.SetActive(false);
            return glow;
        }

        private static void Dispose(Member member)
        {
            if (member.root) Object.Destroy(member.root);
            if (member.portrait) Object.Destroy(member.portrait);
        }

        private void Clear()
        {
            // Returns at once when already cleared, so per-frame calls while disconnected do
            // nothing.
            if (members.Count == 0 && lastPeers is null) return;
            foreach (Member member in members.Values) Dispose(member);
            members.Clear();
            // Only the local row's root is destroyed, because its portrait field is never set. The
            // template is dropped so that Tick looks it up again.
            if (selfMember.root) Object.Destroy(selfMember.root);
            selfMember.root = null; selfMember.status = null;
            if (staging) Object.Destroy(staging);
            template = null; staging = null; lastPeers = null; lastBody = null; lastPortraitSent = null;
            portraitSource = null; cachedPortrait = null;
        }

        /// <summary>
        /// State for one row: the last status with its receive time, the decoded portrait and its
        /// source string, and the cloned UI parts.
        /// </summary>
        private sealed class Member
        {
            internal PartyHudStatus status;
            internal float received;
            internal Texture2D portrait;
            internal string portraitData;
            internal GameObject root;
            internal Image hp;
            internal Image mana;
            internal RawImage face;
            internal Component label;
            internal CanvasGroup group;
            internal float retryAt;
            internal GameObject portraitGlow;
            internal GameObject downedGlow;
        }
    }
}

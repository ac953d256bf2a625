/*
 * Holds each party member's quest roster, applies quest status and portal checks, and draws
 * teammates' quests into the game's quest screen. PartyQuestRegistry accepts whole rosters per
 * owner, validated and ordered by revision, and exposes them flattened through All and Floor.
 * QuestProgressRules and the registry's static helpers decide status merges, labels and assist XP.
 * PartyQuestJournal is polled through Tick with a quest array and formatting callbacks. It finds
 * the native quest screen, builds its own panel over the realm image once, rebuilds rows only when
 * a signature of the visible data changes, and restores the image on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FateDiagnostics
{
    /// <summary>
    /// Public fields give a plain serializable shape. Replace enforces the ranges, for example a
    /// token of exactly 64 characters, realm 0 to 20 and status 1 to 4.
    /// </summary>
    [Serializable]
    internal sealed class PartyQuest
    {
        public string owner, token, save, name, objective; public int realm, depth, id, type, status, count, xp;
        public bool story, sharedReward;
    }
    [Serializable]
    internal sealed class QuestRoster { public string owner; public int campaign; public long revision; public PartyQuest[] quests; }
    [Serializable]
    internal sealed class QuestProgress
    {
        public string owner, token; public int count, status, realm, depth;
    }
    [Serializable]
    internal sealed class QuestCredit
    {
        public string owner, recipient, token, key, state; public int amount, baseXp; public ulong before, after;
    }
    [Serializable]
    internal sealed class QuestEpoch { public string key, epoch; public bool active; }
    [Serializable]
    internal sealed class QuestActivation { public string owner, token, ticket; public int realm, depth; }
    [Serializable]
    internal sealed class QuestReward
    {
        public string group, token, recipient, item, state;
    }
    internal sealed class PartyQuestRegistry
    {
        /// <summary>
        /// Four members with four quests each give a TotalCapacity of 16. SideCapacity caps
        /// non-story quests across the whole party at 12, and Replace counts against it.
        /// </summary>
        internal const int Members = 4, QuestsPerMember = 4, SideCapacity = 12, TotalCapacity = Members * QuestsPerMember;
        /// <summary>
        /// Flattens every stored roster lazily, so each enumeration sees the rosters as they are at
        /// that moment.
        /// </summary>
        internal IEnumerable<PartyQuest> All
        {
            get { return rosters.Values.SelectMany(r => r.quests); }
        }
        /// <summary>
        /// Validates a full roster and stores it in place of the owner's previous one. Malformed
        /// input throws IOException. A well-formed roster whose revision is not newer returns false
        /// and changes nothing, so replayed or reordered rosters are ignored. Every check runs
        /// before the revision comparison, so a stale roster can still throw.
        /// </summary>
        internal bool Replace(QuestRoster roster)
        {
            if (roster == null || string.IsNullOrEmpty(roster.owner) || roster.owner.Length > 128 ||
                roster.revision < 1 || roster.quests == null || roster.quests.Length > 64)
                throw new System.IO.IOException("Invalid party quest roster");
            // A new owner is refused once four rosters are held, while an owner already present
            // may always resend.
            if (!rosters.ContainsKey(roster.owner) && rosters.Count >= Members)
                throw new System.IO.IOException("Party member capacity exceeded");
            // Each entry must belong to the roster's owner and carry a 64-character token that is
            // unique within the roster. A duplicate token makes the Distinct count smaller than
            // the array length.
            if (roster.quests.Any(q => q == null || q.owner != roster.owner || q.token == null ||
                    q.token.Length != 64 || q.save == null || q.save.Length > 128 * 1024 ||
                    q.depth < 0 || q.depth > 100000 || q.realm < 0 || q.realm > 20 || q.type < 0 ||
                    q.type > 14 || q.status < 1 || q.status > 4 ||
                    q.xp < 0 || q.xp > 100000000) ||
                roster.quests.Select(q => q.token).Distinct().Count() != roster.quests.Length)
                throw new System.IO.IOException("Invalid owner quest entry");
            // The owner's old roster is left out of the sum, so a resend replaces its side quests
            // rather than adding to them. For example, 9 side quests elsewhere plus 4 here makes
            // 13, which is over 12 and throws.
            if (rosters.Values.Where(r => r.owner != roster.owner).Sum(r => r.quests.Count(q => !q.story)) +
                roster.quests.Count(q => !q.story) > SideCapacity)
                throw new System.IO.IOException("Party side quest capacity exceeded");
            QuestRoster current;
            // An equal revision also returns false, so only a strictly higher revision replaces
            // the stored roster.
            if (rosters.TryGetValue(roster.owner, out current) && current.revision >= roster.revision) return false;
            rosters[roster.owner] = roster; return true;
        }
        internal IEnumerable<PartyQuest> Floor(int realm, int depth)
        {
            // Statuses 3 and 4 are terminal in QuestProgressRules, so only open quests on exactly
            // this realm and depth are returned.
            return All.Where(q => q.realm == realm && q.depth == depth && q.status < 3);
        }
        /// <summary>
        /// Dictionary.Remove throws on a null key, so a null owner is ignored instead.
        /// </summary>
        internal void Remove(string owner) { if (owner != null) rosters.Remove(owner); }
        internal void Clear() { rosters.Clear(); }
        internal static bool RequiresOwnedItem(int type)
        {
            return type == 2 || type == 3 || type == 5 || type == 14;
        }
        /// <summary>
        /// Returns true only when both quests exist and the source type needs no owned item and is
        /// not 10. Name, the 64-character objective, realm, depth and type must all match, and
        /// names compare ordinally, so case matters.
        /// </summary>
        internal static bool SameObjective(PartyQuest source, PartyQuest other)
        {
            return source != null && other != null && !RequiresOwnedItem(source.type) && !string.IsNullOrEmpty(source.name) &&
                string.Equals(source.name, other.name, StringComparison.Ordinal) &&
                source.objective != null && source.objective.Length == 64 && source.objective == other.objective && source.realm == other.realm &&
                source.depth == other.depth && source.type == other.type && source.type != 10;
        }
        /// <summary>
        /// Returns three quarters of the reward, truncated: 1000 gives 750 and 5 gives 3 (15 / 4).
        /// A reward out of range throws instead of being clamped.
        /// </summary>
        internal static int AssistXp(int reward)
        {
            if (reward < 0 || reward > 100000000) throw new System.IO.IOException("Invalid quest XP");
            return (int)((long)reward * 3 / 4);
        }
        /// <summary>
        /// Keyed by owner. The values are the roster objects that were passed to Replace.
        /// </summary>
        readonly Dictionary<string, QuestRoster> rosters = new Dictionary<string, QuestRoster>();
    }
    internal static class QuestProgressRules
    {
        internal static bool Terminal(int status)
        {
            return status >= 3;
        }
        /// <summary>
        /// Merges a reported status into the current one. An inventory-driven report, or a report
        /// of 3, is taken as reported. Otherwise a current status of 3 or 4 is kept, and any other
        /// status only moves forward. For example, current 2 with reported 1 stays 2, current 4
        /// with reported 2 stays 4, and reported 3 replaces even 4.
        /// </summary>
        internal static int ShadowStatus(int current, int reported, bool inventory)
        {
            if (inventory || reported == 3) return reported;
            if (current == 3 || current == 4) return current;
            return Math.Max(current, reported);
        }
        internal static string StatusLabel(int status, int remaining)
        {
            if (status == 4) return "Ready to turn in";
            if (status == 3) return "Failed";
            // A remaining count of 0 or below shows no number, while 3 shows 3 remaining.
            return remaining <= 0 ? "In progress" : remaining + " remaining";
        }
    }
    [Serializable]
    internal sealed class PortalPacket
    {
        public int campaign, town, realm, depth;
        public float x, y, z;
        public string id;
    }
    internal static class PortalValidation
    {
        /// <summary>
        /// Rejects null, an id that is not a 32-digit hex GUID without dashes, a realm or town
        /// outside 0 to 20, and a depth outside 1 to 100000. It also rejects any coordinate that is
        /// NaN, infinite or beyond 100000 in magnitude.
        /// </summary>
        internal static bool Valid(PortalPacket packet)
        {
            if (packet == null ||
                !Guid.TryParseExact(packet.id, "N", out var _) || packet.realm < 0 ||
                packet.realm > 20 || packet.town < 0 ||
                packet.town > 20 || packet.depth < 1 ||
                packet.depth > 100000)
                return false;
            foreach (var value in new[] { packet.x, packet.y, packet.z })
                if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 100000f)
                    return false;
            return true;
        }
    }
    internal sealed class PartyQuestJournal : IDisposable
    {
        /// <summary>
        /// screen and root are Unity objects, so the bool checks in Tick also catch destroyed ones.
        /// nextFind throttles the search, signature caches the last built state, and selected holds
        /// the token whose details are shown.
        /// </summary>
        Component screen; Image illustration; bool originalEnabled; GameObject root;
        RectTransform content; TextMeshProUGUI details, empty; Button[] buttons = Array.Empty<Button>();
        NativeUiTheme theme; string signature, selected; float nextFind;
        static GameObject Node(string name, Transform parent)
        {
            var item = new GameObject(name, typeof(RectTransform));
            item.transform.SetParent(parent, false); return item;
        }
        /// <summary>
        /// Anchors the rect between min and max with a top pivot. The four insets pull the edges
        /// inward, which is why right and top are negated into offsetMax.
        /// </summary>
        static void Region(RectTransform rect, Vector2 min, Vector2 max,
            float left = 0, float bottom = 0, float right = 0, float top = 0)
        {
            rect.anchorMin = min; rect.anchorMax = max; rect.pivot = new Vector2(.5f, 1f);
            rect.offsetMin = new Vector2(left, bottom); rect.offsetMax = new Vector2(-right, -top);
        }
        TextMeshProUGUI Label(Transform parent, string value, int size, Color color)
        {
            var text = Node("Text", parent).AddComponent<TextMeshProUGUI>();
            theme.StyleText(text); text.text = value; text.fontSize = size; text.color = color;
            text.textWrappingMode = TextWrappingModes.Normal; return text;
        }
        /// <summary>
        /// Call this every frame with the party's quests and callbacks for owner name, description,
        /// title and colour. Until the native screen and the built panel both exist, it searches at
        /// most once per second. After that it hides the realm image and rebuilds the list only
        /// when the signature differs.
        /// </summary>
        internal void Tick(PartyQuest[] quests, Func<PartyQuest, string> name,
            Func<PartyQuest, string> description, Func<PartyQuest, string> title,
            Func<PartyQuest, Color> color)
        {
            if (!screen || !root)
            {
                // Unscaled time keeps the one-second throttle advancing while the time scale is
                // paused or slowed.
                if (Time.unscaledTime < nextFind) return; nextFind = Time.unscaledTime + 1f;
                var type = NativeTypes.Get("Tableflip.QuestUI");
                // FindObjectsOfTypeAll also returns assets and prefabs, so requiring a valid scene
                // keeps only an instance loaded in a scene.
                screen = Resources.FindObjectsOfTypeAll(type).OfType<Component>()
                    .FirstOrDefault(c => c && c.gameObject.scene.IsValid());
                if (!screen) return;
                illustration = NativeMember.Read(screen, "realmImage") as Image;
                // Build runs only once both the screen and its realm image are found.
                if (!illustration) return; Build();
            }
            if (!screen.gameObject.activeInHierarchy) return;
            // The image is disabled on every pass, not only in Build, so it stays hidden while the
            // panel is shown.
            illustration.enabled = false;
            var realm = Convert.ToInt32(NativeMember.Read(screen, "activeRealm"));
            // Statuses outside 1 to 4 are dropped. Sorting by owner name, then depth, then quest
            // name, all ordinal, also fixes the column order, because GroupBy keeps the order of
            // first appearance.
            var shown = quests.Where(q => q.realm == realm &&
                    q.status >= 1 && q.status <= 4)
                .OrderBy(name, StringComparer.Ordinal).ThenBy(q => q.depth)
                .ThenBy(q => q.name, StringComparer.Ordinal).ToArray();
            // The signature covers every value the rows display. A change in count, status or any
            // callback output forces a rebuild, while an identical frame returns early.
            var next = realm + "|" + string.Join("|", shown.Select(q => q.token + ":" + q.status + ":" + q.count + ":" + q.depth + ":" + q.story + ":" + name(q) + ":" + title(q) + ":" + color(q)));
            if (next == signature) return;
            signature = next;
            // Object.Destroy takes effect at the end of the frame, so the old rows are gone by the
            // next render.
            foreach (Transform item in content) UnityEngine.Object.Destroy(item.gameObject);
            var groups = shown.GroupBy(q => q.owner).ToArray();
            // The height fits the longest column but is never less than four rows. A column of 6
            // gives 32 + 6 * 52 = 344.
            var maxRows = Math.Max(4, groups.Select(g => g.Count()).DefaultIfEmpty(0).Max());
            buttons = new Button[shown.Length]; content.sizeDelta = new Vector2(0, 32 + maxRows * 52);
            empty.gameObject.SetActive(shown.Length == 0);
            // Keeps the selection if its quest is still shown. Otherwise it selects the first
            // quest, or null when nothing is shown.
            if (!shown.Any(q => q.token == selected)) selected = shown.FirstOrDefault()?.token;
            var button = 0;
            for (var index = 0; index < groups.Length; index++)
            {
                // Each owner column spans a third of the width, so the second column runs from 1/3
                // to 2/3.
                var left = index / 3f; var right = (index + 1) / 3f;
                var header = groups[index].First(); var heading = Label(content, name(header), 17, color(header));
                heading.alignment = TextAlignmentOptions.Center;
                // The heading is pinned to the top 28 units of its column with 4-unit side insets.
                Region(heading.rectTransform, new Vector2(left, 1), new Vector2(right, 1), 4, -28, 4, 0);
                heading.textWrappingMode = TextWrappingModes.NoWrap; heading.overflowMode = TextOverflowModes.Ellipsis;
                // Within a column, main quests come first, then quests are ordered by depth and
                // then by title.
                var row = 0; foreach (var quest in groups[index].OrderByDescending(q => q.story).ThenBy(q => q.depth)
                    .ThenBy(title, StringComparer.Ordinal))
                {
                    var item = Node("Quest", content); const float gap = 8, gutter = 4, inset = 9;
                    // Rows are 48 high on a 52 pitch below the 32-unit heading. Row 0 spans 32 to
                    // 80 from the top, and row 1 spans 84 to 132.
                    Region((RectTransform)item.transform, new Vector2(left, 1), new Vector2(right, 1), gutter,
                        -(32 + row * 52 + 48), gutter, 32 + row * 52); row++;
                    var entry = item.AddComponent<Button>(); entry.targetGraphic = item.AddComponent<Image>();
                    var sideQuests = NativeMember.Read(screen, "sideQuests") as Array;
                    // Copies the look of the first native side quest button when the screen has
                    // one, and passes null otherwise.
                    theme.StyleQuestButton(entry, sideQuests?.Length > 0 ? sideQuests.GetValue(0) as Component : null);
                    var kind = Label(item.transform, (quest.story ? "Main" : "Side") + " · Floor " + quest.depth, 15, NativeUiTheme.Text);
                    kind.textWrappingMode = TextWrappingModes.NoWrap; kind.overflowMode = TextOverflowModes.Ellipsis;
                    // kind fills the upper half and label the lower half, each set back by inset
                    // and by half the gap from the centre line.
                    Region(kind.rectTransform, new Vector2(0, .5f), Vector2.one, inset, 0, inset, gap / 2);
                    var label = Label(item.transform, title(quest), 15, NativeUiTheme.Text);
                    label.textWrappingMode = TextWrappingModes.NoWrap; label.overflowMode = TextOverflowModes.Ellipsis;
                    Region(label.rectTransform, Vector2.zero, new Vector2(1, .5f), inset, gap / 2, inset, 0);
                    // Each foreach iteration captures its own quest, so every button selects and
                    // shows the quest it was built for.
                    entry.onClick.AddListener(() => { selected = quest.token; Show(quest, name, description); });
                    // The selected quest's details are written during the build, so the panel is
                    // filled without a click.
                    buttons[button++] = entry; if (selected == quest.token) Show(quest, name, description);
                }
            }
            // With nothing shown, this replaces any details left over from a previous build.
            if (shown.Length == 0) details.text =
                "Your own quests remain on the right. Teammates' quests for this realm appear here when they join.";
        }
        void Show(PartyQuest quest, Func<PartyQuest, string> name, Func<PartyQuest, string> description)
        {
            details.text = name(quest) + " · " + QuestProgressRules.StatusLabel(quest.status, quest.count) +
                "\n\n" + description(quest) + "\n\nOnly the quest owner can cancel or turn in this quest.";
        }
        void Build()
        {
            // Saves the image's enabled state so that Dispose can restore it.
            theme = new NativeUiTheme(); originalEnabled = illustration.enabled;
            // root takes the realm image's rect and becomes its next sibling, so it draws over the
            // same area.
            root = Node("FateCoop.TeammateQuests", illustration.transform.parent);
            var target = (RectTransform)root.transform; var source = illustration.rectTransform;
            target.anchorMin = source.anchorMin; target.anchorMax = source.anchorMax;
            target.pivot = source.pivot; target.anchoredPosition = source.anchoredPosition;
            target.sizeDelta = source.sizeDelta; target.localScale = source.localScale;
            root.transform.SetSiblingIndex(illustration.transform.GetSiblingIndex() + 1);
            theme.StylePanel(root.AddComponent<Image>());
            var title = Label(root.transform, "TEAMMATE QUESTS", 23, NativeUiTheme.Gold);
            title.alignment = TextAlignmentOptions.Center;
            Region(title.rectTransform, new Vector2(0, .91f), Vector2.one, 14, 0, 14, 14);
            var viewport = Node("QuestList", root.transform);
            // Rows scroll vertically inside a band between 38% and 78% of the panel height, and
            // RectMask2D clips rows outside it.
            Region((RectTransform)viewport.transform, new Vector2(0, .38f), new Vector2(1, .78f), 20, 4, 20, 4);
            viewport.AddComponent<RectMask2D>();
            viewport.AddComponent<Image>().color = new Color(0, 0, 0, .15f);
            // Content is top-anchored and full-width, and Tick sets its height from the row count.
            content = (RectTransform)Node("Content", viewport.transform).transform;
            content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one;
            content.pivot = new Vector2(.5f, 1); content.anchoredPosition = Vector2.zero;
            var scroll = viewport.AddComponent<ScrollRect>();
            scroll.viewport = (RectTransform)viewport.transform; scroll.content = content;
            scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 32;
            empty = Label(root.transform, "No teammate quests in this realm", 18, NativeUiTheme.Muted);
            Region(empty.rectTransform, new Vector2(0, .6f), new Vector2(1, .8f), 28, 0, 28, 0);
            details = Label(root.transform, "", 18, NativeUiTheme.Text);
            details.overflowMode = TextOverflowModes.Ellipsis;
            Region(details.rectTransform, Vector2.zero, new Vector2(1, .36f), 28, 24, 28, 8);
            // Clearing the signature makes the next Tick skip its early return and build the rows.
            illustration.enabled = false; signature = null;
        }
        /// <summary>
        /// Restores the image's original state and destroys the panel. Clearing screen makes a
        /// later Tick search again and rebuild.
        /// </summary>
        public void Dispose()
        {
            if (illustration) illustration.enabled = originalEnabled;
            if (root) UnityEngine.Object.Destroy(root);
            root = null; screen = null;
        }
    }
}

/*
 * Borrows the look of the game's own UI so that newly built UI elements match it. The constructor
 * scans once for a text element, a button and a large sprite panel, and caches them. Each Style
 * method reads those cached samples and uses a fixed dark color when a sample was not found. While
 * scanning, anything under a transform whose name starts with "FateCoop." is skipped, so the
 * module's own UI is never taken as a style source.
 */
using System;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FateDiagnostics;

internal sealed class NativeUiTheme
{
    internal static readonly Color Gold = new(0.84f, 0.64f, 0.36f);
    internal static readonly Color Text = new(0.91f, 0.87f, 0.79f);
    internal static readonly Color Muted = new(0.69f, 0.62f, 0.51f);
    /// <summary>
    /// Any of these samples may stay null after construction, and every Style method tests it
    /// before use.
    /// </summary>
    private readonly TextMeshProUGUI? text;
    private readonly Button? button;
    private readonly Image? panel;

    internal NativeUiTheme()
    {
        // FindObjectsOfTypeAll also returns inactive objects, so the quest screen can be sampled
        // while hidden. The type is matched by its full name string, with no compile-time
        // reference to it.
        var quest = Resources.FindObjectsOfTypeAll<Component>().FirstOrDefault(c => c && c.GetType().FullName == "Tableflip.QuestUI");
        text = NativeMember.Read(quest, "descriptionText") as TextMeshProUGUI;
        // If there is no quest screen, or its member is not a TextMeshProUGUI, the first loaded
        // text that has a font and is not ours is used instead.
        if (!text)
            text = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().FirstOrDefault(t => t && t.font && !Ours(t.transform));
        // Only buttons whose target graphic is an Image with a sprite qualify. A name containing
        // "resume" scores 3 and one containing "cancel" scores 2. The sort is stable, so ties keep
        // scan order and the first candidate of the highest score wins.
        button = Resources.FindObjectsOfTypeAll<Button>().Where(b => b && !Ours(b.transform) && b.targetGraphic is Image image && image.sprite)
            .OrderByDescending(b => b.name.IndexOf("resume", StringComparison.OrdinalIgnoreCase) >= 0 ? 3 :
                b.name.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 0)
            .FirstOrDefault();
        if (quest)
        {
            var reference = NativeMember.Read(quest, "descriptionText") as Component;
            // Walks upward from the description text's parent and stops before reaching the quest
            // screen's own parent. It keeps the first backing Image large enough to be a panel
            // rather than a small widget.
            for (var parent = reference ? reference.transform.parent : null;
                 parent && parent != quest.transform.parent; parent = parent.parent)
            {
                var backing = parent.GetComponent<Image>();
                if (backing && backing.sprite && backing.rectTransform.rect.width > 300f
                    && backing.rectTransform.rect.height > 250f)
                {
                    panel = backing;
                    break;
                }
            }
        }
        // Used only when the ancestor walk found nothing. It applies the same 300 by 250 size
        // floor, plus a name containing "background".
        panel ??= Resources.FindObjectsOfTypeAll<Image>().FirstOrDefault(i =>
            i && i.sprite && !Ours(i.transform) && i.name.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0 &&
            i.rectTransform.rect.width > 300f && i.rectTransform.rect.height > 250f);
    }

    /// <summary>
    /// Returns true if the transform or any of its ancestors has a name with the prefix. A null
    /// transform returns false.
    /// </summary>
    private static bool Ours(Transform? t)
    {
        while (t)
        {
            if (t.name.StartsWith("FateCoop.", StringComparison.Ordinal)) return true;
            t = t.parent;
        }
        return false;
    }

    /// <summary>
    /// Font and shared material change only when a sampled font exists. Color, plain-text mode and
    /// click pass-through are always applied, so markup in target strings is shown literally.
    /// </summary>
    internal void StyleText(TextMeshProUGUI target)
    {
        if (text && text.font)
        {
            target.font = text.font;
            target.fontSharedMaterial = text.fontSharedMaterial;
        }
        target.color = Text;
        target.richText = false;
        target.raycastTarget = false;
    }

    internal void StylePanel(Image target)
    {
        // Every call adds another backing child, so styling the same panel twice stacks two
        // backings.
        var backing = new GameObject("PanelBacking", typeof(RectTransform), typeof(Image));
        backing.transform.SetParent(target.transform, false);
        // UI draws children in sibling order, so being first puts this dark inset behind the
        // panel's existing content but over the panel's own sprite.
        backing.transform.SetAsFirstSibling();
        var backingRect = (RectTransform)backing.transform;
        backingRect.anchorMin = Vector2.zero;
        backingRect.anchorMax = Vector2.one;
        // Stretches to the parent minus an 8-unit margin on each side, which leaves the copied
        // frame's border visible around the dark fill.
        backingRect.offsetMin = new(8, 8);
        backingRect.offsetMax = new(-8, -8);
        var backingImage = backing.GetComponent<Image>();
        backingImage.color = new(0.105f, 0.077f, 0.059f, 0.98f);
        backingImage.raycastTarget = false;
        if (panel) CopyImage(panel, target);
        else target.color = new(0.12f, 0.09f, 0.07f, 0.98f);
        target.preserveAspect = false;
        // Keeping the panel a raycast target stops clicks from reaching whatever lies behind it.
        target.raycastTarget = true;
    }

    internal void StyleButton(Button target, bool primary = false)
    {
        // The cast requires the target's graphic to be an Image; any other graphic throws.
        var image = (Image)target.targetGraphic;
        if (button)
        {
            CopyImage((Image)button.targetGraphic, image);
            target.transition = button.transition;
            target.colors = button.colors;
            target.spriteState = button.spriteState;
            // A primary button shows the sampled highlighted sprite as its resting sprite, which
            // sets it apart from its siblings.
            if (primary && button.spriteState.highlightedSprite) image.sprite = button.spriteState.highlightedSprite;
            // Ornament children of the sampled button are rebuilt under the target; its text and
            // nested selectables are filtered out in CopyDecoration.
            foreach (Transform child in button.transform) CopyDecoration(child, target.transform);
        }
        else image.color = new(0.2f, 0.15f, 0.1f);
        image.preserveAspect = false;
        image.raycastTarget = true;
    }

    internal void StyleQuestButton(Button target, Component entry)
    {
        var source = NativeMember.Read(entry, "questButton") as Button;
        // Falls back to generic button styling when the entry has no readable quest button or that
        // button's graphic is not an Image. No decorations are copied on either path.
        if (source is not { targetGraphic: Image sourceImage })
        {
            StyleButton(target);
            return;
        }
        // Preserve the selector's own ornamented frame, selected/disabled states,
        // and hover behavior. Only the label and click action are ours.
        var targetImage = (Image)target.targetGraphic;
        CopyImage(sourceImage, targetImage);
        targetImage.preserveAspect = false;
        targetImage.raycastTarget = true;
        target.transition = source.transition;
        target.colors = source.colors;
        target.spriteState = source.spriteState;
    }

    private static void CopyDecoration(Transform source, Transform parent)
    {
        // Text, buttons and other selectables are skipped, so only inert artwork is copied and the
        // target gains no second label or click handler.
        if (source is not RectTransform sourceRect || source.GetComponent<TMP_Text>() ||
            source.GetComponent<Button>() || source.GetComponent<Selectable>()) return;
        // Skip gamepad-navigation graphics. Real ornaments may be a leaf or a
        // small backing inside a parent, so either artwork or children is required.
        if (source.name.IndexOf("select", StringComparison.OrdinalIgnoreCase) >= 0 ||
            source.name.IndexOf("arrow", StringComparison.OrdinalIgnoreCase) >= 0) return;
        var image = source.GetComponent<Image>();
        // An object with neither an image nor children would produce an empty copy, so it is
        // dropped.
        if (!image && source.childCount == 0) return;
        var copy = new GameObject("Decoration", typeof(RectTransform));
        copy.transform.SetParent(parent, false);
        var rect = (RectTransform)copy.transform;
        var sourceParent = source.parent as RectTransform;
        var worldCorners = new Vector3[4];
        // Copy each ornament's measured footprint into the target's own 0..1
        // anchor space.
        sourceRect.GetWorldCorners(worldCorners);
        // The world corners are converted into the source parent's local space and normalized into
        // anchors. For example, with a parent xMin of -100 and a width of 200, a corner at x = -50
        // gives an anchor of 0.25. The size test avoids dividing by zero.
        if (sourceParent && sourceParent.rect.width > 0f && sourceParent.rect.height > 0f)
        {
            var a = sourceParent.InverseTransformPoint(worldCorners[0]);
            var b = sourceParent.InverseTransformPoint(worldCorners[2]);
            var parentRect = sourceParent.rect;
            rect.anchorMin = new(
                (a.x - parentRect.xMin) / parentRect.width,
                (a.y - parentRect.yMin) / parentRect.height);
            rect.anchorMax = new(
                (b.x - parentRect.xMin) / parentRect.width,
                (b.y - parentRect.yMin) / parentRect.height);
            // Zero offsets make the copy fill exactly its anchor box, so the ornament scales with
            // the target instead of keeping the source's pixel size.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
        else
        {
            // If there is no measurable parent, the copy stretches over the whole target.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
        if (image)
        {
            var copyImage = copy.AddComponent<Image>();
            CopyImage(image, copyImage);
            copyImage.preserveAspect = false;
            copyImage.raycastTarget = false;
        }
        // The source's own active flag is mirrored, so ornaments that start hidden stay hidden.
        copy.SetActive(source.gameObject.activeSelf);
        // Each child is mapped against its own source parent and placed under this copy, which
        // covers the same relative box, so nested ornaments keep their layout.
        foreach (Transform child in source) CopyDecoration(child, copy.transform);
    }

    /// <summary>
    /// Copies only sprite, slicing type, tint, aspect, fill-center and pixels-per-unit settings;
    /// material and raycast settings are left as they are, and callers set aspect and raycast
    /// afterwards.
    /// </summary>
    internal static void CopyImage(Image source, Image target)
    {
        target.sprite = source.sprite;
        target.type = source.type;
        target.color = source.color;
        target.preserveAspect = source.preserveAspect;
        target.fillCenter = source.fillCenter;
        target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
    }
}

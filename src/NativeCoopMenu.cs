/*
 * Builds a co-op panel with Unity UI and TextMesh Pro and keeps it in step with the session state.
 * Tick builds the panel lazily: an overlay canvas, a dimming shade, a parchment sheet and
 * fixed-position controls. Member rows are added as the party grows. Each open Tick copies one
 * CoopMenuState into texts, tints, captions and interactable flags, and button clicks go to
 * CoopMenuActions. The open flag survives a missing or hidden canvas, and Dispose only destroys
 * it, so the next open Tick rebuilds it.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FateDiagnostics;

/// <summary>
/// The co-op panel that F8 opens: a parchment sheet on its own overlay canvas, built when first
/// shown and refreshed from each CoopMenuState. Every control calls its CoopMenuActions delegate.
/// </summary>
internal sealed class NativeCoopMenu : IDisposable
{
    /// <summary>
    /// Ink is for main text, Faded for captions and secondary lines, and Alert for the error line.
    /// </summary>
    static readonly Color Ink = new(.24f, .16f, .09f), Faded = new(.45f, .34f, .22f), Alert = new(.62f, .12f, .08f);
    /// <summary>
    /// Static, so the generated sprite is reused by every rebuilt panel and is made again only if
    /// it no longer exists.
    /// </summary>
    static Sprite parchment;
    readonly CoopMenuActions actions; readonly Action<string> log;
    /// <summary>
    /// Indexed by party position. Rows beyond the current member count stay built but hidden.
    /// </summary>
    readonly List<(GameObject row, Image icon, TextMeshProUGUI name, TextMeshProUGUI role, TextMeshProUGUI location)> rows = new();
    /// <summary>
    /// open is the wanted state, kept even while root is absent or hidden because the panel is
    /// unavailable.
    /// </summary>
    GameObject root; Transform sheet; NativeUiTheme theme; bool open;
    TextMeshProUGUI status, codeLabel, count, className, note, error, footer; TMP_InputField field;
    Button host, join, paste, copy, next, transport, leave; Button[] classes;

    internal NativeCoopMenu(CoopMenuActions actions, Action<string> log) { this.actions = actions; this.log = log; }
    internal bool IsOpen => open;
    /// <summary>True while the panel is on screen.</summary>
    internal bool BlocksInput => open && root;

    internal void SetOpen(bool value)
    {
        // The flag is stored even with no root, so a later Tick builds and shows the panel.
        open = value; if (root) root.SetActive(value);
    }

    internal void Tick(bool available, CoopMenuState state)
    {
        // The panel hides while unavailable but keeps open unchanged, so it reappears once
        // available again.
        if (root) root.SetActive(available && open);
        if (!available || !open) return;
        // A scene load destroys the canvas with everything else, so it is built again here.
        if (!root) Build();
        status.text = state.status ?? "";
        // names sets the member count, and classes, roles and locations are read at the same
        // index, so each must be at least as long.
        var members = state.names?.Length ?? 0;
        for (var i = 0; i < members; i++)
        {
            // Rows are made only on demand. With three members and two rows, i == 2 adds Member2
            // at y = 104 + 2*54 = 212.
            if (i == rows.Count) rows.Add(Row(i));
            var row = rows[i]; var value = state.classes[i];
            row.icon.sprite = PartyClass.Icon(value); row.icon.color = PartyClass.MenuTint(value);
            row.name.text = state.names[i]; row.name.color = PartyClass.NameTint(value, true);
            row.role.text = state.roles[i]; row.location.text = state.locations[i];
        }
        for (var i = 0; i < rows.Count; i++) rows[i].row.SetActive(i < members);
        for (var i = 0; i < classes.Length; i++)
        {
            // The selected class is drawn fully opaque and the others at 35% alpha.
            var tint = PartyClass.MenuTint(i); tint.a = i == state.selectedClass ? 1f : .35f;
            classes[i].transform.Find("Icon").GetComponent<Image>().color = tint;
        }
        className.text = PartyClass.Names[PartyClass.Clamp(state.selectedClass)];
        className.color = PartyClass.NameTint(state.selectedClass, true);
        // Steam takes precedence: a Steam session shows the lobby code, a LAN host its own
        // address, and a LAN guest the address to join.
        codeLabel.text = state.steam ? "LOBBY CODE" : state.hosting ? "YOUR ADDRESS" : "HOST ADDRESS";
        // Without notify, so showing the host's own address never writes it back as the typed one.
        if (field.text != (state.code ?? "")) field.SetTextWithoutNotify(state.code ?? "");
        field.interactable = paste.interactable = transport.interactable = !state.busy;
        // The NEXT IP button and counter appear only for a LAN host with more than one address.
        // addressIndex is zero-based and is added to 1 before the string join, so index 1 of 3
        // reads "2 of 3".
        var several = !state.steam && state.hosting && state.addressCount > 1;
        count.text = several ? state.addressIndex + 1 + " of " + state.addressCount : "";
        next.gameObject.SetActive(several);
        copy.interactable = !string.IsNullOrEmpty(state.code);
        Caption(transport, state.steam ? "STEAM" : "LAN");
        host.interactable = state.canConnect; join.interactable = state.canJoin; leave.interactable = state.busy;
        // Leave is enabled only while busy. Its caption reads LEAVE in multiplayer, CLOSE LOBBY
        // when hosting otherwise, and CANCEL in the remaining case.
        Caption(leave, state.multiplayer ? "LEAVE" : state.hosting ? "CLOSE LOBBY" : "CANCEL");
        note.text = state.note ?? ""; error.text = state.error ?? ""; footer.text = state.footer ?? "";
    }

    /// <summary>Tears the panel down; idempotent, and the next Tick while open builds it again.</summary>
    public void Dispose()
    {
        // Unity destroys the object at the end of the frame, but root is cleared at once so the
        // next open Tick rebuilds. The rows die with root, so their list is emptied too.
        if (root) UnityEngine.Object.Destroy(root);
        root = null; rows.Clear();
    }

    /// <summary>
    /// Anchors and pivot sit at the parent's top-left, and y is negated, so y counts downward.
    /// Place(…, 28, 104, …) puts the item's top-left corner 28 right of and 104 below the parent's.
    /// </summary>
    static GameObject Place(string name, Transform parent, float x, float y, float w, float h)
    {
        var item = new GameObject(name, typeof(RectTransform)); item.transform.SetParent(parent, false);
        var rect = (RectTransform)item.transform; rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(w, h); return item;
    }

    /// <summary>
    /// Stretches to the parent's whole rect with no margins, replacing the size Place gave.
    /// </summary>
    static void Fill(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Finds the first text under the button, which for Control-made buttons is its Text label.
    /// </summary>
    static void Caption(Button button, string value) => button.GetComponentInChildren<TextMeshProUGUI>().text = value;

    TextMeshProUGUI Label(Transform parent, string name, int size, Color color, float x, float y, float w, float h,
        TextAlignmentOptions alignment = TextAlignmentOptions.Left)
    {
        var text = Place(name, parent, x, y, w, h).AddComponent<TextMeshProUGUI>();
        theme.StyleText(text); text.fontSize = size; text.color = color; text.alignment = alignment;
        // No wrapping, with ellipsis overflow, so long names and statuses truncate inside their
        // fixed boxes.
        text.textWrappingMode = TextWrappingModes.NoWrap; text.overflowMode = TextOverflowModes.Ellipsis; return text;
    }

    Button Control(string name, string caption, float x, float y, float w, float h, Action click, bool primary = false)
    {
        // Always parented to sheet, so this must run only after Build has set sheet and theme.
        var item = Place(name, sheet, x, y, w, h); var button = item.AddComponent<Button>();
        button.targetGraphic = item.AddComponent<Image>(); theme.StyleButton(button, primary);
        Fill(Label(item.transform, "Text", 16, NativeUiTheme.Text, 0, 0, w, h, TextAlignmentOptions.Center).rectTransform);
        Caption(button, caption); button.onClick.AddListener(() => click()); return button;
    }

    (GameObject, Image, TextMeshProUGUI, TextMeshProUGUI, TextMeshProUGUI) Row(int index)
    {
        // Rows step 54 units down from 104: row 3 starts at 266 and ends at 316, just above the
        // class buttons at 330.
        var row = Place("Member" + index, sheet, 28, 104 + index * 54, 584, 50);
        var icon = Place("Icon", row.transform, 0, 5, 40, 40).AddComponent<Image>(); icon.raycastTarget = false;
        return (row, icon, Label(row.transform, "Name", 20, Ink, 52, 0, 250, 28), Label(row.transform, "Role", 14, Faded, 52, 28, 250, 20),
            Label(row.transform, "Location", 16, Ink, 310, 0, 274, 50, TextAlignmentOptions.Right));
    }

    void Build()
    {
        // Label and Control style through theme, so it must exist before either runs.
        theme = new NativeUiTheme();
        root = new GameObject("FateCoop.CoopMenu", typeof(RectTransform));
        var canvas = root.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 500;
        var scaler = root.AddComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Scaling against 1920x1080, weighted equally between width and height, keeps the 640x620
        // sheet's share of the screen at other resolutions.
        scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = .5f;
        root.AddComponent<GraphicRaycaster>();
        // The shade covers the screen so clicks beside the sheet never reach the game.
        var shade = Place("Shade", root.transform, 0, 0, 0, 0).AddComponent<Image>();
        Fill(shade.rectTransform); shade.color = new Color(0, 0, 0, .45f);
        if (!parchment)
        {
            var texture = new Texture2D(640, 620, TextureFormat.RGBA32, false) { name = "FateCoop.Parchment" };
            // RGBA32 without mipmaps needs 640*620*4 = 1,587,200 bytes. Apply(false, true) uploads
            // them and makes the texture non-readable.
            texture.LoadRawTextureData(ParchmentArtwork.Generate(640, 620)); texture.Apply(false, true);
            parchment = Sprite.Create(texture, new Rect(0, 0, 640, 620), new Vector2(.5f, .5f));
        }
        var image = Place("Sheet", root.transform, 0, 0, 640, 620).AddComponent<Image>(); image.sprite = parchment;
        sheet = image.transform; var rect = image.rectTransform;
        // Centred anchors and pivot replace Place's top-left setup, so the sheet sits mid-screen
        // while its children still use top-left coordinates.
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f); rect.anchoredPosition = Vector2.zero;
        Label(sheet, "Title", 26, Ink, 28, 20, 584, 36, TextAlignmentOptions.Center).text = "CO-OP PARTY";
        Control("Close", "X", 572, 18, 40, 40, () => SetOpen(false));
        status = Label(sheet, "Status", 18, Ink, 28, 60, 584, 36, TextAlignmentOptions.Center);
        // Row entries left from a destroyed sheet are dropped, so Tick recreates them under this
        // one.
        rows.Clear();
        Label(sheet, "ClassLabel", 16, Faded, 28, 336, 100, 30).text = "CLASS";
        // One button per class, 52 units apart from x 130. With five classes the last spans 338 to
        // 382, before the class name at 400.
        classes = new Button[PartyClass.Names.Length];
        for (var i = 0; i < classes.Length; i++)
        {
            // value copies i so each listener keeps its own index instead of sharing the loop
            // variable.
            var value = i; classes[i] = Control("Class" + i, "", 130 + i * 52, 330, 44, 44, () => actions.classChanged?.Invoke(value));
            var icon = Place("Icon", classes[i].transform, 6, 6, 32, 32).AddComponent<Image>();
            icon.sprite = PartyClass.Icon(i); icon.raycastTarget = false;
        }
        className = Label(sheet, "ClassName", 20, Ink, 400, 336, 212, 30);
        codeLabel = Label(sheet, "CodeLabel", 14, Faded, 28, 392, 330, 22);
        count = Label(sheet, "AddressCount", 14, Faded, 366, 392, 246, 22, TextAlignmentOptions.Right);
        var box = Place("Code", sheet, 28, 416, 330, 40); box.AddComponent<Image>().color = new Color(.25f, .17f, .10f, .18f);
        var area = Place("TextArea", box.transform, 0, 0, 330, 40); area.AddComponent<RectMask2D>();
        // The text area is inset 10 units at the sides and 4 at top and bottom, and RectMask2D
        // clips typed text to it.
        var areaRect = (RectTransform)area.transform; Fill(areaRect); areaRect.offsetMin = new Vector2(10, 4); areaRect.offsetMax = new Vector2(-10, -4);
        var typed = Label(area.transform, "Text", 18, Ink, 0, 0, 310, 32); Fill(typed.rectTransform);
        typed.alignment = TextAlignmentOptions.Left;
        field = box.AddComponent<TMP_InputField>(); field.textViewport = areaRect; field.textComponent = typed;
        // Typing is capped at 64 characters, and each change is forwarded to codeChanged.
        field.characterLimit = 64; field.onValueChanged.AddListener(value => actions.codeChanged?.Invoke(value));
        paste = Control("Paste", "PASTE", 366, 416, 80, 40, () => actions.paste?.Invoke());
        copy = Control("Copy", "COPY", 452, 416, 80, 40, () => actions.copy?.Invoke());
        next = Control("NextAddress", "NEXT IP", 538, 416, 74, 40, () => actions.nextAddress?.Invoke());
        transport = Control("Transport", "", 28, 470, 130, 44, () => actions.toggleTransport?.Invoke());
        host = Control("Host", "HOST", 166, 470, 140, 44, () => actions.host?.Invoke(), true);
        join = Control("Join", "JOIN", 314, 470, 140, 44, () => actions.join?.Invoke(), true);
        // Leave goes to actions.close, whereas the X button only hides the panel through
        // SetOpen(false).
        leave = Control("Leave", "LEAVE", 462, 470, 150, 44, () => actions.close?.Invoke());
        note = Label(sheet, "Note", 15, Faded, 28, 524, 584, 22, TextAlignmentOptions.Center);
        error = Label(sheet, "Error", 15, Alert, 28, 548, 584, 22, TextAlignmentOptions.Center);
        footer = Label(sheet, "Footer", 12, Faded, 28, 584, 584, 20, TextAlignmentOptions.Center);
        // One entry per build, so rebuilds after a scene load or Dispose show in the log.
        log("COOP_MENU built");
    }
}

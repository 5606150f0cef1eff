/*
 * Adds Harmony patches to the inventory screen: a column of buttons beside the player panel, and
 * favourite and lock marks on the player's own grid. The InventoryGui.Update postfix calls Build
 * whenever the column is missing, which clones the game's "Take all" button for each entry, and
 * then stacks the visible buttons every frame. CloneButton, Text, Field, Font, Label and NoHints
 * are shared helpers for building more UI in the game's own style. The UpdateInventory postfix
 * reads each slot's state from Locks and shows or hides marker children, and the Alt-click
 * prefixes write that state back to Locks instead of letting the game handle the click. The
 * column, font and sprite are cached in static fields and live across frames.
 */
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hoardkeeper;

[HarmonyPatch]
internal static class InventoryButtons
{
    /// <summary>
    /// W and H size every text button in the column, and Gap is the vertical space between stacked
    /// buttons.
    /// </summary>
    private const float W = 110f, H = 30f, Gap = 4f;
    /// <summary>
    /// Side length of the square trash button. It is narrower than W, so Tick centres it.
    /// </summary>
    private const float Can = 52f;

    /// <summary>
    /// Root of the button column, created by Build and exposed through Column.
    /// </summary>
    private static RectTransform _column;
    internal static RectTransform Column => _column;
    /// <summary>
    /// Kept so Tick can show this button only while a container is open.
    /// </summary>
    private static Button _store;
    /// <summary>
    /// Font of the "Take all" label, filled on the first successful call to Font.
    /// </summary>
    private static TMP_FontAsset _font;
    /// <summary>
    /// Drawn once by TrashSprite and reused on every later call.
    /// </summary>
    private static Sprite _trash;
    /// <summary>
    /// Buttons in creation order, which is also their order from top to bottom.
    /// </summary>
    private static readonly System.Collections.Generic.List<Button> _all = new System.Collections.Generic.List<Button>();

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    private static void Tick(InventoryGui __instance)
    {
        // Build clones m_takeAllButton and parents to m_player, so neither may be missing.
        if (__instance.m_player == null || __instance.m_takeAllButton == null)
            return;
        // Unity's == also reports a destroyed object as null, so a column torn down with the panel
        // is built again.
        if (_column == null)
            Build(__instance);
        // Checked again because Build may have run this frame. The layout is skipped while the
        // inventory is hidden.
        if (_column == null || !InventoryGui.IsVisible())
            return;

        // Read every frame, so a new offset moves the column without rebuilding it.
        _column.anchoredPosition = Plugin.ButtonsOffset.Value;
        // A hidden button is skipped in the loop below, so the buttons under it move up and leave
        // no gap.
        _store.gameObject.SetActive(__instance.IsContainerOpen());

        // y runs downward from the column's top. Two 30-high buttons sit at 0 and -34, and the
        // trash then goes at -68.
        float y = 0f;
        foreach (var b in _all)
        {
            if (!b.gameObject.activeSelf)
                continue;

            // Trash is square and narrower than this column
            RectTransform r = (RectTransform)b.transform;
            // Centres narrower buttons. The 52-wide trash gets x = (110 - 52) / 2 = 29.
            r.anchoredPosition = new Vector2(r.sizeDelta.x < W ? (W - r.sizeDelta.x) / 2f : 0f, y);
            y -= r.sizeDelta.y + Gap;
        }
    }

    // A column of buttons beside the bag, each a clone of "Take all": same
    // frame, same hover behaviour.
    private static void Build(InventoryGui gui)
    {
        // Dropped so a rebuild does not keep references to buttons destroyed with the old column.
        _all.Clear();

        // Anchored to the top right corner of the player panel.
        var go = new GameObject("Hoardkeeper_Buttons", new[] { typeof(RectTransform) });
        _column = (RectTransform)go.transform;
        _column.SetParent(gui.m_player, false);
        // With the anchor at the panel's top right and the pivot at top left, the column grows
        // right and down from that corner.
        _column.anchorMin = _column.anchorMax = new Vector2(1f, 1f);
        _column.pivot = new Vector2(0f, 1f);
        _column.sizeDelta = new Vector2(W, 300f);

        // The order of these Make calls sets the order of the buttons on screen.
        Make(gui, "Storage", Storage.Toggle,
            "Every chest around you in one window (Shift + F)");
        Make(gui, "Sort", delegate
        {
            if (Shift())
                Actions.NextOrder();
            else
                Actions.SortHere(Player.m_localPlayer);
        }, "Sorts the open chest, or your bag when no chest is open (T). Shift + click: change the order");
        Make(gui, "Stack", delegate { Actions.QuickStack(Player.m_localPlayer); },
            "Into nearby chests that hold the same item (Shift + Q)");
        Make(gui, "Restock", delegate { Actions.Restock(Player.m_localPlayer); },
            "Top up hotbar, ammo and locked slots (Shift + R)");
        _store = Make(gui, "Store all", delegate { Actions.StoreAll(Player.m_localPlayer); },
            "Everything but hotbar, locked and worn into this chest");

        // A square button with a drawn can instead of a label.
        Button trash = Make(gui, "", delegate { Actions.Trash(Player.m_localPlayer); },
            "Put an item here to destroy it");
        ((RectTransform)trash.transform).sizeDelta = new Vector2(Can, Can);
        // CloneButton gave the tooltip an empty title, so it is set again here with a readable
        // one.
        var tip = trash.GetComponent<UITooltip>();
        if (tip != null)
            tip.Set("Trash", "Put an item here to destroy it", null, default);
        // The icon is stretched inside the button with 9 and 8 pixel insets, which leaves a 34 by
        // 36 area in the 52 square.
        var icon = new GameObject("Can", new[] { typeof(RectTransform), typeof(Image) });
        var ir = (RectTransform)icon.transform;
        ir.SetParent(trash.transform, false);
        ir.anchorMin = Vector2.zero;
        ir.anchorMax = Vector2.one;
        ir.offsetMin = new Vector2(9f, 8f);
        ir.offsetMax = new Vector2(-9f, -8f);
        var img = icon.GetComponent<Image>();
        img.sprite = TrashSprite();
        img.preserveAspect = true;
        // Clicks pass through the icon to the button underneath.
        img.raycastTarget = false;
    }

    // Either shift key.
    internal static bool Shift()
        => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

    /// <summary>
    /// Every column button gets the fixed W by H size and joins _all, so Tick lays it out.
    /// </summary>
    private static Button Make(InventoryGui gui, string label, System.Action click, string tip)
    {
        Button b = CloneButton(gui, _column, label, W, H, click, tip);
        _all.Add(b);
        return b;
    }

    // A clone of "Take all" with its own click and tooltip. An empty label
    // gives a bare frame for the trash icon.
    internal static Button CloneButton(InventoryGui gui, Transform parent, string label, float w, float h, System.Action click, string tip)
    {
        // Passing false keeps the clone's local layout rather than its world position under the
        // new parent.
        GameObject go = Object.Instantiate(gui.m_takeAllButton.gameObject, parent, false);
        // The name is also the prefix of the warning logged when a click fails.
        go.name = "Hoardkeeper_" + (label.Length > 0 ? label : "Trash");
        // Turned on in case the source button was inactive when it was cloned.
        go.SetActive(true);

        var rt = (RectTransform)go.transform;
        // A top-left anchor and pivot match Tick, which measures x from the column's left edge and
        // y downward from its top.
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.sizeDelta = new Vector2(w, h);

        var button = go.GetComponent<Button>();
        // A fresh event drops every listener copied from "Take all", so a click runs only the
        // action given here.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(delegate
        {
            // An exception from the action is logged as a warning and does not leave the click
            // handler.
            try
            {
                if (Player.m_localPlayer != null)
                    click();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning(go.name + " failed: " + e);
            }
        });

        // Gamepad navigation left over from the clone's parent
        foreach (UIGamePad pad in go.GetComponentsInChildren<UIGamePad>(true))
            Object.Destroy(pad);

        // Searches inactive children too, so a label that is currently hidden is still found.
        TMP_Text text = go.GetComponentInChildren<TMP_Text>(true);
        if (text != null)
        {
            text.text = label;
            // No auto-size: every label is the same size.
            text.enableAutoSizing = false;
            // 14 for buttons under 28 high, 16 otherwise. The column's H of 30 gives 16.
            text.fontSize = h < 28f ? 14 : 16;

            // The clone's label sits in a narrow inset band; spell it across
            // the button and don't wrap
            RectTransform tr = text.rectTransform;
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            // Leaves 2 pixels of padding on each side of the full button width.
            tr.offsetMin = new Vector2(2f, 0f);
            tr.offsetMax = new Vector2(-2f, 0f);
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            // Text longer than the button spills past its edges instead of being cut off.
            text.overflowMode = TextOverflowModes.Overflow;

            // An empty label hides the text object, leaving only the frame.
            if (label.Length == 0)
                text.gameObject.SetActive(false);
        }

        UITooltip t = go.GetComponent<UITooltip>();
        if (t != null)
        {
            // A null tip removes the cloned tooltip, so the button does not show the hover text of
            // "Take all".
            if (tip != null)
                t.Set(label, tip, null, default);
            else
                Object.Destroy(t);
        }
        return button;
    }

    // Switches off the gamepad key hint of every UIGamePad inside a copied part.
    internal static void NoHints(GameObject go)
    {
        // Inactive children are included, so hints on hidden parts are switched off as well.
        foreach (UIGamePad pad in go.GetComponentsInChildren<UIGamePad>(true))
            if (pad.m_hint != null)
                pad.m_hint.SetActive(false);
    }

    /// <summary>
    /// Changes the first text found under the button, and only when it differs, so calling it every
    /// frame does not set the same text again.
    /// </summary>
    internal static void Label(Button b, string label)
    {
        TMP_Text t = b.GetComponentInChildren<TMP_Text>(true);
        if (t != null && t.text != label)
            t.text = label;
    }

    /// <summary>
    /// If "Take all" has no text component, this returns null without caching anything and tries
    /// again on the next call.
    /// </summary>
    internal static TMP_FontAsset Font(InventoryGui gui)
    {
        if (_font == null && gui.m_takeAllButton != null)
        {
            TMP_Text t = gui.m_takeAllButton.GetComponentInChildren<TMP_Text>(true);
            if (t != null)
                _font = t.font;
        }
        return _font;
    }

    // A bare label: anchored into `parent`, no graphic.
    internal static TextMeshProUGUI Text(InventoryGui gui, Transform parent, float size,
        Color color, TextAlignmentOptions align)
    {
        // The caller sets the size and anchors of the returned text. Here it is only parented, and
        // it does not catch raycasts.
        var go = new GameObject("Text", new[] { typeof(RectTransform) });
        go.transform.SetParent(parent, false);
        var t = go.AddComponent<TextMeshProUGUI>();
        if (Font(gui) != null)
            t.font = Font(gui);
        t.fontSize = size;
        t.color = color;
        t.alignment = align;
        t.enableWordWrapping = false;
        // Text too long for its rect ends in an ellipsis instead of spilling out.
        t.overflowMode = TextOverflowModes.Ellipsis;
        t.raycastTarget = false;
        return t;
    }

    // A single-line text box on a dark background.
    internal static TMP_InputField Field(InventoryGui gui, Transform parent, string placeholder)
    {
        var go = new GameObject("Field", new[] { typeof(RectTransform) });
        go.SetActive(false); // configure the input before it wakes
        go.transform.SetParent(parent, false);
        var bg = go.AddComponent<Image>();
        bg.color = new Color(0f, 0f, 0f, 0.55f);

        var area = new GameObject("Area", new[] { typeof(RectTransform) });
        var tr = (RectTransform)area.transform;
        tr.SetParent(go.transform, false);
        tr.anchorMin = Vector2.zero;
        tr.anchorMax = Vector2.one;
        tr.offsetMin = new Vector2(8f, 2f);
        tr.offsetMax = new Vector2(-8f, -2f);
        // Clips the text to the inset area when typing scrolls it past the edges.
        area.AddComponent<RectMask2D>();

        TMP_Text hint = Text(gui, tr, 16f, new Color(0.7f, 0.7f, 0.7f, 0.6f), TextAlignmentOptions.MidlineLeft);
        hint.text = placeholder;
        hint.fontStyle = FontStyles.Italic;
        TMP_Text text = Text(gui, tr, 16f, Color.white, TextAlignmentOptions.MidlineLeft);
        // The placeholder and the input text both fill the whole area, so they sit exactly on top
        // of each other.
        foreach (var g in new TMP_Text[] { hint, text })
        {
            RectTransform r = g.rectTransform;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
        }

        // The component is added while the object is inactive, so its viewport, text and
        // placeholder are all assigned before it first runs.
        var field = go.AddComponent<TMP_InputField>();
        field.textViewport = tr;
        field.textComponent = text;
        field.placeholder = hint;
        if (Font(gui) != null)
            field.fontAsset = Font(gui);
        field.pointSize = 16f;
        field.lineType = TMP_InputField.LineType.SingleLine;
        // Typing stops at 40 characters.
        field.characterLimit = 40;
        go.SetActive(true);
        return field;
    }

    // A trash can drawn in code: a tapered body with dark grooves, the lid
    // and its handle.
    private static Sprite TrashSprite()
    {
        if (_trash != null)
            return _trash;

        // A 32 by 32 texture. SetPixel counts y from the bottom row, so low y values are the foot
        // of the can.
        const int n = 32;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        Color clear = new Color(0, 0, 0, 0), metal = new Color(0.86f, 0.82f, 0.74f, 1f),
            deep = new Color(0.35f, 0.3f, 0.25f, 1f);
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                Color c = clear;
                if (y >= 2 && y <= 22)
                {
                    // The half-width grows from 9 at y = 2 to 11.4 at y = 22, so the body narrows
                    // toward its foot. At y = 2 it covers columns 7 to 24 around the centre 15.5.
                    float r = 9f + (y - 2) * 0.12f;
                    if (Mathf.Abs(x - 15.5f) <= r)
                    {
                        c = metal;
                        // Four dark columns in rows 5 to 19 draw the grooves.
                        if ((x == 11 || x == 15 || x == 16 || x == 20) && y >= 5 && y <= 19)
                            c = deep;
                    }
                }
                // The lid is a full-width band in rows 24 to 26, columns 3 to 28.
                if (y >= 24 && y <= 26 && x >= 3 && x <= 28)
                    c = metal;
                // The handle fills rows 27 to 29, columns 12 to 19, minus a hollow in rows 27 and
                // 28, columns 14 to 17. That leaves an arch.
                if (y >= 27 && y <= 29 && x >= 12 && x <= 19 && !(y <= 28 && x >= 14 && x <= 17))
                    c = metal;
                tex.SetPixel(x, y, c);
            }
        // Sends the pixels set above to the GPU. The sprite would show nothing without it.
        tex.Apply();
        // The sprite covers the whole texture, with its pivot in the centre.
        _trash = Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f));
        return _trash;
    }

    // After the player grid updates: show the favourite and lock marks on
    // each slot, creating them where missing.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
    [HarmonyPostfix]
    private static void Marks(InventoryGrid __instance, Inventory inventory, Player player)
    {
        // Only the local player's own grid gets marks, not a container grid or another player.
        if (player == null || player != Player.m_localPlayer || InventoryGui.instance == null ||
            __instance != InventoryGui.instance.m_playerGrid)
            return;

        // m_elements is private and read by reflection. If the field is missing or has another
        // type, no marks are drawn.
        var elements = ElementsF.GetValue(__instance) as System.Collections.IList;
        if (elements == null)
            return;

        int width = inventory.GetWidth();
        for (int i = 0; i < elements.Count; i++)
        {
            var slot = elements[i] as InventoryElement;
            if (slot == null)
                continue;

            // The element index is read as row-major. With width 8, index 10 gives slot (2, 1).
            ItemDrop.ItemData item = inventory.GetItemAt(i % width, i / width);

            // Favourite marker
            Transform star = slot.transform.Find("Hoardkeeper_Fav");
            // A favourite belongs to the item, while a lock below belongs to the grid position.
            bool favourite = item != null && Locks.IsFavorite(player, item);
            // A marker is only created the first time it is needed. After that it is shown or
            // hidden, never destroyed.
            if (favourite && star == null)
                star = NewFav(slot.transform);
            // SetActive is called only when the state actually changes.
            if (star != null && star.gameObject.activeSelf != favourite)
                star.gameObject.SetActive(favourite);

            bool locked = Locks.IsLocked(player, i % width, i / width);
            Transform existing = slot.transform.Find("Hoardkeeper_Lock");
            // An unlocked slot hides any lock mark it already has and never creates a new one.
            if (!locked)
            {
                if (existing != null && existing.gameObject.activeSelf)
                    existing.gameObject.SetActive(false);
                continue;
            }

            if (existing == null)
                existing = NewMark(slot.transform);
            if (!existing.gameObject.activeSelf)
                existing.gameObject.SetActive(true);
        }
    }

    // A translucent orange wash behind the slot's icon, with a small tab in
    // the top right corner.
    private static Transform NewMark(Transform slot)
    {
        var go = new GameObject("Hoardkeeper_Lock", new[] { typeof(RectTransform), typeof(Image) });
        var rt = (RectTransform)go.transform;
        rt.SetParent(slot, false);
        // As the first child, the wash is drawn behind the slot's icon and other content.
        rt.SetAsFirstSibling();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(2f, 2f);
        rt.offsetMax = new Vector2(-2f, -2f);
        var wash = go.GetComponent<Image>();
        wash.color = new Color(1f, 0.55f, 0.1f, 0.35f);
        wash.raycastTarget = false;

        var tab = new GameObject("Tab", new[] { typeof(RectTransform), typeof(Image) });
        var tr = (RectTransform)tab.transform;
        tr.SetParent(slot, false);
        tr.anchorMin = tr.anchorMax = new Vector2(1f, 1f);
        tr.pivot = new Vector2(1f, 1f);
        // The tab's 9 by 9 square sits 3 pixels in from the slot's top right corner.
        tr.anchoredPosition = new Vector2(-3f, -3f);
        tr.sizeDelta = new Vector2(9f, 9f);
        var pad = tab.GetComponent<Image>();
        pad.color = new Color(1f, 0.6f, 0.15f, 0.95f);
        pad.raycastTarget = false;
        // Moved under the wash while keeping its on-screen position, so showing or hiding the
        // returned wash also shows or hides the tab.
        tab.transform.SetParent(rt, true);
        return rt;
    }

    // A gold square in the top left corner, turned into a diamond
    private static Transform NewFav(Transform slot)
    {
        var go = new GameObject("Hoardkeeper_Fav", new[] { typeof(RectTransform), typeof(Image) });
        var rt = (RectTransform)go.transform;
        rt.SetParent(slot, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        // The centre sits 9 pixels in from the top left. Rotated 45 degrees, the 8 by 8 square
        // spans about 11.3 pixels corner to corner.
        rt.anchoredPosition = new Vector2(9f, -9f);
        rt.sizeDelta = new Vector2(8f, 8f);
        rt.localRotation = Quaternion.Euler(0f, 0f, 45f);
        var img = go.GetComponent<Image>();
        img.color = new Color(1f, 0.85f, 0.2f, 0.95f);
        img.raycastTarget = false;
        return rt;
    }

    // Alt + right-click toggles a favourite, Alt + left-click a slot lock.
    private static readonly FieldInfo DragF
        = AccessTools.Field(typeof(InventoryGui), "m_dragItem");

    /// <summary>
    /// Resolved once and used by Marks to read each grid's slot elements.
    /// </summary>
    private static readonly FieldInfo ElementsF
        = AccessTools.Field(typeof(InventoryGrid), "m_elements");

    /// <summary>
    /// The prefix returns false to skip the game's right-click handling, and true to let it run.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
    [HarmonyPrefix]
    private static bool AltRightClick(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
    {
        // Without Alt held on either side, the click behaves as usual.
        if (!Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt))
            return true;
        // Only items in the player's own grid can be marked as favourites.
        if (grid != __instance.m_playerGrid || item == null || Player.m_localPlayer == null)
            return true;

        Locks.ToggleFavorite(Player.m_localPlayer, item);
        return false;
    }

    // Runs before other prefixes; leaves the click alone while an item is
    // being dragged.
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    [HarmonyPrefix]
    private static bool AltClick(InventoryGui __instance, InventoryGrid grid, Vector2i pos)
    {
        if (!Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt))
            return true;
        if (grid != __instance.m_playerGrid || Player.m_localPlayer == null)
            return true;
        // A negative position means no slot was hit, and a dragged item keeps the game's normal
        // drop handling.
        if (DragF.GetValue(__instance) != null || pos.x < 0 || pos.y < 0)
            return true;

        // Locks the grid position itself, so the lock stays on the slot whatever item is in it.
        Locks.Toggle(Player.m_localPlayer, pos.x, pos.y);
        return false;
    }
}

/*
 * Shows every nearby chest at once as a card in a scrolling window beside the inventory screen,
 * each card with its own live item grid, command buttons and tag chips. Open builds the panel the
 * first time, then Fill asks Chests for containers in range and Add makes one Section per chest,
 * up to the configured cap. Harmony patches on InventoryGui drive it from there: the Update
 * postfix runs Refresh each frame to drop chests that left range, lay the cards out in columns,
 * redraw only visible grids and mark search hits. Other prefixes reroute Ctrl+clicks, keep the
 * stock chest panel hidden, close with the screen, and swallow keys while a text box has focus.
 * All state is static, so there is one window shared by every caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Hoardkeeper
{
    /// All nearby chests at once, each with its own grid, in a wide window next to
    /// your bag.
    ///
    /// The grids are clones of the inventory screen's chest grid, so clicking moves
    /// items as it does there. Max chests caps how many chests get grids. Close is
    /// this window's buttons, Shift+F, and anything else that closes the inventory.
    [HarmonyPatch]
    internal static class Storage
    {
        /// <summary>
        /// Gates the InventoryGui patches below; while false they return early and the stock screen
        /// behaves as if this class were absent.
        /// </summary>
        private static bool _open;
        private static RectTransform _panel;          // Hoardkeeper_Storage
        private static RectTransform _viewport;       // the scrolling part
        private static RectTransform _content;        // the chest cards
        private static TMP_InputField _search;
        /// <summary>
        /// A single input field shared by all cards; StartRename moves it under the card being
        /// renamed and Clear or Refresh hand it back to the panel.
        /// </summary>
        private static TMP_InputField _rename;        // the chest being renamed
        /// <summary>
        /// The card whose chest gets the text when the rename field finishes editing; EndRename
        /// reads and clears it.
        /// </summary>
        private static Section _renaming;
        private static TextMeshProUGUI _status;
        private static Button _bagBtn;
        private static CanvasGroup _bagGroup, _panelGroup;
        /// <summary>
        /// Set by right-clicking an item in a chest grid; while non-null, Matches compares exact
        /// item names and ignores whatever is typed in the search box.
        /// </summary>
        private static string _chosen;                // the exact item to look for
        private static string _tagFilter;             // only show chests tagged for this
        private static Button _filterBtn;
        private static RectTransform _filterPop;      // the list under the filter button
        /// <summary>
        /// Each tag paired with its button, so ToggleFilter can bold the one that matches
        /// _tagFilter.
        /// </summary>
        private static readonly List<KeyValuePair<string, Button>> _filterChips = new List<KeyValuePair<string, Button>>();
        private static TextMeshProUGUI _notes;        // the messages under the bag
        private static Image _notesBg;
        /// <summary>
        /// Newest first, each with the Time.time it was posted; ShowNotes drops entries older than
        /// NoteLife.
        /// </summary>
        private static readonly List<KeyValuePair<string, float>> _noteList = new List<KeyValuePair<string, float>>();
        /// <summary>
        /// Time.time after which Status may rebuild the top line; setting it to 0 forces a rebuild
        /// on the next frame.
        /// </summary>
        private static float _statusAt;
        private static int _frame;
        /// <summary>
        /// Makes CloneGrid log the grid's layout details only for the first grid it copies
        /// successfully.
        /// </summary>
        private static bool _logged;

        /// <summary>
        /// Reflection handles to non-public InventoryGui and InventoryGrid members, so the window
        /// can reuse the stock click, release, close and drag handlers and reset grid internals on
        /// its clones.
        /// </summary>
        private static readonly MethodInfo SelectedM = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
        private static readonly MethodInfo ReleasedM = AccessTools.Method(typeof(InventoryGui), "OnReleasedItem");
        private static readonly MethodInfo CloseM = AccessTools.Method(typeof(InventoryGui), "CloseContainer");
        private static readonly FieldInfo DragF = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragInvF = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly FieldInfo ElementsF = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly MethodInfo SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        private static readonly FieldInfo WidthF = AccessTools.Field(typeof(InventoryGrid), "m_width");
        private static readonly FieldInfo HeightF = AccessTools.Field(typeof(InventoryGrid), "m_height");
        /// <summary>
        /// The stock chest grid that CloneGrid copies for every card.
        /// </summary>
        private static readonly FieldInfo GridF = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
        // the object the stock tooltip is currently showing for
        private static readonly FieldInfo TipHoveredF = AccessTools.Field(typeof(UITooltip), "m_hovered");
        private static bool _tipLogged;

        /// <summary>
        /// Scratch arrays for GetWorldCorners, reused every frame; _viewCorners holds the
        /// viewport's corners while _corners is overwritten for each card.
        /// </summary>
        private static readonly Vector3[] _corners = new Vector3[4];
        private static readonly Vector3[] _viewCorners = new Vector3[4];

        // item names, translated once each
        private static readonly Dictionary<string, string> _shown = new Dictionary<string, string>();
        /// <summary>
        /// Localizes an item name on its first request and serves later requests from the
        /// dictionary.
        /// </summary>
        private static string Shown(string name)
        {
            if (!_shown.TryGetValue(name, out string s)) _shown[name] = s = Localization.instance.Localize(name);
            return s;
        }

        internal static bool IsOpen() => _open;

        /// <summary>
        /// True only while the window is open and some card, skipped or not, shows this container.
        /// </summary>
        internal static bool Holds(Container c)
        {
            if (!_open) return false;
            foreach (Section s in _sections) if (s.c == c) return true;
            return false;
        }

        /// <summary>
        /// True while the search box or the visible rename field has focus, or ChestName reports
        /// typing; KeyBlock and ButtonBlock use this to mute game input.
        /// </summary>
        internal static bool Typing()
        {
            if (_search != null && _search.isFocused) return true;
            if (_rename != null && _rename.gameObject.activeSelf && _rename.isFocused) return true;
            return ChestName.Typing();
        }

        /// <summary>
        /// The chests the window's commands act on: cards that are not skipped and whose container
        /// still exists. A card whose grid failed to clone is flagged skipped in Add, so it is left
        /// out too.
        /// </summary>
        private static List<Container> Live()
        {
            List<Container> list = new List<Container>();
            foreach (Section s in _sections) if (!s.skipped && s.c != null) list.Add(s.c);
            return list;
        }

        /// <summary>
        /// Per-card state: the container, its UI objects, and the sizes from the last layout pass.
        /// </summary>
        private class Section
        {
            public Container c;
            public bool skipped;
            public RectTransform root;       // the filter hides this when a chest doesn't match
            public InventoryGrid grid;       // null when the grid couldn't be made
            /// <summary>
            /// Start at -1 so the first Refresh always sizes the grid's rect to the inventory.
            /// </summary>
            public int rows = -1, cols = -1; // the grid size last set
            public TextMeshProUGUI title;
            public bool placed;              // false until laid out once
            public float btnW;               // room the corner button takes
            public float h;                  // this chest's height, from the last layout
            public RectTransform chips;      // the row of tag buttons
            public readonly List<KeyValuePair<string, Button>> chipBtns = new List<KeyValuePair<string, Button>>();
            /// <summary>
            /// Starts at -1 so the first Mute call always runs, even when the slot count is zero.
            /// </summary>
            public int muted = -1;           // slot count when the sounds were last cut
        }
        private static readonly List<Section> _sections = new List<Section>();

        /// <summary>
        /// Catches everything so a failure while building or tearing down logs a warning instead of
        /// escaping into the caller.
        /// </summary>
        internal static void Toggle()
        {
            try { if (_open) Close(); else Open(); }
            catch (Exception e) { Plugin.Log.LogWarning("Storage window failed: " + e); }
        }

        /// <summary>
        /// Opens the window: shows the inventory if needed, closes any stock chest, builds the
        /// panel once, then fills it with cards.
        /// </summary>
        private static void Open()
        {
            InventoryGui gui = InventoryGui.instance; Player p = Player.m_localPlayer;
            if (gui == null || p == null) return;

            // Opens the inventory screen with no container when it is not already up, so the bag
            // grid exists to sit beside.
            if (!InventoryGui.IsVisible()) gui.Show(null, 1);
            // A stock chest must be closed first: Tick closes this window whenever IsContainerOpen
            // is true.
            if (gui.IsContainerOpen()) CloseM.Invoke(gui, null);
            if (_panel == null) Build(gui);
            // Build gives up when the screen lacks its container panel or take-all button, leaving
            // _panel null.
            if (_panel == null) return;

            _open = true; _chosen = null;
            Fill(gui, p);
            _panel.gameObject.SetActive(true);
            _panel.SetAsLastSibling();
            // Each open starts scrolled to the top.
            _content.anchoredPosition = Vector2.zero;

            // Shown when Fill found no chest in range, and also when the cap is zero.
            if (_sections.Count == 0) Plugin.Say("No chests within " + Mathf.RoundToInt(Plugin.Range.Value) + " m");
        }

        /// <summary>
        /// Adds cards for chests in range, unskipped first then skipped, until the section count
        /// reaches MaxChests. Example: five chests, two of them skipped, cap 4: the three unskipped
        /// get cards, then one skipped one.
        /// </summary>
        private static void Fill(InventoryGui gui, Player p)
        {
            // skipped chests go last, so the ones you work with lead
            List<Container> all = Chests.Near(p, Plugin.Range.Value, true), open = new List<Container>(), skip = new List<Container>();
            foreach (Container c in all) (Chests.Skipped(c) ? skip : open).Add(c);

            // Compared with _sections.Count, so Fill expects the list to have been emptied by
            // Clear or Close beforehand.
            int cap = Plugin.MaxChests.Value;
            foreach (Container c in open) { if (_sections.Count >= cap) break; Add(gui, c, false); }
            foreach (Container c in skip) { if (_sections.Count >= cap) break; Add(gui, c, true); }
        }

        /// <summary>
        /// Tears down every card and releases the chests, leaving the panel itself in place for the
        /// next Fill.
        /// </summary>
        private static void Clear(InventoryGui gui)
        {
            // A stack lifted from a chest's grid is reset through SetupDragItem with no item
            // before that grid disappears; a stack from the bag stays on the cursor.
            if (gui != null)
            {
                // drop a cursor stack that came from one of the chests
                if (DragInvF.GetValue(gui) is Inventory inv && Player.m_localPlayer != null
                    && inv != Player.m_localPlayer.GetInventory())
                    SetupDrag.Invoke(gui, new object[] { null, null, 1 });
            }

            // The rename field goes back under the panel first, or destroying a card would destroy
            // the shared field with it.
            if (_rename != null) { _rename.transform.SetParent(_panel, false); _rename.gameObject.SetActive(false); }
            _renaming = null;

            foreach (Section s in _sections)
            {
                // Only unskipped cards were marked in use by Add, so only they are released here.
                if (s.c != null && !s.skipped)
                    Chests.MarkInUse(s.c, false);
                if (s.root != null) UnityEngine.Object.Destroy(s.root.gameObject);
            }
            // After this, Live, Holds and OursInv all report nothing until Fill runs again.
            _sections.Clear();
        }

        private static void Close()
        {
            // Clear runs before _open drops, while the card list still names the chests to
            // release.
            Clear(InventoryGui.instance);
            _open = false; _chosen = null;
            // Emptied so the next Open starts unfiltered and the bag's tint below sees no search.
            if (_search != null) _search.text = "";
            // with nothing searched, Tint takes the search marks off the bag
            if (InventoryGui.instance != null && Player.m_localPlayer != null) Tint(InventoryGui.instance.m_playerGrid, Player.m_localPlayer.GetInventory());
            if (_panel != null) _panel.gameObject.SetActive(false);
            // The filter list, the notes and their backdrop live outside or on top of the panel,
            // so each is hidden separately.
            if (_filterPop != null) _filterPop.gameObject.SetActive(false);
            if (_notes != null) _notes.gameObject.SetActive(false);
            if (_notesBg != null) _notesBg.gameObject.SetActive(false);
        }

        /// New contents: a chest skipped or used again. The scroll position stays
        /// where it was.
        private static void Rebuild()
        {
            // Called from a card's Use or Skip button; that card is destroyed here, and Unity
            // defers Destroy to the end of the frame, so the click handler still finishes.
            InventoryGui gui = InventoryGui.instance;
            // The scroll offset is saved and restored so re-adding the cards does not jump back to
            // the top.
            Vector2 keep = _content.anchoredPosition;
            Clear(gui);
            Fill(gui, Player.m_localPlayer);
            _content.anchoredPosition = keep;
        }

        private static void ShowBag(bool on)
        {
            // Fades and unblocks a CanvasGroup together, so a hidden group also stops taking
            // clicks.
            if (_bagGroup == null) return;
            _bagGroup.alpha = on ? 1f : 0f;
            _bagGroup.blocksRaycasts = on;
        }

        // layout, px
        private const float Pad = 8f, Gap = 8f;
        /// <summary>
        /// Every side button is SideW - Pad wide; the status line and the viewport both start from
        /// SideW so they line up with this column.
        /// </summary>
        private const float SideW = 158f; // the command column, so they line up
        private const float TitleH = 26f;
        private const float BtnW = 62f, BtnH = 24f; // what a small button is, whatever it says
        private const float ChipW = 66f, ChipH = 26f;

        // notes show for this long, fading out over NoteFade at the end
        private const float NoteLife = 8f, NoteFade = 1.5f;
        /// <summary>
        /// Note drops the oldest entries once more than this many are queued.
        /// </summary>
        private const int NoteMax = 6; // how many lines at most
        private const float CardMin = 440f;
        private const float Head = 26f;

        /// <summary>
        /// Builds the whole panel hierarchy once; later Opens reuse it and only the cards are
        /// rebuilt.
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            // Both are needed: the container panel for the fallback parent, and the take-all
            // button as the template CloneButton copies (Open tests _panel afterwards).
            if (gui.m_container == null || gui.m_takeAllButton == null) return;

            // the panel (hidden until Open): a scroll over the chests on the right,
            // and buttons down the left
            GameObject go = new GameObject("Hoardkeeper_Storage", typeof(RectTransform));
            _panel = (RectTransform)go.transform;
            // Sits under the inventory root so it shows and hides with the inventory screen.
            _panel.SetParent(gui.m_inventoryRoot != null ? gui.m_inventoryRoot : gui.m_container.parent, false);
            _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.pivot = new Vector2(0f, 1f); // top-left corner, placed beside the bag each frame
            Skin.Window(gui, _panel, go.AddComponent<Image>());
            // ignoreParentGroups keeps a parent group's fading and blocking off this panel
            _panelGroup = go.AddComponent<CanvasGroup>();
            // Without this the panel would also follow fading or raycast blocking set by a parent
            // CanvasGroup.
            _panelGroup.ignoreParentGroups = true;

            // A nested Canvas keeps its parent's sort order while overrideSorting is off, and
            // needs its own GraphicRaycaster to receive clicks.
            Canvas cv = go.AddComponent<Canvas>();
            cv.overrideSorting = false;
            go.AddComponent<GraphicRaycaster>(); // the buttons on it still work

            _search = InventoryButtons.Field(gui, _panel, "Find item...");
            Place((RectTransform)_search.transform, Pad, -Pad, SideW - Pad, 28f);
            // Any edit clears a right-click choice, forces the status line to refresh and scrolls
            // to the top, where matching chests are placed.
            _search.onValueChanged.AddListener(_ => { _chosen = null; _statusAt = 0f; ToTop(); });

            // Each Side call places a 28 px button and returns y 32 px lower. Example: with Pad 8,
            // the first button sits at -44, the next at -76.
            float y = -Pad - 36f;
            y = Side(gui, "Sort all", y, () => Actions.SortAll(Live()), "Sort every chest here (order: Shift + T)");
            y = Side(gui, "Tidy up", y, () => Actions.Tidy(Live()), "Each kind of item into the chest that holds the most of it, then sort them all");
            y = Side(gui, "Stack", y, () => Actions.QuickStack(Player.m_localPlayer), "Your items into the chests that hold the same item (Shift + Q)");
            y = Side(gui, "Fill tags", y, () => Tags.Fill(Player.m_localPlayer, Live(), null), "Send every item to the chest tagged with its category (Food, Ores, Wood...), from your bag and from chests not tagged for it. Tag a chest with its Tags button");
            // picks which chests are listed, by their tags
            _filterBtn = InventoryButtons.CloneButton(gui, _panel, "Filter: All", SideW - Pad, 28f, ToggleFilter, "Show only the chests with a tag");
            Place((RectTransform)_filterBtn.transform, Pad, y, SideW - Pad, 28f);
            // Saved because the filter list opens level with this button, to its right.
            float filterY = y; // the filter list drops down from here
            // the bag button goes one row under the filter
            y -= 32f;
            // Toggles the config value only; Refresh rewrites the button's label from that value
            // every frame.
            _bagBtn = InventoryButtons.CloneButton(gui, _panel, "Bag: off", SideW - Pad, 28f,
                () => { Plugin.GatherFromBag.Value = !Plugin.GatherFromBag.Value; }, "Gather also takes from your bag (never hotbar, locked, favorite or worn)");
            Place((RectTransform)_bagBtn.transform, Pad, y, SideW - Pad, 28f);
            y -= 32f;
            // Close is passed as the click action; the corner X further down uses it too.
            y = Side(gui, "Close", y, Close, "Close the Storage window (Shift + F)");

            // what each key does, in the space under the buttons
            TextMeshProUGUI hints = InventoryButtons.Text(gui, _panel, 13f, new Color(0.85f, 0.82f, 0.75f, 1f), TextAlignmentOptions.TopLeft);
            // Word wrap plus overflow lets the key list run past its 300 px box rather than being
            // cut off.
            hints.enableWordWrapping = true;
            hints.overflowMode = TextOverflowModes.Overflow;
            hints.lineSpacing = -6f;
            hints.text = "<color=#ffcc66>Keys</color>\n<color=#ffe0a0>Shift+F</color> open / close\n<color=#ffe0a0>Click</color> pick up / put\n<color=#ffe0a0>Shift+click</color> split\n<color=#ffe0a0>Ctrl+click</color> send across\n<color=#ffe0a0>Right-click</color> find all of it\n<color=#ffe0a0>T</color> sort  <color=#ffe0a0>Shift+T</color> order\n<color=#ffe0a0>Alt+click</color> lock bag slot\n<color=#ffe0a0>Alt+right-click</color> favorite\n<color=#ffe0a0>Shift+Q</color> stack nearby\n<color=#ffe0a0>Shift+R</color> restock";
            RectTransform hr = hints.rectTransform;
            // Placed just under the last side button, since y already points below it.
            Place(hr, Pad + 2f, y - 6f, SideW - Pad - 2f, 300f);

            // a line at the top: how many chests and the sort order (and, while
            // searching, how many of the item are there)
            _status = InventoryButtons.Text(gui, _panel, 15f, new Color(1f, 0.85f, 0.55f, 1f), TextAlignmentOptions.Left);
            RectTransform sr = _status.rectTransform;
            sr.anchorMin = new Vector2(0f, 1f); sr.anchorMax = new Vector2(1f, 1f);
            sr.pivot = new Vector2(0f, 1f);
            // Runs from just right of the side column to 48 px short of the right edge, leaving
            // room for the corner X.
            sr.offsetMin = new Vector2(SideW + 12f, -34f); sr.offsetMax = new Vector2(-48f, -8f);

            // the corner cross
            Button closeBtn = InventoryButtons.CloneButton(gui, _panel, "X", 32f, 28f, Close, "Close the Storage window (Shift + F)");
            RectTransform cbr = (RectTransform)closeBtn.transform;
            cbr.anchorMin = cbr.anchorMax = new Vector2(1f, 1f); cbr.pivot = new Vector2(1f, 1f);
            cbr.anchoredPosition = new Vector2(-Pad, -6f);
            cbr.sizeDelta = new Vector2(32f, 28f);

            // the filter list, beside its button
            BuildFilter(gui, filterY);

            // messages, floated under the bag, for whatever happens anywhere.
            // The backdrop is its own object, fading with the text.
            GameObject nbg = new GameObject("Hoardkeeper_NotesBg", typeof(RectTransform), typeof(Image));
            // The notes and their backdrop are siblings of the panel, not children, so they can
            // float under the bag outside the panel's rect.
            nbg.transform.SetParent(_panel.parent, false);
            _notesBg = nbg.GetComponent<Image>();
            // Neither the backdrop nor the note text catches raycasts, so clicks pass through to
            // the bag below.
            _notesBg.raycastTarget = false;
            _notesBg.rectTransform.anchorMin = _notesBg.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _notesBg.rectTransform.pivot = new Vector2(0f, 1f); // grows down
            nbg.SetActive(false);

            // ShowNotes positions and sizes this text every frame; these anchors only fix its
            // pivot point.
            _notes = InventoryButtons.Text(gui, _panel.parent, 22f, new Color(1f, 0.88f, 0.6f, 1f), TextAlignmentOptions.TopLeft);
            _notes.gameObject.name = "Hoardkeeper_Notes";
            _notes.enableWordWrapping = true;
            _notes.overflowMode = TextOverflowModes.Overflow; // room to grow, not clipped
            _notes.raycastTarget = false;
            _notes.rectTransform.anchorMin = _notes.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _notes.rectTransform.pivot = new Vector2(0f, 1f); // grow down
            _notes.gameObject.SetActive(false);

            // the chests: a scroll over one card per chest
            GameObject vgo = new GameObject("Viewport", typeof(RectTransform));
            // The viewport fills the panel minus the side column, the padding and a 40 px strip at
            // the top for the status line.
            _viewport = (RectTransform)vgo.transform;
            _viewport.SetParent(_panel, false);
            _viewport.anchorMin = Vector2.zero;
            _viewport.anchorMax = Vector2.one;
            _viewport.offsetMin = new Vector2(SideW + Pad, Pad);
            _viewport.offsetMax = new Vector2(-Pad, -40f);
            // RectMask2D clips cards that are scrolled out of the viewport.
            vgo.AddComponent<RectMask2D>();
            // An almost invisible Image gives the viewport a raycast target, so scroll input over
            // gaps between cards still reaches the ScrollRect.
            Image vis = vgo.AddComponent<Image>(); vis.color = new Color(0f, 0f, 0f, 0.001f);

            GameObject cgo = new GameObject("Content", typeof(RectTransform));
            _content = (RectTransform)cgo.transform;
            _content.SetParent(_viewport, false);
            // The content stretches across the viewport and hangs from its top; Refresh sets its
            // height to the laid-out cards.
            _content.anchorMin = new Vector2(0f, 1f); _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.sizeDelta = new Vector2(0f, 10f);

            // The ScrollRect sits on the panel itself and moves the content vertically only,
            // clamped so it cannot scroll past either end.
            ScrollRect scroll = go.AddComponent<ScrollRect>();
            scroll.content = _content;
            scroll.viewport = _viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            // Read once from config when the panel is built.
            scroll.scrollSensitivity = Plugin.ScrollSpeed.Value;

            _rename = InventoryButtons.Field(gui, _panel, "Chest name");
            // Names longer than 30 characters cannot be typed into the field.
            _rename.characterLimit = 30;
            // EndRename runs on submit or when focus leaves the field.
            _rename.onEndEdit.AddListener(EndRename);
            _rename.gameObject.SetActive(false);

            go.SetActive(false);
        }

        /// <summary>
        /// One full-width button in the left column; returns the y for the next one.
        /// </summary>
        private static float Side(InventoryGui gui, string label, float y, Action click, string tip)
        {
            Button b = InventoryButtons.CloneButton(gui, _panel, label, SideW - Pad, 28f, click, tip);
            Place((RectTransform)b.transform, Pad, y, SideW - Pad, 28f);
            return y - 32f;
        }

        /// <summary>
        /// Anchors and pivots at the parent's top-left, so x grows right and a negative y moves
        /// down from the top edge.
        /// </summary>
        private static void Place(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f); r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(w, h);
        }

        private static void ToTop() { if (_content != null) _content.anchoredPosition = Vector2.zero; }

        // filter: the list, with all or one of the tags
        private static void BuildFilter(InventoryGui gui, float y)
        {
            // A popup holding "All" plus every tag, laid out three per row.
            GameObject go = new GameObject("Hoardkeeper_Filter", typeof(RectTransform));
            _filterPop = (RectTransform)go.transform;
            _filterPop.SetParent(_panel, false);
            Skin.Window(gui, _filterPop, go.AddComponent<Image>());

            List<string> choices = new List<string> { "All" };
            choices.AddRange(Tags.All);
            for (int i = 0; i < choices.Count; i++)
            {
                string tag = choices[i];
                // "All" maps to a null filter; every other choice passes its own tag through the
                // captured local.
                Button b = InventoryButtons.CloneButton(gui, _filterPop, tag, 72f, ChipH, () => PickFilter(tag == "All" ? null : tag), null);
                // Example: index 4 goes to column 1, row 1, so x = 8 + 76 = 84 and y = -8 - 30 =
                // -38.
                Place((RectTransform)b.transform, Pad + i % 3 * 76f, -Pad - i / 3 * 30f, 72f, ChipH);
                _filterChips.Add(new KeyValuePair<string, Button>(tag, b));
            }
            // Ceiling of choices / 3. Example: with 7 choices, rows = 9 / 3 = 3 and the popup is
            // 240 wide and 102 tall.
            int rows = (choices.Count + 3 - 1) / 3;
            Place(_filterPop, SideW + 4f, y, 2f * Pad + 3 * 72f + 2 * 4f, 2f * Pad + rows * 30f - 4f);
            go.SetActive(false);
        }

        private static void ToggleFilter()
        {
            if (_filterPop == null) return;
            // Opening relabels the chips so the current choice shows bold; closing just hides the
            // popup.
            bool on = !_filterPop.gameObject.activeSelf;
            _filterPop.gameObject.SetActive(on);
            if (!on) return;
            // Brought to the top of the panel's children so the cards do not draw over it.
            _filterPop.SetAsLastSibling();
            foreach (KeyValuePair<string, Button> kv in _filterChips)
                InventoryButtons.Label(kv.Value, (kv.Key == "All" ? _tagFilter == null : kv.Key == _tagFilter) ? "<b><color=#ffcc55>" + kv.Key + "</color></b>" : kv.Key);
        }

        private static void PickFilter(string tag)
        {
            // The filter is applied in Refresh through Passes on the next frame; this only records
            // it and updates the labels.
            _tagFilter = tag; // null is All
            if (_filterPop != null) _filterPop.gameObject.SetActive(false);
            if (_filterBtn != null) InventoryButtons.Label(_filterBtn, tag == null ? "Filter: All" : "Filter: <color=#ffcc55>" + tag + "</color>");
            _statusAt = 0f;
            ToTop();
        }

        /// <summary>
        /// With a tag chosen, a card passes only when its chest still exists and carries that tag.
        /// </summary>
        private static bool Passes(Section s) => _tagFilter == null || (s.c != null && Tags.Of(s.c).Contains(_tagFilter));

        /// <summary>
        /// Posts a message under the bag; notes stay queued while the window is closed and show, if
        /// still young enough, the next time it opens.
        /// </summary>
        internal static void Note(string text)
        {
            // Inserted at the front, so the list runs newest to oldest and trimming drops from the
            // end.
            _noteList.Insert(0, new KeyValuePair<string, float>(text, Time.time));
            while (_noteList.Count > NoteMax) _noteList.RemoveAt(_noteList.Count - 1);
        }

        /// <summary>
        /// Called every frame while open: ages out notes, places them under the bag and fades each
        /// by its remaining life.
        /// </summary>
        private static void ShowNotes(InventoryGui gui)
        {
            if (_notes == null) return;
            for (int i = _noteList.Count - 1; i >= 0; i--)
                if (Time.time - _noteList[i].Value > NoteLife) _noteList.RemoveAt(i);

            // Notes show only while the window is open and some note is still alive.
            bool show = _open && _noteList.Count > 0;
            if (_notes.gameObject.activeSelf != show) _notes.gameObject.SetActive(show);
            if (_notesBg.gameObject.activeSelf != show) _notesBg.gameObject.SetActive(show);
            if (!show) return;

            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right; indexes 0 and
            // 3 are the bag's bottom corners.
            Vector3[] pc = new Vector3[4];
            gui.m_player.GetWorldCorners(pc);
            RectTransform r = _notes.rectTransform;
            // World offsets are multiplied by the scale and world widths divided by it, converting
            // between canvas units and world space.
            float scale = Mathf.Max(0.01f, r.lossyScale.x);
            r.position = new Vector3(pc[0].x + 6f * scale, pc[0].y - 10f * scale, r.position.z);
            // Bag width less 6 units each side; the 200 height only bounds layout, since overflow
            // lets the text run past it.
            r.sizeDelta = new Vector2((pc[3].x - pc[0].x) / scale - 12f, 200f);

            // on top of everything else under the same parent
            if (r.GetSiblingIndex() != r.parent.childCount - 1) { _notesBg.rectTransform.SetAsLastSibling(); r.SetAsLastSibling(); }

            // newest on top, fading out for its last stretch; the backdrop fades
            // with the newest one
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, float> n in _noteList)
            {
                // Seconds this note has left; only the last NoteFade seconds reduce its alpha.
                float left = NoteLife - (Time.time - n.Value);
                // Example: 0.75 s left gives 0.75 / 1.5 = 0.5, about 128, written as hex 80; a
                // note with more than NoteFade left stays at FF.
                int a = Mathf.Clamp(Mathf.RoundToInt(255f * Mathf.Clamp01(left / NoteFade)), 0, 255);
                sb.Append("<alpha=#").Append(a.ToString("X2")).Append(">").Append(n.Key).Append("\n");
            }
            string text = sb.ToString().TrimEnd('\n');
            if (_notes.text != text) _notes.text = text;
            // Index 0 is the newest note, the last to expire, so the backdrop stays until the
            // final line fades.
            float au = Mathf.Clamp01((NoteLife - (Time.time - _noteList[0].Value)) / NoteFade);
            _notesBg.color = new Color(0f, 0f, 0f, 0.6f * au);
            RectTransform br = _notesBg.rectTransform;
            br.position = new Vector3(r.position.x - 6f * scale, r.position.y + 6f * scale, r.position.z);
            // Sized to the text's preferred height plus a 6 unit margin on every side.
            br.sizeDelta = new Vector2(r.sizeDelta.x + 12f, _notes.preferredHeight + 12f);
        }

        /// One chest's card: a title line, its command buttons, and its own grid.
        private static void Add(InventoryGui gui, Container c, bool skipped)
        {
            // Cards are created with no position or size; Refresh places them, and sets placed
            // once it has.
            Section s = new Section { c = c, skipped = skipped };

            GameObject go = new GameObject("Chest", typeof(RectTransform));
            s.root = (RectTransform)go.transform;
            s.root.SetParent(_content, false);
            s.root.anchorMin = s.root.anchorMax = new Vector2(0f, 1f);
            s.root.pivot = new Vector2(0f, 1f);
            // Skin.Card is given the skipped flag; the title colour below also turns grey for
            // skipped chests.
            Skin.Card(go.AddComponent<Image>(), skipped);

            s.title = InventoryButtons.Text(gui, s.root, 16f, skipped ? new Color(0.6f, 0.6f, 0.6f, 1f) : new Color(1f, 0.82f, 0.45f, 1f), TextAlignmentOptions.Left);
            Place(s.title.rectTransform, Pad, -3f, 240f, BtnH);

            // A skipped card gets only a Use button and a title, no grid or commands.
            if (skipped)
            {
                // The handler checks s.c first because the chest can be destroyed while the card
                // is still on screen; Rebuild then recreates all cards.
                Button use = InventoryButtons.CloneButton(gui, s.root, "Use", 52f, BtnH,
                    () => { if (s.c == null) return; Chests.SetSkipped(c, false); Storage.Rebuild(); }, "Show this chest again and let the buttons use it");
                Corner((RectTransform)use.transform, -6f, -3f, 52f);
                // The width the corner button takes, subtracted from the title's width in Refresh.
                s.btnW = 60f;
            }
            else
            {
                Button skip = InventoryButtons.CloneButton(gui, s.root, "Skip", 50f, BtnH,
                    () => { if (s.c == null) return; Chests.SetSkipped(c, true); Storage.Rebuild(); }, "Leave this chest out of Storage, Stack and Restock (only for you)");
                Corner((RectTransform)skip.transform, -6f, -3f, 50f);

                // the chest's commands, in a row under its title
                float bx = Pad;
                // Each Cmd returns the next x. Example with Pad 8: Gather at 8, Sort at 76, Take
                // all at 128, Tags at 198, Name at 250.
                bx = Cmd(gui, s, "Gather", 64f, bx, () => Actions.Gather(Player.m_localPlayer, c, Live(), Plugin.GatherFromBag.Value),
                    "Bring here every item of the kinds this chest holds, from the other chests");
                bx = Cmd(gui, s, "Sort", 48f, bx, () => { Actions.SortChest(c); Plugin.Say("Chest sorted by " + Actions.OrderName()); },
                    "Sort this chest");
                bx = Cmd(gui, s, "Take all", ChipW, bx, () => Actions.TakeAll(Player.m_localPlayer, c),
                    "Take everything from this chest");
                bx = Cmd(gui, s, "Tags", 48f, bx, () =>
                {
                    // Toggles the chip row; Refresh notices it is visible and moves the grid down
                    // beneath it.
                    if (s.chips == null) return;
                    s.chips.gameObject.SetActive(!s.chips.gameObject.activeSelf);
                    ChipLabels(s);
                }, "Choose which kinds of item belong in this chest; Fill tags sends them here");
                bx = Cmd(gui, s, "Name", 52f, bx, () => StartRename(s), "Give this chest a name (shown when you look at it)");

                s.btnW = 58f;

                // The chips are built hidden for every unskipped card and only shown through the
                // Tags button.
                BuildChips(gui, s);

                // When the clone succeeds the chest is claimed and marked in use; Clear and
                // Refresh unmark it when the card goes away.
                s.grid = CloneGrid(gui, s.root);
                if (s.grid == null) s.skipped = true; // a broken clone just gets left out
                else { Chests.Claim(c); Chests.MarkInUse(c, true); }
            }
            _sections.Add(s);
        }

        /// <summary>
        /// Anchors to the card's top-right, so a negative x insets the button from the right edge.
        /// </summary>
        private static void Corner(RectTransform r, float x, float y, float w)
        {
            r.anchorMin = r.anchorMax = new Vector2(1f, 1f); r.pivot = new Vector2(1f, 1f);
            r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(w, BtnH);
        }

        /// One command button under the title, left to right.
        private static float Cmd(InventoryGui gui, Section s, string label, float w, float x, Action click, string tip)
        {
            // Every command is wrapped so nothing runs once the chest is gone.
            Button b = InventoryButtons.CloneButton(gui, s.root, label, w, BtnH, () => { if (s.c != null) click(); }, tip);
            Place((RectTransform)b.transform, x, -28f, w, BtnH);
            // Leaves a 4 px gap before the next button.
            return x + w + 4f;
        }

        /// <summary>
        /// One toggle button per tag, inside a row that stays hidden until Tags is clicked;
        /// LayChips sets the real positions.
        /// </summary>
        private static void BuildChips(InventoryGui gui, Section s)
        {
            GameObject go = new GameObject("Tags", typeof(RectTransform));
            s.chips = (RectTransform)go.transform;
            s.chips.SetParent(s.root, false);
            // A provisional place and size; Refresh moves the row under the command buttons and
            // LayChips resizes it.
            Place(s.chips, Pad, -30f, 100f, 30f);

            foreach (string tag in Tags.All)
            {
                string t = tag;
                Button b = InventoryButtons.CloneButton(gui, s.chips, tag, ChipW, ChipH, () =>
                {
                    if (s.c == null) return;
                    // Toggles the tag on this chest, then relabels the chips so the new state
                    // shows at once.
                    Tags.Toggle(s.c, t);
                    ChipLabels(s);
                }, null);
                s.chipBtns.Add(new KeyValuePair<string, Button>(tag, b));
            }
            go.SetActive(false);
        }

        /// <summary>
        /// Wraps the chips into as many per row as fit the width and returns the height used.
        /// Example: width 300 gives per = floor(304 / 70) = 4; nine tags make 3 rows, 90 px tall.
        /// </summary>
        private static float LayChips(Section s, float width)
        {
            // The extra 4 px in the numerator lets the last chip in a row omit its trailing gap;
            // at least one per row even when very narrow.
            int per = Mathf.Max(1, Mathf.FloorToInt((width + 4f) / (ChipW + 4f)));
            for (int i = 0; i < s.chipBtns.Count; i++)
                Place((RectTransform)s.chipBtns[i].Value.transform, (i % per) * (ChipW + 4f), -(i / per) * (ChipH + 4f), ChipW, ChipH);
            int rows = (s.chipBtns.Count + per - 1) / per;
            float h = rows * (ChipH + 4f);
            s.chips.sizeDelta = new Vector2(width, h);
            return h;
        }

        private static void ChipLabels(Section s)
        {
            if (s.c == null) return;
            // Tags the chest has are bold gold, the rest grey.
            HashSet<string> mine = Tags.Of(s.c);
            foreach (KeyValuePair<string, Button> kv in s.chipBtns)
                InventoryButtons.Label(kv.Value, mine.Contains(kv.Key) ? "<b><color=#ffcc55>" + kv.Key + "</color></b>" : "<color=#8a8a8a>" + kv.Key + "</color>");
        }

        /// A chest's own grid under the title: a copy of the inventory screen's
        /// chest grid, emptied and wired to this window.
        private static InventoryGrid CloneGrid(InventoryGui gui, Transform parent)
        {
            // Returns null when the screen has no chest grid or the copy fails, and Add then
            // treats the card as skipped.
            InventoryGrid model = GridF.GetValue(gui) as InventoryGrid;
            if (model == null) return null;

            // Copies the whole grid object, including its slot root and child components, under
            // the card.
            GameObject go = UnityEngine.Object.Instantiate(model.gameObject, parent, false);
            go.name = "Grid";
            go.SetActive(true);
            InventoryGrid grid = go.GetComponent<InventoryGrid>();
            // the clone needs a slot root of its own
            if (grid.m_gridRoot == null || grid.m_gridRoot == model.m_gridRoot)
            {
                // If the slot root was not copied with the object, clearing its children would
                // empty the stock grid too, so the copy is dropped.
                Plugin.Log.LogWarning("Storage: the chest grid has an unexpected layout; can't copy it");
                UnityEngine.Object.Destroy(go);
                return null;
            }
            if (!_logged)
            {
                _logged = true;
                RectTransform root = grid.m_gridRoot;
                RectTransform slot = grid.m_elementPrefab != null ? grid.m_elementPrefab.transform as RectTransform : null;
                Plugin.Log.LogInfo($"Storage grid: root under grid={root.IsChildOf(go.transform)} rootAnchors={root.anchorMin}-{root.anchorMax} rootPivot={root.pivot} slot={(slot != null ? $"{slot.anchorMin}-{slot.anchorMax} pivot {slot.pivot} size {slot.sizeDelta}" : "?")} space={grid.m_elementSpace} parts={go.GetComponentsInChildren<Component>(true).Length}");
            }

            // the slots copied from the model go...
            List<GameObject> slots = new List<GameObject>();
            foreach (Transform kid in grid.m_gridRoot) slots.Add(kid.gameObject);
            // The stock slots carry state for the model's inventory; they are unparented before
            // destruction so the slot root is empty at once.
            foreach (GameObject o in slots) { o.transform.SetParent(null, false); UnityEngine.Object.Destroy(o); }
            // ...and so do its scrolling, masks and gamepad hooks
            foreach (ScrollRect sr in go.GetComponentsInChildren<ScrollRect>(true)) sr.enabled = false;
            // Masks would clip the scaled grid; the window's own RectMask2D does the clipping.
            foreach (RectMask2D m in go.GetComponentsInChildren<RectMask2D>(true)) UnityEngine.Object.Destroy(m);
            foreach (Mask m in go.GetComponentsInChildren<Mask>(true)) UnityEngine.Object.Destroy(m);
            // Gamepad hooks and group handlers are removed so these copies do not take part in
            // controller navigation.
            foreach (UIGamePad g in go.GetComponentsInChildren<UIGamePad>(true)) UnityEngine.Object.Destroy(g);
            // the model's drop rule, or one that takes anything
            grid.CanDropDragOntoItem = model.CanDropDragOntoItem ?? (it => true);
            // no scrollbars: the window scrolls as a whole
            foreach (Scrollbar b in go.GetComponentsInChildren<Scrollbar>(true)) b.gameObject.SetActive(false);
            // UIGroupHandler removed for the same reason as the gamepad hooks above.
            foreach (UIGroupHandler gh in go.GetComponentsInChildren<UIGroupHandler>(true)) UnityEngine.Object.Destroy(gh);
            // the copies are lit and clickable, whatever the model's groups were set to
            foreach (CanvasGroup cgr in go.GetComponentsInChildren<CanvasGroup>(true)) { cgr.interactable = true; cgr.blocksRaycasts = true; cgr.alpha = 1f; }
            // Shares the model's UI group reference.
            grid.m_uiGroup = model.m_uiGroup;
            grid.m_ensureVisible = null;

            // slots made on demand on the next update
            ElementsF.SetValue(grid, new List<InventoryElement>());
            // Width and height -1 with an empty element list make the next UpdateInventory build
            // slots for this chest's size.
            WidthF.SetValue(grid, -1);
            HeightF.SetValue(grid, -1);

            // Left clicks go to this class's OnSelected and right clicks to OnRightClick; releases
            // go straight to the stock handler, bound to the gui.
            grid.m_onSelected = (g, it, pos, mod) => OnSelected(g, it, pos, mod);
            grid.m_onRightClick = (g, it, pos) => OnRightClick(g, it);
            grid.m_onReleased = (Action<InventoryGrid, ItemDrop.ItemData, Vector2i>)Delegate.CreateDelegate(
                typeof(Action<InventoryGrid, ItemDrop.ItemData, Vector2i>), gui, ReleasedM);
            // No hover handler on the copies.
            grid.m_onEnter = null;

            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // A provisional offset; Refresh moves the grid below the title, commands and any
            // chips.
            rt.anchoredPosition = new Vector2(Pad, -30f); // under the title and the command buttons

            // the slot root hangs from the top, so rows grow downward
            grid.m_gridRoot.anchorMin = new Vector2(0f, 1f);
            // Stretching across the width with a top pivot keeps the first row fixed as rows are
            // added below.
            grid.m_gridRoot.anchorMax = new Vector2(1f, 1f);
            grid.m_gridRoot.pivot = new Vector2(0.5f, 1f);
            grid.m_gridRoot.anchoredPosition = Vector2.zero;
            return grid;
        }

        /// The slots' click sounds go, once per set of slots; many grids sounding
        /// at once are a muddle and a stutter.
        private static void Mute(Section s)
        {
            // Runs only when the slot count differs from the last call, so slots made by a later
            // rebuild lose their sounds too.
            RectTransform r = s.grid != null ? s.grid.m_gridRoot : null;
            if (r == null || s.muted == r.childCount) return;
            s.muted = r.childCount;
            // ButtonSfx components are destroyed on every slot under the root, including inactive
            // ones.
            foreach (ButtonSfx b in r.GetComponentsInChildren<ButtonSfx>(true)) UnityEngine.Object.Destroy(b);
        }

        /// Hides a tooltip that belongs to something outside the panel while the
        /// mouse is over the panel.
        private static void NoTipsUnder()
        {
            if (_panel == null || TipHoveredF == null) return;
            // Reads the tooltip's static hovered object; nothing to do when no tooltip is showing
            // or it belongs to the panel.
            GameObject over = TipHoveredF.GetValue(null) as GameObject;
            if (over == null || over.transform.IsChildOf(_panel)) return;
            // Only hides while the mouse is within the panel's rect; tooltips elsewhere are left
            // alone.
            if (!RectTransformUtility.RectangleContainsScreenPoint(_panel, Input.mousePosition)) return;
            if (!_tipLogged)
            {
                _tipLogged = true;
                // Logged once, naming the hovered object and its parent.
                Plugin.Log.LogInfo("Storage: hid a tooltip from " + over.name + (over.transform.parent != null ? " < " + over.transform.parent.name : ""));
            }
            UITooltip.HideTooltip();
        }

        /// <summary>
        /// Finds the card owning a cloned grid; null for any grid the window did not make.
        /// </summary>
        private static Section Of(InventoryGrid grid)
        {
            foreach (Section s in _sections) if (s.grid == grid) return s;
            return null;
        }

        /// <summary>
        /// Left-click handler for every cloned chest grid; exceptions are logged rather than thrown
        /// back into the grid.
        /// </summary>
        private static void OnSelected(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            try
            {
                InventoryGui gui = InventoryGui.instance; Player p = Player.m_localPlayer;
                Section s = Of(grid);
                if (gui == null || p == null || s == null || s.c == null) return;
                // Claims the chest before anything changes its inventory.
                Chests.Claim(s.c);

                // Ctrl+click on a chest's item: straight into your bag
                if (mod == InventoryGrid.Modifier.Move && item != null && DragF.GetValue(gui) == null)
                {
                    if (!item.m_shared.m_questItem)
                    {
                        // The stack size is saved first, since a partial move reduces item.m_stack
                        // in place.
                        string n = item.m_shared.m_name; int was = item.m_stack;
                        p.GetInventory().MoveItemToThis(grid.GetInventory(), item);
                        // If the item is still in the chest, only part moved. Example: 50 wood
                        // with room for 30 leaves 20, so moved is 30; if the item left the chest,
                        // all 50 moved.
                        int moved = grid.GetInventory().ContainsItem(item) ? was - item.m_stack : was;
                        if (moved > 0) Note(Shown(n) + " x" + moved + " <color=#bbbbbb>moved to your bag</color>");
                    }
                    return; // quest items stay put
                }

                // Any other click goes to the stock handler with this cloned grid, timed for the
                // perf log.
                Stopwatch w = Stopwatch.StartNew();
                SelectedM.Invoke(gui, new object[] { grid, item, pos, mod });
                w.Stop();
                Perf("click " + mod, w.Elapsed.TotalMilliseconds);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Storage click failed: " + e); }
        }

        private static void OnRightClick(InventoryGrid grid, ItemDrop.ItemData item)
        {
            _chosen = item != null && item.m_shared.m_name != _chosen ? item.m_shared.m_name : null;
            _statusAt = 0f;
            ToTop();
        }

        /// Ctrl+click on one of your own items while the window is open: the item
        /// goes to the chests here instead of the stock handling.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static bool BagMove(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            // Only Ctrl+clicks on an item in the bag grid while the window is open are taken over;
            // everything else runs the stock handler.
            if (!_open || grid != __instance.m_playerGrid || mod != InventoryGrid.Modifier.Move || item == null) return true;

            if (DragF.GetValue(__instance) != null) return true; // something is on the cursor: the stock handling

            // The name is read before the send, since the item may be moved or merged by it.
            string name = item.m_shared.m_name;
            // The note uses Actions.LastMoved and Actions.LastTo, which the send fills in.
            if (Actions.SendToChests(Player.m_localPlayer, item, Live()) && Actions.LastTo != null)
                Note(Shown(name) + " x" + Actions.LastMoved + " <color=#bbbbbb>moved to chest</color> <color=#8fc8ff>" + Chests.Title(Actions.LastTo) + "</color>");
            // Returns false even when nothing moved, so the stock handler never handles this
            // click.
            return false;
        }

        /// While the window is open and no chest is opened the stock way, the
        /// stock chest panel stays hidden and doesn't update
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        [HarmonyPrefix]
        private static bool KeepHeld(InventoryGui __instance)
        {
            // Runs the stock update when the window is closed or a stock chest is open.
            if (!_open || __instance.IsContainerOpen()) return true;
            // The stock chest panel is hidden every frame the window is open.
            __instance.m_container.gameObject.SetActive(false);
            // a cursor stack from an inventory that is neither the bag nor one of
            // the chests shown here is dropped
            if (DragInvF.GetValue(__instance) is Inventory inv && Player.m_localPlayer != null
                && inv != Player.m_localPlayer.GetInventory() && !OursInv(inv))
                SetupDrag.Invoke(__instance, new object[] { null, null, 1 });
            // Skips the stock update entirely.
            return false;
        }

        private static bool OursInv(Inventory inv)
        {
            // True when a card's chest owns this inventory, so KeepHeld leaves that cursor stack
            // alone.
            foreach (Section s in _sections) if (s.c != null && s.c.GetInventory() == inv) return true;
            return false;
        }

        // the window can't outlive the inventory screen it sits beside
        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        [HarmonyPrefix]
        private static void OnHide() { if (_open) Close(); }

        // --- renaming one chest, through the shared field --- //

        private static void StartRename(Section s)
        {
            // The shared field is moved into this card and placed over the title, showing the
            // current name.
            _renaming = s;
            _rename.transform.SetParent(s.root, false);
            RectTransform r = (RectTransform)_rename.transform;
            Place(r, 6f, -2f, 230f, BtnH);
            _rename.text = Chests.Name(s.c);
            _rename.gameObject.SetActive(true);
            // Select plus ActivateInputField gives the field keyboard focus so typing starts at
            // once.
            _rename.Select(); _rename.ActivateInputField();
        }

        private static void EndRename(string text)
        {
            // Read and cleared first, so a second end-edit event for the same field does nothing.
            Section s = _renaming; _renaming = null;
            if (_rename != null) _rename.gameObject.SetActive(false);
            if (s == null || s.c == null) return;
            // Nothing is saved or announced when the text matches the current name.
            if (text != Chests.Name(s.c))
            {
                Chests.SetName(s.c, text);
                // A name that trims to nothing is reported as removed.
                Plugin.Say(text.Trim().Length > 0 ? "Chest named " + text.Trim() : "Chest name removed");
            }
        }

        // --- answering "how slow is it" in the log --- //

        private static readonly Stopwatch _watch = new Stopwatch();
        /// <summary>
        /// Unscaled time before which Perf stays quiet.
        /// </summary>
        private static float _perfAt;

        /// Logs only when something is there to see: our work took a while, or
        /// the frame did. Quiet otherwise.
        private static void Perf(string what, double oursMs)
        {
            // Logs when this class's work took 15 ms or more or the last frame took 120 ms or
            // more. Example: 5 ms of ours in a 50 ms frame logs nothing.
            float frame = Time.unscaledDeltaTime * 1000f;
            if (oursMs < 15 && frame < 120f) return;
            if (Time.unscaledTime < _perfAt) return; // at most one a second
            // Unscaled time keeps the one-second limit working while the game is paused or slowed.
            _perfAt = Time.unscaledTime + 1f;
            Plugin.Log.LogInfo($"[perf] {what}: Hoardkeeper {oursMs:0.0} ms, last frame {frame:0} ms, chests {_sections.Count}, redrawn {_redrawn}");
        }

        /// <summary>
        /// Grids redrawn by the last Refresh, reported in the perf line.
        /// </summary>
        private static int _redrawn;

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        [HarmonyPostfix]
        private static void Tick(InventoryGui __instance)
        {
            // Postfix on the inventory screen's Update; does nothing while the window is closed.
            if (!_open) return;
            try
            {
                Player p = Player.m_localPlayer;
                // The window closes when the player is gone, the inventory screen is hidden, or a
                // stock chest was opened.
                if (p == null || !InventoryGui.IsVisible() || __instance.IsContainerOpen()) { Close(); return; }

                _watch.Reset(); _watch.Start(); _redrawn = 0;

                // while the split dialog is up, the panel lets clicks through to it
                bool splitting = __instance.m_splitDialog != null && __instance.m_splitDialog.IsActive;
                // Writes only on change; while the split dialog is up the panel stops blocking
                // raycasts so the dialog can be clicked.
                if (_panelGroup != null && _panelGroup.blocksRaycasts == splitting) _panelGroup.blocksRaycasts = !splitting;
                Refresh(__instance, p);
                // Runs after Refresh so the notes move above the panel, which Refresh just raised.
                ShowNotes(__instance);
                NoTipsUnder();

                _watch.Stop();
                Perf("frame", _watch.Elapsed.TotalMilliseconds);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Storage window: " + e); Close(); }
        }

        private static void Refresh(InventoryGui gui, Player p)
        {
            // Counts Refresh calls.
            _frame++;
            // The item on the cursor, passed to each grid's UpdateInventory.
            ItemDrop.ItemData drag = DragF.GetValue(gui) as ItemDrop.ItemData;

            // out of range, gone or no longer valid: forget it
            float limit = Plugin.Range.Value + 8f;
            // Walks backwards so RemoveAt does not shift cards not yet checked.
            for (int i = _sections.Count - 1; i >= 0; i--)
            {
                Section s = _sections[i];
                var nv = Chests.View(s.c);
                // Chests are kept until 8 m past the configured range, so small moves at the edge
                // do not drop them; invalid or missing network views drop them at once.
                if (s.c == null || nv == null || !nv.IsValid() || Vector3.Distance(p.transform.position, s.c.transform.position) > limit)
                {
                    if (s.c != null && !s.skipped) Chests.MarkInUse(s.c, false);
                    // the shared rename field goes back under the panel, or it goes with the card
                    if (_rename != null && _rename.transform.parent == s.root) { _rename.transform.SetParent(_panel, false); _rename.gameObject.SetActive(false); }
                    // The dropped card is destroyed, and Fill does not run again here to replace
                    // it.
                    if (s.root != null) UnityEngine.Object.Destroy(s.root.gameObject);
                    _sections.RemoveAt(i);
                }
            }

            // the panel next to the bag. The bag's width: the game's buttons and
            // tab row are siblings of the grid, within its panel but wider, and
            // the window has no business being under them
            gui.m_player.GetWorldCorners(_corners);
            // Index 1 is the bag's top-left corner, so the panel's top lines up with the bag's
            // top.
            float top = _corners[1].y;
            // Index 2 is the bag's top-right; without the button column the panel starts 150
            // scaled units beyond it.
            float left = _corners[2].x + 150f * _panel.lossyScale.x;
            RectTransform col = InventoryButtons.Column;
            if (col != null && col.gameObject.activeInHierarchy)
            {
                col.GetWorldCorners(_corners);
                // With the column visible, its right edge or its furthest button, whichever
                // reaches further, sets the left edge instead.
                left = _corners[2].x;
                // the window's left edge has to clear the furthest button of the column
                foreach (Button b in col.GetComponentsInChildren<Button>())
                {
                    ((RectTransform)b.transform).GetWorldCorners(_corners);
                    left = Mathf.Max(left, _corners[2].x);
                }
            }
            // A 12 unit gap between the column or bag and the window.
            left += 12f;
            float scaleX = Mathf.Max(0.01f, _panel.lossyScale.x), scaleY = Mathf.Max(0.01f, _panel.lossyScale.y);
            _panel.position = new Vector3(left, top, _panel.position.z);
            // A positive configured width wins; otherwise the window runs to 30 px short of the
            // screen's right edge, never under 560. Example: screen 1920, left 1000, scale 1 gives
            // 890.
            float w = Plugin.StorageWidth.Value > 0 ? Plugin.StorageWidth.Value : Mathf.Max(560f, (Screen.width - 30f - left) / scaleX);
            // Likewise the height fills down to 90 units above the bottom, at least 300. Example:
            // top at 900, scale 1 gives 810.
            float h = Plugin.StorageHeight.Value > 0 ? Plugin.StorageHeight.Value : Mathf.Max(300f, (top - 90f) / scaleY);
            _panel.sizeDelta = new Vector2(w, h);
            // Kept last among its siblings so other children of the inventory root do not draw
            // over it.
            if (_panel.GetSiblingIndex() != _panel.parent.childCount - 1) _panel.SetAsLastSibling();

            InventoryButtons.Label(_bagBtn, Plugin.GatherFromBag.Value ? "Bag: on" : "Bag: off");
            // Forgets the rename target once the field has been hidden and lost focus.
            if (_renaming != null && !_rename.isFocused && !_rename.gameObject.activeSelf) _renaming = null;
            // the viewport's real bounds (it shrinks with the window)
            _viewport.GetWorldCorners(_viewCorners);
            // The content stretches across the viewport, so its width is the space the cards
            // share.
            float vw = _content.rect.width;
            const float Cap = 448f;
            // At least two columns. Example: 1000 wide gives floor(1008 / 448) = 2 columns of 496;
            // 1400 wide gives 3 columns of about 461.
            int cols = Mathf.Max(2, Mathf.FloorToInt((vw + Gap) / Cap)); // 448: the widest a card gets per column
            float colW = (vw - Gap * (cols - 1)) / cols;
            string filter = Filter();
            // Searching means a right-click choice or non-empty trimmed search text.
            bool searching = _chosen != null || filter.Length > 0;
            List<Section> shown = new List<Section>(), rest = new List<Section>();
            foreach (Section s in _sections)
            {
                bool pass = Passes(s);
                // Cards failing the tag filter are hidden and left out of layout; their old
                // position stays.
                if (s.root.gameObject.activeSelf != pass) s.root.gameObject.SetActive(pass);
                if (!pass) continue;
                (searching && !s.skipped && Holds(s, filter) ? shown : rest).Add(s);
            }
            // Unskipped cards holding a match go first, in their existing order, followed by the
            // rest.
            shown.AddRange(rest); // chests with the item lead
            foreach (Section s in shown)
            {
                Inventory inv = s.c.GetInventory();
                string shownTags = Tags.Shown(s.c);
                // Title, a skipped marker, and the chest's tags in small blue brackets when it has
                // any.
                string nice = Chests.Title(s.c) + (s.skipped ? "  (skipped)" : "") + (shownTags.Length > 0 ? "  <size=12><color=#8fc8ff>[" + shownTags + "]</color></size>" : "");
                // room for the button it leaves at its right
                s.title.rectTransform.sizeDelta = new Vector2(Mathf.Max(80f, colW - Pad - Gap - s.btnW), BtnH);
                // Assigned only on change, avoiding a text rebuild every frame.
                if (s.title.text != nice) s.title.text = nice;

                // Skipped or gridless cards are a title row only, 34 tall.
                if (s.skipped || s.grid == null) { s.h = 34f; continue; }

                // the grid shrinks to fit the card's inside, never grows past its size
                float aw = colW - 2f * 8f;
                // 58 units clears the 26 px title line and the 24 px command row below it.
                float wantH = 58f; // where the grid starts, below the title and the buttons
                // A visible chip row sits where the grid would start and pushes the grid down by
                // its height plus 4.
                if (s.chips.gameObject.activeSelf) { s.chips.anchoredPosition = new Vector2(Pad, -wantH); wantH += LayChips(s, aw) + 4f; }
                int rows = inv.GetHeight(), rowCols = inv.GetWidth();
                float full = s.grid.m_elementSpace;
                RectTransform gr = (RectTransform)s.grid.transform;
                // The grid's unscaled rect is resized only when the inventory's width or height
                // changes.
                if (rowCols != s.cols || rows != s.rows) { s.cols = rowCols; s.rows = rows; gr.sizeDelta = new Vector2(rowCols * full, rows * full); }
                // Scales down only. Example: 8 columns of 70 units is 560; with aw 480 the scale
                // is about 0.857, and 4 rows then stand 240 tall.
                float sc = Mathf.Min(1f, aw / Mathf.Max(1f, rowCols * full));
                if (Mathf.Abs(gr.localScale.x - sc) > 0.001f) gr.localScale = new Vector3(sc, sc, 1f);
                gr.anchoredPosition = new Vector2(Pad, -wantH);
                // The card height is the grid's top offset, its scaled height and bottom padding;
                // row layout below reads it.
                s.h = wantH + rows * full * sc + Pad;

                // only what's on screen draws; the rest catch up when a scroll shows them.
                // A card not laid out yet has no real position, so it waits a frame.
                s.root.GetWorldCorners(_corners);
                // A card is in view when its bottom is below the viewport's top and its top is
                // above the viewport's bottom, and it has been placed at least once.
                bool inView = s.placed && _corners[0].y < _viewCorners[1].y && _corners[1].y > _viewCorners[0].y;
                if (inView)
                {
                    var view = Chests.View(s.c);
                    // A chest whose ownership moved elsewhere is claimed and marked in use again
                    // before its slots are drawn.
                    if (!view.IsOwner()) { Chests.Claim(s.c); Chests.MarkInUse(s.c, true); }
                    s.grid.UpdateInventory(inv, null, drag);
                    _redrawn++;
                    // Muting follows the redraw, after new slot objects may have been created.
                    Mute(s);
                    if (inView) Tint(s.grid, inv);
                }
            }

            // place in rows, each row as tall as its tallest chest
            float[] tops = new float[cols];
            // Rows of cols cards; every card in a row gets the row's tallest height, and all
            // columns advance together. Example, two columns with heights 200, 34 and 120: row one
            // is 200 tall at 0, row two starts at 208, and the content ends up 336 tall.
            for (int i = 0; i < shown.Count; i += cols)
            {
                float rowH = 0f;
                for (int j = 0; j < cols && i + j < shown.Count; j++) rowH = Mathf.Max(rowH, shown[i + j].h);
                for (int j = 0; j < cols && i + j < shown.Count; j++)
                {
                    Section s = shown[i + j];
                    // Column j sits j column widths plus gaps from the left, at its column's
                    // running top.
                    s.root.anchoredPosition = new Vector2(j * (colW + Gap), -tops[j]);
                    s.root.sizeDelta = new Vector2(colW, rowH);
                    // From now on the in-view test can trust this card's corners.
                    s.placed = true;
                }
                for (int j = 0; j < cols; j++) tops[j] += rowH + Gap;
            }
            float beside = 0f;
            for (int j = 0; j < cols; j++) beside = Mathf.Max(beside, tops[j]);
            // Every column advances by the same amounts, so the largest top is the total content
            // height.
            _content.sizeDelta = new Vector2(0f, beside);

            // The bag is tinted every frame too, so bag items matching the search are marked.
            Tint(gui.m_playerGrid, p.GetInventory());
            // The status text is rebuilt at most every 0.3 s.
            if (Time.time >= _statusAt) { _statusAt = Time.time + 0.3f; Status(p); }
        }

        private static string Filter()
        {
            if (_search == null) return "";
            // Trimmed, so spaces alone do not count as a search.
            return _search.text.Trim();
        }

        private static bool Matches(ItemDrop.ItemData it, string filter)
        {
            // A right-click choice overrides the text and needs an exact internal name match.
            if (_chosen != null) return it.m_shared.m_name == _chosen;
            // Otherwise a case-insensitive substring of the translated name matches. Example:
            // "ore" matches any shown name containing "Ore".
            return Shown(it.m_shared.m_name).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool Holds(Section s, string filter)
        {
            foreach (ItemDrop.ItemData it in s.c.GetInventory().GetAllItems())
                if (Matches(it, filter)) return true;
            // False for a chest with no matching item, which then stays in the second group.
            return false;
        }

        /// While searching, the matching slots get a frame of our own and the
        /// other items are dimmed.
        private static void Tint(InventoryGrid grid, Inventory inv)
        {
            // Grids with no element list yet are left as they are.
            IList elements = ElementsF.GetValue(grid) as IList;
            if (elements == null) return;

            string filter = Filter();
            bool searching = _chosen != null || filter.Length > 0;
            int width = inv.GetWidth();
            // One flag per slot element, indexed like the element list.
            bool[] holds = new bool[elements.Count];
            if (searching)
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    // Row-major slot index from the item's grid position. Example: width 8, item
                    // at (3, 2) gives 19.
                    int idx = it.m_gridPos.y * width + it.m_gridPos.x;
                    // Positions outside the element list are ignored.
                    if (idx >= 0 && idx < holds.Length && Matches(it, filter)) holds[idx] = true;
                }

            for (int i = 0; i < elements.Count; i++)
            {
                InventoryElement el = elements[i] as InventoryElement;
                if (el == null) continue;
                Transform hit = el.transform.Find("Hoardkeeper_Hit");
                // A slot is framed only while searching and when its item matches.
                bool on = searching && holds[i];
                // The frame object is created the first time a slot needs it and then only
                // toggled.
                if (on && hit == null) hit = NewHit(el.transform);
                // Frames are hidden again when the search ends, which is how Close clears the bag.
                if (hit != null && hit.gameObject.activeSelf != on) hit.gameObject.SetActive(on);
                // the items that don't match are dimmed
                if (searching && !holds[i] && el.m_icon.enabled) el.m_icon.color = new Color(1f, 1f, 1f, 0.18f);
            }
        }

        /// Our own fill over one slot, under its icon.
        private static Transform NewHit(Transform slot)
        {
            // A tinted fill as the slot's first child, so it draws beneath the icon and other slot
            // graphics.
            GameObject hg = new GameObject("Hoardkeeper_Hit", typeof(RectTransform), typeof(Image));
            RectTransform rt = (RectTransform)hg.transform;
            rt.SetParent(slot, false);
            rt.SetAsFirstSibling();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // Inset 1 unit on each side of the slot.
            rt.offsetMin = new Vector2(1f, 1f); rt.offsetMax = new Vector2(-1f, -1f);
            Image img = hg.GetComponent<Image>();
            img.color = new Color(0.35f, 0.85f, 1f, 0.45f);
            // Not a raycast target, so clicks still reach the slot.
            img.raycastTarget = false;
            return rt;
        }

        private static void Status(Player p)
        {
            // Counts only Live chests, so skipped cards are left out of both lines.
            List<Container> chests = Live();
            string filter = Filter();
            string line;
            if (_chosen != null || filter.Length > 0)
            {
                // stacks adds up item counts and pieces counts matching slots.
                int stacks = 0, pieces = 0, nchests = 0;
                foreach (Container c in chests)
                {
                    bool any = false;
                    foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems())
                        if (Matches(it, filter)) { stacks += it.m_stack; pieces++; any = true; }
                    // A chest counts once however many matching slots it has.
                    if (any) nchests++;
                }
                int mine = 0;
                // The bag's matching count is shown apart from the chests.
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                    if (Matches(it, filter)) mine += it.m_stack;
                string what = _chosen != null ? Shown(_chosen) : "\"" + filter + "\"";
                // Example: 20 and 50 of the item in one chest and 5 in the bag read "X: 70 in 1
                // chest (2 stacks), 5 in your bag".
                line = what + ": " + stacks + " in " + nchests + " chest" + (nchests == 1 ? "" : "s") + " (" + pieces + " stack" + (pieces == 1 ? "" : "s")
                    + ")" + (mine > 0 ? ", " + mine + " in your bag" : "")
                    + (_chosen != null ? "   <color=#999999>right-click again to clear</color>" : "");
            }
            else
            {
                // With no search: the number of live chests, the range, the current sort order and
                // a short hint.
                line = chests.Count + " chest" + (chests.Count == 1 ? "" : "s") + " within " + Mathf.RoundToInt(Plugin.Range.Value) + " m   <color=#999999>sort by "
                        + Actions.OrderName() + " · right-click an item to find it all · Ctrl + click sends</color>";
            }
            // Assigned only on change, avoiding a text rebuild.
            if (_status.text != line) _status.text = line;
        }

        // the keys that still reach the game while typing: Enter, the mouse
        // buttons, Shift and Ctrl
        private static bool Free(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    return true;
            }
            // Unity numbers Mouse0 to Mouse6 consecutively, so one range test covers every mouse
            // button.
            if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) return true;
            return k == KeyCode.LeftShift || k == KeyCode.RightShift || k == KeyCode.LeftControl || k == KeyCode.RightControl;
        }

        /// While a text box is being typed in, keyboard reads are switched off
        [HarmonyPatch]
        private static class KeyBlock
        {
            /// <summary>
            /// Targets the low-level key read by name, so every key query through it is filtered.
            /// </summary>
            static MethodBase TargetMethod() => AccessTools.Method(typeof(ZInput), "TryGetKeyStateLowLevel");
            static bool Prefix(KeyCode keyCode, ref bool __result)
            {
                // Reports "not pressed" and skips the original unless the window or ChestName is
                // not typing or the key is one of the free ones.
                if (!Typing() || Free(keyCode)) return true;
                __result = false; return false;
            }
        }

        /// <summary>
        /// Does the same for named input buttons.
        /// </summary>
        [HarmonyPatch]
        private static class ButtonBlock
        {
            static MethodBase TargetMethod() => AccessTools.Method(typeof(ZInput), "TryGetButtonState");
            static bool Prefix(string name, ref bool __result)
            {
                // Null names and names beginning with "Mouse" pass through, so clicking still
                // works while a box has focus.
                if (!Typing() || name == null || name.StartsWith("Mouse")) return true; // clicks go through
                __result = false; return false;
            }
        }
    }
}

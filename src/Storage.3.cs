using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hoardkeeper
{
    // A window over the chests near you, in one place. They lie in cards, each with a
    // header of its own buttons above the chest's grid.
    //
    // Clicking a slot picks up or puts down, shift + click splits, control + click on your
    // bag sends that stack to the chests, and right-clicking an item finds all of it.
    [HarmonyPatch]
    internal static class Storage
    {
        /// <summary>
        /// Header chips are 66 wide with a 4 gap, so LayChips steps them 70 across and 30 down.
        /// </summary>
        private const float ChipW = 66f;
        private const float ChipH = 26f;
        private const float Pad = 8f;
        private const float Gap = 8f;
        private const float SideW = 158f;
        private const float TitleH = 26f;
        private const float BtnW = 62f;
        private const float BtnH = 24f;
        /// <summary>
        /// Narrowest a card may be before the window drops to fewer per row. It is never fewer than
        /// two.
        /// </summary>
        private const float CardMin = 440f;
        private const float Head = 26f;

        /// <summary>
        /// One chest's card. It is built once in Add and laid out again each frame in Refresh.
        /// </summary>
        private class Section
        {
            public Container Chest;
            /// <summary>
            /// Skipped cards show only a title and a Use button. They get no grid, are never marked
            /// in use and are left out of Live.
            /// </summary>
            public bool skipped;
            public RectTransform root;
            public InventoryGrid grid;
            public TextMeshProUGUI title;
            public float btnW;
            public float Height;
            public RectTransform chips;            // the category chips for this chest
            public readonly List<KeyValuePair<string, Button>> chipBtns = new List<KeyValuePair<string, Button>>();
            /// <summary>
            /// -1 means the sounds have never been stripped. Mute runs again only when the slot
            /// count differs from this.
            /// </summary>
            public int muted = -1;                 // child count the sounds were stripped at
            /// <summary>
            /// -1 forces the first Refresh to size the grid, since no real inventory is -1 wide.
            /// </summary>
            public int rows = -1, cols = -1;       // what the grid was laid out to
        }

        static bool _open;
        static readonly List<Section> _sections = new List<Section>();
        static RectTransform _panel, _viewport, _content;
        static TMP_InputField _search, _rename;
        static Section _renaming;
        static TextMeshProUGUI _status;
        static Button _bagBtn;

        static readonly MethodInfo SelectedM = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
        static readonly MethodInfo ReleasedM = AccessTools.Method(typeof(InventoryGui), "OnReleasedItem");
        static readonly MethodInfo CloseM = AccessTools.Method(typeof(InventoryGui), "CloseContainer");
        static readonly MethodInfo SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        static readonly FieldInfo DragF = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        static readonly FieldInfo DragInvF = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        static readonly FieldInfo ElementsF = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        static readonly FieldInfo WidthF = AccessTools.Field(typeof(InventoryGrid), "m_width");
        static readonly FieldInfo HeightF = AccessTools.Field(typeof(InventoryGrid), "m_height");
        static readonly FieldInfo GridF = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
        static readonly FieldInfo TipHoveredF = AccessTools.Field(typeof(UITooltip), "m_hovered");
        /// <summary>
        /// Keyed by the item's raw name, holding the localized text. Entries are never removed.
        /// </summary>
        static readonly Dictionary<string, string> _shown = new Dictionary<string, string>();

        /// <summary>
        /// Raw name of the right-clicked item. While set, it overrides the search text for
        /// matching.
        /// </summary>
        static string _chosen;
        /// <summary>
        /// Time.time when Status next runs. Setting it to 0 makes the next Refresh recount at once.
        /// </summary>
        static float _statusAt;
        static int _frame;
        static bool _logged, _tipLogged;

        internal static bool IsOpen() { return _open; }

        internal static bool Holds(Container c)
        {
            if (!_open) return false;
            foreach (Section s in _sections)
                if (s.Chest == c) return true;
            return false;
        }

        /// <summary>
        /// The rename box counts only while it is shown, so a hidden field that kept focus doesn't
        /// block the game's keys.
        /// </summary>
        internal static bool Typing()
        {
            return (_search != null && _search.isFocused)
                || (_rename != null && _rename.gameObject.activeSelf && _rename.isFocused)
                || ChestName.Typing();
        }

        /// <summary>
        /// Only the chests that buttons may act on: non-skipped and still present.
        /// </summary>
        static List<Container> Live()
        {
            List<Container> all = new List<Container>();
            foreach (Section s in _sections)
                if (!s.skipped && s.Chest != null) all.Add(s.Chest);
            return all;
        }

        internal static void Toggle()
        {
            try
            {
                // Any exception is logged here so a broken window can't break the caller's input
                // handling.
                if (_open) Close(); else Open();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Storage window failed: " + e);
            }
        }

        static void Open()
        {
            InventoryGui gui = InventoryGui.instance;
            Player p = Player.m_localPlayer;
            if (gui == null || p == null) return;

            // The window lives inside the inventory UI, so that UI must be visible first.
            if (!InventoryGui.IsVisible()) gui.Show(null, 1);
            // A chest the game already has open would otherwise sit under this window alongside
            // its own grid.
            if (gui.IsContainerOpen()) CloseM.Invoke(gui, null);
            // Build returns without a panel when the game UI lacks the parts it copies, so check
            // again.
            if (_panel == null) Build(gui);
            if (_panel == null) return;

            _open = true;
            _chosen = null;
            Fill(gui, p);
            _panel.gameObject.SetActive(true);
            _panel.SetAsLastSibling();
            _content.anchoredPosition = Vector2.zero;

            if (_sections.Count == 0)
                Plugin.Say("No chests within " + Mathf.RoundToInt(Plugin.Range.Value) + " m");
        }

        /// <summary>
        /// Sections are only appended, so the caller must have cleared them first.
        /// </summary>
        static void Fill(InventoryGui gui, Player p)
        {
            List<Container> shown = Chests.Near(p, Plugin.Range.Value, true);
            List<Container> normal = new List<Container>();
            List<Container> skipped = new List<Container>();
            foreach (Container c in shown)
                (Chests.Skipped(c) ? skipped : normal).Add(c);

            int cap = Plugin.MaxChests.Value;
            // Unskipped chests fill the cap first. Skipped ones only take the places left over.
            foreach (Container c in normal) if (_sections.Count < cap) Add(gui, c, false);
            foreach (Container c in skipped) if (_sections.Count < cap) Add(gui, c, true);
        }

        static void Clear(InventoryGui gui)
        {
            // gui may be null while the game is shutting down. The sections are still torn down
            // below.
            if (gui != null)
            {
                // Put back whatever this window had on the cursor, before its grids and
                // inventories are thrown away.
                Inventory d = DragInvF.GetValue(gui) as Inventory;
                // An item held from the player's own bag stays on the cursor. Anything held from a
                // chest grid is dropped from the drag.
                if (d != null && Player.m_localPlayer != null && d != Player.m_localPlayer.GetInventory())
                    SetupDrag.Invoke(gui, new object[] { null, null, 1 });
            }

            if (_rename != null)
            {
                // The rename box may be parented to a card. It has to move back to the panel
                // before the cards are destroyed, or it goes with them.
                _rename.transform.SetParent(_panel, false);
                _rename.gameObject.SetActive(false);
            }
            _renaming = null;

            foreach (Section s in _sections)
            {
                // This matches Add, which marks only unskipped chests with a grid. A card whose
                // grid failed was turned skipped there.
                if (s.Chest != null && !s.skipped) Chests.MarkInUse(s.Chest, false);
                if (s.root != null) UnityEngine.Object.Destroy(s.root.gameObject);
            }
            _sections.Clear();
        }

        static void Close()
        {
            Clear(InventoryGui.instance);
            // The flag is cleared after Clear, so the patches stay active while the window tears
            // down.
            _open = false;
            _chosen = null;
            if (_search != null) _search.text = "";
            // With nothing searched, Tint takes the search marks off the bag.
            if (InventoryGui.instance != null && Player.m_localPlayer != null) Tint(InventoryGui.instance.m_playerGrid, Player.m_localPlayer.GetInventory());
            if (_panel != null) _panel.gameObject.SetActive(false);
        }

        // Throw away every chest's grid and start again, keeping the scroll position.
        // Used when a chest is skipped or used, so its layout picks up straight away.
        static void Rebuild()
        {
            InventoryGui gui = InventoryGui.instance;
            // Keep the scroll offset. Fill lays the cards out again in the same order, so the view
            // lands near where it was.
            Vector2 at = _content.anchoredPosition;
            Clear(gui);
            Fill(gui, Player.m_localPlayer);
            _content.anchoredPosition = at;
        }

        static CanvasGroup _bagGroup;

        // hide/show the bag underneath, or the chests are lost inside it.
        static void ShowBag(bool on)
        {
            if (_bagGroup == null) return;
            _bagGroup.alpha = on ? 1f : 0f;
            _bagGroup.blocksRaycasts = on;
        }

        static void Build(InventoryGui gui)
        {
            // Both are copied for the window's look and buttons. Without them nothing is built and
            // Open gives up.
            if (gui.m_container == null || gui.m_takeAllButton == null) return;

            GameObject go = new GameObject("Hoardkeeper_Storage", typeof(RectTransform));
            _panel = (RectTransform)go.transform;
            _panel.SetParent(gui.m_inventoryRoot != null ? gui.m_inventoryRoot : gui.m_container.parent, false);
            _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
            // Top-left pivot, so setting position in Refresh places the window's top-left corner.
            _panel.pivot = new Vector2(0f, 1f);
            Skin.Window(gui, _panel, go.AddComponent<Image>());

            _search = InventoryButtons.Field(gui, _panel, "Find item...");
            Place(_search.transform as RectTransform, Pad, -Pad, 150f, 28f);
            _search.onValueChanged.AddListener(delegate(string s)
            {
                _chosen = null;
                _statusAt = 0f;   // recount on the next look, don't wait out the timer
            });

            // Side buttons start under the search box and step down 32 each (28 tall plus a 4
            // gap).
            float y = -44f;
            y = Side(gui, "Sort all", y, new Action(delegate()
            {
                Actions.SortAll(Live());
            }), "Sort every chest here (order: Shift + T)");
            y = Side(gui, "Tidy up", y, new Action(delegate()
            {
                Actions.Tidy(Live());
            }), "Each kind of item into the chest that holds the most of it, then sort them all");
            y = Side(gui, "Stack", y, new Action(delegate()
            {
                Actions.QuickStack(Player.m_localPlayer);
            }), "Your items into the chests that hold the same item (Shift + Q)");
            y = Side(gui, "Fill tags", y, new Action(delegate()
            {
                Tags.Fill(Player.m_localPlayer, Live(), null);
            }), "Send every item to the chest tagged with its category (Food, Ores, Wood...), from your bag and from chests not tagged for it. Tag a chest with its Tags button");

            _bagBtn = InventoryButtons.CloneButton(gui, _panel, "Bag: off", 150f, 28f, new Action(delegate()
            {
                // Only the setting changes here. Refresh relabels the button each frame from the
                // setting.
                Plugin.GatherFromBag.Value = !Plugin.GatherFromBag.Value;
            }), "Gather also takes from your bag (never hotbar, locked, favorite or worn)");
            Place(_bagBtn.transform as RectTransform, Pad, y, 150f, 28f);
            y -= 32f;
            y = Side(gui, "Close", y, new Action(Close), "Close the Storage window (Shift + F)");
            // The keys listed where they act, instead of one long line nobody reads.
            TextMeshProUGUI keys = InventoryButtons.Text(gui, _panel, 13f, new Color(0.85f, 0.82f, 0.75f, 1f),
                TextAlignmentOptions.TopLeft);
            keys.enableWordWrapping = true;
            keys.overflowMode = TextOverflowModes.Overflow;
            keys.lineSpacing = -6f;
            keys.text =
                "<color=#ffcc66>Keys</color>\n" +
                "<color=#ffe0a0>Shift+F</color> open / close\n" +
                "<color=#ffe0a0>Click</color> pick up / put\n" +
                "<color=#ffe0a0>Shift+click</color> split\n" +
                "<color=#ffe0a0>Ctrl+click</color> send across\n" +
                "<color=#ffe0a0>Right-click</color> find all of it\n" +
                "<color=#ffe0a0>T</color> sort  <color=#ffe0a0>Shift+T</color> order\n" +
                "<color=#ffe0a0>Alt+click</color> lock bag slot\n" +
                "<color=#ffe0a0>Alt+right-click</color> favorite\n" +
                "<color=#ffe0a0>Shift+Q</color> stack nearby\n" +
                "<color=#ffe0a0>Shift+R</color> restock";
            // The key list sits under the last side button. Its height overflows freely rather
            // than clipping.
            Place(keys.rectTransform, 10f, y - 6f, 148f, 300f);
            // Over the empty strip beside the buttons, with the close button at the corner.
            _status = InventoryButtons.Text(gui, _panel, 15f, new Color(1f, 0.85f, 0.55f, 1f), TextAlignmentOptions.MidlineLeft);
            RectTransform sr = _status.rectTransform;
            sr.anchorMin = new Vector2(0f, 1f);
            sr.anchorMax = new Vector2(1f, 1f);
            sr.pivot = new Vector2(0f, 1f);
            // The strip starts just right of the side column and stops 48 short of the right edge,
            // which leaves room for the X button.
            sr.offsetMin = new Vector2(SideW + 12f, -34f);
            sr.offsetMax = new Vector2(-48f, -8f);

            Button x = InventoryButtons.CloneButton(gui, _panel, "X", 32f, 28f, new Action(Close),
                "Close the Storage window (Shift + F)");
            RectTransform xr = x.transform as RectTransform;
            xr.anchorMin = xr.anchorMax = new Vector2(1f, 1f);
            xr.pivot = new Vector2(1f, 1f);
            xr.anchoredPosition = new Vector2(-Pad, -6f);
            xr.sizeDelta = new Vector2(32f, 28f);

            // Scrolling belongs on the area, not on each chest's slots. The viewport is
            // the clipping mask.
            GameObject vp = new GameObject("Viewport", typeof(RectTransform));
            _viewport = (RectTransform)vp.transform;
            _viewport.SetParent(_panel, false);
            _viewport.anchorMin = Vector2.zero;
            _viewport.anchorMax = Vector2.one;
            // The side column is kept clear on the left. The top leaves room for the title strip
            // and the status line.
            _viewport.offsetMin = new Vector2(SideW + 8f, Pad);
            _viewport.offsetMax = new Vector2(-Pad, -(TitleH + 14f));
            vp.AddComponent<RectMask2D>();
            Image vimg = vp.AddComponent<Image>();
            vimg.color = new Color(0f, 0f, 0f, 0.001f);   // invisible, but takes the wheel

            GameObject co = new GameObject("Content", typeof(RectTransform));
            _content = (RectTransform)co.transform;
            _content.SetParent(_viewport, false);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            // The height is only a start. Refresh sets it to the packed height of all rows each
            // frame.
            _content.sizeDelta = new Vector2(0f, 10f);

            ScrollRect scroll = go.AddComponent<ScrollRect>();
            scroll.content = _content;
            scroll.viewport = _viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped, with no inertia, so the content can't be dragged past its ends and drift
            // back.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = Plugin.ScrollSpeed.Value;

            _rename = InventoryButtons.Field(gui, _panel, "Chest name");
            // Names are capped at 30 characters. The field is shared by all cards and moved into
            // whichever one is being renamed.
            _rename.characterLimit = 30;
            _rename.onEndEdit.AddListener(EndRename);
            _rename.gameObject.SetActive(false);

            // The window starts hidden. Open shows it after Fill.
            go.SetActive(false);
        }

        // A button down the left side.
        static float Side(InventoryGui gui, string label, float y, Action click, string tip)
        {
            Button b = InventoryButtons.CloneButton(gui, _panel, label, 150f, 28f, click, tip);
            Place(b.transform as RectTransform, Pad, y, 150f, 28f);
            return y - 32f;
        }

        /// <summary>
        /// Top-left anchor and pivot. A negative y moves the element down from the parent's top
        /// edge.
        /// </summary>
        static void Place(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, y);
            r.sizeDelta = new Vector2(w, h);
        }

        // One chest's whole page, with the game's own chest grid, shown inside its own
        // box under a header of the chest's name and buttons.
        static void Add(InventoryGui gui, Container c, bool skipped)
        {
            Section s = new Section();
            s.Chest = c;
            s.skipped = skipped;

            GameObject go = new GameObject("Chest", typeof(RectTransform));
            s.root = (RectTransform)go.transform;
            s.root.SetParent(_content, false);
            s.root.anchorMin = s.root.anchorMax = new Vector2(0f, 1f);
            s.root.pivot = new Vector2(0f, 1f);
            Skin.Card(go.AddComponent<Image>(), skipped);

            s.title = InventoryButtons.Text(gui, s.root, 16f,
                skipped ? new Color(0.6f, 0.6f, 0.6f, 1f) : new Color(1f, 0.82f, 0.45f, 1f),
                TextAlignmentOptions.MidlineLeft);
            // Kept clear of the top right buttons.
            Place(s.title.rectTransform, Pad, -3f, 240f, BtnH);

            if (skipped)
            {
                Button to = InventoryButtons.CloneButton(gui, s.root, "Use", 52f, BtnH,
                    new Action(delegate()
                    {
                        // The lambda tests s.Chest, because the section outlives a chest that has
                        // since been destroyed. Rebuild recreates every card so this one reappears
                        // as a full chest.
                        if (s.Chest != null) { Chests.SetSkipped(c, false); Rebuild(); }
                    }), "Show this chest again and let the buttons use it");
                Corner(to.transform as RectTransform,
                    -6f, -3f, 52f);
                // Width kept clear at the title's right for the corner button. Refresh subtracts
                // it from the title's width.
                s.btnW = 60f;
            }
            else
            {
                Button to = InventoryButtons.CloneButton(gui, s.root, "Skip", 50f, BtnH,
                    new Action(delegate()
                    {
                        if (s.Chest != null) { Chests.SetSkipped(c, true); Rebuild(); }
                    }), "Leave this chest out of Storage, Stack and Restock (only for you)");
                Corner(to.transform as RectTransform, -6f, -3f, 50f);

                float cc = Pad;
                cc = Cmd(gui, s, "Gather", 64f, cc,
                    delegate() { Actions.Gather(Player.m_localPlayer, c, Live(), Plugin.GatherFromBag.Value); },
                    "Bring here every item of the kinds this chest holds, from the other chests");
                cc = Cmd(gui, s, "Sort", 48f, cc,
                    delegate()
                    {
                        Actions.SortChest(c);
                        Plugin.Say("Chest sorted by " + Actions.OrderName());
                    }, "Sort this chest");
                cc = Cmd(gui, s, "Take all", ChipW, cc,
                    delegate() { Actions.TakeAll(Player.m_localPlayer, c); },
                    "Take everything from this chest");
                cc = Cmd(gui, s, "Tags", 48f, cc,
                    delegate()
                    {
                        if (s.chips != null)
                        {
                            // Toggling only flips visibility. Refresh notices the change and
                            // pushes the grid down below the chips.
                            s.chips.gameObject.SetActive(!s.chips.gameObject.activeSelf);
                            ChipLabels(s);
                        }
                    }, "Choose which kinds of item belong in this chest; Fill tags sends them here");
                cc = Cmd(gui, s, "Name", 52f, cc,
                    delegate() { StartRename(s); }, "Give this chest a name (shown when you look at it)");

                s.btnW = 58f;  // what the title leaves for the header buttons

                // each category gets a little chip, clicked to turn it on or off
                BuildChips(gui, s);

                s.grid = CloneGrid(gui, s.root);
                // Nothing here is reachable, so treat it like a skipped chest: shown,
                // not laid out, not offered to anything that fills chests.
                if (s.grid == null) { s.skipped = true; }
                else { Chests.Claim(c); Chests.MarkInUse(c, true); }
            }

            _sections.Add(s);
        }

        static void Corner(RectTransform r, float x, float y, float w)
        {
            r.anchorMin = r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(1f, 1f);
            r.anchoredPosition = new Vector2(x, y);
            r.sizeDelta = new Vector2(w, BtnH);
        }

        // A clone button, resized, in the chest's header row. Returns the x for the next one.
        static float Cmd(InventoryGui gui, Section s, string label, float w, float x, Action click, string tip)
        {
            Button b = InventoryButtons.CloneButton(gui, s.root, label, w, BtnH,
                new Action(delegate() { if (s.Chest != null) click(); }), tip);
            Place(b.transform as RectTransform, x, -28f, w, BtnH);
            return x + w + 4f;
        }

        // One category per chip, clicked to turn it on or off: the chest is tagged as its
        // name shows. They're revealed by the Tags button.
        static void BuildChips(InventoryGui gui, Section s)
        {
            GameObject go = new GameObject("Tags", typeof(RectTransform));
            s.chips = (RectTransform)go.transform;
            s.chips.SetParent(s.root, false);
            Place(s.chips, Pad, -30f, 100f, 30f);

            foreach (string tag in Tags.All)
            {
                // Copied into a local so each chip's lambda keeps its own tag.
                string t = tag;
                Button b = InventoryButtons.CloneButton(gui, s.chips, tag, ChipW, ChipH,
                    new Action(delegate()
                    {
                        if (s.Chest != null) { Tags.Toggle(s.Chest, t); ChipLabels(s); }
                    }), null);
                s.chipBtns.Add(new KeyValuePair<string, Button>(tag, b));
            }
            go.SetActive(false);
        }

        // Row by row, as many across as fit the width. Returns the height they take.
        static float LayChips(Section s, float width)
        {
            // For example, a width of 424 gives floor(428 / 70) = 6 chips per row. Fourteen tags
            // then take 3 rows, 90 high. At least one chip per row, even when the width is tiny.
            int per = Mathf.Max(1, Mathf.FloorToInt((width + 4f) / 70f));
            for (int i = 0; i < s.chipBtns.Count; i++)
                Place(s.chipBtns[i].Value.transform as RectTransform,
                    (i % per) * 70f, -(i / per) * 30f, ChipW, ChipH);
            int rows = (s.chipBtns.Count + per - 1) / per;
            float h = rows * 30f;
            // The chips stay inside the card's inner width. The returned height pushes the grid
            // down.
            s.chips.sizeDelta = new Vector2(width, h);
            return h;
        }

        // Which categories this chest takes, on the chips (bold gold) and in the label.
        static void ChipLabels(Section s)
        {
            if (s.Chest == null) return;
            // The chips are relabelled from the chest's stored tags after every toggle, not
            // flipped locally.
            HashSet<string> on = Tags.Of(s.Chest);
            foreach (KeyValuePair<string, Button> kv in s.chipBtns)
                InventoryButtons.Label(kv.Value, on.Contains(kv.Key)
                    ? "<b><color=#ffcc55>" + kv.Key + "</color></b>"
                    : "<color=#8a8a8a>" + kv.Key + "</color>");
        }

        // The game's own chest grid, drawn with its own method - same look, its own size.
        static InventoryGrid CloneGrid(InventoryGui gui, Transform parent)
        {
            InventoryGrid src = GridF.GetValue(gui) as InventoryGrid;
            if (src == null) return null;

            // Copied from the game's chest grid, so prefab, spacing and look match its own.
            GameObject go = UnityEngine.Object.Instantiate(src.gameObject, parent, false);
            go.name = "Grid";
            go.SetActive(true);
            InventoryGrid grid = go.GetComponent<InventoryGrid>();
            // If the root is missing or still points at the original, the copy can't get slots of
            // its own.
            if (grid.m_gridRoot == null || grid.m_gridRoot == src.m_gridRoot)
            {
                Plugin.Log.LogWarning("Storage: the chest grid has an unexpected layout; can't copy it");
                UnityEngine.Object.Destroy(go);
                return null;
            }

            if (!_logged)
            {
                _logged = true;
                RectTransform gr = grid.m_gridRoot;
                RectTransform sl = grid.m_elementPrefab != null ? grid.m_elementPrefab.transform as RectTransform : null;
                Plugin.Log.LogInfo("Storage grid: root under grid=" + gr.IsChildOf(go.transform) +
                    " rootAnchors=" + gr.anchorMin + "-" + gr.anchorMax + " rootPivot=" + gr.pivot +
                    " slot=" + (sl != null ? sl.anchorMin + "-" + sl.anchorMax + " pivot " + sl.pivot + " size " + sl.sizeDelta : "?") +
                    " space=" + grid.m_elementSpace + " parts=" + go.GetComponentsInChildren<Component>(true).Length);
            }

            // Take the cloned slots away and let the game build its own.
            List<GameObject> old = new List<GameObject>();
            foreach (Transform slot in grid.m_gridRoot) old.Add(slot.gameObject);
            // Unparented first, because Destroy waits until the end of the frame and the children
            // would otherwise still be counted and laid out.
            foreach (GameObject slot in old) { slot.transform.SetParent(null, false); UnityEngine.Object.Destroy(slot); }

            // Both are attached components that enable themselves, so disabling the
            // object alone isn't enough - and a grid's own wheel handling isn't wanted.
            foreach (ScrollRect sr in go.GetComponentsInChildren<ScrollRect>(true)) sr.enabled = false;
            foreach (RectMask2D rm in go.GetComponentsInChildren<RectMask2D>(true)) UnityEngine.Object.Destroy(rm);
            foreach (Mask m in go.GetComponentsInChildren<Mask>(true)) UnityEngine.Object.Destroy(m);
            foreach (UIGamePad gp in go.GetComponentsInChildren<UIGamePad>(true)) UnityEngine.Object.Destroy(gp);

            // CanDropDragOntoItem is only assigned on non-player grids, so the one from
            // the Inventory tab arrives null - and the game calls it unconditionally.
            // Putting something onto a stack of the same item then throws and, because
            // the click handler is already half run, takes the rest of it with it.
            grid.CanDropDragOntoItem = src.CanDropDragOntoItem ?? ((ItemDrop.ItemData it) => true);
            foreach (Scrollbar sb in go.GetComponentsInChildren<Scrollbar>(true)) sb.gameObject.SetActive(false);
            foreach (UIGroupHandler gh in go.GetComponentsInChildren<UIGroupHandler>(true)) UnityEngine.Object.Destroy(gh);
            foreach (CanvasGroup cg in go.GetComponentsInChildren<CanvasGroup>(true))
            {
                // A hidden chest panel may have left its groups faded or non-interactive. The copy
                // has to take clicks.
                cg.interactable = true;
                cg.blocksRaycasts = true;
                cg.alpha = 1f;
            }

            grid.m_uiGroup = src.m_uiGroup;
            grid.m_ensureVisible = null;
            // An empty slot list and a size of -1 make the game's UpdateInventory build fresh
            // slots sized to this chest.
            ElementsF.SetValue(grid, new List<InventoryElement>());
            WidthF.SetValue(grid, -1);
            HeightF.SetValue(grid, -1);

            grid.m_onSelected = delegate(InventoryGrid g, ItemDrop.ItemData it, Vector2i pos, InventoryGrid.Modifier mod)
            {
                OnSelected(g, it, pos, mod);
            };
            grid.m_onRightClick = delegate(InventoryGrid g, ItemDrop.ItemData it, Vector2i pos) { OnRightClick(g, it); };
            grid.m_onReleased = (Action<InventoryGrid, ItemDrop.ItemData, Vector2i>)
                Delegate.CreateDelegate(typeof(Action<InventoryGrid, ItemDrop.ItemData, Vector2i>), gui, ReleasedM);
            grid.m_onEnter = null;

            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(Pad, -30f);
            grid.m_gridRoot.anchorMin = new Vector2(0f, 1f);
            grid.m_gridRoot.anchorMax = new Vector2(1f, 1f);
            grid.m_gridRoot.pivot = new Vector2(0.5f, 1f);
            grid.m_gridRoot.anchoredPosition = Vector2.zero;
            return grid;
        }

        // Stop a clone's slots from playing their sounds: stripping the ButtonSfx from
        // each slot leaves the slot, its outline and its hover working.
        // Finds the slots the game builds late and drops their sounds.
        static void Mute(Section s)
        {
            // Slots may be added by a later UpdateInventory, so the strip repeats only when the
            // child count has changed.
            if (s.grid == null || s.grid.m_gridRoot == null || s.muted == s.grid.m_gridRoot.childCount) return;
            s.muted = s.grid.m_gridRoot.childCount;
            foreach (ButtonSfx sfx in s.grid.m_gridRoot.GetComponentsInChildren<ButtonSfx>(true))
                UnityEngine.Object.Destroy(sfx);
        }

        // Hides any item tooltip when the pointer's over the panel, whichever grid or
        // button it came from - over the header it's just covering the controls.
        static void NoTipsUnder()
        {
            if (_panel == null || TipHoveredF == null) return;
            GameObject hovered = TipHoveredF.GetValue(null) as GameObject;
            // A tooltip from one of the window's own slots or buttons is kept. Only ones coming
            // from under the panel are hidden.
            if (hovered == null || hovered.transform.IsChildOf(_panel)) return;
            // Input.mousePosition is in screen pixels. Any tooltip source outside the panel is
            // fine while the pointer is elsewhere.
            if (!RectTransformUtility.RectangleContainsScreenPoint(_panel, Input.mousePosition)) return;
            if (!_tipLogged)
            {
                _tipLogged = true;
                string where = hovered.name + (hovered.transform.parent != null ? " < " + hovered.transform.parent.name : "");
                Plugin.Log.LogInfo("Storage: hid a tooltip from " + where);
            }
            UITooltip.HideTooltip();
        }

        static Section Of(InventoryGrid grid)
        {
            foreach (Section s in _sections)
                if (s.grid == grid) return s;
            return null;
        }

        // Everything but control + click is the game's, just pointed at this chest's own
        // grid and inventory.
        static void OnSelected(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            try
            {
                InventoryGui gui = InventoryGui.instance;
                Player p = Player.m_localPlayer;
                Section s = Of(grid);
                if (gui == null || p == null || s == null || s.Chest == null) return;

                // The chest is claimed before the game's handler or the move changes its
                // inventory.
                Chests.Claim(s.Chest);

                // Control + click: straight into your bag
                if (mod == InventoryGrid.Modifier.Move && item != null && (object)DragF.GetValue(gui) == null)
                {
                    // Quest items never move this way. The click is still used up.
                    if (!item.m_shared.m_questItem)
                        p.GetInventory().MoveItemToThis(grid.GetInventory(), item);
                    return;
                }

                SelectedM.Invoke(gui, new object[] { grid, item, pos, mod });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Storage click failed: " + e);
            }
        }

        static void OnRightClick(InventoryGrid grid, ItemDrop.ItemData item)
        {
            // Right-clicking the same item again clears the search. An empty slot also clears it.
            _chosen = item == null || item.m_shared.m_name == _chosen ? null : item.m_shared.m_name;
            _statusAt = 0f;
        }

        // While the player is typing, the game's buttons don't react either, bar the mouse's.
        [HarmonyPatch]
        static class ButtonBlock
        {
            static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(ZInput), "TryGetButtonState");
            }

            static bool Prefix(string name, ref bool __result)
            {
                // Mouse buttons still pass, so slots and buttons can be clicked while the box has
                // focus.
                if (!Typing() || name == null || name.StartsWith("Mouse")) return true;
                __result = false;
                return false;
            }
        }

        // Control-click on a stack in your bag sends it to the chests in the window.
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        [HarmonyPrefix]
        static bool BagMove(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            if (!_open || grid != __instance.m_playerGrid || mod != InventoryGrid.Modifier.Move || item == null)
                return true;
            // With an item already held, the game's normal handling of the click applies.
            if (DragF.GetValue(__instance) != null) return true;

            Actions.SendToChests(Player.m_localPlayer, item, Live());
            // Returning false skips the game's own handler, so the stack isn't also moved the
            // usual way.
            return false;
        }

        // While the window is open the game's own chest panel stays hidden. An item on
        // the cursor that came from neither your bag nor one of these chests is let go.
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        [HarmonyPrefix]
        static bool KeepHeld(InventoryGui __instance)
        {
            // If a chest panel is open, Tick closes this window, so the game's update runs as
            // normal.
            if (!_open || __instance.IsContainerOpen()) return true;

            __instance.m_container.gameObject.SetActive(false);

            Inventory d = DragInvF.GetValue(__instance) as Inventory;
            // Items from the bag or from any chest shown here stay held. Anything else is let go.
            if (d != null && Player.m_localPlayer != null &&
                d != Player.m_localPlayer.GetInventory() && !OursInv(d))
                SetupDrag.Invoke(__instance, new object[] { null, null, 1 });

            // The game's own container update is skipped entirely while this window is open.
            return false;
        }

        static bool OursInv(Inventory inv)
        {
            foreach (Section s in _sections)
                if (s.Chest != null && s.Chest.GetInventory() == inv) return true;
            return false;
        }

        // Open a chest somewhere else and this one shouldn't follow it.
        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        [HarmonyPrefix]
        static void OnHide()
        {
            if (_open) Close();
        }

        // Press Name, type a new one, press enter. Clearing the text removes the name.
        static void StartRename(Section s)
        {
            _renaming = s;
            _rename.transform.SetParent(s.root, false);
            RectTransform r = (RectTransform)_rename.transform;
            Place(r, 6f, -2f, 230f, BtnH);
            _rename.text = Chests.Name(s.Chest);
            _rename.gameObject.SetActive(true);
            _rename.Select();
            _rename.ActivateInputField();
        }

        static void EndRename(string text)
        {
            Section s = _renaming;
            // Cleared before the field is hidden, so a second end-edit call for the same edit
            // finds no section and does nothing.
            _renaming = null;
            if (_rename != null) _rename.gameObject.SetActive(false);
            if (s == null || s.Chest == null) return;
            // Pressing enter without a change says nothing and stores nothing.
            if (text != Chests.Name(s.Chest))
            {
                Chests.SetName(s.Chest, text);
                Plugin.Say(text.Trim().Length > 0 ? "Chest named " + text.Trim() : "Chest name removed");
            }
        }

        // Every frame while open: keep the window laid out beside the bag.
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        [HarmonyPostfix]
        static void Tick(InventoryGui __instance)
        {
            if (!_open) return;
            try
            {
                Player p = Player.m_localPlayer;
                // The window closes as soon as the bag is hidden, the player is gone, or a chest
                // panel opens.
                if (p == null || !InventoryGui.IsVisible() || __instance.IsContainerOpen())
                { Close(); return; }

                Refresh(__instance, p);
                NoTipsUnder();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Storage window: " + e);
                Close();
            }
        }

        static void Refresh(InventoryGui gui, Player p)
        {
            _frame++;

            // The item on the cursor, so the grids draw it as held.
            ItemDrop.ItemData drag = DragF.GetValue(gui) as ItemDrop.ItemData;

            // A chest that's gone or moved out of reach leaves nothing to draw.
            float reach = Plugin.Range.Value + 8f;            // a little slack for movement
            // Backwards, so RemoveAt doesn't shift the cards not yet checked.
            for (int i = _sections.Count - 1; i >= 0; i--)
            {
                Section s = _sections[i];
                ZNetView v = Chests.View(s.Chest);
                if (s.Chest == null || v == null || !v.IsValid() || Vector3.Distance(p.transform.position, s.Chest.transform.position) > reach)
                {
                    // Unmarked before the card goes, matching Clear.
                    if (s.Chest != null && !s.skipped) Chests.MarkInUse(s.Chest, false);
                    // The rename box goes back to the panel first, or it goes with the card.
                    if (_rename != null && _rename.transform.parent == s.root) { _rename.transform.SetParent(_panel, false); _rename.gameObject.SetActive(false); }
                    if (s.root != null) UnityEngine.Object.Destroy(s.root.gameObject);
                    _sections.RemoveAt(i);
                }
            }

            // Left of the game's own panel. That panel is anchored to the middle of
            // the player *area* (m_backgroundRoot), which starts at the left edge of
            // the screen and has nothing under its left half - putting this under the
            // middle was what swallowed clicks meant for armour and health.
            Vector3[] c = new Vector3[4];
            gui.m_player.GetWorldCorners(c);     // bottom-left, top-left, top-right, bottom-right
            float top = c[1].y;
            // Right of the bag, or of the column of buttons beside it when that's shown.
            float left = c[2].x + 150f * _panel.lossyScale.x;
            RectTransform col = InventoryButtons.Column;
            if (col != null && col.gameObject.activeInHierarchy)
            {
                col.GetWorldCorners(c);
                left = c[2].x;
                // A button may stick out past the column's own rect, so the right edge is the
                // furthest of them all.
                foreach (Button b in col.GetComponentsInChildren<Button>())
                {
                    ((RectTransform)b.transform).GetWorldCorners(c);
                    left = Mathf.Max(left, c[2].x);
                }
            }
            left += 12f;

            // The panel is placed in *world* units, and its size is set in the
            // panel's own units - so convert, or elements land in the wrong place
            // and, at a bigger UI scale, off the screen entirely.
            float scaleX = Mathf.Max(0.01f, _panel.lossyScale.x);
            float scaleY = Mathf.Max(0.01f, _panel.lossyScale.y);
            _panel.position = new Vector3(left, top, _panel.position.z);
            // Zero or below means automatic. For example, with a 1920 screen, left at 900 and
            // scale 1, the width is 1920 - 30 - 900 = 990. The width is never under 560.
            float w = Plugin.StorageWidth.Value > 0 ? Plugin.StorageWidth.Value
                : Mathf.Max(560f, (Screen.width - 30f - left) / scaleX);
            float h = Plugin.StorageHeight.Value > 0 ? Plugin.StorageHeight.Value
                : Mathf.Max(300f, (top - 90f) / scaleY);
            _panel.sizeDelta = new Vector2(w, h);
            // Kept on top of the inventory UI's other children each frame, in case something was
            // added after it.
            if (_panel.GetSiblingIndex() != _panel.parent.childCount - 1) _panel.SetAsLastSibling();

            InventoryButtons.Label(_bagBtn, Plugin.GatherFromBag.Value ? "Bag: on" : "Bag: off");
            // A rename that ended with the field hidden releases its section.
            if (_renaming != null && !_rename.isFocused && !_rename.gameObject.activeSelf) _renaming = null;

            Vector3[] vc = new Vector3[4];
            _viewport.GetWorldCorners(vc);
            float bottom = Mathf.Min(vc[0].y, vc[1].y);
            float viewTop = Mathf.Max(vc[0].y, vc[1].y);

            float area = _content.rect.width;                 // inside the padding
            // For example, a width of 900 gives floor(908 / 448) = 2 per row. Each card is then
            // (900 - 8) / 2 = 446 wide.
            int per = Mathf.Max(2, Mathf.FloorToInt((area + Pad) / (CardMin + Pad)));
            float card = (area - Pad * (per - 1)) / per;
            // At least two across, more when the window is wide enough.
            foreach (Section s in _sections)
            {
                Inventory inv = s.Chest.GetInventory();
                string shown = Tags.Shown(s.Chest);
                string wanted = Chests.Title(s.Chest) + (s.skipped ? "  (skipped)" : "") +
                    (shown.Length > 0 ? "  <size=12><color=#8fc8ff>[" + shown + "]</color></size>" : "");
                // The title gets what the card leaves beside the corner button, never under 80.
                s.title.rectTransform.sizeDelta = new Vector2(Mathf.Max(80f, card - 2 * Pad - s.btnW), BtnH);
                if (s.title.text != wanted) s.title.text = wanted;

                if (s.skipped || s.grid == null) { s.Height = 34f; continue; }

                // Header first, because the chips change how tall it is and the grid
                // has to start below them.
                float inner = card - 2 * Pad;
                // 58 clears the title row and the row of header buttons.
                float y = 58f;
                if (s.chips.gameObject.activeSelf)
                {
                    s.chips.anchoredPosition = new Vector2(Pad, -y);
                    y += LayChips(s, inner) + 4f;
                }

                int cols = inv.GetWidth(), rows = inv.GetHeight();
                float step = s.grid.m_elementSpace;
                RectTransform gr = (RectTransform)s.grid.transform;
                if (cols != s.cols || rows != s.rows)
                {
                    s.cols = cols;
                    s.rows = rows;
                    // Resized only when the chest's dimensions change, one step per slot.
                    gr.sizeDelta = new Vector2(cols * step, rows * step);
                }
                // Shrunk to fit, never enlarged. For example, 8 columns at step 64 are 512 wide,
                // and an inner width of 430 gives a scale of 0.84.
                float scale = Mathf.Min(1f, inner / Mathf.Max(1f, cols * step));
                if (Mathf.Abs(gr.localScale.x - scale) > 0.001f) gr.localScale = new Vector3(scale, scale, 1f);
                gr.anchoredPosition = new Vector2(Pad, -y);
                // The grid's real height is rows times step times scale, because the scale doesn't
                // change sizeDelta.
                s.Height = y + rows * step * scale + Pad;

                // Drawn chests every frame, the others every 20th.
                s.root.GetWorldCorners(c);
                // A card is drawn when it overlaps the viewport's vertical span at all.
                bool shownNow = c[0].y < viewTop && c[1].y > bottom;
                // A grid still holding another inventory (or none) is drawn at once, whether or
                // not it is seen.
                if (shownNow || _frame % 20 == 0 || s.grid.GetInventory() != inv)
                {
                    ZNetView v = Chests.View(s.Chest);
                    // Ownership can pass to another player. It is taken back before drawing, so
                    // changes made through the grid stick.
                    if (!v.IsOwner()) { Chests.Claim(s.Chest); Chests.MarkInUse(s.Chest, true); }
                    s.grid.UpdateInventory(inv, null, drag);
                    Mute(s);
                    // Off-screen grids aren't tinted. They get their marks once scrolled into
                    // view.
                    if (shownNow) Tint(s.grid, inv);
                }
            }

            // Pack the cards in rows, each row as tall as its tallest card.
            float down = 0f;
            // Cards go left to right in the order of _sections, so unskipped chests come first.
            for (int i = 0; i < _sections.Count; i += per)
            {
                float rowH = 0f;
                for (int j = 0; j < per && i + j < _sections.Count; j++)
                    rowH = Mathf.Max(rowH, _sections[i + j].Height);
                for (int j = 0; j < per && i + j < _sections.Count; j++)
                {
                    Section s = _sections[i + j];
                    s.root.anchoredPosition = new Vector2(j * (card + Pad), -down);
                    s.root.sizeDelta = new Vector2(card, rowH);
                }
                // A gap follows each row, including the last. The content height below includes
                // it.
                down += rowH + Gap;
            }
            _content.sizeDelta = new Vector2(0f, down);

            // The bag gets the same marks.
            Tint(gui.m_playerGrid, p.GetInventory());

            // Counted a few times a second, not every frame.
            if (Time.time >= _statusAt)
            {
                _statusAt = Time.time + 0.3f;
                Status(p);
            }
        }

        // What an item is called on screen in the current language, cached.
        static string Shown(string name)
        {
            string s;
            if (!_shown.TryGetValue(name, out s)) _shown[name] = s = Localization.instance.Localize(name);
            return s;
        }

        // The search box's text, trimmed.
        static string Filter()
        {
            return _search != null ? _search.text.Trim() : "";
        }

        // A right-clicked item matches by its exact name; otherwise the typed text is
        // looked for in the name as shown on screen.
        static bool Matches(ItemDrop.ItemData it, string filter)
        {
            // Substring match, ignoring case, on the localized name. An empty filter matches
            // everything, but callers test for a filter first.
            return _chosen != null ? it.m_shared.m_name == _chosen
                : Shown(it.m_shared.m_name).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Frames the slots that match and dims the items that don't.
        static void Tint(InventoryGrid grid, Inventory inv)
        {
            // The game's own slot list. It may be missing before the grid's first update.
            IList elements = ElementsF.GetValue(grid) as IList;
            if (elements == null) return;

            string filter = Filter();
            bool any = _chosen != null || filter.Length > 0;
            int w = inv.GetWidth();

            bool[] hit = new bool[elements.Count];
            if (any) foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                // For example, on a width-8 chest, position (3, 2) is slot 19. Out-of-range
                // positions are ignored, not allowed to throw.
                int i = it.m_gridPos.y * w + it.m_gridPos.x;   // a slot index, not a pixel position
                if (i >= 0 && i < hit.Length && Matches(it, filter)) hit[i] = true;
            }

            for (int i = 0; i < elements.Count; i++)
            {
                InventoryElement slot = elements[i] as InventoryElement;
                if (slot == null) continue;
                Transform mark = slot.transform.Find("Hoardkeeper_Hit");
                bool show = any && hit[i];

                // The frame is created only the first time a slot matches. After that it is shown
                // or hidden.
                if (show && mark == null) mark = NewHit(slot.transform);
                if (mark != null && mark.gameObject.activeSelf != show) mark.gameObject.SetActive(show);

                // Items that don't match are dimmed.
                if (any && !hit[i] && slot.m_icon.enabled)
                    slot.m_icon.color = new Color(1f, 1f, 1f, 0.18f);
            }
        }

        // A thin frame inset on the slot, behind the icon, marking a match.
        static Transform NewHit(Transform slot)
        {
            GameObject go = new GameObject("Hoardkeeper_Hit", typeof(RectTransform), typeof(Image));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(slot, false);
            // First child, so the frame is drawn behind the icon and the stack text.
            rt.SetAsFirstSibling();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(1f, 1f);
            rt.offsetMax = new Vector2(-1f, -1f);

            Image im = go.GetComponent<Image>();
            im.color = new Color(0.35f, 0.85f, 1f, 0.45f);
            // Not a raycast target, so the frame never takes the slot's clicks.
            im.raycastTarget = false;
            return rt;
        }

        // How many match, in a line at the top, counted over the chests in the window.
        static void Status(Player p)
        {
            List<Container> all = Live();
            string filter = Filter();
            string msg;
            if (_chosen != null || filter.Length > 0)
            {
                int n = 0, stacks = 0, chests = 0;
                // Only chests shown here and not skipped are counted. The bag is counted apart and
                // shown as its own total.
                foreach (Container c in all)
                {
                    bool any = false;
                    foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems())
                        if (Matches(it, filter)) { n += it.m_stack; stacks++; any = true; }
                    if (any) chests++;
                }

                int bag = 0;
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                    if (Matches(it, filter)) bag += it.m_stack;

                string what = _chosen != null ? Shown(_chosen) : "\"" + filter + "\"";
                msg = what + ": " + n + " in " + chests + " chest" + (chests == 1 ? "" : "s") +
                    " (" + stacks + " stack" + (stacks == 1 ? "" : "s") + ")" +
                    (bag > 0 ? ", " + bag + " in your bag" : "") +
                    (_chosen != null ? "   <color=#999999>right-click again to clear</color>" : "");
            }
            else
            {
                msg = all.Count + " chest" + (all.Count == 1 ? "" : "s") + " within " +
                    Mathf.RoundToInt(Plugin.Range.Value) + " m   <color=#999999>sort by " + Actions.OrderName() +
                    " · right-click an item to find it all · Ctrl + click sends</color>";
            }
            // Text is set only on change, which avoids relaying out the text every recount.
            if (_status.text != msg) _status.text = msg;
        }

        // The keys the window lets through while the search is typed into: everything
        // else is typing and belongs to the box.
        static bool Free(KeyCode k)
        {
            // Enter, mouse buttons and the modifier keys pass, so fields can be confirmed and
            // clicks with Ctrl or Shift still work.
            return k == KeyCode.Return || k == KeyCode.KeypadEnter
                || (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6)
                || k == KeyCode.LeftControl || k == KeyCode.RightControl
                || k == KeyCode.LeftShift || k == KeyCode.RightShift;
        }

        // While the player is typing, keys don't reach the game: hotbar items (number
        // keys), stepping, opening the map...
        [HarmonyPatch]
        static class KeyBlock
        {
            static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(ZInput), "TryGetKeyStateLowLevel");
            }

            static bool Prefix(KeyCode keyCode, ref bool __result)
            {
                // Everything else reads as not pressed to the game while the player is typing.
                if (!Typing() || Free(keyCode)) return true;
                __result = false;
                return false;
            }
        }
    }
}

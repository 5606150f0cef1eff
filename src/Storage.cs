/*
 * Runs a panel beside the game's inventory screen that shows one card per nearby chest, each
 * holding its own copy of the game's chest grid. Toggle opens the window: Build makes the panel
 * once, then Fill adds a card per chest through Add and CloneGrid. After that, the Tick postfix on
 * the inventory's Update calls Refresh every frame, which drops chests that are out of reach,
 * orders and sizes the cards, redraws visible grids whose signature changed, and tints search
 * hits. Clicks on a card's slots go to OnSelected and to the game's own selection and release
 * handlers. Harmony prefixes keep the game's container view shut, send Ctrl + click from the bag
 * to the chests, close the window when the inventory hides, and hold back game keys while one of
 * the panel's fields has focus. All state is static and shared, so Clear must run before the cards
 * are filled again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hoardkeeper
{
    /// Every chest in range, at once, on cards to the right of the inventory. Use them like the game's chest
    /// window: pull from one, put the item you're holding back into another, Ctrl + click to send a stack
    /// across. Chests can be skipped (skipped cards say so), tagged and named.
    [HarmonyPatch]
    internal static class Storage
    {
        /// <summary>
        /// One card: the chest it shows, its UI objects, and cached layout values that let Refresh
        /// skip work when nothing changed. The sentinel values of -1 force the first pass to apply
        /// sizes.
        /// </summary>
        private class Section
        {
            public Container c;
            public bool skipped;
            public RectTransform root;
            public InventoryGrid grid;
            public TextMeshProUGUI title;
            /// <summary>
            /// Stays false until Refresh has laid the card out once. Until then its position is not
            /// real, so the visibility test ignores it.
            /// </summary>
            public bool placed;
            public float btnW;      // width of this card's title buttons, set when the card is built
            public float h;         // this card's height, as last laid out
            public int sig;         // the last shape and contents the grid was drawn from
            public float redrawAt;  // when to redraw anyway: pickup lag resyncs a hidden change on its own,
                                    // so a quiet redraw each second stands in for one
            public RectTransform chips;  // the tag buttons under the title
            /// <summary>
            /// The slot count Mute last handled. At -1 the first grid draw always runs Mute.
            /// </summary>
            public int muted = -1;
            public int rows = -1, cols = -1;  // the layout the grid panel last asked for
            public readonly List<KeyValuePair<string, Button>> chipBtns = new List<KeyValuePair<string, Button>>();
        }

        // One localized copy of each item name.
        private static readonly Dictionary<string, string> _shown = new Dictionary<string, string>();

        private const float ChipW = 66f, ChipH = 26f;   // one chip; the chips are placed by hand
        private const float Pad = 8f, Gap = 8f;
        private const float SideW = 158f;
        private const float TitleH = 26f;
        private const float BtnW = 62f, BtnH = 24f;
        private const float CardMin = 440f;
        private const float Head = 26f;

        private static bool _open;
        private static RectTransform _panel, _viewport, _content;
        private static TMP_InputField _search, _rename;
        private static Section _renaming;
        private static TextMeshProUGUI _status;
        private static Button _bagBtn;
        private static CanvasGroup _bagGroup, _panelGroup;
        /// <summary>
        /// Cards in the order Fill added them: chests not skipped first, then skipped ones. Refresh
        /// sorts a separate list each frame, so this order only sets the tie order within search
        /// results.
        /// </summary>
        private static readonly List<Section> _sections = new List<Section>();
        private static string _chosen;   // an exact item picked by right-click, searched for instead of the text

        // Only the chests carrying this tag are shown, or all of them when it's null.
        private static string _tagFilter;
        private static Button _filterBtn;
        private static RectTransform _filterPop;
        private static readonly List<KeyValuePair<string, Button>> _filterChips = new List<KeyValuePair<string, Button>>();

        // What moved, listed under the bag for a few seconds and fading out.
        private static TextMeshProUGUI _notes;
        private static Image _notesBg;
        /// <summary>
        /// Each entry pairs a note's text with the Time.time it was added. Index 0 is the newest.
        /// </summary>
        private static readonly List<KeyValuePair<string, float>> _noteList = new List<KeyValuePair<string, float>>();
        /// <summary>
        /// A note lives 8 s and fades out over its last 1.5 s.
        /// </summary>
        private const float NoteLife = 8f, NoteFade = 1.5f;
        private const int NoteMax = 6;
        /// <summary>
        /// The Time.time after which Status may rewrite the status line. Setting it to 0 makes the
        /// next Refresh redraw the line at once.
        /// </summary>
        private static float _statusAt;
        private static int _frame;
        private static bool _logged;
        /// <summary>
        /// A cache for SearchTag: the text it last looked at, and the tag that text named (or
        /// null).
        /// </summary>
        private static string _typedFor, _typedTag;

        private static bool _tipLogged;
        /// <summary>
        /// The number of grids redrawn in the current frame, reset by Tick and reported by Perf.
        /// </summary>
        private static int _redrawn;

        // Perf lines go to the log at most once a second.
        private static float _perfAt;

        private static Transform _invRoot;
        /// <summary>
        /// The outermost UI group above the inventory, which the panel hangs beside. It is null
        /// when Host kept the panel under the inventory itself. Refresh keeps the panel right after
        /// this sibling, and DragOnTop only acts when it is set.
        /// </summary>
        private static Transform _above;
        /// <summary>
        /// Set once and never cleared, so the split dialog gets its own canvas only the first time
        /// it is seen open.
        /// </summary>
        private static bool _dialogLifted;
        private static Image _cover;

        /// <summary>
        /// Refresh fetches the buttons of InventoryButtons.Column at most once a second, not every frame.
        /// </summary>
        private static float _colBtnsAt;
        private static Button[] _colBtns;

        /// <summary>
        /// Corner buffers reused by every GetWorldCorners call, so the per-frame layout allocates
        /// no arrays.
        /// </summary>
        private static readonly Vector3[] _corners = new Vector3[4];
        private static readonly Vector3[] _viewCorners = new Vector3[4];

        /// <summary>Whether the window is open.</summary>
        internal static bool IsOpen() { return _open; }

        /// <summary>Whether this chest is on one of the window's cards. Always false while the window is shut.</summary>
        internal static bool Holds(Container c)
        {
            // Cards are destroyed when the window closes, but this guard keeps the answer false
            // even before they are gone.
            if (!_open)
            {
                return false;
            }
            foreach (var s in _sections)
            {
                if (s.c == c)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Private methods of the game's inventory, fetched by reflection. A card grid's clicks are
        /// forwarded to them so pickup, split and drop behave as in the game's own chest view.
        /// </summary>
        private static readonly MethodInfo SelectedM =
            AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
        private static readonly MethodInfo ReleasedM =
            AccessTools.Method(typeof(InventoryGui), "OnReleasedItem");
        private static readonly MethodInfo CloseM =
            AccessTools.Method(typeof(InventoryGui), "CloseContainer");
        private static readonly MethodInfo SetupDrag =
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

        /// <summary>
        /// Private fields of the game's inventory and grid: the held item, the inventory it came
        /// from, its drag object, and a grid's slot list and size. Clear, KeepHeld, CloneGrid,
        /// Refresh and Tint read or reset them.
        /// </summary>
        private static readonly FieldInfo DragF = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragInvF = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly FieldInfo DragGoF = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
        private static readonly FieldInfo ElementsF = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly FieldInfo WidthF = AccessTools.Field(typeof(InventoryGrid), "m_width");
        private static readonly FieldInfo HeightF = AccessTools.Field(typeof(InventoryGrid), "m_height");
        private static readonly FieldInfo GridF = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");

        /// <summary>
        /// True while the search field, the visible rename field, or a ChestName field has focus.
        /// KeyBlock and ButtonBlock read this for every key and button query the game makes.
        /// </summary>
        internal static bool Typing()
        {
            if (_search != null && _search.isFocused)
            {
                return true;
            }
            if (_rename != null && _rename.gameObject.activeSelf && _rename.isFocused)
            {
                return true;
            }
            return ChestName.Typing();
        }

        private static readonly FieldInfo TipHoveredF = AccessTools.Field(typeof(UITooltip), "m_hovered");
        private static readonly Stopwatch _watch = new Stopwatch();

        /// <summary>Every chest shown and not skipped: what the window's buttons act on.</summary>
        private static List<Container> Live()
        {
            var list = new List<Container>();
            foreach (var s in _sections)
            {
                if (!s.skipped && s.c != null)
                {
                    list.Add(s.c);
                }
            }
            return list;
        }

        /// <summary>Opens or closes the window; a failure is logged rather than thrown.</summary>
        internal static void Toggle()
        {
            try
            {
                if (_open)
                {
                    Close();
                }
                else
                {
                    Open();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Storage window failed: " + e);
            }
        }

        /// <summary>
        /// Opening needs both the inventory UI and the local player. The game's inventory is shown
        /// first if hidden, and any chest it has open is closed, because KeepHeld only takes over
        /// container drawing when no game container is open.
        /// </summary>
        private static void Open()
        {
            var gui = InventoryGui.instance;
            var p = Player.m_localPlayer;
            if (gui == null || p == null)
            {
                return;
            }
            if (!InventoryGui.IsVisible())
            {
                gui.Show(null, 1);
            }
            if (gui.IsContainerOpen())
            {
                CloseM.Invoke(gui, null);
            }
            // The panel is built once and reused on every later open. A second check follows
            // because Build returns without a panel when the game's container or take-all button
            // is absent.
            if (_panel == null)
            {
                Build(gui);
            }
            if (_panel == null)
            {
                return;
            }

            _open = true;
            _chosen = null;
            Fill(gui, p);

            _panel.gameObject.SetActive(true);
            _panel.SetAsLastSibling();
            // Every open starts scrolled to the top.
            _content.anchoredPosition = Vector2.zero;

            if (_sections.Count == 0)
            {
                Plugin.Say("No chests within " + Mathf.RoundToInt(Plugin.Range.Value) + " m");
            }
        }

        /// <summary>
        /// Lists chests within Plugin.Range and makes a card per chest, chests not skipped first.
        /// Plugin.MaxChests caps the cards of both kinds together. For example, with a cap of 20
        /// and 25 chests not skipped, 20 cards are made and no skipped chest gets one.
        /// </summary>
        private static void Fill(InventoryGui gui, Player p)
        {
            var all = Chests.Near(p, Plugin.Range.Value, true);
            var keep = new List<Container>();        // chests you skip still show, greyed and at the back
            var skip = new List<Container>();

            foreach (var c in all)
            {
                (Chests.Skipped(c) ? skip : keep).Add(c);
            }
            int max = Plugin.MaxChests.Value;
            foreach (var c in keep)
            {
                if (_sections.Count < max)
                {
                    Add(gui, c, false);
                }
            }
            foreach (var c in skip)
            {
                if (_sections.Count < max)
                {
                    Add(gui, c, true);
                }
            }
        }

        /// <summary>
        /// Tears down every card. It is run by Close and by Rebuild before Fill makes the cards
        /// again.
        /// </summary>
        private static void Clear(InventoryGui gui)
        {
            // An item held from one of the chests is let go before its card goes.
            if (gui != null && DragInvF.GetValue(gui) is Inventory di && Player.m_localPlayer != null
                && di != Player.m_localPlayer.GetInventory())
            {
                // This asks the game to hold nothing, so no held item refers to an inventory whose
                // card is about to be destroyed.
                SetupDrag.Invoke(gui, new object[] { null, null, 1 });
            }
            // The name field is shared: back on the panel, not inside a card.
            if (_rename != null)
            {
                _rename.transform.SetParent(_panel, false);
                _rename.gameObject.SetActive(false);
            }
            _renaming = null;
            // Only chests that were not skipped got MarkInUse(true) in Add, so only those are
            // given MarkInUse(false) here.
            foreach (var s in _sections)
            {
                if (s.c != null && !s.skipped)
                {
                    Chests.MarkInUse(s.c, false);
                }
                if (s.root != null)
                {
                    UnityEngine.Object.Destroy(s.root.gameObject);
                }
            }
            _sections.Clear();
        }

        /// <summary>
        /// Clearing first releases the chests and any held chest item. Emptying the search field
        /// means the next Open starts without a filter, since its listener clears _chosen and
        /// resets scrolling.
        /// </summary>
        private static void Close()
        {
            Clear(InventoryGui.instance);
            _open = false;
            _chosen = null;
            if (_search != null)
            {
                _search.text = "";
            }
            // With nothing searched, Tint takes the search marks off the bag.
            if (InventoryGui.instance != null && Player.m_localPlayer != null)
            {
                Tint(InventoryGui.instance.m_playerGrid, Player.m_localPlayer.GetInventory());
            }
            if (_panel != null)
            {
                _panel.gameObject.SetActive(false);
            }
            if (_filterPop != null)
            {
                _filterPop.gameObject.SetActive(false);
            }
            // The notes sit outside the panel, so they are hidden on their own.
            if (_notes != null)
            {
                _notes.gameObject.SetActive(false);
            }
            if (_notesBg != null)
            {
                _notesBg.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The user's skip or use choice changes which cards exist, so they are all made again. The
        /// scroll offset is saved and restored so the view doesn't jump to the top.
        /// </summary>
        private static void Rebuild()
        {
            var gui = InventoryGui.instance;
            var scroll = _content.anchoredPosition;
            Clear(gui);
            Fill(gui, Player.m_localPlayer);
            _content.anchoredPosition = scroll;
        }

        /// <summary>
        /// Hides the bag by fading it out and turning off its raycasts, so the bag stays in the
        /// layout while it is invisible and can't be clicked.
        /// </summary>
        private static void ShowBag(bool on)
        {
            if (_bagGroup == null)
            {
                return;
            }
            _bagGroup.alpha = on ? 1f : 0f;
            _bagGroup.blocksRaycasts = on;
        }

        /// <summary>
        /// Makes the panel and everything on it once, inactive, so Open only has to fill and show
        /// it. It gives up without a panel if the game's container or take-all button is missing,
        /// because the skinning and cloning depend on them.
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            if (gui.m_container == null || gui.m_takeAllButton == null)
            {
                return;
            }

            var obj = new GameObject("Hoardkeeper_Storage", typeof(RectTransform));
            _panel = (RectTransform)obj.transform;
            // The inventory root falls back to the container's parent. Host then picks the real
            // parent so the inventory's UI groups can't disable or dim the panel.
            _invRoot = gui.m_inventoryRoot != null ? gui.m_inventoryRoot : gui.m_container.parent;
            _panel.SetParent(Host(_invRoot), false);
            _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.pivot = new Vector2(0f, 1f);
            Skin.Window(gui, _panel, obj.AddComponent<Image>());
            // Our own group, so the groups above don't dim or block the panel.
            _panelGroup = obj.AddComponent<CanvasGroup>();
            _panelGroup.ignoreParentGroups = true;
            // The panel's own canvas and raycaster, with sorting not overridden, let it take
            // clicks under its own CanvasGroup while still drawing in the parent canvas's order.
            var canvas = obj.AddComponent<Canvas>();
            canvas.overrideSorting = false;
            obj.AddComponent<GraphicRaycaster>();

            // The search box sits at the top left. Any edit drops a right-click pick, refreshes
            // the status line at once, and scrolls back to the top.
            _search = InventoryButtons.Field(gui, _panel, "Find item...");
            Place((RectTransform)_search.transform, Pad, -Pad, 150f, 28f);
            _search.onValueChanged.AddListener(s =>
            {
                _chosen = null;
                _statusAt = 0f;
                ToTop();   // each new search starts at the top of its results
            });

            // The side column starts 44 units below the top. Each Side call places a 28-unit
            // button and returns y moved down by 32: -44, -76, -108, and so on.
            float y = -44f;
            y = Side(gui, "Sort all", y, () => Actions.SortAll(Live()), "Sort every chest here (order: Shift + T)");
            y = Side(gui, "Tidy up", y, () => Actions.Tidy(Live()),
                     "Each kind of item into the chest that holds the most of it, then sort them all");
            y = Side(gui, "Stack", y, () => Actions.QuickStack(Player.m_localPlayer),
                     "Your items into the chests that hold the same item (Shift + Q)");
            y = Side(gui, "Fill tags", y, () => Tags.Fill(Player.m_localPlayer, Live(), null),
                     "Send every item to the chest tagged with its category (Food, Ores, Wood...), from your bag and from chests not tagged for it. Tag a chest with its Tags button");

            _filterBtn = InventoryButtons.CloneButton(gui, _panel, "Filter: All", 150f, 28f, ToggleFilter,
                                                      "Show only the chests with a tag");
            Place((RectTransform)_filterBtn.transform, Pad, y, 150f, 28f);
            // Saved so the tag filter popup opens level with its button.
            float filterY = y;
            y -= 32f;

            // Flips the GatherFromBag setting. Refresh rewrites this button's label every frame
            // from the setting's value.
            _bagBtn = InventoryButtons.CloneButton(gui, _panel, "Bag: off", 150f, 28f,
                                                   () => Plugin.GatherFromBag.Value = !Plugin.GatherFromBag.Value,
                                                   "Gather also takes from your bag (never hotbar, locked, favorite or worn)");
            Place((RectTransform)_bagBtn.transform, Pad, y, 150f, 28f);
            y -= 32f;
            y = Side(gui, "Close", y, Close, "Close the Storage window (Shift + F)");

            var keys = InventoryButtons.Text(gui, _panel, 13f, new Color(0.85f, 0.82f, 0.75f, 1f),
                                             TextAlignmentOptions.TopLeft);
            keys.enableWordWrapping = true;
            keys.overflowMode = TextOverflowModes.Overflow;
            keys.lineSpacing = -6f;   // the standard line is roomy at this size
            keys.text = "<color=#ffcc66>Keys</color>\n" +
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
            // The key list fills the side column below the last button, 300 units tall, and may
            // spill past that because overflow is allowed.
            Place(keys.rectTransform, Pad + 2f, y - 6f, 148f, 300f);

            _status = InventoryButtons.Text(gui, _panel, 15f, new Color(1f, 0.85f, 0.55f, 1f),
                                            TextAlignmentOptions.Left);
            var sr = _status.rectTransform;
            sr.anchorMin = new Vector2(0f, 1f);
            sr.anchorMax = new Vector2(1f, 1f);
            sr.pivot = new Vector2(0f, 1f);
            // The status line runs along the top, from just right of the side column to just left
            // of the X button.
            sr.offsetMin = new Vector2(170f, -34f);
            sr.offsetMax = new Vector2(-48f, -Pad);

            var xb = InventoryButtons.CloneButton(gui, _panel, "X", 32f, 28f, Close, "Close the Storage window (Shift + F)");
            var xr = (RectTransform)xb.transform;
            xr.anchorMin = xr.anchorMax = new Vector2(1f, 1f);
            xr.pivot = new Vector2(1f, 1f);
            // Anchored to the top-right corner, 8 units in from the right edge.
            xr.anchoredPosition = new Vector2(-Pad, -6f);
            xr.sizeDelta = new Vector2(32f, 28f);

            BuildFilter(gui, filterY);

            // Notes live under the inventory's root rather than the panel.
            var nbObj = new GameObject("Hoardkeeper_NotesBg", typeof(RectTransform), typeof(Image));
            nbObj.transform.SetParent(_invRoot, false);
            _notesBg = nbObj.GetComponent<Image>();
            _notesBg.raycastTarget = false;
            _notesBg.rectTransform.anchorMin = _notesBg.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _notesBg.rectTransform.pivot = new Vector2(0f, 1f);
            nbObj.SetActive(false);
            _notes = InventoryButtons.Text(gui, _invRoot, 22f, new Color(1f, 0.88f, 0.6f, 1f),
                                           TextAlignmentOptions.TopLeft);
            _notes.gameObject.name = "Hoardkeeper_Notes";
            _notes.enableWordWrapping = true;   // world-locked width, never fit to text: an auto-fitted
            _notes.overflowMode = TextOverflowModes.Overflow;   // box walked from its anchor with the scale
            _notes.raycastTarget = false;
            _notes.rectTransform.anchorMin = _notes.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _notes.rectTransform.pivot = new Vector2(0f, 1f);
            _notes.gameObject.SetActive(false);

            var vpObj = new GameObject("Viewport", typeof(RectTransform));
            _viewport = (RectTransform)vpObj.transform;
            _viewport.SetParent(_panel, false);
            _viewport.anchorMin = Vector2.zero;
            _viewport.anchorMax = Vector2.one;
            // The scroll viewport starts 166 units from the left, past the 150-unit side buttons
            // and their padding, and stops 40 units below the top, under the search row.
            _viewport.offsetMin = new Vector2(166f, Pad);
            _viewport.offsetMax = new Vector2(-Pad, -40f);
            vpObj.AddComponent<RectMask2D>();
            var vpImage = vpObj.AddComponent<Image>();
            // A nearly transparent image gives the viewport a surface that catches scroll-wheel
            // events over the gaps between cards.
            vpImage.color = new Color(0f, 0f, 0f, 0.001f);

            var cObj = new GameObject("Content", typeof(RectTransform));
            _content = (RectTransform)cObj.transform;
            _content.SetParent(_viewport, false);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            // The content is stretched to the viewport's width and hangs from its top. Refresh
            // sets its height each frame to the total height of the rows.
            _content.sizeDelta = new Vector2(0f, 10f);

            // The ScrollRect sits on the panel itself: vertical only, clamped, and without
            // inertia, with the wheel speed taken from the plugin's setting.
            var scroll = obj.AddComponent<ScrollRect>();
            scroll.content = _content;
            scroll.viewport = _viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = Plugin.ScrollSpeed.Value;

            // One name field, moved onto a card while its chest is renamed.
            _rename = InventoryButtons.Field(gui, _panel, "Chest name");
            _rename.characterLimit = 30;
            _rename.onEndEdit.AddListener(EndRename);
            _rename.gameObject.SetActive(false);

            // The panel stays hidden until Open turns it on.
            obj.SetActive(false);
        }

        /// <summary>
        /// Adds one full-width side-column button at height y and returns the y for the next one,
        /// 32 units lower.
        /// </summary>
        private static float Side(InventoryGui gui, string label, float y, Action click, string tip)
        {
            var b = InventoryButtons.CloneButton(gui, _panel, label, 150f, 28f, click, tip);
            Place((RectTransform)b.transform, Pad, y, 150f, 28f);
            return y - 32f;
        }

        /// <summary>
        /// Pins a rect by its top-left corner to its parent's top-left corner. A negative y
        /// therefore moves it down.
        /// </summary>
        private static void Place(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, y);
            r.sizeDelta = new Vector2(w, h);
        }

        private static void ToTop()
        {
            if (_content != null)
            {
                _content.anchoredPosition = Vector2.zero;
            }
        }

        /// <summary>
        /// Builds the filter popup: an All chip followed by one chip per tag, in rows of three that
        /// are 76 wide and 30 tall.
        /// </summary>
        private static void BuildFilter(InventoryGui gui, float y)
        {
            var pop = new GameObject("Hoardkeeper_Filter", typeof(RectTransform));
            _filterPop = (RectTransform)pop.transform;
            _filterPop.SetParent(_panel, false);
            Skin.Window(gui, _filterPop, pop.AddComponent<Image>());

            var options = new List<string> { "All" };
            options.AddRange(Tags.All);
            for (int i = 0; i < options.Count; i++)
            {
                string tag = options[i];
                // Choosing All stores null in _tagFilter, which Passes reads as no tag filter.
                var b = InventoryButtons.CloneButton(gui, _filterPop, tag, 72f, ChipH,
                                                     () => PickFilter(tag == "All" ? null : tag), null);
                Place((RectTransform)b.transform, Pad + (i % 3) * 76f, -Pad - (i / 3) * 30f,
                      72f, ChipH);
                _filterChips.Add(new KeyValuePair<string, Button>(tag, b));
            }
            // The number of rows is rounded up. For example, 7 options give (7 + 2) / 3 = 3 rows,
            // so the popup is 16 + 90 - 4 = 102 units tall.
            int rows = (options.Count + 2) / 3;
            Place(_filterPop, 162f, y, 240f, 16f + rows * 30f - 4f);
            pop.SetActive(false);
        }

        /// <summary>
        /// Opens or shuts the popup. Each time it opens, the chip for the current filter is
        /// relabelled in bold gold.
        /// </summary>
        private static void ToggleFilter()
        {
            if (_filterPop == null)
            {
                return;
            }
            bool show = !_filterPop.gameObject.activeSelf;
            _filterPop.gameObject.SetActive(show);
            if (!show)
            {
                return;
            }
            _filterPop.SetAsLastSibling();   // over the chests while it's open
            foreach (var kv in _filterChips)
            {
                // The All chip counts as current when no tag filter is set.
                bool current = kv.Key == "All" ? _tagFilter == null : kv.Key == _tagFilter;
                InventoryButtons.Label(kv.Value, current ? "<b><color=#ffcc55>" + kv.Key + "</color></b>" : kv.Key);
            }
        }

        /// <summary>
        /// Stores the chosen tag, shuts the popup, shows the tag on the filter button, and starts
        /// the results at the top. Refresh applies the filter on its next pass.
        /// </summary>
        private static void PickFilter(string tag)
        {
            _tagFilter = tag;
            if (_filterPop != null)
            {
                _filterPop.gameObject.SetActive(false);
            }
            if (_filterBtn != null)
            {
                InventoryButtons.Label(_filterBtn, tag == null ? "Filter: All"
                                                               : "Filter: <color=#ffcc55>" + tag + "</color>");
            }
            _statusAt = 0f;
            ToTop();
        }

        /// <summary>Whether a card shows: it must carry the picked tag, and a tag name typed in the search
        /// box shows only the chests tagged with it or holding a matching item.</summary>
        private static bool Passes(Section s)
        {
            // A card whose chest is gone fails any tag filter.
            if (_tagFilter != null && (s.c == null || !Tags.Of(s.c).Contains(_tagFilter)))
            {
                return false;
            }
            string typed = SearchTag();
            // A typed tag name matches a card either by the chest's tags or by a matching item,
            // and item matching only counts chests that are not skipped. Plain text that names no
            // tag lets every card through here, and Refresh only moves the matching cards ahead.
            return typed == null || s.c != null && (Tags.Of(s.c).Contains(typed) ||
                !s.skipped && Holds(s, Filter()));
        }

        /// <summary>The tag the search box names, by its stored or singular spelling, else null (plain text
        /// filter). Found once per change of text, read every check after.</summary>
        private static string SearchTag()
        {
            // A right-click pick overrides the text, so it is tested as an empty string, which
            // names no tag.
            string text = _chosen != null ? "" : Filter();
            if (text == _typedFor)
            {
                return _typedTag;
            }
            _typedFor = text;
            _typedTag = null;
            // Text shorter than two characters never names a tag, though it is still cached.
            if (text.Length < 2)
            {
                return null;
            }
            foreach (var tag in Tags.All)
            {
                // Three spellings match, ignoring case. With a tag spelled Ores, typing ores
                // matches exactly, ore matches by adding an s, and for a tag spelled Ore, typing
                // ores matches by dropping the final s.
                if (string.Equals(tag, text, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(tag, text + "s", StringComparison.OrdinalIgnoreCase)
                    || (text.EndsWith("s", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(tag, text.Substring(0, text.Length - 1),
                                         StringComparison.OrdinalIgnoreCase)))
                {
                    _typedTag = tag;
                    break;
                }
            }
            return _typedTag;
        }

        /// <summary>Adds a line to the notes under the bag; the newest comes first, and up to six are kept.</summary>
        internal static void Note(string text)
        {
            _noteList.Insert(0, new KeyValuePair<string, float>(text, Time.time));
            // Past six notes, the oldest are dropped from the end.
            while (_noteList.Count > NoteMax)
            {
                _noteList.RemoveAt(_noteList.Count - 1);
            }
        }

        /// <summary>
        /// Runs every frame from Tick. It expires old notes, shows or hides the notes and their
        /// backing together, places them under the bag, and fades each line as it nears its end.
        /// </summary>
        private static void ShowNotes(InventoryGui gui)
        {
            if (_notes == null)
            {
                return;
            }
            // The loop walks backwards so RemoveAt doesn't skip the entry after one that is
            // removed.
            for (int i = _noteList.Count - 1; i >= 0; i--)
            {
                if (Time.time - _noteList[i].Value > NoteLife)
                {
                    _noteList.RemoveAt(i);
                }
            }
            // Notes only show while the window is open, even when some are still live.
            bool show = _open && _noteList.Count > 0;
            if (_notes.gameObject.activeSelf != show)
            {
                _notes.gameObject.SetActive(show);
            }
            if (_notesBg.gameObject.activeSelf != show)
            {
                _notesBg.gameObject.SetActive(show);
            }
            if (!show)
            {
                return;
            }

            // corners[0] is the bag's bottom-left in world space and corners[3] its bottom-right.
            // The offsets are scaled into world units, so the notes sit 6 units in and 10 below at
            // any UI scale.
            var corners = new Vector3[4];
            gui.m_player.GetWorldCorners(corners);
            var r = _notes.rectTransform;
            // lossyScale is floored at 0.01 so the width division below can't blow up on a
            // collapsed scale.
            float scale = Mathf.Max(0.01f, r.lossyScale.x);
            r.position = new Vector3(corners[0].x + 6f * scale, corners[0].y - 10f * scale, r.position.z);
            // The width is the bag's width converted back to local units, less 6 units on each
            // side. The height is a fixed 200, and longer text overflows it.
            r.sizeDelta = new Vector2((corners[3].x - corners[0].x) / scale - 12f, 200f);
            // Both objects are raised only when the notes are not already last, so the hierarchy
            // isn't touched every frame. The backing goes up first so the text ends up above it.
            if (r.GetSiblingIndex() != r.parent.childCount - 1)
            {
                _notesBg.rectTransform.SetAsLastSibling();
                r.SetAsLastSibling();
            }

            var sb = new StringBuilder();
            foreach (var n in _noteList)
            {
                float left = NoteLife - (Time.time - n.Value);
                // Alpha is full until the last 1.5 s. For example, with 0.75 s left, 0.75 / 1.5 =
                // 0.5 gives 128, written as the hex tag 80.
                int alpha = Mathf.Clamp(Mathf.RoundToInt(255f * Mathf.Clamp01(left / NoteFade)), 0, 255);
                sb.Append("<alpha=#").Append(alpha.ToString("X2")).Append(">").Append(n.Key).Append("\n");
            }
            string text = sb.ToString().TrimEnd('\n');
            if (_notes.text != text)
            {
                _notes.text = text;
            }
            // The backing fades with the newest note, so it stays solid while any recent line
            // remains.
            float fade = Mathf.Clamp01((NoteLife - (Time.time - _noteList[0].Value)) / NoteFade);
            _notesBg.color = new Color(0f, 0f, 0f, 0.6f * fade);
            var bg = _notesBg.rectTransform;
            // The backing extends 6 units past the text on every side, and its height follows the
            // text's preferred height.
            bg.position = new Vector3(r.position.x - 6f * scale, r.position.y + 6f * scale, r.position.z);
            bg.sizeDelta = new Vector2(r.sizeDelta.x + 12f, _notes.preferredHeight + 12f);
        }

        /// <summary>
        /// Makes one card. A skipped chest gets only a title and a Use button. Any other chest gets
        /// Skip, a row of commands, hidden tag chips and a cloned grid, and is then claimed and
        /// marked in use.
        /// </summary>
        private static void Add(InventoryGui gui, Container c, bool skipped)
        {
            var s = new Section();
            s.c = c;
            s.skipped = skipped;
            var obj = new GameObject("Chest", typeof(RectTransform));
            s.root = (RectTransform)obj.transform;
            s.root.SetParent(_content, false);
            s.root.anchorMin = s.root.anchorMax = new Vector2(0f, 1f);
            s.root.pivot = new Vector2(0f, 1f);
            Skin.Card(obj.AddComponent<Image>(), skipped);
            s.title = InventoryButtons.Text(gui, s.root, 16f,
                                            skipped ? new Color(0.6f, 0.6f, 0.6f, 1f) : new Color(1f, 0.82f, 0.45f, 1f),
                                            TextAlignmentOptions.Left);
            Place(s.title.rectTransform, Pad, -3f, 240f, BtnH);

            // Skipped cards get no grid, so Refresh gives them a fixed 34-unit height.
            if (skipped)
            {
                var use = InventoryButtons.CloneButton(gui, s.root, "Use", 52f, BtnH, () =>
                {
                    if (s.c != null)
                    {
                        // Skip and Use both make every card again through Rebuild, because
                        // changing the skipped state moves the card between the front and the back
                        // and changes whether it has a grid.
                        Chests.SetSkipped(c, false);
                        Rebuild();
                    }
                }, "Show this chest again and let the buttons use it");
                Corner((RectTransform)use.transform, -6f, -3f, 52f);
                s.btnW = 60f;
            }
            else
            {
                var skip = InventoryButtons.CloneButton(gui, s.root, "Skip", 50f, BtnH, () =>
                {
                    if (s.c != null)
                    {
                        Chests.SetSkipped(c, true);
                        Rebuild();
                    }
                }, "Leave this chest out of Storage, Stack and Restock (only for you)");
                Corner((RectTransform)skip.transform, -6f, -3f, 50f);

                // The command row runs left to right, each button 4 units after the last. Gather
                // goes from 8 to 72, Sort starts at 76, Take all at 128, Tags at 198, and Name at
                // 250.
                float x = Pad;
                x = Cmd(gui, s, "Gather", 64f, x,
                        () => Actions.Gather(Player.m_localPlayer, c, Live(), Plugin.GatherFromBag.Value),
                        "Bring here every item of the kinds this chest holds, from the other chests");
                x = Cmd(gui, s, "Sort", 48f, x, () =>
                {
                    Actions.SortChest(c);
                    Plugin.Say("Chest sorted by " + Actions.OrderName());
                }, "Sort this chest");
                x = Cmd(gui, s, "Take all", 66f, x, () => Actions.TakeAll(Player.m_localPlayer, c),
                        "Take everything from this chest");
                x = Cmd(gui, s, "Tags", 48f, x, () =>
                {
                    if (s.chips != null)
                    {
                        s.chips.gameObject.SetActive(!s.chips.gameObject.activeSelf);
                        ChipLabels(s);
                    }
                }, "Choose which kinds of item belong in this chest; Fill tags sends them here");
                Cmd(gui, s, "Name", 52f, x, () => StartRename(s),
                    "Give this chest a name (shown when you look at it)");
                // The title keeps this much width free at its right for the corner button.
                s.btnW = 58f;

                BuildChips(gui, s);
                s.grid = CloneGrid(gui, s.root);
                if (s.grid == null)
                {
                    // Without a grid the card is treated as skipped, so Live() leaves the chest
                    // out and Clear won't call MarkInUse(false) for a chest that never had
                    // MarkInUse(true).
                    s.skipped = true;
                }
                else
                {
                    // Claim comes before MarkInUse here. Refresh repeats the same pair for any
                    // visible card whose chest is no longer owned.
                    Chests.Claim(c);
                    Chests.MarkInUse(c, true);
                }
            }
            _sections.Add(s);
        }

        /// <summary>
        /// Pins a title-row button to the card's top-right corner. A negative x moves it left from
        /// that corner.
        /// </summary>
        private static void Corner(RectTransform r, float x, float y, float w)
        {
            r.anchorMin = r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(1f, 1f);
            r.anchoredPosition = new Vector2(x, y);
            r.sizeDelta = new Vector2(w, BtnH);
        }

        /// <summary>
        /// Adds a command button to the card's second row at x and returns the x for the next one.
        /// The click is ignored once the card's chest is gone.
        /// </summary>
        private static float Cmd(InventoryGui gui, Section s, string label, float w, float x, Action click, string tip)
        {
            var b = InventoryButtons.CloneButton(gui, s.root, label, w, BtnH, () =>
            {
                if (s.c != null)
                {
                    click();
                }
            }, tip);
            Place((RectTransform)b.transform, x, -28f, w, BtnH);
            return x + w + 4f;
        }

        /// <summary>
        /// Makes one toggle chip per tag under the card's title, hidden until the Tags button shows
        /// them. LayChips places them each frame for the current card width.
        /// </summary>
        private static void BuildChips(InventoryGui gui, Section s)
        {
            var obj = new GameObject("Tags", typeof(RectTransform));
            s.chips = (RectTransform)obj.transform;
            s.chips.SetParent(s.root, false);
            Place(s.chips, Pad, -30f, 100f, 30f);
            foreach (var t in Tags.All)
            {
                string tag = t;
                var b = InventoryButtons.CloneButton(gui, s.chips, tag, ChipW, ChipH, () =>
                {
                    if (s.c != null)
                    {
                        Tags.Toggle(s.c, tag);
                        ChipLabels(s);
                    }
                }, null);
                s.chipBtns.Add(new KeyValuePair<string, Button>(tag, b));
            }
            obj.SetActive(false);
        }

        /// <summary>
        /// Wraps the chips into as many columns as fit the width and returns the height they take.
        /// </summary>
        private static float LayChips(Section s, float width)
        {
            // Each chip needs 66 units plus a 4-unit gap, and the last gap is not needed. For
            // example, a width of 480 gives (480 + 4) / 70 = 6.9, rounded down to 6 per row. There
            // is always at least one per row.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((width + 4f) / (ChipW + 4f)));
            for (int i = 0; i < s.chipBtns.Count; i++)
            {
                Place((RectTransform)s.chipBtns[i].Value.transform, (i % perRow) * (ChipW + 4f),
                      -(i / perRow) * (ChipH + 4f), ChipW, ChipH);
            }
            // Rows are rounded up. For example, 12 chips at 6 per row take 2 rows, which is 60
            // units.
            int rows = (s.chipBtns.Count + perRow - 1) / perRow;
            float h = rows * (ChipH + 4f);
            s.chips.sizeDelta = new Vector2(width, h);
            return h;
        }

        /// <summary>
        /// Shows the chest's current tags as bold gold chips and the others in grey. It runs when
        /// the chips are shown and after each toggle.
        /// </summary>
        private static void ChipLabels(Section s)
        {
            if (s.c == null)
            {
                return;
            }
            var tags = Tags.Of(s.c);
            foreach (var kv in s.chipBtns)
            {
                InventoryButtons.Label(kv.Value, tags.Contains(kv.Key) ? "<b><color=#ffcc55>" + kv.Key + "</color></b>"
                                                                       : "<color=#8a8a8a>" + kv.Key + "</color>");
            }
        }

        /// <summary>A copy of the game's chest grid for one card, emptied and wired to this window.</summary>
        private static InventoryGrid CloneGrid(InventoryGui gui, Transform parent)
        {
            // The copy is made from the game's own container grid, so slots look and behave the
            // same. It comes back null when there is nothing to copy.
            var src = GridF.GetValue(gui) as InventoryGrid;
            if (src == null)
            {
                return null;
            }
            var obj = UnityEngine.Object.Instantiate(src.gameObject, parent, false);
            obj.name = "Grid";
            InventoryButtons.NoHints(obj);
            obj.SetActive(true);
            var grid = obj.GetComponent<InventoryGrid>();
            // Instantiate only redirects references that point inside the copied object. If the
            // copy's grid root still equals the source's, the root lies outside it, and the loop
            // below would empty the game's own grid.
            if (grid.m_gridRoot == null || grid.m_gridRoot == src.m_gridRoot)
            {
                Plugin.Log.LogWarning("Storage: the chest grid has an unexpected layout; can't copy it");
                UnityEngine.Object.Destroy(obj);
                return null;
            }

            // The grid's layout details are logged once per session, on the first copy.
            if (!_logged)
            {
                _logged = true;
                var root = grid.m_gridRoot;
                var slot = grid.m_elementPrefab != null ? grid.m_elementPrefab.transform as RectTransform : null;
                Plugin.Log.LogInfo("Storage grid: root under grid=" + root.IsChildOf(obj.transform) +
                                   " rootAnchors=" + root.anchorMin + "-" + root.anchorMax +
                                   " rootPivot=" + root.pivot +
                                   " slot=" + (slot != null
                                       ? slot.anchorMin + "-" + slot.anchorMax + " pivot " + slot.pivot +
                                         " size " + slot.sizeDelta
                                       : "?") +
                                   " space=" + grid.m_elementSpace +
                                   " parts=" + obj.GetComponentsInChildren<Component>(true).Length);
            }

            // The copied slots are removed. Each is detached before Destroy because Destroy takes
            // effect later in the frame, and the root's child count must drop at once for Mute and
            // for the game's grid code.
            var old = new List<GameObject>();
            foreach (Transform t in grid.m_gridRoot)
            {
                old.Add(t.gameObject);
            }
            foreach (var go in old)
            {
                // Detaching also keeps these slots out of the loops over the grid's children that
                // follow.
                go.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(go);
            }
            // The copied grid's scrolling, masks, gamepad hooks and scrollbars are stripped, so
            // the card's grid shows at full size and the panel's ScrollRect and RectMask2D handle
            // scrolling and clipping.
            foreach (var scroll in obj.GetComponentsInChildren<ScrollRect>(true))
            {
                scroll.enabled = false;
            }
            foreach (var m in obj.GetComponentsInChildren<RectMask2D>(true))
            {
                UnityEngine.Object.Destroy(m);
            }
            foreach (var m in obj.GetComponentsInChildren<Mask>(true))
            {
                UnityEngine.Object.Destroy(m);
            }
            foreach (var pad in obj.GetComponentsInChildren<UIGamePad>(true))
            {
                UnityEngine.Object.Destroy(pad);
            }
            // The source's drop rule is kept. When the source has none, every item may be dropped
            // onto another item.
            grid.CanDropDragOntoItem = src.CanDropDragOntoItem ?? new Func<ItemDrop.ItemData, bool>(it => true);
            foreach (var bar in obj.GetComponentsInChildren<Scrollbar>(true))
            {
                bar.gameObject.SetActive(false);
            }
            foreach (var handler in obj.GetComponentsInChildren<UIGroupHandler>(true))
            {
                UnityEngine.Object.Destroy(handler);
            }
            foreach (var group in obj.GetComponentsInChildren<CanvasGroup>(true))
            {
                group.interactable = true;
                group.blocksRaycasts = true;
                group.alpha = 1f;
            }
            // The copy reuses the game's UI group rather than its own, since its own group
            // handlers were destroyed above.
            grid.m_uiGroup = src.m_uiGroup;
            grid.m_ensureVisible = null;
            // The copy gets its own empty slot list and a size of -1 by -1, which no inventory
            // has, so it keeps none of the source grid's slot state.
            ElementsF.SetValue(grid, new List<InventoryElement>());
            WidthF.SetValue(grid, -1);
            HeightF.SetValue(grid, -1);
            // Left clicks go through OnSelected, which handles Ctrl + click itself and passes the
            // rest to the game's handler. Right clicks only set the search pick.
            grid.m_onSelected = (g, it, pos, mod) => OnSelected(g, it, pos, mod);
            grid.m_onRightClick = (g, it, pos) => OnRightClick(g, it);
            // Releases are bound straight to the game's private release handler on this inventory
            // instance, built from the reflected method because it can't be named directly.
            grid.m_onReleased = (Action<InventoryGrid, ItemDrop.ItemData, Vector2i>)Delegate.CreateDelegate(
                typeof(Action<InventoryGrid, ItemDrop.ItemData, Vector2i>), gui, ReleasedM);
            grid.m_onEnter = null;

            // The grid hangs from the card's top-left corner, under the title and command rows.
            // Its root spans the grid's width from the top so slots are laid out from the
            // top-left. Refresh later moves it down when the chips are shown.
            var rt = (RectTransform)obj.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(Pad, -30f);
            grid.m_gridRoot.anchorMin = new Vector2(0f, 1f);
            grid.m_gridRoot.anchorMax = new Vector2(1f, 1f);
            grid.m_gridRoot.pivot = new Vector2(0.5f, 1f);
            grid.m_gridRoot.anchoredPosition = Vector2.zero;
            return grid;
        }

        /// <summary>No click sounds and no keyboard navigation on a card's slots, redone when the slot count changes.</summary>
        private static void Mute(Section s)
        {
            // The button sounds and navigation are removed only when the slot count differs from
            // the last time, so a steady grid is not searched each redraw.
            if (s.grid == null || s.grid.m_gridRoot == null || s.muted == s.grid.m_gridRoot.childCount)
            {
                return;
            }
            s.muted = s.grid.m_gridRoot.childCount;
            foreach (var sfx in s.grid.m_gridRoot.GetComponentsInChildren<ButtonSfx>(true))
            {
                UnityEngine.Object.Destroy(sfx);
            }
            var none = new Navigation();
            none.mode = Navigation.Mode.None;
            foreach (var sel in s.grid.m_gridRoot.GetComponentsInChildren<Selectable>(true))
            {
                sel.navigation = none;
            }
        }

        /// <summary>Hides a tooltip from elsewhere while the cursor is over the panel.</summary>
        private static void NoTipsUnder()
        {
            // Reads the tooltip's static hovered field, which is why the value is read with a null
            // target.
            if (_panel == null || TipHoveredF == null)
            {
                return;
            }
            // Tooltips from the panel's own controls are left alone. Only one raised by something
            // behind the panel is hidden.
            var hovered = TipHoveredF.GetValue(null) as GameObject;
            if (hovered == null || hovered.transform.IsChildOf(_panel))
            {
                return;
            }
            // Nothing is hidden unless the cursor is actually over the panel's rectangle.
            if (!RectTransformUtility.RectangleContainsScreenPoint(_panel, Input.mousePosition))
            {
                return;
            }
            if (!_tipLogged)
            {
                _tipLogged = true;
                Plugin.Log.LogInfo("Storage: hid a tooltip from " + hovered.name +
                                   (hovered.transform.parent != null ? " < " + hovered.transform.parent.name : ""));
            }
            UITooltip.HideTooltip();
        }

        /// <summary>
        /// Finds the card that owns a grid by a linear search over the cards. It returns null for a
        /// grid that is not on a card, such as the bag's.
        /// </summary>
        private static Section Of(InventoryGrid grid)
        {
            foreach (var s in _sections)
            {
                if (s.grid == grid)
                {
                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Handles a left click on a card's slot. Ctrl + click with nothing held moves the stack to
        /// the bag in one call and notes how much went. Every other click goes to the game's own
        /// handler and is timed for Perf.
        /// </summary>
        private static void OnSelected(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            try
            {
                var gui = InventoryGui.instance;
                var p = Player.m_localPlayer;
                var s = Of(grid);
                if (gui == null || p == null || s == null || s.c == null)
                {
                    return;
                }
                // The chest is claimed before any item in it is touched.
                Chests.Claim(s.c);
                // Ctrl + click with nothing held sends the stack to the bag.
                if (mod == InventoryGrid.Modifier.Move && item != null && DragF.GetValue(gui) == null)
                {
                    if (!item.m_shared.m_questItem)
                    {
                        string name = item.m_shared.m_name;
                        int had = item.m_stack;
                        p.GetInventory().MoveItemToThis(grid.GetInventory(), item);
                        // If the item is still in the chest, only part of it fit: for example, 50
                        // held with 30 fitting leaves 20, so 30 moved. If it is gone, the whole
                        // stack moved.
                        int moved = grid.GetInventory().ContainsItem(item) ? had - item.m_stack : had;
                        if (moved > 0)
                        {
                            Note(Shown(name) + " x" + moved + " <color=#bbbbbb>moved to your bag</color>");
                        }
                    }
                    return;
                }
                // The game's handler is timed so a slow pickup or drop can show up in the perf
                // log.
                var sw = Stopwatch.StartNew();
                SelectedM.Invoke(gui, new object[] { grid, item, pos, mod });
                sw.Stop();
                Perf("click " + mod, sw.Elapsed.TotalMilliseconds);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Storage click failed: " + e);
            }
        }

        private static void OnRightClick(InventoryGrid grid, ItemDrop.ItemData item)
        {
            // Right-clicking the item already picked clears the pick. Right-clicking any other
            // item picks it, and right-clicking an empty slot clears it.
            _chosen = item == null || item.m_shared.m_name == _chosen ? null : item.m_shared.m_name;
            _statusAt = 0f;
            ToTop();
        }

        /// <summary>Ctrl + click in the bag while the window is open sends the stack to the chests.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static bool BagMove(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            // Only Ctrl + click on the bag while the window is open is taken over. Every other
            // click goes on to the game's handler.
            if (!_open || grid != __instance.m_playerGrid || mod != InventoryGrid.Modifier.Move || item == null)
            {
                return true;
            }
            // With an item held, the game handles the click as usual.
            if (DragF.GetValue(__instance) != null)
            {
                return true;
            }
            string name = item.m_shared.m_name;
            // Actions.LastTo and LastMoved are read right after the send, so the note names the
            // chest and amount of this move.
            if (Actions.SendToChests(Player.m_localPlayer, item, Live()) && Actions.LastTo != null)
            {
                Note(Shown(name) + " x" + Actions.LastMoved + " <color=#bbbbbb>moved to chest</color> <color=#8fc8ff>" +
                     Chests.Title(Actions.LastTo) + "</color>");
            }
            // Returning false skips the game's handler whether or not anything moved, so a Ctrl +
            // click from the bag never also does the game's default move.
            return false;
        }

        /// <summary>While the window is open the game's own container view stays shut, and a held item is kept
        /// only if it came from the bag or from one of the shown chests.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static bool KeepHeld(InventoryGui __instance)
        {
            // When a real container is open, the game's container code runs as usual. Tick closes
            // this window in that case anyway.
            if (!_open || __instance.IsContainerOpen())
            {
                return true;
            }
            // The game's container view is hidden each frame, and its update is skipped.
            __instance.m_container.gameObject.SetActive(false);
            // A held item from any inventory other than the bag or a shown chest is let go.
            if (DragInvF.GetValue(__instance) is Inventory held && Player.m_localPlayer != null
                && held != Player.m_localPlayer.GetInventory() && !OursInv(held))
            {
                SetupDrag.Invoke(__instance, new object[] { null, null, 1 });
            }
            return false;
        }

        /// <summary>
        /// Reports whether the inventory belongs to the chest of one of the current cards, by a
        /// linear search over the cards.
        /// </summary>
        private static bool OursInv(Inventory inv)
        {
            foreach (var s in _sections)
            {
                if (s.c != null && s.c.GetInventory() == inv)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// When the game hides its inventory, the window closes first, releasing the chests and any
        /// held chest item.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        [HarmonyPrefix]
        private static void OnHide()
        {
            if (_open)
            {
                Close();
            }
        }

        /// <summary>
        /// Moves the single shared name field onto this card over its title, fills it with the
        /// current name, and focuses it so typing goes there. While it has focus, Typing() makes
        /// KeyBlock and ButtonBlock hold back game keys.
        /// </summary>
        private static void StartRename(Section s)
        {
            _renaming = s;
            _rename.transform.SetParent(s.root, false);
            Place((RectTransform)_rename.transform, 6f, -2f, 230f, BtnH);
            _rename.text = Chests.Name(s.c);
            _rename.gameObject.SetActive(true);
            _rename.Select();
            _rename.ActivateInputField();
        }

        /// <summary>
        /// Runs when editing ends. The field is hidden and _renaming cleared before anything else,
        /// so a card destroyed meanwhile is simply skipped.
        /// </summary>
        private static void EndRename(string text)
        {
            var s = _renaming;
            _renaming = null;
            if (_rename != null)
            {
                _rename.gameObject.SetActive(false);
            }
            if (s == null || s.c == null)
            {
                return;
            }
            // The name is saved only when it differs from the stored one. The message trims
            // spaces, so a name of only spaces reports as removed.
            if (text != Chests.Name(s.c))
            {
                Chests.SetName(s.c, text);
                Plugin.Say(text.Trim().Length > 0 ? "Chest named " + text.Trim() : "Chest name removed");
            }
        }

        /// <summary>
        /// Logs a timing line when our own work took 15 ms or more or the frame took 120 ms or
        /// more, at most once a second of unscaled time.
        /// </summary>
        private static void Perf(string what, double oursMs)
        {
            float frameMs = Time.unscaledDeltaTime * 1000f;
            if (oursMs < 15d && frameMs < 120f)
            {
                return;
            }
            if (Time.unscaledTime < _perfAt)
            {
                return;
            }
            _perfAt = Time.unscaledTime + 1f;
            Plugin.Log.LogInfo("[perf] " + what + ": Hoardkeeper " + oursMs.ToString("0.0") + " ms, last frame " +
                               frameMs.ToString("0") + " ms, chests " + _sections.Count + ", redrawn " + _redrawn);
        }

        /// <summary>
        /// Runs after each inventory Update while the window is open. It closes the window when the
        /// player is gone, the inventory hides, or the game opens a container, and otherwise does
        /// the per-frame work and times it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static void Tick(InventoryGui __instance)
        {
            if (!_open)
            {
                return;
            }
            try
            {
                var p = Player.m_localPlayer;
                if (p == null || !InventoryGui.IsVisible() || __instance.IsContainerOpen())
                {
                    Close();
                    return;
                }
                _watch.Reset();
                _watch.Start();
                _redrawn = 0;
                // While the split dialog is open, the panel gets a dimming cover that takes its
                // clicks.
                bool split = __instance.m_splitDialog != null && __instance.m_splitDialog.IsActive;
                Cover(split);
                Refresh(__instance, p);
                ShowNotes(__instance);
                NoTipsUnder();
                _watch.Stop();
                Perf("frame", _watch.Elapsed.TotalMilliseconds);
            }
            catch (Exception e)
            {
                // An error closes the window, so a failing frame can't repeat every frame.
                Plugin.Log.LogWarning("Storage window: " + e);
                Close();
            }
        }

        /// <summary>
        /// The per-frame pass: it drops chests that are gone or out of reach, places and sizes the
        /// panel, orders the cards, lays out and redraws each one, stacks them in rows, tints the
        /// bag, and updates the status line.
        /// </summary>
        private static void Refresh(InventoryGui gui, Player p)
        {
            _frame++;
            var drag = DragF.GetValue(gui) as ItemDrop.ItemData;
            // Cards are dropped only 8 m past the range that added them, so a chest near the edge
            // isn't dropped by a small step back.
            float reach = Plugin.Range.Value + 8f;

            // Chests that are gone or out of reach lose their card.
            for (int i = _sections.Count - 1; i >= 0; i--)
            {
                var s = _sections[i];
                var nview = Chests.View(s.c);
                // A card is kept only while its chest exists, has a view Chests.View reports
                // valid, and is within reach.
                if (s.c != null && nview != null && nview.IsValid()
                    && Vector3.Distance(p.transform.position, s.c.transform.position) <= reach)
                {
                    continue;
                }
                if (s.c != null && !s.skipped)
                {
                    Chests.MarkInUse(s.c, false);
                }
                if (s.root != null)
                {
                    // The shared name field goes back to the panel first, or it goes with the card.
                    if (_rename != null && _rename.transform.parent == s.root)
                    {
                        _rename.transform.SetParent(_panel, false);
                        _rename.gameObject.SetActive(false);
                    }
                    UnityEngine.Object.Destroy(s.root.gameObject);
                }
                _sections.RemoveAt(i);
            }

            // The panel sits right of the bag, or right of the column of buttons beside it.
            // _corners[1] is the bag's top-left and _corners[2] its top-right. The panel starts at
            // the bag's top, 150 scaled units right of the bag unless the button column is
            // showing.
            gui.m_player.GetWorldCorners(_corners);
            float top = _corners[1].y;
            float left = _corners[2].x + 150f * _panel.lossyScale.x;
            var column = InventoryButtons.Column;
            if (column != null && column.gameObject.activeInHierarchy)
            {
                column.GetWorldCorners(_corners);
                left = _corners[2].x;
                // The column's buttons may reach past the column's own rectangle, so the panel
                // starts right of the furthest one.
                if (_colBtns == null || Time.unscaledTime >= _colBtnsAt)
                {
                    _colBtns = column.GetComponentsInChildren<Button>();
                    _colBtnsAt = Time.unscaledTime + 1f;
                }
                foreach (var b in _colBtns)
                {
                    if (b == null)
                    {
                        continue;
                    }
                    ((RectTransform)b.transform).GetWorldCorners(_corners);
                    left = Mathf.Max(left, _corners[2].x);
                }
            }
            // A 12-unit gap between the bag or the column and the panel.
            left += 12f;

            float scaleX = Mathf.Max(0.01f, _panel.lossyScale.x);
            float scaleY = Mathf.Max(0.01f, _panel.lossyScale.y);
            _panel.position = new Vector3(left, top, _panel.position.z);
            // A positive configured size wins. Otherwise the panel takes the screen width right of
            // its left edge, minus 30, in local units and at least 560 wide, and the height down
            // from its top, minus 90, and at least 300 tall.
            float panelW = Plugin.StorageWidth.Value > 0f ? Plugin.StorageWidth.Value
                                                          : Mathf.Max(560f, (Screen.width - 30f - left) / scaleX);
            float panelH = Plugin.StorageHeight.Value > 0f ? Plugin.StorageHeight.Value
                                                           : Mathf.Max(300f, (top - 90f) / scaleY);
            _panel.sizeDelta = new Vector2(panelW, panelH);
            // When the panel hangs beside the inventory's outer group, it is kept the next sibling
            // after that group, so it draws just above the inventory.
            if (_above != null && _above.parent == _panel.parent
                && _panel.GetSiblingIndex() != _above.GetSiblingIndex() + 1)
            {
                // When the panel sits before the group, removing it shifts the group down by one.
                // For example, with the group at 3 and the panel at 1, setting index 3 puts the
                // panel right after the group, which is now at 2.
                _panel.SetSiblingIndex(_above.GetSiblingIndex() + (_panel.GetSiblingIndex() > _above.GetSiblingIndex() ? 1 : 0));
            }
            else if (_above == null && _panel.GetSiblingIndex() != _panel.parent.childCount - 1)
            {
                _panel.SetAsLastSibling();
            }
            // Lifting the dialog is checked every frame, but DialogOnTop acts only the first time.
            if (gui.m_splitDialog != null && gui.m_splitDialog.IsActive)
            {
                DialogOnTop(gui);
            }
            InventoryButtons.Label(_bagBtn, Plugin.GatherFromBag.Value ? "Bag: on" : "Bag: off");
            // When the rename field lost focus and was hidden without ending its edit, the stale
            // card reference is dropped.
            if (_renaming != null && !_rename.isFocused && !_rename.gameObject.activeSelf)
            {
                _renaming = null;
            }

            _viewport.GetWorldCorners(_viewCorners);
            float width = _content.rect.width;
            // At least two cards per row, and more as long as each can be 440 wide. For example, a
            // 1000-wide view gives (1000 + 8) / 448 = 2.25, rounded down to 2.
            int perRow = Mathf.Max(2, Mathf.FloorToInt((width + Gap) / (CardMin + Gap)));
            // The row's width is shared after the gaps. For example, 1000 across 2 cards is (1000
            // - 8) / 2 = 496 each.
            float cardW = (width - Gap * (perRow - 1)) / perRow;
            string filter = Filter();
            // An empty filter matches every item, since IndexOf of an empty string is 0. When
            // nothing is searched, every card passing the filters goes into the first list.
            bool searching = _chosen != null || filter.Length > 0;

            // Chests holding what's searched for come first.
            var order = new List<Section>();
            var rest = new List<Section>();
            foreach (var s in _sections)
            {
                bool pass = Passes(s);
                if (s.root.gameObject.activeSelf != pass)
                {
                    s.root.gameObject.SetActive(pass);
                }
                if (pass)
                {
                    (!searching || !s.skipped && Holds(s, filter) ? order : rest).Add(s);
                }
            }
            // Cards with matches come first, then the rest of those passing, each group in card
            // order.
            order.AddRange(rest);

            foreach (var s in order)
            {
                var inv = s.c.GetInventory();
                string tags = Tags.Shown(s.c);
                string title = Chests.Title(s.c) + (s.skipped ? "  (skipped)" : "") +
                               (tags.Length > 0 ? "  <size=12><color=#8fc8ff>[" + tags + "]</color></size>" : "");
                // The title gets the card's width less padding and the corner button, and never
                // less than 80.
                s.title.rectTransform.sizeDelta = new Vector2(Mathf.Max(80f, cardW - 16f - s.btnW), BtnH);
                if (s.title.text != title)
                {
                    s.title.text = title;
                }
                // Cards without a grid are one 34-unit row tall and are never redrawn.
                if (s.skipped || s.grid == null)
                {
                    s.h = 34f;
                    continue;
                }

                float inner = cardW - 16f;
                // The grid starts 58 units down, below the title and command rows. When the chips
                // show, they sit there and the grid moves below them by their height plus 4.
                float y = 58f;
                if (s.chips.gameObject.activeSelf)
                {
                    s.chips.anchoredPosition = new Vector2(Pad, -y);
                    y += LayChips(s, inner) + 4f;
                }
                int cols = inv.GetWidth();
                int rows = inv.GetHeight();
                float space = s.grid.m_elementSpace;
                var gr = (RectTransform)s.grid.transform;
                // The grid's size is set only when the inventory's shape changes. It is cols by
                // rows slots of m_elementSpace each.
                if (cols != s.cols || rows != s.rows)
                {
                    s.cols = cols;
                    s.rows = rows;
                    gr.sizeDelta = new Vector2(cols * space, rows * space);
                }
                // The grid shrinks to fit the card but never grows. For example, 8 columns at 70
                // is 560 wide, so in a 480-wide card it is scaled to 480 / 560, about 0.857.
                float scale = Mathf.Min(1f, inner / Mathf.Max(1f, cols * space));
                if (Mathf.Abs(gr.localScale.x - scale) > 0.001f)
                {
                    gr.localScale = new Vector3(scale, scale, 1f);
                }
                gr.anchoredPosition = new Vector2(Pad, -y);
                // The card's height follows the scaled grid. For example, 4 rows at 70 scaled by
                // 0.857 give 58 + 240 + 8 = 306.
                s.h = y + rows * space * scale + Pad;

                // Only cards in view are kept owned and redrawn.
                s.root.GetWorldCorners(_corners);
                // A card counts as visible when its bottom is above the viewport's bottom and its
                // top below the viewport's top, meaning any overlap. Cards not yet placed are
                // treated as hidden.
                bool visible = s.placed && _corners[0].y < _viewCorners[1].y && _corners[1].y > _viewCorners[0].y;
                if (!visible)
                {
                    continue;
                }
                var view = Chests.View(s.c);
                // A visible chest whose view is no longer owned is claimed again and marked in
                // use.
                if (!view.IsOwner())
                {
                    Chests.Claim(s.c);
                    Chests.MarkInUse(s.c, true);
                }
                int sig = Sig(inv, drag, filter);
                // The grid is redrawn when its signature changes, and also when its timer runs
                // out.
                if (sig != s.sig || Time.unscaledTime >= s.redrawAt)
                {
                    s.sig = sig;
                    // The next forced redraw comes 1 to 2 seconds later at random, which spreads
                    // the cards' timed redraws over different frames.
                    s.redrawAt = Time.unscaledTime + 1f + UnityEngine.Random.Range(0f, 1f);
                    // The held item is passed in so the grid draws it as held. Mute and Tint run
                    // after each redraw because a redraw may make new slots and reset icons.
                    s.grid.UpdateInventory(inv, null, drag);
                    _redrawn++;
                    Mute(s);
                    Tint(s.grid, inv);
                }
            }

            // Cards in rows, each row as tall as its tallest card.
            float down = 0f;
            // Cards are placed in rows of perRow. Each card in a row gets the row's tallest
            // height, so the cards line up.
            for (int first = 0; first < order.Count; first += perRow)
            {
                float rowH = 0f;
                for (int j = 0; j < perRow && first + j < order.Count; j++)
                {
                    rowH = Mathf.Max(rowH, order[first + j].h);
                }
                for (int j = 0; j < perRow && first + j < order.Count; j++)
                {
                    var card = order[first + j];
                    card.root.anchoredPosition = new Vector2(j * (cardW + Gap), -down);
                    card.root.sizeDelta = new Vector2(cardW, rowH);
                    card.placed = true;
                }
                down += rowH + Gap;
            }
            // The content's height is the sum of the rows and their gaps, which sets how far the
            // ScrollRect can scroll.
            _content.sizeDelta = new Vector2(0f, down);

            // The bag is tinted every frame by the same search as the chests.
            Tint(gui.m_playerGrid, p.GetInventory());
            // The status line is rebuilt at most every 0.3 s, because counting matches walks every
            // item in every live chest and the bag.
            if (Time.time >= _statusAt)
            {
                _statusAt = Time.time + 0.3f;
                Status(p);
            }
        }

        /// <summary>Where the panel hangs: beside the outermost UI group above the inventory, so the inventory's
        /// groups can't switch it off; under the inventory itself when there is no such group.</summary>
        private static Transform Host(Transform inv)
        {
            // Walks up from the inventory and keeps the last ancestor with a UI group handler or
            // CanvasGroup, which is the outermost one.
            Transform outer = null;
            for (var t = inv; t != null; t = t.parent)
            {
                if (t.GetComponent<UIGroupHandler>() != null || t.GetComponent<CanvasGroup>() != null)
                {
                    outer = t;
                }
            }
            // The panel is kept under the inventory when there is no such group, or when the
            // group's parent has no Canvas above it to draw in.
            if (outer == null || outer.parent == null || outer.parent.GetComponentInParent<Canvas>() == null)
            {
                _above = null;
                Plugin.Log.LogInfo("Storage: kept under " + inv.name);
                return inv;
            }
            _above = outer;
            Plugin.Log.LogInfo("Storage: hangs under " + outer.parent.name + ", beside " + outer.name +
                               " (outside the inventory's UI groups)");
            return outer.parent;
        }

        /// <summary>The split dialog gets its own canvas above the panel, once.</summary>
        private static void DialogOnTop(InventoryGui gui)
        {
            // The dialog's canvas is set up only once per session, since the flag is never reset.
            if (_dialogLifted)
            {
                return;
            }
            _dialogLifted = true;
            var dialog = gui.m_splitDialog.gameObject;
            var ours = _panel.GetComponentInParent<Canvas>();
            var canvas = dialog.GetComponent<Canvas>();
            if (canvas == null)
            {
                canvas = dialog.AddComponent<Canvas>();
            }
            canvas.overrideSorting = true;
            // The dialog draws 20 orders above the panel's root canvas. The held item, in
            // DragOnTop, goes 30 above it, so it stays over the dialog too.
            canvas.sortingOrder = (ours != null ? ours.rootCanvas.sortingOrder : 0) + 20;
            if (dialog.GetComponent<GraphicRaycaster>() == null)
            {
                dialog.AddComponent<GraphicRaycaster>();
            }
            Plugin.Log.LogInfo("Storage: split dialog drawn on its own layer (order " + canvas.sortingOrder + ")");
        }

        /// <summary>The held item is drawn above the panel.</summary>
        [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
        [HarmonyPostfix]
        private static void DragOnTop(InventoryGui __instance)
        {
            // The held item needs lifting only when the panel hangs outside the inventory's
            // groups. Under the inventory, it already shares the inventory's draw order.
            if (_panel == null || _above == null || DragGoF == null)
            {
                return;
            }
            var go = DragGoF.GetValue(__instance) as GameObject;
            // A drag object that already has a Canvas is left as it is, so each new drag object is
            // given a canvas only once.
            if (go == null || go.GetComponent<Canvas>() != null)
            {
                return;
            }
            var ours = _panel.GetComponentInParent<Canvas>();
            var canvas = go.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = (ours != null ? ours.rootCanvas.sortingOrder : 0) + 30;
        }

        /// <summary>A dim layer over the panel that takes its clicks while the split dialog is open.</summary>
        private static void Cover(bool on)
        {
            if (_panel == null)
            {
                return;
            }
            // The cover is made the first time it is needed and then reused. No cover is made just
            // to switch it off.
            if (_cover == null)
            {
                if (!on)
                {
                    return;
                }
                var obj = new GameObject("Hoardkeeper_Cover", typeof(RectTransform), typeof(Image));
                var r = (RectTransform)obj.transform;
                r.SetParent(_panel, false);
                r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one;
                r.offsetMin = r.offsetMax = Vector2.zero;
                _cover = obj.GetComponent<Image>();
                _cover.color = new Color(0f, 0f, 0f, 0.25f);
                _cover.raycastTarget = true;
            }
            // The cover is kept as the panel's last child, so it sits above the cards and takes
            // the clicks meant for them.
            if (on && _cover.transform.GetSiblingIndex() != _panel.childCount - 1)
            {
                _cover.transform.SetAsLastSibling();
            }
            if (_cover.enabled != on)
            {
                _cover.enabled = on;
            }
        }

        /// <summary>
        /// Hashes what a grid's drawing depends on: each item's shared data identity, stack, slot,
        /// quality and whole durability, plus the item count, the held item, the search text and
        /// the right-click pick. Any change to these makes Refresh redraw. Two states can hash
        /// alike, and the timed redraw covers that.
        /// </summary>
        private static int Sig(Inventory inv, ItemDrop.ItemData drag, string filter)
        {
            int sig = 17;
            foreach (var it in inv.GetAllItems())
            {
                // RuntimeHelpers.GetHashCode hashes by object identity, so items of different
                // kinds are told apart by their shared data object and not by any value equality.
                sig = sig * 31 + RuntimeHelpers.GetHashCode(it.m_shared);
                sig = sig * 31 + it.m_stack;
                sig = sig * 31 + it.m_gridPos.x * 97 + it.m_gridPos.y;
                sig = sig * 31 + it.m_quality;
                sig = sig * 31 + (int)it.m_durability;
            }
            sig = sig * 31 + inv.GetAllItems().Count;
            sig = sig * 31 + (drag != null ? RuntimeHelpers.GetHashCode(drag) : 0);
            sig = sig * 31 + filter.GetHashCode();
            sig = sig * 31 + (_chosen != null ? _chosen.GetHashCode() : 0);
            return sig;
        }

        /// <summary>
        /// Localizes an item name once and caches it, since searching and counting ask for the same
        /// names again and again.
        /// </summary>
        private static string Shown(string name)
        {
            string text;
            if (!_shown.TryGetValue(name, out text))
            {
                _shown[name] = text = Localization.instance.Localize(name);
            }
            return text;
        }

        /// <summary>
        /// The search text trimmed of spaces, or an empty string before the panel exists.
        /// </summary>
        private static string Filter()
        {
            if (_search == null)
            {
                return "";
            }
            return _search.text.Trim();
        }

        /// <summary>
        /// A right-click pick matches only items with the same internal name. Otherwise, the
        /// localized name must contain the text, ignoring case.
        /// </summary>
        private static bool Matches(ItemDrop.ItemData it, string filter)
        {
            if (_chosen != null)
            {
                return it.m_shared.m_name == _chosen;
            }
            return Shown(it.m_shared.m_name).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Reports whether any item in the card's chest matches. It stops at the first hit.
        /// </summary>
        private static bool Holds(Section s, string filter)
        {
            foreach (var it in s.c.GetInventory().GetAllItems())
            {
                if (Matches(it, filter))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>While searching, matching slots are lit and the other items faded.</summary>
        private static void Tint(InventoryGrid grid, Inventory inv)
        {
            // Works on any grid, card or bag. It lights the slots whose item matches and fades the
            // icons of every other slot.
            var elements = ElementsF.GetValue(grid) as IList;
            if (elements == null)
            {
                return;
            }
            string filter = Filter();
            bool searching = _chosen != null || filter.Length > 0;
            int width = inv.GetWidth();
            // The hit flags are indexed like the slot list, assuming the slots run row by row
            // across the inventory's width.
            var hit = new bool[elements.Count];
            if (searching)
            {
                foreach (var it in inv.GetAllItems())
                {
                    // The slot index is row times width plus column. For example, row 2, column 3
                    // in an 8-wide chest is slot 19. Out-of-range positions are ignored.
                    int slot = it.m_gridPos.y * width + it.m_gridPos.x;
                    if (slot >= 0 && slot < hit.Length && Matches(it, filter))
                    {
                        hit[slot] = true;
                    }
                }
            }
            for (int i = 0; i < elements.Count; i++)
            {
                var e = elements[i] as InventoryElement;
                if (e == null)
                {
                    continue;
                }
                var mark = e.transform.Find("Hoardkeeper_Hit");
                bool on = searching && hit[i];
                if (on && mark == null)
                {
                    mark = NewHit(e.transform);
                }
                if (mark != null && mark.gameObject.activeSelf != on)
                {
                    mark.gameObject.SetActive(on);
                }
                // Only slots showing an icon are faded, to 0.18 alpha.
                if (searching && !hit[i] && e.m_icon.enabled)
                {
                    e.m_icon.color = new Color(1f, 1f, 1f, 0.18f);
                }
            }
        }

        /// <summary>
        /// Makes the highlight behind a slot's contents. It insets by 1 unit on each side and
        /// ignores raycasts, so clicks still reach the slot.
        /// </summary>
        private static Transform NewHit(Transform slot)
        {
            var obj = new GameObject("Hoardkeeper_Hit", typeof(RectTransform), typeof(Image));
            var r = (RectTransform)obj.transform;
            r.SetParent(slot, false);
            // As the first child it draws under the slot's icon and count.
            r.SetAsFirstSibling();
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(1f, 1f);
            r.offsetMax = new Vector2(-1f, -1f);
            var img = obj.GetComponent<Image>();
            img.color = new Color(0.35f, 0.85f, 1f, 0.45f);
            img.raycastTarget = false;
            return r;
        }

        /// <summary>
        /// Writes the status line: search totals across the live chests and the bag, or, when
        /// nothing is searched, the chest count and key hints. The text is assigned only when it
        /// changed.
        /// </summary>
        private static void Status(Player p)
        {
            var live = Live();
            string filter = Filter();
            string text;
            // Stacks and chests are counted only over live chests, so skipped chests never add to
            // the totals. The bag's count is shown only when it is above zero.
            if (_chosen != null || filter.Length > 0)
            {
                int total = 0;
                int stacks = 0;
                int chests = 0;
                foreach (var c in live)
                {
                    bool found = false;
                    foreach (var it in c.GetInventory().GetAllItems())
                    {
                        if (Matches(it, filter))
                        {
                            total += it.m_stack;
                            stacks++;
                            found = true;
                        }
                    }
                    if (found)
                    {
                        chests++;
                    }
                }
                int bag = 0;
                foreach (var it in p.GetInventory().GetAllItems())
                {
                    if (Matches(it, filter))
                    {
                        bag += it.m_stack;
                    }
                }
                // A right-click pick shows its localized name, and typed text is shown in quotes.
                string what = _chosen != null ? Shown(_chosen) : "\"" + filter + "\"";
                text = what + ": " + total + " in " + chests + " chest" + (chests == 1 ? "" : "s") +
                       " (" + stacks + " stack" + (stacks == 1 ? "" : "s") + ")" +
                       (bag > 0 ? ", " + bag + " in your bag" : "") +
                       (_chosen != null ? "   <color=#999999>right-click again to clear</color>" : "");
            }
            else
            {
                text = live.Count + " chest" + (live.Count == 1 ? "" : "s") + " within " +
                       Mathf.RoundToInt(Plugin.Range.Value) + " m   <color=#999999>sort by " + Actions.OrderName() +
                       " · right-click an item to find it all · Ctrl + click sends</color>";
            }
            if (_status.text != text)
            {
                _status.text = text;
            }
        }

        /// <summary>Keys that still reach the game while a field of ours is being typed in.</summary>
        private static bool Free(KeyCode k)
        {
            // Enter, the mouse buttons Mouse0 to Mouse6, Shift and Ctrl keep working while typing.
            // Mouse0 to Mouse6 are a continuous range in KeyCode, so one range test covers them.
            return k == KeyCode.Return || k == KeyCode.KeypadEnter
                || (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6)
                || k == KeyCode.LeftShift || k == KeyCode.RightShift
                || k == KeyCode.LeftControl || k == KeyCode.RightControl;
        }

        // While a field of ours has focus, the game's keys and buttons read as up, so typing doesn't
        // move the player or open menus; Enter, the mouse, Shift and Ctrl still get through.
        [HarmonyPatch]
        private static class KeyBlock
        {
            /// <summary>
            /// Harmony calls TargetMethod to find the method to patch, here the game's low-level
            /// key state query.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(ZInput), "TryGetKeyStateLowLevel");
            }

            /// <summary>
            /// While one of our fields has focus, every key not in Free reads as not pressed, and
            /// the original query is skipped.
            /// </summary>
            private static bool Prefix(KeyCode keyCode, ref bool __result)
            {
                if (!Typing() || Free(keyCode))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch]
        private static class ButtonBlock
        {
            /// <summary>
            /// Patches the game's named-button query in the same way.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(ZInput), "TryGetButtonState");
            }

            private static bool Prefix(string name, ref bool __result)
            {
                // Named buttons whose names start with Mouse still work while typing. Every other
                // button reads as not pressed.
                if (!Typing() || name == null || name.StartsWith("Mouse"))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }
    }
}

// The example host: plays the game's part so that the plug-in can be loaded and used from typed
// commands, as a player would. It builds the world from the game's stand-ins, loads the plug-in
// through the chainloader stand-in, runs frames and prints what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Holds the world the commands build. Item kinds are keyed by their first word. Chests are
    /// kept in creation order, so the numbers used by open, hover and show count from 1. Every
    /// object made goes into _world so that Reset can destroy it. Put fills the last chest made.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Each frame advances time by one thirtieth of a second, so "wait 1" runs about 30 frames
        /// (float rounding can add one).
        /// </summary>
        const float Frame = 1f / 30f;
        /// <summary>
        /// Numbers are read in the invariant culture, so "0.5" parses the same under any system
        /// locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Defining an item kind whose key is already used replaces the earlier kind; items already
        /// placed stay as they are.
        /// </summary>
        readonly Dictionary<string, ItemDrop.ItemData> _kinds = new Dictionary<string, ItemDrop.ItemData>();
        readonly List<Container> _chests = new List<Container>();
        readonly List<GameObject> _world = new List<GameObject>();
        Player _player;
        /// <summary>
        /// Put targets this chest; while it is null, put only prints "no room".
        /// </summary>
        Container _last;

        /// <summary>
        /// The HUD and the inventory screen exist before the plug-in loads, and three frames run
        /// before the first command is read.
        /// </summary>
        public Host()
        {
            new GameObject("MessageHud").AddComponent<MessageHud>();
            new GameObject("InventoryGui").AddComponent<InventoryGui>();
            NewPlayer();
            Chainloader.Start();
            Step(3);
        }

        void NewPlayer()
        {
            _player = new GameObject("Player").AddComponent<Player>();
            // This is set on every new player, including the one Reset makes, so code that reads
            // the local player sees the current one.
            Player.m_localPlayer = _player;
        }

        // A new world: the screen shut, no popup, no keys held, no item kinds, chests or wards,
        // and a new player with an empty bag.
        public void Reset()
        {
            EngineLoop.Click(null, PointerEventData.InputButton.Left);   // a click on nothing ends any edit
            // Escape is sent only while the inventory shows, so that a shut screen is not opened
            // by it.
            if (InventoryGui.IsVisible())
                Exec("key Escape");
            UnifiedPopup.Answer(false);
            // Modifiers held by earlier hold commands would otherwise carry into the next script.
            foreach (var k in new[] { KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.LeftAlt })
                Input.Release(k);
            foreach (var go in _world)
                UnityEngine.Object.Destroy(go);
            // The player object is not in _world, so it is destroyed separately and replaced by
            // NewPlayer below.
            UnityEngine.Object.Destroy(_player.gameObject);
            _world.Clear();
            _chests.Clear();
            _kinds.Clear();
            _last = null;
            NewPlayer();
            // The fresh world gets three frames, just as at start-up.
            Step(3);
        }

        public void Run(IEnumerable<string> lines)
        {
            foreach (var line in lines)
                Exec(line);
        }

        // One command line; what it does shows in the printed messages, logs and looks.
        public void Exec(string line)
        {
            // A '#' starts a comment even inside quotes, so "type \"a#b\"" keeps only the text
            // before the '#'. A line that is blank or only a comment prints nothing.
            int hash = line.IndexOf('#');
            var words = Words(hash >= 0 ? line.Substring(0, hash) : line);
            if (words.Count == 0)
                return;
            System.Console.WriteLine("> " + line.Trim());
            // Verbs are matched case-insensitively. The rest string is the trimmed line without
            // its first word, quotes kept, and only type uses it.
            try
            {
                if (!Command(words[0].ToLowerInvariant(), words.Skip(1).ToList(), line.Trim().Substring(words[0].Length).Trim()))
                    System.Console.WriteLine("? unknown command: " + words[0]);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                // Bad numbers, unknown enum or key names and missing arguments print a "?" line
                // and the script goes on. A missing argument throws ArgumentOutOfRangeException,
                // which is an ArgumentException. Any other exception still propagates.
                System.Console.WriteLine("? " + line.Trim() + ": " + e.Message);
            }
        }

        /// <summary>
        /// Returns false only for a verb it does not know, which Exec reports as an unknown
        /// command.
        /// </summary>
        bool Command(string verb, List<string> a, string rest)
        {
            var gui = InventoryGui.instance;
            switch (verb)
            {
                case "item": Item(a); return true;
                // Accepts both "player 1 0 2" and "player at 1 0 2", because At skips a leading
                // "at".
                case "player": _player.transform.position = At(a, 0); return true;
                case "bag": Bag(a); return true;
                case "chest": Chest(a); return true;
                case "put": Put(a); return true;
                case "ward":
                    var ward = Thing("Ward", At(a, 0));
                    // The radius is the word right after "radius", as in "ward at 0 0 0 radius
                    // 10".
                    ward.AddComponent<PrivateArea>().m_radius = Num(a[a.IndexOf("radius") + 1]);
                    return true;
                case "key":
                    // For "key shift+f" every part is tapped in turn before the three frames run.
                    foreach (var k in a[0].Split('+'))
                        Input.Tap(Key(k));
                    Step(3);
                    return true;
                case "hold": Input.Hold(Key(a[0])); Step(1); return true;
                case "release": Input.Release(Key(a[0])); Step(1); return true;
                // A trailing number picks among same-labelled buttons only when other words come
                // before it. "click Take all 2" presses the second "Take all", while "click 2"
                // presses a button labelled 2.
                case "click": Click(string.Join(" ", a.Count > 1 && int.TryParse(a[a.Count - 1], out _) ? a.Take(a.Count - 1) : a),
                    a.Count > 1 && int.TryParse(a[a.Count - 1], out int n) ? n : 1); return true;
                case "slot": Slot(a, PointerEventData.InputButton.Left); return true;
                case "rslot": Slot(a, PointerEventData.InputButton.Right); return true;
                case "focus": Focus(string.Join(" ", a)); return true;
                // Only one pair of outer quotes is stripped. Text without them is typed as
                // written.
                case "type": Input.Type(rest.Length > 1 && rest[0] == '"' && rest[^1] == '"' ? rest[1..^1] : rest); Step(3); return true;
                case "enter": Input.Tap(KeyCode.Return); Step(3); return true;
                // Chests count from 1, so "open 1" is _chests[0]. A number beyond the count throws
                // ArgumentOutOfRangeException, which Exec prints.
                case "open": _chests[(int)Num(a[0]) - 1].Interact(_player, false, false); Step(3); return true;
                case "pickup": Pickup(a); return true;
                // Line breaks in the hover text are shown as " / " so it prints on one line.
                case "hover": System.Console.WriteLine("[hover] " + _chests[(int)Num(a[0]) - 1].GetHoverText().Replace("\n", " / ")); return true;
                case "yes":
                case "no": UnifiedPopup.Answer(verb == "yes"); Step(3); return true;
                case "split": gui.Split((int)Num(a[0])); Step(3); return true;
                case "wait":
                    // Runs whole frames until the seconds are used up.
                    for (float t = Num(a[0]); t > 0f; t -= Frame)
                        EngineLoop.Step(Frame);
                    return true;
                case "show": Show(); return true;
                case "screen": Screen(); return true;
            }
            return false;
        }

        static void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
                EngineLoop.Step(Frame);
        }

        // World

        void Item(List<string> a)
        {
            // The syntax is "item key Name Type" plus optional stack=, weight=, value=, food=,
            // prefab= and quest. The type name is matched case-insensitively.
            var type = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), a[2], true);
            var icon = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            // The sprite takes the display name, because the screen dump prints a slot's icon by
            // its sprite name.
            var sprite = Sprite.Create(icon, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            sprite.name = a[1];
            // The drop prefab is kept inactive and is tracked in _world so that Reset destroys it.
            var prefab = new GameObject(Opt(a, "prefab") ?? a[0]);
            prefab.SetActive(false);
            _world.Add(prefab);
            // Maps the key to the display name, so the "$" + key item name localizes to it.
            Localization.instance.AddWord(a[0], a[1]);
            // The stack limit defaults to 1 for the kinds Single picks and to 50 for the rest. For
            // example, "item wood Wood Material" gets stack 50, weight 1, value 0 and food 0.
            _kinds[a[0]] = new ItemDrop.ItemData
            {
                m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_name = "$" + a[0],
                    m_itemType = type,
                    m_maxStackSize = (int)Num(Opt(a, "stack") ?? (Single(type) ? "1" : "50")),
                    m_weight = Num(Opt(a, "weight") ?? "1"),
                    m_value = (int)Num(Opt(a, "value") ?? "0"),
                    m_food = Num(Opt(a, "food") ?? "0"),
                    m_questItem = a.Contains("quest"),
                    m_icons = new[] { sprite },
                },
                m_stack = 1,
                m_quality = 1,
                m_dropPrefab = prefab,
            };
        }

        /// <summary>
        /// Returns true for every item type except the seven listed stackable ones.
        /// </summary>
        static bool Single(ItemDrop.ItemData.ItemType t)
            => t != ItemDrop.ItemData.ItemType.Material && t != ItemDrop.ItemData.ItemType.Consumable
               && t != ItemDrop.ItemData.ItemType.Ammo && t != ItemDrop.ItemData.ItemType.AmmoNonEquipable
               && t != ItemDrop.ItemData.ItemType.Trophy && t != ItemDrop.ItemData.ItemType.Fish
               && t != ItemDrop.ItemData.ItemType.Misc;

        ItemDrop.ItemData New(List<string> a)
        {
            // An unknown kind throws ArgumentException, which Exec prints and then moves on.
            if (!_kinds.TryGetValue(a[0], out var kind))
                throw new ArgumentException("no item kind " + a[0]);
            // A clone gives each placed item its own stack and quality. The syntax is "kind count
            // [quality=n]".
            var it = kind.Clone();
            it.m_stack = (int)Num(a[1]);
            it.m_quality = (int)Num(Opt(a, "quality") ?? "1");
            return it;
        }

        // Into an inventory at a slot, or wherever it goes.
        static bool Add(Inventory inv, ItemDrop.ItemData it, List<string> a)
        {
            int at = a.IndexOf("at");
            // With "at x y" the two words after "at" give the grid column and row. Otherwise the
            // inventory chooses the place.
            return at < 0 ? inv.AddItem(it) : inv.AddItem(it, it.m_stack, (int)Num(a[at + 1]), (int)Num(a[at + 2]));
        }

        void Bag(List<string> a)
        {
            var it = New(a);
            var inv = _player.GetInventory();
            // Equipping searches the bag for the last item with the new item's shared data, not
            // for the added object itself.
            if (!Add(inv, it, a))
                System.Console.WriteLine("? no room in the bag for " + a[0]);
            else if (a.Contains("equipped"))
                _player.EquipItem(inv.GetAllItems().Last(i => i.m_shared == it.m_shared));
        }

        void Put(List<string> a)
        {
            // Both a missing chest and a full chest give the same message.
            if (_last == null || !Add(_last.GetInventory(), New(a), a))
                System.Console.WriteLine("? no room for " + a[0]);
        }

        void Chest(List<string> a)
        {
            // The syntax is "chest [name words] at x y z [size WxH] [private|group] [tombstone]
            // [creator=other] [owner=other] [inuse]". The words before "at" form the name, and
            // "Chest" is used when there are none.
            int at = a.IndexOf("at");
            var go = new GameObject("Chest");
            // Built inactive so the components that set up on activation already see the name,
            // size, privacy and tombstone.
            go.SetActive(false);
            go.transform.position = At(a, at + 1);
            _world.Add(go);
            var view = go.AddComponent<ZNetView>();
            var piece = go.AddComponent<Piece>();
            var c = go.AddComponent<Container>();
            c.m_name = at > 0 ? string.Join(" ", a.Take(at)) : "Chest";
            int size = a.IndexOf("size");
            // Defaults to 5x2. "size 8x4" gives width 8 and height 4.
            var wh = size >= 0 ? a[size + 1].Split('x') : new[] { "5", "2" };
            c.m_width = (int)Num(wh[0]);
            c.m_height = (int)Num(wh[1]);
            c.m_privacy = a.Contains("private") ? Container.PrivacySetting.Private
                : a.Contains("group") ? Container.PrivacySetting.Group : Container.PrivacySetting.Public;
            if (a.Contains("tombstone"))
                go.AddComponent<TombStone>();
            go.SetActive(true);
            // "creator=other" uses the player's ID plus one, so the chest counts as built by
            // someone else.
            piece.SetCreator(Opt(a, "creator") == "other" ? _player.GetPlayerID() + 1 : _player.GetPlayerID());
            if (Opt(a, "owner") == "other")
                view.GetZDO().SetOwner(ZDOMan.GetSessionID() + 1);
            if (a.Contains("inuse"))
                c.SetInUse(true);
            _chests.Add(c);
            _last = c;
        }

        GameObject Thing(string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            _world.Add(go);
            return go;
        }

        void Pickup(List<string> a)
        {
            var it = New(a);
            // A temporary drop is made at the player's feet. It is destroyed after the attempt
            // whether or not it was taken.
            var go = Thing("Pickup", _player.transform.position);
            go.AddComponent<ItemDrop>().m_itemData = it;
            string what = Localization.instance.Localize(it.m_shared.m_name) + " x" + it.m_stack;
            System.Console.WriteLine(_player.Pickup(go) ? "[pickup] " + what : "[pickup] no room for " + what);
            UnityEngine.Object.Destroy(go);
            Step(1);
        }

        // Play

        void Click(string label, int n)
        {
            // Matches the button's object name exactly, or its label case-insensitively once tags
            // are stripped by Plain. n is 1-based, in screen order.
            var hits = Visible<Button>().Where(b => b.name == label
                || string.Equals(Plain(Label(b)), label, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count < n)
            {
                System.Console.WriteLine("? no button \"" + label + "\" on screen");
                return;
            }
            EngineLoop.Click(hits[n - 1].gameObject, PointerEventData.InputButton.Left);
            Step(3);
        }

        void Slot(List<string> a, PointerEventData.InputButton button)
        {
            // The forms are "slot bag x y", "slot chest x y", or "slot <word> k x y" for the k-th
            // other visible grid. i points at the x word.
            var gui = InventoryGui.instance;
            InventoryGrid grid;
            int i = 1;
            if (a[0] == "bag")
                grid = gui.m_playerGrid;
            else if (a[0] == "chest")
                grid = gui.m_container.GetComponentInChildren<InventoryGrid>(true);
            else
            {
                // These are grids on screen outside the inventory root, in screen order. A k past
                // their count leaves grid null, which is reported below.
                var cards = Visible<InventoryGrid>().Where(g => !g.transform.IsChildOf(gui.m_inventoryRoot)).ToList();
                int k = (int)Num(a[1]);
                grid = k <= cards.Count ? cards[k - 1] : null;
                i = 2;
            }
            if (grid == null || !grid.gameObject.activeInHierarchy || grid.GetInventory() == null)
            {
                System.Console.WriteLine("? no " + a[0] + " grid on screen");
                return;
            }
            // Slots are numbered row by row. In an 8-wide grid, x 2, y 1 is child 10.
            int index = (int)Num(a[i + 1]) * grid.GetInventory().GetWidth() + (int)Num(a[i]);
            if (index >= grid.m_gridRoot.childCount)
            {
                System.Console.WriteLine("? no such slot");
                return;
            }
            EngineLoop.Click(grid.m_gridRoot.GetChild(index).gameObject, button);
            Step(3);
        }

        void Focus(string placeholder)
        {
            // Matches on placeholder text after Plain, exactly and case-sensitively.
            var field = Visible<TMP_InputField>().FirstOrDefault(f => Plain(((TMP_Text)f.placeholder).text) == placeholder);
            if (field == null)
                System.Console.WriteLine("? no field \"" + placeholder + "\" on screen");
            else
                EngineLoop.Click(field.gameObject, PointerEventData.InputButton.Left);
            // A frame runs even when no field was found.
            Step(1);
        }

        // Look

        void Show()
        {
            var sb = new StringBuilder("Bag:\n");
            // The bag comes first, then each chest with the number that open and hover use.
            Rows(sb, _player.GetInventory());
            for (int i = 0; i < _chests.Count; i++)
            {
                var c = _chests[i];
                // Unity's null check also skips a chest whose object has been destroyed.
                if (c == null)
                    continue;
                // The lid reads "open" only while a child named Open is active.
                var open = c.transform.Find("Open");
                sb.Append("Chest ").Append(i + 1).Append(" ").Append(Localization.instance.Localize(c.GetInventory().GetName()))
                  .Append(" at ").Append(c.transform.position).Append(", lid ")
                  .Append(open != null && open.gameObject.activeSelf ? "open" : "shut").Append(":\n");
                Rows(sb, c.GetInventory());
            }
            System.Console.Write(sb.ToString());
        }

        static void Rows(StringBuilder sb, Inventory inv)
        {
            for (int y = 0; y < inv.GetHeight(); y++)
            {
                sb.Append("  ");
                for (int x = 0; x < inv.GetWidth(); x++)
                {
                    var it = inv.GetItemAt(x, y);
                    // An empty slot prints ".". Cells are joined with " | ", and an equipped item
                    // is marked "(worn)".
                    sb.Append(x > 0 ? " | " : "").Append(it == null ? "."
                        : Localization.instance.Localize(it.m_shared.m_name) + " " + it.m_stack + (it.m_equipped ? " (worn)" : ""));
                }
                sb.Append('\n');
            }
        }

        void Screen()
        {
            var sb = new StringBuilder();
            // Prints every root in turn, skipping inactive objects, which hides everything under
            // them.
            foreach (var root in EngineLoop.Roots())
                Draw(sb, root.transform, 0);
            System.Console.Write(sb.ToString());
        }

        static void Draw(StringBuilder sb, Transform t, int depth)
        {
            var go = t.gameObject;
            // Only activeSelf is checked, because an inactive parent already stopped the walk
            // before reaching its children.
            if (!go.activeSelf)
                return;
            string pad = new string(' ', depth * 2);
            var grid = go.GetComponent<InventoryGrid>();
            // Grids, buttons and input fields print as one entry each, and their children are not
            // walked.
            if (grid != null)
            {
                Grid(sb, grid, pad);
                return;
            }
            var button = go.GetComponent<Button>();
            if (button != null)
            {
                string label = Plain(Label(button));
                sb.Append(pad).Append('[').Append(label.Length > 0 ? label : go.name).Append("]\n");
                return;
            }
            var field = go.GetComponent<TMP_InputField>();
            if (field != null)
            {
                // A field shows its text in quotes, or its placeholder in angle brackets when
                // empty, and "(focus)" while it has focus.
                sb.Append(pad).Append("field ").Append(field.text.Length > 0 ? "\"" + field.text + "\""
                    : "<" + Plain(((TMP_Text)field.placeholder).text) + ">").Append(field.isFocused ? " (focus)" : "").Append('\n');
                return;
            }
            var text = go.GetComponent<TMP_Text>();
            // Children of a printed text are indented one level more. Objects without text pass
            // their depth through unchanged.
            bool shown = text != null && text.enabled && text.text.Length > 0;
            if (shown)
                sb.Append(pad).Append(Plain(text.text).Replace("\n", "\n" + pad)).Append('\n');
            foreach (var child in Kids(t))
                Draw(sb, child, shown ? depth + 1 : depth);
        }

        // A grid as drawn: a row of slots, each its icon's item and amount.
        static void Grid(StringBuilder sb, InventoryGrid grid, string pad)
        {
            // With no inventory the width is 1, so each slot prints on its own row.
            int width = grid.GetInventory() != null ? grid.GetInventory().GetWidth() : 1;
            var root = grid.m_gridRoot;
            for (int i = 0; i < root.childCount; i++)
            {
                var e = root.GetChild(i).GetComponent<InventoryElement>();
                sb.Append(i % width == 0 ? pad + "| " : " | ");
                // A slot whose icon is off prints ".". One with no sprite prints "?", and an icon
                // with alpha below 1 is marked "(faded)".
                if (e.m_icon.enabled)
                {
                    sb.Append(e.m_icon.sprite != null ? e.m_icon.sprite.name : "?");
                    if (e.m_amount.text.Length > 0)
                        sb.Append(' ').Append(e.m_amount.text);
                    if (e.m_icon.color.a < 1f)
                        sb.Append(" (faded)");
                }
                else
                    sb.Append('.');
                // Any other active child of the slot prints as "+name", with the "Hoardkeeper_"
                // prefix removed.
                foreach (Transform mark in e.transform)
                    if (mark.gameObject.activeSelf && mark != e.m_icon.transform && mark != e.m_amount.transform)
                        sb.Append(" +").Append(mark.name.Replace("Hoardkeeper_", ""));
                // A row ends after width slots or at the last slot. With width 5 and 7 slots, the
                // rows are 5 and 2.
                if (i % width == width - 1 || i == root.childCount - 1)
                    sb.Append('\n');
            }
        }

        // Helpers

        // In the order the screen shows them (see Kids).
        static IEnumerable<T> Visible<T>() where T : Component
            => EngineLoop.Roots().SelectMany(r => Walk(r.transform)).SelectMany(t => t.GetComponents<T>());

        /// <summary>
        /// Depth-first, parent before its children, leaving out every inactive object and all that
        /// lies under it.
        /// </summary>
        static IEnumerable<Transform> Walk(Transform t)
            => t.gameObject.activeSelf ? new[] { t }.Concat(Kids(t).SelectMany(Walk)) : Enumerable.Empty<Transform>();

        // A transform's children; a scrolled list's items as laid out, top to bottom, then left to right.
        static IEnumerable<Transform> Kids(Transform t)
        {
            var kids = t.Cast<Transform>();
            // Only children that are the content of a ScrollRect above them are reordered.
            var scroll = t.parent != null ? t.parent.GetComponentInParent<ScrollRect>() : null;
            if (scroll == null || scroll.content != t)
                return kids;
            var c = new Vector3[4];
            // Corner 1 is the top-left corner. Rounding its y lets items with slightly different
            // tops sort as one row, left to right.
            return kids.Select(k => { ((RectTransform)k).GetWorldCorners(c); return (k, top: Mathf.Round(c[1].y), left: c[1].x); })
                       .OrderByDescending(k => k.top).ThenBy(k => k.left).Select(k => k.k).ToList();
        }

        static string Label(Button b)
        {
            // Reads the first active text under the button; a button without one gives "".
            var t = b.GetComponentInChildren<TMP_Text>(false);
            return t != null ? t.text : "";
        }

        // Rich text as it reads: bold as *text*, other tags gone.
        static string Plain(string s)
            => Regex.Replace(s.Replace("<b>", "*").Replace("</b>", "*"), "<[^>]*>", "");

        /// <summary>
        /// Accepts the short names below, otherwise any KeyCode name in any case, so "f" gives F.
        /// An unknown name throws ArgumentException.
        /// </summary>
        static KeyCode Key(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "shift": return KeyCode.LeftShift;
                case "ctrl": return KeyCode.LeftControl;
                case "alt": return KeyCode.LeftAlt;
                case "enter": return KeyCode.Return;
                case "esc": return KeyCode.Escape;
            }
            return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        }

        static float Num(string s) => float.Parse(s, Inv);

        /// <summary>
        /// Reads three numbers from index i, skipping an "at" there first.
        /// </summary>
        static Vector3 At(List<string> a, int i)
        {
            if (a[i] == "at")
                i++;
            return new Vector3(Num(a[i]), Num(a[i + 1]), Num(a[i + 2]));
        }

        static string Opt(List<string> a, string key)
        {
            // Returns the value after "key=" in the first word that starts with it, so "stack=20"
            // gives "20", or null when no such word exists. The key is matched case-sensitively.
            var w = a.FirstOrDefault(x => x.StartsWith(key + "=", StringComparison.Ordinal));
            return w?.Substring(key.Length + 1);
        }

        // Words split on spaces; "quoted words" stay one.
        static List<string> Words(string line)
        {
            var words = new List<string>();
            // For example, chest "Big box" at 0 0 0 gives the words chest, Big box, at, 0, 0, 0. A
            // pair of empty quotes gives an empty word.
            foreach (Match m in Regex.Matches(line, "\"([^\"]*)\"|(\\S+)"))
                words.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            return words;
        }
    }
}

using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hoardkeeper
{
    /// <summary>A name for each chest. It travels with the chest in the world, so everyone around it sees the same name, and it shows when you look at the chest and in the chest window. Typed from a button on the chest window</summary>
    [HarmonyPatch]
    internal static class ChestName
    {
        /// <summary>
        /// True only while the name field is shown and has keyboard focus, so callers can tell
        /// typing apart from hotkeys.
        /// </summary>
        internal static bool Typing() => _field != null && _field.gameObject.activeSelf && _field.isFocused;

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update)), HarmonyPostfix]
        static void Tick(InventoryGui __instance)
        {
            // This runs every frame, so any exception is logged as a warning rather than allowed
            // to escape the game's own Update.
            try
            {
                // Both fields must exist before cloning, because every button is copied from the
                // take-all button and parented under the container panel.
                if (__instance.m_container == null || __instance.m_takeAllButton == null) return;
                // The UI is built once, on the first frame the window parts exist, and is then
                // reused for every chest.
                if (_btn == null) Build(__instance);

                // Null means no chest window is open. The field and tag panel are hidden then, so
                // they never act on a stale chest.
                var container = Chests.OpenOne();
                // no chest window open any more: close mine with it
                if (container == null && _field != null && _field.gameObject.activeSelf)
                {
                    _field.gameObject.SetActive(false);
                    // Clearing the target means a late end-edit event cannot rename the chest that
                    // was last open.
                    _for = null;
                }
                if (container == null && _tags != null && _tags.gameObject.activeSelf) _tags.gameObject.SetActive(false);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Chest name button: " + e.Message); }
        }

        /// <summary>
        /// Chip size fixes the tag grid pitch used below: 66 wide plus 4 gap gives 70, and 26 high
        /// plus 4 gap gives 30.
        /// </summary>
        private const float ChipW = 66f, ChipH = 26f;
        private static Button _btn;
        private static TMP_InputField _field;
        private static readonly List<KeyValuePair<string, Button>> _chips = new List<KeyValuePair<string, Button>>();
        private static Container _for;
        private static RectTransform _tags;

        // the three chest buttons stack at the window's bottom corner: name, its tags, and filling here the things its tags say it should hold
        static void Build(InventoryGui gui)
        {
            _btn = InventoryButtons.CloneButton(gui, gui.m_container, "Name", 60f, ChipH, Start, "Give this chest a name (shown when you look at it and in the Storage window)");
            _btn.name = "Hoardkeeper_ChestName";
            var r = (RectTransform)_btn.transform;
            // Anchored to the panel's bottom-right corner, 12 units in from each edge. The other
            // two buttons sit further left along the same edge.
            r.anchorMin = r.anchorMax = new Vector2(1f, 0f);
            r.pivot = new Vector2(1f, 0f);
            r.anchoredPosition = new Vector2(-12f, 12f);
            r.sizeDelta = new Vector2(60f, ChipH);

            // each chest owns its own set of what belongs in it
            var tags = InventoryButtons.CloneButton(gui, gui.m_container, "Tags", 50f, ChipH, ToggleTags, "Choose which kinds of item belong in this chest (same tags as in the Storage window)");
            // The right edge sits 76 units in, which is the name button's 12 plus its 60 width
            // plus a 4 gap.
            Corner(tags, -76f, 50f);

            // bring the chest's things here: every item of its tags leaves your bag and the chests around it
            var here = InventoryButtons.CloneButton(gui, gui.m_container, "Fill tags", 70f, ChipH, FillHere, "Bring every item of this chest's tags here, from your bag and the chests nearby");
            // 76 plus the tags button's 50 width plus a 4 gap gives the 130 offset.
            Corner(here, -130f, 70f);

            // Built before the field, so the tag panel is created hidden along with the buttons.
            BuildTags(gui);

            // a child of the container panel, so it closes when the window does
            _field = InventoryButtons.Field(gui, gui.m_container, "Chest name");
            // Names longer than 30 characters are cut off at entry.
            _field.characterLimit = 30;
            // The name is committed only when editing ends, whether by Enter or by losing focus.
            _field.onEndEdit.AddListener(End);
            _field.gameObject.SetActive(false);
        }

        static void Corner(Button b, float x, float w)
        {
            var r = (RectTransform)b.transform;
            r.anchorMin = r.anchorMax = new Vector2(1f, 0f);
            r.pivot = new Vector2(1f, 0f);
            r.anchoredPosition = new Vector2(x, 12f);
            r.sizeDelta = new Vector2(w, ChipH);
        }

        static void BuildTags(InventoryGui gui)
        {
            // Four chips per row, rounded up. For example, 9 tags give (9+3)/4 = 3 rows.
            int rows = (Tags.All.Length + 3) / 4;
            var go = new GameObject("Hoardkeeper_ChestTags", typeof(RectTransform), typeof(Image));
            _tags = (RectTransform)go.transform;
            _tags.SetParent(gui.m_container, false);
            _tags.anchorMin = _tags.anchorMax = new Vector2(0.5f, 0f);
            _tags.pivot = new Vector2(0.5f, 1f);
            _tags.anchoredPosition = new Vector2(0f, -4f);
            // Each row is 30 high, the last gap of 4 is dropped, and 8 padding is added top and
            // bottom. With 3 rows the panel is 3*30-4+16 = 102 high.
            _tags.sizeDelta = new Vector2(292f, rows * 30f - 4f + 16f);
            Skin.Window(gui, _tags, go.GetComponent<Image>());
            for (int i = 0; i < Tags.All.Length; i++)
            {
                string tag = Tags.All[i];
                // The tag is copied into a local so each chip's handler keeps its own tag, not the
                // loop variable.
                var b = InventoryButtons.CloneButton(gui, _tags, tag, ChipW, ChipH, () =>
                {
                    // The chest is looked up when clicked, not when built, because the chips are
                    // shared by every chest.
                    var c = Chests.OpenOne();
                    if (c != null)
                    {
                        // the tags belong to the chest on the wire, so everyone sees the same rule
                        Tags.Toggle(c, tag);
                        Labels();
                    }
                }, null);
                var r = (RectTransform)b.transform;
                r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
                // The chip's column is i%4 and its row is i/4. For example, i=5 lands at (78,
                // -38).
                r.anchoredPosition = new Vector2(8f + i % 4 * 70f, -8f - i / 4 * 30f);
                r.sizeDelta = new Vector2(ChipW, ChipH);
                _chips.Add(new KeyValuePair<string, Button>(tag, b));
            }
            go.SetActive(false);
        }

        /// <summary>
        /// Tags on the open chest are drawn bold gold, and the rest grey.
        /// </summary>
        static void Labels()
        {
            var container = Chests.OpenOne();
            if (container == null) return;
            var set = Tags.Of(container);
            foreach (var chip in _chips)
                InventoryButtons.Label(chip.Value, set.Contains(chip.Key) ? "<b><color=#ffcc55>" + chip.Key + "</color></b>" : "<color=#8a8a8a>" + chip.Key + "</color>");
        }

        static void ToggleTags()
        {
            // The panel opens only while a chest window is open.
            if (_tags == null || Chests.OpenOne() == null) return;
            bool show = !_tags.gameObject.activeSelf;
            _tags.gameObject.SetActive(show);
            if (show)
            {
                // Moved to the front so it is drawn over the inventory grid.
                _tags.SetAsLastSibling();
                // Labels are refreshed on every open, since another chest may have been shown
                // last.
                Labels();
            }
        }

        // every item of this chest's tags comes here: from your bag and from the other chests in range
        static void FillHere()
        {
            var p = Player.m_localPlayer;
            var container = Chests.OpenOne();
            // Does nothing without a local player or an open chest.
            if (p != null && container != null)
                Tags.Fill(p, Chests.Near(p, Plugin.Range.Value), container);
        }

        static void Start()
        {
            var gui = InventoryGui.instance;
            var container = Chests.OpenOne();
            if (gui == null || container == null) return;
            // The chest is remembered now, so the name is written to this chest even if the window
            // changes before editing ends.
            _for = container;

            // the chest window's own title marks the spot: the name field takes its center, and the width of
            // that plate, which grows to fit a long chest name
            var title = gui.m_containerName != null ? gui.m_containerName.rectTransform : null;
            var f = (RectTransform)_field.transform;
            if (title != null)
            {
                var corners = new Vector3[4];
                title.GetWorldCorners(corners);
                f.anchorMin = f.anchorMax = new Vector2(0.5f, 0.5f);
                f.pivot = new Vector2(0.5f, 0.5f);
                // Corners 0 and 2 are bottom-left and top-right, so their midpoint is the title's
                // center in world space.
                f.position = (corners[0] + corners[2]) * 0.5f;
                // The field is never narrower than 200 units, and is wider when the title plate is
                // wider.
                f.sizeDelta = new Vector2(Mathf.Max(200f, title.rect.width), 30f);
            }
            // last among container's children, so it is drawn in front of the rest of the panel
            _field.transform.SetAsLastSibling();
            // The field opens with the current name, or empty when the chest has none.
            _field.text = Chests.Name(container);
            _field.gameObject.SetActive(true);
            _field.Select();
            _field.ActivateInputField();
        }

        static void End(string text)
        {
            var container = _for;
            // The target is cleared first, so a second end-edit event for the same edit does
            // nothing.
            _for = null;
            if (_field != null) _field.gameObject.SetActive(false);
            if (container == null) return;
            // Unchanged text writes nothing and gives no message. Whitespace-only text clears the
            // name, since it is trimmed when stored.
            if (text != Chests.Name(container))
            {
                Chests.SetName(container, text);
                Plugin.Say(text.Trim().Length > 0 ? "Chest named " + text.Trim() : "Chest name removed");
            }
        }
    }

    /// <summary>Named chests: the name travels with the chest, on its ZDO, so everyone around it sees it. Each player may also skip a chest; that flag travels on the chest's ZDO too, one per player</summary>
    [HarmonyPatch]
    internal static class Chests
    {
        const string NameKey = "Hoardkeeper_name";
        const string SkipKey = "Hoardkeeper_skip_";

        /// <summary>
        /// Looked up once by reflection. If the method is not found, Changed does nothing.
        /// </summary>
        static readonly System.Reflection.MethodInfo ChangedM = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

        internal static void Changed(Inventory inv)
        {
            // Both flags are passed as false.
            if (inv != null && ChangedM != null) ChangedM.Invoke(inv, new object[] { false, false });
        }

        static readonly System.Reflection.FieldInfo NView = AccessTools.Field(typeof(Container), "m_nview");
        static readonly System.Reflection.FieldInfo PieceF = AccessTools.Field(typeof(Container), "m_piece");
        static readonly System.Reflection.FieldInfo InUseF = AccessTools.Field(typeof(Container), "m_inUse");
        static readonly System.Reflection.MethodInfo UseVisual = AccessTools.Method(typeof(Container), "UpdateUseVisual");

        static internal ZNetView View(Container c) => c != null ? NView.GetValue(c) as ZNetView : null;

        /// <summary>
        /// This reads the window's private current container, so it is null when no chest is open.
        /// </summary>
        static internal Container OpenOne() => InventoryGui.instance != null ? Traverse.Create(InventoryGui.instance).Field<Container>("m_currentContainer").Value : null;

        /// <summary>Every chest this player may reach around, nearest first: no tombstones, privacy and wards respected.</summary>
        static internal List<Container> Near(Player p, float range, bool withSkipped = false)
        {
            var found = new List<Container>();
            var open = OpenOne();
            var at = p.transform.position;
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Container>())
            {
                // Tombstones and chests beyond the range are skipped before the costlier checks.
                if (c == null || c.GetComponent<TombStone>() != null || Vector3.Distance(at, c.transform.position) > range) continue;
                var nview = View(c);
                if (nview == null || !nview.IsValid()) continue;
                // the window you are watching is yours, however the use flag reads
                bool mine = c == open || Storage.Holds(c);
                // A chest in use by someone else is left alone, judged either by the local flag
                // or, when this client is not the owner, by the in-use value on the shared object.
                if (!mine && (c.IsInUse() || (!nview.IsOwner() && nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1))) continue;
                var piece = PieceF.GetValue(c) as Piece;
                if (piece == null) continue;
                // Private chests count only for their creator.
                if (c.m_privacy == Container.PrivacySetting.Private && piece.GetCreator() != p.GetPlayerID()) continue;
                if (c.m_privacy == Container.PrivacySetting.Group || !PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) continue;
                if (c.GetInventory() == null) continue;
                if (!withSkipped && Skipped(c)) continue;
                found.Add(c);
            }
            // Sorted by distance, so callers that take from the list in order drain the nearest
            // chests first.
            found.Sort((a, b) => Vector3.Distance(at, a.transform.position).CompareTo(Vector3.Distance(at, b.transform.position)));
            return found;
        }

        static internal void Claim(Container c)
        {
            var nview = View(c);
            // Ownership is taken before writing, so the change on the ZDO comes from the owner.
            if (nview != null && nview.IsValid() && !nview.IsOwner()) nview.ClaimOwnership();
        }

        /// <summary>lid up while you rummage it: the game's own open chest look, set only where this client owns the chest</summary>
        static internal void MarkInUse(Container c, bool on)
        {
            var nview = View(c);
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // Nothing happens when the flag already matches, so the visual is not refreshed every
            // frame.
            if ((bool)InUseF.GetValue(c) == on) return;
            InUseF.SetValue(c, on);
            UseVisual.Invoke(c, null);
        }

        // shown above the chest and when you look at it; empty when it has none
        static internal string Name(Container c)
        {
            var nview = View(c);
            return nview != null && nview.IsValid() ? nview.GetZDO().GetString(NameKey, "") : "";
        }

        static internal void SetName(Container c, string name)
        {
            var nview = View(c);
            if (nview == null || !nview.IsValid()) return;
            Claim(c);
            // Names are stored trimmed, and null is stored as empty, which Name reads as no name.
            nview.GetZDO().Set(NameKey, (name ?? "").Trim());
        }

        static internal string Title(Container c)
        {
            var name = Name(c);
            // Without a name, the chest falls back to its localized inventory name.
            return name.Length > 0 ? name : Localization.instance.Localize(c.GetInventory().GetName());
        }

        static internal bool Skipped(Container c)
        {
            var nview = View(c);
            // The key includes the player ID, so one player's skip leaves the chest in everyone
            // else's range.
            return nview != null && nview.IsValid() && Player.m_localPlayer != null && nview.GetZDO().GetBool(SkipKey + Player.m_localPlayer.GetPlayerID(), false);
        }

        static internal void SetSkipped(Container c, bool on)
        {
            var nview = View(c);
            if (nview == null || !nview.IsValid() || Player.m_localPlayer == null) return;
            Claim(c);
            nview.GetZDO().Set(SkipKey + Player.m_localPlayer.GetPlayerID(), on);
        }

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText)), HarmonyPostfix]
        static void Hover(Container __instance, ref string __result)
        {
            var name = Name(__instance);
            // The name line, and the skip mark, are added only for named chests, above the game's
            // text.
            if (name.Length > 0) __result = "<color=#ffcc66>" + name + "</color>" + (Skipped(__instance) ? " <color=#888888>(skipped)</color>" : "") + "\n" + __result;
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer"), HarmonyPostfix]
        static void WindowTitle(InventoryGui __instance)
        {
            var c = OpenOne();
            if (c == null || __instance.m_containerName == null) return;
            var name = Name(c);
            // This runs after the game sets the title, so a custom name replaces it, and an
            // unnamed chest keeps the stock title.
            if (name.Length > 0) __instance.m_containerName.text = name;
        }

        /// <summary>most this inventory can take of just that item, as a stock add would take it: free slots plus free room
        /// in matching stacks</summary>
        static internal int Space(Inventory inv, ItemDrop.ItemData item)
        {
            // Free slots in the grid. For example, an 8x4 inventory holding 30 items has 2 free.
            int cap = inv.GetWidth() * inv.GetHeight() - inv.GetAllItems().Count;
            // Each free slot takes a full stack. With 2 free and a stack size of 50, that is 100,
            // plus the remaining room in stacks of the same name, quality and world level.
            int room = cap * item.m_shared.m_maxStackSize;
            foreach (var it in inv.GetAllItems())
                if (it.m_shared.m_name == item.m_shared.m_name && it.m_quality == item.m_quality && it.m_worldLevel == item.m_worldLevel)
                    room += Mathf.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
            return room;
        }

        // 0 also when the other side has no room or refuses the item
        static internal int Move(Inventory from, Inventory to, ItemDrop.ItemData item, int amount)
        {
            // The amount moved is limited by the request, the stack held and the room in the
            // target. Zero or less means nothing moves.
            int n = Mathf.Min(amount, item.m_stack, Space(to, item));
            if (n <= 0) return 0;
            var take = item.Clone();
            take.m_stack = n;
            // The copy must not arrive equipped in the other inventory.
            take.m_equipped = false;
            if (!to.AddItem(take)) return 0;
            // Items are removed from the source only after the add succeeds, so a refused add
            // loses nothing.
            from.RemoveItem(item, n);
            return n;
        }

        static internal int Count(Inventory inv, string name)
        {
            int n = 0;
            foreach (var it in inv.GetAllItems()) if (it.m_shared.m_name == name) n += it.m_stack;
            return n;
        }
    }
}

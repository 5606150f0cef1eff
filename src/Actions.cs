/*
 * Sorts, merges and moves items between the local player's inventory and nearby or open chests,
 * and runs these jobs on pickup or when the inventory screen opens. Actions holds the operations.
 * Each one snapshots an item list, moves items through Chests.Move or rewrites grid positions,
 * calls Chests.Claim on any chest it touches, and reports through Plugin.Say. The sort order comes
 * from Plugin.Order and is read each time two items are compared. AutoSort is a set of Harmony
 * postfixes that either sort at once or set the shared _due time, which Tick checks on later
 * calls.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Hoardkeeper
{
  static internal class Actions
  {
    /// <summary>
    /// Callers treat a null result as no chest being open.
    /// </summary>
    static Container Open()
    {
      return Chests.OpenOne();
    }

    static string L(string s)
    {
      // Without a localization instance the raw name token is returned, so names still compare,
      // just unlocalized.
      if (Localization.instance == null) return s;
      return Localization.instance.Localize(s);
    }

    /// <summary>
    /// Rank for the type order. Weapons are 0, ammo 1, armor 2, tools 3, consumables 4 and
    /// materials 5. Unlisted types get 6, so trophies at 7 come after everything.
    /// </summary>
    static int Group(ItemDrop.ItemData it)
    {
      switch (it.m_shared.m_itemType)
      {
        case ItemDrop.ItemData.ItemType.OneHandedWeapon:
        case ItemDrop.ItemData.ItemType.Bow:
        case ItemDrop.ItemData.ItemType.Shield:
        case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
        case ItemDrop.ItemData.ItemType.Torch:
        case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return 0;
        case ItemDrop.ItemData.ItemType.Ammo:
        case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return 1;
        case ItemDrop.ItemData.ItemType.Helmet:
        case ItemDrop.ItemData.ItemType.Chest:
        case ItemDrop.ItemData.ItemType.Legs:
        case ItemDrop.ItemData.ItemType.Shoulder:
        case ItemDrop.ItemData.ItemType.Utility:
        case ItemDrop.ItemData.ItemType.Trinket: return 2;
        case ItemDrop.ItemData.ItemType.Tool: return 3;
        case ItemDrop.ItemData.ItemType.Consumable: return 4;
        case ItemDrop.ItemData.ItemType.Material: return 5;
        case ItemDrop.ItemData.ItemType.Trophy: return 7;
        default: return 6;
      }
    }

    static int ByName(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
      return string.Compare(L(a.m_shared.m_name), L(b.m_shared.m_name),
        StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// The primary key comes from Plugin.Order. Quality, weight, amount and value put the larger
    /// first by comparing b to a. Ties fall back to name A-Z, then higher quality, then the bigger
    /// stack. Two wood stacks of 50 and 20 under type order tie on group, name and quality, so the
    /// 50 comes first.
    /// </summary>
    static int Compare(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
      int c;
      switch (Plugin.Order.Value)
      {
        case Plugin.SortOrder.NameAZ: c = ByName(a, b); break;
        case Plugin.SortOrder.NameZA: c = ByName(b, a); break;
        case Plugin.SortOrder.Quality: c = b.m_quality.CompareTo(a.m_quality); break;
        case Plugin.SortOrder.Weight: c = b.GetWeight(-1).CompareTo(a.GetWeight(-1)); break;
        case Plugin.SortOrder.Amount: c = b.m_stack.CompareTo(a.m_stack); break;
        // Compares total stack value, not unit value: ten items worth 1 each (10) rank below one
        // item worth 20.
        case Plugin.SortOrder.Value: c = (b.m_shared.m_value * b.m_stack).CompareTo(a.m_shared.m_value * a.m_stack); break;
        // Type order and any value not listed above.
        default: c = Group(a).CompareTo(Group(b)); break;
      }
      if (c == 0) c = ByName(a, b);
      if (c == 0) c = b.m_quality.CompareTo(a.m_quality);
      if (c == 0) c = b.m_stack.CompareTo(a.m_stack);
      return c;
    }

    // Re-deal the items not claimed by `keep` into the grid, sorted, skipping
    // anything held.
    static internal void Sort(Inventory inv, Func<ItemDrop.ItemData, bool> keep,
      Func<int, int, bool> blocked, int firstRow)
    {
      List<ItemDrop.ItemData> all = inv.GetAllItems();
      List<ItemDrop.ItemData> loose = new List<ItemDrop.ItemData>();
      // Items for which keep is true are neither merged nor moved.
      foreach (ItemDrop.ItemData it in all)
        if (!keep(it)) loose.Add(it);

      // Stacks of the same thing split up get put back together.
      {
        Dictionary<string, List<ItemDrop.ItemData>> stacks = new Dictionary<string, List<ItemDrop.ItemData>>();
        foreach (ItemDrop.ItemData it in loose)
        {
          // Unstackable items and items carrying custom data are never merged.
          if (it.m_shared.m_maxStackSize <= 1 || it.m_customData.Count > 0) continue;
          // Only items with the same name, quality and world level share a key and can merge.
          string key = it.m_shared.m_name + "|" + it.m_quality + "|" + it.m_worldLevel;
          List<ItemDrop.ItemData> list;
          if (!stacks.TryGetValue(key, out list)) stacks[key] = list = new List<ItemDrop.ItemData>();
          list.Add(it);
        }
        foreach (List<ItemDrop.ItemData> list in stacks.Values)
        {
          if (list.Count < 2) continue;
          int total = 0;
          foreach (ItemDrop.ItemData it in list) total += it.m_stack;
          foreach (ItemDrop.ItemData it in list)
          {
            // Stacks are refilled greedily in list order. For three stacks of 30, 40 and 20 with a
            // maximum of 50, the total is 90 and they become 50, 40 and 0.
            int take = Mathf.Min(total, it.m_shared.m_maxStackSize);
            it.m_stack = take;
            total -= take;
            // A stack left at zero is dropped from both lists, so it is neither placed nor checked
            // as kept.
            if (take == 0) { all.Remove(it); loose.Remove(it); }
          }
        }
      }

      loose.Sort(Compare);

      // Each held item's cell is encoded as x*1000+y, so (3,2) becomes 3002. This stays unique
      // while y is below 1000.
      HashSet<long> kept = new HashSet<long>();
      foreach (ItemDrop.ItemData it in all)
        if (keep(it)) kept.Add(it.m_gridPos.x * 1000L + it.m_gridPos.y);

      int i = 0;
      // Cells are filled row by row, left to right, from firstRow, skipping held and blocked
      // cells. Items left over when the cells run out keep their previous m_gridPos.
      for (int y = firstRow; y < inv.GetHeight() && i < loose.Count; ++y)
        for (int x = 0; x < inv.GetWidth() && i < loose.Count; ++x)
          if (!kept.Contains(x * 1000L + y) && !blocked(x, y))
            loose[i++].m_gridPos = new Vector2i(x, y);

      Chests.Changed(inv);
    }

    static internal void SortMine(Player p, bool quiet = false)
    {
      // Placement starts at row 1, so no sorted item lands in row 0. Items Locks.Keep holds stay
      // put, and cells Locks.IsLocked reports are skipped.
      Sort(p.GetInventory(), it => Locks.Keep(p, it), (x, y) => Locks.IsLocked(p, x, y), 1);
      if (!quiet) Plugin.Say("Inventory sorted by " + OrderName());
    }

    static internal void SortChest(Container c)
    {
      Chests.Claim(c);
      // A chest keeps and blocks nothing, and its sort starts at row 0.
      Sort(c.GetInventory(), it => false, (x, y) => false, 0);
    }

    // Sorts the chest in front of you if there is one, otherwise your own
    // inventory.
    static internal void SortHere(Player p)
    {
      Container c = Open();
      if (c != null) { SortChest(c); Plugin.Say("Chest sorted by " + OrderName()); }
      else SortMine(p);
    }

    // Whatever is in your inventory that the nearby chests already hold the
    // same kind of gets poured into them.
    static internal void QuickStack(Player p)
    {
      Inventory mine = p.GetInventory();
      int moved = 0, boxes = 0;
      // Each chest is matched on the item names it already holds, and empty chests are skipped.
      // The player's list is copied because Chests.Move changes it during the loop.
      foreach (Container c in Chests.Near(p, Plugin.Range.Value, false))
      {
        Inventory from = c.GetInventory();
        HashSet<string> has = new HashSet<string>();
        foreach (ItemDrop.ItemData it in from.GetAllItems()) has.Add(it.m_shared.m_name);
        if (has.Count == 0) continue;
        bool any = false;
        int before = moved;
        foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(mine.GetAllItems()))
        {
          if (Locks.Keep(p, it) || !has.Contains(it.m_shared.m_name)) continue;
          // A chest is claimed once, and only if at least one item qualifies for it.
          if (!any) { Chests.Claim(c); any = true; }
          moved += Chests.Move(mine, from, it, it.m_stack);
        }
        // boxes counts only the chests that took at least one item.
        if (moved > before) ++boxes;
      }
      Plugin.Say(moved > 0
        ? "Stacked " + moved + " items into " + boxes + " chest" + (boxes == 1 ? "" : "s")
        : "Nothing to stack nearby");
    }

    static internal void Restock(Player p)
    {
      Inventory mine = p.GetInventory();
      List<Container> near = Chests.Near(p, Plugin.Range.Value, false);
      if (near.Count == 0) { Plugin.Say("No chests nearby"); return; }
      int moved = 0;
      foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(mine.GetAllItems()))
      {
        // Unstackable items and full stacks need no topping up.
        if (it.m_shared.m_maxStackSize <= 1 || it.m_stack >= it.m_shared.m_maxStackSize) continue;
        // Top up only what the quick bar holds or what is meant to stay put.
        bool keep = it.m_gridPos.y == 0 || Locks.IsLocked(p, it.m_gridPos.x, it.m_gridPos.y)
          || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
          || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
        // The amount wanted is the gap to a full stack: 30 arrows with a maximum of 100 ask for
        // 70.
        if (keep) moved += Fill(near, mine, it.m_shared.m_name, it.m_gridPos.x, it.m_gridPos.y,
          it.m_shared.m_maxStackSize - it.m_stack);
      }
      // Empty slots the player decided to keep filled.
      foreach (KeyValuePair<Vector2i, string> kv in Locks.All(p))
      {
        if (string.IsNullOrEmpty(kv.Value)) continue;
        if (mine.GetItemAt(kv.Key.x, kv.Key.y) != null) continue;
        // A locked empty slot asks for int.MaxValue, so room and the chests' supply set the
        // amount.
        moved += Fill(near, mine, kv.Value, kv.Key.x, kv.Key.y, int.MaxValue);
      }
      Plugin.Say(moved > 0 ? "Restocked " + moved + " items" : "Nothing to restock");
    }

    /// <summary>
    /// Walks the chests in list order and pulls items named name into cell (x,y). The cell is
    /// re-read before each move because earlier moves change it. An empty cell has room for a full
    /// stack. Asking for 70 from chest stacks of 40 and 50 moves 40, then 30.
    /// </summary>
    static int Fill(List<Container> near, Inventory mine, string name, int x, int y, int want)
    {
      int moved = 0;
      foreach (Container c in near)
      {
        Inventory from = c.GetInventory();
        foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(from.GetAllItems()))
        {
          if (want <= 0) return moved;
          if (it.m_shared.m_name != name) continue;
          ItemDrop.ItemData there = mine.GetItemAt(x, y);
          // The cell holds a different item, so this stack cannot go there.
          if (there != null && !there.IsSameType(it)) continue;
          int room = there == null ? it.m_shared.m_maxStackSize
            : there.m_shared.m_maxStackSize - there.m_stack;
          int n = Mathf.Min(new[] { want, room, it.m_stack });
          // Zero room means the cell is full, so the search across all remaining chests stops
          // here.
          if (n <= 0) return moved;
          Chests.Claim(c);
          // moved and want change only when MoveItemToThis reports success.
          if (mine.MoveItemToThis(from, it, n, x, y)) { moved += n; want -= n; }
        }
      }
      return moved;
    }

    static internal void StoreAll(Player p)
    {
      Container c = Open();
      // With no chest open this returns without a message.
      if (c == null) return;
      Chests.Claim(c);
      Inventory mine = p.GetInventory();
      Inventory from = c.GetInventory();
      int moved = 0;
      foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(mine.GetAllItems()))
        if (!Locks.Keep(p, it))
          moved += Chests.Move(mine, from, it, it.m_stack);
      Plugin.Say(moved > 0 ? "Stored " + moved + " items" : "Nothing to store");
    }

    static internal void SortAll(List<Container> chests)
    {
      foreach (Container c in chests) SortChest(c);
      Plugin.Say("Sorted " + chests.Count + " chest" + (chests.Count == 1 ? "" : "s") + " by " + OrderName());
    }

    // Wherever an item has the most of it is where it belongs: every copy of
    // it found in another chest is moved into that chest.
    static internal void Tidy(List<Container> chests)
    {
      // Where each kind of thing was found, and where it has the most of.
      Dictionary<string, Container> home = new Dictionary<string, Container>();
      // Totals are counted per item name within each chest. A name's home is the chest with the
      // strictly greatest total, so on a tie the earlier chest in the list keeps it.
      Dictionary<string, int> best = new Dictionary<string, int>();
      foreach (Container c in chests)
      {
        Dictionary<string, int> have = new Dictionary<string, int>();
        foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems())
        {
          int n; have.TryGetValue(it.m_shared.m_name, out n);
          have[it.m_shared.m_name] = n + it.m_stack;
        }
        foreach (KeyValuePair<string, int> kv in have)
          if (!best.TryGetValue(kv.Key, out int cur) || kv.Value > cur)
          { best[kv.Key] = kv.Value; home[kv.Key] = c; }
      }

      int moved = 0;
      // Every item whose home is another chest is moved there. Afterwards all chests are sorted,
      // including those that received nothing.
      foreach (Container c in chests)
        foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(c.GetInventory().GetAllItems()))
        {
          Container there;
          if (!home.TryGetValue(it.m_shared.m_name, out there) || there == c) continue;
          Chests.Claim(c); Chests.Claim(there);
          moved += Chests.Move(c.GetInventory(), there.GetInventory(), it, it.m_stack);
        }
      foreach (Container c in chests) SortChest(c);
      Plugin.Say("Tidied up: " + moved + " items moved, " + chests.Count + " chests sorted");
    }

    // The items the chest in front of you holds stay there; more of them,
    // from the other chests and optionally from you, are gathered into it.
    // Nothing else is taken from the chest.
    static internal void Gather(Player p, Container target, List<Container> chests, bool fromBag)
    {
      Inventory dest = target.GetInventory();
      HashSet<string> want = new HashSet<string>();
      foreach (ItemDrop.ItemData it in dest.GetAllItems()) want.Add(it.m_shared.m_name);
      // The target's current names define what is gathered, so an empty target has nothing to ask
      // for.
      if (want.Count == 0) { Plugin.Say("Put an item in this chest first: Gather brings more of what it holds"); return; }

      int moved = 0;
      Chests.Claim(target);
      foreach (Container c in chests)
      {
        if (c == target) continue;
        foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(c.GetInventory().GetAllItems()))
          if (want.Contains(it.m_shared.m_name))
          {
            Chests.Claim(c);
            moved += Chests.Move(c.GetInventory(), dest, it, it.m_stack);
          }
      }
      // Items from the player's bag are included only on request, and items Locks.Keep holds are
      // excluded.
      if (fromBag)
        foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(p.GetInventory().GetAllItems()))
          if (want.Contains(it.m_shared.m_name) && !Locks.Keep(p, it))
            moved += Chests.Move(p.GetInventory(), dest, it, it.m_stack);
      Plugin.Say(moved > 0 ? "Gathered " + moved + " items into " + Chests.Title(target) : "Nothing to gather");
    }

    static internal void TakeAll(Player p, Container c)
    {
      Chests.Claim(c);
      int moved = 0;
      // The copy lets Chests.Move remove items from the chest while it is being walked.
      foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(c.GetInventory().GetAllItems()))
        moved += Chests.Move(c.GetInventory(), p.GetInventory(), it, it.m_stack);
      Plugin.Say(moved > 0 ? "Took " + moved + " items" : "Nothing taken (is your bag full?)");
    }

    // An item goes to its own section unless that section is full and there is
    // room elsewhere. Quest items are never sent.
    static internal bool SendToChests(Player p, ItemDrop.ItemData it, List<Container> chests)
    {
      if (it.m_shared.m_questItem) return false;
      string cat = Tags.Category(it);
      List<Container> home = new List<Container>();
      List<Container> other = new List<Container>();
      foreach (Container c in chests)
        (Tags.Of(c).Contains(cat) ? home : other).Add(c);
      home.AddRange(other);
      chests = home;

      // One of the chests for it, a copy already in one that has room for
      // more, then anywhere there is any room.
      Container dest = null;
      // Among tagged chests with space, one already holding a copy wins. Otherwise the first
      // tagged chest with space is used.
      foreach (Container c in chests)
        if (Tags.Of(c).Contains(cat) && Chests.Space(c.GetInventory(), it) > 0)
        { if (dest == null) dest = c; if (Chests.Count(c.GetInventory(), it.m_shared.m_name) > 0) { dest = c; break; } }
      if (dest == null)
        foreach (Container c in chests)
          if (Chests.Count(c.GetInventory(), it.m_shared.m_name) > 0 && Chests.Space(c.GetInventory(), it) > 0)
          { dest = c; break; }
      if (dest == null)
        foreach (Container c in chests)
          if (Chests.Space(c.GetInventory(), it) > 0) { dest = c; break; }
      if (dest == null) { Plugin.Say("No room in the chests"); return false; }

      // An equipped item is unequipped before it leaves the inventory.
      if (it.m_equipped) p.UnequipItem(it, false);
      Chests.Claim(dest);
      // LastTo is set even if the move then returns zero.
      LastTo = dest;
      LastMoved = Chests.Move(p.GetInventory(), dest.GetInventory(), it, it.m_stack);
      return LastMoved > 0;
    }

    // The chest the last SendToChests moved into, and how much it moved.
    static internal Container LastTo;
    static internal int LastMoved;

    /// <summary>
    /// OrderName indexes this array by the integer value of Plugin.SortOrder, so its order must
    /// match that enum.
    /// </summary>
    static readonly string[] OrderNames = { "type", "name A-Z", "name Z-A", "quality", "weight", "amount", "value" };
    static internal string OrderName() { return OrderNames[(int)Plugin.Order.Value]; }
    static internal void NextOrder()
    {
      // Wraps with the array length, so after value (6) comes type (0).
      Plugin.Order.Value = (Plugin.SortOrder)(((int)Plugin.Order.Value + 1) % OrderNames.Length);
      Plugin.Say("Sort by " + OrderName());
    }

    /// <summary>
    /// Reads the drag state from InventoryGui's non-public fields through Traverse. A drag amount
    /// of zero or more than the stack means the whole stack. Nothing is removed until the Yes
    /// button of the confirmation popup.
    /// </summary>
    static internal void Trash(Player p)
    {
      InventoryGui gui = InventoryGui.instance;
      Traverse t = Traverse.Create(gui);
      ItemDrop.ItemData drag = t.Field("m_dragItem").GetValue<ItemDrop.ItemData>();
      Inventory from = t.Field("m_dragInventory").GetValue<Inventory>();
      if (drag == null) { Plugin.Say("Pick up an item and put it on the trash can to destroy it"); return; }
      int amount = t.Field("m_dragAmount").GetValue<int>();
      if (amount <= 0 || amount > drag.m_stack) amount = drag.m_stack;
      string what = (amount > 1 ? amount + " " : "") + L(drag.m_shared.m_name);
      UnifiedPopup.Push(new YesNoPopup("Destroy item", "Destroy " + what + "? This can't be undone.",
        delegate
        {
          UnifiedPopup.Pop();
          // The inventory can change while the popup is open, so the item is checked again before
          // it is removed.
          if (from == null || !from.ContainsItem(drag)) return;
          if (drag.m_equipped) p.UnequipItem(drag, false);
          from.RemoveItem(drag, amount);
          // Calls SetupDragItem with null item and inventory to clear what the GUI is dragging.
          Traverse.Create(InventoryGui.instance).Method("SetupDragItem", new Type[]
          {
            typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int),
          }).GetValue(null, null, 1);
          Plugin.Say("Destroyed " + what);
        },
        delegate { UnifiedPopup.Pop(); }, false, false));
    }
  }

  // Sorting what you pick up, and tidying up when a chest opens.
  [HarmonyPatch]
  static internal class AutoSort
  {
    /// <summary>
    /// Game time at which a deferred sort of the player's inventory runs, or -1 when none is
    /// pending.
    /// </summary>
    static float _due = -1f;

    static bool Dragging()
    {
      return InventoryGui.instance != null
        && Traverse.Create(InventoryGui.instance).Field("m_dragItem").GetValue<ItemDrop.ItemData>() != null;
    }

    /// <summary>
    /// Acts only on a call made once _due has passed, so the caller must keep calling it. While an
    /// item is being dragged, the sort is put off by another half second.
    /// </summary>
    static internal void Tick(Player p)
    {
      if (_due < 0 || Time.time < _due) return;
      // An item is still being dragged; do this once it has been let go.
      if (Dragging()) { _due = Time.time + 0.5f; return; }
      _due = -1f;
      Actions.SortMine(p, true);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    [HarmonyPostfix]
    static void Picked(Humanoid __instance, bool __result)
    {
      if (!__result) return;
      if (!Plugin.AutoSortPickup.Value) return;
      if (__instance != Player.m_localPlayer) return;
      // Each successful pickup by the local player pushes the pending sort 0.4 seconds on, so a
      // burst of pickups ends in a single sort.
      _due = Time.time + 0.4f;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    [HarmonyPostfix]
    static void Opened(Container container)
    {
      if (!Plugin.AutoSortOpen.Value) return;
      if (Player.m_localPlayer == null) return;
      try
      {
        if (container != null) Actions.SortChest(container);
        else Actions.SortMine(Player.m_localPlayer, true);
      }
      catch (Exception e)
      {
        Plugin.Log.LogWarning("Auto sort failed: " + e.Message);
      }
    }
  }
}

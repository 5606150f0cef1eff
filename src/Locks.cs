/*
 * Keeps slot padlocks and favorite item names for one player at a time. It caches them in memory
 * and stores them as strings in that player's custom data. A lock maps a grid position to the item
 * name it watches, and favorites are a set of shared item names. Each lock or favorite lookup
 * loads the cache first, which only reparses when a different player is passed, and each toggle
 * writes the whole set straight back. Keep combines these with the hotbar row, equipped items and
 * off-grid positions to decide what stays put.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Hoardkeeper
{
    /// <summary>Padlocks on slots and favorite item types: a locked slot keeps its item (Restock refills it), a favorite type stays with you from anywhere in your inventory</summary>
    internal static class Locks
    {
        const string LockKey = "Hoardkeeper_locks";
        const string FavKey = "Hoardkeeper_favs";

        // per player: key = x*1000+y -> the item name it watches (y 0 is the hotbar row)
        static readonly Dictionary<long, string> _locks = new Dictionary<long, string>();
        static Player _for;

        static readonly HashSet<string> _favs = new HashSet<string>();
        static Player _favFor;

        /// <summary>
        /// Packs a slot into one key: x 3, y 2 gives 3002. Decoding with /1000 and %1000 only
        /// round-trips while y stays between 0 and 999 and x is non-negative.
        /// </summary>
        static long K(int x, int y) => x * 1000L + y;

        static void Load(Player p)
        {
            // For the same player the in-memory set is authoritative, so edits made through Toggle
            // are kept without reparsing.
            if (p == _for) return;
            _for = p;
            _locks.Clear();
            // Stored as "x,y,name" parts joined by ';', e.g. "3,2,Wood;0,1,". Parts without two
            // numbers are dropped.
            if (p.m_customData.TryGetValue(LockKey, out string raw))
                foreach (var part in raw.Split(';'))
                {
                    // Limiting the split to 3 fields keeps any comma that is inside the item name.
                    var f = part.Split(new[] { ',' }, 3);
                    if (f.Length >= 2 && int.TryParse(f[0], out int x) && int.TryParse(f[1], out int y))
                        _locks[K(x, y)] = f.Length > 2 ? f[2] : "";
                }
        }

        static void Save(Player p)
        {
            var sb = new StringBuilder();
            foreach (var kv in _locks)
            {
                if (sb.Length > 0) sb.Append(';');
                // Writes the same x,y,name form that Load reads back.
                sb.Append(kv.Key / 1000).Append(',').Append(kv.Key % 1000).Append(',').Append(kv.Value);
            }
            p.m_customData[LockKey] = sb.ToString();
        }

        internal static bool IsLocked(Player p, int x, int y) { Load(p); return _locks.ContainsKey(K(x, y)); }

        // name or null
        internal static string LockedItem(Player p, int x, int y)
        {
            Load(p);
            return _locks.TryGetValue(K(x, y), out var s) ? s : null;
        }

        // grid position and item name of every locked slot, for Restock and Sort
        internal static IEnumerable<KeyValuePair<Vector2i, string>> All(Player p)
        {
            Load(p);
            foreach (var kv in _locks)
                yield return new KeyValuePair<Vector2i, string>(new Vector2i((int)(kv.Key / 1000), (int)(kv.Key % 1000)), kv.Value);
        }

        internal static void Toggle(Player p, int x, int y)
        {
            Load(p);
            long k = K(x, y);
            if (_locks.ContainsKey(k))
            {
                _locks.Remove(k);
                Plugin.Say("Slot unlocked");
            }
            else
            {
                var it = p.GetInventory().GetItemAt(x, y);
                // An empty slot is locked with an empty name.
                _locks[k] = it != null ? it.m_shared.m_name : "";
                Plugin.Say(it != null ? "Slot locked for " + Localization.instance.Localize(it.m_shared.m_name) + " (Restock refills it)" : "Slot locked");
            }
            Save(p);
        }

        static void LoadFavs(Player p)
        {
            if (p == _favFor) return;
            _favFor = p;
            _favs.Clear();
            if (p.m_customData.TryGetValue(FavKey, out string raw))
                foreach (var name in raw.Split(';'))
                    if (name.Length > 0) _favs.Add(name);
        }

        // matched by shared name: quality and stack say nothing here
        internal static bool IsFavorite(Player p, ItemDrop.ItemData it)
        {
            LoadFavs(p);
            return it != null && _favs.Contains(it.m_shared.m_name);
        }

        internal static void ToggleFavorite(Player p, ItemDrop.ItemData it)
        {
            LoadFavs(p);
            string name = it.m_shared.m_name;
            string shown = Localization.instance.Localize(name);
            // Remove returns true only if it was already a favorite, so toggling twice undoes the
            // first toggle.
            if (_favs.Remove(name)) Plugin.Say(shown + " is no longer a favorite");
            else
            {
                _favs.Add(name);
                Plugin.Say(shown + " is a favorite: it stays with you");
            }
            // LoadFavs skips empty pieces, so an empty set saved as "" reads back empty.
            p.m_customData[FavKey] = string.Join(";", _favs);
        }

        internal static bool OutsideGrid(Player p, ItemDrop.ItemData it)
        {
            var inv = p.GetInventory();
            return it.m_gridPos.x < 0 || it.m_gridPos.y < 0 || it.m_gridPos.x >= inv.GetWidth() || it.m_gridPos.y >= inv.GetHeight();
        }

        // the hotbar row, slots outside the grid, equipped, locked and favorite items stay where they are
        internal static bool Keep(Player p, ItemDrop.ItemData it)
        {
            // The lock check uses the item's current position, so whatever sits in a locked slot
            // is kept, even when it is not the item the lock names.
            return it.m_gridPos.y == 0 || OutsideGrid(p, it) || it.m_equipped || IsLocked(p, it.m_gridPos.x, it.m_gridPos.y) || IsFavorite(p, it);
        }
    }
}

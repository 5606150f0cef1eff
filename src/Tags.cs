/*
 * Sorts items into named categories, lets chests carry a comma-separated set of those category
 * tags on their network object, and moves items into the chests tagged for them. Category picks an
 * item's tag from its prefab name first, then its item type, then substrings of its lowercased
 * display name. Of reads a chest's tags, Toggle flips one and writes the set back in the order of
 * All, and Shown formats them for display. Fill maps each tag to its chests, then moves the
 * player's unkept items and any chest items that belong elsewhere, with Put choosing which target
 * chest to try first.
 */
using System.Collections.Generic;

namespace Hoardkeeper
{
    internal static class Tags
    {
        /// <summary>
        /// Plain case-sensitive substring test, so callers pass an already lowercased name; with no
        /// parts it returns false.
        /// </summary>
        private static bool Has(string name, params string[] parts)
        {
            foreach (string p in parts)
            {
                if (name.Contains(p))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The first rule that matches wins. A null display name becomes "" and a missing drop
        /// prefab gives an empty id, so then no prefix rule can match and only the type switch
        /// decides.
        /// </summary>
        internal static string Category(ItemDrop.ItemData it)
        {
            ItemDrop.ItemData.SharedData shared = it.m_shared;
            string name = (shared.m_name ?? "").ToLowerInvariant();
            string id = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            if (id.StartsWith("Beastkeeper_"))
            {
                return "Tools";
            }

            if (id.StartsWith("Catapult") || id.StartsWith("BombSiege"))
            {
                return "Ammo";
            }

            if (id.StartsWith("MeadBase") || id == "BarleyWineBase")
            {
                return "Meads";
            }

            // && binds tighter than ||, so the _Material suffix is required only for Feast ids. An
            // Uncooked id that starts with a Gear prefix skips Food here and, if its type is
            // Material, lands in Materials at the next check.
            if (id.StartsWith("Feast") && id.EndsWith("_Material") || id.StartsWith("Spice") || id.EndsWith("Flour") || id == "BreadDough" || (id.EndsWith("Uncooked") && !Gear(id)))
            {
                return "Food";
            }

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Material && (id.StartsWith("Mold") || id.StartsWith("Orb") || id.StartsWith("Staff") || id.EndsWith("Uncooked")))
            {
                return "Materials";
            }
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return "Weapons";
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return "Ammo";
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return "Armor";
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return "Tools";
                case ItemDrop.ItemData.ItemType.Trophy:
                    return "Trophies";
                case ItemDrop.ItemData.ItemType.Fish:
                    return "Fish";
                // Anything with food stats is food, other consumables count as meads.
                case ItemDrop.ItemData.ItemType.Consumable:
                    return shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f ? "Food" : "Meads";
                case ItemDrop.ItemData.ItemType.Material:
                    // These name checks run in order and the first hit wins, so a name containing
                    // "core" is caught by Creature before the "ore" test for Ores is reached.
                    if (Has(name, "coin", "amber", "ruby", "pearl", "necklace", "gemstone", "jewel"))
                    {
                        return "Valuables";
                    }

                    if (Has(name, "seed", "sapling", "cone", "acorn"))
                    {
                        return "Seeds";
                    }

                    // A prefix match, unlike the substring checks around it.
                    if (name.StartsWith("$item_fish"))
                    {
                        return "Fish";
                    }

                    if (Has(name, "hide", "pelt", "leather"))
                    {
                        return "Hides";
                    }

                    if (Has(name, "meat", "entrails", "necktail", "neck_tail", "chicken"))
                    {
                        return "Meat";
                    }

                    if (Has(name, "feather", "gland", "bone", "claw", "fang", "tooth", "horn", "antler", "carapace", "mandible", "chitin", "tissue", "ooze", "guck", "bile", "ectoplasm", "scale", "blood", "wing", "hair", "core", "eye", "needle", "skull", "tail", "bladder", "carrion", "paw", "sinew", "heart", "blubber", "ribcage", "larva"))
                    {
                        return "Creature";
                    }

                    if (Has(name, "barley", "flax", "turnip", "onion", "thistle", "dandelion", "fiddlehead", "mushroom", "berr", "carrot", "smokepuff", "jotunpuff", "magecap", "vineberry", "seaweed"))
                    {
                        return "Crops";
                    }

                    // Any name containing "ore" anywhere that reached this point counts as Ores,
                    // ahead of Metals.
                    if (Has(name, "ore", "scrap"))
                    {
                        return "Ores";
                    }

                    if (Has(name, "copper", "tin", "bronze", "iron", "silver", "blackmetal", "flametal", "ingot", "metal"))
                    {
                        return "Metals";
                    }

                    if (Has(name, "wood", "roundlog", "elderbark", "log"))
                    {
                        return "Wood";
                    }

                    if (Has(name, "stone", "marble", "obsidian", "flint", "grausten", "crystal"))
                    {
                        return "Stone";
                    }

                    // Materials that matched none of the name lists.
                    return "Materials";
                default:
                    return "Misc";
            }
        }

        /// <summary>
        /// True when the id starts with any listed prefix; used only to keep such Uncooked ids out
        /// of Food.
        /// </summary>
        private static bool Gear(string id)
        {
            foreach (string g in new[] { "Armor", "Atgeir", "Axe", "Battleaxe", "Bow", "Crossbow", "Fist", "Keys", "Knife", "Mace", "Shield", "Sledge", "SmallParts", "Spear", "Staff", "Sword", "THSword", "Generic", "Mold" })
            {
                if (id.StartsWith(g))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Name of the ZDO string field that holds the comma-joined tags.
        /// </summary>
        private const string Key = "Hoardkeeper_tags";

        /// <summary>
        /// Every category Category can return, also the order tags are stored and shown in.
        /// </summary>
        internal static readonly string[] All = { "Weapons", "Ammo", "Armor", "Tools", "Food", "Meads", "Meat", "Fish", "Crops", "Seeds", "Ores", "Metals", "Wood", "Stone", "Hides", "Creature", "Valuables", "Trophies", "Materials", "Misc" };

        // What a chest is tagged with.
        internal static HashSet<string> Of(Container c)
        {
            // An empty set is returned when the chest has no valid view, and empty pieces from
            // Split are dropped, so a stored "" means no tags; duplicates collapse in the set.
            HashSet<string> tags = new HashSet<string>();
            ZNetView view = Chests.View(c);
            if (view == null || !view.IsValid())
            {
                return tags;
            }

            foreach (string t in view.GetZDO().GetString(Key, "").Split(','))
            {
                if (t.Length > 0)
                {
                    tags.Add(t);
                }
            }

            return tags;
        }

        internal static void Toggle(Container c, string tag)
        {
            ZNetView view = Chests.View(c);
            if (view == null || !view.IsValid())
            {
                return;
            }

            HashSet<string> tags = Of(c);
            // Remove returns false when the tag was absent, so one call adds or removes.
            if (!tags.Remove(tag))
            {
                tags.Add(tag);
            }

            // Stored in the order of All.
            List<string> ordered = new List<string>();
            // Only tags listed in All survive the write, so any other stored value is dropped on
            // the next toggle.
            foreach (string t in All)
            {
                if (tags.Contains(t))
                {
                    ordered.Add(t);
                }
            }

            Chests.Claim(c);
            // Turning off the last tag stores "", which Of reads back as no tags.
            view.GetZDO().Set(Key, string.Join(",", ordered));
        }

        // What a chest's tagged with, in the order of All.
        internal static string Shown(Container c)
        {
            // Same order as the stored value, but joined with ", " for display; "" when untagged.
            HashSet<string> tags = Of(c);
            if (tags.Count == 0)
            {
                return "";
            }

            List<string> ordered = new List<string>();
            foreach (string t in All)
            {
                if (tags.Contains(t))
                {
                    ordered.Add(t);
                }
            }

            return string.Join(", ", ordered);
        }

        // Every tagged chest gets what it's tagged for, taken out of your unkept items and from
        // the chests not tagged for them.
        internal static void Fill(Player p, List<Container> chests, Container only = null)
        {
            // Adds the chest to the caller's list itself, not to a copy.
            if (only != null && !chests.Contains(only))
            {
                chests.Add(only);
            }

            // Where each tag lives. A chest tagged Food takes food, and one tagged several ways
            // serves each of them.
            Dictionary<string, List<Container>> routes = new Dictionary<string, List<Container>>();
            Dictionary<Container, HashSet<string>> tagsOf = new Dictionary<Container, HashSet<string>>();
            foreach (Container c in chests)
            {
                HashSet<string> tags = Of(c);
                tagsOf[c] = tags;
                // With only set, that chest is the single destination, but every chest's tags are
                // still recorded so the second pass can pull matching items out of the others.
                if (only != null && c != only)
                {
                    continue;
                }

                foreach (string t in tags)
                {
                    List<Container> to;
                    if (!routes.TryGetValue(t, out to))
                    {
                        routes[t] = to = new List<Container>();
                    }

                    to.Add(c);
                }
            }

            // No destinations at all, so nothing is moved and a message explains which case it
            // was.
            if (routes.Count == 0)
            {
                Plugin.Say(only != null ? "This chest has no tags yet: click Tags first" : "No tagged chests here: use a chest's Tags button first");
                return;
            }

            int sent = 0;
            int left = 0;
            Inventory from = p.GetInventory();
            // Iterates a copy because Put removes items from the inventory during the loop.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.GetAllItems()))
            {
                if (Locks.Keep(p, item))
                {
                    continue;
                }

                List<Container> to;
                if (!routes.TryGetValue(Category(item), out to))
                {
                    continue;
                }

                // sent adds up what Chests.Move returns, while left counts item entries still
                // present, not units.
                sent += Put(from, item, to);
                if (from.ContainsItem(item))
                {
                    // A chest that was full or one it doesn't fit.
                    left++;
                }
            }

            // Second pass: items a chest is not tagged for move to a chest that is; items already
            // in a chest tagged for their category stay.
            foreach (Container c in chests)
            {
                HashSet<string> inTags = tagsOf[c];
                Inventory inv = c.GetInventory();
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    string cat = Category(item);
                    List<Container> to;
                    // A chest tagged for cat is skipped here, and one not tagged for it is never
                    // in routes[cat], so a chest never sends an item to itself.
                    if (inTags.Contains(cat) || !routes.TryGetValue(cat, out to))
                    {
                        continue;
                    }

                    // The source chest is claimed before its inventory is changed, just as Put
                    // claims each destination.
                    Chests.Claim(c);
                    int moved = Put(inv, item, to);
                    sent += moved;
                    if (inv.ContainsItem(item))
                    {
                        left++;
                    }
                }
            }

            // For example sent 12 with left 1 gives "Sent 12 items to their tagged chests (some
            // didn't fit)"; sent 0 with left 2 reports the tagged chests as full.
            Plugin.Say(sent > 0 ? "Sent " + sent + " items to their tagged chests" + (left > 0 ? " (some didn't fit)" : "") : (left > 0 ? "The tagged chests are full" : "Nothing to send"));
        }

        // Into whichever of the tagged chests already has some first, then into the rest.
        private static int Put(Inventory from, ItemDrop.ItemData it, List<Container> to)
        {
            // Returns the total that Chests.Move reports over all attempts.
            int moved = 0;
            List<Container> order = new List<Container>();
            foreach (Container dst in to)
            {
                // Chests already holding an item with the same shared name go first, keeping like
                // items together; the rest follow in their original order.
                if (Chests.Count(dst.GetInventory(), it.m_shared.m_name) > 0)
                {
                    order.Add(dst);
                }
            }

            foreach (Container dst in to)
            {
                if (!order.Contains(dst))
                {
                    order.Add(dst);
                }
            }

            // Tries each chest in turn and stops as soon as the item has fully left the source
            // inventory.
            foreach (Container dst in order)
            {
                if (!from.ContainsItem(it))
                {
                    break;
                }

                Chests.Claim(dst);
                // Passes the item's current m_stack on each attempt, whatever remains after
                // earlier moves.
                moved += Chests.Move(from, dst.GetInventory(), it, it.m_stack);
            }

            return moved;
        }
    }
}

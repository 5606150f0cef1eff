/*
 * Checks sorting: the sort key and button, stepping through the orders and saving the choice to
 * the config file, automatic sorting on opening and on pickup, and Actions.Sort called directly
 * for every order, for stack merging and for kept or blocked cells. Cases that change Plugin
 * config values restore them in finally so that later cases start from the defaults.
 */
using System.IO;
using System.Linq;
using Hoardkeeper;
using Xunit;

namespace Tests
{
    public class SortTests : WorldTest
    {
        public SortTests(World world) : base(world)
        {
        }

        // A chest's slots row by row as "Name stack" (empty slots left out).
        static string Slots(Inventory inv)
            => string.Join(", ", Enumerable.Range(0, inv.GetWidth() * inv.GetHeight())
                .Select(i => inv.GetItemAt(i % inv.GetWidth(), i / inv.GetWidth()))
                .Select(it => it == null ? "." : Localization.instance.Localize(it.m_shared.m_name) + " " + it.m_stack));

        /// <summary>
        /// Wraps Actions.Sort. Only the given item counts as kept, and no cell is blocked unless a
        /// predicate is passed.
        /// </summary>
        static void Sort(Inventory inv, System.Func<int, int, bool> blocked = null, ItemDrop.ItemData kept = null)
            => Actions.Sort(inv, it => it == kept, blocked ?? ((x, y) => false), 0);

        [Fact]
        public void SortKeySortsTheChestOrTheBagOnlyWhileTheInventoryIsOpen()
        {
            // The first T comes before Tab and must do nothing. In the bag, Berries 2 at (1,1) is
            // Alt-locked before the second T.
            string output = Run("item wood Wood Material", "item sword Sword OneHandedWeapon", "item berry Berries Consumable",
                                "bag wood 5 at 3 0", "bag wood 30 at 7 3", "bag wood 30 at 2 2", "bag berry 5 at 5 1",
                                "bag sword 1 at 0 3", "bag berry 2 at 1 1",
                                "chest at 5 0 0", "put wood 10 at 4 1", "put sword 1 at 2 1", "put wood 10 at 1 0",
                                "key T", "key Tab", "hold Alt", "slot bag 1 1", "release Alt", "key T", "show",
                                "open 1", "click Sort", "show");
            Assert.Contains("> key T\n> key Tab\n", output);
            Assert.Contains("[message] Inventory sorted by type", output);
            // The hotbar Wood 5 and the locked Berries 2 stay where they are. The rest is dealt
            // from row 1 by type, with the two Wood 30 merged into 50 and 10. The chest is
            // untouched while its lid is shut.
            Assert.Contains("Bag:\n  . | . | . | Wood 5 | . | . | . | .\n  Sword 1 | Berries 2 | Berries 5 | Wood 50 | Wood 10 | . | . | .\n" +
                            "  . | . | . | . | . | . | . | .\n  . | . | . | . | . | . | . | .\nChest 1 Chest at (5.00, 0.00, 0.00), lid shut:\n" +
                            "  . | Wood 10 | . | . | .\n  . | . | Sword 1 | . | Wood 10", output);
            Assert.Contains("[message] Chest sorted by type", output);
            // Opening the chest and clicking Sort merges its two Wood 10 into 20.
            Assert.Contains("lid open:\n  Sword 1 | Wood 20 | . | . | .\n  . | .", output);
        }

        [Fact]
        public void ShiftTAndShiftClickStepThroughTheOrdersAndSaveTheChoice()
        {
            try
            {
                // From the default Type, Shift+T steps to name A-Z and writes the choice to the
                // config file.
                string output = Run("key Tab", "key Shift+T");
                Assert.Contains("[message] Sort by name A-Z", output);
                Assert.Contains("Order = NameAZ", File.ReadAllText(World.ConfigFile));
                // Six shift-clicks walk the remaining orders and wrap back to Type, which is saved
                // again.
                output = Run("hold Shift", "click Sort", "click Sort", "click Sort", "click Sort", "click Sort", "click Sort", "release Shift");
                Assert.Equal(new[] { "name Z-A", "quality", "weight", "amount", "value", "type" },
                             output.Split('\n').Where(l => l.StartsWith("[message] Sort by ")).Select(l => l.Substring(18)));
                Assert.Contains("Order = Type", File.ReadAllText(World.ConfigFile));
            }
            finally
            {
                Plugin.Order.Value = Plugin.SortOrder.Type;
            }
        }

        [Fact]
        public void AutoSortOnOpenSortsTheBagAndTheOpenedChest()
        {
            // Tab alone sorts the bag but not the unopened chest. Opening the chest sorts it too.
            Plugin.AutoSortOpen.Value = true;
            try
            {
                string output = Run("item wood Wood Material", "item sword Sword OneHandedWeapon", "bag wood 5 at 6 3",
                                    "bag sword 1 at 3 2", "chest at 5 0 0", "put wood 10 at 4 1", "put sword 1 at 2 1",
                                    "put wood 10 at 1 0", "key Tab", "show", "key Tab", "open 1", "show");
                Assert.Contains("Bag:\n  . | . | . | . | . | . | . | .\n  Sword 1 | Wood 5 | .", output);
                Assert.Contains("lid shut:\n  . | Wood 10 | .", output);
                Assert.Contains("lid open:\n  Sword 1 | Wood 20 | . | . | .\n  . | .", output);
            }
            finally
            {
                Plugin.AutoSortOpen.Value = false;
            }
        }

        [Fact]
        public void AutoSortOnPickupWaitsForALullAndForTheCursor()
        {
            Plugin.AutoSortPickup.Value = true;
            try
            {
                Run("item wood Wood Material", "item axe Axe Tool", "item troph Trophy Trophy", "item berry Berries Consumable");
                // Eight axes fill the hotbar row, so the picked-up items land in row 1.
                Run(Enumerable.Range(0, 8).Select(x => "bag axe 1 at " + x + " 0").Append("bag wood 5 at 7 3").ToArray());
                // The axe pickup 0.2 s after the trophy restarts the wait. At 0.3 s after it
                // nothing is sorted yet, and by 0.5 s the bag is sorted, with Wood 5 pulled in
                // from (7,3).
                string output = Run("pickup troph 1", "wait 0.2", "pickup axe 1", "wait 0.3", "show", "wait 0.2", "show");
                Assert.Contains("  Trophy 1 | Axe 1 | . | . | . | . | . | .\n  . | . | . | . | . | . | . | .\n" +
                                "  . | . | . | . | . | . | . | Wood 5", output);
                Assert.Contains("  Axe 1 | Wood 5 | Trophy 1 | . | . | . | . | .\n  . | . | . | . | . | . | . | .\n" +
                                "  . | . | . | . | . | . | . | .", output);
                // Holding an axe picked up from (0,1) on the cursor holds back the sort even after
                // a full second. Putting it down at (7,2) lets the sort run within 0.6 s.
                output = Run("key Tab", "slot bag 0 1", "pickup berry 3", "wait 1", "show", "slot bag 7 2", "wait 0.6", "show");
                Assert.Contains("  Axe 1 | Wood 5 | Trophy 1 | Berries 3 | . | . | . | .", output);
                Assert.EndsWith("  Axe 1 | Berries 3 | Wood 5 | Trophy 1 | . | . | . | .\n  . | . | . | . | . | . | . | .\n" +
                                "  . | . | . | . | . | . | . | .\n", output);
            }
            finally
            {
                Plugin.AutoSortPickup.Value = false;
            }
        }

        [Fact]
        public void EachOrderDealsItsWayAndTiesGoByNameQualityStack()
        {
            // Each kind has a set value and weight. Stack totals decide the value and weight
            // orders: Wood 50 weighs 100 and Arrow 40 is worth 120.
            Run("item wood Wood Material value=1 weight=2", "item arrow Arrow Ammo stack=100 value=3 weight=0.25",
                "item sword Sword OneHandedWeapon value=50 weight=3", "item helm Helmet Helmet value=40 weight=4",
                "item axe Axe Tool value=30 weight=2", "item berry Berries Consumable value=5 weight=0.1",
                "item coin Coins Misc value=1 weight=0.01", "item troph Trophy Trophy value=20 weight=1",
                "chest at 5 0 0 size 5x2", "put wood 20", "put troph 1", "put coin 10", "put wood 50 at 3 0",
                "put berry 5", "put axe 1", "put helm 1", "put arrow 40", "put sword 1", "put wood 10 quality=2");
            var inv = ChestAt(5).GetInventory();
            // Custom data keeps the 20 apart from the 50 of the same kind.
            inv.GetItemAt(0, 0).m_customData["mark"] = "1";
            var expect = new[]
            {
                "Sword 1, Arrow 40, Helmet 1, Axe 1, Berries 5, Wood 10, Wood 50, Wood 20, Coins 10, Trophy 1",
                "Arrow 40, Axe 1, Berries 5, Coins 10, Helmet 1, Sword 1, Trophy 1, Wood 10, Wood 50, Wood 20",
                "Wood 10, Wood 50, Wood 20, Trophy 1, Sword 1, Helmet 1, Coins 10, Berries 5, Axe 1, Arrow 40",
                "Wood 10, Arrow 40, Axe 1, Berries 5, Coins 10, Helmet 1, Sword 1, Trophy 1, Wood 50, Wood 20",
                "Wood 50, Wood 20, Wood 10, Arrow 40, Helmet 1, Sword 1, Axe 1, Trophy 1, Berries 5, Coins 10",
                "Wood 50, Arrow 40, Wood 20, Coins 10, Wood 10, Berries 5, Axe 1, Helmet 1, Sword 1, Trophy 1",
                "Arrow 40, Sword 1, Wood 50, Helmet 1, Axe 1, Berries 5, Trophy 1, Wood 20, Coins 10, Wood 10",
            };
            try
            {
                // The loop index is cast to the enum, so the expected rows follow its order: type,
                // A-Z, Z-A, quality, weight, amount, value. Ties go by name, then higher quality,
                // then larger stack. In amount order, Coins 10 precedes Wood 10. In value order,
                // Sword 50 precedes Wood 50 and Trophy 20 precedes Wood 20.
                for (int o = 0; o < expect.Length; o++)
                {
                    Plugin.Order.Value = (Plugin.SortOrder)o;
                    Sort(inv);
                    Assert.Equal(expect[o], Slots(inv));
                }
            }
            finally
            {
                Plugin.Order.Value = Plugin.SortOrder.Type;
            }
        }

        [Fact]
        public void MergeJoinsSplitStacksOfOneKindOnly()
        {
            Run("item wood Wood Material", "item sword Sword OneHandedWeapon", "chest at 5 0 0 size 4x2",
                "put wood 30 at 0 0", "put wood 30 at 1 0", "put wood 30 at 2 0", "put wood 30 at 3 0 quality=2",
                "put wood 30 at 0 1", "put wood 30 at 1 1", "put wood 30 at 2 1", "put sword 1 at 3 1");
            var inv = ChestAt(5).GetInventory();
            // Custom data and a world level mark these two stacks as different from the plain
            // wood.
            inv.GetItemAt(0, 1).m_customData["mark"] = "1";
            inv.GetItemAt(1, 1).m_worldLevel = 1;
            Sort(inv, kept: inv.GetItemAt(2, 1));
            // Three plain 30s make 50 and 40; other quality, custom data, world level and the kept stack stay apart.
            Assert.Equal("Sword 1, Wood 30, Wood 50, Wood 40, Wood 30, Wood 30, Wood 30, .", Slots(inv));
            // The quality-2 stack sorts ahead of the other wood, into (1,0).
            Assert.Equal(2, inv.GetItemAt(1, 0).m_quality);
            // Seven items remain out of eight because two of the three plain stacks merged into
            // one.
            Assert.Equal(8 - 1, inv.GetAllItems().Count);
        }

        [Fact]
        public void KeptAndBlockedCellsAreSteppedOverAndLeftoversStayPut()
        {
            Run("item wood Wood Material", "item sword Sword OneHandedWeapon", "item arrow Arrow Ammo",
                "item axe Axe Tool", "item berry Berries Consumable", "chest at 5 0 0 size 4x2",
                "put wood 5 at 0 0", "put berry 5 at 1 0", "put axe 1 at 2 0", "put arrow 5 at 3 0", "put sword 1 at 0 1");
            var inv = ChestAt(5).GetInventory();
            // The blocked cell (1,0) gets nothing, and the berries that sat there are dealt with
            // the rest. The kept sword stays at (0,1), so Wood steps over it to (1,1).
            Sort(inv, (x, y) => x == 1 && y == 0, inv.GetItemAt(0, 1));
            Assert.Equal("Arrow 5, ., Axe 1, Berries 5, Sword 1, Wood 5, ., .", Slots(inv));
            // Only two free cells: the items after them keep their places.
            Sort(inv, (x, y) => y == 1 || x > 1);
            Assert.Equal("Sword 1, Arrow 5, Axe 1, Berries 5, ., Wood 5, ., .", Slots(inv));
        }
    }
}

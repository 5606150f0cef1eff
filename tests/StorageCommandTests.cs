/*
 * Tests the Storage window's command buttons and the Actions behind them. The side column and card
 * buttons are clicked through the host, Tidy and Gather are called directly on chests, and the tag
 * chips' layout is measured. Count totals one item kind in a named chest. Tests that change a
 * Plugin setting restore it in finally, because every test shares the host world and its settings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Hoardkeeper;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StorageCommandTests : WorldTest
    {
        public StorageCommandTests(World world) : base(world)
        {
        }

        /// <summary>
        /// Item names carry a "$" before the token used in the item command, so "wood" is counted
        /// as "$wood".
        /// </summary>
        static int Count(string chest, string token) => Chests.Count(Chest(chest).GetInventory(), "$" + token);

        /// <summary>
        /// Opens the inventory, then the Storage window with Shift+F, then lets 0.2 s pass before
        /// the cards are used.
        /// </summary>
        static readonly string[] Window = { "key Tab", "key Shift+F", "wait 0.2" };

        [Fact]
        public void SideColumnAndCardCommandsActOnTheShownChestsNotSkipped()
        {
            // The "Bag: off" click below flips this shared setting, so the old value is kept for
            // the finally block.
            bool bag = Plugin.GatherFromBag.Value;
            try
            {
                // Starting with Bag off means the click turns it on, which the last two asserts
                // check in memory and in the config file.
                Plugin.GatherFromBag.Value = false;
                // Skip 4 skips chest S at x 8, so Sort all, Tidy up and Gather act on A, B and C
                // only.
                string output = Run(new[] { "item wood Wood Material", "item stone Stone Material", "player at 0 0 0",
                    "bag wood 20 at 0 1", "bag stone 4 at 1 1", "chest A at 5 0 0", "put wood 10", "chest B at 6 0 0",
                    "put wood 2", "put stone 4", "chest C at 7 0 0", "put stone 1", "chest S at 8 0 0", "put wood 3" }
                    .Concat(Window).Concat(new[] { "click Skip 4", "click Sort all", "click Tidy up", "click Fill tags",
                    "click Gather 3", "click Bag: off", "click Gather", "click Stack", "click Sort 2", "click Take all 2",
                    "click Take all 2", "click Tags", "click Wood", "click Name", "type Logs", "enter", "screen" }).ToArray());
                Assert.Contains("[message] Sorted 3 chests by type", output);
                // Wood's home is A (10 against B's 2) and stone's is B (4 against C's 1), so B's 2
                // wood and C's 1 stone move: 3 items.
                Assert.Contains("[message] Tidied up: 3 items moved, 3 chests sorted", output);
                Assert.Contains("[message] No tagged chests here: use a chest's Tags button first", output);
                // Card 3 is C, which the tidy left empty, so Gather has no kind to bring.
                Assert.Contains("[message] Put an item in this chest first: Gather brings more of what it holds", output);
                // With Bag now on, Gather into A pulls the bag's 20 wood.
                Assert.Contains("[message] Gathered 20 items into A", output);
                Assert.Contains("[message] Stacked 4 items into 1 chest", output);
                Assert.Contains("[message] Chest sorted by type", output);
                // B holds 5 stone after the tidy plus the 4 just stacked, 9 in all; the second
                // Take all then finds B empty.
                Assert.Contains("[message] Took 9 items", output);
                Assert.Contains("[message] Nothing taken (is your bag full?)", output);
                Assert.Contains("[message] Chest named Logs", output);
                Assert.Contains("Logs  [Wood]", output);
                // S kept its 3 wood through Sort all, Tidy up and Gather.
                Assert.Equal(3, Count("S", "wood"));   // skipped: left out
                Assert.True(Plugin.GatherFromBag.Value);
                Assert.Contains("GatherFromBag = true", File.ReadAllText(World.ConfigFile));
            }
            finally
            {
                Plugin.GatherFromBag.Value = bag;
            }
        }

        [Fact]
        public void TidyHomesEachKindInTheChestHoldingMostOfItTheFirstOnATie()
        {
            // B's second wood stack at slot 4,1 gives it 40 wood over two stacks.
            Run("item wood Wood Material", "item stone Stone Material", "item resin Resin Material", "player at 0 0 0",
                "chest A at 5 0 0", "put wood 30", "put resin 2",
                "chest B at 6 0 0", "put wood 20", "put wood 20 at 4 1", "put stone 3",
                "chest C at 7 0 0", "put stone 3", "put resin 2");
            Actions.Tidy(new List<Container> { Chest("A"), Chest("B"), Chest("C") });
            // Wood: 40 in B's two stacks beats A's 30; stone ties B and C, resin ties A and C: the first seen wins.
            Assert.Equal(new[] { 0, 70, 0 }, new[] { Count("A", "wood"), Count("B", "wood"), Count("C", "wood") });
            Assert.Equal(new[] { 0, 6, 0 }, new[] { Count("A", "stone"), Count("B", "stone"), Count("C", "stone") });
            // Resin: A's 2 plus C's 2.
            Assert.Equal(new[] { 4, 0, 0 }, new[] { Count("A", "resin"), Count("B", "resin"), Count("C", "resin") });
            // C loses its stone to B and its resin to A.
            Assert.Empty(Chest("C").GetInventory().GetAllItems());
        }

        [Fact]
        public void GatherBringsOnlyTheKindsHeldAndNeverKeptBagItems()
        {
            Run("item wood Wood Material", "item stone Stone Material", "item helm Helmet Helmet", "item resin Resin Material",
                "player at 0 0 0", "bag wood 5 at 0 0", "bag wood 6 at 1 1", "bag wood 7 at 2 2", "bag stone 8 at 3 2",
                "bag helm 1 at 4 2 equipped", "bag helm 1 at 5 2", "bag resin 3 at 6 2",
                "chest Home at 5 0 0", "put wood 1", "put helm 1", "put resin 1", "chest Other at 6 0 0", "put wood 10", "put stone 10");
            var p = Player.m_localPlayer;
            var inv = p.GetInventory();
            // Locks bag slot 1,1, which holds the stack of 6 wood.
            Locks.Toggle(p, 1, 1);
            // Favourites the 3 resin at 6,2.
            Locks.ToggleFavorite(p, inv.GetItemAt(6, 2));
            var home = Chest("Home");
            var live = new List<Container> { home, Chest("Other") };
            // With the last argument false, only the other chests in the list are drawn from.
            Actions.Gather(p, home, live, false);
            // Home's 1 wood plus Other's 10.
            Assert.Equal(11, Count("Home", "wood"));
            // Home holds no stone, so Other's stone stays put.
            Assert.Equal(10, Count("Other", "stone"));
            Assert.Equal(18, Chests.Count(inv, "$wood"));   // without Bag the bag is left alone

            Actions.Gather(p, home, live, true);
            // From the bag: the free wood at 2,2 and the helmet not worn; never the hotbar, the locked slot,
            // the worn helmet, a favourite or a kind the chest doesn't hold.
            Assert.Equal(18, Count("Home", "wood"));
            Assert.Equal(2, Count("Home", "helm"));
            // Left behind: the 5 at 0,0 on the hotbar and the 6 in the locked slot.
            Assert.Equal(new[] { 5, 6 }, inv.GetAllItems().Where(i => i.m_shared.m_name == "$wood").Select(i => i.m_stack).OrderBy(n => n));
            Assert.Equal(8, Chests.Count(inv, "$stone"));
            Assert.True(inv.GetAllItems().Single(i => i.m_shared.m_name == "$helm").m_equipped);
            Assert.Equal(3, Chests.Count(inv, "$resin"));
        }

        [Fact]
        public void TagChipsWrapIntoRowsAndPushTheGridDown()
        {
            float width = Plugin.StorageWidth.Value;
            try
            {
                // Two cards a row, each with 486 for its chips: exactly 7 chips of 66 and 6 gaps of 4.
                Plugin.StorageWidth.Value = 1186f;
                // Opens the window with one chest, so there is exactly one card to measure.
                Run(new[] { "item wood Wood Material", "player at 0 0 0", "chest at 5 0 0", "put wood 1" }.Concat(Window).ToArray());
                // The card is the parent of the InventoryGrid named Grid whose parent is named
                // Chest.
                var card = Object.FindObjectsOfType<InventoryGrid>().Select(g => g.transform).First(t => t.name == "Grid" && t.parent.name == "Chest").parent;
                var grid = (RectTransform)card.Find("Grid");
                var chips = (RectTransform)card.Find("Tags");
                // With the chips hidden, the grid sits 58 below the card's top.
                Assert.Equal(-58f, grid.anchoredPosition.y);
                Run("click Tags", "wait 0.1");
                var at = Enumerable.Range(0, chips.childCount).Select(i => ((RectTransform)chips.GetChild(i)).anchoredPosition).ToList();
                Assert.Equal(20, at.Count);
                for (int i = 0; i < at.Count; i++)
                    Assert.Equal(new Vector2(i % 7 * 70f, -(i / 7) * 30f), at[i]);   // rows of 7, 30 apart
                // 20 chips in rows of 7 make 3 rows (7, 7, 6): 3 × 30 = 90 high, 486 wide.
                Assert.Equal(new Vector2(486f, 90f), chips.sizeDelta);
                // The grid drops by the chips' 90 plus a gap of 4.
                Assert.Equal(-(58f + 90f + 4f), grid.anchoredPosition.y);
                Assert.Equal(new Vector2(8f, -58f), chips.anchoredPosition);
                Run("click Tags", "wait 0.1");
                // Hiding the chips again puts the grid back at -58.
                Assert.Equal(-58f, grid.anchoredPosition.y);
            }
            finally
            {
                Plugin.StorageWidth.Value = width;
            }
        }
    }
}

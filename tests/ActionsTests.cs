/*
 * Checks the chest actions: stacking bag items into chests that already hold them, restocking,
 * storing everything, picking which nearby chests count, and the Chests.Space and Chests.Move
 * calls beneath them. Most cases build a world with Run script lines and then search the returned
 * transcript of messages, button lists and "show" dumps for exact substrings. The remaining cases
 * call Chests methods directly on the objects the script made. Hotbar items, worn items, locked
 * slots and favoured kinds recur as the things each action must leave in the bag.
 */
using System.Linq;
using Hoardkeeper;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ActionsTests : WorldTest
    {
        public ActionsTests(World world) : base(world)
        {
        }

        /// <summary>
        /// Cuts the transcript at the last "Bag:" so that only the final bag dump is searched and
        /// an earlier dump cannot satisfy an assertion.
        /// </summary>
        static string Bag(string output) => output.Substring(output.LastIndexOf("Bag:"));

        [Fact]
        public void StackButtonLeavesKeptItemsAndEmptyChests()
        {
            // Only the Wood 20 at (1,1) may go. Wood 5 sits on the hotbar row, Wood 7 is
            // Alt-locked at (6,2), and Berries are favoured by the Alt right-click on (4,1). The
            // Helmet is worn. The chest at 1 is already full at 50 and the one at 2 holds nothing,
            // so only the chest at 5 takes items.
            string output = Run("item wood Wood Material", "item berry Berries Consumable", "item helm Helmet Helmet",
                                "bag wood 5 at 0 0", "bag wood 20 at 1 1", "bag berry 5 at 4 1", "bag helm 1 at 5 1 equipped",
                                "bag wood 7 at 6 2", "chest at 1 0 0 size 1x1", "put wood 50", "chest at 2 0 0", "chest at 5 0 0", "put wood 10", "put berry 1", "put helm 1",
                                "key Tab", "hold Alt", "slot bag 6 2", "rslot bag 4 1", "release Alt", "click Stack", "show");
            // The chest at 5 gets 20 items, which is one chest, although it also holds berries and
            // a helmet.
            Assert.Contains("[message] Stacked 20 items into 1 chest", output);
            Assert.Contains("Bag:\n  Wood 5 | . |", output);
            Assert.Contains("  . | . | . | . | Berries 5 | Helmet 1 (worn) | . | .\n  . | . | . | . | . | . | Wood 7 | .", output);
            // Neither the full chest nor the empty one counts.
            Assert.Contains("Chest 2 Chest at (2.00, 0.00, 0.00), lid shut:\n  . | .", output);
            // The 10 wood already in the chest plus the 20 stacked in gives 30.
            Assert.Contains("lid shut:\n  Wood 30 | Berries 1 | Helmet 1 | .", output);
        }

        [Fact]
        public void RestockTopsUpTheHotbarFromTheNearestChest()
        {
            // The first Shift+R runs before any chest exists. Afterwards the hotbar Wood 5 needs
            // 45 to reach the 50 that the expected values imply.
            string output = Run("item wood Wood Material", "bag wood 5 at 0 0", "key Shift+R",
                                "chest at 10 0 0", "put wood 30", "chest at 5 0 0", "put wood 30",
                                "key Shift+R", "show", "key Tab", "click Restock");
            Assert.Contains("[message] No chests nearby", output);
            // The nearer chest at 5 is emptied first (30), then the chest at 10 gives the
            // remaining 15 and keeps 15. The second Restock, by button, finds the slot full.
            Assert.Contains("[message] Restocked 45 items", output);
            Assert.Contains("Bag:\n  Wood 50 |", output);
            Assert.Contains("Chest 1 Chest at (10.00, 0.00, 0.00), lid shut:\n  Wood 15 |", output);
            Assert.Contains("Chest 2 Chest at (5.00, 0.00, 0.00), lid shut:\n  . |", output);
            Assert.Contains("[message] Nothing to restock", output);
        }

        [Fact]
        public void StoreAllShowsWithAChestAndStoresAllButKeptItems()
        {
            // No chest is open yet, so the button list must lack Store all. Stone 7 at (6,2) is
            // Alt-locked and Wood 5 is on the hotbar.
            string shut = Run("item wood Wood Material", "item stone Stone Material", "bag wood 5 at 0 0",
                              "bag wood 20 at 1 1", "bag stone 30 at 2 2", "bag stone 7 at 6 2", "chest at 5 0 0",
                              "key Tab", "hold Alt", "slot bag 6 2", "release Alt", "screen");
            Assert.DoesNotContain("[Store all]", shut);
            // The buttons under it close up: the trash sits four buttons down, not five.
            var trash = (RectTransform)InventoryButtons.Column.Find("Hoardkeeper_Trash");
            // The asserted spacing is 34 units per button, so the trash's y is minus 34 times the
            // number of buttons shown above it.
            Assert.Equal(-4 * 34f, trash.anchoredPosition.y);
            string output = Run("open 1", "screen", "click Store all", "show", "click Store all");
            // Once a chest is open, Store all appears directly under Restock and pushes the trash
            // one step lower.
            Assert.Contains("[Restock]\n[Store all]\n", output);
            Assert.Equal(-5 * 34f, trash.anchoredPosition.y);
            // 20 wood plus 30 stone are stored. The hotbar wood and the locked Stone 7 stay, and
            // the second click finds nothing left.
            Assert.Contains("[message] Stored 50 items", output);
            Assert.Contains("Bag:\n  Wood 5 | . | . | . | . | . | . | .\n  . | . | . | . | . | . | . | .\n" +
                            "  . | . | . | . | . | . | Stone 7 | .", output);
            Assert.Contains("lid open:\n  Wood 20 | Stone 30 | .", output);
            Assert.Contains("[message] Nothing to store", output);
        }

        [Fact]
        public void NearLeavesOutChestsThePlayerMayNotUse()
        {
            // The chests at 1 (tombstone), 2 (another owner's, in use), 3 (someone else's private
            // chest), 4 (group), 30 (inside the ward) and 50.1 (beyond 50) never appear in the
            // results below. The chest at 5 is private but has no other creator, and the chest at
            // 7 only has another owner, so both are included.
            Run("item wood Wood Material", "chest at 9 0 0", "chest at 1 0 0 tombstone", "chest at 50.1 0 0",
                "chest at 2 0 0 owner=other inuse", "chest at 3 0 0 private creator=other", "chest at 4 0 0 group",
                "ward at 30 0 0 radius 5", "chest at 30 0 0", "chest at 6 0 0", "chest at 5 0 0 private",
                "chest at 49.9 0 0", "chest at 7 0 0 owner=other");
            // The skip mark keeps the chest at 6 out of the default lookup.
            Chests.SetSkipped(ChestAt(6), true);
            var p = Player.m_localPlayer;
            // Results are nearest first: 49.9 is inside a 50 radius and 50.1 is not, while the
            // skipped chest at 6 is missing.
            Assert.Equal(new[] { 5f, 7f, 9f, 49.9f }, Chests.Near(p, 50f).Select(c => c.transform.position.x));
            // Passing true as the third argument lets the skipped chest at 6 back in. The 10
            // radius drops 49.9.
            Assert.Equal(new[] { 5f, 6f, 7f, 9f }, Chests.Near(p, 10f, true).Select(c => c.transform.position.x));
            // A chest someone else has open only in the shared state still counts as in use.
            Chests.View(ChestAt(7)).GetZDO().Set(ZDOVars.s_inUse, 1);
            // With s_inUse set on its ZDO, the chest at 7 drops out of the 10 m list even though
            // no window was opened for it here.
            Assert.Equal(new[] { 5f, 9f }, Chests.Near(p, 10f).Select(c => c.transform.position.x));
        }

        [Fact]
        public void SpaceCountsFreeSlotsAndMatchingRoomAndMoveTakesWhatFits()
        {
            // The 3x1 chest holds Wood 45, a quality-2 Wood 10 and one empty slot.
            Run("item wood Wood Material", "item helm Helmet Helmet", "bag wood 50 at 0 1", "bag wood 30 at 1 1",
                "bag helm 1 at 2 1 equipped", "chest at 5 0 0 size 3x1", "put wood 45 at 0 0", "put wood 10 at 1 0 quality=2");
            var bag = Player.m_localPlayer.GetInventory();
            var chest = ChestAt(5).GetInventory();
            ItemDrop.ItemData a = bag.GetItemAt(0, 1), b = bag.GetItemAt(1, 1), helm = bag.GetItemAt(2, 1);
            // The bag wood can use the 5 free units on the 45 stack plus a whole empty slot of 50,
            // giving 55. The quality-2 stack offers nothing to it.
            Assert.Equal(55, Chests.Space(chest, a));
            // The quality-2 kind sees 40 free on its own stack plus the empty slot of 50, giving
            // 90.
            Assert.Equal(90, Chests.Space(chest, chest.GetItemAt(1, 0)));
            // Asking for 60 moves only the 50 that the stack holds, and the emptied stack leaves
            // the bag.
            Assert.Equal(50, Chests.Move(bag, chest, a, 60));
            Assert.False(bag.ContainsItem(a));
            // After the last move only 5 units were still free, so 5 of the 30 move and 25 stay
            // behind.
            Assert.Equal(5, Chests.Move(bag, chest, b, b.m_stack));
            Assert.Equal(25, b.m_stack);
            Assert.Equal(0, Chests.Space(chest, b));
            Assert.Equal(0, Chests.Move(bag, chest, b, 25));
            Assert.Equal(25, b.m_stack);
            // A full chest moves nothing, and the worn helmet stays in the bag, still equipped.
            Assert.Equal(0, Chests.Move(bag, chest, helm, 1));
            Assert.True(helm.m_equipped && bag.ContainsItem(helm));
            Run("chest at 6 0 0 size 1x1");
            // Once it is moved into a chest that has room, the helmet arrives unequipped.
            Assert.Equal(1, Chests.Move(bag, ChestAt(6).GetInventory(), helm, 1));
            Assert.False(ChestAt(6).GetInventory().GetItemAt(0, 0).m_equipped);
        }

        [Fact]
        public void RestockPicksHotbarLockedAmmoAndFoodAndStopsWhenASlotIsFull()
        {
            // After Alt-locking (2,1) for Stone and (5,2) for Resin, the plain clicks carry Resin
            // 3 from (5,2) to (6,3), leaving the locked slot empty. The hotbar wood and sword, the
            // ammo at (3,2) and the food at (4,3) are the restock targets, together with the
            // locked slots.
            string output = Run("item wood Wood Material", "item arrow Arrow Ammo stack=100", "item berry Berries Consumable stack=20",
                                "item stone Stone Material", "item resin Resin Material stack=20", "item sword Sword OneHandedWeapon",
                                "bag wood 45 at 0 0", "bag sword 1 at 1 0", "bag stone 10 at 2 1", "bag stone 10 at 3 1",
                                "bag arrow 30 at 3 2", "bag berry 5 at 4 3", "bag resin 3 at 5 2",
                                "key Tab", "hold Alt", "slot bag 2 1", "slot bag 5 2", "release Alt", "slot bag 5 2", "slot bag 6 3",
                                "chest at 3 0 0", "put wood 3", "put stone 100", "put berry 40", "put resin 30",
                                "chest at 6 0 0", "put wood 50", "put arrow 100", "put sword 1",
                                "chest at 9 0 0", "put wood 50",
                                "click Restock", "show");
            // The total is 5 wood (3 from the chest at 3, 2 from the chest at 6) + 40 stone + 70
            // arrows + 15 berries + 20 resin = 150. The chest at 9 is never touched because the
            // wood is full before it is reached, and the unlocked Stone 10 and the moved Resin 3
            // get nothing.
            Assert.Contains("[message] Restocked 150 items", output);
            Assert.Contains("Bag:\n  Wood 50 | Sword 1 | . | . | . | . | . | .\n" +
                            "  . | . | Stone 50 | Stone 10 | . | . | . | .\n" +
                            "  . | . | . | Arrow 100 | . | Resin 20 | . | .\n" +
                            "  . | . | . | . | Berries 20 | . | Resin 3 | .", output);
            // The nearest chest lost 40 of one Stone 50, 15 of one Berries 20 and a whole Resin
            // 20.
            Assert.Contains("lid shut:\n  . | Stone 10 | Stone 50 | Berries 5 | Berries 20\n  . | Resin 10 | .", output);
            Assert.Contains("lid shut:\n  Wood 48 | Arrow 30 | Sword 1 | .", output);
            Assert.Contains("lid shut:\n  Wood 50 | .", output);
        }
    }
}

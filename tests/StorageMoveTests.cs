/*
 * Tests moving items between the Storage window's chest cards and the bag by click, split and
 * Ctrl+click, and how Actions.SendToChests picks a chest. Assertions read the host's printed
 * messages and its show dump. The second test also captures Console.Out itself to catch a message
 * from a direct call.
 */
using System.Linq;
using Hoardkeeper;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StorageMoveTests : WorldTest
    {
        public StorageMoveTests(World world) : base(world)
        {
        }

        [Fact]
        public void ClicksSplitsAndCtrlClicksMoveBetweenCardsAndBag()
        {
            // Box's 17 wood go from card slot 0,0 to bag 0,2. A split of 5 from there goes to card
            // slot 4,1, and Ctrl+click sends those 5 back onto the bag's 20. Ctrl+click on bag 0,1
            // then moves all 25 to Box, leaving 17 − 5 = 12 at bag 0,2.
            string output = Run("item wood Wood Material", "item key Key Misc quest", "player at 0 0 0",
                "bag wood 20 at 0 1", "bag key 1 at 2 1", "chest Box at 5 0 0", "put wood 17", "put key 1",
                "key Tab", "key Shift+F", "wait 0.2",
                "slot card 1 0 0", "slot bag 0 2",                          // pick up, put down
                "hold LeftShift", "slot bag 0 2", "release LeftShift",     // split dialog...
                "click Sort all",                                           // ...whose cover takes the click
                "split 5", "slot card 1 4 1",
                "hold LeftControl", "slot card 1 4 1", "slot card 1 1 0", "slot bag 2 1", "slot bag 0 1",
                "release LeftControl", "screen", "show");
            Assert.Contains("[split] Wood: 1 to 17", output);
            // Sort all was clicked while the split dialog was up, so no sort ran.
            Assert.DoesNotContain("Sorted", output);
            Assert.Contains("Wood x5 moved to your bag", output);
            Assert.Contains("Wood x25 moved to chest Box", output);
            Assert.Contains("Bag:\n  . | . | . | . | . | . | . | .\n  . | . | Key 1 | . | . | . | . | .\n" +
                            "  Wood 12 | . |", output);
            Assert.Contains("lid open:\n  Wood 25 | Key 1 | . | . | .\n  . | . | . | . | .\n", output);

            // Held from a card whose chest then goes out of reach: let go.
            Run("slot card 1 0 0");
            Assert.NotNull(Held());
            // At 200 m the chest's card drops, and the held item is released with it.
            Run("player at 200 0 0", "wait 0.3");
            Assert.Null(Held());
        }

        [Fact]
        public void SendToChestsPrefersTaggedHoldersThenTaggedThenHoldersThenAnyRoom()
        {
            Run("item wood Wood Material", "item stone Stone Material", "item shield Shield Shield",
                "item key Key Misc quest", "player at 0 0 0",
                "bag wood 1 at 0 1", "bag wood 1 at 1 1", "bag wood 1 at 2 1", "bag wood 1 at 3 1", "bag wood 1 at 4 1",
                "bag shield 1 at 5 1 equipped", "bag key 1 at 6 1",
                "chest Tagged at 1 0 0", "chest TaggedFull at 2 0 0 size 1x1", "put wood 50",
                "chest TaggedHas at 3 0 0", "put wood 5", "chest Has at 4 0 0", "put wood 5",
                "chest Empty at 5 0 0", "chest Full at 6 0 0 size 1x1", "put stone 50");
            foreach (var name in new[] { "Tagged", "TaggedFull", "TaggedHas" })
                Tags.Toggle(Chest(name), "Wood");
            var inv = Player.m_localPlayer.GetInventory();
            // Sends the bag item at column x of row 1 to the named chests. The names come in a
            // different order in each call, so the pick rests on the rule rather than on list
            // order.
            bool To(int x, params string[] chests) =>
                Actions.SendToChests(Player.m_localPlayer, inv.GetItemAt(x, 1), chests.Select(Chest).ToList());
            // TaggedHas is tagged and already holds wood; TaggedFull is a full 1x1 chest.
            Assert.True(To(0, "Empty", "Has", "Tagged", "TaggedFull", "TaggedHas"));
            // Without TaggedHas, a tagged chest with room wins over one that only holds wood.
            Assert.True(To(1, "Empty", "Has", "TaggedFull", "Tagged"));
            // No tagged chest has room, so the chest already holding wood wins.
            Assert.True(To(2, "Empty", "TaggedFull", "Has"));
            // Only Empty has room.
            Assert.True(To(3, "Full", "TaggedFull", "Empty"));
            var said = new System.IO.StringWriter();
            var old = System.Console.Out;
            // To calls SendToChests directly rather than through Run, so the message has to be
            // caught here.
            System.Console.SetOut(said);
            try
            {
                // Both chests are full 1x1 chests, so the send fails.
                Assert.False(To(4, "Full", "TaggedFull"));
            }
            finally
            {
                System.Console.SetOut(old);
            }
            Assert.Contains("[message] No room in the chests", said.ToString());
            Assert.False(To(6, "Empty"));                              // quest items stay
            // Each wood went to one chest: TaggedHas, Tagged, Has, then Empty.
            InOrder(Run("show"), "  . | . | . | . | Wood 1 | Shield 1 (worn) | Key 1 | .", "Chest 1 Tagged at", "  Wood 1 |",
                    "Chest 2 TaggedFull at", "  Wood 50", "Chest 3 TaggedHas at", "  Wood 6 |", "Chest 4 Has at", "  Wood 6 |",
                    "Chest 5 Empty at", "  Wood 1 |", "Chest 6 Full at", "  Stone 50");

            // Worn: taken off, then sent, here by Ctrl + click in the Storage window.
            var shield = inv.GetItemAt(5, 1);
            string screen = Last(Run("key Tab", "key Shift+F", "hold LeftControl", "slot bag 5 1", "release LeftControl", "screen"));
            Assert.Contains("\nShield x1 moved to chest Tagged\n", screen);
            // Sending the worn shield took it off first.
            Assert.False(shield.m_equipped);
        }
    }
}

/*
 * Checks the search window opened by Shift+F. Typed text marks matching items and moves their
 * chests ahead, tag names act as queries, a tag filter narrows the chest list, and a right-click
 * picks one exact item. Each case runs a script through Run and reads only the last screen dump
 * via Last. InOrder checks that pieces appear in the given order.
 */
using System.Reflection;
using Hoardkeeper;
using Xunit;

namespace Tests
{
    public class SearchTests : WorldTest
    {
        public SearchTests(World world) : base(world)
        {
        }

        /// <summary>
        /// Four named chests, of which "click Skip 4" skips the Old box. Wood box holds Wood 30 and
        /// Fine wood 20, Log box holds Wood 20, and the bag holds Wood 10 and Stone 5.
        /// </summary>
        static readonly string[] World4 =
        {
            "item wood Wood Material", "item fwood \"Fine wood\" Material", "item stone Stone Material",
            "item ore \"Copper ore\" Material",
            "bag wood 10 at 0 1", "bag stone 5 at 1 1",
            "chest \"Stone box\" at 3 0 0", "put stone 5",
            "chest \"Wood box\" at 4 0 0", "put wood 30", "put fwood 20 at 2 0",
            "chest \"Log box\" at 5 0 0", "put wood 20",
            "chest \"Old box\" at 6 0 0", "put wood 9",
            "key Shift+F", "click Skip 4", "wait 0.2",
        };

        [Fact]
        public void TypedTextLightsMatchesPutsTheirChestsFirstAndCounts()
        {
            Run(World4);
            string screen = Last(Run("focus Find item...", "type od", "wait 0.2", "screen"));
            // "od" hits Wood and Fine wood: 30 + 20 in Wood box and 20 in Log box gives 70 in 2
            // chests and 3 stacks. The skipped Old box's 9 is not counted. The bag's 10 is counted
            // separately.
            Assert.Contains("\n\"od\": 70 in 2 chests (3 stacks), 10 in your bag\n", screen);
            // Matching chests come first, then the nonmatching Stone box, and the skipped chest
            // comes last.
            InOrder(screen, "| Wood 10 +Hit | Stone 5 (faded) |", "Wood box", "| Wood 30 +Hit | . | Fine wood 20 +Hit |",
                    "Log box", "| Wood 20 +Hit |", "Stone box", "| Stone 5 (faded) |", "Old box  (skipped)");
            screen = Last(Run("key Backspace", "key Backspace", "wait 0.2", "screen"));
            Assert.Contains("\n3 chests within 50 m   ", screen);
            // With the query cleared, chests are back in distance order (3, then 4) with no marks.
            InOrder(screen, "| Wood 10 | Stone 5 |", "Stone box", "| Stone 5 |", "Wood box", "| Wood 30 | . | Fine wood 20 |");
            // Closing the window takes the marks off the bag.
            Assert.Contains("| Wood 10 | Stone 5 |", Last(Run("type od", "wait 0.2", "click Close", "screen")));
        }

        [Fact]
        public void ATagNameInAnySpellingShowsItsChestsAndTheMatchingOnes()
        {
            // Only Ore box is tagged Ores. Copper box holds Copper ore, and Stone box holds stone
            // only.
            Run("item ore \"Copper ore\" Material", "item stone Stone Material",
                "chest \"Ore box\" at 3 0 0", "chest \"Copper box\" at 4 0 0", "put ore 2",
                "chest \"Stone box\" at 5 0 0", "put stone 2", "key Shift+F", "click Tags 1", "click Ores", "click Tags 1",
                "focus Find item...");
            foreach (var typed in new[] { "ORES", "ore" })
            {
                string screen = Last(Run("type " + typed, "wait 0.2", "screen"));
                Assert.Contains("Ore box  [Ores]", screen);
                Assert.DoesNotContain("Stone box", screen);
                // "Copper ore" holds "ore" but not "Ores".
                if (typed == "ore")
                    InOrder(screen, "Copper box", "Ore box");
                else
                    Assert.DoesNotContain("Copper box", screen);
                // Four backspaces clear any query of up to four letters.
                Run("key Backspace", "key Backspace", "key Backspace", "key Backspace");
            }
            // "Metals" by its singular, with no chest tagged or matching; "or" names no tag.
            Assert.DoesNotContain(" box", Last(Run("type metal", "wait 0.2", "screen")));
            Run("key Backspace", "key Backspace", "key Backspace", "key Backspace", "key Backspace");
            // "or" names no tag, so every chest is listed and Copper box, whose ore matches, comes
            // ahead.
            InOrder(Last(Run("type or", "wait 0.2", "screen")), "Copper box", "Ore box", "Stone box");
        }

        [Fact]
        public void TheTagFilterShowsOnlyTheChestsWithTheTag()
        {
            try
            {
                Run("chest \"Food box\" at 3 0 0", "chest \"Other box\" at 4 0 0", "key Shift+F",
                    "click Tags 1", "click Food", "click Tags 1");
                string screen = Last(Run("click Filter: All", "screen"));
                // The list starts with All, and the asterisk marks the active choice.
                Assert.Contains("\n[*All*]\n[Weapons]\n[Ammo]\n[Armor]\n[Tools]\n[Food]\n", screen);
                screen = Last(Run("click Food", "wait 0.2", "screen"));
                Assert.Contains("[Filter: Food]", screen);
                Assert.Contains("Food box  [Food]", screen);
                Assert.DoesNotContain("Other box", screen);
                Assert.Contains("\n[All]\n[Weapons]\n[Ammo]\n[Armor]\n[Tools]\n[*Food*]\n", Run("click Filter: Food", "screen"));
                screen = Last(Run("click All", "wait 0.2", "screen"));
                InOrder(screen, "[Filter: All]", "Food box", "Other box");
            }
            finally
            {
                // The chosen filter is static, so it is reset to none through the private
                // Storage.PickFilter after each run, pass or fail.
                typeof(Storage).GetMethod("PickFilter", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null });
            }
        }

        [Fact]
        public void TextMatchesShownNamesInAnyCaseAndARightClickTheExactItem()
        {
            Run(World4);
            // The shown name, not the item's token ("fwood"), is searched.
            string screen = Last(Run("focus Find item...", "type FW", "wait 0.2", "screen"));
            Assert.Contains("\"FW\": 0 in 0 chests (0 stacks)\n", screen);
            // Removing the W from "FW" and typing "INE W" gives "FINE W", which lights only Fine
            // wood and fades plain Wood.
            screen = Last(Run("key Backspace", "type INE W", "wait 0.2", "screen"));
            Assert.Contains("| Wood 30 (faded) | . | Fine wood 20 +Hit |", screen);
            // Right-clicking the wood in Wood box finds that item only, not Fine wood; typing drops it.
            screen = Last(Run("rslot card 1 0 0", "wait 0.2", "screen"));
            // The pick is exact: Wood's 30 in Wood box and 20 in Log box make 50 in 2 stacks, and
            // Fine wood is faded.
            Assert.Contains("\nWood: 50 in 2 chests (2 stacks), 10 in your bag   right-click again to clear\n", screen);
            Assert.Contains("| Wood 30 +Hit | . | Fine wood 20 (faded) |", screen);
            screen = Last(Run("focus Find item...", "key Backspace", "wait 0.2", "screen"));
            // Typing again drops the pick. The query "FINE " is reported without its trailing
            // space.
            Assert.Contains("\n\"FINE\": 20 in 1 chest (1 stack)\n", screen);
            // Right-clicking the picked item again, or an empty slot, clears the pick.
            Run("key Backspace", "key Backspace", "key Backspace", "key Backspace", "key Backspace", "enter");
            Assert.Contains("right-click again to clear", Run("rslot card 1 0 0", "wait 0.2", "screen"));
            Assert.Contains("\n3 chests within 50 m", Last(Run("rslot card 1 0 0", "wait 0.2", "screen")));
            Assert.Contains("right-click again to clear", Run("rslot card 1 0 0", "wait 0.2", "screen"));
            Assert.Contains("\n3 chests within 50 m", Last(Run("rslot card 1 4 1", "wait 0.2", "screen")));
        }
    }
}

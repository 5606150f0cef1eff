/*
 * Tests the Storage window opened with Shift+F: where it sits, the order of its cards, skipping,
 * the MaxChests cap, the distance at which a card drops, input while a text field has focus, and
 * the notes under the bag. Assertions read what the host's screen and show commands print. Last
 * keeps the final screen and InOrder checks line order. Layout checks use Unity objects found
 * through EngineLoop.Roots.
 */
using System.Linq;
using Hoardkeeper;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class StorageWindowTests : WorldTest
    {
        public StorageWindowTests(World world) : base(world)
        {
        }

        [Fact]
        public void OpensRightOfTheButtonsListsTheChestsAndCloses()
        {
            string output = Run("item wood Wood Material", "bag wood 20 at 0 1",
                                "chest \"Wood box\" at 5 0 0", "put wood 10", "chest at 8 0 0",
                                "key Shift+F", "wait 0.2", "screen", "show");
            string screen = Last(output);
            // Both chests are counted in the header, and each card carries its own Skip button.
            InOrder(screen, "2 chests within 50 m   ",
                    "[X]", "Wood box", "[Skip]", "| Wood 10 | . | . | . | .", "Chest", "[Skip]");
            // Opening the window opens the lid of a listed chest.
            Assert.Contains("lid open:\n  Wood 10", output);
            // The window hangs right of the button column and wears the inventory panel's art.
            var panel = EngineLoop.Roots().SelectMany(r => r.GetComponentsInChildren<ScrollRect>())
                                  .Select(r => (RectTransform)r.transform).Single(r => r.name == "Hoardkeeper_Storage");
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so c[0].x is a
            // left edge and c[2].x a right edge.
            var c = new Vector3[4];
            panel.GetWorldCorners(c);
            float left = c[0].x;
            foreach (var b in InventoryButtons.Column.GetComponentsInChildren<Button>())
            {
                ((RectTransform)b.transform).GetWorldCorners(c);
                // The window's left edge must not lie left of any button's right edge.
                Assert.True(left >= c[2].x, "the window overlaps " + b.name);
            }
            Assert.Equal("woodpanel_playerinventory", panel.GetComponent<Image>().sprite.name);

            // Opening a chest closes the window; Shift+F shuts the chest window and opens it again.
            output = Run("open 1", "screen", "show");
            Assert.DoesNotContain("[X]", Last(output));
            Assert.Contains("Wood box at (5.00, 0.00, 0.00), lid open", output);
            Assert.Contains("Chest at (8.00, 0.00, 0.00), lid shut", output);
            output = Run("key Shift+F", "key Tab", "show", "key Tab", "screen");
            Assert.Contains("Wood box at (5.00, 0.00, 0.00), lid shut", output);
            Assert.DoesNotContain("Wood box\n", Last(output));
            // A second Shift+F closes the window it just opened.
            Assert.DoesNotContain("[X]", Run("key Shift+F", "key Shift+F", "screen"));
            // Escape closes the window; 100 m out no chest lies within range.
            Assert.Contains("[message] No chests within 50 m", Run("key Escape", "player at 100 0 0", "key Shift+F"));
        }

        [Fact]
        public void CardsRunNearestFirstWithSkippedOnesAtTheBack()
        {
            // The chests are made out of distance order, so the card order comes from sorting.
            string output = Run("chest C6 at 6 0 0", "chest C1 at 1 0 0", "chest C5 at 5 0 0",
                                "key Shift+F", "screen");
            InOrder(Last(output), "C1", "C5", "C6");
            // Skipping C1 sends it to the back with a Use button, shuts its lid and leaves 2
            // chests in the header count.
            output = Run("click Skip 1", "wait 0.2", "screen", "show");
            InOrder(Last(output), "C5", "[Skip]", "C6", "[Skip]", "C1  (skipped)", "[Use]");
            Assert.Contains("C1 at (1.00, 0.00, 0.00), lid shut", output);
            Assert.Contains("2 chests within 50 m", Last(output));
            // Use puts C1 back at its nearest-first place.
            output = Run("click Use", "wait 0.2", "screen");
            InOrder(Last(output), "C1", "[Skip]", "C5", "C6");
        }

        [Fact]
        public void AtMostMaxChestsCardsNotSkippedOnesFirst()
        {
            int old = Plugin.MaxChests.Value;
            try
            {
                Plugin.MaxChests.Value = 4;
                // The first Skip 1 skips C1, after which C2 is card 1, so the second Skip 1 skips
                // C2.
                Run("chest C1 at 1 0 0", "chest C2 at 2 0 0", "chest C3 at 3 0 0", "chest C4 at 4 0 0",
                    "chest C5 at 5 0 0", "key Shift+F", "click Skip 1", "click Skip 1", "wait 0.2");
                // Three chests not skipped, then the nearer skipped one fills the fourth card.
                string screen = Last(Run("screen"));
                InOrder(screen, "C3", "C4", "C5", "C1  (skipped)");
                Assert.DoesNotContain("C2", screen);
                // One more chest not skipped takes the last card from the skipped ones.
                Run("key Shift+F", "chest C6 at 6 0 0", "key Shift+F", "wait 0.2");
                screen = Last(Run("screen"));
                InOrder(screen, "C3", "C4", "C5", "C6");
                Assert.DoesNotContain("skipped", screen);
            }
            finally
            {
                Plugin.MaxChests.Value = old;
            }
        }

        [Fact]
        public void ACardDropsPastTheRangePlusEightMetres()
        {
            // The shared name field is left on the edge chest's card.
            Run("chest Near at 5 0 0", "chest Edge at 45 0 0", "key Shift+F", "click Name 2", "enter");
            // 57 m from the edge chest: still within reach.
            string output = Run("player at -12 0 0", "wait 0.2", "screen");
            Assert.Contains("Edge\n", Last(output));
            // 59 m from Edge is past 50 + 8 = 58, so its card drops and its lid shuts, while Near
            // at 19 m stays open.
            output = Run("player at -14 0 0", "wait 0.2", "screen", "show");
            Assert.DoesNotContain("Edge\n", Last(output));
            Assert.Contains("Near\n", Last(output));
            Assert.Contains("Edge at (45.00, 0.00, 0.00), lid shut", output);
            Assert.Contains("Near at (5.00, 0.00, 0.00), lid open", output);
            // The name field didn't go with the dropped card.
            Assert.Contains("> enter\n[message] Chest named 1\n", Run("click Name", "type 1", "enter"));
        }

        [Fact]
        public void WhileTypingTheGamesKeysReadUpButEnterMouseShiftAndCtrl()
        {
            Run("chest Box at 5 0 0", "key Shift+F", "focus Find item...");
            // Held for a moment, with no frame run in between.
            var free = new[] { KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Mouse0, KeyCode.LeftShift,
                               KeyCode.LeftControl, KeyCode.RightShift, KeyCode.RightControl };
            // W is a game key held alongside the keys that should still pass through.
            foreach (var k in free.Append(KeyCode.W))
                Input.Hold(k);
            try
            {
                foreach (var k in free)
                    Assert.True(ZInput.GetKey(k), k + " reads up");
                // W reads as not held while the search box has the focus.
                Assert.False(ZInput.GetKey(KeyCode.W), "W reads down");
            }
            finally
            {
                // Released in finally so that held keys never carry into later tests on the shared
                // host.
                foreach (var k in free.Append(KeyCode.W))
                    Input.Release(k);
            }
            // Tab, Escape and Shift+F do nothing while the search box, a card's name field or the
            // chest window's name field has the focus.
            Assert.Contains("[X]", Run("wait 0.1", "focus Find item...", "key Tab", "key Escape", "key Shift+F", "screen"));
            Assert.Contains("[X]", Run("enter", "click Name", "key Tab", "screen"));
            // After Escape, open 1 shows a chest window whose own name field takes the focus, so
            // Tab leaves it up.
            Assert.Contains("[Name]", Run("enter", "key Escape", "open 1", "click Name", "key Tab", "screen"));
            // With the field done, Tab closes the chest window.
            Assert.DoesNotContain("[Name]", Run("enter", "key Tab", "screen"));
        }

        [Fact]
        public void NotesUnderTheBagRunNewestFirstAtMostSixFor8Seconds()
        {
            string screen = Last(Run("item wood Wood Material", "bag wood 5 at 0 1", "chest Box at 3 0 0", "put wood 1",
                                     "key Shift+F", "hold Ctrl", "slot bag 0 1", "release Ctrl", "screen"));
            Assert.Contains("\nWood x5 moved to chest Box\n", screen);
            // Six more notes make seven, one over the cap.
            for (int i = 1; i <= 6; i++)
                Storage.Note("note " + i);
            screen = Last(Run("wait 7.5", "screen"));
            // At 7.5 s the move note is not yet 8 s old, so only the cap of six can have removed
            // it.
            InOrder(screen, "note 6", "note 5", "note 4", "note 3", "note 2", "note 1");
            Assert.DoesNotContain("moved to chest", screen);
            // Another 0.6 s puts every note past 8 s.
            Assert.DoesNotContain("note", Last(Run("wait 0.6", "screen")));
        }
    }
}

/*
 * Checks slot locks, favoured item kinds, the trash button and Locks.Keep. Locks and favourites
 * are stored as strings in the player's m_customData under Hoardkeeper_locks and Hoardkeeper_favs.
 * One case writes malformed strings there to check how they are read and written back. The other
 * cases act through Run with Alt-clicks and search the transcript.
 */
using System.Collections.Generic;
using Hoardkeeper;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LocksTests : WorldTest
    {
        public LocksTests(World world) : base(world)
        {
        }

        /// <summary>
        /// Favourite checks are made per player and item name, so an item with only a name, a stack
        /// cap and a stack of 1 is enough.
        /// </summary>
        static ItemDrop.ItemData Kind(string name) => new ItemDrop.ItemData
        {
            m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = 50 },
            m_stack = 1,
        };

        [Fact]
        public void AltClicksLockSlotsAndFavourKindsThatStoreAllLeaves()
        {
            // Alt+click on Stone 30 locks its slot for Stone. Two Alt+clicks on the empty (7,3)
            // lock and then unlock it. Alt+right-click on Wood 20 favours every Wood.
            string output = Run("item wood Wood Material", "item stone Stone Material", "bag wood 20 at 2 1",
                                "bag wood 10 at 4 2", "bag stone 30 at 3 1", "bag stone 5 at 6 3", "chest at 5 0 0", "key Tab",
                                "hold Alt", "slot bag 3 1", "slot bag 7 3", "slot bag 7 3", "rslot bag 2 1", "release Alt",
                                "slot bag 6 3", "hold Alt", "slot bag 5 1", "release Alt", "screen",
                                "open 1", "click Store all", "show");
            Assert.Contains("[message] Slot locked for Stone (Restock refills it)", output);
            Assert.Contains("[message] Slot locked\n> slot bag 7 3\n[message] Slot unlocked", output);
            Assert.Contains("[message] Wood is a favorite: it stays with you", output);
            // Alt+click with an item held is the game's: Stone 5 is put down in (5,1), no lock.
            Assert.Contains("| . | . | Wood 20 +Fav | Stone 30 +Lock | . | Stone 5 | . | .", output);
            Assert.Contains("| . | . | . | . | Wood 10 +Fav | . | . | .", output);
            // Only Stone 5 is neither locked, favoured nor on the hotbar, so it alone is stored.
            Assert.Contains("[message] Stored 5 items", output);
            Assert.Contains("  . | . | Wood 20 | Stone 30 | . | . | . | .\n  . | . | . | . | Wood 10 |", output);
        }

        [Fact]
        public void TrashAsksThenDestroysTheHeldStack()
        {
            Run("item wood Wood Material", "item helm Helmet Helmet", "bag wood 20 at 2 1", "bag helm 1 at 3 1 equipped");
            var helm = Player.m_localPlayer.GetInventory().GetItemAt(3, 1);
            // The first trash click has nothing held. The stack is then picked up, refused once
            // with "no", and then accepted.
            string output = Run("key Tab", "click Hoardkeeper_Trash", "slot bag 2 1", "click Hoardkeeper_Trash", "no",
                                "click Hoardkeeper_Trash", "yes", "slot bag 3 1", "click Hoardkeeper_Trash", "yes", "show");
            Assert.Contains("[message] Pick up an item and put it on the trash can to destroy it", output);
            Assert.Contains("> no\n> click Hoardkeeper_Trash\n[popup] Destroy item: Destroy 20 Wood? This can't be undone.", output);
            Assert.Contains("[message] Destroyed 20 Wood", output);
            Assert.Contains("[message] Destroyed Helmet", output);
            // Destroying the worn helmet also leaves it unequipped.
            Assert.False(helm.m_equipped);
            Assert.Contains("Bag:\n  . | . | . | . | . | . | . | .\n  . | . | . | . | . | . | . | .\n", output);
            Assert.Null(Held());
        }

        [Fact]
        public void LocksAndFavouritesAreReadBackFromThePlayersOwnData()
        {
            var a = new GameObject("A").AddComponent<Player>();
            var b = new GameObject("B").AddComponent<Player>();
            var c = new GameObject("C").AddComponent<Player>();
            try
            {
                // Entries are split at ';' and read as x,y,name, where the name keeps any further
                // commas ("$a,b"). "junk" and the non-numeric "3,x,$ore" are dropped, and "5,3"
                // locks with an empty name. That leaves three locks. In the favourites, the empty
                // entry is ignored and "$x,y" is kept whole.
                a.m_customData["Hoardkeeper_locks"] = "2,1,$wood;junk;3,x,$ore;4,2,$a,b;5,3";
                a.m_customData["Hoardkeeper_favs"] = "$stone;;$x,y";
                Assert.Equal("$wood", Locks.LockedItem(a, 2, 1));
                Assert.Equal("$a,b", Locks.LockedItem(a, 4, 2));
                Assert.Equal("", Locks.LockedItem(a, 5, 3));
                Assert.Null(Locks.LockedItem(a, 3, 0));
                Assert.Equal(3, new List<KeyValuePair<Vector2i, string>>(Locks.All(a)).Count);
                Assert.True(Locks.IsFavorite(a, Kind("$x,y")));
                Assert.False(Locks.IsFavorite(a, Kind("")));
                // Toggling the existing lock at (5,3) removes it, and toggling $stone removes that
                // favourite.
                Locks.Toggle(a, 5, 3);
                Locks.ToggleFavorite(a, Kind("$stone"));

                // Written back, and read for another player with the same data; one without has none.
                b.m_customData["Hoardkeeper_locks"] = a.m_customData["Hoardkeeper_locks"];
                b.m_customData["Hoardkeeper_favs"] = a.m_customData["Hoardkeeper_favs"];
                Assert.Equal("$a,b", Locks.LockedItem(b, 4, 2));
                Assert.Equal("$wood", Locks.LockedItem(b, 2, 1));
                Assert.False(Locks.IsLocked(b, 5, 3));
                Assert.False(Locks.IsFavorite(b, Kind("$stone")));
                Assert.True(Locks.IsFavorite(b, Kind("$x,y")));
                Assert.False(Locks.IsLocked(c, 2, 1));
                Assert.False(Locks.IsFavorite(c, Kind("$x,y")));
            }
            finally
            {
                UnityEngine.Object.Destroy(a.gameObject);
                UnityEngine.Object.Destroy(b.gameObject);
                UnityEngine.Object.Destroy(c.gameObject);
            }
        }

        [Fact]
        public void KeepHoldsTheHotbarWornLockedFavouredAndOffGridItems()
        {
            // (0,0) is on the hotbar and (2,1) holds the worn axe. Stone at (3,1) is Alt-locked,
            // and Alt right-click on (4,2) favours Wood.
            Run("item wood Wood Material", "item stone Stone Material", "item ore Ore Material", "item axe Axe OneHandedWeapon",
                "bag ore 5 at 0 0", "bag ore 5 at 1 1", "bag axe 1 at 2 1 equipped", "bag axe 1 at 2 2",
                "bag stone 5 at 3 1", "bag wood 5 at 4 2", "bag wood 5 at 5 3 quality=2", "key Tab",
                "hold Alt", "slot bag 3 1", "rslot bag 4 2", "release Alt");
            var p = Player.m_localPlayer;
            var inv = p.GetInventory();
            Assert.True(Locks.Keep(p, inv.GetItemAt(0, 0)));
            Assert.False(Locks.Keep(p, inv.GetItemAt(1, 1)));
            Assert.True(Locks.Keep(p, inv.GetItemAt(2, 1)));
            // The unworn second axe has no reason to stay.
            Assert.False(Locks.Keep(p, inv.GetItemAt(2, 2)));
            Assert.True(Locks.Keep(p, inv.GetItemAt(3, 1)));
            // The favourite holds for Wood of quality 2 as well, since it is by kind.
            Assert.True(Locks.Keep(p, inv.GetItemAt(5, 3)));
            var off = inv.GetItemAt(1, 1).Clone();
            // Positions outside the 8x4 bag grid, whether past an edge or negative, count as kept.
            foreach (var at in new[] { new Vector2i(8, 1), new Vector2i(1, 4), new Vector2i(-1, 1) })
            {
                off.m_gridPos = at;
                Assert.True(Locks.Keep(p, off));
            }
        }
    }
}

/*
 * Checks the open-chest window and the tag features: naming a chest through a text field, toggling
 * category tags, sending items to tagged chests, and the rules of Tags.Category. Script-driven
 * cases run Run and search the returned transcript. The others build item data or toggle tags
 * directly and call Tags methods, capturing their console messages.
 */
using System.Linq;
using Hoardkeeper;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ChestWindowTests : WorldTest
    {
        public ChestWindowTests(World world) : base(world)
        {
        }

        [Fact]
        public void NameFieldNamesTheChestWhereverItShows()
        {
            // The name is typed with surrounding spaces and with a T key press while the field has
            // focus. Later, 30 digits are appended to the existing name.
            string output = Run("item wood Wood Material", "chest at 5 0 0", "put wood 5", "key Tab", "open 1", "click Name",
                                "key T", "type \"  Ore box  \"", "enter", "screen", "hover 1", "key Escape", "key Tab",
                                "open 1", "screen", "click Name", "screen", "enter", "click Name",
                                "type 123456789012345678901234567890", "enter", "key Shift+F", "screen");
            // The T typed into the field goes into the text and does not trigger the sort key.
            Assert.DoesNotContain("sorted", output);
            Assert.Contains("[message] Chest named Ore box\n", output);
            Assert.Contains("[hover] <color=#ffcc66>Ore box</color> / Chest / [E] Open", output);
            Assert.Contains("> open 1\n> screen\n", output);
            // On reopening, the name is shown between the trash button and the chest's slots.
            Assert.Contains("[Hoardkeeper_Trash]\nOre box\n| Wood 5 |", output.Substring(output.IndexOf("> open 1\n> screen")));
            // Clicking Name again opens the field prefilled with the current name and focused.
            Assert.Contains("field \"Ore box\" (focus)\n> enter\n> click Name\n", output);
            // The 7 characters of "Ore box" plus 23 digits make 30, and the remaining 7 digits are
            // dropped.
            Assert.Contains("[message] Chest named Ore box12345678901234567890123\n", output);
            // The window opened by Shift+F shows the name between its close and Skip buttons.
            Assert.Contains("[X]\nOre box12345678901234567890123\n[Skip]", output);
        }

        [Fact]
        public void BlankNameRemovesItAndClosingTheChestRenamesNothing()
        {
            // After naming the chest Ab and skipping it, the name is cleared with two backspaces
            // and replaced by spaces only. A final edit to Junk is left unconfirmed.
            string output = Run("chest at 5 0 0", "key Tab", "open 1", "click Name", "type Ab", "enter", "key Shift+F", "click Skip",
                                "hover 1", "key Shift+F", "open 1", "click Name", "key Backspace", "key Backspace", "type \"   \"",
                                "enter", "hover 1",
                                "click Name", "type Junk");
            // Closing the chest from code while the field is still being edited must end the edit
            // without saving "Junk".
            InventoryGui.instance.CloseContainer();
            output += Run("wait 0.1", "screen", "enter", "key T", "hover 1");
            Assert.Contains("[hover] <color=#ffcc66>Ab</color> <color=#888888>(skipped)</color> / Chest / [E] Open", output);
            Assert.Contains("[message] Chest name removed\n> hover 1\n[hover] Chest / [E] Open", output);
            // After the close no text field is drawn anymore.
            Assert.DoesNotContain("field", output.Substring(output.IndexOf("> wait 0.1")));
            // Enter no longer renames anything, and T reaches the sort key again.
            Assert.Contains("> enter\n> key T\n[message] Inventory sorted by type\n> hover 1\n[hover] Chest / [E] Open", output);
        }

        [Fact]
        public void TagsPanelTogglesTagsAndFillTagsBringsTheirItems()
        {
            // Ore 10 at (1,1) can move, but Ore 3 sits on the hotbar row. Wood is toggled on and
            // then off again before Fill tags runs.
            string output = Run("item ore \"Copper ore\" Material", "item wood Wood Material", "bag ore 10 at 1 1",
                                "bag ore 3 at 2 0", "bag wood 4 at 3 1", "chest at 5 0 0", "chest at 8 0 0", "put ore 6",
                                "key Tab", "open 1", "click Fill tags", "click Tags", "click Ores", "click Wood",
                                "click *Wood*", "screen", "click Fill tags", "show", "key Escape", "key Tab", "open 1", "screen");
            // Fill tags on an untagged chest only prompts.
            Assert.Contains("[message] This chest has no tags yet: click Tags first", output);
            // An asterisk marks a tag that the chest has.
            Assert.Contains("[Crops]\n[Seeds]\n[*Ores*]\n[Metals]\n[Wood]\n", output);
            // 10 ore from the bag plus the 6 in the untagged chest at 8 makes 16. Wood stays
            // because its tag was removed.
            Assert.Contains("[message] Sent 16 items to their tagged chests", output);
            Assert.Contains("Bag:\n  . | . | Copper ore 3 | . | . | . | . | .\n  . | . | . | Wood 4 |", output);
            Assert.Contains("lid open:\n  Copper ore 16 | . |", output);
            // The tag panel is closed again after the chest is reopened.
            Assert.DoesNotContain("[Weapons]", output.Substring(output.LastIndexOf("> screen")));
        }

        /// <summary>
        /// Builds a bare ItemData. When a prefab id is given, an inactive GameObject with that name
        /// becomes the drop prefab. It is queued for destruction right away, which in Unity happens
        /// only after the current frame, so the cases can still use its name.
        /// </summary>
        static ItemDrop.ItemData It(string name, ItemDrop.ItemData.ItemType type, string prefab = null, float food = 0f)
        {
            GameObject go = null;
            if (prefab != null)
            {
                go = new GameObject(prefab);
                go.SetActive(false);
                Object.Destroy(go);
            }
            return new ItemDrop.ItemData
            {
                m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_food = food },
                m_dropPrefab = go,
            };
        }

        [Fact]
        public void CategoryReadsPrefabIdsThenTypesThenNameListsInOrder()
        {
            var M = ItemDrop.ItemData.ItemType.Material;
            // The cases set the precedence. The prefab id wins over type (a Misc BombSiegeFire is
            // Ammo), yet "Uncooked" alone does not make food (SwordUncooked is Materials). Type
            // wins over name (a Misc $item_hide is Misc). A Consumable with food is Food, and one
            // without is Meads. Among names, earlier lists win: amber_seed is Valuables,
            // trollhide_bone is Hides and bone_iron is Creature. Mixed case still matches
            // ($Item_Copper_Wood is Metals), and $item_resin falls through to Materials.
            var cases = new (ItemDrop.ItemData it, string tag)[]
            {
                (It("$item_saddle", M, "Beastkeeper_Saddle"), "Tools"),
                (It("$item_x", ItemDrop.ItemData.ItemType.Misc, "BombSiegeFire"), "Ammo"),
                (It("$item_x", M, "CatapultRock"), "Ammo"),
                (It("$item_x", M, "MeadBaseTasty"), "Meads"),
                (It("$item_x", M, "BarleyWineBase"), "Meads"),
                (It("$item_x", M, "FeastBlack_Material"), "Food"),
                (It("$item_x", M, "SpiceForest"), "Food"),
                (It("$item_x", M, "BarleyFlour"), "Food"),
                (It("$item_bone", M, "WolfMeatUncooked"), "Food"),
                (It("$item_bone", M, "SwordUncooked"), "Materials"),
                (It("$item_bone", M, "MoldSword"), "Materials"),
                (It("$item_bone", M, "OrbFire"), "Materials"),
                (It("$item_x", ItemDrop.ItemData.ItemType.Attach_Atgeir), "Weapons"),
                (It("$item_x", ItemDrop.ItemData.ItemType.AmmoNonEquipable), "Ammo"),
                (It("$item_x", ItemDrop.ItemData.ItemType.Trinket), "Armor"),
                (It("$item_x", ItemDrop.ItemData.ItemType.Torch), "Tools"),
                (It("$item_x", ItemDrop.ItemData.ItemType.Trophy), "Trophies"),
                (It("$item_x", ItemDrop.ItemData.ItemType.Fish), "Fish"),
                (It("$item_x", ItemDrop.ItemData.ItemType.Consumable, food: 10f), "Food"),
                (It("$item_x", ItemDrop.ItemData.ItemType.Consumable), "Meads"),
                (It("$item_hide", ItemDrop.ItemData.ItemType.Misc), "Misc"),
                (It("$item_amber_seed", M), "Valuables"),
                (It("$item_pinecone", M), "Seeds"),
                (It("$item_fish_raw", M), "Fish"),
                (It("$item_trollhide_bone", M), "Hides"),
                (It("$item_chicken_feather", M), "Meat"),
                (It("$item_blackcore", M), "Creature"),
                (It("$item_bone_iron", M), "Creature"),
                (It("$item_mushroom_ore", M), "Crops"),
                (It("$item_ironscrap", M), "Ores"),
                (It("$Item_Copper_Wood", M), "Metals"),
                (It("$item_roundlog_stone", M), "Wood"),
                (It("$item_obsidian", M), "Stone"),
                (It("$item_resin", M), "Materials"),
            };
            // The item name is added to both sides so that a failure shows which case went wrong.
            foreach (var (it, tag) in cases)
                Assert.Equal(tag + " " + it.m_shared.m_name, Tags.Category(it) + " " + it.m_shared.m_name);
        }

        [Fact]
        public void FillRoutesIntoChestsHoldingSomeFirstAndLeavesTaggedChestsAlone()
        {
            // Sorted by x, c[0] is empty, c[1] has Ore 1, c[2] has Wood 5 and Ore 4, and c[3] has
            // Stone 2. Bag Wood 10 at (3,1) is Alt-locked and Ore 3 is on the hotbar.
            Run("item ore \"Copper ore\" Material", "item wood Wood Material", "item stone Stone Material",
                "bag ore 10 at 1 1", "bag ore 3 at 2 0", "bag wood 10 at 3 1",
                "chest at 5 0 0", "chest at 6 0 0", "put ore 1", "chest at 7 0 0", "put wood 5", "put ore 4",
                "chest at 8 0 0", "put stone 2", "key Tab", "hold Alt", "slot bag 3 1", "release Alt");
            var p = Player.m_localPlayer;
            var c = Object.FindObjectsOfType<Container>().OrderBy(x => x.transform.position.x).ToArray();
            Tags.Toggle(c[0], "Ores");
            Tags.Toggle(c[1], "Ores");
            Tags.Toggle(c[3], "Wood");
            Tags.Toggle(c[3], "Ammo");
            Tags.Toggle(c[3], "Stone");
            Tags.Toggle(c[3], "Stone");
            // Tags live in the chest's ZDO as one comma-joined string. Wood was added before Ammo
            // yet the string reads "Ammo,Wood", and Stone, toggled twice, is gone.
            Assert.Equal("Ammo,Wood", Chests.View(c[3]).GetZDO().GetString("Hoardkeeper_tags", ""));

            // These calls bypass Run, so their messages are caught by swapping Console.Out. The
            // finally block restores the writer even if a call throws.
            var old = System.Console.Out;
            var said = new System.IO.StringWriter();
            System.Console.SetOut(said);
            try
            {
                Tags.Fill(p, Chests.Near(p, 50f));
                Tags.Fill(p, Chests.Near(p, 50f), c[0]);
            }
            finally
            {
                System.Console.SetOut(old);
            }
            string output = said + Run("show");
            // All ore goes to c[1], the Ores chest that already held some, rather than the empty
            // c[0]: 10 from the bag plus 4 from c[2] onto its 1 gives 15. c[2]'s Wood 5 goes to
            // c[3], so 10 + 4 + 5 = 19.
            Assert.Contains("[message] Sent 19 items to their tagged chests", output);
            // With c[0] passed as well, the ore already in c[1], which is also tagged Ores, is not
            // moved, and so nothing is sent.
            Assert.Contains("[message] Nothing to send", output);
            Assert.Contains("Bag:\n  . | . | Copper ore 3 | . | . | . | . | .\n  . | . | . | Wood 10 |", output);
            Assert.Contains("at (5.00, 0.00, 0.00), lid shut:\n  . | . | . | . | .\n", output);
            Assert.Contains("at (6.00, 0.00, 0.00), lid shut:\n  Copper ore 15 | . |", output);
            Assert.Contains("at (7.00, 0.00, 0.00), lid shut:\n  . | . | . | . | .\n", output);
            // c[3] keeps its Stone 2 although its Stone tag was removed.
            Assert.Contains("at (8.00, 0.00, 0.00), lid shut:\n  Stone 2 | Wood 5 | . |", output);
        }
    }
}

/*
 * Sets up the mod's settings, patches and hotkeys. Awake binds every setting to the BepInEx config
 * file and then applies all Harmony patches found in this assembly. After that, Update runs once
 * per frame. While a live local player exists, it ticks auto-sort, then checks the hotkeys in a
 * fixed order. It does nothing with the hotkeys while a text field or menu has focus. At most one
 * action fires per frame, because each matched key returns straight away.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Hoardkeeper
{
    [HarmonyPatch]
    [BepInPlugin("dalvolin.Hoardkeeper", "Hoardkeeper", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// AcceptableValueRange clamps values that fall outside the range, so chest reach stays
        /// between 5 and 50 metres whatever the file holds.
        /// </summary>
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<int> MaxChests;
        internal static ConfigEntry<KeyboardShortcut> StackKey, RestockKey, SortKey, StorageKey;
        internal static ConfigEntry<Vector2> ButtonsOffset;
        internal static ConfigEntry<float> StorageHeight, StorageWidth, ScrollSpeed;
        internal static ConfigEntry<SortOrder> Order;
        internal static ConfigEntry<bool> AutoSortOpen, AutoSortPickup, GatherFromBag;
        internal static BepInEx.Logging.ManualLogSource Log;

        internal enum SortOrder { Type, NameAZ, NameZA, Quality, Weight, Amount, Value }

        void Awake()
        {
            Log = Logger;

            Range = Config.Bind("General", "ChestRange", 50f, new ConfigDescription(
                "How far (metres) Storage, Stack and Restock reach for chests.", new AcceptableValueRange<float>(5f, 50f)));
            // Caps how many chests Storage lists, from 4 to 60; the description says the nearest
            // are kept.
            MaxChests = Config.Bind("General", "MaxChests", 60, new ConfigDescription(
                "Most chests the Storage window shows (nearest first).", new AcceptableValueRange<int>(4, 60)));
            StorageKey = Config.Bind("Keys", "Storage", new KeyboardShortcut(KeyCode.F, KeyCode.LeftShift),
                "Opens (or closes) the Storage window with every chest around you.");
            StackKey = Config.Bind("Keys", "Stack", new KeyboardShortcut(KeyCode.Q, KeyCode.LeftShift),
                "Put your items into nearby chests that hold the same item.");
            RestockKey = Config.Bind("Keys", "Restock", new KeyboardShortcut(KeyCode.R, KeyCode.LeftShift),
                "Top up hotbar, ammo and locked slots from nearby chests.");
            SortKey = Config.Bind("Keys", "SortKey", new KeyboardShortcut(KeyCode.T),
                "With the inventory open: sorts the open chest, or your bag when no chest is open. With Shift: changes the sort order.");
            Order = Config.Bind("Sort", "Order", SortOrder.Type,
                "How Sort orders items: by Type (weapons, ammo, armor, tools, food, materials, trophies), Name A-Z / Z-A, Quality, Weight, Amount or Value.");
            AutoSortOpen = Config.Bind("Sort", "AutoSortOnOpen", false, "Sort your bag when you open the inventory, and a chest when you open it.");
            AutoSortPickup = Config.Bind("Sort", "AutoSortOnPickup", false, "Sort your bag after you pick something up.");
            GatherFromBag = Config.Bind("Storage", "GatherFromBag", false,
                "Gather also takes from your bag (never the hotbar, locked, favorite or worn items). Also a toggle in the window.");
            // A value of 0 here and in WindowWidth means the size is worked out from the screen
            // rather than fixed.
            StorageHeight = Config.Bind("Display", "WindowHeight", 0f,
                "Height of the Storage window. 0 = from the top of your bag down to near the bottom of the screen.");
            ScrollSpeed = Config.Bind("Display", "ScrollSpeed", 3000f, "How far the mouse wheel scrolls the Storage window.");
            StorageWidth = Config.Bind("Display", "WindowWidth", 0f,
                "Width of the Storage window. 0 = from the button column to near the right edge of the screen.");
            ButtonsOffset = Config.Bind("Display", "ButtonsOffset", new Vector2(8f, 0f),
                "Where the button column sits, from the top-right corner of your inventory.");

            // Patches run before Update first fires, and PatchAll picks up every [HarmonyPatch]
            // class in the assembly, including this one.
            new Harmony("dalvolin.Hoardkeeper").PatchAll(typeof(Plugin).Assembly);
        }

        void Update()
        {
            Player p = Player.m_localPlayer;
            // No player, or a dead one, means no auto-sort and no hotkeys this frame.
            if (p == null || p.IsDead()) return;
            // Auto-sort runs before the typing check, so it keeps working while chat or a text
            // field has focus.
            AutoSort.Tick(p);
            if (Typing()) return;

            // Checked in priority order: if one combination matches, the later ones are not tested
            // this frame.
            if (StorageKey.Value.IsDown()) { Storage.Toggle(); return; }
            if (StackKey.Value.IsDown()) { Actions.QuickStack(p); return; }
            if (RestockKey.Value.IsDown()) { Actions.Restock(p); return; }
            // Sorting only happens with the inventory open, since it acts on the open chest or the
            // bag.
            if (SortKey.Value.IsDown() && InventoryGui.IsVisible()) { Actions.SortHere(p); return; }
            // Reached only when the plain Sort shortcut did not report the press, so Shift with
            // the sort key cycles the order instead of sorting.
            if (InventoryGui.IsVisible() && Input.GetKeyDown(SortKey.Value.MainKey) &&
                (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
                Actions.NextOrder();
        }

        /// <summary>
        /// True when keystrokes belong to chat, the console, a text prompt, the game menu or a
        /// field in the Storage window, so hotkeys must not fire.
        /// </summary>
        internal static bool Typing()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return true;
            return Storage.Typing();
        }

        /// <summary>
        /// Shows a centred on-screen message, and does nothing if the HUD does not exist yet.
        /// </summary>
        internal static void Say(string msg)
        {
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, msg, 0, null, false, true);
        }
    }
}

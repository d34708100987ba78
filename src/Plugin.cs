/*
 * Loads the add-on: binds every setting to the BepInEx config file, applies every Harmony patch in
 * the assembly, and removes those patches again when the plugin is destroyed. Each setting is a
 * static entry, and the rest of the code reads its Value at the moment it acts, so a changed
 * setting applies to the next action. Server rules are bound through Rule, which marks them
 * admin-only for Jotunn. Awake must bind all entries before it patches, because the patched game
 * methods read these entries as soon as they run. Every change to any entry adds one to
 * SettingsVersion.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Utils;
using UnityEngine;
using HarmonyLib;

namespace TidyInventory
{
    /// <summary>
    /// Id is both the BepInEx plugin GUID and the Harmony instance id, so UnpatchSelf finds exactly
    /// the patches made here.
    /// </summary>
    [BepInPlugin(Id, "Tidy Inventory", "1.1.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Id = "local.valheim.tidyinventory";
        /// <summary>
        /// Assigned first in Awake; the other static members use it, so it is null until the plugin
        /// has loaded.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// The eight entries from here to SortFill are bound through Rule, so a server running the
        /// mod can override them.
        /// </summary>
        internal static ConfigEntry<bool> EnableSort;
        internal static ConfigEntry<bool> EnableStoreAll;
        internal static ConfigEntry<bool> EnableFavorites;
        internal static ConfigEntry<bool> MergeStacks;
        internal static ConfigEntry<bool> AutoSortChests;
        internal static ConfigEntry<bool> AutoSortBackpack;
        /// <summary>
        /// Read again for every sort, inside each SortKey, so a change applies on the next sort.
        /// </summary>
        internal static ConfigEntry<SortOrder> SortBy;
        /// <summary>
        /// Only Columns changes the fill; any other value fills by rows.
        /// </summary>
        internal static ConfigEntry<FillOrder> SortFill;

        // Sorts the backpack while the inventory is open.
        internal static ConfigEntry<BepInEx.Configuration.KeyboardShortcut> SortBackpackKey;
        // Sorts the open chest.
        internal static ConfigEntry<BepInEx.Configuration.KeyboardShortcut> SortChestKey;
        // Puts into the open chest what it already holds; the game's Place stacks.
        internal static ConfigEntry<BepInEx.Configuration.KeyboardShortcut> QuickStackKey;
        // Everything in the backpack goes into the open chest.
        internal static ConfigEntry<BepInEx.Configuration.KeyboardShortcut> StoreAllKey;

        // Held with a right-click to lock or unlock a backpack slot.
        internal static ConfigEntry<KeyCode> FavoriteKey;

        // Controller shortcuts, used while the modifier is held.
        internal static ConfigEntry<bool> GamepadShortcuts;
        /// <summary>
        /// The pad entries are only bound and stored here, so this file gives them no meaning
        /// beyond their descriptions.
        /// </summary>
        internal static ConfigEntry<PadButton> PadModifier;
        internal static ConfigEntry<PadButton> PadSort;
        internal static ConfigEntry<PadButton> PadStoreAll;
        internal static ConfigEntry<PadButton> PadFavorite;

        internal static ConfigEntry<bool> ShowStoreAll;
        internal static ConfigEntry<bool> ShowQuickStack;
        internal static ConfigEntry<bool> ShowSortChest;
        internal static ConfigEntry<bool> ShowSortBackpack;

        /// <summary>
        /// Offsets default to Vector2.zero, which leaves each button at its unmoved position.
        /// </summary>
        internal static ConfigEntry<Vector2> StoreAllOffset;
        internal static ConfigEntry<Vector2> QuickStackOffset;
        internal static ConfigEntry<Vector2> SortChestOffset;
        internal static ConfigEntry<Vector2> SortBackpackOffset;
        /// <summary>
        /// BepInEx keeps this entry inside the AcceptableValueRange of 0.5 to 2 and clamps values
        /// outside it.
        /// </summary>
        internal static ConfigEntry<float> ButtonScale;

        internal static ConfigEntry<string> StoreAllLabel;
        internal static ConfigEntry<string> QuickStackLabel;
        internal static ConfigEntry<string> SortLabel;
        internal static ConfigEntry<string> SortBackpackLabel;

        /// <summary>
        /// Kept so OnDestroy can undo exactly the patches made in Awake.
        /// </summary>
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;

            // Section names begin with a number so the groups appear in that order in the config
            // file.
            EnableSort = Rule("1 - Rules (server)", "EnableSort", true, "Allow sorting the backpack and chests.");
            EnableStoreAll = Rule("1 - Rules (server)", "EnableStoreAll", true, "Allow the Store all button and shortcuts.");
            EnableFavorites = Rule("1 - Rules (server)", "EnableFavorites", true,
                "Allow locking backpack slots, which sorting and depositing then leave alone."
                + " Off also ignores slots already locked.");
            SortBy = Rule("1 - Rules (server)", "SortBy", SortOrder.Kind,
                "What sorting orders items by first: Kind (gear, food, materials...), Name, Weight (heaviest first) or Value (most valuable first)."
                + " Ties go by name, then quality, then stack size.");
            SortFill = Rule("1 - Rules (server)", "SortFill", FillOrder.Rows,
                "Fill sorted items row by row from the top, or column by column from the left.");
            MergeStacks = Rule("1 - Rules (server)", "MergeStacks", true, "Top up part-filled stacks of the same item when sorting.");
            AutoSortChests = Rule("1 - Rules (server)", "AutoSortChests", false, "Sort a chest every time it is opened.");
            AutoSortBackpack = Rule("1 - Rules (server)", "AutoSortBackpack", false, "Sort the backpack every time the inventory is opened.");

            // Every keyboard hotkey defaults to an empty shortcut, so none is bound until the
            // player sets one; only FavoriteKey has a default key.
            var empty = BepInEx.Configuration.KeyboardShortcut.Empty;
            SortBackpackKey = Config.Bind("2 - Hotkeys", "SortBackpack", empty,
                "Sorts the backpack while the inventory is open.");
            SortChestKey = Config.Bind("2 - Hotkeys", "SortChest", empty, "Sorts the open chest.");
            QuickStackKey = Config.Bind("2 - Hotkeys", "QuickStack", empty,
                "Puts into the open chest what it already holds (the game's Place stacks).");
            StoreAllKey = Config.Bind("2 - Hotkeys", "StoreAll", empty,
                "Puts everything from the backpack into the open chest.");
            FavoriteKey = Config.Bind("2 - Hotkeys", "FavoriteHoldKey", KeyCode.LeftAlt,
                "Hold this and right-click a backpack slot to lock or unlock it."
                + " A locked slot is left alone by sorting and depositing, also when it is empty.");

            GamepadShortcuts = Config.Bind("3 - Gamepad", "GamepadShortcuts", true,
                "Turns the gamepad shortcuts on or off.");
            PadModifier = Config.Bind("3 - Gamepad", "Modifier", PadButton.RightTrigger,
                "Hold this for the shortcuts below. None means the buttons work on their own.");
            PadSort = Config.Bind("3 - Gamepad", "Sort", PadButton.RightStick, "With the modifier: sorts the grid the cursor is in.");
            PadStoreAll = Config.Bind("3 - Gamepad", "StoreAll", PadButton.LeftStick,
                "With the modifier: stores everything in the open chest.");
            PadFavorite = Config.Bind("3 - Gamepad", "Favorite", PadButton.X,
                "With the modifier: locks or unlocks the selected backpack slot.");

            ShowStoreAll = Config.Bind("4 - Buttons", "ShowStoreAll", true, "Show the Store All button in the chest window.");
            ShowQuickStack = Config.Bind("4 - Buttons", "ShowQuickStack", true,
                "Show the Quick Stack button beside the chest window.");
            ShowSortChest = Config.Bind("4 - Buttons", "ShowSortChest", true, "Show the Sort button beside the chest window.");
            ShowSortBackpack = Config.Bind("4 - Buttons", "ShowSortBackpack", true,
                "Show the small Sort button beside the backpack.");

            StoreAllOffset = Config.Bind("4 - Buttons", "StoreAllOffset", Vector2.zero, "Moves the button, in UI pixels (x right, y up).");
            QuickStackOffset = Config.Bind("4 - Buttons", "QuickStackOffset", Vector2.zero, "Moves the button, in UI pixels (x right, y up).");
            SortChestOffset = Config.Bind("4 - Buttons", "SortChestOffset", Vector2.zero, "Moves the button, in UI pixels (x right, y up).");
            SortBackpackOffset = Config.Bind("4 - Buttons", "SortBackpackOffset", Vector2.zero, "Moves the button, in UI pixels (x right, y up).");
            ButtonScale = Config.Bind("4 - Buttons", "ButtonScale", 1f, new ConfigDescription(
                "Size of the added buttons.", new AcceptableValueRange<float>(0.5f, 2f)));

            StoreAllLabel = Config.Bind("4 - Buttons", "StoreAllLabel", "",
                "Text on the button. Empty uses the built-in text in your language.");
            QuickStackLabel = Config.Bind("4 - Buttons", "QuickStackLabel", "",
                "Text on the button instead of its picture. Empty shows the picture.");
            SortLabel = Config.Bind("4 - Buttons", "SortLabel", "",
                "Text on the button instead of its picture. Empty shows the picture.");
            SortBackpackLabel = Config.Bind("4 - Buttons", "SortBackpackLabel", "",
                "Text on the button instead of its picture. Empty shows the picture.");

            // Fires for any entry in this config file, rules and cosmetic settings alike, so the
            // counter grows on every change of any kind.
            Config.SettingChanged += (sender, args) => SettingsVersion++;

            // Patching comes after all the Bind calls, because patched methods such as
            // FindEmptySlot read entries like EnableFavorites and would hit a null entry if they
            // ran earlier.
            harmony = new Harmony(Id);
            harmony.PatchAll(typeof(Plugin).Assembly);
            // Rebuild runs only when the game's inventory window already exists at load time;
            // otherwise nothing is built here.
            if (InventoryGui.instance != null) Interface.Rebuild(InventoryGui.instance);

            Logger.LogInfo("Sorting, quick stacking, storing and slot locking are ready.");
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that stopped before harmony was assigned; only
            // patches under this plugin's Id are removed.
            harmony?.UnpatchSelf();
            // Teardown runs even when there was no Harmony instance to unpatch.
            Interface.Teardown();
        }

        // A rule a server may set; on a server with this mod, the server's value applies.
        private ConfigEntry<T> Rule<T>(string section, string key, T value, string description)
            => Config.Bind(section, key, value, new ConfigDescription(
                description + " On a server with this mod, the server's value applies.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

        /// <summary>
        /// Starts at zero, only ever grows, and is never reset in this code.
        /// </summary>
        internal static int SettingsVersion;
    }
}

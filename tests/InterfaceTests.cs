/*
 * Checks the buttons, hotkeys, gamepad shortcuts, slot locks and automatic sorting that the mod
 * adds to the inventory screen, with a fresh World for each test. Each test fills the backpack and
 * chest through World.Put, acts through button clicks, Host.Run commands or Host.Frame, and then
 * compares the World.Cells layout or the buttons' labels, tooltips, positions and visibility.
 * Settings are changed by assigning Plugin entries directly, and a frame runs before anything is
 * checked.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace TidyInventory.Tests
{
    public class InterfaceTests
    {
        /// <summary>
        /// Includes inactive buttons, so hidden ones are still found; Single fails if the name is
        /// missing or duplicated.
        /// </summary>
        private static Button Added(World world, string name)
            => world.Gui.GetComponentsInChildren<Button>(true).Single(b => b.name == "TidyInventory_" + name);

        private static string Label(Button button) => button.transform.Find("Text").GetComponent<TMP_Text>().text;

        /// <summary>
        /// Only active Images are counted, so false means no visible icon graphic on the button or
        /// below it.
        /// </summary>
        private static bool Icon(Button button) => button.GetComponentsInChildren<Image>(false).Length > 0;

        [Fact]
        public void ClickingEachAddedButtonRunsItsAction()
        {
            using World world = new World();
            Inventory bag = world.Backpack, chest = world.Chest;
            World.Put(bag, 0, 0, "Wood", 5);
            World.Put(bag, 1, 0, "Stone", 5);
            World.Put(chest, 0, 0, "Wood", 5);
            World.Put(chest, 1, 0, "Resin", 5);
            world.Gui.Show(world.Host.Chest);
            // Both items are Material, so the sort falls to name order: Stone before Wood.
            Added(world, "SortBackpack").onClick.Invoke();
            Assert.Equal("0,0:Stone5 1,0:Wood5", World.Cells(bag));
            Added(world, "SortChest").onClick.Invoke();
            Assert.Equal("0,0:Resin5 1,0:Wood5", World.Cells(chest));
            // Only the wood moves, because the chest already holds wood; the stone has no match
            // and stays.
            Added(world, "QuickStack").onClick.Invoke();
            Assert.Equal("0,0:Stone5", World.Cells(bag));
            // The chest is expected in name order afterwards, with the quick-stacked wood at 10,
            // rather than with the stone dropped into the first free cell.
            Added(world, "StoreAll").onClick.Invoke();
            Assert.Equal("0,0:Resin5 1,0:Stone5 2,0:Wood10", World.Cells(chest));
        }

        [Fact]
        public void EachRefreshLaysOutTheButtonsFromTheSettings()
        {
            using World world = new World();
            world.Gui.Show(world.Host.Chest);
            world.Host.Frame();
            Button store = Added(world, "StoreAll"), quick = Added(world, "QuickStack"), sort = Added(world, "SortChest"), pack = Added(world, "SortBackpack");
            // Store All carries a text label and no icon, and the game's Take All button keeps its
            // own text.
            Assert.Equal(("Store All", false, "Take all"), (Label(store), Icon(store), Label(world.Gui.m_takeAllButton)));
            // Quick Stack shows an icon with an empty label, and its name moves into the tooltip.
            Assert.Equal(("", true, "Quick Stack"), (Label(quick), Icon(quick), quick.GetComponent<UITooltip>().m_text));
            Vector3 top = quick.transform.localPosition;
            // The sort button sits 50 below Quick Stack, which sits 128 to the right of Store All.
            Assert.Equal(top.y - 50, sort.transform.localPosition.y);
            Assert.Equal(store.transform.localPosition.x + 128, top.x);
            Assert.True(pack.gameObject.activeSelf);

            Plugin.ShowQuickStack.Value = false;
            Plugin.StoreAllOffset.Value = new Vector2(10, 5);
            Plugin.ButtonScale.Value = 1.5f;
            Plugin.SortLabel.Value = "Go";
            world.Host.Frame();
            Assert.False(quick.gameObject.activeSelf);
            // With Quick Stack hidden, the sort button moves up into its place.
            Assert.Equal(top, sort.transform.localPosition);
            // The default position (440, -250) plus the offset (10, 5) gives (450, -245).
            Assert.Equal(new Vector3(450, -245), store.transform.localPosition);
            Assert.Equal(1.5f, pack.transform.localScale.x);
            // A custom label replaces the icon and clears the tooltip.
            Assert.Equal(("Go", false, ""), (Label(sort), Icon(sort), sort.GetComponent<UITooltip>().m_text));

            // Turning off sorting hides both sort buttons.
            Plugin.EnableSort.Value = Plugin.EnableStoreAll.Value = false;
            world.Host.Frame();
            Assert.False(sort.gameObject.activeSelf || pack.gameObject.activeSelf || store.gameObject.activeSelf);
        }

        [Fact]
        public void LabelsFollowTheLanguageAndTheGamepad()
        {
            using World world = new World();
            Localization.instance.SetLanguage("Spanish");
            ZInput.GamepadActive = true;
            world.Gui.Show(world.Host.Chest);
            world.Host.Frame();
            // With the gamepad active, the shortcut hints are appended: to the label where there
            // is text, and to the tooltip for the icon-only sort button.
            Assert.Equal("Depositar Todo [RT][LS]", Label(Added(world, "StoreAll")));
            Assert.Equal("Ordenar [RT][RS]", Added(world, "SortChest").GetComponent<UITooltip>().m_text);
            Assert.Equal("Tomar todo", Label(world.Gui.m_takeAllButton));
        }

        [Fact]
        public void HotkeysFromTheSettingsFileActOnTheFrameTheyGoDown()
        {
            using World world = new World(settings: "[2 - Hotkeys]\nSortBackpack = S + LeftControl\nStoreAll = V\n");
            Inventory bag = world.Backpack;
            World.Put(bag, 0, 0, "Wood", 5);
            World.Put(bag, 1, 0, "Stone", 5);
            // S without Control does nothing, and V does nothing while no chest is open.
            world.Run("inventory", "press S", "press V");
            Assert.Equal("0,0:Wood5 1,0:Stone5", World.Cells(bag));
            // With the console visible, the hotkey is ignored even with the right keys held.
            Console.m_visible = true;
            world.Run("press S LeftControl");
            Assert.Equal("0,0:Wood5 1,0:Stone5", World.Cells(bag));
            Console.m_visible = false;
            world.Run("press S LeftControl");
            Assert.Equal("0,0:Stone5 1,0:Wood5", World.Cells(bag));
            // Once a chest is open, V stores the whole backpack.
            world.Run("open", "press V");
            Assert.Empty(bag.GetAllItems());
        }

        [Fact]
        public void GamepadShortcutsSortStoreAndLockWhileTheGamesButtonsStayQuiet()
        {
            using World world = new World();
            Inventory bag = world.Backpack, chest = world.Chest;
            World.Put(chest, 0, 0, "Wood", 5);
            World.Put(chest, 1, 0, "Resin", 5);
            World.Put(bag, 0, 0, "Wood", 5);
            World.Put(bag, 1, 0, "Stone", 5);
            ItemDrop.ItemData sword = World.Put(bag, 2, 0, "Sword", 1, ItemType.OneHandedWeapon, 1);
            // RT with RS plus Y sorts only the chest, and the backpack keeps all three items.
            world.Run("open", "pad JoyRTrigger JoyRStick JoyButtonY");
            Assert.Equal("0,0:Resin5 1,0:Wood5", World.Cells(chest));
            Assert.Equal(3, bag.GetAllItems().Count);

            // With the cursor in the backpack, the same shortcut plus A sorts the backpack
            // instead: the weapon kind ranks ahead of Material, so the sword goes first. A's usual
            // pick-up is suppressed, so nothing is being dragged.
            world.Run("cursor 0 0", "pad JoyRTrigger JoyRStick JoyButtonA");
            Assert.Equal("0,0:Sword1 1,0:Stone5 2,0:Wood5", World.Cells(bag));
            Assert.Null(world.Gui.GetDragItem());
            // RT plus X locks the slot under the cursor without X's usual equip.
            world.Run("pad JoyRTrigger JoyButtonX");
            Assert.True(Favorites.IsSlot(0, 0));
            Assert.False(sword.m_equipped);

            // Store All leaves the locked slot's sword behind.
            world.Run("pad JoyRTrigger JoyLStick");
            Assert.Equal("0,0:Sword1", World.Cells(bag));
            // Without RT, X keeps the game's own behaviour.
            world.Run("pad JoyButtonX");
            Assert.True(sword.m_equipped);
        }

        [Fact]
        public void AltRightClickLocksASlotInsteadOfTheGamesRightClick()
        {
            using World world = new World(visibleRows: 3);
            ItemDrop.ItemData sword = World.Put(world.Backpack, 0, 0, "Sword", 1, ItemType.OneHandedWeapon, 1);
            // Alt+right-click toggles the lock and does not equip the sword; a plain right-click
            // does.
            world.Run("inventory", "rightclick 0 0 LeftAlt");
            Assert.True(Favorites.IsSlot(0, 0));
            Assert.False(sword.m_equipped);
            world.Run("rightclick 0 0 LeftAlt");
            Assert.False(Favorites.IsSlot(0, 0));
            world.Run("rightclick 0 0");
            Assert.True(sword.m_equipped);
            // Neither the click on the hidden row 3 nor the Alt+right-click made while the sword
            // is being dragged locks a slot.
            world.Run("rightclick 0 3 LeftAlt", "cursor 0 0", "pad JoyButtonA", "rightclick 1 0 LeftAlt");
            Assert.Equal(sword, world.Gui.GetDragItem());
            Assert.Empty(Favorites.Slots());
        }

        [Fact]
        public void LockedSlotsAreMarkedAndTheirItemsTooltipsSaySo()
        {
            using World world = new World();
            ItemDrop.ItemData inBag = World.Put(world.Backpack, 1, 0, "Wood", 5);
            ItemDrop.ItemData inChest = World.Put(world.Chest, 1, 0, "Wood", 5);
            // Slot 1,0 is locked in both grids' coordinates, but only the backpack item should be
            // marked.
            Favorites.ToggleSlot(1, 0);
            world.Run("inventory");
            // Looks the mark up again on each call, so every check sees the element's current
            // state.
            Transform mark() => world.Gui.m_playerGrid.GetComponentsInChildren<InventoryElement>(true)
                .Single(e => e.Position.x == 1 && e.Position.y == 0).transform.Find("TidyInventoryMark");
            Assert.True(mark().gameObject.activeSelf);
            Assert.Equal(0.65f, mark().GetComponent<Image>().color.g);
            string Tip(ItemDrop.ItemData item, bool crafting) => ItemDrop.ItemData.GetTooltip(item, 1, crafting, 0, -1, false);
            // The lock note is added to the ordinary tooltip of a backpack item, but not to the
            // crafting tooltip or to a chest item in the same cell.
            Assert.EndsWith("Locked slot: stays here</color>", Tip(inBag, false));
            Assert.DoesNotContain("Locked", Tip(inBag, true));
            Assert.DoesNotContain("Locked", Tip(inChest, false));
            Localization.instance.SetLanguage("Spanish");
            Assert.Contains("Casilla bloqueada", Tip(inBag, false));

            // Turning locks off hides the mark and the tooltip note on the next frame; after they
            // are turned back on, the second toggle unlocks the slot, so the mark stays hidden.
            Plugin.EnableFavorites.Value = false;
            world.Run("frame 1");
            Assert.False(mark().gameObject.activeSelf);
            Assert.DoesNotContain("Casilla", Tip(inBag, false));
            Plugin.EnableFavorites.Value = true;
            Favorites.ToggleSlot(1, 0);
            world.Run("frame 1");
            Assert.False(mark().gameObject.activeSelf);
        }

        [Fact]
        public void AutomaticSortingSortsOncePerOpeningAndWaitsForTheChest()
        {
            using World world = new World();
            Plugin.AutoSortBackpack.Value = Plugin.AutoSortChests.Value = true;
            Inventory bag = world.Backpack, chest = world.Chest;
            ItemDrop.ItemData wood = World.Put(bag, 0, 0, "Wood", 5);
            World.Put(bag, 1, 0, "Stone", 5);
            World.Put(chest, 0, 0, "Wood", 5);
            World.Put(chest, 1, 0, "Resin", 5);
            // Without ownership of the chest, only the backpack is sorted on opening.
            world.Host.Chest.m_owner = false;
            world.Run("open");
            Assert.Equal("0,0:Stone5 1,0:Wood5", World.Cells(bag));
            Assert.Equal("0,0:Wood5 1,0:Resin5", World.Cells(chest));
            world.Host.Chest.m_owner = true;
            // Moving the wood out of order checks that the backpack is not sorted again within the
            // same opening.
            wood.m_gridPos = new Vector2i(5, 0);
            // Gaining ownership lets the pending chest sort run on the next frame.
            world.Run("frame 1");
            Assert.Equal("0,0:Resin5 1,0:Wood5", World.Cells(chest));
            Assert.Equal("0,0:Stone5 5,0:Wood5", World.Cells(bag));
            chest.GetAllItems()[0].m_gridPos = new Vector2i(3, 3);
            // Closing and reopening starts a new opening, so both inventories sort again.
            world.Run("close", "open");
            Assert.Equal("0,0:Stone5 1,0:Wood5", World.Cells(bag));
            Assert.Equal("0,0:Resin5 1,0:Wood5", World.Cells(chest));
        }
    }
}

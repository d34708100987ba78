/*
 * Runs the mod's sort, store, quick-stack and take-all actions, and game inventory calls whose
 * answers are expected to follow the mod's rules, each against a fresh World. Items are laid out
 * with World.Put and read back through World.Cells, a string of x,y:NameCount entries for the
 * filled cells. Locked slots come from Favorites.ToggleSlot and settings from the Plugin config
 * values, both set before the action runs. Each World sits in a using declaration, so it is
 * disposed as its test method ends.
 */
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace TidyInventory.Tests
{
    public class ActionTests
    {
        [Fact]
        public void SortBackpackMergesOrdersAndLeavesHeldSlots()
        {
            using World world = new World();
            Inventory bag = world.Backpack;
            World.Put(bag, 0, 0, "Wood", 30);
            World.Put(bag, 1, 0, "Stone", 5);
            World.Put(bag, 2, 0, "Wood", 40);
            World.Put(bag, 3, 0, "Wood", 10).m_quality = 2;
            World.Put(bag, 5, 2, "Sword", 1, ItemType.OneHandedWeapon, 1);
            World.Put(bag, 7, 3, "Axe", 1, ItemType.Tool, 1).m_equipped = true;
            world.Host.Player.m_equipQueue.Add(World.Put(bag, 6, 3, "Helmet", 1, ItemType.Helmet, 1));
            // Locking 1,0 keeps the Stone in that cell through the sort.
            Favorites.ToggleSlot(1, 0);
            Actions.SortBackpack();
            // Wood 30 and 40 merge to 70, written as a full 50 and a 20, while the quality-2
            // Wood10 stays its own stack; the equipped Axe and the queued Helmet keep 7,3 and 6,3,
            // and the Sword goes ahead of everything in 0,0.
            Assert.Equal("0,0:Sword1 1,0:Stone5 2,0:Wood10 3,0:Wood50 4,0:Wood20 6,3:Helmet1 7,3:Axe1", World.Cells(bag));
        }

        [Theory]
        [InlineData(SortOrder.Kind, FillOrder.Rows, "0,0:Pick1 1,0:Bread1 2,0:Coin1")]
        [InlineData(SortOrder.Name, FillOrder.Columns, "0,0:Bread1 0,1:Coin1 0,2:Pick1")]
        [InlineData(SortOrder.Weight, FillOrder.Rows, "0,0:Coin1 1,0:Pick1 2,0:Bread1")]
        [InlineData(SortOrder.Value, FillOrder.Rows, "0,0:Bread1 1,0:Pick1 2,0:Coin1")]
        public void SortByAndSortFillChooseTheOrder(SortOrder by, FillOrder fill, string expected)
        {
            using World world = new World();
            Plugin.SortBy.Value = by;
            Plugin.SortFill.Value = fill;
            Inventory bag = world.Backpack;
            // The three items start in the last row, so each case must move all of them into row 0
            // or column 0.
            ItemDrop.ItemData.SharedData coin = World.Put(bag, 7, 3, "Coin", 1, ItemType.Misc).m_shared;
            ItemDrop.ItemData.SharedData bread = World.Put(bag, 6, 3, "Bread", 1, ItemType.Consumable).m_shared;
            ItemDrop.ItemData.SharedData pick = World.Put(bag, 5, 3, "Pick", 1, ItemType.Tool).m_shared;
            (coin.m_weight, coin.m_value, bread.m_weight, bread.m_value, pick.m_weight, pick.m_value) = (3, 1, 1, 20, 2, 5);
            Actions.SortBackpack();
            Assert.Equal(expected, World.Cells(bag));
        }

        [Fact]
        public void SortChestOrdersTheWholeOpenChestOnly()
        {
            using World world = new World();
            World.Put(world.Chest, 5, 3, "Wood", 20);
            World.Put(world.Chest, 0, 0, "Wood", 40);
            World.Put(world.Chest, 1, 0, "Stone", 5);
            Favorites.ToggleSlot(0, 0);
            Actions.SortChest();
            // With no chest shown on screen, SortChest leaves the chest as it is.
            Assert.Equal("0,0:Wood40 1,0:Stone5 5,3:Wood20", World.Cells(world.Chest));
            world.Gui.Show(world.Host.Chest);
            Actions.SortChest();
            // The lock on 0,0 does not pin the chest's Wood40: it merges with Wood20 into 60,
            // written as 50 plus 10.
            Assert.Equal("0,0:Stone5 1,0:Wood50 2,0:Wood10", World.Cells(world.Chest));
        }

        [Fact]
        public void RulesOffLeaveEverythingInPlace()
        {
            using World world = new World();
            world.Gui.Show(world.Host.Chest);
            World.Put(world.Backpack, 1, 0, "Wood", 5);
            World.Put(world.Chest, 1, 0, "Wood", 5);
            // The chained assignment turns both switches off, so none of the three actions moves
            // the Wood5 out of 1,0.
            Plugin.EnableSort.Value = Plugin.EnableStoreAll.Value = false;
            Actions.SortBackpack();
            Actions.SortChest();
            Actions.StoreAll();
            Assert.Equal("1,0:Wood5", World.Cells(world.Backpack));
            Assert.Equal("1,0:Wood5", World.Cells(world.Chest));
        }

        [Fact]
        public void StoreAllMovesWhatFitsSkipsHeldAndQuestItemsTellsAndSorts()
        {
            using World world = new World();
            // A 2-by-1 chest whose two cells are filled below, so only topping up Wood45 and
            // Stone48 can take items.
            world.Host.Chest.m_inventory = new Inventory(2, 1);
            Inventory bag = world.Backpack, chest = world.Chest;
            World.Put(chest, 0, 0, "Wood", 45);
            World.Put(chest, 1, 0, "Stone", 48);
            World.Put(bag, 0, 0, "Stone", 5);
            World.Put(bag, 1, 0, "Wood", 30);
            World.Put(bag, 2, 0, "Wood", 1).m_shared.m_questItem = true;
            World.Put(bag, 3, 0, "Wood", 2);
            World.Put(bag, 4, 0, "Wood", 3).m_equipped = true;
            Favorites.ToggleSlot(3, 0);
            world.Gui.Show(world.Host.Chest);
            string told = World.Output(Actions.StoreAll);
            // Seven is 2 Stone taking 48 to 50 plus 5 Wood taking 45 to 50; the Wood comes from
            // the plain Wood30, not the quest item, the locked 3,0 or the equipped stack.
            Assert.Equal("[Center] Items stacked: 7", told.Trim());
            Assert.Equal("0,0:Stone3 1,0:Wood25 2,0:Wood1 3,0:Wood2 4,0:Wood3", World.Cells(bag));
            Assert.Equal("0,0:Stone50 1,0:Wood50", World.Cells(chest));
            // Both chest stacks are full now, so a second call moves nothing and says so.
            Assert.Equal("[Center] Nothing to stack", World.Output(Actions.StoreAll).Trim());
        }

        [Fact]
        public void QuickStackAndTheGamesPlaceStacksMoveOnlyWhatTheChestHolds()
        {
            using World world = new World();
            Inventory bag = world.Backpack, chest = world.Chest;
            World.Put(chest, 0, 0, "Wood", 10);
            World.Put(bag, 0, 0, "Wood", 20);
            World.Put(bag, 1, 0, "Stone", 5);
            world.Gui.Show(world.Host.Chest);
            Actions.QuickStackOpenChest();
            Assert.Equal("1,0:Stone5", World.Cells(bag));
            // Wood20 tops the chest's Wood10 up to 30; Stone, which the chest lacks, stays behind.
            Assert.Equal("0,0:Wood30", World.Cells(chest));

            World.Put(bag, 2, 0, "Wood", 4);
            Favorites.ToggleSlot(1, 0);
            World.Put(chest, 1, 0, "Stone", 1);
            // The game's StackAll moves just the Wood4; the Stone5 in the locked 1,0 stays
            // although the chest now holds Stone.
            Assert.Equal(4, chest.StackAll(bag, false));
            Assert.Equal(1f, Game.instance.m_playerStats[PlayerStatType.PlaceStacks]);
            Assert.Equal("1,0:Stone5", World.Cells(bag));
        }

        [Fact]
        public void TakeAllTopsUpThenPlacesGearHighAndTheRestLowAroundLockedSlots()
        {
            using World world = new World();
            Inventory bag = world.Backpack, chest = world.Chest;
            World.Put(bag, 0, 0, "Wood", 45);
            World.Put(chest, 0, 0, "Wood", 10);
            World.Put(chest, 1, 0, "Sword", 1, ItemType.OneHandedWeapon, 1);
            World.Put(chest, 2, 0, "Stone", 5);
            Favorites.ToggleSlot(1, 0);
            Favorites.ToggleSlot(0, 3);
            bag.MoveAll(chest);
            // Five Wood top 45 up to 50; the Sword takes the first free top-row cell past the
            // locked 1,0, and the leftover Wood5 and Stone5 fill the bottom row past the locked
            // 0,3.
            Assert.Equal("0,0:Wood50 2,0:Sword1 1,3:Wood5 2,3:Stone5", World.Cells(bag));
            Assert.Empty(chest.GetAllItems());

            chest.MoveAll(bag);
            Assert.Empty(bag.GetAllItems());
        }

        [Fact]
        public void BackpackRoomCountsOnlyUnlockedSlotsWhileOtherInventoriesKeepTheGamesAnswers()
        {
            using World world = new World();
            Inventory bag = world.Backpack, chest = world.Chest;
            for (int slot = 0; slot < 29; slot++) World.Put(bag, slot % 8, slot / 8, "Rock" + slot, 1, ItemType.Misc, 1);
            World.Put(bag, 5, 3, "Wood", 45);
            Favorites.ToggleSlot(7, 3);
            // The 29 rocks fill rows 0 to 2 and 0,3 to 4,3, Wood sits at 5,3, so of the 32 cells
            // only 6,3 and the locked 7,3 are empty, and only 6,3 counts.
            Assert.Equal(1, bag.GetEmptySlots());
            Assert.True(bag.CanAddItem(World.Put(new Inventory(1, 1), 0, 0, "Wood", 55), -1));
            // 55 fits as 5 onto Wood45 plus a full 50 in 6,3; 56 needs a cell that is left only
            // locked.
            Assert.False(bag.CanAddItem(World.Put(new Inventory(1, 1), 0, 0, "Wood", 56), -1));
            Assert.True(bag.AddItem(World.Put(new Inventory(1, 1), 0, 0, "Axe", 1, ItemType.Tool, 1)));
            Assert.Null(bag.GetItemAt(7, 3));
            Assert.False(bag.HaveEmptySlot());
            Assert.Equal(-1, bag.FindEmptySlot(true).x);

            World.Put(chest, 0, 0, "Stone", 1);
            Assert.Equal(23, chest.GetEmptySlots());
            // The chest keeps the game's counts: 24 cells less the Stone gives 23, and 1,0 is the
            // first empty one.
            Assert.Equal(new Vector2i(1, 0), chest.FindEmptySlot(false));
        }

        [Fact]
        public void VisibleRowsReportedByEquipmentAndQuickSlotsBoundEveryJob()
        {
            using World world = new World(visibleRows: 1);
            Inventory bag = world.Backpack, chest = world.Chest;
            World.Put(bag, 0, 3, "Wood", 5);
            World.Put(bag, 3, 0, "Stone", 5);
            // With one row visible only row 0 counts: 8 cells less the Stone gives 7.
            Assert.Equal(7, bag.GetEmptySlots());
            Actions.SortBackpack();
            // Stone moves to 0,0 while the Wood in the hidden row stays at 0,3.
            Assert.Equal("0,0:Stone5 0,3:Wood5", World.Cells(bag));

            for (int x = 1; x < 7; x++) World.Put(bag, x, 0, "Rock" + x, 1, ItemType.Misc, 1);
            Favorites.ToggleSlot(7, 0);
            World.Put(chest, 0, 0, "Resin", 5);
            bag.MoveAll(chest);
            // Row 0 is full apart from the locked 7,0, and the hidden rows take nothing, so the
            // Resin stays in the chest.
            Assert.Equal("0,0:Resin5", World.Cells(chest));
            Assert.False(bag.HaveEmptySlot());
        }

        [Fact]
        public void LockedSlotsLiveInTheCharacterAndCountAsFreeWithTheRuleOff()
        {
            using World world = new World();
            Player first = world.Host.Player;
            Favorites.ToggleSlot(2, 1);
            Favorites.ToggleSlot(0, 0);
            // The locked cells are kept as x,y pairs joined by semicolons, 0,0 ahead of 2,1 though
            // 2,1 was locked first.
            Assert.Equal("0,0;2,1", first.m_customData["TidyInventory.slots"]);

            Player second = new GameObject("Other", typeof(Player)).GetComponent<Player>();
            second.m_customData = new System.Collections.Generic.Dictionary<string, string>(first.m_customData);
            Player.m_localPlayer = second;
            Assert.True(Favorites.IsSlot(2, 1));
            Favorites.ToggleSlot(2, 1);
            // The second player holds its own copy of the dictionary, so unlocking 2,1 there
            // leaves the first player's lock in place.
            Assert.False(Favorites.IsSlot(2, 1));
            Player.m_localPlayer = first;
            Assert.True(Favorites.IsSlot(2, 1));

            World.Put(first.GetInventory(), 3, 3, "Wood", 5);
            Assert.Equal(29, first.GetInventory().GetEmptySlots());
            Plugin.EnableFavorites.Value = false;
            // 32 cells less the Wood give 31; with the rule on, the two locked cells drop that to
            // 29.
            Assert.Equal(31, first.GetInventory().GetEmptySlots());
            Actions.SortBackpack();
            // With the rule off the lock on 0,0 no longer holds, and the sort moves the Wood
            // there.
            Assert.Equal("0,0:Wood5", World.Cells(first.GetInventory()));
        }
    }
}

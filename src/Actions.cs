/*
 * Carries out the add-on's actions on the game's inventories and patches the game's Inventory so
 * the backpack respects locked slots and its visible rows. Every action first calls Busy, which
 * also invokes the game's drag setup, and then gathers the movable items with ItemsIn, leaving out
 * held slots (locked slots and worn gear) and any row past BackpackRows. Sort merges part stacks,
 * orders the items with TidyRules and writes new grid positions; Deposit moves items one at a time
 * through Move; TakeAll places chest items directly into free backpack slots. Every change ends
 * with the game's private Changed, called by reflection. The Harmony patches send the game's
 * take-all and Place stacks here and make empty-slot checks on the backpack count only visible,
 * unlocked slots.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TidyInventory
{
    internal static class Actions
    {
        /// <summary>
        /// Inventory.Changed is private, so it is fetched once by reflection and called through the
        /// Changed helper below.
        /// </summary>
        private static readonly MethodInfo InventoryChanged =
            AccessTools.Method(typeof(Inventory), "Changed");
        /// <summary>
        /// Busy invokes this with a null item, a null inventory and an amount of 1 before any
        /// action rearranges slots.
        /// </summary>
        private static readonly MethodInfo CancelDrag =
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        /// <summary>
        /// Reads the GUI's private field for the chest being shown; callers treat null as no chest
        /// open.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        /// <summary>
        /// Looked up in the BepInEx Chainloader by this GUID; when no plugin with that GUID is
        /// loaded, the full backpack height is used.
        /// </summary>
        private const string EquipmentSlotsPlugin = "modauthor.mods.equipmentandquickslots";
        /// <summary>
        /// Set on the first call whether or not the lookup succeeds, so the Chainloader search
        /// happens only once per session.
        /// </summary>
        private static bool lookedForEquipmentSlots;
        private static MethodInfo equipmentSlotsVisibleRows;
        /// <summary>
        /// Always passes two false arguments to the game's Changed.
        /// </summary>
        private static void Changed(Inventory inventory) => InventoryChanged.Invoke(inventory, new object[] { false, false });

        internal static Container OpenContainer()
        {
            InventoryGui gui = InventoryGui.instance;
            return gui != null ? CurrentContainer(gui) : null;
        }

        // How many rows of the backpack are rows of items: the rows Equipment and Quick
        // Slots has hidden cannot take items at all, so sorting uses fewer grid cells.
        internal static int BackpackRows(Inventory inventory)
        {
            // Worked example: a backpack 6 rows high with the other plugin reporting 4 visible
            // rows gives 4. A report of 0, a negative number or a non-int leaves all 6 rows.
            int rows = inventory.GetHeight();
            if (!lookedForEquipmentSlots)
            {
                lookedForEquipmentSlots = true;
                BepInEx.PluginInfo other;
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(EquipmentSlotsPlugin, out other) && other.Instance != null)
                    equipmentSlotsVisibleRows = other.Instance.GetType().Assembly
                        .GetType("EquipmentAndQuickSlots.API")?
                        .GetMethod("GetVisibleRows", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            }

            if (equipmentSlotsVisibleRows != null)
                try
                {
                    if (equipmentSlotsVisibleRows.Invoke(null, null) is int visible && visible > 0)
                        rows = Math.Min(rows, visible);
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning("Could not ask Equipment and Quick Slots for its rows: " + error.Message);
                    // After one failure the method is dropped, so later calls use the full height
                    // without calling the other plugin again.
                    equipmentSlotsVisibleRows = null;
                }

            return rows;
        }

        // Slots the player has locked.
        private static ICollection<int> FavoriteSlots()
        {
            // With the rule off, a fresh empty set is returned, so slots that are already locked
            // count as free everywhere this method is used.
            if (!Plugin.EnableFavorites.Value) return new HashSet<int>();
            return Favorites.Slots();
        }

        // Locked slots and slots that hold worn gear or gear on its way to being worn;
        // sorting leaves them alone.
        private static HashSet<int> HeldSlots(Player player)
        {
            // The favorites are copied into a new set, so adding worn gear here never changes the
            // locked-slot collection itself.
            HashSet<int> held = new HashSet<int>(FavoriteSlots());
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_equipped || player.IsEquipActionQueued(item))
                    held.Add(TidyRules.Slot(item.m_gridPos.x, item.m_gridPos.y));
            return held;
        }

        // Items in the given rows of an inventory; null also takes the held slots.
        private static List<ItemDrop.ItemData> ItemsIn(Inventory inventory, int firstRow, int endRow, ICollection<int> held)
        {
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                Vector2i p = item.m_gridPos;
                if (p.x < 0 || p.x >= inventory.GetWidth() || p.y < firstRow || p.y >= endRow) continue;
                if (held != null && held.Contains(TidyRules.Slot(p.x, p.y))) continue;
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Returns true when there is no local player, the player is teleporting, or the inventory
        /// window is missing. Otherwise it invokes the drag setup before returning false, so a
        /// caller that stops afterwards (SortChest with no chest open, say) has still run it.
        /// </summary>
        private static bool Busy(out Player player)
        {
            player = Player.m_localPlayer;
            if (player == null || player.IsTeleporting() || InventoryGui.instance == null) return true;
            CancelDrag.Invoke(InventoryGui.instance, new object[] { null, null, 1 });
            return false;
        }

        // The backpack sorts from the top row down and keeps anything to the right and
        // below its own rows, where Equipment and Quick Slots puts its equipment.

        internal static void SortBackpack()
        {
            if (!Plugin.EnableSort.Value || Busy(out Player player)) return;
            Inventory inventory = player.GetInventory();
            // Held slots are left out of both the items and the target slots, so locked and worn
            // items keep their places while everything else flows around them.
            Sort(inventory, 0, BackpackRows(inventory), HeldSlots(player));
        }

        internal static void SortChest()
        {
            if (!Plugin.EnableSort.Value || Busy(out _)) return;
            Container container = OpenContainer();
            if (container == null) return;
            Inventory inventory = container.GetInventory();
            // A null held set means every chest item moves, because locking applies only to
            // backpack slots.
            Sort(inventory, 0, inventory.GetHeight(), null);
        }

        private static void Sort(Inventory inventory, int firstRow, int endRow, HashSet<int> held)
        {
            List<ItemDrop.ItemData> items = ItemsIn(inventory, firstRow, endRow, held);
            List<int> slots = TidyRules.OpenSlots(inventory.GetWidth(), firstRow, endRow, held, Plugin.SortFill.Value == FillOrder.Columns);
            // With no items, or more items than OpenSlots returned, the inventory is left
            // untouched; merging can only reduce the count, so once past this check every item has
            // a slot.
            if (items.Count == 0 || items.Count > slots.Count) return;

            // Top up part-filled stacks first, so the merge brings half stacks together.
            Dictionary<string, List<ItemDrop.ItemData>> groups = new Dictionary<string, List<ItemDrop.ItemData>>();
            foreach (ItemDrop.ItemData item in items)
            {
                // Items with custom data are never merged, so no per-item data is lost when a
                // stack disappears.
                if (!Plugin.MergeStacks.Value || item.m_shared.m_maxStackSize <= 1) continue;
                if (item.m_customData != null && item.m_customData.Count > 0) continue;
                // Only items equal in name, quality, world level and variant merge. For example,
                // two quality-2 stacks of the same name stay apart from a quality-1 stack.
                string key = item.m_shared.m_name + "|" + item.m_quality + "|" + item.m_worldLevel + "|" + item.m_variant;
                if (!groups.TryGetValue(key, out List<ItemDrop.ItemData> group)) groups[key] = group = new List<ItemDrop.ItemData>();
                group.Add(item);
            }
            foreach (List<ItemDrop.ItemData> group in groups.Values)
            {
                if (group.Count < 2) continue;
                List<int> stacks = new List<int>();
                bool cheated = false;
                // If any stack in the group is flagged cheated, every stack left after the merge
                // carries the flag.
                foreach (ItemDrop.ItemData item in group) { stacks.Add(item.m_stack); cheated |= item.m_cheated; }
                List<int> merged = TidyRules.MergeStacks(stacks, group[0].m_shared.m_maxStackSize);
                for (int i = 0; i < group.Count; i++)
                {
                    // MergeStacks may return fewer sizes than the group has items: the first items
                    // take those sizes and the rest are removed from both the inventory and the
                    // list. For example, a group of three with two returned sizes loses its third
                    // item.
                    if (i < merged.Count)
                    {
                        group[i].m_stack = merged[i];
                        if (cheated) group[i].m_cheated = true;
                    }
                    else
                    {
                        inventory.RemoveItem(group[i]);
                        items.Remove(group[i]);
                    }
                }
            }

            List<SortKey> keyed = new List<SortKey>();
            // The original index goes along as the last argument to Compare, since List.Sort is
            // not stable and equal keys could otherwise swap places between sorts.
            for (int i = 0; i < items.Count; i++) keyed.Add(new SortKey(items[i], i));
            keyed.Sort((a, b) => TidyRules.Compare(a.First, a.Name, a.Item.m_quality, a.Item.m_stack, a.Order,
                b.First, b.Name, b.Item.m_quality, b.Item.m_stack, b.Order));
            for (int i = 0; i < keyed.Count; i++)
                keyed[i].Item.m_gridPos = new Vector2i(TidyRules.SlotX(slots[i]), TidyRules.SlotY(slots[i]));

            Changed(inventory);
        }

        // What one item sorts by. The localized name is looked up once per item.
        private sealed class SortKey
        {
            internal readonly ItemDrop.ItemData Item;
            internal readonly int Order;
            internal readonly double First;
            internal readonly string Name;

            internal SortKey(ItemDrop.ItemData item, int order)
            {
                Item = item;
                Order = order;
                switch (Plugin.SortBy.Value)
                {
                    case SortOrder.Name: First = 0; break;
                    // Negated so the ascending compare puts heavier items first. For example,
                    // weight 10 becomes -10 and sorts ahead of weight 2, which becomes -2.
                    case SortOrder.Weight: First = -item.m_shared.m_weight; break;
                    case SortOrder.Value: First = -item.m_shared.m_value; break;
                    // Kind and any other SortBy value rank by item type through KindRank on the
                    // enum's name.
                    default: First = TidyRules.KindRank(item.m_shared.m_itemType.ToString()); break;
                }
                // When Localization has no instance yet, the raw name token is used instead.
                Name = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            }
        }

        // Store all into the open chest.
        internal static void StoreAll()
        {
            if (!Plugin.EnableStoreAll.Value || Busy(out Player player)) return;
            Container container = OpenContainer();
            if (container == null) return;
            int moved = Deposit(player, container.GetInventory(), false);
            Report(player, moved);
            // The move effect plays only when at least one item moved.
            if (moved > 0) InventoryGui.instance.m_moveItemEffects.Create(InventoryGui.instance.transform.position, Quaternion.identity, null, 1f);
        }

        /// <summary>
        /// There is no EnableStoreAll check here; Busy runs inside QuickStack, after the chest
        /// lookup.
        /// </summary>
        internal static void QuickStackOpenChest()
        {
            Container container = OpenContainer();
            if (container != null && QuickStack(container.GetInventory(), true) > 0)
                InventoryGui.instance.m_moveItemEffects.Create(InventoryGui.instance.transform.position, Quaternion.identity, null, 1f);
        }

        // Moves backpack items the target already has somewhere to go. With message set,
        // tells the player how many items moved.
        internal static int QuickStack(Inventory target, bool message)
        {
            if (Busy(out Player player)) return 0;
            int moved = Deposit(player, target, true);
            if (message) Report(player, moved);
            return moved;
        }

        private static void Report(Player player, int moved)
        {
            // With items moved, the count follows the message token; otherwise a separate message
            // is shown.
            player.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
        }

        private static int Deposit(Player player, Inventory target, bool onlyMatching)
        {
            Inventory backpack = player.GetInventory();
            // Refusing the backpack as its own target keeps items from being removed and re-added
            // in the same inventory.
            if (target == null || target == backpack) return 0;

            List<ItemDrop.ItemData> items = ItemsIn(backpack, 0, BackpackRows(backpack), HeldSlots(player));
            // Items move in TidyRules.Slot order, so when the target fills up, the items that go
            // are the ones earliest in that order.
            items.Sort((a, b) => TidyRules.Slot(a.m_gridPos.x, a.m_gridPos.y).CompareTo(TidyRules.Slot(b.m_gridPos.x, b.m_gridPos.y)));

            int moved = 0;
            foreach (ItemDrop.ItemData item in items)
            {
                if (item.m_shared.m_questItem) continue;
                // Matching is by name only, so a stack of a different quality still goes in if the
                // target holds any item of that name.
                if (onlyMatching && !target.ContainsItemByName(item.m_shared.m_name)) continue;
                moved += Move(backpack, target, item);
            }

            if (moved > 0)
            {
                Changed(target);
                Changed(backpack);
                Container container = OpenContainer();
                // The target is re-sorted only when it is the chest currently open and sorting is
                // allowed; Place stacks can pass other inventories, and those stay as they are.
                if (Plugin.EnableSort.Value && container != null && container.GetInventory() == target)
                    Sort(target, 0, target.GetHeight(), null);
            }
            return moved;
        }

        // Moves the whole item if it fits, otherwise what fits into stacks already in the target.
        private static int Move(Inventory source, Inventory target, ItemDrop.ItemData item)
        {
            int total = item.m_stack;
            // An amount of -1 is passed to CanAddItem; when the whole item fits, it moves as one
            // object and the full stack size is returned.
            if (target.CanAddItem(item, -1))
            {
                if (!target.AddItem(item)) return 0;
                source.RemoveItem(item);
                return total;
            }

            // An item that does not stack moves whole or not at all.
            if (item.m_shared.m_maxStackSize <= 1) return 0;
            int space = target.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
            int take = Math.Min(total, space);
            if (take <= 0) return 0;

            ItemDrop.ItemData chunk = item.Clone();
            chunk.m_stack = take;
            // When AddItem refuses the chunk, the part it took is the taken amount minus what
            // remains in the chunk. For example, a stack of 30 with 20 space makes a chunk of 20;
            // if 5 are left over, 15 moved and the backpack keeps 15.
            int moved = target.AddItem(chunk) ? take : take - chunk.m_stack;
            if (moved <= 0) return 0;

            item.m_stack -= moved;
            if (item.m_stack <= 0) source.RemoveItem(item);
            return moved;
        }

        // Take all into the backpack in place of the game's MoveAll, keeping off locked
        // slots. Stacks top up the ones already in the backpack first, so what fits into
        // those does not need a slot of its own.
        private static void TakeAll(Inventory backpack, Inventory chest)
        {
            // Locked slots start as used and every occupied slot is added too, including slots
            // outside the visible rows, so no item lands on top of another.
            int backpackRows = BackpackRows(backpack), width = backpack.GetWidth();
            // Every occupied slot is taken, and locked slots stay empty.
            HashSet<int> used = new HashSet<int>(FavoriteSlots());
            List<ItemDrop.ItemData> inBackpack = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in backpack.GetAllItems())
            {
                Vector2i p = item.m_gridPos;
                used.Add(TidyRules.Slot(p.x, p.y));
                inBackpack.Add(item);
            }

            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(chest.GetAllItems());
            items.Sort((a, b) => TidyRules.Slot(a.m_gridPos.x, a.m_gridPos.y).CompareTo(TidyRules.Slot(b.m_gridPos.x, b.m_gridPos.y)));

            foreach (ItemDrop.ItemData item in items)
            {
                int max = item.m_shared.m_maxStackSize;
                // Only stackable items without custom data top up backpack stacks with the same
                // name, quality and world level.
                if (max > 1 && (item.m_customData == null || item.m_customData.Count == 0))
                    foreach (ItemDrop.ItemData target in inBackpack)
                    {
                        if (item.m_stack <= 0) break;
                        if (target.m_stack >= max || target.m_shared.m_name != item.m_shared.m_name ||
                            target.m_quality != item.m_quality || target.m_worldLevel != item.m_worldLevel) continue;
                        int take = Math.Min(max - target.m_stack, item.m_stack);
                        target.m_stack += take;
                        item.m_stack -= take;
                        // If the chest stack was flagged cheated, the backpack stack it fed gets
                        // the flag too.
                        if (item.m_cheated) target.m_cheated = true;
                    }

                // A stack fully absorbed by top-ups is removed from the chest and needs no slot.
                if (item.m_stack <= 0) { chest.RemoveItem(item); continue; }

                // Gear fills from the top row down, everything else from the bottom row up.
                ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
                bool large = item.IsWeapon() || type == ItemDrop.ItemData.ItemType.Tool || type == ItemDrop.ItemData.ItemType.Shield ||
                    type == ItemDrop.ItemData.ItemType.Utility || type == ItemDrop.ItemData.ItemType.Misc || type == ItemDrop.ItemData.ItemType.Trinket;
                int slot = -1;
                for (int r = 0; r < backpackRows && slot < 0; r++)
                {
                    // With 4 visible rows, a sword checks row 0 first and a stack of wood checks
                    // row 3 first; both check each row from the left.
                    int row = large ? r : backpackRows - 1 - r;
                    for (int c = 0; c < width; c++)
                        if (!used.Contains(TidyRules.Slot(c, row))) { slot = TidyRules.Slot(c, row); break; }
                }
                // When no visible slot is free, the item stays in the chest, possibly smaller
                // after topping up.
                if (slot < 0) continue;

                chest.RemoveItem(item);
                item.m_gridPos = new Vector2i(TidyRules.SlotX(slot), TidyRules.SlotY(slot));
                // The item is added straight to the item list with its chosen position, so the
                // game's own slot search never runs; the Changed calls at the end make the change
                // known.
                backpack.GetAllItems().Add(item);
                used.Add(slot);
                // Added to the candidates so later chest items of the same kind top it up.
                inBackpack.Add(item);
            }

            Changed(backpack);
            Changed(chest);
        }

        // The backpack reports room only in its visible rows, and empty locked slots
        // count as taken.

        private static bool IsBackpack(Inventory inventory)
        {
            Player player = Player.m_localPlayer;
            return player != null && inventory == player.GetInventory();
        }

        private static int FreeBackpackSlots(Inventory backpack)
        {
            int rows = BackpackRows(backpack), width = backpack.GetWidth();
            // Worked example: 8 wide and 4 visible rows gives 32; 30 items in view and one empty
            // locked slot leave 1. Items in hidden rows do not count, and the result is never
            // below 0.
            int free = rows * width;
            foreach (ItemDrop.ItemData item in backpack.GetAllItems())
                if (item.m_gridPos.y >= 0 && item.m_gridPos.y < rows && item.m_gridPos.x >= 0 && item.m_gridPos.x < width)
                    free--;
            // An empty locked slot counts as taken too.
            foreach (int slot in FavoriteSlots())
            {
                int x = TidyRules.SlotX(slot), y = TidyRules.SlotY(slot);
                if (x >= 0 && x < width && y >= 0 && y < rows && backpack.GetItemAt(x, y) == null) free--;
            }
            return Math.Max(0, free);
        }

        // Taking all from a chest into the backpack.
        [HarmonyPatch(typeof(Inventory), "MoveAll")]
        private static class TakeAllPatch
        {
            private static bool Prefix(Inventory __instance, Inventory fromInventory)
            {
                Player player = Player.m_localPlayer;
                // Only a take-all into the local player's backpack is taken over; every other
                // MoveAll runs the game's own method.
                if (player == null || fromInventory == null || __instance != player.GetInventory()) return true;
                TakeAll(__instance, fromInventory);
                // Returning false skips the game's MoveAll entirely.
                return false;
            }
        }

        // New items in the backpack skip locked slots and the hidden rows; other
        // inventories are filled from the top.
        [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
        private static class FindSlotPatch
        {
            private static bool Prefix(Inventory __instance, ref bool topFirst, ref Vector2i __result)
            {
                if (!IsBackpack(__instance))
                {
                    // For any inventory other than the backpack, the search is forced to start at
                    // the top while a player exists, and the game's own method then runs.
                    if (Player.m_localPlayer != null) topFirst = true;
                    return true;
                }

                int rows = BackpackRows(__instance), width = __instance.GetWidth();
                ICollection<int> locked = FavoriteSlots();
                // Stays (-1, -1) when every visible unlocked slot is filled; the game's method
                // never runs for the backpack.
                __result = new Vector2i(-1, -1);
                for (int r = 0; r < rows; r++)
                {
                    int row = topFirst ? r : rows - 1 - r;
                    for (int c = 0; c < width; c++)
                        if (!locked.Contains(TidyRules.Slot(c, row)) && __instance.GetItemAt(c, row) == null)
                        {
                            __result = new Vector2i(c, row);
                            return false;
                        }
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "GetEmptySlots")]
        private static class EmptySlotsPatch
        {
            /// <summary>
            /// Runs after other postfixes, so this visible, unlocked count is the one the caller
            /// finally gets.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Inventory __instance, ref int __result)
            {
                if (IsBackpack(__instance)) __result = FreeBackpackSlots(__instance);
            }
        }

        [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
        private static class HaveSlotPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Inventory __instance, ref bool __result)
            {
                if (IsBackpack(__instance)) __result = FreeBackpackSlots(__instance) > 0;
            }
        }

        [HarmonyPatch(typeof(Inventory), "CanAddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
        private static class CanAddPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
            {
                if (item == null || !IsBackpack(__instance)) return;
                if (stack <= 0) stack = item.m_stack;
                // Room is the free space in existing stacks plus a full stack per free slot. For
                // example, with a maximum of 50, 10 free in stacks and 1 free slot, a stack of 60
                // fits and 61 does not. A stack of 0 or less means the item's whole stack.
                __result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                    + FreeBackpackSlots(__instance) * item.m_shared.m_maxStackSize >= stack;
            }
        }

        // The game's Place stacks from the backpack goes through QuickStack.
        [HarmonyPatch(typeof(Inventory), "StackAll")]
        private static class PlaceStacksPatch
        {
            private static bool Prefix(Inventory __instance, Inventory fromInventory, bool message, ref int __result)
            {
                Player player = Player.m_localPlayer;
                // Only Place stacks from the local backpack is taken over; any other source runs
                // the game's own method.
                if (player == null || fromInventory != player.GetInventory()) return true;
                __result = QuickStack(__instance, message);
                // The stat goes up once per call, even when Busy stops QuickStack and nothing
                // moves.
                Game.instance.IncrementPlayerStat(PlayerStatType.PlaceStacks, 1f);
                return false;
            }
        }
    }
}

/*
 * Adds Store All, Quick Stack and two Sort buttons to the inventory screen by cloning the game's
 * Take All button, and answers keyboard and gamepad shortcuts for the same actions in Actions.
 * Harmony patches drive it: Awake rebuilds the buttons, Show and Hide set or clear the
 * automatic-sorting flags, and the inventory's per-frame gamepad update refreshes the buttons,
 * runs any sort that is due and reads the shortcuts. Other patches let a held key or gamepad
 * combination lock a backpack slot through Favorites instead of acting on the item. They also
 * frame locked slots and add a note to the tooltips of their items.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TidyInventory
{
    internal static class Interface
    {
        /// <summary>
        /// Compares the selected language name exactly; any other language gets the English labels
        /// below.
        /// </summary>
        internal static bool Spanish => Localization.instance != null &&
            Localization.instance.GetSelectedLanguage() == "Spanish";
        private static string StoreAllText => Spanish ? "Depositar Todo" : "Store All";
        private static string QuickStackText => Spanish ? "Dep\u00f3sito r\u00e1pido" : "Quick Stack";
        private static string SortText => Spanish ? "Ordenar" : "Sort";

        /// <summary>A button of the gamepad under the configured name.</summary>
        private static string Pad(PadButton button) => TidyRules.PadName(button.ToString());

        /// <summary>True when the shortcuts answer the gamepad.</summary>
        private static bool PadActive => Plugin.GamepadShortcuts.Value && ZInput.IsGamepadActive();

        /// <summary>True when the modifier is held, or when none is set.</summary>
        private static bool PadModifierHeld
        {
            get
            {
                // With gamepad shortcuts off or no gamepad in use, nothing counts as held; an
                // unset modifier, an empty name, counts as held so the shortcut buttons then work
                // on their own.
                if (!PadActive) return false;
                string modifier = Pad(Plugin.PadModifier.Value);
                return modifier.Length == 0 || ZInput.GetButton(modifier);
            }
        }

        /// <summary>True when a button goes down this frame.</summary>
        private static bool PadDown(PadButton button)
            => Pad(button).Length > 0 && ZInput.GetButtonDown(Pad(button));

        /// <summary>
        /// Like PadDown, but true on every frame the button stays down, not just the first; an
        /// unset button is never held.
        /// </summary>
        private static bool PadHeld(PadButton button)
            => Pad(button).Length > 0 && ZInput.GetButton(Pad(button));

        /// <summary>True while the modifier and some shortcut button are held.</summary>
        private static bool PadShortcutHeld
            => PadModifierHeld && (PadHeld(Plugin.PadSort.Value) ||
                PadHeld(Plugin.PadStoreAll.Value) || PadHeld(Plugin.PadFavorite.Value));

        /// <summary>The short name the game shows for a button.</summary>
        private static string Glyph(PadButton button)
        {
            string name = Pad(button);
            if (name.Length == 0 || ZInput.instance == null) return "";

            // Falls back to the enum name when the game has no short bound-key string; an unset
            // button or a missing input system gives an empty glyph, so Hint then shows only the
            // other part.
            string glyph = ZInput.instance.GetBoundKeyString(name, shortString: true);
            return string.IsNullOrEmpty(glyph) ? button.ToString() : glyph;
        }

        /// <summary>The gamepad combination appended to a label, or nothing off the gamepad.</summary>
        private static string Hint(PadButton button)
            => PadActive && Pad(button).Length > 0 ? " " + Glyph(Plugin.PadModifier.Value) + Glyph(button) : "";

        /// <summary>A button the mod put next to the inventory.</summary>
        private sealed class AddedButton
        {
            internal RectTransform Rect;
            internal TMP_Text Label;
            internal Image Icon;
            internal UITooltip Tooltip;
            /// <summary>
            /// Home is filled in only for the backpack button; the chest buttons are placed from
            /// corner and columnTop instead.
            /// </summary>
            internal Vector3 Home;
            /// <summary>
            /// The cloned label's colour, reused to tint the icon so it matches the text look of
            /// the template.
            /// </summary>
            internal Color LabelColor;
        }

        /// <summary>
        /// Null until Build runs and again after Teardown; Place and Teardown skip null entries.
        /// </summary>
        private static AddedButton storeAll, quickStack, sortChest, sortBackpack;

        /// <summary>The stack-all button the mod hides.</summary>
        private static Transform placeStacks;

        /// <summary>The label of the Take All button.</summary>
        private static TMP_Text takeAllLabel;

        /// <summary>Where the buttons line up.</summary>
        private static Vector3 columnTop, corner;

        /// <summary>The settings in force, so the labels are set out when one changes.</summary>
        private static string shownState;

        /// <summary>The chest the automatic sorting already handled.</summary>
        private static Container seenContainer;
        /// <summary>
        /// chestSortDue is raised when a different chest is seen and held until this client owns
        /// it; backpackSortDue is raised on Show. Hide clears both so nothing sorts after the
        /// screen closes.
        /// </summary>
        private static bool chestSortDue, backpackSortDue;

        /// <summary>Builds the mod's buttons, once the live inventory is set up.</summary>
        internal static void Rebuild(InventoryGui gui)
        {
            try
            {
                // Tearing down first keeps a second Awake from leaving two sets of buttons; any
                // failure is logged rather than thrown into the game's Awake.
                Teardown();
                Build(gui);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not add the buttons: " + ex);
            }
        }

        private static void Build(InventoryGui gui)
        {
            Button takeAll = gui.m_takeAllButton;
            // Every button is cloned from Take All and placed relative to it, so without it
            // nothing is added.
            if (takeAll == null) return;

            RectTransform take = (RectTransform)takeAll.transform;
            float width = take.sizeDelta.x;

            // The hint object is passed so the label search skips the gamepad hint text nested in
            // the button.
            takeAllLabel = LabelOf(take, takeAll.GetComponent<UIGamePad>() != null
                ? takeAll.GetComponent<UIGamePad>().m_hint : null);

            corner = take.localPosition + new Vector3(CornerShift, 0);
            // Example: with a Take All width of 200, the column starts 100 + 6 + 22 = 128 units
            // right of corner and 84 below it.
            columnTop = corner + new Vector3(width / 2f + ColumnGap + IconAir, -ColumnDrop);

            // Store All keeps the template's text look; Quick Stack and Sort Chest become square
            // icon buttons.
            storeAll = Clone(takeAll, take.parent, "TidyInventory_StoreAll", Actions.StoreAll);
            quickStack = Clone(takeAll, take.parent, "TidyInventory_QuickStack", Actions.QuickStackOpenChest);
            sortChest = Clone(takeAll, take.parent, "TidyInventory_SortChest", Actions.SortChest);

            Square(quickStack, IconSize, QuickStackIcon());
            Square(sortChest, IconSize, SortIcon());

            // The game's Stack All button stays hidden until the mod's buttons are
            // torn down.
            if (gui.m_stackAllButton != null)
            {
                placeStacks = gui.m_stackAllButton.transform;
                placeStacks.localScale = Vector3.zero;
            }

            // This button is parented to the player panel, so its Home is in that panel's local
            // space: next to the weight display, or at the origin when there is no Weight child.
            sortBackpack = Clone(takeAll, gui.m_player, "TidyInventory_SortBackpack", Actions.SortBackpack);
            Square(sortBackpack, IconSize, SortIcon());
            Transform weight = gui.m_player.Find("Weight");
            sortBackpack.Home = weight != null
                ? weight.localPosition + new Vector3(BackpackGap, -BackpackDrop)
                : Vector3.zero;

            // A null shown state makes the next RefreshButtons place and label the new buttons at
            // once.
            shownState = null;
        }

        /// <summary>The side of the square icon buttons.</summary>
        private const float IconSize = 44f;

        /// <summary>The colour of the locked-slot note in tooltips.</summary>
        private const string SlotHex = "#4DA6FF";

        /// <summary>The icons, drawn once and reused.</summary>
        private static Sprite quickStackIcon, sortIcon;

        /// <summary>Makes a cloned button a square that shows the given icon.</summary>
        private static void Square(AddedButton button, float size, Sprite icon)
        {
            // Sizing with the current anchors keeps the cloned anchoring and changes only width
            // and height.
            button.Rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
            button.Rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
            if (icon == null) return;

            GameObject glyph = new GameObject("Icon", typeof(RectTransform));
            RectTransform rect = (RectTransform)glyph.transform;
            rect.SetParent(button.Rect, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            // At a size of 44 the icon is about 30 units wide, leaving a margin inside the button.
            rect.sizeDelta = Vector2.one * size * 0.68f;

            button.Icon = glyph.AddComponent<Image>();
            button.Icon.sprite = icon;
            button.Icon.color = button.LabelColor;
            // Not a raycast target, so clicks on the icon still reach the button underneath.
            button.Icon.raycastTarget = false;
        }

        /// <summary>The text of a button, outside its gamepad hint.</summary>
        private static TMP_Text LabelOf(Transform button, GameObject hint)
        {
            // A child named Text wins; otherwise the first text component, inactive ones included,
            // that is not inside the hint.
            Transform named = button.Find("Text");
            if (named != null && named.GetComponent<TMP_Text>() != null) return named.GetComponent<TMP_Text>();

            foreach (TMP_Text text in button.GetComponentsInChildren<TMP_Text>(true))
            {
                if (hint == null || !text.transform.IsChildOf(hint.transform)) return text;
            }
            return null;
        }

        private static AddedButton Clone(Button template, Transform parent, string name, Action onClick)
        {
            // The copy carries over the template's components and children, including its gamepad
            // hint and click listeners, which the steps below strip.
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, parent);
            go.name = name;

            // The copy drops the gamepad hint it inherited.
            GameObject hint = null;
            UIGamePad hintHost = go.GetComponent<UIGamePad>();
            if (hintHost != null)
            {
                // Only a hint inside the copy is taken; a reference that still points outside it,
                // such as at the template's own hint, is left alone so that object is not
                // destroyed.
                if (hintHost.m_hint != null && hintHost.m_hint.transform.IsChildOf(go.transform))
                    hint = hintHost.m_hint;
                UnityEngine.Object.Destroy(hintHost);
            }

            // The label is looked up while the hint still exists, so the hint's text is excluded;
            // SetActive(false) then hides the hint at once, because Destroy only takes effect at
            // the end of the frame.
            TMP_Text label = LabelOf(go.transform, hint);
            if (hint != null)
            {
                hint.SetActive(false);
                UnityEngine.Object.Destroy(hint);
            }

            UITooltip tip = go.GetComponent<UITooltip>();
            if (tip != null)
            {
                // Cleared here; the text is set when the button is placed.
                tip.m_text = "";
                tip.m_topic = "";
            }

            Button buttonComponent = go.GetComponent<Button>();
            // A fresh event drops the listeners copied from Take All, so a click runs only the
            // mod's action.
            buttonComponent.onClick = new Button.ButtonClickedEvent();
            buttonComponent.onClick.AddListener(() => onClick());

            if (label != null)
            {
                // Long labels shrink to fit.
                label.richText = true;
                label.enableAutoSizing = true;
                // The current size becomes the upper bound, so auto-sizing only shrinks the text,
                // down to 8.
                label.fontSizeMax = label.fontSize;
                label.fontSizeMin = 8;
            }

            return new AddedButton
            {
                Rect = (RectTransform)go.transform,
                Label = label,
                Tooltip = tip,
                LabelColor = label != null ? label.color : Color.white,
            };
        }

        /// <summary>Removes the buttons the mod put in.</summary>
        internal static void Teardown()
        {
            foreach (AddedButton button in new[] { storeAll, quickStack, sortChest, sortBackpack })
            {
                if (button != null && button.Rect != null)
                    UnityEngine.Object.Destroy(button.Rect.gameObject);
            }
            sortBackpack = sortChest = quickStack = storeAll = null;

            // Stack All gets its normal scale back, so the game's own button shows again once the
            // mod's buttons are gone.
            if (placeStacks != null) placeStacks.localScale = Vector3.one;
            placeStacks = null;

            // Removes the lock marks from the slots.
            if (InventoryGui.instance != null && InventoryGui.instance.m_playerGrid != null)
            {
                // Marks are found by name among all slots, inactive ones too, because MarkPatch
                // creates them only as slots become locked.
                foreach (InventoryElement element in InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>(true))
                {
                    Transform mark = element.transform.Find(MarkName);
                    if (mark != null) UnityEngine.Object.Destroy(mark.gameObject);
                }
            }

            shownState = null;
        }

        private static void Place(AddedButton button, bool show, Vector3 home, Vector2 offset, string name, string custom)
        {
            if (button == null || button.Rect == null) return;

            // Hidden buttons are still positioned and labelled, so they are already correct when
            // shown.
            button.Rect.gameObject.SetActive(show);
            button.Rect.localPosition = home + (Vector3)offset;
            button.Rect.localScale = Vector3.one * Plugin.ButtonScale.Value;

            // A custom label replaces the icon and is turned into text below.
            bool icon = button.Icon != null && string.IsNullOrEmpty(custom);
            // A button without an icon, such as Store All, always shows its text.
            if (button.Icon != null) button.Icon.gameObject.SetActive(icon);

            // The tooltip names the button while only its icon shows.
            if (button.Tooltip != null) button.Tooltip.m_text = icon ? name : "";

            if (button.Label == null) return;

            // Keeps the game's localization from putting back an old text.
            if (Localization.instance != null) Localization.instance.RemoveTextFromCache(button.Label);

            // Icon buttons get an empty label; the others show the custom label when set, else the
            // name with its gamepad hint.
            button.Label.text = icon ? "" : (string.IsNullOrEmpty(custom) ? name : custom);
        }

        /// <summary>The gap between Take All and the buttons, and between the buttons.</summary>
        private const float ColumnGap = 6f;

        /// <summary>Further room to the right of Take All.</summary>
        private const float IconAir = 22f;

        /// <summary>How far below Take All the column starts.</summary>
        private const float ColumnDrop = 84f;

        /// <summary>The offset to the right of the weight display.</summary>
        private const float BackpackGap = 1f;

        /// <summary>The offset below the weight display.</summary>
        private const float BackpackDrop = 59f;

        /// <summary>How far to the right of Take All the buttons go.</summary>
        private const float CornerShift = 440f;

        /// <summary>Re-reads the settings a few times a second, not every frame.</summary>
        private static int labelCountdown;

        /// <summary>
        /// Runs on every gamepad update of the inventory, but does its work only when the countdown
        /// has run out or the settings version differs from the last one shown. Show and Teardown
        /// clear shownState to force the next pass; with unchanged settings the buttons are re-laid
        /// every thirtieth call.
        /// </summary>
        private static void RefreshButtons()
        {
            // Labels follow the settings; visibility follows the live rules too.
            string state = Plugin.SettingsVersion.ToString();
            if (--labelCountdown > 0 && state == shownState) return;
            labelCountdown = 30;
            shownState = state;

            bool hasSort = Plugin.EnableSort.Value;
            // Stack All is hidden again on every pass that goes through, not only when the buttons
            // are built.
            if (placeStacks != null) placeStacks.localScale = Vector3.zero;

            // A Take All label still holding a $ token is localized once; afterwards it no longer
            // starts with $ and is left alone.
            if (takeAllLabel != null && Localization.instance != null && takeAllLabel.text != null &&
                takeAllLabel.text.StartsWith("$"))
            {
                takeAllLabel.text = Localization.instance.Localize(takeAllLabel.text);
            }

            // Store All sits at the corner itself, apart from the icon column.
            Place(storeAll, Plugin.EnableStoreAll.Value && Plugin.ShowStoreAll.Value,
                corner, Plugin.StoreAllOffset.Value, StoreAllText + Hint(Plugin.PadStoreAll.Value), Plugin.StoreAllLabel.Value);

            // Each shown button takes the next place in the column.
            int shown = 0;
            // A hidden button still gets a position but does not use up a slot. Example: with
            // Quick Stack hidden and Sort shown, Quick Stack is given slot 0 without advancing, so
            // Sort also lands at columnTop; with both shown, Sort takes slot 1, 44 + 6 = 50 units
            // lower.
            Vector3 NextSlot(bool visible)
            {
                int slot = visible ? shown++ : shown;
                return columnTop - new Vector3(0, slot * (IconSize + ColumnGap));
            }

            // Quick Stack does not depend on EnableSort; both Sort buttons need it.
            bool showQuick = Plugin.ShowQuickStack.Value;
            bool showSort = hasSort && Plugin.ShowSortChest.Value;
            Place(quickStack, showQuick,
                NextSlot(showQuick), Plugin.QuickStackOffset.Value, QuickStackText, Plugin.QuickStackLabel.Value);
            Place(sortChest, showSort,
                NextSlot(showSort), Plugin.SortChestOffset.Value, SortText + Hint(Plugin.PadSort.Value), Plugin.SortLabel.Value);

            Place(sortBackpack, hasSort && Plugin.ShowSortBackpack.Value, sortBackpack != null ? sortBackpack.Home : Vector3.zero,
                Plugin.SortBackpackOffset.Value, SortText + Hint(Plugin.PadSort.Value), Plugin.SortBackpackLabel.Value);
        }

        /// <summary>Draws a white 64 by 64 sprite from a fill rule.</summary>
        private static Sprite Draw(Func<int, int, bool> filled)
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                    pixels[y * 64 + x] = filled(x, y) ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
            }
            texture.SetPixels32(pixels);
            texture.filterMode = FilterMode.Bilinear;
            texture.Apply();

            return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Inclusive rectangle test in pixel coordinates, with bottom at or below top.
        /// </summary>
        private static bool Box(int x, int y, int left, int bottom, int right, int top)
            => x >= left && x <= right && y >= bottom && y <= top;

        /// <summary>
        /// A U-shaped tray: a base bar over rows 4 to 10 and two side walls rising to row 24.
        /// </summary>
        private static bool Tray(int x, int y)
            => Box(x, y, 8, 4, 55, 10) || Box(x, y, 8, 4, 14, 24) || Box(x, y, 49, 4, 55, 24);

        /// <summary>A vertical arrow with its point at the tip row and its shaft ending at the
        /// tail row.</summary>
        private static bool Arrow(int x, int y, int tip, int tail)
        {
            // sign lets the same arithmetic serve either direction. With tip 16 and tail 58, sign
            // is 1, and the head covers rows 16 to 32. It widens from columns 31 to 32 at the tip
            // to columns 15 to 48 at its base. The shaft, columns 27 to 36, runs from row 32 up to
            // row 58.
            int sign = tip < tail ? 1 : -1;
            int shaftEnd = tip + sign * 16;
            int head = (y - tip) * sign;
            if (head >= 0 && head <= 16) return Math.Abs((2 * x) - 63) <= (head * 2) + 1;
            return x >= 27 && x <= 36 && (y - shaftEnd) * sign >= 0 && (tail - y) * sign >= 0;
        }

        /// <summary>
        /// The arrow's tip at row 16 points down into the tray, whose walls reach row 24; the
        /// sprite is built on first use and cached.
        /// </summary>
        private static Sprite QuickStackIcon()
            => quickStackIcon != null ? quickStackIcon : (quickStackIcon = Draw((x, y) => Tray(x, y) || Arrow(x, y, 16, 58)));

        /// <summary>
        /// Three left-aligned bars that get shorter from top to bottom: 48, 34 and 20 pixels wide.
        /// </summary>
        private static Sprite SortIcon()
            => sortIcon != null ? sortIcon : (sortIcon = Draw((x, y) => Box(x, y, 8, 46, 55, 53) || Box(x, y, 8, 28, 41, 35) || Box(x, y, 8, 10, 27, 17)));

        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        private static class BuildPatch
        {
            /// <summary>
            /// Runs after the game's Awake, once the inventory screen's own buttons exist to be
            /// cloned.
            /// </summary>
            private static void Postfix(InventoryGui __instance) => Rebuild(__instance);
        }

        /// <summary>Rules and labels are read again every time the inventory opens.</summary>
        [HarmonyPatch(typeof(InventoryGui), "Show")]
        private static class ShowPatch
        {
            private static void Postfix()
            {
                shownState = null;
                // Each opening allows one automatic backpack sort, which AutoSort carries out on
                // the next frame update.
                backpackSortDue = Plugin.AutoSortBackpack.Value;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static class HidePatch
        {
            private static void Postfix()
            {
                // Forgetting the chest means reopening the same chest counts as new, so it can be
                // sorted automatically again.
                seenContainer = null;
                chestSortDue = backpackSortDue = false;
            }
        }

        /// <summary>Runs with the inventory's gamepad update: refreshes the buttons, sorts
        /// when due and answers the shortcuts.</summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateGamepad")]
        private static class FramePatch
        {
            private static void Postfix(InventoryGui __instance)
            {
                // Refreshing and automatic sorting run even while the console, a text box or chat
                // has focus; only the shortcuts below are skipped then.
                RefreshButtons();
                AutoSort();

                if (Console.IsVisible() || TextInput.IsVisible()) return;
                if (Chat.instance != null && Chat.instance.HasFocus()) return;

                Hotkeys(__instance);
                Gamepad(__instance);
            }
        }

        /// <summary>Sorts a newly opened chest once this client owns it, and the backpack once
        /// per inventory opening.</summary>
        private static void AutoSort()
        {
            // Example: opening chest A with automatic sorting on raises chestSortDue, and the sort
            // waits over frames until IsOwner is true, then runs once. Moving to chest B raises
            // the flag afresh for B, and having no chest open gives a null container, which clears
            // it.
            Container container = Actions.OpenContainer();
            if (container != seenContainer)
            {
                seenContainer = container;
                chestSortDue = container != null && Plugin.AutoSortChests.Value;
            }

            if (chestSortDue && container != null && container.IsOwner())
            {
                chestSortDue = false;
                Actions.SortChest();
            }

            if (backpackSortDue)
            {
                backpackSortDue = false;
                Actions.SortBackpack();
            }
        }

        /// <summary>The keyboard shortcuts.</summary>
        private static void Hotkeys(InventoryGui gui)
        {
            // The backpack sort works with or without an open container.
            if (Plugin.SortBackpackKey.Value.IsDown()) Actions.SortBackpack();

            // The rest need an open container.
            if (!gui.IsContainerOpen()) return;

            if (Plugin.SortChestKey.Value.IsDown()) Actions.SortChest();
            if (Plugin.QuickStackKey.Value.IsDown()) Actions.QuickStackOpenChest();
            // Each key is checked on its own, so several actions can fire in the same frame.
            if (Plugin.StoreAllKey.Value.IsDown()) Actions.StoreAll();
        }

        /// <summary>The gamepad shortcuts, pressed while the modifier is held.</summary>
        private static void Gamepad(InventoryGui gui)
        {
            // The else-if chain fires at most one gamepad action per frame: sort comes before
            // Store All, and Store All before locking.
            if (!PadModifierHeld) return;

            if (PadDown(Plugin.PadSort.Value))
            {
                // The chest is sorted only when a container is open and the active group is 0; any
                // other group, or no container, sorts the backpack.
                if (gui.IsContainerOpen() && gui.ActiveGroup == 0) Actions.SortChest();
                else Actions.SortBackpack();
            }
            else if (PadDown(Plugin.PadStoreAll.Value))
            {
                if (gui.IsContainerOpen()) Actions.StoreAll();
            }
            else if (PadDown(Plugin.PadFavorite.Value) && Plugin.EnableFavorites.Value)
            {
                // Locks the backpack slot under the gamepad cursor.
                InventoryGrid grid = gui.m_playerGrid;
                // The cursor cell is used only while the player grid's UI group is the active one.
                if (grid == null || grid.m_uiGroup == null || !grid.m_uiGroup.IsActive) return;

                Vector2i position = GridCursor(grid);
                if (!OnBackpack(gui, grid, position)) return;
                Favorites.ToggleSlot(position.x, position.y);
            }
        }

        /// <summary>True while the key that locks instead of moving is down.</summary>
        private static bool KeyModifier
            => Plugin.FavoriteKey.Value != KeyCode.None && ZInput.GetKey(Plugin.FavoriteKey.Value, true);

        /// <summary>True when locking is on, nothing is being dragged and the position lies
        /// in the rows of the player's backpack.</summary>
        private static bool OnBackpack(InventoryGui gui, InventoryGrid grid, Vector2i pos)
        {
            if (!Plugin.EnableFavorites.Value || gui == null || grid != gui.m_playerGrid) return false;
            // While an item is being dragged (m_dragGo is set), no position counts as a backpack
            // slot.
            if (DragObject(gui) != null || Player.m_localPlayer == null) return false;

            Inventory inventory = grid.GetInventory();
            // Rows at or past Actions.BackpackRows are excluded, so only those backpack rows can
            // be locked.
            return inventory != null && pos.x >= 0 && pos.y >= 0 && pos.y < Actions.BackpackRows(inventory);
        }

        /// <summary>True when the press is the key that locks a slot instead of moving it.</summary>
        private static bool FavoritingPress(InventoryGrid grid, UIInputHandler handler, out Vector2i pos)
        {
            // pos stays (-1, -1) whenever the press is not a locking one.
            pos = new Vector2i(-1, -1);
            if (!KeyModifier) return false;

            InventoryElement element = handler != null ? handler.GetComponent<InventoryElement>() : null;
            if (element == null) return false;

            pos = element.Position;
            return OnBackpack(InventoryGui.instance, grid, pos);
        }

        /// <summary>Keeps the game from acting on a button that is part of a shortcut.</summary>
        [HarmonyPatch(typeof(UIGamePad), "ButtonPressed")]
        private static class GameButtonPatch
        {
            private static void Postfix(ref bool __result)
            {
                // While the modifier and a shortcut button are held over the visible inventory,
                // every UIGamePad press is reported as not pressed, so the same buttons do not
                // also fire the game's gamepad-bound buttons.
                if (__result && InventoryGui.IsVisible() && PadShortcutHeld) __result = false;
            }
        }

        /// <summary>A right press with the lock key toggles the slot instead.</summary>
        [HarmonyPatch(typeof(InventoryGrid), "OnRightDown")]
        [HarmonyPriority(Priority.First)]
        private static class RightPressPatch
        {
            private static bool Prefix(InventoryGrid __instance, UIInputHandler element)
            {
                // Runs first among the prefixes; returning false skips the game's right-press
                // handling, so the item is not used or moved. Ordinary presses return true and go
                // through unchanged.
                if (!FavoritingPress(__instance, element, out Vector2i pos)) return true;

                Favorites.ToggleSlot(pos.x, pos.y);
                return false;
            }
        }

        /// <summary>No selecting of a backpack item while a gamepad shortcut is held.</summary>
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        [HarmonyPriority(Priority.First)]
        private static class SelectPatch
        {
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, Vector2i pos)
            {
                // Blocks only when both hold: the position is a valid backpack slot and a gamepad
                // shortcut is held. Example: with the modifier and Sort held over a backpack item
                // this returns false, so the press sorts without also picking up the item.
                return !OnBackpack(__instance, grid, pos) || !PadShortcutHeld;
            }
        }

        /// <summary>No right click on a backpack item while a gamepad shortcut is held.</summary>
        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        [HarmonyPriority(Priority.First)]
        private static class RightClickPatch
        {
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, Vector2i pos)
            {
                // Same rule as SelectPatch, applied to the right-click path.
                return !OnBackpack(__instance, grid, pos) || !PadShortcutHeld;
            }
        }

        /// <summary>The marks are child images of each slot: created on the first frame a
        /// slot counts as locked, toggled after that.</summary>
        private const string MarkName = "TidyInventoryMark";

        /// <summary>The colour of the lock mark.</summary>
        private static readonly Color SlotColor = new Color(0.3f, 0.65f, 1.0f);

        /// <summary>
        /// Harmony field accessors, built once, that read the GUI's private drag object and the
        /// grid's private selected cell.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragObject =
            AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
        private static readonly AccessTools.FieldRef<InventoryGrid, Vector2i> GridCursor =
            AccessTools.FieldRefAccess<InventoryGrid, Vector2i>("m_selected");

        /// <summary>Adds a frame over the slot, laid out like its selection highlight when
        /// there is one.</summary>
        private static Transform AddMark(InventoryElement element)
        {
            GameObject go = new GameObject(MarkName, typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(element.transform, false);
            RectTransform over = element.m_selected != null ? element.m_selected.transform as RectTransform : null;
            // The highlight's layout is copied only when it is a direct child of the slot, because
            // its anchors and position are relative to its parent.
            if (over != null && over.parent == element.transform)
            {
                rect.anchorMin = over.anchorMin;
                rect.anchorMax = over.anchorMax;
                rect.pivot = over.pivot;
                rect.anchoredPosition = over.anchoredPosition;
                rect.sizeDelta = over.sizeDelta;
            }
            else
            {
                // Otherwise the frame stretches over the whole slot.
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = rect.offsetMax = Vector2.zero;
            }

            Image image = go.AddComponent<Image>();
            image.sprite = Frame();
            // The Sliced type is what makes the sprite's border values count; a simple image would
            // stretch the edge lines along with the rest.
            image.type = Image.Type.Sliced;
            image.raycastTarget = false;
            return go.transform;
        }

        /// <summary>A white frame, sliced so its border keeps its width at any size.</summary>
        private static Sprite frame;

        private static Sprite Frame()
        {
            if (frame != null) return frame;

            // A 3-pixel opaque edge on a 32-pixel square; the 4-pixel slice border keeps the whole
            // edge, plus one clear pixel, out of the stretched middle.
            const int size = 32, border = 3;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool filled = x < border || y < border || x >= size - border || y >= size - border;
                    pixels[y * size + x] = filled ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            frame = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(4f, 4f, 4f, 4f));
            return frame;
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static class MarkPatch
        {
            /// <summary>
            /// The triple-underscore parameters are Harmony's injection of the grid's private
            /// m_elements and m_inventory fields.
            /// </summary>
            private static void Postfix(InventoryGrid __instance, Player player,
                List<InventoryElement> ___m_elements, Inventory ___m_inventory)
            {
                // Only the player's own grid.
                if (player == null || ___m_inventory == null || InventoryGui.instance == null ||
                    __instance != InventoryGui.instance.m_playerGrid) return;

                bool on = Plugin.EnableFavorites.Value;
                foreach (InventoryElement element in ___m_elements)
                {
                    if (element == null) continue;

                    Vector2i pos = element.Position;
                    // With locking off, every existing mark is hidden but none are removed.
                    bool marked = on && Favorites.IsSlot(pos.x, pos.y);
                    Transform existing = element.transform.Find(MarkName);
                    if (existing == null)
                    {
                        // A mark is created only for a locked slot, so slots that were never
                        // locked get no extra child.
                        if (!marked) continue;
                        existing = AddMark(element);
                    }

                    existing.gameObject.SetActive(marked);
                    // The colour is set on every update while the slot is marked; the frame sprite
                    // itself is white.
                    if (marked) existing.GetComponent<Image>().color = SlotColor;
                }
            }
        }

        /// <summary>Adds a locked-slot note to the tooltip of an item in a locked slot of the
        /// player's inventory.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static class TooltipPatch
        {
            private static void Postfix(ItemDrop.ItemData item, bool crafting, ref string __result)
            {
                // The crafting view is skipped, and only items in the local player's own inventory
                // are checked. Grid positions are per inventory, so without that check a chest
                // item at a locked coordinate would also get the note.
                if (crafting || item == null || __result == null || !Plugin.EnableFavorites.Value) return;
                Player player = Player.m_localPlayer;
                if (player == null || !player.GetInventory().ContainsItem(item)) return;

                if (Favorites.IsSlot(item.m_gridPos.x, item.m_gridPos.y))
                    __result += "\n<color=" + SlotHex + ">" + (Spanish ? "Casilla bloqueada: se queda aqu\u00ed"
                        : "Locked slot: stays here") + "</color>";
            }
        }
    }
}

// The host's part, played as the game and BepInEx would: builds the world on the stand-ins, loads
// the Equipment and Quick Slots stand-in and then the mod through the Chainloader, and reads one
// command a line from standard input, each followed by one game frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public sealed class Host
    {
        public const string Commands = "open, inventory, close, add, click, press, rightclick, pad, cursor, equip, set, language, tooltip, frame, show, quit";
        public readonly Player Player;
        public readonly Container Chest;
        public readonly InventoryGui Gui;
        public readonly BaseUnityPlugin Mod;

        public Host(int visibleRows)
        {
            Localization.instance = new Localization();
            ZInput.instance = new ZInput();
            Game.instance = new Game();
            Chat.instance = new Chat();
            Player = Player.m_localPlayer = new GameObject("Player", typeof(Player)).GetComponent<Player>();
            Chest = new GameObject("Chest", typeof(Container)).GetComponent<Container>();
            Gui = new GameObject("InventoryGui", typeof(RectTransform), typeof(InventoryGui)).GetComponent<InventoryGui>();
            EquipmentAndQuickSlots.API.VisibleRows = visibleRows;
            Chainloader.LoadPlugins(typeof(EquipmentAndQuickSlots.API).Assembly);
            // Single throws unless the TidyInventory assembly holds exactly one [BepInPlugin]
            // class.
            Mod = Chainloader.LoadPlugins(Assembly.Load("TidyInventory")).Single();
        }

        // One game frame with this command's keys and buttons, which are then let go.
        public void Frame()
        {
            // The GUI updates first, so it sees the keys and buttons the command set; clearing
            // them afterwards makes a press last one frame only, and clearing Held means the
            // modifiers given to rightclick are not still held in the next frame.
            Gui.Update();
            UnityEngine.Input.Held.Clear();
            UnityEngine.Input.Down.Clear();
            ZInput.ButtonsHeld.Clear();
            ZInput.ButtonsDown.Clear();
        }

        /// <summary>
        /// Quit is reached once per session: the quit command calls it and returns false, so Main
        /// returns without calling it again.
        /// </summary>
        public void Quit() => UnityEngine.Object.Destroy(Mod.gameObject);

        private sealed class BadInput : Exception
        {
            public BadInput(string message) : base(message) { }
        }

        // Runs one command and its frame; false once the command was quit.
        public bool Run(string line)
        {
            // A null separator array splits on any whitespace; a blank line runs no command and no
            // frame.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            try
            {
                switch (words[0])
                {
                    case "quit": Quit(); return false;
                    // The loop runs one frame fewer than asked because Run adds one after the
                    // switch: "frame 3" gives two here plus one, so three; "frame 0" and "frame 1"
                    // both give one.
                    case "frame": for (int i = Number(words, 1, "frames"); i > 1; i--) Frame(); break;
                    case "open": Gui.Show(Chest); break;
                    case "inventory": Gui.Show(null); break;
                    case "close": Gui.Hide(); break;
                    case "add": Add(words); break;
                    case "click": Click(words); break;
                    // The keys go into Down only, so they count as pressed in this one frame;
                    // turning the gamepad off means the frame is read as keyboard and mouse input.
                    case "press": ZInput.GamepadActive = false; UnityEngine.Input.Down.UnionWith(Keys(words, 1)); break;
                    case "rightclick": RightClick(words); break;
                    case "pad": Pad(words); break;
                    case "cursor":
                        // The cursor sits on the backpack grid, the grid is made the active group
                        // (1), and the gamepad is turned on, as a controller user would leave it.
                        Gui.m_playerGrid.SetSelection(Slot(words));
                        Gui.ActiveGroup = 1;
                        ZInput.GamepadActive = true;
                        break;
                    case "equip": Player.UseItem(ItemAt(words) ?? throw new BadInput("no item there")); break;
                    case "set": Set(words); break;
                    case "language": Localization.instance.SetLanguage(Word(words, 1, "language")); break;
                    case "tooltip":
                        ItemDrop.ItemData item = ItemAt(words) ?? throw new BadInput("no item there");
                        // The item's own quality and world level are passed, with -1 as the stack
                        // override.
                        System.Console.WriteLine(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel, -1, false));
                        break;
                    case "show": Show(); break;
                    default: throw new BadInput("unknown command " + words[0] + "; the commands are " + Commands);
                }
            }
            catch (BadInput error)
            {
                // A bad command prints its reason and returns before Frame, so no frame runs for
                // it.
                System.Console.WriteLine(error.Message);
                return true;
            }
            Frame();
            return true;
        }

        private static string Word(string[] words, int index, string what)
            => index < words.Length ? words[index] : throw new BadInput("missing " + what);

        /// <summary>
        /// Word has already checked that words[index] exists, so the message can quote it; negative
        /// numbers are refused as well as text that does not parse.
        /// </summary>
        private static int Number(string[] words, int index, string what)
            => int.TryParse(Word(words, index, what), out int number) && number >= 0 ? number : throw new BadInput(what + " must be a whole number, not " + words[index]);

        /// <summary>
        /// The culture is invariant, so "1.5" parses the same on any machine; a missing argument
        /// gives the absent value, not an error.
        /// </summary>
        private static float Decimal(string[] words, int index, float absent)
        {
            if (index >= words.Length) return absent;
            return float.TryParse(words[index], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float number)
                ? number : throw new BadInput("not a number: " + words[index]);
        }

        /// <summary>
        /// Names match regardless of case, and None is refused; ToList parses every name now, so
        /// one bad name throws before any key is pressed or held.
        /// </summary>
        private static IEnumerable<KeyCode> Keys(string[] words, int from)
            => words.Skip(from).Select(k => Enum.TryParse(k, true, out KeyCode key) && key != KeyCode.None ? key : throw new BadInput("no key named " + k)).ToList();

        // The backpack slot at the command's X Y, which must lie on the grid.
        private Vector2i Slot(string[] words)
        {
            // Number has already refused negative values, so only the upper bounds are checked
            // here.
            Inventory backpack = Player.GetInventory();
            int x = Number(words, 1, "x"), y = Number(words, 2, "y");
            if (x >= backpack.GetWidth() || y >= backpack.GetHeight())
                throw new BadInput($"{x} {y} is off the backpack, which is {backpack.GetWidth()} by {backpack.GetHeight()}");
            return new Vector2i(x, y);
        }

        private ItemDrop.ItemData ItemAt(string[] words)
        {
            Vector2i slot = Slot(words);
            return Player.GetInventory().GetItemAt(slot.x, slot.y);
        }

        /// <summary>
        /// The words are: where, name, type, count, then the optional max, weight, value and
        /// quality. With no max, or a max of 0, the stack size is 1 for gear and 50 for anything
        /// else.
        /// </summary>
        private void Add(string[] words)
        {
            string where = Word(words, 1, "backpack or chest");
            Inventory inventory = where == "backpack" ? Player.GetInventory() : where == "chest" ? Chest.GetInventory()
                : throw new BadInput("add to backpack or chest, not " + where);
            string name = Word(words, 2, "name");
            if (!Enum.TryParse(Word(words, 3, "type"), true, out ItemDrop.ItemData.ItemType type))
                throw new BadInput("no item type " + words[3] + "; types are " + string.Join(", ", Enum.GetNames(typeof(ItemDrop.ItemData.ItemType))));
            int count = Number(words, 4, "count");
            int max = words.Length > 5 ? Number(words, 5, "max") : 0;
            ItemDrop.ItemData.SharedData shared = new ItemDrop.ItemData.SharedData
            {
                m_name = name, m_itemType = type, m_weight = Decimal(words, 6, 1f), m_value = words.Length > 7 ? Number(words, 7, "value") : 0,
            };
            // The stack size is set after the sample is made, because IsEquipable needs an item.
            // Every clone shares this one SharedData, so that size applies to all of them.
            ItemDrop.ItemData sample = new ItemDrop.ItemData { m_shared = shared, m_quality = words.Length > 8 ? Number(words, 8, "quality") : 1 };
            shared.m_maxStackSize = max > 0 ? max : sample.IsEquipable() ? 1 : 50;
            // For "add backpack Wood Material 120", the clones carry 50, 50 and 20. AddItem tops
            // up existing Wood stacks before it takes a free slot.
            while (count > 0)
            {
                ItemDrop.ItemData item = sample.Clone();
                item.m_stack = Math.Min(count, shared.m_maxStackSize);
                count -= item.m_stack;
                if (!inventory.AddItem(item))
                {
                    // After a partial fit, AddItem leaves the part that did not fit in
                    // item.m_stack. Suppose the second stack of 50 finds room for only 30: then 20
                    // are left in it and count is still 20, which prints "40 Wood left over".
                    System.Console.WriteLine($"the {where} is full: {item.m_stack + count} {name} left over");
                    return;
                }
            }
        }

        private void Click(string[] words)
        {
            string name = Word(words, 1, "button name");
            // GetComponentsInChildren(false) skips inactive buttons, and a button scaled to zero
            // width is treated as not on screen either.
            Button button = Gui.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.name == name && b.transform.localScale.x > 0);
            if (button == null || !InventoryGui.IsVisible()) throw new BadInput("no button " + name + " on the screen");
            ZInput.GamepadActive = false;
            button.onClick.Invoke();
        }

        private void RightClick(string[] words)
        {
            Vector2i pos = Slot(words);
            // The search includes inactive elements; the check that follows refuses when no
            // element sits at that slot or the GUI is hidden.
            InventoryElement element = Gui.m_playerGrid.GetComponentsInChildren<InventoryElement>(true)
                .FirstOrDefault(e => e.Position.x == pos.x && e.Position.y == pos.y);
            if (element == null || !InventoryGui.IsVisible()) throw new BadInput("the inventory is not open");
            // Words from the fourth on are held as modifiers during the right-click, as in
            // "rightclick 2 0 LeftShift".
            UnityEngine.Input.Held.UnionWith(Keys(words, 3));
            ZInput.GamepadActive = false;
            Gui.m_playerGrid.OnRightDown(element.GetComponent<UIInputHandler>());
        }

        private void Pad(string[] words)
        {
            // Every name is checked before any is pressed, so one unknown name presses none of
            // them; GetBoundKeyString returns empty text for a name it does not know.
            foreach (string button in words.Skip(1))
                if (ZInput.instance.GetBoundKeyString(button) == "") throw new BadInput("no gamepad button " + button + "; buttons are named like JoyButtonA, JoyRTrigger, JoyRStick");
            ZInput.ButtonsDown.UnionWith(words.Skip(1));
            ZInput.GamepadActive = true;
        }

        // As the configuration manager does: KEY, or SECTION.KEY where a key is in several sections.
        private void Set(string[] words)
        {
            string key = Word(words, 1, "setting");
            // A key matches either exactly or as SECTION.KEY where the entry's section ends with
            // the part before the dot: "Hotkeys.Sort" matches key Sort in a section ending in
            // Hotkeys. The && makes Substring run only once EndsWith holds, so its length is never
            // negative.
            List<ConfigEntryBase> found = Mod.Config.Where(e => e.Definition.Key == key ||
                key.EndsWith("." + e.Definition.Key) && e.Definition.Section.EndsWith(key.Substring(0, key.Length - e.Definition.Key.Length - 1))).ToList();
            if (found.Count != 1)
                throw new BadInput(found.Count == 0 ? "no setting " + key : key + " is in several sections; name one, as in Hotkeys." + key);
            // The rest of the words are joined back together, so values with spaces, such as "S +
            // LeftControl", reach the entry whole.
            string value = string.Join(" ", words.Skip(2));
            try
            {
                found[0].SetSerializedValue(value);
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException || error is InvalidCastException || error is IndexOutOfRangeException)
            {
                throw new BadInput($"'{value}' is no value for {key}");
            }
            // The value is read back after setting, so any clamping to the setting's acceptable
            // range shows in what is printed.
            System.Console.WriteLine($"{key} = {found[0].GetSerializedValue()}");
        }

        private void Show()
        {
            // Only the backpack gets its screen grid, so lock marks are drawn only there; the
            // chest is listed with no marks.
            Grid("backpack", Player.GetInventory(), Gui.m_playerGrid);
            Grid(Gui.IsContainerOpen() ? "chest (open)" : "chest (closed)", Chest.GetInventory(), null);
            if (Gui.GetDragItem() != null) System.Console.WriteLine("carrying " + Gui.GetDragItem().m_shared.m_name);
            System.Console.WriteLine("buttons:");
            // Inactive buttons are listed too. "shown" requires both an active object and a scale
            // above zero, the same test Click uses to decide what can be clicked.
            foreach (Button button in Gui.GetComponentsInChildren<Button>(true))
            {
                Transform t = button.transform;
                bool shown = button.gameObject.activeInHierarchy && t.localScale.x > 0;
                bool icon = button.GetComponentsInChildren<Image>(false).Length > 0;
                System.Console.WriteLine($"  {button.name}: {(shown ? "shown" : "hidden")} at {t.localPosition}, scale {t.localScale.x}, " +
                    $"label \"{t.Find("Text")?.GetComponent<TMP_Text>().text}\"{(icon ? ", icon" : "")}, tooltip \"{button.GetComponent<UITooltip>()?.m_text}\"");
            }
        }

        // Each cell: # where the screen marks a locked slot, * on worn gear, then the item and its stack.
        private static void Grid(string title, Inventory inventory, InventoryGrid grid)
        {
            System.Console.WriteLine(title + " (# locked, * worn):");
            // Elements are keyed by "x,y", so each cell of the inventory can find the screen
            // element at its position.
            Dictionary<string, InventoryElement> elements = (grid != null ? grid.GetComponentsInChildren<InventoryElement>(true) : new InventoryElement[0])
                .ToDictionary(e => e.Position.x + "," + e.Position.y);
            for (int y = 0; y < inventory.GetHeight(); y++)
            {
                string row = "  ";
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    ItemDrop.ItemData item = inventory.GetItemAt(x, y);
                    // A cell counts as locked when its element has at least one active Image below
                    // it.
                    bool locked = elements.TryGetValue(x + "," + y, out InventoryElement element) && element.GetComponentsInChildren<Image>(false).Length > 0;
                    string cell = (locked ? "#" : "") + (item == null ? "." : (item.m_equipped ? "*" : "") + item.m_shared.m_name + " " + item.m_stack);
                    // Cells are padded to 14 characters; a longer cell is not cut and pushes the
                    // rest of the row to the right.
                    row += cell.PadRight(14);
                }
                System.Console.WriteLine(row.TrimEnd());
            }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int at = Array.IndexOf(args, "--visible-rows"), rows = 0;
            if (at >= 0 && (at + 1 >= args.Length || !int.TryParse(args[at + 1], out rows)))
            {
                System.Console.WriteLine("--visible-rows takes a whole number");
                Environment.Exit(2);
            }
            Host host = new Host(rows);
            System.Console.WriteLine("Tidy Inventory host. Commands: " + Host.Commands);
            string line;
            // Reading stops at the end of input or at quit; only at the end of input is Quit
            // called here, because quit has already called it.
            while ((line = System.Console.ReadLine()) != null)
                if (!host.Run(line)) return;
            host.Quit();
        }
    }
}

// The host example's world with the mod loaded in a fresh settings folder; Dispose destroys the
// plug-in, so its Harmony patches are gone before the next test.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Example;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TidyInventory.Tests
{
    /// <summary>
    /// Each test creates one World inside using, so Dispose runs even when an assertion fails.
    /// </summary>
    public sealed class World : IDisposable
    {
        public readonly Host Host;
        public readonly string Log;

        public World(int visibleRows = 0, string settings = null)
        {
            // A new temporary folder for each world means every test loads its own settings file,
            // or the defaults.
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            // Written before the host starts, so the mod reads these values at load.
            if (settings != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"), settings);
            // These are static flags that tests change, such as the console flag in the hotkey
            // test; they are reset so one test's leftovers don't block another's input.
            Console.m_visible = TextInput.m_visible = ZInput.GamepadActive = false;
            // A local is needed because the readonly field can't be assigned inside the lambda.
            Host host = null;
            // Console output from loading becomes Log, which LoadTests searches for the ready
            // message.
            Log = Output(() => host = new Host(visibleRows));
            Host = host;
        }

        public Inventory Backpack => Host.Player.GetInventory();
        public Inventory Chest => Host.Chest.GetInventory();
        public InventoryGui Gui => Host.Gui;

        public static ItemDrop.ItemData Put(Inventory inventory, int x, int y, string name, int stack = 1,
            ItemType type = ItemType.Material, int max = 50)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData
            {
                m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_maxStackSize = max },
                m_stack = stack, m_gridPos = new Vector2i(x, y),
            };
            // Adds straight to the item list, so the item sits exactly at x,y with no placement or
            // stacking.
            inventory.GetAllItems().Add(item);
            return item;
        }

        // Each item as x,y:NameStack, in slot order.
        public static string Cells(Inventory inventory) => string.Join(" ", inventory.GetAllItems()
            .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => $"{i.m_gridPos.x},{i.m_gridPos.y}:{i.m_shared.m_name}{i.m_stack}"));

        public static string Output(Action action)
        {
            TextWriter before = System.Console.Out;
            StringWriter text = new StringWriter();
            System.Console.SetOut(text);
            // Console output is restored in finally, even if the action throws.
            try { action(); }
            finally { System.Console.SetOut(before); }
            return text.ToString();
        }

        /// <summary>
        /// All the commands' output comes back as one string, in the order they ran.
        /// </summary>
        public string Run(params string[] commands) => Output(() => { foreach (string command in commands) Host.Run(command); });

        public void Dispose() => Host.Quit();
    }
}

// Stand-in for the game's own classes (Valheim's assembly), in the global namespace as the game has
// them: items, inventories, the player, chests, localization, input and the game's counters. The
// inventories do their work for real; the world, the network and the effects are not rebuilt.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Shield, Torch, Tool,
            Helmet, Chest, Legs, Shoulder, Hands, Utility, Trinket, Ammo, AmmoNonEquipable,
            Consumable, Fish, Material, Trophy, Misc, Customization
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_questItem;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public int m_variant;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public bool m_cheated;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon() => m_shared.m_itemType >= ItemType.OneHandedWeapon && m_shared.m_itemType <= ItemType.Bow;

        // Weapons, shields, tools, armour, trinkets and ammo can be worn.
        public bool IsEquipable() => m_shared.m_itemType >= ItemType.OneHandedWeapon && m_shared.m_itemType <= ItemType.Ammo;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool compact)
        {
            // The stub builds a short tooltip from the name, type, quality, weight and value and
            // ignores crafting, worldLevel, stackOverride and compact; the game's tooltip uses
            // them.
            string name = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            return $"{name}\n{item.m_shared.m_itemType}, quality {qualityLevel}, weight {item.m_shared.m_weight}, value {item.m_shared.m_value}";
        }
    }
}

public class Inventory
{
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool ContainsItemByName(string name) => m_inventory.Any(i => i.m_shared.m_name == name);

    // Tops up stacks of the same item first, then takes an empty slot. On a partial fit it returns
    // false, and what did not fit stays in the item.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack <= 0 || max <= 1) break;
            if (stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality ||
                stack.m_worldLevel != item.m_worldLevel || stack.m_stack >= max) continue;
            int take = System.Math.Min(max - stack.m_stack, item.m_stack);
            stack.m_stack += take;
            item.m_stack -= take;
        }
        if (item.m_stack > 0)
        {
            Vector2i slot = FindEmptySlot(item.IsEquipable());
            if (slot.x < 0) return false;
            item.m_gridPos = slot;
            m_inventory.Add(item);
        }
        // Valheim's Inventory.Changed updates the total weight and raises the inventory's change
        // callback; this stub's Changed does nothing.
        Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed(false, false);
        return removed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    public int FindFreeStackSpace(string name, int worldLevel)
        => m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel == worldLevel)
            .Sum(i => System.Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int r = 0; r < m_height; r++)
        {
            int y = topFirst ? r : m_height - 1 - r;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    // The game's take all: each item moves whole, or the part that fits into stacks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
            if (AddItem(item)) fromInventory.RemoveItem(item);
    }

    // The game's place stacks: moves what this inventory already holds by name, and counts it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory, bool message)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            if (item.m_equipped || !ContainsItemByName(item.m_shared.m_name)) continue;
            int before = item.m_stack;
            bool whole = AddItem(item);
            if (whole) fromInventory.RemoveItem(item);
            moved += whole ? before : before - item.m_stack;
        }
        if (message) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
        Game.instance.IncrementPlayerStat(PlayerStatType.PlaceStacks, 1f);
        return moved;
    }

    // The screen is drawn anew every frame, so there is no one else to tell.
    private void Changed(bool storedByPlayer, bool notify) { }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    // Gear on its way to being worn, and a teleport under way: the host sets them.
    public List<ItemDrop.ItemData> m_equipQueue = new List<ItemDrop.ItemData>();
    public bool m_teleporting;
    private readonly Inventory m_inventory = new Inventory(8, 4);

    public Inventory GetInventory() => m_inventory;

    public bool IsTeleporting() => m_teleporting;

    public bool IsEquipActionQueued(ItemDrop.ItemData item) => m_equipQueue.Contains(item);

    public void Message(MessageHud.MessageType type, string text)
        => System.Console.WriteLine("[" + type + "] " + (Localization.instance != null ? Localization.instance.Localize(text) : text));

    // Wears or takes off gear.
    public void UseItem(ItemDrop.ItemData item)
    {
        // The stub only flips m_equipped. Valheim's UseItem also takes off whatever was worn in
        // the same slot and goes through the equip queue.
        if (!item.IsEquipable()) Message(MessageHud.MessageType.Center, "$msg_cantuse " + item.m_shared.m_name);
        else item.m_equipped = !item.m_equipped;
    }
}

public class Container : MonoBehaviour
{
    public Inventory m_inventory = new Inventory(6, 4);
    // Whether the server has given this client the chest; the host sets it.
    public bool m_owner = true;

    public Inventory GetInventory() => m_inventory;

    public bool IsOwner() => m_owner;
}

public class Localization
{
    public static Localization instance;

    private static readonly Dictionary<string, Dictionary<string, string>> Words = new Dictionary<string, Dictionary<string, string>>
    {
        ["English"] = new Dictionary<string, string>
        {
            ["inventory_takeall"] = "Take all", ["inventory_stackall"] = "Place stacks",
            ["msg_stackall"] = "Items stacked:", ["msg_stackall_none"] = "Nothing to stack", ["msg_cantuse"] = "Cannot use",
        },
        ["Spanish"] = new Dictionary<string, string>
        {
            ["inventory_takeall"] = "Tomar todo", ["inventory_stackall"] = "Apilar",
            ["msg_stackall"] = "Objetos apilados:", ["msg_stackall_none"] = "Nada que apilar", ["msg_cantuse"] = "No se puede usar",
        },
    };

    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language) => m_language = language;

    // Replaces each $token with its word in the selected language (English where it has none).
    public string Localize(string text)
    {
        Dictionary<string, string> words = Words.TryGetValue(m_language, out var found) ? found : Words["English"];
        return Regex.Replace(text, @"\$(\w+)", m => words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }

    // The stand-in re-localizes no texts on its own, so it keeps no cache to leave.
    public void RemoveTextFromCache(TMP_Text text) { }
}

// The gamepad and keys of one frame, set by the host.
public class ZInput
{
    public static ZInput instance;
    public static bool GamepadActive;
    public static readonly HashSet<string> ButtonsHeld = new HashSet<string>();
    public static readonly HashSet<string> ButtonsDown = new HashSet<string>();

    private static readonly Dictionary<string, string> Glyphs = new Dictionary<string, string>
    {
        ["JoyButtonA"] = "A", ["JoyButtonB"] = "B", ["JoyButtonX"] = "X", ["JoyButtonY"] = "Y",
        ["JoyLBumper"] = "LB", ["JoyRBumper"] = "RB", ["JoyLTrigger"] = "LT", ["JoyRTrigger"] = "RT",
        ["JoyLStick"] = "LS", ["JoyRStick"] = "RS", ["JoyDPadUp"] = "Up", ["JoyDPadDown"] = "Down",
        ["JoyDPadLeft"] = "Left", ["JoyDPadRight"] = "Right", ["JoyBack"] = "Back", ["JoyStart"] = "Start",
    };

    public static bool IsGamepadActive() => GamepadActive;

    public static bool GetButton(string name) => ButtonsHeld.Contains(name) || ButtonsDown.Contains(name);

    public static bool GetButtonDown(string name) => ButtonsDown.Contains(name);

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    // Empty for a name that is no button.
    public string GetBoundKeyString(string name, bool shortString = false)
        => Glyphs.TryGetValue(name, out string glyph) ? (shortString ? "[" + glyph + "]" : name) : "";
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public enum PlayerStatType { PlaceStacks }

public class Game
{
    public static Game instance;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float value);
        m_playerStats[stat] = value + amount;
    }
}

// Sounds and particles are not rebuilt: nothing plays.
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
        => new GameObject[0];
}

public class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Chat
{
    public static Chat instance;
    public bool m_focus;

    public bool HasFocus() => m_focus;
}

// Stand-in for the game's inventory screen (Valheim's assembly), global namespace as the game has it.
// InventoryGui builds its screen as the game's prefab has it: a container panel with the chest grid
// and the Take All and Stack All buttons, and a player panel with its Weight display and the
// backpack grid. The host runs Update once a frame; the gamepad selects and uses the item under the
// cursor with A and X.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Valheim's screen comes from a prefab; this one builds its panels, grids and buttons in code in
/// Awake.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public EffectList m_moveItemEffects = new EffectList();
    private Container m_currentContainer;
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private bool m_visible;
    private int m_activeGroup;

    // 0 is the chest grid, 1 the backpack grid.
    public int ActiveGroup
    {
        get => m_activeGroup;
        set
        {
            m_activeGroup = value;
            m_containerGrid.m_uiGroup.IsActive = value == 0;
            m_playerGrid.m_uiGroup.IsActive = value == 1;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_container = Panel("Container", transform, Vector3.zero);
        m_container.gameObject.SetActive(false);
        m_containerGrid = Grid(m_container);
        m_takeAllButton = GameButton("TakeAll", "$inventory_takeall", "JoyButtonY", new Vector3(0, -250), OnTakeAll);
        m_stackAllButton = GameButton("StackAll", "$inventory_stackall", "JoyLBumper", new Vector3(220, -250), OnStackAll);
        m_player = Panel("Player", transform, new Vector3(0, -400));
        Panel("Weight", m_player, new Vector3(300, -20));
        m_playerGrid = Grid(m_player);
        ActiveGroup = 1;
    }

    private static RectTransform Panel(string name, Transform parent, Vector3 position)
    {
        RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.localPosition = position;
        return rect;
    }

    private InventoryGrid Grid(Transform parent)
    {
        InventoryGrid grid = Panel(parent.name + "Grid", parent, Vector3.zero).gameObject.AddComponent<InventoryGrid>();
        grid.m_uiGroup = grid.gameObject.AddComponent<UIGroupHandler>();
        return grid;
    }

    private Button GameButton(string name, string label, string padButton, Vector3 position, UnityAction onClick)
    {
        RectTransform rect = Panel(name, m_container, position);
        rect.sizeDelta = new Vector2(200, 46);
        Button button = rect.gameObject.AddComponent<Button>();
        button.onClick.AddListener(onClick);
        rect.gameObject.AddComponent<UITooltip>();
        Panel("Text", rect, Vector3.zero).gameObject.AddComponent<TMP_Text>().text = label;
        UIGamePad pad = rect.gameObject.AddComponent<UIGamePad>();
        pad.m_zinputKey = padButton;
        pad.m_hint = Panel("gamepad_hint", rect, new Vector3(-110, 0)).gameObject;
        pad.m_hint.AddComponent<TMP_Text>().text = ZInput.instance.GetBoundKeyString(padButton, shortString: true);
        return button;
    }

    // One frame of the open screen: the gamepad, then both grids drawn.
    public void Update()
    {
        if (!m_visible) return;
        UpdateGamepad();
        Player player = Player.m_localPlayer;
        m_playerGrid.UpdateInventory(player.GetInventory(), player);
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGamepad()
    {
        foreach (Button button in new[] { m_takeAllButton, m_stackAllButton })
            if (button.GetComponent<UIGamePad>().ButtonPressed()) button.onClick.Invoke();
        (ActiveGroup == 0 ? m_containerGrid : m_playerGrid).UpdateGamepad();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
        ActiveGroup = container != null ? 0 : 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
        SetupDragItem(null, null, 1);
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public bool IsContainerOpen() => m_currentContainer != null;

    public ItemDrop.ItemData GetDragItem() => m_dragGo != null ? m_dragItem : null;

    // Picks the item up, or puts the carried item down in an empty slot of its own inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (m_dragGo != null)
        {
            // A put-down only changes m_gridPos inside the carried item's own inventory, and a
            // click on a filled cell or on the other grid just drops the carried item where it
            // was, whereas the game's screen also moves dragged items between the chest and the
            // backpack.
            if (item == null && grid.GetInventory() == m_dragInventory) m_dragItem.m_gridPos = pos;
            SetupDragItem(null, null, 1);
        }
        else if (item != null) SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && grid == m_playerGrid) Player.m_localPlayer.UseItem(item);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        // The amount is ignored, so the carried item is always the whole stack, while the game's
        // screen keeps a drag amount that lets a stack be split.
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = item != null ? new GameObject("drag_item") : null;
        m_dragItem = item;
        m_dragInventory = inventory;
    }

    private void OnTakeAll()
    {
        if (m_currentContainer != null) Player.m_localPlayer.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    private void OnStackAll()
    {
        if (m_currentContainer != null) m_currentContainer.GetInventory().StackAll(Player.m_localPlayer.GetInventory(), true);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public UIGroupHandler m_uiGroup;
    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();
    private Vector2i m_selected;

    public Inventory GetInventory() => m_inventory;

    public void SetSelection(Vector2i pos) => m_selected = pos;

    public void UpdateInventory(Inventory inventory, Player player)
    {
        m_inventory = inventory;
        UpdateGui(player);
    }

    // One element per cell, made when the grid first shows an inventory of that size; the cursor's
    // cell shows its highlight while the grid is the active group.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player)
    {
        if (m_elements.Count != m_inventory.GetWidth() * m_inventory.GetHeight())
        {
            foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            for (int y = 0; y < m_inventory.GetHeight(); y++)
            {
                for (int x = 0; x < m_inventory.GetWidth(); x++)
                {
                    GameObject go = new GameObject("Element", typeof(RectTransform), typeof(InventoryElement), typeof(UIInputHandler));
                    go.transform.SetParent(transform, false);
                    InventoryElement element = go.GetComponent<InventoryElement>();
                    element.Position = new Vector2i(x, y);
                    element.m_selected = new GameObject("Selected", typeof(RectTransform));
                    element.m_selected.transform.SetParent(go.transform, false);
                    m_elements.Add(element);
                }
            }
        }
        foreach (InventoryElement element in m_elements)
            element.m_selected.SetActive(m_uiGroup.IsActive && element.Position.x == m_selected.x && element.Position.y == m_selected.y);
    }

    // A: select the item under the cursor; X: use it.
    internal void UpdateGamepad()
    {
        if (m_inventory == null) return;
        // Nothing here moves the cursor with the stick or d-pad, as the game's grid does; only
        // SetSelection changes m_selected.
        ItemDrop.ItemData item = m_inventory.GetItemAt(m_selected.x, m_selected.y);
        if (ZInput.GetButtonDown("JoyButtonA")) InventoryGui.instance.OnSelectedItem(this, item, m_selected);
        if (ZInput.GetButtonDown("JoyButtonX")) InventoryGui.instance.OnRightClickItem(this, item, m_selected);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightDown(UIInputHandler element)
    {
        Vector2i pos = element.GetComponent<InventoryElement>().Position;
        InventoryGui.instance.OnRightClickItem(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
    }
}

public class InventoryElement : MonoBehaviour
{
    public GameObject m_selected;

    public Vector2i Position { get; set; }
}

public class UIInputHandler : MonoBehaviour { }

public class UIGroupHandler : MonoBehaviour
{
    public bool IsActive { get; set; }
}

// A button's gamepad binding and the hint that shows it.
public class UIGamePad : MonoBehaviour
{
    public string m_zinputKey;
    public GameObject m_hint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ButtonPressed() => gameObject.activeInHierarchy && ZInput.GetButtonDown(m_zinputKey);
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
    public string m_topic = "";
}

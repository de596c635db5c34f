// Stands in for the game's inventory screen: InventoryGui (shown or hidden, the open chest, the
// item being dragged) and InventoryGrid (one inventory laid out as cells; a click picks up or
// drops the dragged item). No drawing: the state is held plainly.
using System;
using System.Collections.Generic;
using UnityEngine;

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public bool m_used;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    // One element per cell, marked used where an item lies.
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        while (m_elements.Count < w * h) m_elements.Add(new GameObject("element").AddComponent<InventoryElement>());
        if (m_elements.Count > w * h) m_elements.RemoveRange(w * h, m_elements.Count - w * h);
        for (int i = 0; i < m_elements.Count; i++)
        {
            m_elements[i].m_pos = new Vector2i(i % w, i / w);
            m_elements[i].m_used = m_inventory.GetItemAt(i % w, i / w) != null;
        }
    }

    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
        => m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public Container m_currentContainer;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public GameObject m_dragGo;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Awake()
    {
        instance = this;
        m_playerGrid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
        m_containerGrid = new GameObject("ContainerGrid").AddComponent<InventoryGrid>();
        m_playerGrid.m_onSelected = m_containerGrid.m_onSelected = OnSelectedItem;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (container != null) { CloseContainer(); m_currentContainer = container; container.m_inUse = true; }
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        SetupDragItem(null, null, 1);
        CloseContainer();
    }

    public void CloseContainer()
    {
        if (m_currentContainer == null) return;
        if (m_dragInventory == m_currentContainer.GetInventory()) SetupDragItem(null, null, 1);
        m_currentContainer.m_inUse = false;
        m_currentContainer = null;
    }

    public void Update()
    {
        if (!m_visible || Player.m_localPlayer == null) return;
        m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, m_dragItem);
        UpdateContainer(Player.m_localPlayer);
    }

    // The open chest's grid follows its inventory; a chest that is gone closes.
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer != null && !m_currentContainer) m_currentContainer = null;
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount;
        if (item != null) m_dragGo = new GameObject("DragItem");
    }

    // With an item in hand a click puts it down at pos; otherwise it picks up what lies there,
    // or with Move sends it to the other grid's inventory.
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move && m_currentContainer != null)
        {
            var to = grid == m_playerGrid ? m_currentContainer.GetInventory() : Player.m_localPlayer.GetInventory();
            var cell = to.FindEmptySlot(true);
            if (cell.x >= 0) to.MoveItemToThis(grid.GetInventory(), item, item.m_stack, cell.x, cell.y);
        }
        else SetupDragItem(item, grid.GetInventory(), mod == InventoryGrid.Modifier.Split ? Math.Max(1, item.m_stack / 2) : item.m_stack);
    }
}

// Stands in for the game's inventory: a width by height grid of ItemDrop.ItemData. AddItem fills
// matching stacks first, then free cells; weight is stack times unit weight.
using System;
using System.Collections.Generic;
using System.Linq;

public class Inventory
{
    readonly string m_name;
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = topFirst ? 0 : m_height - 1; topFirst ? y < m_height : y >= 0; y += topFirst ? 1 : -1)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    // Tops up stacks of the same item and quality, then puts what is left in free cells; false when
    // not all of it fits (what fits stays added, as in the game).
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (var s in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality))
        {
            int n = Math.Min(left, s.m_shared.m_maxStackSize - s.m_stack);
            if (n > 0) { s.m_stack += n; left -= n; }
        }
        while (left > 0)
        {
            var cell = FindEmptySlot(true);
            if (cell.x < 0) break;
            var part = item.Clone();
            part.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            part.m_gridPos = cell;
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return left == 0;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) Changed();
        return removed;
    }

    public void Changed() => m_onChanged?.Invoke();
}

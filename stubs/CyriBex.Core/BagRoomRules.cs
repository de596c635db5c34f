// Stands in for the core plug-in's bag-room rule: whether incoming items all fit a bag's rows
// from a first row up to a row count, counting the purse first, then the room on stacks that
// may take merges (not fixed ones), then free cells that are not blocked.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    public static class BagRoomRules
    {
        public static bool FitsRows(Inventory bag, int firstRow, int rows, Func<int, int, bool> blocked, Func<ItemDrop.ItemData, bool> fixedItem,
            IList<ItemDrop.ItemData> incoming, Func<ItemDrop.ItemData, int> purse)
        {
            if (bag == null || incoming == null) return false;
            var stacks = bag.GetAllItems().Where(i => fixedItem == null || !fixedItem(i)).Select(i => (Item: i, Room: Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack))).ToList();
            var taken = new HashSet<(int, int)>(bag.GetAllItems().Select(i => (i.m_gridPos.x, i.m_gridPos.y)));
            var free = new Queue<(int, int)>();
            for (int y = Math.Max(0, firstRow); y < Math.Min(rows, bag.GetHeight()); y++)
                for (int x = 0; x < bag.GetWidth(); x++)
                    if (!taken.Contains((x, y)) && (blocked == null || !blocked(x, y))) free.Enqueue((x, y));
            foreach (var item in incoming)
            {
                if (item == null) continue;
                int left = item.m_stack - Math.Max(0, purse?.Invoke(item) ?? 0);
                for (int i = 0; i < stacks.Count && left > 0; i++)
                {
                    if (stacks[i].Room <= 0 || !InventoryStackRules.CanMerge(item, stacks[i].Item)) continue;
                    int add = Math.Min(left, stacks[i].Room);
                    stacks[i] = (stacks[i].Item, stacks[i].Room - add);
                    left -= add;
                }
                while (left > 0)
                {
                    if (free.Count == 0) return false;
                    free.Dequeue();
                    int add = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
                    stacks.Add((item, Math.Max(1, item.m_shared.m_maxStackSize) - add));
                    left -= add;
                }
            }
            return true;
        }
    }
}

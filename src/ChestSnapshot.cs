/*
 * Captures each item with its stack size and cell as they are at capture time. Restore clears the
 * list and refills it in captured order, writing those values back to each item first.
 */
namespace CyriBex.Inventory;

using System;
using System.Collections.Generic;

public sealed class ChestSnapshot<T>
{
    private readonly List<Slot> _slots = new List<Slot>();

    public int Count { get { return _slots.Count; } }

    public static ChestSnapshot<T> Capture(IEnumerable<T> items,
        Func<T, int> stack, Func<T, int> x, Func<T, int> y)
    {
        var snapshot = new ChestSnapshot<T>();
        foreach (T item in items)
            snapshot._slots.Add(new Slot { Item = item,
                Stack = stack(item), X = x(item), Y = y(item) });
        return snapshot;
    }

    public void Restore(IList<T> items, Action<T, int> stack,
        Action<T, int, int> cell)
    {
        // Items added after the capture are dropped, since the list is rebuilt only from the
        // snapshot.
        items.Clear();
        foreach (Slot slot in _slots)
        {
            stack(slot.Item, slot.Stack);
            cell(slot.Item, slot.X, slot.Y);
            items.Add(slot.Item);
        }
    }

    private struct Slot
    {
        public T Item;
        public int Stack;
        public int X;
        public int Y;
    }
}

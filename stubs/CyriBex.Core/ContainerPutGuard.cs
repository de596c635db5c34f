// Stands in for the core plug-in's container put guard: what a container takes (no quest items,
// nothing into a missing inventory) and how many units of an item one of its cells holds.
using System.Linq;

namespace CyriBex.Core
{
    public static class ContainerPutGuard
    {
        // The guard of one holder inventory (null: the player's own).
        public readonly struct Guard
        {
            public Inventory Holder { get; }
            public Guard(Inventory holder) => Holder = holder;
        }

        public static Guard Guards(Inventory holder) => new Guard(holder);

        public static int StackSize(Guard guard, ItemDrop.ItemData held) => held == null ? 0 : System.Math.Max(1, held.m_shared.m_maxStackSize);

        public static int CellSize(Inventory target, ItemDrop.ItemData item) => StackSize(Guards(target), item);

        public static int FreeStackSpace(Inventory target, ItemDrop.ItemData item) => target == null || item == null ? 0
            : target.GetAllItems().Where(s => s != item && InventoryStackRules.CanMerge(item, s)).Sum(s => System.Math.Max(0, CellSize(target, item) - s.m_stack));

        // Whether the container refuses amount units of the item (amount 0: the item at all).
        public static bool Refuses(Inventory target, ItemDrop.ItemData item, int amount) =>
            target == null || item == null || item.m_shared.m_questItem || amount < 0;
    }
}

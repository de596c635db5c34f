// Stands in for the core plug-in's stack rules: which items stack together (same item, same
// quality, no custom data payload unless both payloads are equal and asked for), how much room
// an inventory's stacks have left, and whether a move may touch a stack.
using System.Linq;

namespace CyriBex.Core
{
    public static class InventoryStackRules
    {
        // Items carrying custom data keep it to themselves and never merge.
        public static bool MayStack(ItemDrop.ItemData item) => item != null && item.m_customData.Count == 0;

        public static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
            a != null && b != null && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

        // Same item at any quality.
        public static bool Similar(ItemDrop.ItemData a, ItemDrop.ItemData b) => a != null && b != null && a.m_shared.m_name == b.m_shared.m_name;

        public static string StackIdentity(ItemDrop.ItemData item) => item.m_shared.m_name + "#" + item.m_quality;

        // Whether a and b are one stackable kind; with sameData, equal payloads may merge too.
        public static bool CanMerge(ItemDrop.ItemData a, ItemDrop.ItemData b, bool sameData = false) =>
            SameKind(a, b) && a.m_shared.m_maxStackSize > 1 && b.m_shared.m_maxStackSize > 1 &&
            (MayStack(a) && MayStack(b) || sameData && a.m_customData.Count == b.m_customData.Count && !a.m_customData.Except(b.m_customData).Any());

        // Room left on the inventory's stacks that the item may merge into.
        public static int FreeStackSpace(Inventory inventory, ItemDrop.ItemData item) =>
            inventory.GetAllItems().Where(stack => stack != item && CanMerge(item, stack)).Sum(stack => System.Math.Max(0, stack.m_shared.m_maxStackSize - stack.m_stack));

        // Whether stack units of the item fit on its stacks and in the free cells.
        public static bool Fits(Inventory inventory, ItemDrop.ItemData item, int stack, int freeCells) =>
            stack <= FreeStackSpace(inventory, item) + System.Math.Max(0, freeCells) * item.m_shared.m_maxStackSize;

        // A move of count out of stack, onto an empty cell or a stack both sides allow to merge.
        public static bool CanMove(bool itemMerges, bool existingMerges, bool hasExisting, int stack, int count) =>
            count > 0 && count <= stack && (!hasExisting || itemMerges && existingMerges);

        // Units moved from source onto target carry the source's cheat flag with them.
        public static void PreserveCheatFlag(ItemDrop.ItemData target, ItemDrop.ItemData source)
        {
            if (target == null || source == null || ReferenceEquals(target, source)) return;
            if (source.m_cheated) target.m_cheated = true;
        }

        public static bool CanSpendFromBag(Inventory from, ItemDrop.ItemData item, int amount) =>
            from != null && item != null && from.GetAllItems().Contains(item) && amount > 0 && amount <= item.m_stack;
    }
}

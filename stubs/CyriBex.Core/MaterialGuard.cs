// Stands in for the core plug-in's material guard: materials lying in locked cells are held back
// from crafting; CountWithLocked counts them all, and BagLocksChanged tells listeners the locked
// cells moved.
using System;
using System.Linq;

namespace CyriBex.Core
{
    public static class MaterialGuard
    {
        public static event Action Changed;

        public static void BagLocksChanged() => Changed?.Invoke();

        public static int CountWithLocked(Inventory inventory, string name) =>
            inventory == null ? 0 : inventory.GetAllItems().Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    }
}

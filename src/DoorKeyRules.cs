/*
 * Decides whether a door needs a key, tries to open it, and gives the key cost.
 */
using System;

namespace CyriBex.Inventory
{
    /// <summary>Pure decisions behind keys (no Unity/Valheim types).</summary>
    public static class DoorKeyRules
    {
        public static bool RequiresKey(long unlock)
        {
            return unlock == 0;
        }

        public static bool TryOpen(long unlock, int state, Func<bool> open)
        {
            // Because of short-circuiting, open runs only for a keyed door in state 0.
            return RequiresKey(unlock) && state == 0 && open();
        }

        public static int Charge(int stack)
        {
            // Any positive stack costs exactly one; an empty stack costs nothing.
            return stack > 0 ? 1 : 0;
        }
    }
}

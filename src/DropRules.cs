using System;

/* Pure rules for the drop guard and for splitting a stack above its
   maximum. */
namespace CyriBex.Inventory {
    // A drop passes when the guard is off, the action is no drop, or the
    // drop key is held.
    public static class DropRules {
        public static bool Allowed(bool enabled, bool uiDrop, bool modifierHeld) {
            return !enabled || !uiDrop || modifierHeld;
        }

        public static bool SplitRequired(int stack, int maximum) {
            return stack > maximum;
        }

        // Units above the first full stack that are split off, at most
        // `limit` further full stacks.
        public static int SplitUnits(int stack, int maximum, int limit) {
            // Non-positive maximum or limit, or a stack within the maximum, splits nothing.
            if (maximum < 1 || limit < 1 || stack <= maximum) return 0;
            // Stack 250, maximum 100, limit 1: min(150, 100) = 100. The long math keeps maximum *
            // limit from overflowing.
            return (int)Math.Min((long)stack - maximum, (long)maximum * limit);
        }

        public static int SplitLeft(int stack, int maximum, int limit) {
            if (maximum < 1 || stack <= maximum) return 0;
            // Units that stay over after the split. For the example above: 250 - 100 - 100 = 50.
            return stack - maximum - SplitUnits(stack, maximum, limit);
        }
    }
}

/*
 * Decides what the quick-use keys act on, using only plain data. It checks whether a food may be
 * eaten given what is already eaten, finds the first usable mead cell, and tells which rows carry
 * an action.
 */
using System.Collections.Generic;

namespace CyriBex.Inventory
{
    /// <summary>Pure decisions behind the quick-use keys (no Unity/Valheim types).</summary>
    public static class ConsumeRules
    {
        public const int Stomach = 3;

        public struct Eaten
        {
            public string Name;
            public bool Again;
        }

        public struct Mead
        {
            public int Stack;
            public bool LevelAllowed;
            public bool Running;
        }

        public static bool EatNow(IList<Eaten> eaten, string name, bool food, int stack, bool levelAllowed)
        {
            // Non-food, an empty stack, a disallowed level and a missing name all refuse at once;
            // a null list counts as nothing eaten.
            if (!food || stack <= 0 || !levelAllowed || string.IsNullOrEmpty(name)) { return false; }
            int count = eaten == null ? 0 : eaten.Count;
            for (int i = 0; i < count; i++)
            {
                // A food already eaten is decided by its own Again flag, even when the stomach is
                // full.
                if (eaten[i].Name == name) { return eaten[i].Again; }
            }
            // A new food needs a free slot, so with three entries eaten it returns false.
            return count < Stomach;
        }

        public static int NextMead(IList<Mead> cells)
        {
            if (cells == null) { return -1; }
            for (int i = 0; i < cells.Count; i++)
            {
                // Returns the index of the first cell that has stock, is allowed at the level and
                // is not running; otherwise -1.
                if (cells[i].Stack > 0 && cells[i].LevelAllowed && !cells[i].Running) { return i; }
            }
            return -1;
        }

        public static bool RowHasAction(int row, bool dedicated)
        {
            return dedicated && (row == 0 || row == 1);
        }
    }
}

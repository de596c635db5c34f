/*
 * Pure rules for the keep-on-death choice: the three option names, how an old stored value maps
 * onto them, which items a mode keeps, and the label a death card shows.
 */
using CyriBex.Core;

namespace CyriBex.Inventory
{
    public static class KeepOnDeathRules
    {
        public const string Nothing = "Nothing";
        public const string Worn = "Worn and action bar";
        public const string Everything = "Everything";

        public static readonly string[] Options = { Nothing, Worn, Everything };

        // A true/false value counts as everything when true.
        public static string Migrate(string old)
        {
            bool on;
            // "True" or "Everything" gives Everything, and "False" or any unknown text gives
            // Nothing.
            if ((bool.TryParse(old, out on) && on) || old == Everything) return Everything;
            return old == Worn ? Worn : Nothing;
        }

        public static bool Keep(string mode, bool equipped, int row)
        {
            // Worn keeps equipped items and any item in grid row 0.
            return mode == Everything || (mode == Worn && (equipped || row == 0));
        }

        public static string Kept(string mode)
        {
            if (mode == Everything) return Lang.T("inventory.all_items", "All items");
            return mode == Worn ? Worn : null;
        }
    }
}

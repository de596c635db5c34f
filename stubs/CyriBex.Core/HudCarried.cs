// Stands in for the core plug-in's HUD of carried slot items: how many food, mead and ammo boxes
// it shows, and the module's hook that names the items for each group's boxes. No screen here.
using System;

namespace CyriBex.Core
{
    public static class HudCarried
    {
        static SlotCounts _counts = SlotCounts.Default;

        // Items for a group's boxes (group, box count); null shows the boxes empty.
        public static Func<HudGroup, int, ItemDrop.ItemData[]> SlotItems;

        public static void SetCounts(SlotCounts counts) => _counts = counts;
    }

    // Names the source under which a module keeps items for a player in one world.
    public static class KeptRules
    {
        public static string Source(string module, long world) => module + ":" + world.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

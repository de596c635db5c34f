// Stands in for the core plug-in's food and mead countdowns on the HUD: the foods a player has
// running (name, item, the share of its strength left) as entries, how the HUD's food cells map to
// them, the label each shows (urgent when little is left), and whether a mead's effect runs.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyriBex.Core
{
    public static class FoodCountdownRules
    {
        // The most food cells the HUD shows.
        public const int MaxEntries = 5;
        public const float UrgentShare = 0.25f;

        public sealed class Entry
        {
            public string Name;
            public bool Active;
            public float Left;
            public ItemDrop.ItemData Item;
        }

        public sealed class State
        {
            public IReadOnlyList<Entry> Entries { get; }

            public State(IEnumerable<Entry> active)
            {
                var entries = active.Take(MaxEntries).ToList();
                while (entries.Count < MaxEntries) entries.Add(new Entry());
                Entries = entries;
            }

            // Whether the running entries are exactly the named foods.
            public bool MatchesActive(ICollection<string> names) =>
                Entries.Where(e => e.Active).Select(e => e.Name).OrderBy(n => n).SequenceEqual(names.OrderBy(n => n));

            public int Find(string name)
            {
                for (int i = 0; name != null && i < Entries.Count; i++) if (Entries[i].Active && Entries[i].Name == name) return i;
                return -1;
            }

            // The entry each cell's food runs in (-1: none), each entry given to one cell at most.
            public int[] SlotMap(string[] names)
            {
                var used = new HashSet<int>();
                return names.Select(name =>
                {
                    for (int i = 0; name != null && i < Entries.Count; i++)
                        if (Entries[i].Active && Entries[i].Name == name && used.Add(i)) return i;
                    return -1;
                }).ToArray();
            }
        }

        public static string StackLabel(int count) => count > 1 ? count.ToString(CultureInfo.InvariantCulture) : "";

        public static string Label(Entry entry, out bool urgent)
        {
            urgent = entry != null && entry.Active && entry.Left < UrgentShare;
            return entry == null || !entry.Active ? "" : ((int)System.Math.Round(entry.Left * 100f)).ToString(CultureInfo.InvariantCulture) + "%";
        }
    }

    public sealed class FoodCountdown
    {
        public FoodCountdownRules.State State { get; }

        public FoodCountdown(FoodCountdownRules.State state) => State = state;

        // The player's running foods, in the order eaten, each with the share of its time left.
        public static FoodCountdown Read(Player player) =>
            new FoodCountdown(new FoodCountdownRules.State(player == null ? Enumerable.Empty<FoodCountdownRules.Entry>() : player.GetFoods().Select(f => new FoodCountdownRules.Entry
            {
                Name = f.m_item.m_shared.m_name,
                Active = true,
                Left = f.m_item.m_shared.m_foodBurnTime > 0f ? System.Math.Clamp(f.m_time / f.m_item.m_shared.m_foodBurnTime, 0f, 1f) : 0f,
                Item = f.m_item
            })));

        public ItemDrop.ItemData Item(int entry) => entry >= 0 && entry < State.Entries.Count ? State.Entries[entry].Item : null;

        public static string Label(FoodCountdownRules.Entry entry, out bool urgent) => FoodCountdownRules.Label(entry, out urgent);
    }

    public static class MeadCountdown
    {
        // A mead: a consumable that feeds nothing and gives an effect.
        public static bool IsMead(ItemDrop.ItemData.SharedData shared) =>
            shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && shared.m_food <= 0f && shared.m_consumeStatusEffect;

        // Shown on a mead's cell while its effect runs on the player.
        public static string Label(Player player, ItemDrop.ItemData item) =>
            player != null && item != null && IsMead(item.m_shared) && player.GetSEMan().HaveStatusEffect(item.m_shared.m_consumeStatusEffect.NameHash())
                ? Lang.T("core.mead.running", "on") : "";
    }
}

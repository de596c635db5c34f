// Stands in for the core plug-in's backpacks: the pack items it knows (prefab name and the
// inventory rows each adds; no src file names a pack prefab, so the list starts empty and the host
// registers the packs its world has), whether packs are available (bound to a module's setting), the
// rules for rows and for turning packs off, and the worn pack each player shows (kept in its ZDO).
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    public static class PackRules
    {
        public sealed class Pack
        {
            public string Prefab { get; }
            public int Rows { get; }
            public Pack(string prefab, int rows) { Prefab = prefab; Rows = rows; }
        }

        static readonly List<Pack> _all = new List<Pack>();
        public static IReadOnlyList<Pack> All => _all;

        // A pack item the host's world has: its prefab and the rows it adds (registered again: new rows).
        public static void Register(string prefab, int rows)
        {
            _all.RemoveAll(p => p.Prefab == prefab);
            _all.Add(new Pack(prefab, rows));
        }

        public static bool Is(string prefab) => prefab != null && All.Any(p => p.Prefab == prefab);

        public static int Rows(string prefab) => All.FirstOrDefault(p => p.Prefab == prefab)?.Rows ?? 0;

        // Rows a saved pack brings back: only the pack marked for the pack slot, equipped or worn.
        public static int RestoreRows(string prefab, bool marked, bool equipped, bool worn) => marked || equipped || worn ? Rows(prefab) : 0;

        public static int RestoreRows(string prefab, bool equipped, bool worn) => equipped || worn ? Rows(prefab) : 0;
    }

    public static class PackToggleRules
    {
        public static int Rows(bool enabled, string prefab) => enabled ? PackRules.Rows(prefab) : 0;

        // Packs stay on while one is worn whose contents would not fit back without it.
        public static bool RefuseDisable(bool on, bool worn, bool fits) => !on && worn && !fits;
    }

    public static class PackAvailability
    {
        static Setting<bool> _bound;

        public static bool Enabled => _bound != null && _bound.Value;

        public static void Bind(Setting<bool> setting) => _bound = setting;
    }

    // The pack a player shows on its back, published in its ZDO for everyone who draws it.
    public static class PackWorn
    {
        public static readonly int Hash = "cyribex.core.pack_worn".GetStableHashCode();
        static readonly Dictionary<Player, string> _worn = new Dictionary<Player, string>();

        // loaded: the player was just loaded, so the name is written even when it looks unchanged.
        public static void Set(Player player, string prefab, bool loaded = false)
        {
            if (player == null) return;
            if (!loaded && _worn.TryGetValue(player, out var old) && old == prefab) return;
            _worn[player] = prefab;
            var zdo = player.m_nview != null && player.m_nview.IsValid() ? player.m_nview.GetZDO() : null;
            zdo?.Set(Hash, prefab ?? "");
        }
    }
}

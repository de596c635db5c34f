// Stands in for the core plug-in's panel ownership: which inventory surfaces this plug-in may
// take over, stepping aside from the inventory grid when another slot plug-in is loaded, and from
// a surface another loaded plug-in owns.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;

namespace CyriBex.Core
{
    public enum PanelSurface
    {
        Inventory,
        Presentation,
        Crafting,
        Grave,
    }

    public static class ForeignSlots
    {
        // GUIDs of other plug-ins that add equipment slots to the inventory (none known here).
        public static readonly HashSet<string> Guids = new HashSet<string>();

        public static bool Present => Chainloader.PluginInfos.Keys.Any(Guids.Contains);
    }

    public static class PanelOwners
    {
        // Surfaces another loaded plug-in has taken over, by that plug-in's GUID.
        public static readonly Dictionary<PanelSurface, string> Others = new Dictionary<PanelSurface, string>();

        public static bool CanUse(PanelSurface surface) =>
            !(ForeignSlots.Present && (surface == PanelSurface.Inventory || surface == PanelSurface.Presentation))
            && !(Others.TryGetValue(surface, out var owner) && Chainloader.PluginInfos.ContainsKey(owner));
    }
}

// Stands in for the core plug-in itself: the BepInEx plug-in the inventory plug-in depends on.
// Loading it is all it does here; its pieces are the static classes beside this file.
using BepInEx;

namespace CyriBex.Core
{
    [BepInPlugin(Guid, "Cyribex: Core", "1.0.0")]
    public class CorePlugin : BaseUnityPlugin
    {
        public const string Guid = "miteren.cyribex.core";
    }
}

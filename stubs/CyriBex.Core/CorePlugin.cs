// Stands in for the core plug-in itself: the BepInEx plug-in the inventory plug-in depends on.
// Loading it patches the game's death and grave take-back with the core's grave hooks (Death.cs);
// its other pieces are the static classes beside this file.
using BepInEx;
using HarmonyLib;

namespace CyriBex.Core
{
    [BepInPlugin(Guid, "Cyribex: Core", "1.0.0")]
    public class CorePlugin : BaseUnityPlugin
    {
        public const string Guid = "miteren.cyribex.core";

        // Once for each game: a joined game loads its own copy of the game's methods.
        static bool _patched;

        void Awake()
        {
            if (!_patched) new Harmony(Guid).PatchAll(typeof(GraveHooks));
            _patched = true;
        }
    }
}

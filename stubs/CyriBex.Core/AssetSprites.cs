// Stands in for the core plug-in's sprites shipped with it as assets, looked up by name: one
// blank sprite made per name (no art here), as the UI kit's glyphs are.
using UnityEngine;

namespace CyriBex.Core
{
    public static class AssetSprites
    {
        public static Sprite Get(string name) => string.IsNullOrEmpty(name) ? null : CyriBex.UI.Glyphs.Get("asset:" + name);
    }
}

// Stands in for the core plug-in's death pieces: the signature item every player keeps on death
// (set by the host; none by default), and the death card's hook naming what a module kept.
using System;

namespace CyriBex.Core
{
    public static class DeathItemRetention
    {
        public static string SignaturePrefab;

        public static int SignaturePrefabHash => string.IsNullOrEmpty(SignaturePrefab) ? 0 : SignaturePrefab.GetStableHashCode();

        public static bool AlwaysKeeps(ItemDrop.ItemData item) =>
            SignaturePrefabHash != 0 && item?.m_dropPrefab != null && item.m_dropPrefab.name.GetStableHashCode() == SignaturePrefabHash;
    }

    public static class DeathCard
    {
        // The line the death card shows for what the module kept; null shows none.
        public static Func<string> Kept;
    }
}

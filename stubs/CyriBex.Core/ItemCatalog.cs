// Stands in for the core plug-in's item catalog: the native stack size and weight of each item's
// shared data, first seen before any module edits them, and the hook through which a module that
// scales stacks tells runtime-made prefabs the native values.
using System;
using System.Collections.Generic;
// The game stand-in keeps SharedData beside ItemData; where it nests it in ItemData, this names
// ItemDrop.ItemData.SharedData instead.
using SharedData = ItemDrop.ItemData.SharedData;

namespace CyriBex.Core
{
    public static class RuntimePrefabs
    {
        public static Func<SharedData, (int Maximum, float Weight)?> ItemStackBaseline;
    }

    public static class VanillaItemCatalog
    {
        static readonly Dictionary<SharedData, (int Maximum, float Weight)> _native = new Dictionary<SharedData, (int, float)>();

        // Records the item's native values the first time, before a module edits its stack data.
        public static void BeforeStackEdit(ItemDrop.ItemData item)
        {
            var shared = item?.m_shared;
            if (shared != null && !_native.ContainsKey(shared)) _native[shared] = (shared.m_maxStackSize, shared.m_weight);
        }

        // Records every item prefab the object database holds.
        public static void Capture(ObjectDB db)
        {
            if (db == null) return;
            foreach (var prefab in db.m_items)
                if (prefab != null && prefab.GetComponent<ItemDrop>() is { } drop) BeforeStackEdit(drop.m_itemData);
        }
    }
}

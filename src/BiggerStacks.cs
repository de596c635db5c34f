/*
 * Multiplies item stack sizes by a synced factor and rescales per-unit weight with them. A bulk
 * table can list per-prefab limits, while coins are pinned at 999 and game keys at 10. Each
 * SharedData's native maximum and weight are recorded in Originals, weakly keyed, and every write
 * is recomputed from that record rather than from the current, possibly already scaled, values.
 * Scaling runs when items wake, are added or checked, when an inventory's weight updates, when
 * ObjectDB loads or copies, and when the factor or table changes; those changes also refresh
 * nearby drops, humanoids and chests. Unload writes factor one back with listings and the key pin
 * off, then forgets all records.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static class BiggerStacks
    {
        /// <summary>
        /// Null before Init and after Unload; most methods treat null as not loaded and return
        /// early.
        /// </summary>
        private static Setting<float> _factor;
        private static BulkTable<StackRow> _table;
        /// <summary>
        /// True only during the final write in Unload, where it turns off both listed limits and
        /// the key pin.
        /// </summary>
        private static bool _unloading;

        /// <summary>
        /// Reads the recorded native maximum, preferring the drop prefab's shared data; if nothing
        /// is recorded yet, OriginalFor records the current value as native.
        /// </summary>
        internal static int VanillaMaximum(ItemDrop.ItemData item)
        {
            return OriginalFor(Source(item)?.m_shared ?? item.m_shared).Maximum;
        }

        internal static int EffectiveMaximum(ItemDrop.ItemData item)
        {
            // When not loaded, whatever the shared data currently holds is returned.
            if (_factor == null)
            {
                return item.m_shared.m_maxStackSize;
            }
            var original = OriginalFor(Source(item)?.m_shared ?? item.m_shared);
            // The live prefab name is preferred, and the recorded name covers items without a drop
            // prefab.
            string prefab = PrefabName(item) ?? original.Prefab;
            // Computes the limit Set would write, without touching the shared data.
            return Maximum(original.Maximum, StackRules.Factor(_factor.Value), prefab, CoinRules.IsCoin(prefab, item.m_shared.m_name), KeyRingRules.IsGameKey(prefab));
        }

        public static void Init(SettingsPage page)
        {
            _factor = page.Slider("stack_multiplier", "Stack multiplier", 2f, 1f, 10f, 1f, SettingPolicy.Synced);
            _factor.Changed += Changed;
            // If table registration fails, only a warning is logged; stacks still scale by factor,
            // and _listed stays empty, so no listed limits apply.
            try
            {
                _table = BulkTables.Register<StackRow>("inventory", "stacks",
                    StackTableRules.Read, new BulkTableBounds(256 * 1024, 1024, 65536, 6));
                _listed = StackTableRules.Index(_table.Rows);
                _table.Changed += TableChanged;
            }
            catch (Exception ex)
            {
                MwLog.WarnOnce("inventory stack table",
                    "The item stack table is not in use: " + ex.Message);
            }
            var harmony = new Harmony("miteren.cyribex.inventory.stacks");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "inventory stacks");
            // The native values, never our scaled ones.
            RuntimePrefabs.ItemStackBaseline = StackBaseline;
            Ledger.Add("inventory stack originals", Unload);
            // Scales whatever ObjectDB already holds when init runs late.
            Apply();
        }

        private static void Unload()
        {
            RuntimePrefabs.ItemStackBaseline = null;
            _factor.Changed -= Changed;
            _factor = null;
            if (_table != null)
            {
                _table.Changed -= TableChanged;
                _table.Dispose();
                _table = null;
            }
            _listed = new Dictionary<string, int>();
            // With _factor, _table and _listed already cleared, this flag makes the factor-one
            // write skip listings and the key pin; the finally resets it even if a write throws.
            _unloading = true;
            try
            {
                ApplyKnown(1);
            }
            finally
            {
                _unloading = false;
            }
            // Fresh tables drop every record, so a later Init reads natives from scratch.
            Originals = new ConditionalWeakTable<ItemDrop.ItemData.SharedData, Original>();
            ScaledInventories = new ConditionalWeakTable<global::Inventory, ScaledInventory>();
            Known.Clear();
            _pruneAt = 256;
        }

        /// <summary>
        /// Stores the ObjectDB prefab name on the native record, so items whose own prefab lookup
        /// fails still have a name for listings.
        /// </summary>
        private static void Name(ItemDrop.ItemData item, string prefab)
        {
            if (item?.m_shared == null || _factor == null || string.IsNullOrEmpty(prefab))
            {
                return;
            }
            OriginalFor(Source(item)?.m_shared ?? item.m_shared).Prefab = prefab;
        }

        /// <summary>
        /// Finds the native record through the drop prefab's data when possible, refreshes its name
        /// and coin and key flags, then rewrites the item's own shared data from that record.
        /// </summary>
        private static void Scale(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || _factor == null)
            {
                return;
            }
            var source = Source(item);
            if (source?.m_shared != null)
            {
                VanillaItemCatalog.BeforeStackEdit(source);
            }
            string prefab = PrefabName(item);
            var originalShared = source?.m_shared ?? item.m_shared;
            var original = OriginalFor(originalShared);
            if (prefab != null)
            {
                original.Prefab = prefab;
            }
            // The coin and key flags are recomputed on every call from the recorded name, which
            // covers a null prefab.
            original.Coin = CoinRules.IsCoin(original.Prefab, item.m_shared.m_name);
            original.Key = KeyRingRules.IsGameKey(original.Prefab);
            // When the item uses its prefab's data, shared and source are the same object, and the
            // data is rewritten in place from its own record.
            ScaleShared(item.m_shared, source?.m_shared ?? item.m_shared, StackRules.Factor(_factor.Value));
        }

        // The drop prefab's own item data, not the live instance's.
        private static ItemDrop.ItemData Source(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab == null ? null : item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData;
        }

        // Null when the item has no drop prefab.
        private static string PrefabName(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab == null ? null : item.m_dropPrefab.name;
        }

        /// <summary>
        /// Returns the recorded native pair, or null for shared data that has no record in
        /// Originals.
        /// </summary>
        private static (int Maximum, float Weight)? StackBaseline(ItemDrop.ItemData.SharedData shared)
        {
            return Originals.TryGetValue(shared, out var original) ? (original.Maximum, original.Weight) : ((int Maximum, float Weight)?)null;
        }

        /// <summary>
        /// First sight records the current values as native, so this must run before the data is
        /// first scaled; ScaleShared calls it before writing anything.
        /// </summary>
        private static Original OriginalFor(ItemDrop.ItemData.SharedData shared)
        {
            return Originals.TryGetValue(shared, out var original) ? original : Remember(shared, shared.m_maxStackSize, shared.m_weight);
        }

        /// <summary>
        /// Overwrites the maximum and weight on an existing record. Each new record also gets a
        /// weak entry in Known, because ApplyKnown cannot enumerate the ConditionalWeakTable.
        /// </summary>
        private static Original Remember(ItemDrop.ItemData.SharedData shared, int maximum, float weight)
        {
            if (!Originals.TryGetValue(shared, out var original))
            {
                // Dead entries are dropped once the list reaches the threshold, so Known does not
                // grow without bound.
                if (Known.Count >= _pruneAt)
                {
                    PruneKnown();
                }
                original = new Original();
                Originals.Add(shared, original);
                Known.Add(new WeakReference<ItemDrop.ItemData.SharedData>(shared));
            }
            original.Maximum = maximum;
            original.Weight = weight;
            return original;
        }

        private static void PruneKnown()
        {
            // Compacts the list in place, keeping order, by copying live entries forward over dead
            // ones.
            int kept = 0;
            for (int i = 0; i < Known.Count; i++)
            {
                if (Known[i].TryGetTarget(out _))
                {
                    Known[kept++] = Known[i];
                }
            }
            // Example: 300 entries with 100 alive leave 100 and set the threshold to max(256, 200)
            // = 256.
            Known.RemoveRange(kept, Known.Count - kept);
            // The next prune waits until the survivors have doubled.
            _pruneAt = Math.Max(256, kept * 2);
        }

        /// <summary>
        /// Copies the source's native record onto the target's record, so a live item with its own
        /// data is rescaled from the prefab's natives rather than from its own current values.
        /// </summary>
        private static void ScaleShared(ItemDrop.ItemData.SharedData shared, ItemDrop.ItemData.SharedData source, int factor)
        {
            var original = OriginalFor(source);
            var target = Remember(shared, original.Maximum, original.Weight);
            target.Coin = original.Coin;
            target.Key = original.Key;
            target.Prefab = original.Prefab;
            Set(shared, original, factor);
        }

        private static void Set(ItemDrop.ItemData.SharedData shared, Original original, int factor)
        {
            shared.m_maxStackSize = Maximum(original.Maximum, factor, original.Prefab, original.Coin, original.Key);
            // Coins keep their native weight; every other item gets StackRules.Weight of its
            // natives.
            shared.m_weight = original.Coin ? original.Weight : StackRules.Weight(original.Weight, original.Maximum, factor);
        }

        /// <summary>
        /// Gives 0 during unload, for a null prefab, or for a prefab with no listing.
        /// </summary>
        private static int Listed(string prefab)
        {
            return !_unloading && prefab != null && _listed.TryGetValue(prefab, out int limit) ? limit : 0;
        }

        // Coins stay pinned at 999 and game keys at 10 while loaded; every other
        // prefab follows its listed limit or the factor.
        private static int Maximum(int native, int factor, string prefab, bool coin, bool key)
        {
            if (coin && !_unloading)
            {
                return CoinRules.NativeMaximum;
            }
            return key && !_unloading ? 10 : StackTableRules.Maximum(native, factor, Listed(prefab));
        }

        /// <summary>
        /// Reindexes the table rows and reapplies scaling only when the index actually differs.
        /// </summary>
        private static void TableChanged()
        {
            if (_table == null)
            {
                return;
            }
            var listed = StackTableRules.Index(_table.Rows);
            if (StackTableRules.Same(listed, _listed))
            {
                return;
            }
            // Reapply even at factor one: a listing above the native stack must
            // come back down, and natives reapply to themselves harmlessly.
            _listed = listed;
            // Only while loaded; after Unload there is no factor to apply.
            if (_factor != null)
            {
                Changed();
            }
        }

        // Every shared data still alive, wherever its items are held.
        private static void ApplyKnown(int factor)
        {
            // Pruning first also resets the threshold from the number of survivors.
            PruneKnown();
            foreach (var reference in Known)
            {
                if (reference.TryGetTarget(out var shared) && Originals.TryGetValue(shared, out var original))
                {
                    Set(shared, original, factor);
                }
            }
        }

        /// <summary>
        /// Names and scales every ObjectDB prefab, then rewrites all known data at the current
        /// factor, then scales the local player's inventory.
        /// </summary>
        private static void Apply()
        {
            VanillaItemCatalog.Capture(ObjectDB.instance);
            if (ObjectDB.instance != null)
            {
                foreach (var prefab in ObjectDB.instance.m_items)
                {
                    if (prefab == null)
                    {
                        continue;
                    }
                    var item = prefab.GetComponent<ItemDrop>();
                    if (item != null)
                    {
                        Name(item.m_itemData, prefab.name);
                        Scale(item.m_itemData);
                    }
                }
            }
            // Skipped while not loaded, since there is no factor to write.
            if (_factor != null)
            {
                ApplyKnown(StackRules.Factor(_factor.Value));
            }
            var player = Player.m_localPlayer;
            if (player != null)
            {
                ScaleInventory(player.GetInventory());
            }
            VanillaSaves.Normalize();
        }

        /// <summary>
        /// After reapplying, the local inventory is merged, so stacks can combine under the new
        /// maximum. Loose drops, other humanoids and chests within ChestRegistry.Range are rescaled
        /// without merging.
        /// </summary>
        private static void Changed()
        {
            Apply();
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            Refresh(player.GetInventory(), true);
            var origin = player.transform.position;
            float range = ChestRegistry.Range;
            // Drops are collected before any are edited, so the editing loop does not iterate
            // ItemDrop.s_instances itself.
            Drops.Clear();
            foreach (var drop in ItemDrop.s_instances)
            {
                if (drop != null && ChestRangeRules.Within((drop.transform.position - origin).sqrMagnitude, range))
                {
                    Drops.Add(drop);
                }
            }
            foreach (var drop in Drops)
            {
                if (drop != null)
                {
                    Scale(drop.m_itemData);
                    VanillaSaves.NormalizeLooseDrop(drop);
                }
            }
            Drops.Clear();
            foreach (var character in Character.GetAllCharacters())
            {
                var human = character as Humanoid;
                if (human != null && human != player && ChestRangeRules.Within((human.transform.position - origin).sqrMagnitude, range))
                {
                    Refresh(human.GetInventory(), false);
                }
            }
            // ChestRegistry.Near fills the shared buffer, which is cleared afterwards so no chest
            // references are kept.
            ChestRegistry.Near(origin, range, Chests);
            foreach (var chest in Chests)
            {
                Refresh(chest.m_inventory, false);
            }
            Chests.Clear();
        }

        /// <summary>
        /// Scales every item, then records the factor and item count that InventoryCurrent compares
        /// against.
        /// </summary>
        private static void ScaleInventory(global::Inventory inventory)
        {
            if (inventory == null || _factor == null)
            {
                return;
            }
            foreach (var item in inventory.GetAllItems())
            {
                Scale(item);
            }
            if (!ScaledInventories.TryGetValue(inventory, out var scaled))
            {
                scaled = new ScaledInventory();
                ScaledInventories.Add(inventory, scaled);
            }
            scaled.Factor = StackRules.Factor(_factor.Value);
            // Example: an inventory scaled at factor 2 with 10 items stays current until the
            // factor changes or it holds a different number of items.
            scaled.Count = inventory.GetAllItems().Count;
        }

        private static bool InventoryCurrent(global::Inventory inventory)
        {
            // A null inventory or a missing factor counts as current, so Inserting never rescans
            // in those cases.
            return inventory == null || _factor == null || (ScaledInventories.TryGetValue(inventory, out var scaled) && scaled.Factor == StackRules.Factor(_factor.Value) && scaled.Count == inventory.GetAllItems().Count);
        }

        /// <summary>
        /// Scaling comes before the merge, so merging uses the new maximums; UpdateTotalWeight's
        /// own prefix scales once more before the weight is summed.
        /// </summary>
        private static void Refresh(global::Inventory inventory, bool merge = false)
        {
            if (inventory == null)
            {
                return;
            }
            ScaleInventory(inventory);
            if (merge)
            {
                InventoryActions.Merge(inventory, true);
            }
            inventory.UpdateTotalWeight();
        }

        /// <summary>
        /// Weak keys let shared data be collected normally, and the record goes with it.
        /// </summary>
        private static ConditionalWeakTable<ItemDrop.ItemData.SharedData, Original> Originals = new ConditionalWeakTable<ItemDrop.ItemData.SharedData, Original>();
        private static readonly List<WeakReference<ItemDrop.ItemData.SharedData>> Known = new List<WeakReference<ItemDrop.ItemData.SharedData>>();
        private static int _pruneAt = 256;
        private static Dictionary<string, int> _listed = new Dictionary<string, int>();
        /// <summary>
        /// Holds per inventory the factor and item count from its last full scale.
        /// </summary>
        private static ConditionalWeakTable<global::Inventory, ScaledInventory> ScaledInventories = new ConditionalWeakTable<global::Inventory, ScaledInventory>();
        /// <summary>
        /// Reused buffers, emptied after each use.
        /// </summary>
        private static readonly List<ItemDrop> Drops = new List<ItemDrop>();
        private static readonly List<Container> Chests = new List<Container>();

        /// <summary>
        /// The native maximum and weight of one shared data, plus the flags and prefab name its
        /// limit depends on.
        /// </summary>
        private sealed class Original
        {
            public int Maximum;
            public float Weight;
            public bool Coin;
            public bool Key;
            public string Prefab;
        }

        private sealed class ScaledInventory
        {
            public int Factor;
            public int Count;
        }

        private static class Patches
        {
#pragma warning disable IDE0051
            /// <summary>
            /// Makes weight totals use scaled per-unit weights.
            /// </summary>
            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.UpdateTotalWeight))]
            [HarmonyPrefix]
            private static void WeightChanging(global::Inventory __instance)
            {
                ScaleInventory(__instance);
            }

            // Scale every new item before any inventory holds it.
            [HarmonyPatch(typeof(ItemDrop), "Awake")]
            [HarmonyPostfix]
            private static void Created(ItemDrop __instance)
            {
                Scale(__instance.m_itemData);
            }

            // Scale before the inventory stacks against the maximum.
            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
            [HarmonyPrefix]
            private static void Adding(global::Inventory __instance, ItemDrop.ItemData item)
            {
                Inserting(__instance, item);
            }

            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
            [HarmonyPrefix]
            private static void Placing(global::Inventory __instance, ItemDrop.ItemData item)
            {
                Inserting(__instance, item);
            }

            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
            [HarmonyPrefix]
            private static void Moving(global::Inventory __instance, ItemDrop.ItemData item)
            {
                Inserting(__instance, item);
            }

            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
            [HarmonyPrefix]
            private static void Checking(global::Inventory __instance, ItemDrop.ItemData item)
            {
                Inserting(__instance, item);
            }

            private static void Inserting(global::Inventory __instance, ItemDrop.ItemData item)
            {
                Scale(item);
                // Rescale the whole inventory only when its factor or item
                // count is stale.
                if (!InventoryCurrent(__instance))
                {
                    ScaleInventory(__instance);
                }
            }

            /// <summary>
            /// ObjectDB's Awake and CopyOtherDB both load prefabs, so everything is reapplied
            /// afterwards.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
            [HarmonyPostfix]
            private static void Loaded()
            {
                Apply();
            }

            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
            [HarmonyPostfix]
            private static void Copied()
            {
                Apply();
            }
#pragma warning restore IDE0051
        }
    }
}

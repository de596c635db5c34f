/*
 * Multiplies item stack limits by a slider factor and adjusts item weights to match. It first
 * records each shared item definition's vanilla maximum and weight in a weak table, so values can
 * always be recomputed from the recorded ones. Harmony patches call Scale when an item drop wakes,
 * before an item is added or checked for room, before weights are summed, and after ObjectDB loads
 * or copies. Known keeps weak references to every recorded definition, so ApplyKnown can rewrite
 * them all when the factor or the stack table changes. Init must run first; most paths return
 * while _factor is null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    /// <summary>
    /// Scales item stack sizes and weights by a configurable multiplier.
    /// </summary>
    public static class BiggerStacks
    {
        /// <summary>
        /// Null before Init and after unload; Name, Scale, ScaleInventory and Apply's ApplyKnown
        /// step do nothing while it is null.
        /// </summary>
        private static Setting<float> _factor;

        /// <summary>
        /// Keyed by the shared data object itself, so an entry lives only as long as that object;
        /// the unload callback swaps in a fresh table.
        /// </summary>
        private static ConditionalWeakTable<ItemDrop.ItemData.SharedData, Original>
            Originals = new ConditionalWeakTable<ItemDrop.ItemData.SharedData, Original>();

        /// <summary>
        /// Lets ApplyKnown reach every definition recorded in Originals; entries are weak so dead
        /// definitions can be pruned.
        /// </summary>
        private static readonly List<WeakReference<ItemDrop.ItemData.SharedData>> Known =
            new List<WeakReference<ItemDrop.ItemData.SharedData>>();
        /// <summary>
        /// Known size that triggers a prune in Remember; PruneKnown resets it to twice the live
        /// count, never below 256.
        /// </summary>
        private static int _pruneAt = 256;
        private static BulkTable<StackRow> _table;
        /// <summary>
        /// Prefab name to table stack amount; stays empty when the table failed to register, and is
        /// emptied on unload.
        /// </summary>
        private static Dictionary<string, int> _listed = new Dictionary<string, int>();
        /// <summary>
        /// Set only while the unload callback runs ApplyKnown(1); it turns off the coin and key
        /// caps and table amounts.
        /// </summary>
        private static bool _unloading;
        /// <summary>
        /// Scratch lists reused by Changed and cleared after each use.
        /// </summary>
        private static readonly List<ItemDrop> Drops = new List<ItemDrop>();
        private static readonly List<Container> Chests = new List<Container>();

        /// <summary>
        /// Vanilla values for one shared definition, plus the prefab name and coin and key flags
        /// that choose its cap.
        /// </summary>
        private sealed class Original
        {
            public int Maximum;
            public float Weight;
            public bool Coin;
            public bool Key;
            public string Prefab;
        }

        // The factor each container was last scaled at, and how many items it held.
        private sealed class ScaledInventory
        {
            public int Factor;
            public int Count;
        }

        private static ConditionalWeakTable<global::Inventory, ScaledInventory>
            ScaledInventories = new ConditionalWeakTable<global::Inventory, ScaledInventory>();

        /// <summary>
        /// Reads the prefab's record when the item has a drop prefab, else the item's own; if none
        /// exists yet, the current values are recorded as vanilla.
        /// </summary>
        internal static int VanillaMaximum(ItemDrop.ItemData item) =>
            OriginalFor(Source(item)?.m_shared ?? item.m_shared).Maximum;

        /// <summary>
        /// Order matters: the slider exists before the table handler can call Changed, and Apply
        /// runs last, after patches and the unload entry are in place.
        /// </summary>
        public static void Init(SettingsPage page)
        {
            _factor = page.Slider("stack_multiplier", "Stack multiplier", 2f, 1f, 10f, 1f,
                SettingPolicy.SharedWhenHosting);
            _factor.Changed += Changed;

            try
            {
                _table = BulkTables.Register("inventory", "stacks", StackTableRules.Read,
                    new BulkTableBounds(262144, 1024, 65536, 6));
                // Indexed now so the first Apply already sees table amounts.
                _listed = StackTableRules.Index(_table.Rows);
                _table.Changed += TableChanged;
            }
            catch (Exception e)
            {
                // A failed registration only logs; stacks are still scaled, just with no table
                // amounts.
                MwLog.WarnOnce("inventory stack table", "The item stack table is not in use: " + e.Message);
            }

            var harmony = new Harmony("miteren.cyribex.inventory.stacks");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "inventory stacks");
            // Unload callback: detaches both handlers and disposes the table, then rewrites every
            // known definition at factor 1 with caps and table amounts off, and finally forgets
            // all records.
            Ledger.Add("inventory stack originals", () =>
            {
                _factor.Changed -= Changed;
                _factor = null;
                if (_table != null)
                {
                    _table.Changed -= TableChanged;
                    _table.Dispose();
                    _table = null;
                }
                _listed = new Dictionary<string, int>();
                _unloading = true;
                // The finally clears the flag even if a Set throws, so later Set calls use caps
                // again.
                try { ApplyKnown(1); }
                finally { _unloading = false; }
                Originals = new ConditionalWeakTable<ItemDrop.ItemData.SharedData, Original>();
                ScaledInventories = new ConditionalWeakTable<global::Inventory, ScaledInventory>();
                Known.Clear();
                _pruneAt = 256;
                _factor = null;
            });
            Apply();
        }

        /// <summary>
        /// Apply calls this with the ObjectDB entry's name before Scale, so the record is named
        /// even if the item's drop prefab is unset.
        /// </summary>
        private static void Name(ItemDrop.ItemData item, string prefab)
        {
            if (item?.m_shared == null || _factor == null || string.IsNullOrEmpty(prefab))
                return;
            var source = Source(item);
            OriginalFor(source?.m_shared ?? item.m_shared).Prefab = prefab;
        }

        /// <summary>
        /// Vanilla values are always read from the drop prefab's record when there is one, and
        /// copied to this item's shared data, so a shared object that is already scaled is never
        /// recorded as vanilla.
        /// </summary>
        private static void Scale(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || _factor == null)
                return;
            var source = Source(item);
            if (source?.m_shared != null)
                VanillaItemCatalog.BeforeStackEdit(source);
            string prefab = item.m_dropPrefab != null && item.m_dropPrefab != null
                ? item.m_dropPrefab.name : null;
            var original = OriginalFor(source?.m_shared ?? item.m_shared);
            if (prefab != null) original.Prefab = prefab;
            // Coin and key flags are recomputed on every call, from the recorded prefab name and
            // the item's shared name.
            original.Coin = CoinRules.IsCoin(original.Prefab, item.m_shared.m_name);
            original.Key = KeyRingRules.IsGameKey(original.Prefab);
            // StackRules.Factor turns the slider's float into the integer factor used by the
            // rules.
            ScaleShared(item.m_shared, source?.m_shared ?? item.m_shared,
                StackRules.Factor(_factor.Value));
        }

        /// <summary>
        /// Null when the item has no drop prefab or its prefab has no ItemDrop; callers then fall
        /// back to the item's own shared data.
        /// </summary>
        private static ItemDrop.ItemData Source(ItemDrop.ItemData item) =>
            item.m_dropPrefab != null && !(item.m_dropPrefab == null)
                ? item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData
                : null;

        /// <summary>
        /// The first lookup records the object's current maximum and weight as vanilla, so it has
        /// to happen before that object is scaled.
        /// </summary>
        private static Original OriginalFor(ItemDrop.ItemData.SharedData shared)
        {
            if (!Originals.TryGetValue(shared, out Original original))
                original = Remember(shared, shared.m_maxStackSize, shared.m_weight);
            return original;
        }

        /// <summary>
        /// Adds a record or overwrites an existing one with the given vanilla values, pruning Known
        /// before it grows.
        /// </summary>
        private static Original Remember(ItemDrop.ItemData.SharedData shared,
            int maximum, float weight)
        {
            if (!Originals.TryGetValue(shared, out Original original))
            {
                if (Known.Count >= _pruneAt)
                    PruneKnown();
                original = new Original();
                Originals.Add(shared, original);
                Known.Add(new WeakReference<ItemDrop.ItemData.SharedData>(shared));
            }
            original.Maximum = maximum;
            original.Weight = weight;
            return original;
        }

        /// <summary>
        /// Compacts live references to the front in order, then trims the tail. Example: 300
        /// entries with 200 live leave 200, and the next prune happens at 400.
        /// </summary>
        private static void PruneKnown()
        {
            int live = 0;
            for (int i = 0; i < Known.Count; i++)
            {
                if (Known[i].TryGetTarget(out _))
                    Known[live++] = Known[i];
            }
            Known.RemoveRange(live, Known.Count - live);
            _pruneAt = Math.Max(256, live * 2);
        }

        /// <summary>
        /// When shared and source are the same object, Remember rewrites the record with its own
        /// values; otherwise the copy gets the prefab's vanilla values and flags, so ApplyKnown can
        /// rescale it alone later.
        /// </summary>
        private static void ScaleShared(ItemDrop.ItemData.SharedData shared,
            ItemDrop.ItemData.SharedData source, int factor)
        {
            var vanilla = OriginalFor(source);
            var original = Remember(shared, vanilla.Maximum, vanilla.Weight);
            original.Coin = vanilla.Coin;
            original.Key = vanilla.Key;
            original.Prefab = vanilla.Prefab;
            Set(shared, vanilla, factor);
        }

        /// <summary>
        /// Coins get a cap of 999 and keys 10. Other items use the table rule with the table
        /// amount. Weight is derived from the vanilla weight and maximum, except coins keep their
        /// vanilla weight.
        /// </summary>
        private static void Set(ItemDrop.ItemData.SharedData shared,
            Original original, int factor)
        {
            shared.m_maxStackSize = original.Coin && !_unloading ? 999 :
                original.Key && !_unloading ? 10 :
                StackTableRules.Maximum(original.Maximum, factor, Listed(original));
            shared.m_weight      = original.Coin      ? original.Weight
                : StackRules.Weight(original.Weight, original.Maximum, factor);
        }

        /// <summary>
        /// Zero means no table amount: unloading, no known prefab name, or a name missing from the
        /// table.
        /// </summary>
        private static int Listed(Original original)
        {
            return !_unloading && original.Prefab != null
                && _listed.TryGetValue(original.Prefab, out int amount) ? amount : 0;
        }

        /// <summary>
        /// Rebuilds the index from the rows and rescales only if it differs, so reloading identical
        /// rows leaves items alone.
        /// </summary>
        private static void TableChanged()
        {
            var table = _table;
            if (table == null)
                return;
            var changed = StackTableRules.Index(table.Rows);
            if (StackTableRules.Same(changed, _listed))
                return;
            _listed = changed;
            if (_factor != null)
                Changed();
        }

        /// <summary>
        /// Pruning first drops dead references; each live definition that still has a record is
        /// rewritten from it, with no new recording.
        /// </summary>
        private static void ApplyKnown(int factor)
        {
            PruneKnown();
            foreach (var reference in Known)
            {
                if (reference.TryGetTarget(out ItemDrop.ItemData.SharedData shared)
                    && Originals.TryGetValue(shared, out Original original))
                {
                    Set(shared, original, factor);
                }
            }
        }

        /// <summary>
        /// The catalog is captured before any edit. ObjectDB prefabs are named and scaled first,
        /// then every known definition, including item copies, is rewritten, and finally the local
        /// player's inventory is rescaled.
        /// </summary>
        private static void Apply()
        {
            VanillaItemCatalog.Capture(ObjectDB.instance);
            if (ObjectDB.instance != null)
            {
                foreach (var go in ObjectDB.instance.m_items)
                {
                    if (go == null) continue;
                    var itemDrop = go.GetComponent<ItemDrop>();
                    if (itemDrop != null)
                    {
                        Name(itemDrop.m_itemData, go.name);
                        Scale(itemDrop.m_itemData);
                    }
                }
            }
            if (_factor != null) ApplyKnown(StackRules.Factor(_factor.Value));
            if (Player.m_localPlayer != null)
                ScaleInventory(Player.m_localPlayer.GetInventory());
            VanillaSaves.Normalize();
        }

        /// <summary>
        /// Besides Apply, refreshes the player's inventory with a merge, then loose drops, other
        /// humanoids and chests within ChestRegistry.Range of the player.
        /// </summary>
        private static void Changed()
        {
            Apply();

            var player = Player.m_localPlayer;
            if (player == null) return;
            Refresh(player.GetInventory(), true);

            var origin = player.transform.position;
            float range = ChestRegistry.Range;
            Drops.Clear();
            // Drops are collected first and edited in a second pass, so s_instances is not looped
            // over while drops change.
            foreach (var drop in ItemDrop.s_instances)
            {
                if (drop != null
                    && ChestRangeRules.Within((drop.transform.position - origin).sqrMagnitude, range))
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

            foreach (var creature in Character.GetAllCharacters())
            {
                if (creature is Humanoid h && h != null && h != player
                    && ChestRangeRules.Within((h.transform.position - origin).sqrMagnitude, range))
                    Refresh(h.GetInventory(), false);
            }
            ChestRegistry.Near(origin, range, Chests);
            foreach (var chest in Chests)
                Refresh(chest.m_inventory, false);
            Chests.Clear();
        }

        // Scales every item in a container and records the factor and item count it
        // was scaled at.
        private static void ScaleInventory(global::Inventory inventory)
        {
            if (inventory == null || _factor == null)
                return;
            foreach (var item in inventory.GetAllItems())
                Scale(item);
            if (!ScaledInventories.TryGetValue(inventory, out ScaledInventory record))
            {
                record = new ScaledInventory();
                ScaledInventories.Add(inventory, record);
            }
            record.Factor = StackRules.Factor(_factor.Value);
            record.Count = inventory.GetAllItems().Count;
        }

        /// <summary>
        /// True for a null inventory or a missing factor, so callers skip. Example: scaled at
        /// factor 2 with 5 items, then a sixth is added; the counts differ, so this returns false.
        /// </summary>
        private static bool InventoryCurrent(global::Inventory inventory)
        {
            if (inventory == null || _factor == null)
                return true;
            return ScaledInventories.TryGetValue(inventory, out ScaledInventory record)
                && record.Factor == StackRules.Factor(_factor.Value)
                && record.Count == inventory.GetAllItems().Count;
        }

        /// <summary>
        /// Weight is summed again after scaling, since each item's weight may have changed; only
        /// the player's inventory is merged.
        /// </summary>
        private static void Refresh(global::Inventory inventory, bool merge = false)
        {
            if (inventory == null)
                return;
            ScaleInventory(inventory);
            if (merge)
                InventoryActions.Merge(inventory);
            inventory.UpdateTotalWeight();
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.UpdateTotalWeight))]
            [HarmonyPrefix]
            private static void WeightChanging(global::Inventory __instance) => ScaleInventory(__instance);

            [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
            [HarmonyPostfix]
            private static void Created(ItemDrop __instance) => Scale(__instance.m_itemData);

            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.AddItem), new Type[] { typeof(ItemDrop.ItemData) })]
            [HarmonyPrefix]
            private static void Adding(global::Inventory __instance, ItemDrop.ItemData item) => Inserting(__instance, item);

            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.AddItem), new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
            [HarmonyPrefix]
            private static void Placing(global::Inventory __instance, ItemDrop.ItemData item) => Inserting(__instance, item);

            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.AddItem), new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
            [HarmonyPrefix]
            private static void Moving(global::Inventory __instance, ItemDrop.ItemData item) => Inserting(__instance, item);

            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.CanAddItem), new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
            [HarmonyPrefix]
            private static void Checking(global::Inventory __instance, ItemDrop.ItemData item) => Inserting(__instance, item);

            /// <summary>
            /// The incoming item is scaled before the game checks stack room; the whole container
            /// is rescaled only when its record is stale, not on every add.
            /// </summary>
            private static void Inserting(global::Inventory __instance, ItemDrop.ItemData item)
            {
                Scale(item);
                if (!InventoryCurrent(__instance))
                    ScaleInventory(__instance);
            }

            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
            [HarmonyPostfix]
            private static void Loaded() => Apply();

            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
            [HarmonyPostfix]
            private static void Copied() => Apply();
        }
    }
}

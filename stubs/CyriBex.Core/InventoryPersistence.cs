// Stands in for the core plug-in's inventory persistence: the hooks through which a module places
// the player's saved stacks (geometry, restore order, placement policy, saved slot), the pass that
// places the live inventory again through them, the equipment data a module stages for a record,
// the grave and death hooks, and the items kept in custody for a player under a source (a JSON file
// per player under <config>/cyribex/kept/, read back as the prefab's item with the saved values).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;

namespace CyriBex.Core
{
    public static class InventoryPersistence
    {
        public static bool InventoryEnabled;
        public static Func<ItemDrop.ItemData, int> NativeMaximum;

        public static Func<Inventory, List<OverflowRules.Record>, PlayerPlacementRules> PlayerPlacement;
        public static Func<Inventory, List<OverflowRules.Record>, PlayerPlacementRules> WholePlayerPlacement;
        public static Func<Inventory, OverflowRules.Record, Tuple<int, int>> PlayerSlot;
        public static Func<Inventory, List<OverflowRules.Record>, PlayerInventoryRules.Geometry> PlayerGeometry;
        public static Action<Inventory, PlayerInventoryRules.Geometry> PlayerLayout;
        public static Func<Inventory, OverflowRules.Record, PlayerInventoryRules.Geometry, PlayerRestorePhase> PlayerRestoreOrder;

        // Death and grave hooks a module installs: items kept on the body, a grave's layout taken
        // back, an item readied before it is taken, and a grave whose ownership is asked for.
        public static Func<ItemDrop.ItemData, bool> KeepPhysicalOnDeath;
        public static Func<Player, Inventory, bool> TakeGraveLayout;
        public static Func<Player, ItemDrop.ItemData, bool> PrepareGraveItem;
        public static Func<Container, bool> RequestGraveOwnership;

        // The item a record stands for, with the equipment data staged for it if any.
        public static ItemDrop.ItemData ReadItem(Inventory inventory, OverflowRules.Record record) => record?.Staged ?? record?.Item;

        public static void StageEquipmentData(OverflowRules.Record record, ItemDrop.ItemData item) => record.Staged = item;

        // Places the local player's inventory again under the current rules.
        public static void Normalize()
        {
            if (InventoryEnabled && Player.m_localPlayer != null) ReconcilePlayerPlacement(Player.m_localPlayer);
        }

        // Reads the live inventory into records, lets the module lay out the geometry and place
        // them in its restore order, and moves each stack to its planned cell; a stack over its
        // record's maximum leaves the rest in a free cell, and one that finds no cell stays put.
        public static void ReconcilePlayerPlacement(Player player)
        {
            var inventory = player?.GetInventory();
            var place = WholePlayerPlacement ?? PlayerPlacement;
            if (inventory == null || place == null || !PlayerInventoryPersistence.Loading.Add(player)) return;
            try
            {
                var records = inventory.GetAllItems().Select(i => new OverflowRules.Record { X = i.m_gridPos.x, Y = i.m_gridPos.y, Count = i.m_stack, Item = i }).ToList();
                var geometry = PlayerGeometry?.Invoke(inventory, records);
                if (geometry != null) PlayerLayout?.Invoke(inventory, geometry);
                var rules = place(inventory, records);
                if (rules == null) return;
                var ordered = geometry != null && PlayerRestoreOrder != null
                    ? records.OrderBy(r => PlayerRestoreOrder(inventory, r, geometry)).ToList() : records;
                var plan = rules.Plan(ordered, PlayerSlot == null ? null : r => PlayerSlot(inventory, r));
                foreach (var record in ordered)
                {
                    var item = record.Item;
                    if (record.Staged != null && record.Staged != item)
                    {
                        item.m_customData = new Dictionary<string, string>(record.Staged.m_customData);
                        item.m_equipped = record.Staged.m_equipped;
                    }
                    if (plan[record] is { } cell) item.m_gridPos = new Vector2i(cell.X, cell.Y);
                    int maximum = rules.MaximumOf(record);
                    if (item.m_stack <= maximum) continue;
                    var rest = item.Clone();
                    rest.m_stack = item.m_stack - maximum;
                    var free = inventory.FindEmptySlot(true);
                    if (free.x < 0) continue;
                    item.m_stack = maximum;
                    rest.m_gridPos = free;
                    inventory.GetAllItems().Add(rest);
                }
                inventory.Changed();
            }
            finally { PlayerInventoryPersistence.Loading.Remove(player); }
        }

        // An item held for a player under a source, under an id that retires it.
        public sealed class KeptItem
        {
            public string Id;
            public ItemDrop.ItemData Item;
        }

        sealed class Saved
        {
            public string Id, Source, Prefab, Name;
            public int Stack, Quality;
            public Dictionary<string, string> Data;
        }

        static readonly Dictionary<long, List<Saved>> _kept = new Dictionary<long, List<Saved>>();

        static string FileOf(long player) => Path.Combine(Paths.ConfigPath, "cyribex", "kept", player + ".json");

        static List<Saved> Of(Player player)
        {
            long id = player.GetPlayerID();
            if (_kept.TryGetValue(id, out var list)) return list;
            var path = FileOf(id);
            list = File.Exists(path) ? JsonConvert.DeserializeObject<List<Saved>>(File.ReadAllText(path)) ?? new List<Saved>() : new List<Saved>();
            return _kept[id] = list;
        }

        static void Write(Player player)
        {
            var path = FileOf(player.GetPlayerID());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(Of(player)));
        }

        // Holds count units of the item for the player under the source.
        public static bool Keep(Player player, string source, ItemDrop.ItemData item, int count)
        {
            if (player == null || item == null || count <= 0 || string.IsNullOrEmpty(source)) return false;
            Of(player).Add(new Saved { Id = Guid.NewGuid().ToString("N"), Source = source, Prefab = item.m_dropPrefab?.name, Name = item.m_shared.m_name, Stack = count, Quality = item.m_quality, Data = new Dictionary<string, string>(item.m_customData) });
            Write(player);
            return true;
        }

        public static IEnumerable<KeptItem> Kept(Player player, string source)
        {
            if (player == null) yield break;
            foreach (var saved in Of(player).Where(s => s.Source == source).ToList())
            {
                var prefab = saved.Prefab != null ? ObjectDB.instance?.GetItemPrefab(saved.Prefab)?.GetComponent<ItemDrop>() : null;
                var item = prefab != null ? prefab.m_itemData.Clone() : new ItemDrop.ItemData();
                if (prefab == null) item.m_shared.m_name = saved.Name;
                item.m_stack = saved.Stack;
                item.m_quality = saved.Quality;
                item.m_customData = new Dictionary<string, string>(saved.Data ?? new Dictionary<string, string>());
                yield return new KeptItem { Id = saved.Id, Item = item };
            }
        }

        // Gives back count units of a kept item; what remains stays kept.
        public static bool Retire(Player player, string source, string id, int count)
        {
            var saved = player == null ? null : Of(player).Find(s => s.Source == source && s.Id == id);
            if (saved == null || count <= 0 || count > saved.Stack) return false;
            saved.Stack -= count;
            if (saved.Stack == 0) Of(player).Remove(saved);
            Write(player);
            return true;
        }

        // How many stacks are kept for the player under any source.
        public static bool TryGetCharacterHeldStackCount(Player player, out int count)
        {
            count = player == null ? 0 : Of(player).Count;
            return count > 0;
        }
    }

    public static class PlayerInventoryPersistence
    {
        internal static readonly HashSet<Player> Loading = new HashSet<Player>();

        // A module's say on whether an item's data lets it merge with another stack; null allows all.
        public static Func<ItemDrop.ItemData, bool> CanMergeItemData;

        public static bool IsLoading(Player player) => player != null && Loading.Contains(player);

        // Slot equips wait until the player's inventory is placed.
        public static bool DefersSlotEquip(Player player) => IsLoading(player);
    }
}

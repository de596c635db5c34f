/*
 * Stores each grave item's owner, grid region, position within that region, worn slot and hand
 * role as an eight-field pipe-separated string in its custom data, and later uses that string to
 * put the item back. Remember writes the record at death, Read parses and range-checks it, and
 * Cell turns it back into a grid cell. TakeAll moves recorded items out of the grave in ordered
 * passes and equips them through caller callbacks.
 */
using BepInEx;
using CyriBex.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyriBex.Inventory
{
    using Inventory = global::Inventory;

    /// <summary>Records a dead owner's inventory position and worn state on each item left in the grave.</summary>
    public static class GraveLayout
    {
        public const string Key = "mw.inventory.grave_layout";
        public const string HandKey = "mw.equipment.hand";

        /// <summary>
        /// Returns null for anything malformed: a zero owner, no value, the wrong field count, a
        /// version other than 1, another owner's record, or a region, coordinate or hand outside
        /// the ranges Remember writes. An empty worn field reads back as null.
        /// </summary>
        public static Record Read(ItemDrop.ItemData item, long owner)
        {
            string raw;
            if (owner == 0 || !item.m_customData.TryGetValue(Key, out raw) || raw == null) return null;
            var parts = raw.Split('|');
            long actor;
            int region;
            int column;
            int y;
            int hand;
            if (parts.Length != 8 || parts[0] != "1"
                || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out actor) || actor != owner
                || !int.TryParse(parts[2], out region) || region < 0 || region > 3
                || !int.TryParse(parts[3], out column) || column < 0 || column > 254
                || !int.TryParse(parts[4], out y) || y < 0 || y > 254
                || (parts[5] != "0" && parts[5] != "1")
                || !int.TryParse(parts[7], out hand) || hand < 0 || hand > 2)
                return null;
            return new Record { Owner = actor, Region = (GraveRegion)region, X = column, Y = y,
                Equipped = parts[5] == "1", Worn = parts[6].Length == 0 ? null : parts[6],
                Hand = (HandRole)hand };
        }
        /// <summary>
        /// Encode's field order must match the indexes Read checks. Y counts rows from the start of
        /// Region, not from the top of the inventory.
        /// </summary>
        public sealed class Record
        {
            public long Owner;
            public GraveRegion Region;
            public int X;
            public int Y;
            public bool Equipped;
            public string Worn;
            public HandRole Hand;
            public string Encode()
                => string.Join("|", new[] {
                    "1", Owner.ToString(CultureInfo.InvariantCulture), ((int)Region).ToString(CultureInfo.InvariantCulture),
                    X.ToString(CultureInfo.InvariantCulture), Y.ToString(CultureInfo.InvariantCulture),
                    Equipped ? "1" : "0", Worn ?? "", ((int)Hand).ToString(CultureInfo.InvariantCulture) });
        }

        /// <summary>
        /// Writes nothing for a zero owner, quest items or items the keep mode retains, so TakeAll
        /// passes those items to native handling. An item held in a bar slot is stored as ActionBar
        /// at its bar column.
        /// </summary>
        public static void Remember(ItemDrop.ItemData item, long owner, int baseRows, int bagRows,
                                    bool banded, string worn, HandRole hand, string keepMode)
        {
            if (owner == 0 || item.m_shared.m_questItem
                || KeepOnDeathRules.Keep(keepMode, item.m_equipped || worn != null, item.m_gridPos.y)) return;
            int column = BarHold.Column(BarHold.Read(item));
            if (column >= 0)
            {
                item.m_customData[Key] = new Record { Owner = owner, Region = GraveRegion.ActionBar, X = column,
                    Y = 0, Equipped = item.m_equipped || worn != null, Worn = worn, Hand = hand }.Encode();
                return;
            }
            // With baseRows 4, bagRows 6 and banding on, row 7 stores Dedicated Y 1 and row 5
            // stores PackRows Y 1, and Cell adds the same base back.
            GraveRegion region = banded && item.m_gridPos.y >= bagRows ? GraveRegion.Dedicated
                : item.m_gridPos.y >= baseRows ? GraveRegion.PackRows
                : item.m_gridPos.y == 0 ? GraveRegion.ActionBar : GraveRegion.Bag;
            int y = item.m_gridPos.y - (region == GraveRegion.Dedicated ? bagRows
                : region == GraveRegion.PackRows ? baseRows : 0);
            item.m_customData[Key] = new Record { Owner = owner, Region = region, X = item.m_gridPos.x, Y = y,
                Equipped = item.m_equipped || worn != null, Worn = worn, Hand = hand }.Encode();
        }
        public static Vector2i Cell(Record record, int baseRows, int bagRows)
            => new Vector2i(record.X, record.Y + (record.Region == GraveRegion.Dedicated ? bagRows
                : record.Region == GraveRegion.PackRows ? baseRows : 0));
        /// <summary>
        /// Equips only items recorded as worn, and only into a free slot. A result the hand rules
        /// reject is undone if the item did get equipped.
        /// </summary>
        public static bool RestoreEquipment(Record record, bool free, bool twoHanded,
                                            Func<EquipResult> equip, Action undo)
        {
            if (!record.Equipped || record.Worn == null || !free) return false;
            EquipResult result = equip();
            if (HandPanelRules.Accepted(result, record.Hand, twoHanded)) return true;
            if (result.Equipped) undo();
            return false;
        }

        /// <summary>
        /// Returns false and moves nothing when no grave item carries a record for this owner.
        /// </summary>
        public static bool TakeAll(long owner, Inventory destination, Inventory grave, int baseRows,
                                   Func<int> bagRows, Func<ItemDrop.ItemData, int, int, bool> admits,
                                   Func<ItemDrop.ItemData, int, int, int> maximum,
                                   Action<ItemDrop.ItemData, Record> equip,
                                   Action<ItemDrop.ItemData> nativeTake, bool equipping)
        {
            var items = grave.GetAllItems().Select(item => new { Item = item, Layout = Read(item, owner) })
                .ToArray();
            if (!items.Any(e => e.Layout != null)) return false;
            var moved = new List<ItemDrop.ItemData>();
            try
            {
                // PACK items move and equip first, and bagRows is re-read on every move, so any
                // row change the pack brings applies to later placements.
                foreach (var entry in items.Where(e => e.Layout?.Worn == "PACK")
                           .Where(e => Move(e.Item, e.Layout, fallback: true)))
                    if (equipping) equip(entry.Item, entry.Layout);
                // Recorded cells are claimed before any fallback placement, so a leftover item
                // cannot take another item's cell. The third pass skips items already out of the
                // grave.
                foreach (var entry in items.Where(e => e.Layout != null && e.Layout.Worn != "PACK"))
                    Move(entry.Item, entry.Layout, fallback: false);
                foreach (var entry in items.Where(e => e.Layout != null))
                    Move(entry.Item, entry.Layout, fallback: true);
                // Equipping waits until every item is placed and follows the GraveRecoveryRules
                // order of worn slots.
                foreach (var entry in items.Where(e => equipping && e.Layout != null && e.Layout.Worn != "PACK" && moved.Contains(e.Item))
                           .OrderBy(e => GraveRecoveryRules.Order(e.Layout.Worn)))
                    equip(entry.Item, entry.Layout);
                foreach (var entry in items.Where(e => e.Layout == null)) nativeTake(entry.Item);
                return true;
            }
            finally
            {
                // Runs even if a callback throws, so Read no longer finds a record on any item
                // already moved.
                foreach (var item in moved)
                {
                    item.m_customData.Remove(Key);
                    item.m_customData.Remove("mw.inventory.grave_worn");
                }
            }

            // Returns true only when the item left the grave for the destination.
            bool Move(ItemDrop.ItemData item, Record layout, bool fallback)
            {
                if (!grave.ContainsItem(item)) return false;
                Vector2i cell = Cell(layout, baseRows, bagRows());
                bool valid = cell.x < destination.GetWidth()
                    && (layout.Region != GraveRegion.Dedicated ? cell.y < bagRows() : admits(item, cell.x, cell.y));
                ItemDrop.ItemData origin = valid ? destination.GetItemAt(cell.x, cell.y) : null;
                // Merges only onto an item moved in this call with an identical record string.
                // With a limit of 50, an origin of 45 and an incoming 10, five move over and five
                // stay. An item that is fully absorbed leaves the grave and returns false.
                if (origin != null && moved.Contains(origin)
                    && origin.m_customData.TryGetValue(Key, out string ownerKey) && item.m_customData[Key] == ownerKey
                    && InventoryStackRules.CanMerge(origin, item))
                {
                    int amount = Math.Min(item.m_stack, Math.Max(0, maximum(item, cell.x, cell.y) - origin.m_stack));
                    origin.m_stack += amount;
                    item.m_stack -= amount;
                    if (amount > 0) InventoryStackRules.PreserveCheatFlag(origin, item);
                    if (item.m_stack == 0) { grave.GetAllItems().Remove(item); return false; }
                }
                // Without fallback a bad or occupied cell fails. With fallback the item takes the
                // first empty cell in the bag rows.
                if (!valid || origin != null)
                {
                    if (!fallback || !InventoryActionRules.FirstEmpty(destination.GetWidth(), bagRows(),
                            (x, y) => destination.GetItemAt(x, y) != null, out int freeX, out int freeY)) return false;
                    cell = new Vector2i(freeX, freeY);
                }
                item.m_equipped = false;
                item.m_gridPos = cell;
                item.m_customData.Remove("mw.inventory.bar");
                item.m_customData["mw.inventory.slot"] = cell.y < bagRows() ? "@bag" : SlotName(cell, bagRows());
                destination.m_height = Math.Max(destination.m_height, cell.y + 1);
                destination.GetAllItems().Add(item);
                grave.GetAllItems().Remove(item);
                moved.Add(item);
                return true;
            }
        }

        private static string SlotName(Vector2i cell, int rows)
        {
            int slot = SlotRegistry.At(cell.x, cell.y, rows);
            int keyCell = (cell.y - rows) * 8 + cell.x;
            if (keyCell < SlotRules.KeyCell(3)) return slot < 0 ? "@bag" : SlotRules.All[slot].Key;
            return "KEY RING " + (keyCell - SlotRules.KeyCell(3) + 4).ToString();
        }
    }
}

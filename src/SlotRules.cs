/*
 * Lays out an inventory grid as bag rows on top and a band of slot rows below, 8 columns wide, and
 * decides which items claim which slot definitions. A definition's cell index becomes grid
 * coordinates through CellX and CellY, offset by the bag height, and slot kinds are tested as
 * bitmasks built by Bit. Reserve and Reconcile both start from Claims and return a Plan whose
 * arrays run parallel to the input items. Reconcile also moves displaced items into free cells and
 * retries when a slot target is blocked, then Guard undoes moves that would share a cell.
 * Placement feeds a reserved plan into placement rules with purse stacking limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Inventory
{
    public static class SlotRules
    {
        /// <summary>
        /// A slot definition. Cell is read as column Cell % 8 and band row Cell / 8, and Kind is a
        /// single kind whose bit must be in an item's mask for the item to sit there.
        /// </summary>
        public struct Def
        {
            public readonly string Key;
            public readonly string Label;
            public readonly string Glyph;
            public readonly SlotKind Kind;
            public readonly int Cell;

            public Def(string key, string label, string glyph, SlotKind kind, int cell)
            {
                Key = key; Label = label; Glyph = glyph; Kind = kind; Cell = cell;
            }
        }

        /// <summary>
        /// The public Find and Displays search this shared table, while Claims and Reconcile search
        /// the per-call list from Definitions, which depends on the key count and the group counts.
        /// </summary>
        public static readonly Def[] All = SlotRegistry.All;

        public const string MarkKey = "mw.inventory.slot";
        public const int Columns = 8;
        public const int BandRows = 3;
        public const int Cells = 32;

        /// <summary>
        /// Gear slots are claimed only through an item's Worn binding in Claims, never through
        /// marks or auto-fill.
        /// </summary>
        public static bool Gear(SlotKind kind) { return (int)kind <= 8; }
        public static int Bit(SlotKind kind) { return 1 << (int)kind; }
        public static bool Fits(int kinds, SlotKind kind) { return (kinds & Bit(kind)) != 0; }
        /// <summary>
        /// Canonicalizes the key and searches All. A ring key such as "KEY RING 4" with no entry of
        /// its own falls back to the "KEY RING" entry, and a null or empty key gives -1.
        /// </summary>
        public static int Find(string key)
        {
            if (string.IsNullOrEmpty(key)) return -1;
            key = Canonical(key);
            for (int i = 0; i < All.Length; i++) if (All[i].Key == key) return i;
            return RingMark(key) ? Find("KEY RING") : -1;
        }
        /// <summary>
        /// "KEY 1" becomes "KEY RING", and "KEY n" with n above 1 becomes "KEY RING n", so "KEY 3"
        /// gives "KEY RING 3". "KEY 0", a non-numeric suffix and null are returned unchanged.
        /// </summary>
        public static string Canonical(string key)
        {
            if (key == "BACKPACK") return "PACK";
            if (key == "COINS") return "PURSE";
            if (key == "KEY 1") return "KEY RING";
            int number;
            if (key != null && key.StartsWith("KEY ", StringComparison.Ordinal) && int.TryParse(key.Substring(4), out number) && number > 1) return "KEY RING " + number;
            return key;
        }
        public static bool RingMark(string mark)
        {
            return mark == "KEY RING" || (mark != null && mark.StartsWith("KEY RING ", StringComparison.Ordinal)) || mark == "KEY 1" || mark == "KEY 2" || mark == "KEY 3";
        }
        /// <summary>
        /// Zero or negative counts show no number, and positive ones use invariant digits so the
        /// text does not vary with locale.
        /// </summary>
        public static string RingCount(int count) { return count <= 0 ? "" : count.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Food, mead and ammo slots exist only when dedicated slots are on; every other kind is
        /// always enabled.
        /// </summary>
        public static bool Enabled(SlotKind kind, bool dedicated)
        {
            return dedicated || (kind != SlotKind.Food && kind != SlotKind.Mead && kind != SlotKind.Ammo);
        }
        /// <summary>
        /// Counted slots are numbered by the text after the key's last space, and the slot exists
        /// only while that number is at most the group's count. For example, a key ending in " 3"
        /// needs a count of 3 or more. A key with no number fails the parse and counts as
        /// unavailable.
        /// </summary>
        public static bool Available(Def def, SlotCounts counts)
        {
            if (def.Kind != SlotKind.Food && def.Kind != SlotKind.Mead && def.Kind != SlotKind.Ammo) return true;
            HudGroup group = def.Kind == SlotKind.Food ? HudGroup.Food : def.Kind == SlotKind.Mead ? HudGroup.Mead : HudGroup.Ammo;
            int number;
            return int.TryParse(def.Key.Substring(def.Key.LastIndexOf(' ') + 1), out number) && number <= counts.Count(group);
        }
        /// <summary>
        /// Key slots fill cells 19, 20 and 21, then continue from 29 while skipping 31. Index 3
        /// gives 29, 4 gives 30, 5 gives 32 and 6 gives 33.
        /// </summary>
        public static int KeyCell(int index)
        {
            if (index < 3) return 19 + index;
            int cell = 26 + index;
            if (cell >= 31) cell++;
            return cell;
        }
        /// <summary>
        /// Matches exactly the cells KeyCell can return.
        /// </summary>
        public static bool IsKeyCell(int cell) { return (cell >= 19 && cell <= 21) || (cell >= 29 && cell != 31); }
        /// <summary>
        /// Rows needed to reach the last key cell, never fewer than 4. Up to 5 keys stay at 4,
        /// while 6 keys end at cell 32, giving 32 / 8 + 1 = 5.
        /// </summary>
        public static int StorageRows(int keys) { return Math.Max(4, KeyCell(Math.Max(0, keys - 1)) / Columns + 1); }
        /// <summary>
        /// Coins go only to cell 14. A new key takes the first free key cell below limit, and the
        /// loop can stop at the first cell at or past limit because KeyCell grows with its index.
        /// Duplicate keys and other items get -1.
        /// </summary>
        public static int PocketCell(bool coin, bool key, bool duplicateKey, Func<int, bool> occupied, int limit)
        {
            if (coin) return !occupied(14) ? 14 : -1;
            if (!key || duplicateKey) return -1;
            for (int i = 0; KeyCell(i) < limit; i++) if (!occupied(KeyCell(i))) return KeyCell(i);
            return -1;
        }
        /// <summary>
        /// -1 refuses an incoming coin when no purse exists, 1 stacks onto a present, matching
        /// purse with room, and 0 means no stacking.
        /// </summary>
        public static int CoinStack(bool incomingCoin, bool pursePresent, bool matches, bool room)
        {
            if (!pursePresent && incomingCoin) return -1;
            return pursePresent && matches && room ? 1 : 0;
        }
        /// <summary>
        /// Possible keys are counted by the Key bit of each item's Kinds mask, not by marks, so the
        /// per-call list offers slots for every key-capable item.
        /// </summary>
        private static Def[] Definitions(IList<Item> items, int bagRows, SlotCounts counts)
        {
            int keys = 0;
            for (int i = 0; i < items.Count; i++)
                if (Fits(items[i].Kinds, SlotKind.Key)) keys++;
            return SlotRegistry.Definitions(keys, bagRows, counts);
        }
        /// <summary>
        /// Unlike the public Find, this one has no ring fallback and no null check, and it searches
        /// only the given list.
        /// </summary>
        private static int Find(string key, Def[] defs)
        {
            key = Canonical(key);
            for (int i = 0; i < defs.Length; i++) if (defs[i].Key == key) return i;
            return -1;
        }
        public static int CellX(int cell) { return cell % Columns; }
        /// <summary>
        /// With 4 bag rows, cell 14 sits at column 14 % 8 = 6 and row 4 + 14 / 8 = 5.
        /// </summary>
        public static int CellY(int cell, int bagRows) { return bagRows + cell / Columns; }
        /// <summary>
        /// Uses the shared All table, so the cell tested is the registry default rather than a
        /// per-call layout.
        /// </summary>
        public static bool Displays(Item item, string key, int bagRows)
        {
            int index = Find(key);
            if (index < 0) return false;
            Def def = All[index];
            return item.X == CellX(def.Cell) && item.Y == CellY(def.Cell, bagRows) && Fits(item.Kinds, def.Kind);
        }

        public static int TotalRows(int bagRows, bool active) { return active ? bagRows + BandRows : bagRows; }
        public static bool BandDirty(bool banded, int rows, int asked) { return !banded || rows != asked; }
        /// <summary>
        /// Reverses TotalRows with a floor of one bag row: height 7 with the band active gives 4,
        /// and height 3 still gives 1.
        /// </summary>
        public static int BagRows(int height, bool active)
        {
            return active ? Math.Max(1, height - BandRows) : height;
        }
        public static bool InBand(int y, int bagRows) { return y >= bagRows; }
        /// <summary>
        /// Bag rows stay put and band rows move with the band: with old 4, new 6, y 5 becomes 7.
        /// </summary>
        public static int ShiftY(int y, int oldBagRows, int newBagRows)
        {
            return y < oldBagRows ? y : y + newBagRows - oldBagRows;
        }
        public static int FreeBagCells(int width, int bagRows, int bagItems)
        {
            return Math.Max(0, width * bagRows - bagItems);
        }
        // Slot categories admitted for an item, used as a bitmask.
        public static int Assignable(string type, bool food, string ammoType, bool key, bool coin)
        {
            // A consumable with an ammo type other than the native mead type counts as ammo; other
            // consumables are food or mead by the food flag. Key and coin bits are added on top of
            // that kind.
            const string NativeAmmoType = "mead";
            int result = 0;
            if (type == "Ammo" || type == "AmmoNonEquipable" || (type == "Consumable" && !string.IsNullOrEmpty(ammoType) && ammoType != NativeAmmoType)) result |= Bit(SlotKind.Ammo);
            else if (type == "Consumable") result |= Bit(food ? SlotKind.Food : SlotKind.Mead);
            if (key) result |= Bit(SlotKind.Key);
            if (coin) result |= Bit(SlotKind.Coin);
            return result;
        }
        /// <summary>
        /// The checks run in order. A non-fitting item is refused, and dropping a stack onto its
        /// own slot only re-marks it. An empty slot takes a whole stack by mark and a partial one
        /// by split. A same, stackable item merges, and otherwise only a whole stack may swap.
        /// </summary>
        public static SlotDrop Drop(bool fits, bool occupied, bool sameStack, bool sameItem, bool stackable, bool whole)
        {
            if (!fits) return SlotDrop.Refuse;
            if (sameStack) return SlotDrop.Mark;
            if (!occupied) return whole ? SlotDrop.Mark : SlotDrop.Split;
            if (sameItem && stackable) return SlotDrop.Merge;
            return whole ? SlotDrop.Swap : SlotDrop.Refuse;
        }

        /// <summary>
        /// Arrays run parallel to the input items by index; Reconcile sets Changed when any
        /// position, mark or bar differs from the input.
        /// </summary>
        public sealed class Plan { public int[] X, Y; public string[] Mark, Bar; public bool Changed; }
        /// <summary>
        /// Kinds lists the slots an item may sit in, and Auto is the mask Claims tests when
        /// auto-filling empty slots. Held items are never claimed or moved.
        /// </summary>
        public struct Item { public int X, Y; public string Mark, Bar, Identity; public string Worn; public int Kinds, Auto; public bool Held; }


        /// <summary>
        /// y sits above bit 16 and only the low 16 bits of x are kept, so x must fit in 16 bits for
        /// keys to stay distinct.
        /// </summary>
        private static long At(int x, int y) { return (long)y << 16 | (uint)(x & 0xffff); }
        /// <summary>
        /// The starting plan leaves every item where it is, with Changed false.
        /// </summary>
        private static Plan Same(IList<Item> items)
        {
            Plan result = new Plan { X = new int[items.Count], Y = new int[items.Count], Mark = new string[items.Count], Bar = new string[items.Count] };
            for (int i = 0; i < items.Count; i++)
            {
                result.X[i] = items[i].X; result.Y[i] = items[i].Y; result.Mark[i] = items[i].Mark; result.Bar[i] = items[i].Bar;
            }
            return result;
        }
        /// <summary>
        /// Returns each item's claimed definition index or -1, and through owner the item holding
        /// each definition, so each definition has at most one owner. Gear is bound first from
        /// Worn, or from a "TRINKET 2" mark when Worn finds nothing. Held items never claim.
        /// </summary>
        private static int[] Claims(IList<Item> items, int bagRows, Def[] defs, bool dedicated, out int[] owner, bool protectActionBar)
        {
            int[] slot = new int[items.Count]; owner = new int[defs.Length];
            for (int i = 0; i < slot.Length; i++) slot[i] = -1;
            for (int i = 0; i < owner.Length; i++) owner[i] = -1;
            for (int i = 0; i < items.Count; i++) {
                Item item = items[i];
                int bind = Find(item.Worn, defs);
                if (bind < 0 && item.Mark == "TRINKET 2") bind = Find(item.Mark, defs);
                if (!item.Held && bind >= 0 && Gear(defs[bind].Kind) && owner[bind] < 0)
                    { owner[bind] = i; slot[i] = bind; }
            }
            // The first pass only claims marked items already at their home cell.
            for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i]; int index = Find(item.Mark, defs);
                // With protectActionBar set, an item whose position fails the drag source check is
                // left out of every claim.
                if (protectActionBar && !SlotDragRules.SourceAllowed(true, item.X, item.Y, true, false)) continue;
                if (item.Held || slot[i] >= 0 || index < 0 || !Enabled(defs[index].Kind, dedicated) || Gear(defs[index].Kind) || !Fits(item.Kinds, defs[index].Kind) || owner[index] >= 0) continue;
                bool home = item.X == CellX(defs[index].Cell) && item.Y == CellY(defs[index].Cell, bagRows);
                // Letting items already at home claim first keeps a placed item from losing its
                // slot to a same-marked item elsewhere.
                if (pass == 0 && !home) continue;
                owner[index] = i; slot[i] = index;
            }
            // Auto-fill gives each free, enabled, non-gear slot to the first unclaimed, unheld
            // item not marked "@bag" whose Auto mask fits. Key and coin slots take items from
            // anywhere, but other slots take only items in bag rows 1 through bagRows - 1.
            for (int i = 0; i < defs.Length; i++) if (owner[i] < 0 && !Gear(defs[i].Kind) && Enabled(defs[i].Kind, dedicated))
                for (int b = 0; b < items.Count; b++) {
                    Item item = items[b];
                    if (protectActionBar && !SlotDragRules.SourceAllowed(true, item.X, item.Y, true, false)) continue;
                    if (!item.Held && item.Mark != "@bag" && slot[b] < 0 && (defs[i].Kind == SlotKind.Key || defs[i].Kind == SlotKind.Coin || (item.Y >= 1 && item.Y < bagRows)) && Fits(item.Auto, defs[i].Kind)) { owner[i] = b; slot[b] = i; break; }
                }
            return slot;
        }
        /// <summary>
        /// Computes marks and targets without clearing room: claimed items are sent to their slot
        /// cell, and others keep their coordinates. These claims ignore the drag source check.
        /// </summary>
        public static Plan Reserve(IList<Item> items, int bagRows, bool dedicated, SlotCounts? counts = null)
        {
            SlotCounts tally = counts ?? SlotCounts.Default; Def[] defs = Definitions(items, bagRows, tally); int[] owner; int[] slot = Claims(items, bagRows, defs, dedicated, out owner, false);
            Plan result = Same(items);
            for (int i = 0; i < items.Count; i++)
            {
                // Unclaimed items keep "@bag" only while in bag rows; every other unclaimed mark
                // is cleared.
                result.Mark[i] = slot[i] >= 0 ? defs[slot[i]].Key : items[i].Mark == "@bag" && items[i].Y < bagRows ? "@bag" : null;
                result.Bar[i] = BarHold.Keep(items[i].X, items[i].Y, items[i].Bar, items[i].Worn != null, slot[i] >= 0);
                if (slot[i] < 0)
                {
                    // An unclaimed band item whose mark names a slot hidden by the counts keeps
                    // that slot's key, so the mark holds until the count rises.
                    int missing = Find(items[i].Mark);
                    if (missing >= 0 && !Available(All[missing], tally) && InBand(items[i].Y, bagRows) && Fits(items[i].Kinds, All[missing].Kind)) result.Mark[i] = All[missing].Key;
                }
                else { result.X[i] = CellX(defs[slot[i]].Cell); result.Y[i] = CellY(defs[slot[i]].Cell, bagRows); }
            }
            return result;
        }

        public static bool CanPlace(int kinds, int x, int y, int width, int bagRows, bool dedicated, SlotCounts? counts = null)
        {
            return new SlotRegionRules(width, bagRows, bagRows).Admits(kinds, x, y, dedicated, counts ?? SlotCounts.Default);
        }
        /// <summary>
        /// Plan arrays come from states but are indexed by record position, so records and states
        /// must share length and order. Each kept bar column reserves its cell in row 0.
        /// </summary>
        public static PlayerPlacementRules Placement(
            IList<OverflowRules.Record> records, IList<Item> states, int width, int bagRows,
            int placeRows, bool dedicated, Func<int, string> stackIdentity, Func<int, int> nativeMaximum, SlotCounts? counts = null)
        {
            Plan plan = Reserve(states, bagRows, dedicated, counts);
            PlayerPlacementRules rules = new PlayerPlacementRules(width, placeRows);
            for (int i = 0; i < records.Count; i++)
            {
                // A band item with no planned bar still reserves the bar it carried.
                int barColumn = BarHold.Column(plan.Bar[i] ?? (states[i].Y >= bagRows ? states[i].Bar : null));
                if (barColumn >= 0) rules.Reserve(barColumn, 0);
                bool coin = Fits(states[i].Kinds, SlotKind.Coin);
                if (coin) rules.SetMaximum(records[i], nativeMaximum(i));
                // A held item is claimed where it is, with the coin limit only when it sits on the
                // purse cell 14.
                if (states[i].Held)
                    rules.Claim(records[i], states[i].X, states[i].Y,
                        coin && states[i].X == CellX(14) && states[i].Y == CellY(14, bagRows) ? CoinRules.Maximum : 0, null);
                else
                {
                    // A coin marked as the purse that lost the claim joins the purse holder with
                    // the same stack identity and takes its cell, so both share one limit and
                    // identity.
                    if (plan.Mark[i] == null && coin && Canonical(states[i].Mark) == "PURSE") for (int j = 0; j < records.Count; j++)
                        if (plan.Mark[j] == "PURSE" && stackIdentity(i) == stackIdentity(j)) { plan.Mark[i] = "PURSE"; plan.X[i] = plan.X[j]; plan.Y[i] = plan.Y[j]; break; }
                    if (plan.Mark[i] != null) rules.Claim(records[i], plan.X[i], plan.Y[i], coin && plan.Mark[i] == "PURSE" ? CoinRules.Maximum : 0, coin && plan.Mark[i] == "PURSE" ? stackIdentity(i) : null);
                }
            }
            return rules;
        }

        private static bool FreeBag(int width, int bagRows, HashSet<long> taken, out int x, out int y)
        {
            return InventoryActionRules.FirstEmpty(width, bagRows, delegate(int cx, int cy) { return taken.Contains(At(cx, cy)); }, out x, out y);
        }
        /// <summary>
        /// Takes the first enabled slot, in list order, that the item fits and whose cell is not
        /// taken, not a slot item's target and not held by a non-slot item. Returns -1, -1 when
        /// none is free.
        /// </summary>
        private static bool FreeBand(Item item, int bagRows, bool dedicated, HashSet<long> taken, HashSet<long> wanted, HashSet<long> held, Def[] defs, out int x, out int y)
        {
            foreach (Def def in defs) if (Enabled(def.Kind, dedicated) && Fits(item.Kinds, def.Kind))
            {
                x = CellX(def.Cell); y = CellY(def.Cell, bagRows);
                if (!taken.Contains(At(x, y)) && !wanted.Contains(At(x, y)) && !held.Contains(At(x, y))) return true;
            }
            x = y = -1; return false;
        }
        /// <summary>
        /// Unslotted band items move to a bar cell, a free bag cell or a free band slot. A slot
        /// item whose target is blocked is spilled, so it stays off its slot in this plan. Each
        /// spill restarts the pass with fresh sets, and because spill flags only turn on, at most
        /// items.Count + 1 passes run. With claims false nothing claims a slot.
        /// </summary>
        public static Plan Reconcile(IList<Item> items, int width, int bagRows, bool claims = true, bool dedicated = true, SlotCounts? counts = null)
        {
            SlotCounts tally = counts ?? SlotCounts.Default;
            Def[] defs = Definitions(items, bagRows, tally);
            Plan plan = Same(items);
            int[] owner, slot = claims ? Claims(items, bagRows, defs, dedicated, out owner, true) : null;
            bool[] spill = new bool[items.Count];
            for (int pass = 0; pass <= items.Count; pass++)
            {
            bool protect = false;
            // taken holds cells no mover may use, wanted holds slot targets, and held holds the
            // current cells of items not shown in a slot.
            HashSet<long> taken = new HashSet<long>(); HashSet<long> wanted = new HashSet<long>(); HashSet<long> held = new HashSet<long>();
            for (int i = 0; i < items.Count; i++)
            {
                plan.X[i] = items[i].X; plan.Y[i] = items[i].Y;
                bool visible = slot != null && slot[i] >= 0 && !spill[i];
                if (!visible) held.Add(At(items[i].X, items[i].Y));
                if (visible) { plan.X[i] = CellX(defs[slot[i]].Cell); plan.Y[i] = CellY(defs[slot[i]].Cell, bagRows); wanted.Add(At(plan.X[i], plan.Y[i])); }
            }
            for (int i = 0; i < items.Count; i++)
                if (!(slot != null && slot[i] >= 0 && !spill[i]) && (items[i].Held || !InBand(items[i].Y, bagRows) || slot != null && slot[i] >= 0)) taken.Add(At(items[i].X, items[i].Y));
            // A slot item whose target is blocked is spilled instead of landing on the blocker.
            for (int i = 0; i < items.Count; i++) if (slot != null && slot[i] >= 0 && !spill[i])
            {
                if (plan.X[i] == items[i].X && plan.Y[i] == items[i].Y) continue;
                if (!taken.Contains(At(plan.X[i], plan.Y[i]))) continue;
                spill[i] = true; protect = true;
            }
            if (protect) continue;
            // Slot targets and their row-0 bar columns are reserved before displaced items look
            // for room.
            for (int i = 0; i < items.Count; i++) if (slot != null && slot[i] >= 0 && !spill[i]) taken.Add(At(plan.X[i], plan.Y[i]));
            for (int i = 0; i < items.Count; i++) if (slot != null && slot[i] >= 0 && !spill[i])
            {
                int barColumn = BarHold.Column(BarHold.Keep(items[i].X, items[i].Y, items[i].Bar, true, true));
                if (barColumn >= 0) taken.Add(At(barColumn, 0));
            }
            for (int i = 0; i < items.Count && !protect; i++)
            {
                Item item = items[i];
                if (item.Held || !InBand(item.Y, bagRows) || slot != null && slot[i] >= 0) continue;
                // Each displaced item tries its bar home first, then a free bag cell.
                int barX = BarHold.Home(item.Bar, item.Worn != null, delegate(int cx, int cy) { return taken.Contains(At(cx, cy)); });
                if (barX >= 0) { plan.X[i] = barX; plan.Y[i] = 0; taken.Add(At(barX, 0)); continue; }
                int x, y; bool free = FreeBag(width, bagRows, taken, out x, out y);
                if (free) { plan.X[i] = x; plan.Y[i] = y; }
                else if (taken.Contains(At(item.X, item.Y)))
                {
                    // When the bag is full and the item's own cell is taken, it tries a free band
                    // slot.
                    if (FreeBand(item, bagRows, dedicated, taken, wanted, held, defs, out x, out y))
                    { plan.X[i] = x; plan.Y[i] = y; }
                    else
                {
                    // With no band slot free, slot items aiming at this cell are spilled and the
                    // pass restarts; if none aims there, the item stays put.
                    for (int j = 0; j < items.Count; j++) if (slot != null && slot[j] >= 0 && !spill[j] && plan.X[j] == item.X && plan.Y[j] == item.Y)
                        { spill[j] = true; protect = true; }
                    if (protect) continue;
                    plan.X[i] = item.X; plan.Y[i] = item.Y;
                }
            }
                taken.Add(At(plan.X[i], plan.Y[i]));
            }
            if (!protect) break;
            }
            for (int i = 0; i < items.Count; i++)
            if (!items[i].Held)
            {
                // Held items keep their input marks; others take the claimed key, keep "@bag"
                // while above the band, or lose the mark.
                if (slot != null) plan.Mark[i] = slot[i] >= 0 ? defs[slot[i]].Key : items[i].Mark == "@bag" && items[i].Y < bagRows ? "@bag" : null;
            }
            for (int i = 0; i < items.Count; i++)
            {
            plan.Bar[i] = BarHold.Keep(items[i].X, items[i].Y, items[i].Bar, items[i].Worn != null, slot != null && slot[i] >= 0);
            int missing = Find(items[i].Mark);
            // As in Reserve, an item planned into the band keeps its input mark when that mark
            // names a slot hidden by the counts.
            if (missing >= 0 && !Available(All[missing], tally) && plan.Y[i] >= bagRows && Fits(items[i].Kinds, All[missing].Kind)) plan.Mark[i] = items[i].Mark;
            if (plan.X[i] != items[i].X || plan.Y[i] != items[i].Y || plan.Mark[i] != items[i].Mark || plan.Bar[i] != items[i].Bar) plan.Changed = true;
            }
            return Guard(items, plan);
        }
        /// <summary>
        /// Repeats until a pass reverts nothing, at most items.Count + 1 times. On each clash it
        /// checks both the later item and the first holder of the cell, and sends back only those
        /// that moved.
        /// </summary>
        private static Plan Guard(IList<Item> items, Plan plan)
        {
            // Never commit two rows into one cell; colliding moved rows fall back to their source cells.
            for (int pass = 0; pass <= items.Count; pass++)
            {
                Dictionary<long, int> first = new Dictionary<long, int>(); bool changed = false;
                for (int i = 0; i < items.Count; i++)
                {
                    long cell = At(plan.X[i], plan.Y[i]); int other;
                    if (!first.TryGetValue(cell, out other)) first[cell] = i;
                    else foreach (int j in new int[] { i, other }) if (plan.X[j] != items[j].X || plan.Y[j] != items[j].Y)
                        { plan.X[j] = items[j].X; plan.Y[j] = items[j].Y; changed = true; }
                }
                if (!changed) break;
            }
            return plan;
        }

        /// <summary>
        /// With no guests the counts text is returned as is; otherwise Lang.T formats it with the
        /// guest number, using the given fallback pattern.
        /// </summary>
        public static string Waiting(string counts, int guests) { return guests <= 0 ? counts : Lang.T("inventory.waiting", "{0} · waiting {1}", new object[] { counts, guests }); }
    }
}

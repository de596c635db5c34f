/*
 * Extends the local player's inventory grid by the rows of a worn pack and guards that pack
 * against leaving while its rows are occupied. Rows decides the extra rows, falling back to the
 * pack the save marks as equipped. That lookup is cached until the inventory or the WornExtras
 * version changes. Tick watches the result and asks GridSize to reapply. Read turns the grid into
 * the Cell lists that Fits and Drain reason over, while the nested Harmony prefixes send drags,
 * drops, moves and sales through Refuse. BackpackRules holds the pure arithmetic for clamping,
 * save strings, the fit test and the drain plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using TMPro;

namespace CyriBex.Inventory
{
    // Backpacks add rows to the player's grid while one is worn. Taking the
	// worn pack off, dropping, moving or selling it is refused while the items
	// in its rows would not fit in what is left, and the player is told the
	// inventory is full.
    public static class Backpack
    {
        private static Setting<bool> _on;
        /// <summary>
        /// Set while OnChanged writes the setting back, so a Changed event raised by that write
        /// returns at once instead of re-entering.
        /// </summary>
        private static bool _changing;
        private static Player _player;
        /// <summary>
        /// Last player and pack row count Tick acted on; -1 makes the first tick record a value.
        /// </summary>
        private static int _rows = -1;
        private static float _next;
        /// <summary>
        /// Depth of OnSelectedItem calls let through by Selecting; while it is above zero,
        /// ClearDrag only flags a clear for the finalizer.
        /// </summary>
        private static int _quiet;
        private static bool _clearDrag;
        /// <summary>
        /// Cache for SavedPack: the inventory it watches, the WornExtras version it was built for,
        /// and the pack it found; -1 marks it stale.
        /// </summary>
        private static int _rowVersion = -1;
        private static global::Inventory _rowInventory;
        private static ItemDrop.ItemData _savedPack;
        /// <summary>
        /// Parallel lists filled by Read: Cells[i] is the position of Items[i], and a null item
        /// marks a blocked bar cell.
        /// </summary>
        private static readonly List<BackpackRules.Cell> Cells = new List<BackpackRules.Cell>();
        private static readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
        internal static bool Quiet {
            get { return _quiet > 0; }
        }
        public static void Init(SettingsPage page, ConfigFile config)
        {
            _on = Bind(page, config);
            _on.Changed += OnChanged;
            PackAvailability.Bind(_on);
            Ledger.Add("backpack setting", delegate
            {
                // Unsubscribing before nulling keeps a later Changed event from reaching OnChanged
                // with a null _on.
                if (_on != null) _on.Changed -= OnChanged;
                _on = null;
                _changing = false;
                PackAvailability.Bind(null);
            });
            Harmony h = new Harmony("miteren.cyribex.inventory.backpack");
            h.PatchAll(typeof(Patches));
            LedgerTrack.Patch(h, "inventory backpack");
            Ledger.Add("inventory backpack state", delegate
            {
                // ForgetRows also unhooks the saved-pack cache from the inventory's change event.
                ForgetRows();
                _player = null;
                _rows = -1;
                _quiet = 0;
                _clearDrag = false;
                Cells.Clear();
                Items.Clear();
            });
        }
        // Backpacks started off, so a player who never touched the setting still
	        // has it saved as false. Moving only the untouched ones is what keeps
	        // anyone who turned it off from having it switched on again.
        internal static Setting<bool> Bind(SettingsPage page, ConfigFile config)
        {
            Setting<bool> found = page.Toggle("backpacks", "Backpacks", true, SettingPolicy.EffectOnEveryoneInServerMode);
            ConfigEntry<bool> entry;
            // Without a saved entry there is nothing to move, and the migration flag is not even
            // created.
            if (!config.TryGetEntry("Settings", "backpacks", out entry)) return found;
            ConfigEntry<bool> done = config.Bind("Migrations", "backpacks_on", false, "Done once: Backpacks still at the old default of off moved to on.");
            // The flag is created false, so the first run with a saved entry continues; once it is
            // set, later runs return here.
            if (done.Value) return found;
            // Entries already on are left as they are; either way the flag is set, so later runs
            // skip this.
            if (!entry.Value) entry.Value = true;
            done.Value = true;
            return found;
        }
        private static void OnChanged()
        {
            if (_changing) return;
            Player p = Player.m_localPlayer;
            // Grid work needs a living local player and no GridSize hold; EquipmentPanel.Apply
            // still runs when those are missing.
            if (p != null && !p.IsDead() && !GridSize.Hold)
            {
                ItemDrop.ItemData worn = Worn(p);
                // The rule gets the new value, whether a pack is worn, and whether the grid
                // without pack rows still holds everything, with the worn pack itself excluded and
                // one free cell reserved. A server-enforced setting is not pushed back here.
                if (!_on.ServerInEffect && PackToggleRules.RefuseDisable(_on.Value, worn != null, worn == null || Fits(p, 0, worn, 1)))
                {
                    _changing = true;
                    try
                    {
                        string rejected;
                        // The rejection text is ignored; whether the write stuck is read back from
                        // _on.Value below.
                        _on.TrySetLocal(true, out rejected);
                    }
                    finally
                    {
                        _changing = false;
                    }
                    // Only a write-back that held ends here with the full message; otherwise the
                    // off value goes on to the disable path.
                    if (_on.Value) { Full(p); return; }
                }
                // Packs are taken off first, then the grid is resized and Slots.Run goes over the
                // resized grid.
                if (!_on.Value) WornExtras.DisablePacks(p);
                GridSize.Apply(p, false);
                Slots.Run();
            }
            EquipmentPanel.Apply();
        }
        internal static bool Available
        {
            // Needs packs enabled, an ObjectDB, and the first entry of PackRules.All registered as
            // an item prefab.
            get { return PackAvailability.Enabled && ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(PackRules.All[0].Prefab) != null; }
        }
        internal static bool Is(ItemDrop.ItemData item)
        {
            return PackRules.Is(Prefab(item));
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string Prefab(ItemDrop.ItemData item)
        {
            // A missing item or drop prefab yields null, which flows on into PackRules.Is.
            return item == null || item.m_dropPrefab == null ? null : item.m_dropPrefab.name;
        }
        internal static int RowsOf(ItemDrop.ItemData item)
        {
            // Non-pack or null items add no rows.
            return Is(item) ? PackToggleRules.Rows(PackAvailability.Enabled, Prefab(item)) : 0;
        }
        internal static ItemDrop.ItemData Worn(Player p) {
            // Only the local player has a worn pack, and the WornExtras stub counts only while it
            // is still in the inventory.
            if (p == null || p != Player.m_localPlayer) return null;
            global::Inventory i = p.GetInventory();
            ItemDrop.ItemData stub = WornExtras.Pack;
            return stub != null && i.ContainsItem(stub) ? stub : null;
        }
        internal static int Rows(Player p)
        {
            // With packs unavailable no pack adds rows, whatever is equipped.
            if (!PackAvailability.Enabled) return 0;
            ItemDrop.ItemData pack = Worn(p);
            // While no pack is worn yet, the one the save still marks as
			// equipped decides the rows.
            if (pack == null && p != null && p == Player.m_localPlayer) pack = SavedPack(p.GetInventory(), WornExtras.Version);
            return RowsOf(pack);
        }

        internal static void ForgetRows()
        {
            // The event is unhooked before the reference is dropped, so the old inventory no
            // longer resets this cache.
            if (_rowInventory != null) _rowInventory.m_onChanged -= RowsChanged;
            _rowInventory = null;
            _savedPack = null;
            _rowVersion = -1;
        }
        private static void RowsChanged()
        {
            _rowVersion = -1;
        }
        private static ItemDrop.ItemData SavedPack(global::Inventory inventory, int version)
        {
            // One inventory is watched at a time; a different one is hooked afresh, and its cache
            // starts stale.
            if (inventory != _rowInventory)
            {
                ForgetRows();
                _rowInventory = inventory;
                inventory.m_onChanged += RowsChanged;
            }
            // Rebuilt when an inventory change has reset the version, when WornExtras moved to a
            // new version, or when the cached pack was unequipped; otherwise the last answer is
            // reused.
            if (_rowVersion != version || (_savedPack != null && !_savedPack.m_equipped))
            {
                _savedPack = PackSlotRules.Restore<ItemDrop.ItemData>(null, inventory.GetAllItems(), Is, delegate (ItemDrop.ItemData item) { return item.m_equipped; });
                _rowVersion = version;
            }
            return _savedPack;
        }

        /// <summary>
        /// skip is the index of leaving in Cells, or -1 when leaving is absent or null.
        /// </summary>
        private static void Read(global::Inventory inv, ItemDrop.ItemData leaving, out int skip)
        {
            Cells.Clear();
            Items.Clear();
            skip = -1;
			int packRows = Slots.Rows(inv);
            bool banded = Slots.Banded(inv);
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // On a banded grid only items in rows before Slots.Rows count; the rest are left
                // out.
                if (banded && item.m_gridPos.y >= packRows) continue;
                if (item == leaving) skip = Cells.Count;
                Cells.Add(new BackpackRules.Cell(item.m_gridPos.x, item.m_gridPos.y));
                Items.Add(item);
            }
            for (int x = 0; x < inv.GetWidth() && x < BarHold.Hold.Length; x++)
            {
                // Empty row-0 cells that BarHold blocks are added with a null item, so the fit
                // test treats them as taken.
                if (!BarHold.Blocked(inv, x, 0) || inv.GetItemAt(x, 0) != null)
                {
                    continue;
                }
                Cells.Add(new BackpackRules.Cell(x, 0));
                Items.Add(null);
            }
        }
        internal static bool Fits(Player p, int packRows, ItemDrop.ItemData leaving, int reserve = 0)
        {
            return Fits(p.GetInventory(), GridSize.Rows, packRows, leaving, reserve);
        }
        internal static bool Fits(global::Inventory inv, int bagRows, int packRows, ItemDrop.ItemData leaving, int reserve)
        {
            int skip;
            Read(inv, leaving, out skip);
            // Example: width 8, bagRows 4 and packRows 0 keep 4 rows, so every item in row 4 or
            // later must find one of the 32 cells above.
            return BackpackRules.Fits(Cells, inv.GetWidth(), BackpackRules.WantedRows(bagRows, packRows), skip, reserve);
        }
        internal static bool Blocked(Player p, ItemDrop.ItemData item, bool leaves)
        {
            // Only the worn pack is guarded; any other item, or a missing player, passes.
            if (item == null || p == null || !Is(item) || item != Worn(p)) return false;
            // When the pack stays in the grid, reserve 1 keeps a cell for it; when it leaves, its
            // own cell is simply skipped.
            return BackpackRules.Refuses(true, p.IsDead(), Fits(p, 0, item, leaves ? 0 : 1));
        }
	        // Tell the player and drop the dragged item. Kept together so every
	        // entry point that refuses does both.
        internal static bool Refuse(Player p, ItemDrop.ItemData item, bool leaves)
        {
            if (!Blocked(p, item, leaves)) return false;
            Full(p);
            ClearDrag();
            return true;
        }
	        // Inside OnSelectedItem the drag is only cleared once the call has
	        // finished.
        internal static void ClearDrag()
        {
            // Selected picks up the flag once _quiet falls to zero and calls back here.
            if (Quiet)
            {
                _clearDrag = true;
                return;
            }
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && gui.m_dragGo != null) gui.SetupDragItem(null, null, 0);
        }
        internal static void Full(Player p) { if (MessageHud.instance != null) p.Message(MessageHud.MessageType.Center, "$inventory_full"); }

        /// <summary>
        /// Other inventories keep their live row count. Example for the player: live 7, setting 4
        /// and a worn 3-row pack give 7; after the pack is gone, wanted 4 gives 4; a count of 0 is
        /// lifted to 1.
        /// </summary>
        internal static int PlaceRows(global::Inventory inv)
        {
            Player p = Player.m_localPlayer;
            int liveRows = Slots.Rows(inv);
            if (p == null || inv != p.GetInventory()) return liveRows;
            return BackpackRules.PlaceRows(liveRows, BackpackRules.WantedRows(GridSize.Rows, Rows(p)));
        }
        internal static bool Drain(global::Inventory inv, int want)
        {
            int have = Slots.Rows(inv);
            // There is nothing to drain when the grid already has no more rows than wanted.
            if (have <= want) return false;
            int skip;
            Read(inv, null, out skip);
            var plan = BackpackRules.Drain(Cells, inv.GetWidth(), have, want);
            if (!plan.Changed) return false;
            for (int i = 0; i < Items.Count; i++)
            {
                // Null entries are BarHold placeholders and stay put.
                if (Items[i] != null) Items[i].m_gridPos = new Vector2i(plan.X[i], plan.Y[i]);
            }
            return true;
        }
        internal static void Applied(Player p, int setting, int bagRows, int wanted)
        {
            if (p == null || p != Player.m_localPlayer) return;
            // Example: packs on, bag 7, setting 4 and wanted 6 store "2"; wanted 4 gives null, and
            // the key is removed.
            string keep = BackpackRules.SavedRows(PackAvailability.Enabled, bagRows, setting, wanted);
            if (keep == null) p.m_customData.Remove(BackpackRules.RowsKey);
            else p.m_customData[BackpackRules.RowsKey] = keep;
        }
        internal static int LoadRows(Player p)
        {
            string saved;
            // Example: saved "2" with a worn 3-row pack loads 3; a missing or unreadable value
            // counts as 0.
            return BackpackRules.LoadRows(PackAvailability.Enabled, p.m_customData.TryGetValue(BackpackRules.RowsKey, out saved) ? saved : null, Rows(p));
        }
        internal static void Tick(Player p)
        {
            if (p == null || p.IsDead() || GridSize.Hold) return;
            // Once a second the grid is also checked for items sitting in rows
            // that are no longer wanted.
            int rows = Rows(p);
            bool asked = false;
            if (Time.unscaledTime >= _next)
            {
                _next = Time.unscaledTime + 1f;
                // The over-row check only counts for the player already being tracked.
                asked = p == _player && GridSize.Over(p, rows);
            }
            // Same player, same rows and no over-row finding mean there is nothing to do.
            if (p == _player && rows == _rows && !asked) return;
            // A newly seen player is only recorded; Apply runs only when the tracked player's rows
            // changed or items sit in unwanted rows.
            bool sameSwitch = p == _player;
            _player = p;
            _rows = rows;
            // Resetting the timer after any switch delays the next over-row check by a second.
            _next = Time.unscaledTime + 1f;
            if (sameSwitch) GridSize.Apply(p, false);
		}
        private static class Patches
        {
            [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
            [HarmonyPrefix]
            [HarmonyPriority(903)]
            private static bool Selecting(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod, out bool __state, bool __runOriginal = true)
            {
                __state = false;
                // Another prefix already skipped the original; returning false keeps it skipped.
                if (!__runOriginal) return false;
                Player p = Player.m_localPlayer;
                if (p == null || grid == null) return true;
                global::Inventory mine = p.GetInventory();
                global::Inventory target = grid.GetInventory();
                // During a drag, leaving the player's grid checks the dragged item, while dropping
                // onto it checks the item clicked there, which a swap would send out.
                if (__instance.m_dragGo != null)
                {
                    global::Inventory from = __instance.m_dragInventory;
                    if (from == mine && target != mine && Refuse(p, __instance.m_dragItem, true)) return false;
                    if (from != mine && target == mine && Refuse(p, item, true)) return false;
                }
                else if (target == mine && (mod == InventoryGrid.Modifier.Move || mod == InventoryGrid.Modifier.Drop))
                {
                    if (Refuse(p, item, true)) return false;
                }
                // __state is true only when the counter was raised, so the finalizer lowers it
                // exactly once.
                __state = true;
                _quiet++;
                return true;
            }
            [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
            [HarmonyFinalizer]
            private static void Selected(bool __state)
            {
                if (__state && _quiet > 0) _quiet--;
                if (!Quiet && _clearDrag)
                {
                    _clearDrag = false;
                    ClearDrag();
                }
            }
            [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
            [HarmonyPrefix]
            [HarmonyPriority(800)]
            private static bool Dropping(InventoryGrid __instance, global::Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                Player p = Player.m_localPlayer;
                if (p == null) return true;
                global::Inventory mine = p.GetInventory();
                global::Inventory target = __instance.GetInventory();
                // leaving means the dragged item goes from the player to another grid; swapped
                // means the item under pos in the player's grid would go out in exchange.
                bool leaving = fromInventory == mine && target != mine && Refuse(p, item, true);
                bool swapped = fromInventory != mine && target == mine && Refuse(p, target.GetItemAt(pos.x, pos.y), true);
                if (!leaving && !swapped) return true;
                // __result false reports the drop as failed to the caller.
                __result = false;
                return false;
            }
            [HarmonyPatch(typeof(global::Inventory), "MoveItemToThis", new Type[] { typeof(global::Inventory), typeof(ItemDrop.ItemData) })]
            [HarmonyPrefix]
            [HarmonyPriority(901)]
            private static bool Moving(global::Inventory __instance, global::Inventory fromInventory, ItemDrop.ItemData item, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                Player p = Player.m_localPlayer;
                // Moves within the same inventory, or from any other inventory, go ahead
                // untouched.
                return p == null || fromInventory != p.GetInventory() || __instance == fromInventory || !Refuse(p, item, true);
            }
            [HarmonyPatch(typeof(global::Inventory), "MoveItemToThis", new Type[] { typeof(global::Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
            [HarmonyPrefix]
            [HarmonyPriority(901)]
            private static bool MovingTo(global::Inventory __instance, global::Inventory fromInventory, ItemDrop.ItemData item, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                Player p = Player.m_localPlayer;
                // Same checks as Moving for the positioned overload, which also reports false when
                // refused.
                if (p == null || fromInventory != p.GetInventory() || __instance == fromInventory || !Refuse(p, item, true)) return true;
                __result = false;
                return false;
            }
            [HarmonyPatch(typeof(Humanoid), "DropItem")]
            [HarmonyPrefix]
            [HarmonyPriority(800)]
            private static bool DroppingOut(Humanoid __instance, ItemDrop.ItemData item, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                Player p = Player.m_localPlayer;
                // Drops by other humanoids, or of anything but the worn pack, go ahead.
                if (p == null || __instance != p || !Refuse(p, item, true)) return true;
                __result = false;
                return false;
            }
            [HarmonyPatch(typeof(StoreGui), "SellItem")]
            [HarmonyPrefix]
            [HarmonyPriority(800)]
            private static bool Selling(StoreGui __instance, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                Player p = Player.m_localPlayer;
                // The item the store would sell is checked the same way.
                return p == null || !Refuse(p, __instance.GetSellableItem(), true);
            }
        }
    }
    public static class BackpackRules
    {
        /// <summary>
        /// Key under the player's custom data where Applied stores the extra rows.
        /// </summary>
        public const string RowsKey = "mw.inventory.packrows";

        /// <summary>
        /// Example: 5 clamps to 3, and -2 clamps to 0.
        /// </summary>
        public static int ClampRows(int rows) { return Math.Max(0, Math.Min(3, rows)); }
        /// <summary>
        /// Only the pack part is clamped; the setting passes through as is.
        /// </summary>
        public static int WantedRows(int setting, int packRows) { return setting + ClampRows(packRows); }
        // Rows the worn pack adds, recovered from the save. The larger of the
        // saved rows and the worn pack's rows wins.
        public static int LoadRows(string saved, int wornRows)
        {
            int recorded;
            // A null or unparseable save counts as 0.
            if (!int.TryParse(saved, out recorded)) { recorded = 0; }
            return Math.Max(ClampRows(recorded), ClampRows(wornRows));
        }
        public static int LoadRows(bool packs, string saved, int wornRows)
        {
            return packs ? LoadRows(saved, wornRows) : 0;
        }
        public static string SavedRows(bool packs, int bagRows, int setting)
        {
            return packs ? SavedRows(bagRows, setting) : null;
        }
        public static string SavedRows(bool packs, int bagRows, int setting, int wantedRows)
        {
            // Bag rows above the wanted count are capped first.
            return SavedRows(packs, Math.Min(bagRows, wantedRows), setting);
        }
        // What goes to disk: anything at or below the setting needs nothing
        // recorded.
        public static string SavedRows(int bagRows, int setting)
        {
            // Example: bag 6 with setting 4 stores "2"; bag 8 clamps to "3"; bag 4 stores null.
            int packRows = ClampRows(bagRows - setting);
            return packRows > 0 ? packRows.ToString() : null;
        }
        public struct Cell { public int X, Y; public Cell(int x, int y) { X = x; Y = y; } }
        // reserve: free cells the caller needs spare - 1 on the toggle path.
        public static bool Fits(IList<Cell> bagItems, int width, int keepRows, int skip = -1, int reserve = 0)
        {
            // Items in dropped rows each need a free cell, and kept items inside the width each
            // take one. Example: width 8, 4 kept rows, 30 kept items, 2 to move and reserve 1 give
            // need 3 against 2 free, so false.
            int need = reserve;
            int overflow = 0;
            for (int i = 0; i < bagItems.Count; i++)
            {
                if (bagItems[i].Y >= keepRows)
                {
                    if (i != skip) need++;
                }
                else if (i != skip && bagItems[i].X < width) overflow++;
            }
            return need <= Math.Max(0, width * keepRows - overflow);
        }
        public static bool Refuses(bool worn, bool dying, bool fits)
        {
            return worn && !dying && !fits;
        }
        public sealed class Plan { public int[] X, Y; public int Rows; public bool Changed; }
        // Moves the items in rows being dropped into the first free cells that
        // stay, top row first. Whatever finds no room keeps its row open.
        public static Plan Drain(IList<Cell> bagItems, int width, int haveRows, int keepRows)
        {
            // Rows starts at the smaller of the two counts and only grows for items left behind.
            Plan plan = new Plan { X = new int[bagItems.Count], Y = new int[bagItems.Count], Rows = Math.Min(haveRows, keepRows) };
            // Every current cell is marked taken, so no moving item lands on one already in use.
            HashSet<long> taken = new HashSet<long>();
            List<int> moving = new List<int>();
            for (int i = 0; i < bagItems.Count; i++)
            {
                plan.X[i] = bagItems[i].X;
                plan.Y[i] = bagItems[i].Y;
                taken.Add(At(bagItems[i].X, bagItems[i].Y));
                if (bagItems[i].Y >= keepRows) moving.Add(i);
            }
            // Row-then-column order gives earlier items the earlier free cells.
            moving.Sort(delegate (int a, int b)
            {
                int byRow = bagItems[a].Y.CompareTo(bagItems[b].Y);
                return byRow != 0 ? byRow : bagItems[a].X.CompareTo(bagItems[b].X);
            });
            foreach (int i in moving)
            {
                int x, y;
                if (InventoryActionRules.FirstEmpty(width, keepRows, delegate (int cx, int cy) { return taken.Contains(At(cx, cy)); }, out x, out y))
                {
                    plan.X[i] = x;
                    plan.Y[i] = y;
                    plan.Changed = true;
                    taken.Add(At(x, y));
                }
                else plan.Rows = Math.Max(plan.Rows, bagItems[i].Y + 1);
            }
            return plan;
        }
        // A lowered setting that was refused goes back to the smallest one that
        // still holds the resolved rows, never above what was applied.
        public static int SettingAfterRefusal(int applied, int asked, int resolvedRows, int packRows)
        {
            if (asked >= applied) return asked;
            // Example: applied 6, asked 3, resolved 7 and a 2-row pack give max(3, 5) then min(6,
            // 5), so 5.
            return Math.Min(applied, Math.Max(asked, resolvedRows - ClampRows(packRows)));
        }
        // Rows stay open while items still sit in them, never fewer than wanted.
        public static int KeptRows(int wantedRows, int openRows, int itemRows)
        {
            // Example: wanted 4, open 7 and items reaching 6 rows keep 6.
            return Math.Max(wantedRows, Math.Min(openRows, itemRows));
        }
        public static int PlaceRows(int bagRows, int wantedRows)
        {
            return Math.Max(1, Math.Min(bagRows, wantedRows));
        }
        /// <summary>
        /// Packs y into the high bits and the low 16 bits of x into the low bits, one key per cell
        /// while x stays within 0 to 65535.
        /// </summary>
        private static long At(int x, int y) { return (long)y << 16 | (uint)(x & 0xFFFF); }
    }
}

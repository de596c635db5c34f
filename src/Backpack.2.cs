/*
 * Manages the rows a worn backpack adds to the local player's grid, and refuses any move that
 * would take the worn pack away while the items in its rows have nowhere to go. Rows come from the
 * worn pack or, when none is seen, from a saved pack found by a restore scan cached per inventory.
 * Read collects the cells outside the slot band into shared lists, which Fits and Drain hand to
 * BackpackRules. Harmony prefixes on GUI selection, grid drops, inventory moves, humanoid drops
 * and store sales call Refuse. Tick and Applied decide when GridSize is applied again.
 */
namespace CyriBex.Inventory;

using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using CyriBex.Core;

public static class Backpack {
    static Setting<bool> _on;
    /// <summary>
    /// Set while OnChanged writes the setting back, so the Changed event that write may raise
    /// returns at once.
    /// </summary>
    static bool _changing;
    static Player _player;
    /// <summary>
    /// -1 means "not seen yet" for _rows and "rescan needed" for _rowVersion.
    /// </summary>
    static int _rows = -1, _rowVersion = -1;
    /// <summary>
    /// Cells and Items are filled together by Read and stay index-aligned; Fits and Drain both
    /// reuse them, so their contents last only until the next Read.
    /// </summary>
    static readonly List<BackpackRules.Cell> Cells = new();
    static readonly List<ItemDrop.ItemData> Items = new();
    static global::Inventory _rowInventory;
    static ItemDrop.ItemData _savedPack;
    static bool _waiting;
    static float _next;
    /// <summary>
    /// Depth of OnSelectedItem calls in progress; a ClearDrag inside one sets _clearDrag and waits
    /// for the finalizer.
    /// </summary>
    static int _quiet;
    static bool _clearDrag;

    internal static bool Quiet => _quiet > 0;

    public static void Init(SettingsPage page) {
        _on = page.Toggle("backpacks", "Backpacks", false, SettingPolicy.ServerOnly);
        _on.Changed += OnChanged;
        PackAvailability.Bind(_on);
        // The teardown callbacks unsubscribe OnChanged before dropping the setting, and reset
        // every cache to its starting sentinel.
        Ledger.Add("backpack setting", () => { _on.Changed -= OnChanged; _on = null; PackAvailability.Bind(null); });
        var h = new Harmony("miteren.cyribex.inventory.backpack"); h.PatchAll(typeof(Patches));
        LedgerTrack.Patch(h, "inventory backpack");
        Ledger.Add("inventory backpack state", () => { ForgetRows(); _player = null; _rows = -1; _waiting = false; _quiet = 0; _clearDrag = false; Cells.Clear(); Items.Clear(); });
    }

    static void OnChanged() {
        if (_changing) return;
        var p = Player.m_localPlayer;
        if (p != null && !p.IsDead() && !GridSize.Hold) {
            // Turning packs off while one is worn would force its contents into a smaller grid.
            // Refuse the local disable when they no longer fit.
            var worn = Worn(p);
            // The disable is refused only when the setting is local, not server-controlled. Fits
            // is asked with zero pack rows, the worn pack leaving, and one reserved cell for the
            // pack itself.
            if (!_on.ServerInEffect && PackToggleRules.RefuseDisable(_on.Value, worn != null, worn == null || Fits(p, 0, worn, 1))) {
                _changing = true;
                try { _on.TrySetLocal(true, out _); }
                finally { _changing = false; }
                // The player sees the inventory-full message, and the grid is left untouched.
                Full(p);
                return;
            }
            // Packs are taken off first, then the grid is resized, then the slots are rerun, so
            // that each step sees the result of the one before.
            if (!_on.Value) WornExtras.DisablePacks(p);
            GridSize.Apply(p);
            Slots.Run();
        }
        // Runs even when there is no living local player or the grid is on hold.
        EquipmentPanel.Apply();
    }

    /// <summary>
    /// Also requires the first pack prefab to exist in ObjectDB.
    /// </summary>
    internal static bool Available => PackAvailability.Enabled && ObjectDB.instance != null
        && ObjectDB.instance.GetItemPrefab(PackRules.All[0].Prefab) != null;

    internal static bool Is(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null && PackRules.Is(item.m_dropPrefab.name);
    /// <summary>
    /// Any item that is not a pack adds zero rows.
    /// </summary>
    internal static int RowsOf(ItemDrop.ItemData item) => Is(item) ? PackToggleRules.Rows(PackAvailability.Enabled, item.m_dropPrefab.name) : 0;
    /// <summary>
    /// Only for the local player, and only while the tracked pack is still in that player's
    /// inventory.
    /// </summary>
    internal static ItemDrop.ItemData Worn(Player p) {
        if (p == null || p != Player.m_localPlayer) return null;
        var inv = p.GetInventory();
        var item = WornExtras.Pack;
        return item != null && inv.ContainsItem(item) ? item : null;
    }

    internal static int Rows(Player p) {
        if (!PackAvailability.Enabled) return 0;
        var item = Worn(p);
        // With no worn pack, the rows come from the pack found by the cached restore scan.
        if (item == null && p != null && p == Player.m_localPlayer) item = SavedPack(p.GetInventory(), WornExtras.Version);
        return RowsOf(item);
    }

    /// <summary>
    /// Unhooks from the previous inventory so it no longer invalidates this cache.
    /// </summary>
    internal static void ForgetRows() {
        if (_rowInventory != null) _rowInventory.m_onChanged -= RowsChanged;
        _rowInventory = null;
        _savedPack = null;
        _rowVersion = -1;
    }

    static void RowsChanged() { _rowVersion = -1; }

    /// <summary>
    /// Switching to another inventory moves the change hook to it. A rescan happens when the
    /// worn-extras version differs from the cached one, after any inventory change, or once the
    /// cached pack is no longer equipped.
    /// </summary>
    static ItemDrop.ItemData SavedPack(global::Inventory inventory, int version) {
        if (inventory != _rowInventory) {
            ForgetRows();
            _rowInventory = inventory;
            inventory.m_onChanged += RowsChanged;
        }
        // The restore scan is cached per inventory change and worn-extras version.
        if (_rowVersion != version || (_savedPack != null && !_savedPack.m_equipped))
        {
            _savedPack = PackSlotRules.Restore(null, inventory.GetAllItems(), Is, item => item.m_equipped);
            _rowVersion = version;
        }
        return _savedPack;
    }

    // Every item outside the slot band, by grid cell; skip marks the item that is leaving.
    static void Read(global::Inventory inv, ItemDrop.ItemData leaving, out int skip) {
        // skip stays -1 when the leaving item is null or is not among the items read.
        Cells.Clear(); Items.Clear(); skip = -1;
        var hand = Slots.Rows(inv);
        var banded = Slots.Banded(inv);
        foreach (var it in inv.GetAllItems()) {
            // In a banded inventory, rows from Slots.Rows downward are the slot band and are left
            // out.
            if (banded && it.m_gridPos.y >= hand) continue;
            // skip is taken before the add, so it is the leaving item's index in Cells.
            if (it == leaving) skip = Cells.Count;
            Cells.Add(new(it.m_gridPos.x, it.m_gridPos.y));
            Items.Add(it);
        }
    }

    /// <summary>
    /// Example: width 8, GridSize.Height 4 and packRows 0 keep 32 cells. With 30 items inside those
    /// rows, 3 below them and reserve 1, four cells are needed but only 2 are free, so Fits is
    /// false.
    /// </summary>
    internal static bool Fits(Player p, int packRows, ItemDrop.ItemData leaving, int reserve = 0) {
        var inv = p.GetInventory();
        Read(inv, leaving, out var skip);
        return BackpackRules.Fits(Cells, inv.GetWidth(), BackpackRules.WantedRows(GridSize.Height, packRows), skip, reserve);
    }

    /// <summary>
    /// Only the worn pack can be blocked. When it stays in the inventory (leaves false), one cell
    /// is reserved for it.
    /// </summary>
    internal static bool Blocked(Player p, ItemDrop.ItemData item, bool leaves) {
        if (item == null || p == null || !Is(item) || item != Worn(p)) return false;
        // A dead player is never refused, so the pack can drop along with everything else.
        return BackpackRules.Refuses(true, p.IsDead(), Fits(p, 0, item, leaves ? 0 : 1));
    }

    /// <summary>
    /// On refusal it also shows the full message and cancels any drag, so callers only have to skip
    /// the original action.
    /// </summary>
    internal static bool Refuse(Player p, ItemDrop.ItemData item, bool leaves) {
        if (!Blocked(p, item, leaves)) return false;
        Full(p);
        ClearDrag();
        return true;
    }

    internal static void ClearDrag() {
        // While OnSelectedItem runs, the drag is cleared only after it returns.
        if (Quiet) { _clearDrag = true; return; }
        var gui = InventoryGui.instance;
        // A drag is cancelled only when a drag object exists.
        if (gui != null && gui.m_dragGo != null) gui.SetupDragItem(null, null, 0);
    }

    internal static void Full(Player p) {
        if (MessageHud.instance != null) p.Message(MessageHud.MessageType.Center, "$inventory_full", 0);
    }

    // Rows the grid is actually asked to draw.
    internal static int PlaceRows(global::Inventory inv) {
        var p = Player.m_localPlayer;
        var hand = Slots.Rows(inv);
        // Other inventories get their Slots.Rows unchanged. For the player, the grid draws the
        // smaller of its rows and the wanted rows, and always at least one.
        if (p == null || inv != p.GetInventory()) return hand;
        // Example: 7 rows, height 4 and a 2-row pack want 6, so 6 are drawn.
        return BackpackRules.PlaceRows(hand, BackpackRules.WantedRows(GridSize.Height, Rows(p)));
    }

    /// <summary>
    /// Moves items out of rows at or beyond want into free cells above them; nothing happens when
    /// the grid already has want rows or fewer.
    /// </summary>
    internal static void Drain(global::Inventory inv, int want) {
        var have = Slots.Rows(inv);
        if (have <= want) return;
        Read(inv, null, out _);
        var plan = BackpackRules.Drain(Cells, inv.GetWidth(), have, want);
        if (!plan.Changed) return;
        // Plan arrays follow Cells order, which matches Items because Read filled both together.
        for (var i = 0; i < Items.Count; i++) Items[i].m_gridPos = new Vector2i(plan.X[i], plan.Y[i]);
        inv.Changed();
    }

    // Keep polling while the bag is larger than wanted, and store the extra pack rows;
    // nothing is stored when there are none.
    internal static void Applied(Player p, int setting, int bagRows, int wanted) {
        if (p == null || p != Player.m_localPlayer) return;
        // Polling goes on while the bag still has more rows than wanted.
        _waiting = bagRows > wanted;
        // Example: 6 rows with setting 4 stores "2"; 4 rows store nothing and the key is removed.
        var saved = BackpackRules.SavedRows(bagRows, setting);
        if (saved == null) {
            p.m_customData.Remove(BackpackRules.RowsKey);
            return;
        }
        p.m_customData[BackpackRules.RowsKey] = saved;
    }

    /// <summary>
    /// Takes the larger of the stored count and the pack's own rows, each clamped to 0–3. Example:
    /// stored "2" with a 3-row pack gives 3, and unreadable text counts as 0.
    /// </summary>
    internal static int LoadRows(Player p) => BackpackRules.LoadRows(p.m_customData.TryGetValue(BackpackRules.RowsKey, out var s) ? s : null, Rows(p));

    internal static void Tick(Player p) {
        if (p == null || p.IsDead() || GridSize.Hold) return;
        var rows = Rows(p);
        // Stops early for the same player with unchanged rows, unless polling is on and its
        // one-second interval has passed.
        if (p == _player && rows == _rows && !(_waiting && Time.unscaledTime >= _next)) return;
        var first = p != _player;
        _player = p;
        _rows = rows;
        _next = Time.unscaledTime + 1;
        // The first tick for a player only records its state and does not apply the grid.
        if (!first) GridSize.Apply(p);
    }

    static class Patches {
        /// <summary>
        /// When an earlier prefix has already skipped the original, this one does the same and does
        /// nothing else. Three cases are checked: dragging out of the player's inventory tests the
        /// dragged item; dropping into it tests the clicked item, which would be swapped out; a
        /// move or drop click with no drag tests the clicked item. __state marks that _quiet was
        /// incremented.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))] [HarmonyPrefix] [HarmonyPriority(Priority.First + 3)]
        static bool Selecting(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod, out bool __state, bool __runOriginal = true) {
            __state = false;
            if (!__runOriginal) return false;
            var p = Player.m_localPlayer; if (p == null || grid == null) return true;
            var inv = p.GetInventory(); var other = grid.GetInventory();
            if (__instance.m_dragGo != null) {
                var from = __instance.m_dragInventory;
                if (from == inv && other != inv && Refuse(p, __instance.m_dragItem, true)) return false;
                if (from != inv && other == inv && Refuse(p, item, true)) return false;
            } else if (other == inv && (mod == InventoryGrid.Modifier.Move || mod == InventoryGrid.Modifier.Drop) && Refuse(p, item, true)) return false;
            __state = true; _quiet++; return true;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))] [HarmonyFinalizer]
        static void Selected(bool __state) {
            if (__state && _quiet > 0) _quiet--;
            if (!Quiet && _clearDrag) { _clearDrag = false; ClearDrag(); }
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))] [HarmonyPrefix] [HarmonyPriority(Priority.First)]
        static bool Dropping(InventoryGrid __instance, global::Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result, bool __runOriginal = true) {
            if (!__runOriginal) return false;
            var p = Player.m_localPlayer;
            if (p == null) return true;
            var inv = p.GetInventory(); var other = __instance.GetInventory();
            // out_ tests the item leaving the player's inventory; in_ tests the player's item at
            // the target cell, which a swap would push out.
            var out_ = fromInventory == inv && other != inv && Refuse(p, item, true);
            var in_ = fromInventory != inv && other == inv && Refuse(p, other.GetItemAt(pos.x, pos.y), true);
            if (!out_ && !in_) return true;
            __result = false; return false;
        }

        [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.MoveItemToThis), new System.Type[] { typeof(global::Inventory), typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix] [HarmonyPriority(Priority.First + 1)]
        static bool Moving(global::Inventory __instance, global::Inventory fromInventory, ItemDrop.ItemData item, bool __runOriginal = true) {
            if (!__runOriginal) return false;
            var p = Player.m_localPlayer;
            return p == null || fromInventory != p.GetInventory() || __instance == fromInventory || !Refuse(p, item, true);
        }

        [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.MoveItemToThis), new System.Type[] { typeof(global::Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        [HarmonyPrefix] [HarmonyPriority(Priority.First + 1)]
        static bool MovingTo(global::Inventory __instance, global::Inventory fromInventory, ItemDrop.ItemData item, ref bool __result, bool __runOriginal = true) {
            if (!__runOriginal) return false;
            var p = Player.m_localPlayer;
            if (p == null || fromInventory != p.GetInventory() || __instance == fromInventory || !Refuse(p, item, true)) return true;
            __result = false; return false;
        }

        [HarmonyPatch(typeof(Humanoid), "DropItem")] [HarmonyPrefix] [HarmonyPriority(Priority.First)]
        static bool DroppingOut(Humanoid __instance, ItemDrop.ItemData item, ref bool __result, bool __runOriginal = true) {
            if (!__runOriginal) return false;
            var p = Player.m_localPlayer;
            if (p == null || __instance != p || !Refuse(p, item, true)) return true;
            __result = false; return false;
        }

        [HarmonyPatch(typeof(StoreGui), "SellItem")] [HarmonyPrefix] [HarmonyPriority(Priority.First)]
        static bool Selling(StoreGui __instance, bool __runOriginal = true) {
            if (!__runOriginal) return false;
            var p = Player.m_localPlayer; return p == null || !Refuse(p, __instance.GetSellableItem(), true);
        }
    }
}

/*
 * Sizes player-built chests from two slider settings and an optional per-chest size table, and
 * publishes the result through the RowsKey and ColumnsKey values on each chest's ZDO, which
 * non-owners read back. Bind migrates old config values before Init subscribes to setting and
 * table changes, registers teardown with the ledger and installs Harmony postfixes on container
 * awake, load and refresh. RefreshPrefabs rewrites prefab sizes, while live chests go through
 * Apply, where only an owner with current data may publish and others just read the stored size.
 * When a new size is smaller than an open chest, FitOpened moves items inside and drops the rest
 * on the ground once changes have settled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

internal static class ChestSize
{
    /// <summary>
    /// ZDO keys holding a chest's published row and column counts; Apply reads a missing key as the
    /// chest's native size.
    /// </summary>
    internal static readonly int RowsKey = "miteren.cyribex.inventory.chest_rows".GetStableHashCode();
    internal static readonly int ColumnsKey = "miteren.cyribex.inventory.chest_columns".GetStableHashCode();
    private static Setting<float> _columns;
    private static Setting<float> _rows;
    private static BulkTable<ChestSizeRow> _table;
    /// <summary>
    /// Per-prefab overrides from the size table, keyed by prefab name; it starts empty, so Request
    /// uses the sliders until a table loads.
    /// </summary>
    private static Dictionary<string, ChestSizeRow> _listed = ChestSizeTableRules.Index(null);
    /// <summary>
    /// First-seen width and height per prefab name, captured before RefreshPrefabs overwrites the
    /// prefab fields.
    /// </summary>
    private static readonly Dictionary<string, Vector2i> NativeSizes = [];
    /// <summary>
    /// Prefab components whose size was overwritten, with the native size that teardown puts back.
    /// </summary>
    private static readonly Dictionary<Container, Vector2i> Prefabs = [];
    /// <summary>
    /// The open chest still waiting for a fit; it is cleared once the chest is fitted or needs no
    /// fit.
    /// </summary>
    private static Container _opened;
    /// <summary>
    /// Time of the last size change, read by Settled and Askable; negative infinity means no change
    /// yet.
    /// </summary>
    private static double _changedAt = double.NegativeInfinity;

    /// <summary>
    /// Saving is held off so the removals, new sliders and migrated values land in one config.Save;
    /// the finally block restores the caller's flag even if a step throws.
    /// </summary>
    internal static void Bind(SettingsPage page, BepInEx.Configuration.ConfigFile config)
    {
        var saveOnSet = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            var preset = config.Bind("Settings", "chest_size", "Vanilla");
            var migrated = config.Bind("Migration", "absolute_chest_size", false);
            var columnsOld = config.Bind("Settings", "chest_columns", 3f);
            // The old row default depends on the old preset: Largest gives 6, Larger gives 4 and
            // anything else gives 2.
            var rowsOld = config.Bind("Settings", "chest_rows", (float)ChestSizeRules.MigratedRows(preset.Value));

            // Before migration the old values are converted, so old columns 4 become 6 and old
            // rows 7 become 6; after migration the stored values are used as they are.
            var columnsMax = migrated.Value
                ? columnsOld.Value
                : ChestSizeRules.MigratedColumns(Mathf.RoundToInt(columnsOld.Value));
            var rowsMax = migrated.Value
                ? rowsOld.Value
                : ChestSizeRules.MigratedHeight(Mathf.RoundToInt(rowsOld.Value));

            // Removing the old definitions lets the sliders bind the same keys again; the migrated
            // values are then written through the config indexer.
            config.Remove(columnsOld.Definition);
            config.Remove(rowsOld.Definition);
            config.Remove(preset.Definition);

            _columns = page.Slider("chest_columns", "Chest width", 3, 3, 8, 1);
            _rows = page.Slider("chest_rows", "Chest height", 2, 2, 8, 1);

            // Values are rounded and clamped to 3..8 columns and 2..8 rows before they are stored.
            config["Settings", "chest_columns"].BoxedValue = (float)ChestSizeRules.ClampColumns(Mathf.RoundToInt(columnsMax));
            config["Settings", "chest_rows"].BoxedValue = (float)ChestSizeRules.ClampRows(Mathf.RoundToInt(rowsMax));
            // Once this flag is set, later runs take the stored values as absolute sizes.
            migrated.Value = true;
            config.Save();
        }
        finally
        {
            config.SaveOnConfigSet = saveOnSet;
        }
    }

    /// <summary>
    /// Bind must run first, because the Changed subscriptions below need the sliders it creates.
    /// </summary>
    internal static void Init(SettingsPage page, BepInEx.Configuration.ConfigFile config)
    {
        Bind(page, config);
        // Lets the projection look up a prefab's native width by name; an unknown name gives 0.
        ContainerWorldProjection.NativeWidth = name => NativeSizes.TryGetValue(name, out var vanilla) ? vanilla.x : 0;
        _columns.Changed += Changed;
        _rows.Changed += Changed;
        try
        {
            // A table that fails to register only disables per-chest sizes; the sliders still
            // apply.
            _table = BulkTables.Register("inventory", "chests", ChestSizeTableRules.Read, new BulkTableBounds(
                262144,
                ChestSizeTableRules.MaxRows,
                65536,
                6));
            _listed = ChestSizeTableRules.Index(_table.Rows);
            _table.Changed += TableChanged;
        }
        catch (Exception error)
        {
            MwLog.WarnOnce("inventory chest size table",
                $"The chest size table is not in use: {error.Message}");
        }
        // Teardown undoes Init: it unhooks events, restores each overwritten prefab to its
        // recorded native size and clears the caches, so a later Init starts again from native
        // sizes.
        Ledger.Add("inventory chest size state", () =>
        {
            if (_table != null)
            {
                _table.Changed -= TableChanged;
                _table.Dispose();
                _table = null;
            }
            _listed = ChestSizeTableRules.Index(null);
            _columns.Changed -= Changed;
            _rows.Changed -= Changed;
            _columns = null;
            _rows = null;
            _opened = null;
            _changedAt = double.NegativeInfinity;
            foreach (var published in Prefabs)
                if (published.Key != null) { published.Key.m_width = published.Value.x; published.Key.m_height = published.Value.y; }
            ContainerWorldProjection.NativeWidth = null;
            Prefabs.Clear();
            NativeSizes.Clear();
        });
        var harmony = new Harmony("miteren.cyribex.inventory.chestsize");
        LedgerTrack.Patch(harmony, "inventory chest size");
        harmony.PatchAll(typeof(Patches));
        // The first Refresh sizes the prefabs and any chests that are already loaded.
        Refresh();
    }

    /// <summary>
    /// If the table reloads with the same sizes, only a Refresh runs, because readiness may have
    /// changed. A real difference replaces the index and goes through Changed, which bumps Epoch
    /// and refits an open chest.
    /// </summary>
    private static void TableChanged()
    {
        if (_table == null || _columns == null || _rows == null) return;
        var next = ChestSizeTableRules.Index(_table.Rows);
        if (ChestSizeTableRules.Same(next, _listed))
        {
            Refresh();
            return;
        }
        _listed = next;
        Changed();
    }

    /// <summary>
    /// Table sizes count when no table is registered, when this peer owns the world (no network,
    /// single player or server), or once the table has come from the server. Until then a client
    /// falls back to the sliders in RefreshPrefabs and withholds publishing in Apply and Requested.
    /// </summary>
    private static bool TableReady()
    {
        var net = ZNet.instance;
        return ChestSizeTableRules.Ready(
            _table != null,
            net == null || ZNet.IsSinglePlayer || net.IsServer(),
            _table != null && _table.FromServer);
    }

    /// <summary>
    /// A listed width or height of at least 1 replaces the slider value, and the result never goes
    /// below the native size. For example, native 5 columns with slider 3 gives 5, and a table
    /// width of 7 gives 7.
    /// </summary>
    private static Vector2i Request(Container prefab, Vector2i native, bool table = true)
    {
        var listed = new ChestSizeRow();
        var hasTableSize = table && _listed.Count > 0 &&
            _listed.TryGetValue(Utils.GetPrefabName(prefab.gameObject), out listed);
        return new Vector2i(
            ChestSizeTableRules.Columns(native.x, Mathf.RoundToInt(_columns.Value), hasTableSize ? listed.Width : 0),
            ChestSizeTableRules.Rows(native.y, Mathf.RoundToInt(_rows.Value), hasTableSize ? listed.Height : 0));
    }

    private static bool Eligible(ZDO zdo, Container prefab) => zdo != null && prefab != null &&
        ChestSizeRules.Eligible(Utils.GetPrefabName(prefab.gameObject), zdo.GetLong(ZDOVars.s_creator), prefab.m_defaultItems?.m_drops?.Count > 0);

    /// <summary>
    /// The first call for a name records that component's current size; later calls return the
    /// record, so sizes written afterwards do not leak into it.
    /// </summary>
    private static Vector2i Native(Container container)
    {
        var name = Utils.GetPrefabName(container.gameObject);
        return NativeSizes.TryGetValue(name, out var vanilla)
            ? vanilla
            : NativeSizes[name] = new Vector2i(container.m_width, container.m_height);
    }

    /// <summary>
    /// Passes creator 1 so that only the prefab name and its default loot decide eligibility. Each
    /// eligible prefab's native size is kept in Prefabs for teardown before its width and height
    /// are replaced by the request.
    /// </summary>
    private static void RefreshPrefabs()
    {
        if (ZNetScene.instance == null || _columns == null || _rows == null) return;
        foreach (var obj in ZNetScene.instance.m_prefabs)
        {
            var container = obj.GetComponent<Container>();
            if (container == null) continue;
            var name = Utils.GetPrefabName(obj);
            if (!ChestSizeRules.Eligible(name, 1L, container.m_defaultItems?.m_drops?.Count > 0)) continue;
            var baseSize = Native(container);
            Prefabs[container] = baseSize;
            var request = Request(container, baseSize, TableReady());
            container.m_width = request.x;
            container.m_height = request.y;
        }
    }

    /// <summary>
    /// Reads the size stored in the ZDO, raised to at least the native size and the cells that
    /// items occupy. Only when CanPublish allows does it recompute the size from the request and
    /// write it back. The inventory then takes whichever size won. With shrink the previous size is
    /// ignored, so a chest can get smaller but never smaller than its items.
    /// </summary>
    internal static void Apply(ZDO zdo, Container prefab, global::Inventory inventory, bool loaded, bool shrink = false)
    {
        if (inventory == null || !Eligible(zdo, prefab)) return;
        var native = Native(prefab);
        // Occupied rows is one past the highest item row, or 0 for an empty chest; items in rows 0
        // and 4 give 5.
        var occupiedRows = inventory.GetAllItems().Select(i => i.m_gridPos.y + 1).DefaultIfEmpty(0).Max();
        int storedRows = ChestSizeRules.PublishedRows(native.y, zdo.GetInt(RowsKey, native.y), occupiedRows);
        var occupiedColumns = inventory.GetAllItems().Select(i => i.m_gridPos.x + 1).DefaultIfEmpty(0).Max();
        // The row rule is reused for columns: the stored count is capped at 256, then raised to
        // the native width and to the occupied columns.
        int storedColumns = ChestSizeRules.PublishedRows(native.x, zdo.GetInt(ColumnsKey, native.x), occupiedColumns);
        var columns = storedColumns;
        var rows = storedRows;
        var net = ZNet.instance;
        // Publishing needs a loaded chest owned here, plus single player, the server, or a client
        // that already has the server's slider values and a ready table.
        if (_rows != null && _columns != null && net != null &&
            ChestSizeRules.CanPublish(loaded, zdo.IsOwner(), net.IsServer(),
                _rows.ServerHasValue && _columns.ServerHasValue && TableReady(), ZNet.IsSinglePlayer))
        {
            var request = Request(prefab, native);
            // The previous width includes the live inventory's width, so a grid that was already
            // widened here is not narrowed unless shrink is set.
            int requestedColumns = ChestSizeRules.Columns(
                request.x, Math.Max(storedColumns, inventory.GetWidth()),
                inventory.NrOfItems(), occupiedColumns, shrink);
            columns = requestedColumns;
            rows = ChestSizeRules.Rows(
                requestedColumns, request.y, Math.Max(storedRows, inventory.GetHeight()),
                inventory.NrOfItems(), occupiedRows, shrink);
            if (zdo.GetInt(ColumnsKey) != columns) zdo.Set(ColumnsKey, columns);
            if (zdo.GetInt(RowsKey) != rows) zdo.Set(RowsKey, rows);
        }
        // The width is written to the field and followed by Changed so listeners see it; the
        // height goes through SetHeight.
        if (inventory.GetWidth() != columns) { inventory.m_width = columns; inventory.Changed(); }
        if (inventory.GetHeight() != rows) inventory.SetHeight(rows);
    }

    /// <summary>
    /// Uses the same gate as publishing, minus ownership and load state: settings present, chest
    /// eligible, server values known on a plain client, and table ready. Only then does requested
    /// hold the target size.
    /// </summary>
    internal static bool Requested(ZDO zdo, Container prefab, out Vector2i requested)
    {
        requested = default;
        var net = ZNet.instance;
        if (_rows == null || _columns == null || net == null ||
            !Eligible(zdo, prefab) ||
            (!ZNet.IsSinglePlayer && !net.IsServer() &&
             (!_rows.ServerHasValue || !_columns.ServerHasValue)) ||
            !TableReady()) return false;
        requested = Request(prefab, Native(prefab));
        return true;
    }

    private static ChestFitRules.Cell Cell(ItemDrop.ItemData item) => new(item.m_gridPos.x, item.m_gridPos.y);

    /// <summary>
    /// Only an inventory larger than the requested size is touched. Movable items get new cells
    /// from ChestFitRules.Fit, then Resize shrinks the grid around what remains. Returns true if
    /// the size or any item position changed.
    /// </summary>
    internal static bool FitInside(ZDO zdo, Container prefab, global::Inventory inventory)
    {
        if (inventory == null || !Requested(zdo, prefab, out var requested) ||
            !ChestFitRules.Oversized(inventory.GetWidth(), inventory.GetHeight(), requested.x, requested.y)) return false;
        var items = inventory.GetAllItems();
        var plan = ChestFitRules.Fit(items.Select(Cell).ToList(),
            i => InventoryActions.Movable(items[i], false), requested.x, requested.y);
        foreach (var move in plan.Moves) items[move.Key].m_gridPos = new Vector2i(move.Value.X, move.Value.Y);
        return Resize(zdo, inventory, requested) || plan.Moves.Count > 0;
    }

    /// <summary>
    /// Sets the size that ChestFitRules.Occupied derives from item cells and the request, in both
    /// the ZDO and the inventory fields. No Changed event is raised, so callers must notify.
    /// </summary>
    private static bool Resize(ZDO zdo, global::Inventory inventory, Vector2i requested)
    {
        ChestFitRules.Occupied(inventory.GetAllItems().Select(Cell), requested.x, requested.y, out var width, out var height);
        if (zdo.GetInt(ColumnsKey) != width) zdo.Set(ColumnsKey, width);
        if (zdo.GetInt(RowsKey) != height) zdo.Set(RowsKey, height);
        var changed = inventory.m_width != width || inventory.m_height != height;
        inventory.m_width = width;
        inventory.m_height = height;
        return changed;
    }

    /// <summary>
    /// The size a rejected move puts back.
    /// </summary>
    internal static Action Remember(ZDO zdo, global::Inventory inventory)
    {
        // Captures the inventory size and the ZDO keys now; the returned action writes them back
        // and touches a ZDO key only if it has moved since.
        int width = inventory.m_width, height = inventory.m_height;
        int columns = zdo.GetInt(ColumnsKey, 0), rows = zdo.GetInt(RowsKey, 0);
        return () =>
        {
            inventory.m_width = width;
            inventory.m_height = height;
            if (zdo.GetInt(ColumnsKey) != columns) zdo.Set(ColumnsKey, columns);
            if (zdo.GetInt(RowsKey) != rows) zdo.Set(RowsKey, rows);
        };
    }

    /// <summary>
    /// Counts size changes; each Changed call adds one.
    /// </summary>
    internal static int Epoch { get; private set; }

    /// <summary>
    /// Both compare the unscaled real-time clock with the last change, so game time scaling does
    /// not affect them.
    /// </summary>
    internal static bool Settled => ChestFitRules.Settled(Time.unscaledTime, _changedAt);
    internal static bool Askable => ChestFitRules.Askable(Time.unscaledTime, _changedAt);

    /// <summary>
    /// Tries to fit the chest that is tracked as opened. Tracking stops when the chest is gone,
    /// closed, not requested or already small enough. For a remote view, a non-owner or a chest
    /// still loading, tracking stays on and the CheckForChanges patch retries. The owner fits only
    /// with current data and after Settled, and clears tracking first so the fit runs once.
    /// </summary>
    private static void FitOpened(Container container)
    {
        if (container != _opened) return;
        var gui = InventoryGui.instance;
        var player = Player.m_localPlayer;
        ZDO zdo = container.m_nview != null && container.m_nview.IsValid() ? container.m_nview.GetZDO() : null;
        var inventory = container.m_inventory;
        if (gui == null || player == null || zdo == null || inventory == null ||
            gui.m_currentContainer != container || !Requested(zdo, container, out var requested) ||
            !ChestFitRules.Oversized(inventory.GetWidth(), inventory.GetHeight(), requested.x, requested.y)) { _opened = null; return; }
        if (ChestShare.IsRemoteView(container)) return;
        bool owner = container.m_nview.IsOwner();
        if (owner && !container.m_loading && container.m_lastRevision != uint.MaxValue && ChestSizeRules.Current(container.m_lastRevision == zdo.DataRevision, container.m_inUse, owner)) { if (!Settled) return; _opened = null; FitOwned(container, zdo, player, requested); }
    }

    /// <summary>
    /// Fits in two steps. FitInside moves what it can, then each movable item still outside the
    /// requested area is dropped for the player, top rows first and left to right, stopping at the
    /// first failed drop. The container's size fields then mirror the inventory, and Changed is
    /// raised only if something changed.
    /// </summary>
    private static void FitOwned(Container container, ZDO zdo, Player player, Vector2i requested)
    {
        var inventory = container.m_inventory;
        bool changed = FitInside(zdo, container, inventory);
        var remaining = inventory.GetAllItems().Where(i =>
            (i.m_gridPos.x >= requested.x || i.m_gridPos.y >= requested.y) && InventoryActions.Movable(i, false)).OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
        bool loading = container.m_loading;
        container.m_loading = true;
        try
        {
            foreach (var item in remaining)
            {
                // DropHeld returns the units still in the chest, so fewer than the stack means
                // some of it left.
                changed |= item.m_stack > DropHeld(player, inventory, item, out bool failed);
                if (failed) break;
            }
            inventory.UpdateTotalWeight();
            changed |= Resize(zdo, inventory, requested);
        }
        finally { container.m_loading = loading; }
        container.m_width = inventory.GetWidth();
        container.m_height = inventory.GetHeight();
        if (!changed) return;
        // If a change listener throws, the chest is saved directly so the fitted state is still
        // stored.
        try { inventory.Changed(); }
        catch (Exception error)
        {
            MwLog.WarnOnce($"chest-fit-store:{error.GetType().Name}",
                $"A chest change listener failed after a fit; the chest is stored as it is: {error.GetType().Name}");
            container.Save();
        }
    }

    /// <summary>
    /// Drops the whole stack and counts what reached the ground by summing the ItemDrop instances
    /// that are new since the snapshot and carry the same item name. The callback puts any
    /// remaining units back in the original cell, or removes the item when none remain. Returns the
    /// units left in the chest, and failed is whatever ChestFitRules.Drop reports.
    /// </summary>
    private static int DropHeld(Player player, global::Inventory inventory, ItemDrop.ItemData item, out bool failed)
    {
        int stack = item.m_stack;
        var cell = item.m_gridPos;
        var name = item.m_shared.m_name;
        var before = new HashSet<ItemDrop>(ItemDrop.s_instances);
        int remaining = ChestFitRules.Drop(stack,
            () => player.DropItem(inventory, item, stack),
            () =>
        {
            int made = 0;
            foreach (var drop in ItemDrop.s_instances)
                if (drop != null && !before.Contains(drop) && drop.m_itemData != null && drop.m_itemData.m_shared.m_name == name)
                    made += drop.m_itemData.m_stack;
            return made;
        },
            units =>
        {
            var inList = inventory.m_inventory.Contains(item);
            if (units <= 0) { if (inList) inventory.m_inventory.Remove(item); }
            else { item.m_stack = units; item.m_gridPos = cell; if (!inList) inventory.m_inventory.Add(item); }
        },
            out failed);
        if (failed)
            MwLog.WarnOnce($"chest-fit-drop:{name}",
                "A chest item could not be dropped whole; what did not reach the ground is back in the chest");
        return remaining;
    }

    /// <summary>
    /// Adapts a live container to the ZDO overload. The chest counts as current when its last
    /// loaded revision matches the ZDO, or when its owner is using it; only then may a loaded call
    /// publish. The container's size fields follow the inventory, and the revision is advanced only
    /// when it already matched.
    /// </summary>
    private static void Apply(Container container, bool loaded, bool shrink = false)
    {
        if (container?.m_nview == null) return;
        var zdo = container.m_nview.GetZDO();
        bool shows = zdo != null && container.m_lastRevision == zdo.DataRevision;
        bool fresh = zdo != null && ChestSizeRules.Current(shows, container.m_inUse, container.m_nview.IsOwner());
        bool loading = container.m_loading;
        container.m_loading = true;
        try { Apply(zdo, container, container.m_inventory, loaded && fresh, shrink); }
        finally { container.m_loading = loading; }
        if (container.m_inventory != null) { container.m_width = container.m_inventory.GetWidth(); container.m_height = container.m_inventory.GetHeight(); }
        if (shows) container.m_lastRevision = zdo.DataRevision;
    }

    /// <summary>
    /// Handles any size change: it bumps Epoch, stamps the time for Settled, resizes prefabs and
    /// loaded chests, lets ChestShare adjust, and starts tracking the open chest so that it is
    /// refit.
    /// </summary>
    private static void Changed()
    {
        Epoch++;
        _changedAt = Time.unscaledTime;
        Refresh();
        ChestShare.ResizeData();
        var gui = InventoryGui.instance;
        var container = gui != null ? gui.m_currentContainer : null;
        if (container == null) return;
        _opened = container;
        ChestShare.Refit(container);
        FitOpened(container);
    }

    /// <summary>
    /// Loaded chests are re-applied with shrink, so a lower setting can narrow them down to their
    /// items. A chest whose revision is uint.MaxValue, or one that is mid-load, is passed as not
    /// loaded and only reads the stored size.
    /// </summary>
    private static void Refresh()
    {
        RefreshPrefabs();
        // Publish to chests already loaded on this client
        var loaded = new List<Container>();
        ChestRegistry.Loaded(loaded);
        foreach (var container in loaded) Apply(container, container.m_lastRevision != uint.MaxValue && !container.m_loading, true);
    }

    /// <summary>
    /// Hook order matters: Awake runs first and only reads stored sizes, Load runs last so it sees
    /// the loaded inventory, and CheckForChanges also retries the pending fit of the open chest.
    /// </summary>
    private static class Patches
    {
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake)), HarmonyPostfix]
        private static void SceneReady() => Refresh();

        [HarmonyPatch(typeof(Container), nameof(Container.Awake)), HarmonyPostfix, HarmonyPriority(Priority.First)]
        private static void Awake(Container __instance) => Apply(__instance, false, false);
        /// <summary>
        /// A chest that is not in use may shrink on load; one that is in use keeps its previous
        /// size.
        /// </summary>
        [HarmonyPatch(typeof(Container), nameof(Container.Load)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Loaded(Container __instance) => Apply(__instance, !__instance.m_loading, !__instance.IsInUse());

        [HarmonyPatch(typeof(Container), nameof(Container.UpdateRows)), HarmonyPostfix]
        private static void UpdatedRows(Container __instance) => Apply(__instance, false);

        [HarmonyPatch(typeof(Container), nameof(Container.CheckForChanges)), HarmonyPostfix]
        private static void Checked(Container __instance) { Apply(__instance, __instance.m_lastRevision != uint.MaxValue && !__instance.m_loading); if (__instance == _opened) FitOpened(__instance); }

        /// <summary>
        /// Showing a chest makes it the tracked one and tries a fit at once.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show), [typeof(Container), typeof(int)]), HarmonyPostfix]
        private static void Opened(Container container) { _opened = container; if (container != null) FitOpened(container); }
    }
}

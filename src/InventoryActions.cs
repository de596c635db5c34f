/*
 * Sorts, merges and places items in game inventories, and patches the game so its own placement
 * and stack-all honour bag locks. InventoryActionRules makes the decisions from plain flags, sizes
 * and delegates, and InventoryActions feeds it values read from live inventories. Sort runs in a
 * fixed order: it merges stacks in place, collects the movable items, worn items and usable cells,
 * then has SortItems assign grid positions before calling inv.Changed. For shared chests,
 * SharedSortRequest encodes either a mode name or a prefixed JSON list of names, and SortShared
 * decodes it into rank strings that stand in for item names during the sort. Init installs the
 * patches and Core hooks, and the lock state lives in BagLocks, which is bound to the local
 * player's inventory and custom data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Inventory;

/// <summary>
/// Decides from plain values rather than game objects; InventoryActions passes item flags, grid
/// rows and occupancy delegates in.
/// </summary>
public static class InventoryActionRules
{
    /// <summary>
    /// Item custom-data key that StripLegacyLock deletes from every loaded player item.
    /// </summary>
    public const string LegacyLockKey = "mw.inventory.locked";
    public const int PickPriority = 901;

    /// <summary>Removes the legacy per-item lock key and returns how many rows held it.</summary>
    public static int StripLegacyLock(IEnumerable<IDictionary<string, string>> data)
    {
        // Null rows are skipped, and Remove returns true only when the key was present, so only
        // rows that really held it are counted.
        var removed = 0;
        if (data == null) return 0;
        foreach (var row in data) if (row != null && row.Remove(LegacyLockKey)) removed++;
        return removed;
    }

    /// <summary>Row 0 always restocks. Other rows need an assigned food, mead or ammo slot.</summary>
    public static bool Restockable(bool quest, int row, bool assigned, int kinds)
        => !quest && (row == 0 || assigned && (kinds &
            (SlotRules.Bit(SlotKind.Food) | SlotRules.Bit(SlotKind.Mead) | SlotRules.Bit(SlotKind.Ammo))) != 0);

    /// <summary>
    /// Equipped or quest items are protected here; the longer overload lets an anything flag
    /// override that, but never a lock.
    /// </summary>
    public static bool Destroyable(bool equipped, bool quest) => !equipped && !quest;
    public static bool Destroyable(bool equipped, bool quest, bool anything, bool locked = false)
        => !locked && (anything || Destroyable(equipped, quest));
    /// <summary>
    /// Trashing anything needs both the option and admin rights.
    /// </summary>
    public static bool TrashAnything(bool on, bool admin) => on && admin;

    /// <summary>First free cell from row 1 on, row 0 last. False when full.</summary>
    public static bool FirstEmpty(int width, int height, Func<int, int, bool> occupied,
        out int x, out int y)
    {
        // Pass 0 scans rows 1 to height-1, and pass 1 scans row 0 only. Math.Min keeps a height of
        // 0 from scanning anything, so an empty grid returns false. Example: width 3, height 2,
        // row 1 full means pass 0 finds nothing and pass 1 returns (0,0).
        for (var pass = 0; pass < 2; pass++)
        {
            var rows = pass == 0 ? height : Math.Min(1, height);
            y = pass == 0 ? 1 : 0;
            for (; y < rows; y++)
            {
                for (x = 0; x < width; x++) if (!occupied(x, y)) return true;
            }
        }
        // A full grid reports (-1,-1) along with false.
        x = y = -1; return false;
    }

    /// <summary>
    /// Plain row-major scan starting at row 0, used when the caller asks for top-first placement.
    /// </summary>
    public static bool FirstEmptyTop(int width, int height, Func<int, int, bool> occupied, out int x, out int y)
    {
        for (y = 0; y < height; y++)
        {
            for (x = 0; x < width; x++) if (!occupied(x, y)) return true;
        }
        x = y = -1; return false;
    }
    /// <summary>
    /// Two-stage search that leaves locked cells for last. The first search treats locked cells as
    /// occupied. Only when that finds nothing does the second search allow locked empty cells.
    /// Example: if only a locked cell is free, the first search fails and the fallback returns that
    /// cell.
    /// </summary>
    public static bool FirstEmptyLocksLast(int width, int height, bool topFirst,
        Func<int, int, bool> occupied, Func<int, int, bool> locked, out int x, out int y)
    {
        if (topFirst && FirstEmptyTop(width, height, (cx, cy) => occupied(cx, cy) || locked(cx, cy), out x, out y)) return true;
        if (!topFirst && FirstEmpty(width, height, (cx, cy) => occupied(cx, cy) || locked(cx, cy), out x, out y)) return true;
        return topFirst ? FirstEmptyTop(width, height, occupied, out x, out y) : FirstEmpty(width, height, occupied, out x, out y);
    }

    /// <summary>Equipped items off row 0 go last when worn gear is hidden.</summary>
    public static bool SortsLast(bool equipped, int row, bool wornHidden) => wornHidden && equipped && row > 0;

    /// <summary>
    /// On a player inventory, row 0 never moves. Items with an assigned slot (dedicated), equipped
    /// items and quest items never move anywhere.
    /// </summary>
    public static bool Movable(bool equipped, bool quest, bool dedicated, int row, bool player)
        => !equipped && !quest && !dedicated && (!player || row > 0);

    /// <summary>
    /// A negative count fails as well as one above the cell count.
    /// </summary>
    public static bool Fits(int items, int cells) => items >= 0 && items <= cells;
    /// <summary>
    /// Joins the localized slot/used text and the localized locked text with " · ".
    /// </summary>
    public static string Counts(int slots, int used, int locked)
        => Core.Lang.T("inventory.slot_counts", "{0} slots · used {1}", slots, used) +
           " · " + Core.Lang.T("inventory.locked_count", "locked {0}", locked);

    /// <summary>How much fits without growing past a stack size, and nothing at all for incompatible stacks.</summary>
    public static int MergeAmount(int source, int destination, int maximum, bool compatible)
        => compatible ? Math.Max(0, Math.Min(source, maximum - destination)) : 0;

    /// <summary>Category, then localized name case-insensitively, or weight as asked.</summary>
    public static IEnumerable<T> Order<T>(IEnumerable<T> items, InventorySortMode mode,
        Func<T, int> category, Func<T, string> name, Func<T, float> weight)
        => mode == InventorySortMode.Weight
            ? items.OrderByDescending(weight).ThenBy(name, StringComparer.OrdinalIgnoreCase)
            : mode == InventorySortMode.Name
                ? items.OrderBy(name, StringComparer.OrdinalIgnoreCase)
                : items.OrderBy(category).ThenBy(name, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Applies InventoryActionRules to game Inventory and ItemData objects and holds the Harmony
/// patches.
/// </summary>
internal static class InventoryActions
{
    /// <summary>
    /// Custom-data key for the mode remembered by RememberSortOrder.
    /// </summary>
    const string SortOrderKey = "mw.inventory.sort_order";
    /// <summary>
    /// Prefix that marks a shared-sort request carrying an explicit name order instead of a mode
    /// name.
    /// </summary>
    const string ViewerNameOrder = "Name:";

    /// <summary>
    /// Missing data or a missing key falls back to Category.
    /// </summary>
    internal static InventorySortMode ManualOrder(IDictionary<string, string>? data)
        => data != null && data.TryGetValue(SortOrderKey, out var value)
            ? ReadSortOrder(value) : InventorySortMode.Category;
    /// <summary>
    /// The stored value is the enum name, which ReadSortOrder maps back; Category lands in the
    /// default branch.
    /// </summary>
    internal static void RememberSortOrder(IDictionary<string, string> data, InventorySortMode mode)
        => data[SortOrderKey] = mode.ToString();
    /// <summary>
    /// Exact, case-sensitive match; null or any other text gives Category.
    /// </summary>
    internal static InventorySortMode ReadSortOrder(string? value) => value switch
    {
        "Name" => InventorySortMode.Name,
        "Weight" => InventorySortMode.Weight,
        _ => InventorySortMode.Category,
    };

    /// <summary>
    /// Non-name modes travel as the bare enum name. For Name, the sender ranks the distinct raw
    /// names of the chest's movable items by its own localized text, breaking ties by the raw name.
    /// Receivers can then reproduce the sender's order without using their own localization.
    /// </summary>
    internal static string SharedSortRequest(global::Inventory chest, InventorySortMode mode)
    {
        if (mode != InventorySortMode.Name) return mode.ToString();
        // Movable with player=false excludes only equipped and quest items. Null names become "",
        // so they still take a place in the list.
        var names = chest.GetAllItems().Where(i => Movable(i, false)).Select(i => i.m_shared.m_name ?? "")
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => Localization.instance.Localize(name), StringComparer.OrdinalIgnoreCase)
            .ThenBy(name => name, StringComparer.Ordinal);
        // Compact JSON array after the prefix, which is the form SortShared parses.
        return ViewerNameOrder + new Newtonsoft.Json.Linq.JArray(names).ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>
    /// Requests without the prefix, including null, are read as a mode name and sorted with local
    /// names. Returns false, leaving the chest untouched, for any malformed name list.
    /// </summary>
    internal static bool SortShared(global::Inventory chest, string? request, Action? arranged)
    {
        if (request?.StartsWith(ViewerNameOrder, StringComparison.Ordinal) != true)
            return Sort(chest, false, ReadSortOrder(request), arranged);
        // Maps each raw name to its list position, zero-padded to five digits so that string
        // comparison follows list position.
        var ranks = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // MaxDepth 1 admits only a flat array of scalars. Nested arrays or objects exceed it
            // and throw a JsonException, which is caught below.
            using var reader = new Newtonsoft.Json.JsonTextReader(new StringReader(
                request.Substring(ViewerNameOrder.Length))) { MaxDepth = 1 };
            var names = Newtonsoft.Json.Linq.JArray.Load(reader);
            // Trailing content after the array is malformed.
            if (reader.Read()) return false;
            foreach (var token in names)
            {
                var name = token.Type == Newtonsoft.Json.Linq.JTokenType.String
                    ? (string?)token : null;
                // Reject non-strings and duplicates — the request is wire data.
                if (name == null || ranks.ContainsKey(name)) return false;
                ranks.Add(name, ranks.Count.ToString("D5",
                    System.Globalization.CultureInfo.InvariantCulture));
            }
        } catch (Newtonsoft.Json.JsonException) { return false; }

        // Listed items sort by rank. Unlisted ones get "~" plus the raw name, and "~" compares
        // after digits, so they follow every listed item and are ordered among themselves by raw
        // name.
        return Sort(chest, false, InventorySortMode.Name, arranged,
            item => ranks.TryGetValue(item.m_shared.m_name ?? "", out var rank)
                ? rank : "~" + item.m_shared.m_name);
    }

    /// <summary>Rows that take placements: the backpack's in banded mode, else all slot rows.</summary>
    internal static int PlaceRows(global::Inventory inv)
        => Slots.Banded(inv) ? Backpack.PlaceRows(inv) : Slots.Rows(inv);

    /// <summary>
    /// All three patch classes share one Harmony instance.
    /// </summary>
    internal static void Init()
    {
        var h = new Harmony("miteren.cyribex.inventory.fill");
        h.PatchAll(typeof(Fill));
        h.PatchAll(typeof(NativeStackAll));
        h.PatchAll(typeof(CharacterLocks));
        Core.LedgerTrack.Patch(h, "inventory fill order");
        // Binds a local player that already exists, since otherwise only the SetLocalPlayer and
        // Load postfixes would bind locks.
        if (Player.m_localPlayer != null) CharacterLocks.Bind(Player.m_localPlayer);
        // Cell locks count only for a bag that has locks bound.
        Core.LockedSlots.Check = (bag, cell) => BagLocks.HasBagLocks(bag) && BagLocks.Locked(cell);
        // The registered action clears the Check hook and unbinds BagLocks.
        Core.Ledger.Add("inventory cell locks", () => { Core.LockedSlots.Check = null; BagLocks.Bind(null, null); });
        Core.LockedSlots.EmptyForPayment = UnlockedEmptySlots;
        Core.LockedSlots.HasAny = BagLocks.HasBagLocks;
        Core.Ledger.Add("payment cells", () => { Core.LockedSlots.EmptyForPayment = null; Core.LockedSlots.HasAny = null; });
        Core.Ledger.Add("stack diagnostics", StackMergeDiagnostics.Clear);
    }

    /// <summary>
    /// Without bag locks, this is the game's own empty-slot count. With locks, it counts empty
    /// cells in the placement rows that are neither locked nor held, so rows past PlaceRows never
    /// count.
    /// </summary>
    static int UnlockedEmptySlots(global::Inventory bag)
    {
        if (!BagLocks.HasBagLocks(bag)) return bag.GetEmptySlots();
        var n = 0;
        var rows = PlaceRows(bag);
        for (var y = 0; y < rows; y++)
            for (var x = 0; x < bag.GetWidth(); x++)
            {
                var cell = new Vector2i(x, y);
                // Locked and hold cells are not payment space.
                if (!BagLocks.Locked(cell) && !BarHold.Blocked(bag, x, y) && bag.GetItemAt(x, y) == null) n++;
            }
        return n;
    }

    /// <summary>
    /// The assigned-slot rule applies only to the player, and the grid row feeds the row-0 rule.
    /// </summary>
    internal static bool Movable(ItemDrop.ItemData item, bool player)
        => item != null && InventoryActionRules.Movable(item.m_equipped, item.m_shared.m_questItem,
            player && Slots.Assigned(item), item.m_gridPos.y, player);

    /// <summary>
    /// Locks apply only to player inventories; without a predicate, BagLocks.Locked is used.
    /// </summary>
    internal static bool BulkMovable(ItemDrop.ItemData item, bool player,
        Func<Vector2i, bool>? locked = null)
        => Movable(item, player) && (!player || !(locked ?? BagLocks.Locked)(item.m_gridPos));

    internal static bool Compatible(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => Core.InventoryStackRules.CanMerge(a, b);

    internal static bool HasSimilar(global::Inventory inventory, ItemDrop.ItemData item)
        => inventory.GetAllItems().Any(target => Core.InventoryStackRules.Similar(item, target));

    /// <summary>Stack size for an item held here, as the container guards allow.</summary>
    internal static int StackLimit(global::Inventory? holder, ItemDrop.ItemData held)
        => Core.ContainerPutGuard.StackSize(Core.ContainerPutGuard.Guards(holder), held);

    /// <summary>Moves up to <c>amount</c> from source onto a target in this inventory and returns how many moved.</summary>
    internal static int FillStack(global::Inventory inv, ItemDrop.ItemData source, ItemDrop.ItemData target, int amount)
    {
        // Returns 0 and changes nothing if either item is null, the target is not in this
        // inventory, either item is a quest item, or the target sits in a held cell.
        if (source == null || target == null || !inv.ContainsItem(target) ||
            source.m_shared.m_questItem || target.m_shared.m_questItem ||
            BarHold.Blocked(inv, target.m_gridPos.x, target.m_gridPos.y)) return 0;
        // Example: amount 20, source 15, target 45, limit 50 gives MergeAmount(15, 45, 50) = 5, so
        // source drops to 10 and target reaches 50.
        var moved = InventoryActionRules.MergeAmount(
            Math.Min(amount, source.m_stack), target.m_stack, StackLimit(inv, target),
            Compatible(source, target));
        target.m_stack += moved; source.m_stack -= moved;
        // The cheat flag is carried over only when something actually moved.
        if (moved > 0) Core.InventoryStackRules.PreserveCheatFlag(target, source);
        return moved;
    }

    /// <summary>Consolidates stacks and relayouts this holder, skipping hold cells, cell-locked items, quest items, and non-bag rows.</summary>
    internal static bool Sort(global::Inventory inv, bool player, InventorySortMode mode,
        Action? arranged = null, Func<ItemDrop.ItemData, string>? name = null,
        Func<Vector2i, bool>? locked = null)
    {
        // A caller-supplied predicate lets Sort test a lock layout other than the bound one.
        locked ??= BagLocks.Locked;
        // Merging runs first, so the item queries below see merged stack sizes.
        var consolidated = MergeItemsWithin(inv.GetAllItems(), player, held => StackLimit(inv, held), locked);
        var movable = inv.GetAllItems().Where(i => BulkMovable(i, player, locked)).ToArray();
        // The worn list stays empty unless this is a player bag with Layout3 active and no
        // banding; those equipped items off row 0 are placed after everything else.
        var worn = inv.GetAllItems().Where(i => (!player || !locked(i.m_gridPos)) &&
            InventoryActionRules.SortsLast(i.m_equipped, i.m_gridPos.y, player && Layout3.Active && !Slots.Banded(inv))).ToArray();
        var cells = new List<Vector2i>();
        // Player sorts start at row 1, so the hotbar is never rearranged. Held and locked cells
        // are skipped, and cells holding immovable items are left out, so those items keep their
        // places. Hold is only consulted for the first eight columns.
        for (var y = player ? 1 : 0; y < Slots.Rows(inv); y++)
            for (var x = 0; x < inv.GetWidth(); x++)
            {
                if (player && (BarHold.Blocks(y, x < 8 && BarHold.Hold[x] != null) || locked(new Vector2i(x, y)))) continue;
                var item = inv.GetItemAt(x, y);
                if (item == null || Movable(item, player) || worn.Contains(item)) cells.Add(new Vector2i(x, y));
            }
        // Only a banded player bag limits which rows count as bag rows; otherwise every row does.
        if (!SortItems(mode, movable, worn, cells, player && Slots.Banded(inv) ? Slots.Rows(inv) : int.MaxValue,
            name ?? (i => Localization.instance.Localize(i.m_shared.m_name))))
        {
            // A failed layout still reports a change when the merge moved items, but arranged is
            // not invoked.
            if (consolidated > 0) inv.Changed(false, false);
            return false;
        }
        // arranged runs after the new positions are set and before Changed is raised.
        arranged?.Invoke();
        inv.Changed(false, false);
        return true;
    }

    /// <summary>Assigns the ordered items to cells in turn; false when they don't fit.</summary>
    internal static bool SortItems(InventorySortMode mode, ItemDrop.ItemData[] movable,
        ItemDrop.ItemData[] worn, List<Vector2i> cells, int bagRows, Func<ItemDrop.ItemData, string> name)
    {
        // Bag stacks are all kept; stacks below the bag rows only take the cells that remain.
        var bag = movable.Where(i => i.m_gridPos.y < bagRows).ToArray();
        // Example: 10 cells, 6 bag stacks and 1 worn item leave room for 3 stacks from lower rows;
        // further ones are not assigned.
        movable = bag.Concat(movable.Where(i => i.m_gridPos.y >= bagRows)
            .Take(Math.Max(0, cells.Count - bag.Length - worn.Length))).ToArray();
        // The inner sort fixes the order of items that tie in the chosen mode, because LINQ
        // OrderBy is stable. Worn items are appended so they take the last cells.
        var items = InventoryActionRules.Order(movable.OrderBy(i => i.m_shared.m_name, StringComparer.Ordinal)
                .ThenBy(i => i.m_quality).ThenBy(i => i.m_variant).ThenByDescending(i => i.m_stack)
                .ThenBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x),
                mode, i => (int)i.m_shared.m_itemType, name, i => i.GetWeight(-1))
            .Concat(worn).ToArray();
        // Too many items returns false before any position changes.
        if (!InventoryActionRules.Fits(items.Length, cells.Count)) return false;
        // The i-th ordered item takes the i-th cell, and cells are in row-major order.
        for (var i = 0; i < items.Length; i++) items[i].m_gridPos = cells[i];
        return true;
    }

    /// <summary>
    /// Callback and Changed fire only when at least one unit moved.
    /// </summary>
    internal static int Merge(global::Inventory inv, bool player, Action? merged = null)
    {
        var n = MergeItemsWithin(inv.GetAllItems(), player, held => StackLimit(inv, held));
        if (n > 0) { merged?.Invoke(); inv.Changed(false, false); }
        return n;
    }

    /// <summary>
    /// With no limit, each item's own m_maxStackSize caps the merge.
    /// </summary>
    internal static int MergeItems(List<ItemDrop.ItemData> inventory, bool player)
        => MergeItemsWithin(inventory, player, null);

    internal static int MergeItemsWithin(List<ItemDrop.ItemData> inventory, bool player,
        Func<ItemDrop.ItemData, int>? limit, Func<Vector2i, bool>? locked = null)
    {
        locked ??= BagLocks.Locked;
        // Row-major order means earlier cells collect from later ones.
        var items = inventory.Where(i => BulkMovable(i, player, locked))
            .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToArray();
        var moved = 0;
        for (var collector = 0; collector < items.Length; collector++)
        {
            for (var source = collector + 1; source < items.Length; source++)
            {
                var sourceItem = items[source]; var targetItem = items[collector];
                // Stacks already emptied in this pass are skipped.
                if (sourceItem.m_stack <= 0 || targetItem.m_stack <= 0) continue;
                // On a player bag, a source already above its limit is left whole instead of being
                // split.
                if (player && sourceItem.m_stack > (limit?.Invoke(sourceItem) ?? sourceItem.m_shared.m_maxStackSize)) continue;
                var amount = InventoryActionRules.MergeAmount(sourceItem.m_stack, targetItem.m_stack,
                    limit?.Invoke(targetItem) ?? targetItem.m_shared.m_maxStackSize, Compatible(sourceItem, targetItem));
                if (amount == 0) continue;
                // Example: limit 50 with stacks 40, 30, 20: the first takes 10 (30 becomes 20),
                // then the second collects all 20 from the third, for moved = 30.
                targetItem.m_stack += amount; Core.InventoryStackRules.PreserveCheatFlag(targetItem, sourceItem); sourceItem.m_stack -= amount;
                moved += amount;
                // Emptied sources leave the list passed in. The local array still holds them, but
                // their zero stack makes later iterations skip them.
                if (sourceItem.m_stack == 0) inventory.Remove(sourceItem);
            }
        }
        return moved;
    }

    static class Fill
    {
        /// <summary>
        /// Prefix on the game's empty-slot search, which picks where new items land in the local
        /// bag.
        /// </summary>
        [HarmonyPatch(typeof(global::Inventory), "FindEmptySlot")]
        [HarmonyPrefix]
        static bool Slot(global::Inventory __instance, bool topFirst, ref Vector2i __result, bool __runOriginal = true)
        {
            // If an earlier prefix already skipped the original, this one also leaves the result
            // alone.
            if (!__runOriginal) return false;
            // Other inventories keep the game's placement.
            if (Player.m_localPlayer == null ||
                __instance != Player.m_localPlayer.GetInventory()) return true;
            // Pickup locks make locked cells count as occupied outright. Plain bag locks
            // (locksLast) only push locked cells to the end.
            var pickupLocks = BagLocks.HasPickupLocks(__instance);
            var locksLast = !pickupLocks && BagLocks.HasBagLocks(__instance);
            // The game's own top-first search is kept when nothing here changes placement.
            if (topFirst && !Slots.Banded(__instance) && !pickupLocks && !locksLast) return true;
            // A preferred cell takes precedence over every scan.
            if (Slots.PreferredCell(__instance, out var preferred))
            {
                __result = preferred; return false;
            }
            InventoryActionRules.FirstEmptyLocksLast(
                __instance.GetWidth(),
                PlaceRows(__instance),
                topFirst,
                (cx, cy) => __instance.GetItemAt(cx, cy) != null || BarHold.Blocked(__instance, cx, cy) ||
                    (pickupLocks && BagLocks.Locked(new Vector2i(cx, cy))),
                (cx, cy) => locksLast && BagLocks.Locked(new Vector2i(cx, cy)),
                out var x, out var y);
            // A full bag yields (-1,-1).
            __result = new Vector2i(x, y); return false;
        }
    }

    /// <summary>StackAll takes its source items from GetAllItems(), so locked cells of the local bag are filtered out there.</summary>
    static class NativeStackAll
    {
        [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.StackAll))]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> SkipLocked(IEnumerable<CodeInstruction> instructions)
        {
            // Redirects every GetAllItems call inside StackAll to SourceItems. The opcode becomes
            // Call because SourceItems is static, and it receives the inventory already on the
            // stack as its argument.
            var source = AccessTools.Method(typeof(global::Inventory), nameof(global::Inventory.GetAllItems));
            var filter = AccessTools.Method(typeof(NativeStackAll), nameof(SourceItems));
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(source))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = filter;
                }
                yield return instruction;
            }
        }

        static List<ItemDrop.ItemData> SourceItems(global::Inventory inventory)
        {
            var items = inventory.GetAllItems();
            var player = Player.m_localPlayer;
            // The game's list is returned as is unless locks exist and this is the local player's
            // bag; otherwise a new list without the locked items is returned.
            if (!BagLocks.HasLocks || player == null || inventory != player.GetInventory()) return items;
            return items.Where(item => !BagLocks.Locked(item.m_gridPos)).ToList();
        }
    }

    /// <summary>Character custom data keeps the lock with the player save.</summary>
    static class CharacterLocks
    {
        /// <summary>
        /// Binds locks to this player's inventory and custom data.
        /// </summary>
        internal static void Bind(Player player) => BagLocks.Bind(player.GetInventory(), player.m_customData);
        [HarmonyPatch(typeof(Player), "SetLocalPlayer")]
        [HarmonyPostfix] static void Local(Player __instance) => Bind(__instance);
        [HarmonyPatch(typeof(Player), nameof(Player.Load), new Type[] { typeof(ZPackage) })]
        [HarmonyPostfix] static void Loaded(Player __instance)
        {
            // Strips the legacy key from every loaded item, but binds locks only for the local
            // player.
            InventoryActionRules.StripLegacyLock(__instance.GetInventory().GetAllItems().Select(i => i.m_customData));
            if (__instance == Player.m_localPlayer) Bind(__instance);
        }
        /// <summary>
        /// Unbinds the destroyed player's inventory from BagLocks.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        [HarmonyPostfix] static void Gone(Player __instance) => BagLocks.Unbind(__instance.GetInventory());
    }
}

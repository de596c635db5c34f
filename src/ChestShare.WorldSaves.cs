/*
 * Keeps shared chests and their item moves in step between machines, and keeps a record of world
 * saves so moves survive restored saves. When DedicatedData is set, TickNative retries closing and
 * offering each outgoing native transfer. Otherwise it binds each incoming chest to its live
 * Container, loads the stored bytes into it, reports ready to the server and replays the routed
 * RPCs queued for it. Trash takes first plan the bag cells, then move items straight from an owned
 * chest, or send a Take request whose delivery uses the same plan and can fall back to a Put back
 * into the chest. The retire record is loaded once per world, written to disk with background
 * retries, and its save head is sent to players, whose ReadyRestore must succeed before pending
 * moves are restored.
 */
using System;
using CyriBex.Core;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CyriBex.Inventory
{
    public static partial class ChestShare
    {
        /// <summary>
        /// Per-tick driver. With DedicatedData it handles only outgoing transfers and returns.
        /// Otherwise it processes incoming chests, prunes entries whose views are gone, and retries
        /// return asks.
        /// </summary>
        private static void TickNative()
        {
            if (DedicatedData)
            {
                // Loops over a copy of the values, so changes to NativeTransfers during the pass
                // don't invalidate the enumeration.
                foreach (NativeTransfer transfer in NativeTransfers.Values.ToArray())
                {
                    // Skips finished transfers and those not yet due. Next is moved 2 ahead of Now
                    // before any work, so a close that fails still waits a full interval before
                    // the next try.
                    if (transfer.Transferred || Now < transfer.Next) continue;
                    transfer.Next = Now + 2d;
                    if (!transfer.Close.Confirmed) CloseNative(transfer);
                    // Checked again after CloseNative. If the close became confirmed, the offer
                    // goes out in this same pass; otherwise it waits for a later pass.
                    if (!transfer.Close.Confirmed) continue;
                    // Pre-increment: on attempts 3, 6, 9 and so on, the peer is added to Unloaded
                    // before the offer is repeated.
                    if (++transfer.Attempts % 3 == 0) transfer.Unloaded.Add(transfer.Peer);
                    OfferNative(transfer, transfer.Peer);
                    // Resets the interval from the moment of the offer, so the next retry is 2
                    // after it.
                    transfer.Next = Now + 2d;
                }
                return;
            }
            // Player side. An incoming chest is handled only when its ZDO matches the incoming
            // record and a Container is loaded for it.
            foreach (NativeIncoming incoming in NativeIncomingChests.Values.ToArray())
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(incoming.Id);
                if (!NativeMatches(incoming, zdo)) continue;
                ZNetView view = ZNetScene.instance?.FindInstance(zdo)?.GetComponent<ZNetView>();
                Container chest = view != null ? view.GetComponent<Container>() : null;
                if (chest == null) continue;
                // ReferenceEquals tests whether View was ever bound, ignoring Unity's overloaded
                // == for destroyed objects. A different Container instance for the same id is
                // never rebound here.
                if (!ReferenceEquals(incoming.View, null) && !ReferenceEquals(incoming.View, chest)) continue;
                incoming.View = chest;
                if (!incoming.Answered)
                {
                    // The first answer waits until the stored ZDO bytes equal the items that were
                    // sent and the native inventory loads and round-trips. Until then the entry is
                    // retried every tick.
                    if (!ChestPublicationRules.Same(StoredItems(zdo), incoming.Items) || !PrepareNativeInventory(chest)) continue;
                    incoming.View = chest;
                    incoming.Answered = true;
                    incoming.Loaded = true;
                    // Records which revision hash this view now shows, stored as the unsigned form
                    // of the ZDO int.
                    NativeShown[view] = (uint)zdo.GetInt(NativeRevisionHash, 0);
                    var ready = new ZPackage();
                    ready.Write(incoming.Id);
                    ready.Write(incoming.Token);
                    // The ready message carries the chest id and token. With no server peer,
                    // nothing is sent, even though Answered is already set.
                    ZNet.instance.GetServerPeer()?.m_rpc.Invoke(NativeReadyRpc, ready);
                }
                try
                {
                    // Queued packets need the live inventory loaded first. That load is only tried
                    // while this machine owns the ZDO; otherwise the entry waits.
                    if (incoming.Queue.Count > 0 && !incoming.Loaded)
                    {
                        if (zdo.GetOwner() != ZNet.GetUID() || !PrepareNativeInventory(chest)) continue;
                        incoming.Loaded = true;
                    }
                    // The predicate is re-evaluated by Drain. Each packet's parameters are rewound
                    // to position 0, so the view's handler reads them from the start.
                    incoming.Queue.Drain(
                        () => ChestNativeRules.Ready(chest != null && chest.m_nview != null && chest.m_nview.GetZDO() == zdo, NativeMatches(incoming, zdo), !Sequenced(zdo), zdo.GetOwner() == ZNet.GetUID(), chest.m_nview.IsOwner()),
                        packet => { packet.m_parameters.SetPos(0); view.HandleRoutedRPC(packet); });
                }
                catch (Exception ex) { MwLog.Warn("chest native operation failed without replay: " + ex.GetType().Name); }
            }
            // Removes entries whose bound Container is destroyed or whose net view is invalid.
            // Entries never bound (ReferenceEquals null) are kept so they can bind later.
            foreach (ZDOID id in NativeIncomingChests
                .Where(p => !ReferenceEquals(p.Value.View, null) && (p.Value.View == null || p.Value.View.m_nview == null || !p.Value.View.m_nview.IsValid()))
                .Select(p => p.Key).ToArray())
                NativeIncomingChests.Remove(id);
            // Drops shown-revision entries for destroyed or invalid views.
            foreach (ZNetView shown in NativeShown.Keys.Where(v => v == null || !v.IsValid()).ToArray())
                NativeShown.Remove(shown);
            // Each return ask is retried every tick, not on a timer. It is dropped once it
            // expires, the chest is no longer valid or owned here, the owner revision changes, or
            // HandedBack is false.
            foreach (KeyValuePair<Container, ReturnAsk> ask in ReturnAsks.ToArray())
            {
                Container chest = ask.Key;
                if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid() || Now > ask.Value.Until || !chest.m_nview.IsOwner()
                    || chest.m_nview.GetZDO().OwnerRevision != ask.Value.Revision || !HandedBack(chest.m_nview.GetZDO()))
                    ReturnAsks.Remove(chest);
                else
                    Handover(chest, Server, ask.Value.Revision, true);
            }
        }

        /// <summary>
        /// Loads the chest's stored ZDO bytes into its live inventory through LoadChecked. The
        /// result is kept only when saving it again gives the same bytes. Otherwise the previous
        /// items, size and revision are put back. Returns true only when the load is kept.
        /// </summary>
        private static bool PrepareNativeInventory(Container chest)
        {
            // _nativeLoading blocks re-entry while a load is already running.
            if (_nativeLoading || chest.m_inventory == null || chest.m_nview == null || !chest.m_nview.IsValid()) return false;
            byte[] stored = StoredItems(chest.m_nview.GetZDO());
            global::Inventory loaded;
            // TryLoad gets a loader that builds a fresh Inventory of the chest's own width and
            // height and a saver that serialises it back. A false result ends the method before
            // the chest is touched.
            if (!ChestDataRules.TryLoad<global::Inventory>(stored, bytes =>
                {
                    var inv = new global::Inventory(chest.m_name, null, chest.m_inventory.GetWidth(), chest.m_inventory.GetHeight());
                    inv.Load(new ZPackage(bytes));
                    return inv;
                }, inv =>
                {
                    var pkg = new ZPackage();
                    inv.Save(pkg);
                    return pkg.GetArray();
                }, out loaded)) return false;
            // Snapshot of every field the load can change, so the finally block can roll them
            // back.
            bool inUse = chest.m_inUse;
            uint revision = chest.m_lastRevision;
            List<ItemDrop.ItemData> items = chest.m_inventory.m_inventory.ToList();
            int width = chest.m_inventory.m_width;
            int height = chest.m_inventory.m_height;
            bool loading = chest.m_loading;
            bool kept = false;
            try
            {
                _nativeLoading = true;
                // m_inUse is always restored afterwards. The max-value revision stays only if the
                // load is kept, and is otherwise replaced by the saved one.
                chest.m_inUse = false;
                chest.m_lastRevision = uint.MaxValue;
                if (LoadChecked(chest))
                {
                    var saved = new ZPackage();
                    chest.m_inventory.Save(saved);
                    // kept is set before returning, so the finally block leaves the newly loaded
                    // inventory in place.
                    if (ChestPublicationRules.Same(stored, saved.GetArray())) { kept = true; return true; }
                }
                return false;
            }
            catch (Exception ex) { MwLog.Debug("chest native load deferred: " + ex.GetType().Name); return false; }
            finally
            {
                // Rollback path for a mismatch, a failed LoadChecked or an exception: the original
                // item list, size, weight and revision return.
                if (!kept)
                {
                    chest.m_inventory.m_inventory.Clear();
                    chest.m_inventory.m_inventory.AddRange(items);
                    chest.m_inventory.m_width = width;
                    chest.m_inventory.m_height = height;
                    chest.m_inventory.UpdateTotalWeight();
                    chest.m_lastRevision = revision;
                }
                // m_loading, m_inUse and the re-entry flag are restored on every path, including a
                // kept load.
                chest.m_loading = loading;
                chest.m_inUse = inUse;
                _nativeLoading = false;
            }
        }

        /// <summary>
        /// Screens routed RPCs on the data server. A packet aimed at a data chest under sequencing
        /// or native transfer must carry a sender that matches the peer it arrived from. All other
        /// packets pass. A package that throws while being read is rejected.
        /// </summary>
        private static bool AuthenticateNative(ZRoutedRpc routed, ZRpc rpc, ZPackage pkg)
        {
            if (!DedicatedData || pkg == null) return true;
            int start = pkg.GetPos();
            try
            {
                // Packages under 40 bytes are let through unchecked.
                if (pkg.Size() < 40) return true;
                pkg.ReadLong();
                long sender = pkg.ReadLong();
                pkg.ReadLong();
                ZDOID target = pkg.ReadZDOID();
                DataChest chest;
                // Precedence is !found || (!sequencing && !transferring), so a chest that is
                // unknown or in neither set passes without the sender check.
                if (!DataChests.TryGetValue(target, out chest) || !Sequencing.Contains(chest.Zdo.m_uid) && !NativeTransfers.ContainsKey(chest.Zdo.m_uid)) return true;
                return ChestAuthRules.Authentic(true, sender, RoutedSender.ArrivalPeer(routed, rpc));
            }
            catch (Exception) { return false; }
            finally { pkg.SetPos(start); }
        }

        /// <summary>
        /// True when TrashPlan can place the whole amount in the bag.
        /// </summary>
        internal static bool TrashFits(global::Inventory bag, ItemDrop.ItemData item, int amount)
        {
            return TrashPlan(bag, item, amount) != null;
        }

        /// <summary>
        /// Builds the cell-by-cell placement for a trash take. Row 0 and locked cells are never
        /// used. Cells already holding items come before empty ones, so existing stacks are topped
        /// up first. Fit returns the cells with their amounts, or null when the amount can't be
        /// placed.
        /// </summary>
        private static List<(Vector2i, int)> TrashPlan(global::Inventory bag, ItemDrop.ItemData item, int amount)
        {
            int rows = InventoryActions.PlaceRows(bag);
            var insertion = new SafeInsertion { Inventory = bag, Player = true, Targeted = true };
            var stacking = new List<Vector2i>();
            var empty = new List<Vector2i>();
            for (int y = 1; y < rows; y++)
            {
                for (int x = 0; x < bag.GetWidth(); x++)
                {
                    var cell = new Vector2i(x, y);
                    if (BagLocks.Locked(cell)) continue;
                    (bag.GetItemAt(x, y) == null ? empty : stacking).Add(cell);
                }
            }
            stacking.AddRange(empty);
            return ChestTrashRules.Fit<Vector2i>(stacking, amount, (cell, left) => insertion.AmountAt(item, left, cell.x, cell.y, rows));
        }

        /// <summary>
        /// Operation key with the slot custom data removed, so an item that lands in a new cell
        /// still matches the source item's key.
        /// </summary>
        private static string TrashLandingKey(ItemDrop.ItemData item)
        {
            if (!item.m_customData.ContainsKey("mw.inventory.slot")) return OperationKey(item);
            ItemDrop.ItemData bare = item.Clone();
            bare.m_customData.Remove("mw.inventory.slot");
            return OperationKey(bare);
        }

        /// <summary>
        /// Adds the planned amounts cell by cell. The count each add reports is passed to record.
        /// When portions is non-null, a portion is kept only if the cell's stack grew by exactly
        /// that count and the item there is the same stack that was present, or a new item with the
        /// same landing key.
        /// </summary>
        private static void PlaceForTrash(global::Inventory bag, ItemDrop.ItemData item, List<(Vector2i, int)> plan, List<TrashPortion> portions, Action<int> record)
        {
            string landingKey = portions == null ? null : TrashLandingKey(item);
            foreach (var (cell, amount) in plan)
            {
                ItemDrop.ItemData before = bag.GetItemAt(cell.x, cell.y);
                int previous = before?.m_stack ?? 0;
                int added = AddSafe(bag, item, amount, cell.x, cell.y, false, true, false, n =>
                {
                    record(n);
                    if (portions == null) return;
                    ItemDrop.ItemData landed = bag.GetItemAt(cell.x, cell.y);
                    if (landed == null || landed.m_stack != previous + n) return;
                    if (before != null ? before == landed : TrashLandingKey(landed) == landingKey)
                        portions.Add(new TrashPortion { Item = landed, Amount = n, Stack = landed.m_stack, Cell = cell });
                }, false, false, false, null);
                // A cell that took less than planned ends placement, and later cells are not
                // tried.
                if (added != amount) return;
            }
        }

        /// <summary>
        /// Trash take from a chest this machine owns and edits directly. Items are removed from
        /// storage inside the record callback, so the chest loses exactly what the bag gained.
        /// settled is called only when the full amount moved. After an exception, items already
        /// moved stay moved and nothing is settled.
        /// </summary>
        internal static void TakeDirectForTrash(Container chest, global::Inventory bag, ItemDrop.ItemData item, int amount, Action<IReadOnlyList<TrashPortion>> settled)
        {
            if (!ChestPreferences.CanEdit(chest) || !chest.m_nview.IsOwner() || IsRemoteView(chest)) return;
            global::Inventory storage = chest.GetInventory();
            // The item must still be in the chest, and ChestTrashRules.Exact must accept the
            // amount against its stack.
            if (!storage.ContainsItem(item) || !ChestTrashRules.Exact(amount, item.m_stack)) return;
            List<(Vector2i, int)> plan = TrashPlan(bag, item, amount);
            if (plan == null) return;
            var portions = new List<TrashPortion>();
            int moved = 0;
            try
            {
                PlaceForTrash(bag, item, plan, portions, n => { storage.RemoveItem(item, n); moved += n; });
                ChestPreferences.SaveIfOwner(chest);
            }
            catch (Exception ex) { MwLog.Warn("Chest trash take stopped: " + ex.GetType().Name); return; }
            if (moved == amount) settled(portions);
        }

        /// <summary>
        /// Trash take from a shared chest through a Take request. The settled callback rides on the
        /// request state and is used when the items are delivered. Hold runs before Transmit, so
        /// the pending record exists before the request is sent. Returns false without sending when
        /// any check fails.
        /// </summary>
        internal static bool TakeSharedForTrash(Container chest, ItemDrop.ItemData item, int amount, Action<IReadOnlyList<TrashPortion>> settled)
        {
            if (!On() || !ReadyOperation(chest, false) || !InventoryActions.Movable(item, false) || !ChestTrashRules.Exact(amount, item.m_stack) || HasBagTakePending) return false;
            // Too many requests in flight: shows a toast and refuses.
            if (!MayRequest(chest, 0)) { PendingTransferToast(); return false; }
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            ChestRequest request = Operation(chest, OperationKey(item), item.m_gridPos.x, item.m_gridPos.y, false, false);
            request.LockStamp = "trash";
            // The (-1,-1) target leaves placement to delivery, which plans its own cells.
            Outgoing outgoing = Prepare(chest, player, ReqKind.Take, item, amount, new Vector2i(-1, -1), request, 0, default(ZDOID));
            outgoing.State.TrashSettled = settled;
            Hold(outgoing);
            Transmit(chest, player, outgoing);
            return true;
        }

        /// <summary>
        /// Places delivered take items in the bag using a fresh trash plan for whatever amount is
        /// still left. Returns true when the whole total is placed, or when a return to the chest
        /// is sent for it. Otherwise it hands off to FinishBagDelivery as Waiting.
        /// </summary>
        private static bool DeliverTrash(Player player, ChestPending<PendingState>.Entry entry, ChestRequest request, ItemDrop.ItemData item, int total)
        {
            PendingState state = entry.State;
            int left = ChestOperationRules.Remaining(total, state.Delivered);
            // When nothing is left, the result is true only if the count is exactly zero.
            if (left <= 0) return left == 0;
            global::Inventory bag = player.GetInventory();
            List<(Vector2i, int)> plan = TrashPlan(bag, item, left);
            if (plan == null)
            {
                state.TrashSettled = null;
                // A return is tried only for a take with nothing yet delivered. Its amount counts
                // as delivered.
                if (state.Delivered == 0 && ChestTrashRules.Take(request) && TryReturnTrash(player, entry, request, item, left)) return true;
                return FinishBagDelivery(state, total, DeliveryResult.Waiting);
            }
            // Portions are tracked only on a first, non-gone delivery that still has a settled
            // callback, so the list covers the whole amount.
            List<TrashPortion> portions = state.TrashSettled != null && state.Delivered == 0 && !state.GoneDelivery ? new List<TrashPortion>() : null;
            try
            {
                PlaceForTrash(bag, item, plan, portions, n =>
                {
                    state.Delivered += n;
                    // Granted counts items from a take; otherwise the items count toward Returned.
                    if (ChestTrashRules.Take(request)) Granted += n;
                    else Returned += n;
                });
            }
            catch
            {
                // Drops the settle callback, so a failed placement never settles a trash, then
                // rethrows.
                state.TrashSettled = null;
                throw;
            }
            // Only a complete delivery stores the portions. Any partial outcome clears
            // TrashSettled.
            if (state.Delivered == total)
            {
                state.TrashPortions = portions;
                return true;
            }
            state.TrashSettled = null;
            return FinishBagDelivery(state, total, DeliveryResult.Waiting);
        }

        /// <summary>
        /// Sends the take's items back to the same chest as a Put at the take's X and Y. This
        /// requires the chest to be ready, to still have the same identity, and to fit the amount
        /// in one stack. The wire item must round-trip the key and amount. Once the request is
        /// recorded, the amount is counted as delivered, so later deliveries see nothing left.
        /// </summary>
        private static bool TryReturnTrash(Player player, ChestPending<PendingState>.Entry entry, ChestRequest take, ItemDrop.ItemData item, int amount)
        {
            Container chest = entry.State.Chest;
            if (chest == null || !ReadyOperation(chest, true) || !MayRequest(chest, 0) || Identity(chest.m_nview.GetZDO()) != entry.State.ChestId || amount > item.m_shared.m_maxStackSize) return false;
            ChestRequest request = Operation(chest, OperationKey(item), take.X, take.Y, false, false);
            request.LockStamp = "trash-return";
            Outgoing outgoing = Prepare(chest, player, ReqKind.Put, item, amount, new Vector2i(-1, -1), request, 0, default(ZDOID));
            ItemDrop.ItemData wired = Unpack(outgoing.State.ItemWire);
            if (wired == null || !ChestOperationRules.RoundTrips(request.Key, amount, OperationKey(wired), wired.m_stack)) return false;
            try { Hold(outgoing); }
            catch (Exception ex) { MwLog.Debug("Chest trash return record failed: " + ex.GetType().Name); }
            // A failed Hold is only logged. Whether the request was recorded decides if it is
            // sent.
            if (Pending.Find(outgoing.Id) == null) return false;
            entry.State.Delivered += amount;
            Transmit(chest, player, outgoing);
            ChestPanel.Toast(Lang.T("inventory.chest_trash_returning", "Bag full: returning item to chest"));
            return true;
        }

        /// <summary>
        /// Records on the pending take which gear slot its item aims at. WearSlot wins; otherwise
        /// the slot is looked up at the target cell. An id of 0 means there is no entry, and errors
        /// are only logged.
        /// </summary>
        private static void RememberWear(long id, ItemDrop.ItemData item, int amount, Vector2i target)
        {
            try
            {
                ChestPending<PendingState>.Entry entry = id == 0L ? null : Pending.Find(id);
                Player player = Player.m_localPlayer;
                if (entry == null || player == null || item?.m_shared == null) return;
                string slot = WearSlot ?? Slots.GearSlotAt(player.GetInventory(), target);
                entry.State.WearSlot = ChestWearRules.Aim(slot, slot != null && Slots.Unfilled(slot), amount, item.m_shared.m_maxStackSize);
            }
            catch (Exception ex) { MwLog.Debug("chest take's worn slot not remembered: " + ex.GetType().Name); }
        }

        /// <summary>
        /// After a take settles, works out whether the whole stack arrived. It then tries to equip
        /// the landed piece, found by its take identity, but only for the local player who is
        /// neither dead nor teleporting.
        /// </summary>
        private static void WearGrant(Player player, ChestPending<PendingState>.Entry entry, string slot, ChestReply outcome, bool settled, int before)
        {
            try
            {
                PendingState state = entry.State;
                bool whole = ChestWearRules.Whole(settled, outcome == null || outcome.Late, outcome != null && outcome.Closed, state.FromGone, entry.Amount, ChestSettle.TakeGrant(outcome), before, state.Delivered - before);
                global::Inventory bag = player.GetInventory();
                bool worn = WearLanded(bag, Slots.Rows(bag), slot, TakeIdentity(state.WorldId, state.ChestId.UserID, state.ChestId.ID, state.PlayerId, entry.Id), whole,
                    ReferenceEquals(player, Player.m_localPlayer) && !player.IsDead() && !player.IsTeleporting(),
                    () => Slots.Unfilled(slot),
                    item => Slots.FitsGear(slot, item),
                    item => Slots.WearFromBag(player, slot, item));
                MwLog.Debug("chest take aimed at " + slot + ": " + (worn ? "worn from the bag" : "not worn") + " token=" + entry.Id.ToString());
            }
            catch (Exception ex) { MwLog.Warn("chest piece not put on, left in the bag: " + ex.GetType().Name); }
        }

        /// <summary>
        /// Finds bag items tagged with this take identity. It counts them and keeps the last match.
        /// equip runs only when Wears accepts: a single item in a bag row below bagRows, not
        /// already equipped, with the slot empty and the item fitting it. slotEmpty and fits run
        /// only when an item was found.
        /// </summary>
        internal static bool WearLanded(global::Inventory bag, int bagRows, string slot, string identity, bool whole, bool ready, Func<bool> slotEmpty, Func<ItemDrop.ItemData, bool> fits, Func<ItemDrop.ItemData, bool> equip)
        {
            ItemDrop.ItemData landed = null;
            int count = 0;
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                string taken;
                if (item.m_customData != null && item.m_customData.TryGetValue(TakeIdentityKey, out taken) && taken == identity)
                {
                    landed = item;
                    count++;
                }
            }
            return ChestWearRules.Wears(slot, whole, ready, count,
                landed != null && landed.m_stack == 1 && landed.m_gridPos.y >= 0 && landed.m_gridPos.y < bagRows,
                landed != null && landed.m_equipped,
                landed != null && slotEmpty(),
                landed != null && fits(landed)) && equip(landed);
        }

        /// <summary>
        /// -1 when no save head is held.
        /// </summary>
        private static long RestoreGeneration => _restoreHead?.Generation ?? -1L;

        /// <summary>
        /// One record file per world UID in the BepInEx config folder.
        /// </summary>
        private static string RetirePath(long world)
        {
            return Path.Combine(Paths.ConfigPath, "cyribex.inventory.chestretired." + world.ToString() + ".bin");
        }

        /// <summary>
        /// Per-world source key, with the UID formatted in invariant culture.
        /// </summary>
        private static string SaveSource(long world)
        {
            return "inventory:chest:save:" + world.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Loads the world's retire record once, until ResetRetired clears it. An unreadable file
        /// is treated as empty and never overwritten. The record is written back only when Load
        /// reports full coverage and the read succeeded.
        /// </summary>
        private static ChestRetireRules RetiredStore()
        {
            if (_retired != null) return _retired;
            long world = ZNet.instance.GetWorldUID();
            uint save = SaveSystem.GetSaveNumber();
            byte[] bytes;
            bool unreadable = false;
            try { bytes = ChestRetireFiles.Read(RetirePath(world)); }
            catch (Exception ex) { bytes = Array.Empty<byte>(); unreadable = true; MwLog.Warn("Chest retire record unreadable: " + ex.GetType().Name); }
            bool covered;
            _retired = ChestRetireRules.Load(bytes, save, out covered);
            if (_retired.Uncertain)
                MwLog.WarnOnce("chest-retire-coverage:" + world.ToString(), "Chest retire record does not cover every world save; transfers of missing chests stay retained");
            uint restoredFrom;
            // Logs the save numbers and generation when Load reports a restore.
            if (_retired.RestoredFrom is uint restored)
            {
                restoredFrom = restored;
                MwLog.Info(string.Format("Shared chests: world {0} restored from save {1} to {2}, generation {3}.", world, restoredFrom, save, _retired.Generation));
            }
            if (covered && !unreadable) WriteRetired(world, _retired.Encode());
            return _retired;
        }

        /// <summary>
        /// Writes the bytes and returns whether that worked. A failure warns once per world.
        /// </summary>
        private static bool TryWriteRetired(string path, long world, byte[] bytes)
        {
            try { ChestRetireFiles.Write(path, bytes); return true; }
            catch (Exception ex) { MwLog.WarnOnce("chest-retire-write:" + world.ToString(), "Chest retire record not written: " + ex.GetType().Name); return false; }
        }

        /// <summary>
        /// Keeps the newest bytes as pending. While a background write runs, those bytes wait for
        /// RetryRetired; otherwise they are written now, and success clears them and marks
        /// FileIdSaved.
        /// </summary>
        private static void WriteRetired(long world, byte[] bytes)
        {
            _retireWritePending = bytes;
            if (_retireRetry != null && !_retireRetry.IsCompleted) return;
            _retireRetry = null;
            if (!TryWriteRetired(RetirePath(world), world, bytes)) return;
            _retireWritePending = null;
            _retired.FileIdSaved = true;
        }

        /// <summary>
        /// Polled retry for pending writes, started at most once per second of unscaled time and
        /// only on a working server. A finished task counts only if it returned the same array that
        /// is still pending. A failed write returns null, and newer bytes are a different array, so
        /// either case starts another write.
        /// </summary>
        internal static void RetryRetired()
        {
            if (_retireWritePending == null) return;
            float now = Time.unscaledTime;
            if (now < _nextRetireWrite || _retireRetry != null && !_retireRetry.IsCompleted) return;
            if (_retireRetry != null)
            {
                // Reference comparison on byte arrays: newer bytes queued during the write make
                // this false.
                if (_retireWritePending == _retireRetry.Result)
                {
                    _retireWritePending = null;
                    _retireRetry = null;
                    _retired.FileIdSaved = true;
                    return;
                }
            }
            var znet = ZNet.instance;
            if (znet == null || !znet.IsServer() || ZNet.m_loadError) return;
            long world = znet.GetWorldUID();
            string path = RetirePath(world);
            byte[] bytes = _retireWritePending;
            _nextRetireWrite = now + 1f;
            _retireRetry = Task.Run(() => TryWriteRetired(path, world, bytes) ? bytes : null);
        }

        /// <summary>
        /// Waits for any running write, then clears all record state, so the next RetiredStore
        /// reads the file again.
        /// </summary>
        private static void ResetRetired()
        {
            _retireRetry?.GetAwaiter().GetResult();
            _retireRetry = null; _retireWritePending = null; _nextRetireWrite = 0f;
            _retired = null;
        }

        /// <summary>
        /// Forgets the accepted head and its server, so the next ReadyRestore queries again.
        /// </summary>
        private static void ClearRestoreGeneration()
        {
            _restoreServer = null; _restoreCheckedPlayer = null; _restoreHead = null;
            _nextRestoreQuery = 0d; RestoreWatch.Clear();
        }

        /// <summary>
        /// Stores the wait reason. RestoreWatch decides when a warning line is due.
        /// </summary>
        private static void NoteRestoreWait(ZRpc rpc, ChestRestoreWait wait)
        {
            _restoreWait = wait;
            if (RestoreWatch.Due(rpc, Now, out var waited))
                MwLog.Warn(ChestRefusalRules.WaitLine(wait, RestoreWatch.Asked, waited));
        }

        /// <summary>
        /// Makes sure the record is loaded before ServerSaveHead reads it.
        /// </summary>
        private static void SendRestoreHead(ZRpc rpc, long world)
        {
            RetiredStore();
            rpc.Invoke(RestoreGenerationRpc, ServerSaveHead().Write(world));
        }

        /// <summary>
        /// Registers the save-head RPC under one name with different argument types. Servers take a
        /// world UID; players take a package.
        /// </summary>
        private static void BindRestoreGeneration(ZNetPeer peer, bool serverSide)
        {
            if (serverSide)
            {
                // Players query after their own save read. The server answers from its durable record.
                peer.m_rpc.Register<long>(RestoreGenerationRpc, (rpc, world) =>
                {
                    var znet = ZNet.instance;
                    // Answers only a ready peer on a working server that asks about this world.
                    // The warning fires only when the world id is the sole mismatch.
                    if (znet == null || !znet.IsServer() || ZNet.m_loadError || !peer.IsReady() || world != znet.GetWorldUID())
                    {
                        if (znet != null && znet.IsServer() && !ZNet.m_loadError && peer.IsReady())
                            MwLog.WarnOnce("chest-restore-silent:world", "Shared chests: a player asked for the save record of another world; none is sent.");
                        return;
                    }
                    try { SendRestoreHead(rpc, world); }
                    catch (Exception ex) { MwLog.WarnOnce("chest-restore-failed:" + ex.GetType().Name, "Shared chests: the world save record could not be sent (" + ex.GetType().Name + "); players' chest moves wait for it."); }
                });
                return;
            }
            peer.m_rpc.Register<ZPackage>(RestoreGenerationRpc, (rpc, message) =>
            {
                ZNet znet = ZNet.instance;
                // Accepts heads only from the current server connection.
                if (znet == null || znet.IsServer() || ZNet.m_loadError || rpc != znet.GetServerRPC()) return;
                ChestSaveHead observed = ChestSaveHead.Read(message, znet.GetWorldUID());
                if (observed == null) MwLog.WarnOnce("chest-restore-unread", "Shared chests: the server's world save record could not be read (" + (message == null ? 0 : message.Size()).ToString() + " bytes); chest moves wait for one that can.");
                // From the same server, a head whose Committed is not greater is ignored. A head
                // from a new connection is always taken.
                if (observed == null || rpc == _restoreServer && observed.Committed <= _restoreHead.Committed) return;
                RestoreWatch.Answered();
                _restoreServer = rpc; _restoreHead = observed;
                // Resetting the checked player makes ReadyRestore observe the new head again.
                _restoreCheckedPlayer = null;
                ReadyRestore(Player.m_localPlayer);
            });
        }

        /// <summary>
        /// Assumes _retired is already loaded.
        /// </summary>
        private static ChestSaveHead ServerSaveHead()
        {
            return new ChestSaveHead
            {
                FileId = _retired.SavedFileId, Session = ZNet.GetUID(), Generation = _retired.Generation,
                Loaded = _retired.LoadedSave, Committed = _retired.Committed
            };
        }

        /// <summary>
        /// Returns true once restore state is settled for this player. The server builds its head
        /// from its own record. A player needs a head from the current server, unless that server
        /// lacks the module or reports a protocol other than "3", in which case no head is used.
        /// The first check per player runs Observe.
        /// </summary>
        private static bool ReadyRestore(Player player)
        {
            ZNet znet = ZNet.instance;
            // Broken is the reason left behind when a load error stops the method at the next
            // check.
            _restoreWait = ZNet.m_loadError ? ChestRestoreWait.Broken : ChestRestoreWait.Ready;
            if (player == null || znet == null || ZNet.m_loadError || player.GetPlayerID() == 0L) return false;
            long world = znet.GetWorldUID();
            _restoreWait = ChestRestoreWait.Ready;
            if (znet.IsServer())
            {
                RetiredStore();
                // The head is rebuilt whenever the record's Committed moves, and the player is
                // then checked again.
                if (_restoreHead == null || _retired.Committed != _restoreHead.Committed)
                {
                    _restoreHead = ServerSaveHead();
                    _restoreCheckedPlayer = null;
                }
            }
            else
            {
                ZRpc rpc = znet.GetServerRPC();
                // NoServer stays as the reason only if there is no server RPC.
                _restoreWait = ChestRestoreWait.NoServer;
                if (rpc == null) return false;
                _restoreWait = ChestRestoreWait.Ready;
                if (rpc != _restoreServer)
                {
                    ModulePresence theirs = ModuleSetParity.ServerModule("inventory");
                    if (theirs == ModulePresence.Unknown)
                    {
                        NoteRestoreWait(rpc, ChestRestoreWait.ServerUnknown);
                        return false;
                    }
                    string protocol = ModuleSetParity.ServerProtocol("inventory", RestoreProtocol);
                    if (theirs == ModulePresence.Absent || protocol != "3")
                    {
                        _restoreHead = null;
                        return true;
                    }
                    // Asks at most once per 1 of Now, and records the ask for wait warnings.
                    if (Now >= _nextRestoreQuery) { _nextRestoreQuery = Now + 1d; rpc.Invoke(RestoreGenerationRpc, world); RestoreWatch.Ask(rpc); }
                    NoteRestoreWait(rpc, ChestRestoreWait.Asked);
                    return false;
                }
            }
            // A player other than the one last loaded gets its pending moves restored first.
            if (player != _loadedPlayer) RestorePending(player);
            if (_restoreCheckedPlayer != player)
            {
                // If Observe invokes its callback, CloseBeforeRestore gets the world, player id,
                // head generation and the flag, and pending state is saved to the player.
                _restoreHead.Observe(player.m_customData, world, all =>
                {
                    CloseBeforeRestore(world, player.GetPlayerID(), _restoreHead.Generation, all);
                    SavePending(player);
                });
                _restoreCheckedPlayer = player;
            }
            return true;
        }
    }
}

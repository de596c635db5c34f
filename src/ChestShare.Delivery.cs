/*
 * Validates server replies about chest transfers against locally held pending entries. It then
 * applies each reply's outcome to the local player's bag, and whatever cannot be placed waits for
 * bag room, is handed back, or is dropped on the ground. Each pending entry's state, including the
 * Delivered count, target cell and stored request wire, is advanced only through record callbacks,
 * so a delivery that stops part way resumes from the remainder on the next attempt. Expire drives
 * the retry loop: it re-checks due entries, tries delivery again and resends the stored request
 * with backoff. FitViewed separately shrinks a viewed chest to its requested size, first taking
 * out items that lie outside that size, using the shared _fitChest, _fitAsked, _nextFit and
 * GroundAsked fields.
 */
using System;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    /// <summary>
    /// Split stacks between wardrobes and chests, exactly. Every operation
    /// in either direction carries its own key in the RPC and the server
    /// tells the client exactly how many units moved. A short answer means
    /// a split happened: the client puts the missing units back and says so.
    /// </summary>
    public static partial class ChestShare
    {
        /// <summary>
        /// Nothing in pending state changes until the reply names a pending entry for the current
        /// world and this chest's identity, and comes from the Server peer; any mismatch returns
        /// silently.
        /// </summary>
        private static void OnReplyUnsafe(Container c, long sender, ZPackage pkg)
        {
            // Packets over 1048576 bytes (1 MiB) are discarded before their contents are parsed.
            if (pkg == null || pkg.Size() > ChestShareRules.MaxPacket) { MwLog.Debug("chest reply packet ignored"); return; }
            // The network decides only the operation ID. Kind, queue time and
            // player identity come from local pending state, never the packet.
            ChestReply reply;
            if (!ChestShareRules.TryReply(pkg.GetArray(), out reply))
            {
                MwLog.Debug("chest reply packet ignored");
                return;
            }
            var p = Pending.Find(reply.Id);
            if (p == null || ZNet.instance == null || p.State.WorldId != ZNet.instance.GetWorldUID() ||
                c.m_nview == null || !c.m_nview.IsValid() ||
                p.State.ChestId != Identity(c.m_nview.GetZDO()) || sender != Server) return;
            // An item reply that carries units must unpack to an item whose key, computed with the
            // original request parsed from the stored wire, equals the key recorded when the
            // request was sent; otherwise the whole reply is ignored.
            if (reply.Kind == ChestReplyKind.Item && reply.Amount > 0)
            {
                var item = Unpack(reply.Data as byte[]);
                ChestRequest request;
                if (item == null || !ChestShareRules.TryRequest(p.State.Wire, out request, true) ||
                    RequestKey(item, request) != p.State.ItemKey)
                {
                    MwLog.Debug("chest reply item ignored"); return;
                }
            }
            // Only a reply for an entry without an outcome is heard; a repeated reply for an entry
            // that already has one skips straight to Deliver, which retries any unfinished
            // placement.
            if (p.Outcome == null)
            {
                ChestHeard heard = Pending.Hear(reply, p.State.PlayerId, Shown(c.m_nview.GetZDO()), Now);
                // Held means the reply cannot be applied yet, so the entry is re-polled 0.2 s
                // later instead of being delivered.
                if (heard == ChestHeard.Held) { Pending.ExtendRetry(p, Now + 0.2); return; }
                if (heard == ChestHeard.Final)
                {
                    // A closed reply that arrived late marks the source as gone, which makes
                    // Deliver skip the acknowledgement for this entry.
                    if (reply.Closed && p.Outcome.Late)
                        p.State.FromGone = true;
                    SaveForLocalPlayer();
                }
            }
            Deliver(reply.Id);
        }

        // Full request trace for chest-desync debugging; not shipped in Release.
        [Conditional("DEBUG")]
        private static void TraceRequest(string phase, ChestPending<PendingState>.Entry entry, int? moved = null)
        {
        }

        /// <summary>
        /// Applies a pending entry's outcome to the local player through Pending.Deliver. The
        /// callback returns true only when ApplyOutcome finishes. A false result or an exception
        /// leaves the entry pending for Expire to retry. owe decides whether an acknowledgement is
        /// queued, and seen is passed on to Acks.Owe.
        /// </summary>
        private static void Deliver(long id, bool owe = true, bool seen = true)
        {
            var p = Player.m_localPlayer;
            if (!ReadyRestore(p)) return;
            var entry = Pending.Find(id);
            // On a client, entries that need reconciliation are not delivered here; the server
            // proceeds.
            if (entry != null && entry.State.NeedsReconciliation && !ZNet.instance.IsServer()) return;
            var chest = entry != null ? entry.State.ChestId : ZDOID.None;
            if (entry != null && entry.State.FromGone) owe = false;
            long world = entry != null ? entry.State.WorldId : 0L;
            bool prompt = entry != null && ChestAckRules.Prompt(entry.State.Saved, entry.State.GoneDelivery);
            ChestReply applied = null;
            string wear = null;
            // Snapshot of Delivered so that a partial placement is still saved when the delivery
            // as a whole is not finished.
            int before = entry != null ? entry.State.Delivered : 0;
            bool ok = Pending.Deliver(id, (e, outcome) =>
            {
                applied = outcome;
                wear = e.State.WearSlot;
                // WearSlot is taken on the first delivery attempt and cleared there, so later
                // attempts pass null and WearGrant acts on it at most once.
                e.State.WearSlot = null;
                // A different player or world, or a dead player, returns false and keeps the entry
                // for a later attempt.
                if (!ChestShareRules.CanDeliver(e.State.PlayerId, e.State.WorldId,
                    p.GetPlayerID(), ZNet.instance.GetWorldUID(), !p.IsDead()))
                    return false;
                try
                {
                    bool done = ApplyOutcome(p, e, outcome);
                    // Finished put or take transfers that the server did not close are retained as
                    // receipts, on clients only.
                    if (done && !ZNet.instance.IsServer() && !outcome.Closed &&
                        (e.Kind == ReqKind.Put || e.Kind == ReqKind.Take))
                        Receipts.Retain(Transfer(e));
                    return done;
                }
                catch (Exception ex)
                {
                    MwLog.Warn($"chest delivery failed, kept pending: {ex.GetType().Name}");
                    return false;
                }
            });
            // Success consumes the follow-up actions in order: the acknowledgement, then the bulk
            // callback, then saving, then the trash settlement.
            if (ok)
            {
                if (owe && ChestAckRules.Owed(applied))
                {
                    Acks.Owe(chest.UserID, chest.ID, id, world, p.GetPlayerID(), prompt, seen);
                    // A prompt acknowledgement pulls the next acknowledgement send to at most 0.2
                    // s from now.
                    if (prompt) _nextAck = Math.Min(_nextAck, Now + 0.2);
                }
                var settled = entry != null ? entry.State.BulkSettled : null;
                if (entry != null) entry.State.BulkSettled = null;
                // The bulk callback runs once and is then cleared; a missing or late outcome
                // reports 0 units, otherwise the reply's amount.
                if (settled != null)
                    settled(applied == null || applied.Late ? 0 : applied.Amount);
                SavePending(p);
                // Trash portions are settled only once the chest provably
                // holds everything: the reply is neither late nor closed.
                if (entry != null && entry.State.TrashPortions != null && applied != null && !applied.Late &&
                    !applied.Closed &&
                    ChestTrashRules.MayTrash(entry.Amount, applied.Amount, entry.State.Delivered, !entry.State.FromGone))
                    entry.State.TrashSettled?.Invoke(entry.State.TrashPortions);
            }
            else if (entry != null && entry.State.Delivered != before)
                SavePending(p);
            // WearGrant also runs after a failed delivery; it receives ok and the Delivered value
            // from before the attempt to tell the two cases apart.
            if (wear != null) WearGrant(p, entry, wear, applied, ok, before);
        }

        /// <summary>
        /// Versioned operations and legacy single-stack transfers take separate paths. Both compute
        /// the units still owed as a credit minus Delivered and return true only when that reaches
        /// zero. Every placement reports back through a callback that raises Delivered, so a false
        /// return leaves an exact remainder for the next attempt.
        /// </summary>
        private static bool ApplyOutcome(Player p, ChestPending<PendingState>.Entry e, ChestReply outcome)
        {
            ChestRequest request;
            // A stored wire that no longer parses cannot be delivered; the entry stays pending.
            if (!ChestShareRules.TryRequest(e.State.Wire, out request, true)) return false;
            if (request.OperationVersion != 0)
            {
                // Edits and batch actions are not a single-stack transfer.
                // The server response says exactly what happened; no client
                // simulation and no item-settlement special cases.
                var operationText = outcome.Late || outcome.Amount == 0 ? Lang.T("inventory.chest_action_refused", "Chest action refused") :
                    ChestOperationRules.Edit(e.Kind) ? Lang.T("inventory.chest_updated", "Chest updated") :
                    Lang.T("inventory.transferred", "Transferred: {0}", outcome.Amount);
                if (ChestOperationRules.Edit(e.Kind))
                {
                    // Sort reports a stack result only for a live answer that moved units. A merge
                    // key reports even with zero units and is labelled "Fill stacks".
                    if (e.Kind == ReqKind.Sort && !outcome.Closed && !outcome.Late && (outcome.Amount > 0 || request.Key == "merge"))
                        ReportStackResult(request.Key == "merge" ? "Fill stacks" : "Sort", e.State.Chest, true);
                    if (ChestOperationRules.Announced(e.Kind)) ChestPanel.Toast(operationText);
                    return true;
                }

                // A Put credits the units coming back to the bag and a Take the units granted;
                // both are derived from the outcome by ChestSettle.
                int credit = e.Kind == ReqKind.Put ? ChestSettle.PutBack(e.Amount, outcome) : ChestSettle.TakeGrant(outcome);
                // Takes whose LockStamp ChestFitRules recognises are the ones FitViewed sends
                // while emptying cells outside a requested chest size.
                bool automatic = e.Kind == ReqKind.Take && ChestFitRules.Automatic(request.LockStamp);
                // Nothing left to place ends here; automatic fit takes stay silent.
                if (ChestOperationRules.Remaining(credit, e.State.Delivered) == 0)
                {
                    if (!automatic) ChestPanel.Toast(operationText);
                    return true;
                }

                // Reconstruct the exact item only when something remains.
                // Move/batch replies deliberately carry no stack template.
                var item = Unpack(e.Kind == ReqKind.Put ? e.State.ItemWire : outcome.Data as byte[]);
                // The item is rebuilt from the stored put wire or from the reply, and must still
                // match the recorded key.
                if (item == null || OperationKey(item) != e.State.ItemKey) return false;
                MarkTake(item, e);
                // Fit-driven takes land at the player's feet instead of in the bag, and count as
                // done only once every owed unit has dropped.
                if (automatic)
                {
                    int left = ChestOperationRules.Remaining(credit, e.State.Delivered);
                    if (left > 0)
                        DropAtFeet(p, item, left, n => { e.State.Delivered += n; Dropped += n; });
                    return ChestOperationRules.Remaining(credit, e.State.Delivered) == 0;
                }
                var target = p.GetInventory();
                // inserted marks a Put, so its units are placed as returns rather than grants.
                bool inserted = e.Kind == ReqKind.Put;
                if (ChestTrashRules.Take(request) || ChestTrashRules.Return(request))
                    return DeliverTrash(p, e, request, item, credit);
                // The bag count is captured before any placement so that each landing can be
                // recorded against it.
                int? bagCountBefore = StackTakeBagCount(target.m_inventory, item, request, e.State.Delivered);
                if (e.State.OrderedBagDelivery)
                {
                    if (!DeliverOrderedToBag(target, e.State, item, credit, !inserted, bagCountBefore)) return false;
                }
                else
                {
                    // Granted key items are placed in their slots first, and each placed unit
                    // raises Delivered through RecordBagLanding.
                    if (!inserted)
                        Slots.PlaceKeyGrant(target, item, ChestOperationRules.Remaining(credit, e.State.Delivered),
                            n => { RecordBagLanding(e.State, n, bagCountBefore); Granted += n; });
                    // With a drop guard on, or with fewer placeable rows than bag rows, the rest
                    // waits for bag room instead of dropping.
                    bool waits = DropGuard.Enabled || InventoryActions.PlaceRows(target) < Slots.Rows(target);
                    if (!DeliverToBag(p, e.State, item, credit, !inserted, waits, bagCountBefore))
                        return false;
                }
                ChestPanel.Toast(operationText);
                return true;
            }
            // The legacy path for unversioned single-stack transfers.
            bool take = e.Kind == ReqKind.Take;
            int granted = take ? ChestSettle.TakeGrant(outcome) : ChestSettle.PutBack(e.Amount, outcome);
            int remaining = ChestOperationRules.Remaining(granted, e.State.Delivered);
            // A Delivered count larger than the grant returns false and leaves the entry as it is.
            if (remaining < 0) return false;
            if (remaining == 0) return true;
            var it = Unpack(take ? outcome.Data as byte[] : e.State.ItemWire);
            // Only takes are key-checked here; a put return uses the item wire stored when the
            // request was sent.
            if (it == null || (take && RequestKey(it, request) != e.State.ItemKey)) return false;
            MarkTake(it, e);
            var inv = p.GetInventory();

            int? beforeBag = StackTakeBagCount(inv.m_inventory, it, request, e.State.Delivered);
            // Purpose 7 skips key slots and the target cell and, further down, always waits for
            // bag room.
            bool service = request.Purpose == 7;
            bool paymentReturn = take && (e.State.ReturnPayment?.Invoke() ?? false);
            if (take && e.State.OrderedBagDelivery)
                return DeliverOrderedToBag(inv, e.State, it, granted, true, beforeBag);
            // Key grants go straight to their slots; a granted stack with a
            // target cell tries that cell before anything else.
            if (take && !service && !paymentReturn)
            {
                Slots.PlaceKeyGrant(inv, it, ChestOperationRules.Remaining(granted, e.State.Delivered),
                    n => { RecordBagLanding(e.State, n, beforeBag); Granted += n; }, e.State.PaymentLanded);
                remaining = ChestOperationRules.Remaining(granted, e.State.Delivered);
                if (remaining == 0) return true;
                // A grant with a target cell tries that cell, then waits for room in the bag for
                // the rest.
                if (e.State.Target.x >= 0 && e.State.Target.y >= 0)
                {
                    AddSafe(inv, it, remaining, e.State.Target.x, e.State.Target.y, true, true, false,
                        n => { RecordBagLanding(e.State, n, beforeBag); Granted += n; });
                    return DeliverToBag(p, e.State, it, granted, take, true, beforeBag);
                }
            }
            // HandAside reports the units it handled. A negative result sets PressWaiting, and the
            // entry is re-polled in 0.2 s.
            int onHand = HandAside(p, e, it, remaining, take, service);
            e.State.PressWaiting = onHand < 0;
            if (e.State.PressWaiting)
            {
                Pending.ExtendRetry(e, Now + 0.2);
                return false;
            }
            remaining -= onHand;
            if (remaining == 0) return true;
            if (take)
            {
                // For purposes 1 and 3 the remainder is handed back only as a whole: only a
                // hand-back equal to remaining ends delivery. Otherwise, unless this is a payment
                // return, the rest waits for payment room in the bag.
                if (request.Purpose == 1 || request.Purpose == 3)
                {
                    // With bag locks or a landed payment, the rest goes back
                    // whole when the safe room cannot hold it; otherwise it
                    // waits for room in the bag.
                    if (BagLocks.HasBagLocks(inv) || e.State.PaymentLanded != null)
                    {
                        if (paymentReturn || SafeRoom(inv, it, true) < remaining)
                        {
                            if (HandBack(p, e, request, it, remaining, true) == remaining)
                                return true;
                        }
                        if (!paymentReturn)
                            return DeliverToBag(p, e.State, it, granted, take, true, beforeBag, true);
                    }
                }
            }
            // A partial hand-back lowers remaining by the units accepted.
            remaining -= HandBack(p, e, request, it, remaining, false);
            if (remaining == 0) return true;
            // Locked bags keep the full refund pending until the BAG can accept
            // all of it.
            if ((DropGuard.Enabled || InventoryActions.PlaceRows(inv) < Slots.Rows(inv)) | service
                || request.Purpose == 6)
                return DeliverToBag(p, e.State, it, granted, take, true, beforeBag);
            // Give is the last step, and it drops what the bag refuses; only takes keep the target
            // cell.
            Give(p, it, take ? e.State.Target : Vector2i.zero, remaining, take,
                 n => e.State.Delivered += n, e.State.Wire);
            return ChestOperationRules.Remaining(granted, e.State.Delivered) == 0;
        }

        // Delivers into the bag only, in order; nothing is dropped on the ground.
        private static bool DeliverOrderedToBag(global::Inventory bag, PendingState state, ItemDrop.ItemData item,
            int total, bool grant, int? bagCountBefore)
        {
            // A room of -1 matches the non-waiting case in DeliverToBag, and the null ground
            // fallback leaves any unplaced remainder pending.
            var result = ChestProgress.Deliver(total,
                () => state.Delivered,
                n => { RecordBagLanding(state, n, bagCountBefore); if (grant) Granted += n; else Returned += n; },
                -1L,
                (n, landed) => PlaceOrderedInBag(bag, item, state.Target, n, landed),
                null);
            return FinishBagDelivery(state, total, result);
        }

        private static void PlaceOrderedInBag(global::Inventory bag, ItemDrop.ItemData item, Vector2i target, int amount, Action<int> record)
        {
            // Hands ChestBagDeliveryRules four placers: the target cell when one is set, a general
            // bag insert, the dedicated coin, key and storage cells, and a final insert with
            // different flags.
            ChestBagDeliveryRules.Place(amount, record, target.x >= 0 && target.y >= 0 ? (Action<int, Action<int>>)((n, landed) =>
                        AddSafe(bag, item, n, target.x, target.y, false, true, false, landed)) : null,
                    (n, landed) => AddSafe(bag, item, n, -1, -1, true, true, false, landed, false, true),
                    (n, landed) => PlaceDedicated(bag, item, n, landed),
                    (n, landed) => AddSafe(bag, item, n, -1, -1, false, true, false, landed, true));
        }

        private static void PlaceDedicated(global::Inventory bag, ItemDrop.ItemData item, int amount,
            Action<int> record)
        {
            // Only banded bags have dedicated cells; other bags place nothing here.
            if (!Slots.Banded(bag)) return;
            if (Slots.IsCoin(item))
            {
                // Coins go to the coin cell only when it has room.
                if (Slots.CoinRoom(bag, item, out var cell) > 0)
                    AddSafe(bag, item, amount, cell.x, cell.y, false, true, false, record);
            }
            else if (Slots.IsKey(item)) Slots.PlaceKeyGrant(bag, item, amount, record);
            else { foreach (var existing in bag.GetAllItems().ToArray())
                { var at = existing.m_gridPos;
                  // Other items top up existing restockable stacks in chest storage cells,
                  // subtracting what each cell took and stopping once nothing is left.
                  if (Slots.ChestStorageCell(bag, item, at.x, at.y) && Slots.Restockable(existing)) {
                      amount -= AddSafe(bag, item, amount, at.x, at.y, true, true, false, record);
                      if (amount == 0) return; } } }
        }

        private static bool DeliverToBag(Player p, PendingState state, ItemDrop.ItemData item,
            int total, bool grant, bool waitForRoom, int? bagCountBefore, bool payment = false)
        {
            var bag = p.GetInventory();
            // When waiting for room, SafeRoom limits placement and nothing is dropped. Otherwise
            // there is no room limit, and the excess drops one unit above the player with its
            // landing recorded.
            var result = ChestProgress.Deliver(total,
                () => state.Delivered,
                n => { RecordBagLanding(state, n, bagCountBefore); if (grant) Granted += n; else Returned += n; },
                waitForRoom ? SafeRoom(bag, item, payment) : -1L,
                (n, landed) => AddSafe(bag, item, n, -1, -1, false, true, false, landed, false, false, payment,
                    state.PaymentLanded),
                waitForRoom ? (Action<int, Action<int>>)null : (n, landed) =>
                    DropCounted(item, n, p.transform.position + Vector3.up,
                        k => { RecordGroundLanding(state, k); Dropped += k; }));
            return FinishBagDelivery(state, total, result);
        }

        private static bool FinishBagDelivery(PendingState state, int total, DeliveryResult result)
        {
            // The bag-full toast is shown once per entry, naming the units still owed.
            if (result == DeliveryResult.Waiting && !state.WaitToasted)
            {
                state.WaitToasted = true;
                ChestPanel.Toast(Lang.T("inventory.bag_full_receive", "Bag full: free a bag slot to receive {0}",
                    ChestOperationRules.Remaining(total, state.Delivered)));
            }
            return result == DeliveryResult.Done;
        }

        // Total units in the bag of items with the same name.
        private static int Units(global::Inventory inv, ItemDrop.ItemData item)
        {
            // Items count together when their shared names match, whatever their other fields
            // hold.
            int n = 0;
            foreach (var i in inv.GetAllItems())
                if (i.m_shared.m_name == item.m_shared.m_name) n += i.m_stack;
            return n;
        }

        // Ground drop trace. DEBUG only.
        [Conditional("DEBUG")]
        private static void GroundTrace(string path, ItemDrop.ItemData item, int amount,
                                        Vector3 at, byte[] wire)
        {
        }

        // Drops a counted amount on the ground, coins in pieces of at most
        // 999, and records only what really dropped.
        private static void DropCounted(ItemDrop.ItemData item, int amount, Vector3 at,
                                        Action<int> record)
        {
            // Large coin amounts are split recursively: 2500 drops as 999, 999 and 502.
            if (Slots.IsCoin(item) && amount > CoinRules.NativeMaximum)
            {
                while (amount > 0) { int piece = Math.Min(amount, CoinRules.NativeMaximum); DropCounted(item, piece, at, record); amount -= piece; }
                return;
            }
            var copy = item.Clone(); copy.m_stack = amount;
            // Units are recorded if the drop call returned or the drop instance count grew, so a
            // throw after spawning still counts them; the exception still propagates.
            int before = ItemDrop.s_instances.Count;
            bool completed = false;
            try { ItemDrop.DropItem(copy, 0, at, Quaternion.identity); completed = true; }
            finally { if (completed || ItemDrop.s_instances.Count > before) record(amount); }
        }

        // Puts a single stack on the ground in front of (and slightly
        // above) the player, as if they had dropped it themselves. Too
        // big for one drop (over the stack limit) is split into several.
        private static void DropAtFeet(Player p, ItemDrop.ItemData item, int amount, Action<int> record)
        {
            // The limit is at least 1, which keeps the loop finite. Example: 120 units with a
            // limit of 50 drop as 50, 50 and 20.
            int limit = Math.Max(1, BiggerStacks.VanillaMaximum(item));
            Vector3 pos = p.transform.position + p.transform.forward * 1f + p.transform.up * 1f;
            while (amount > 0)
            {
                int take = Math.Min(amount, limit);
                var copy = item.Clone();
                copy.m_stack = take;
                int before = ItemDrop.s_instances.Count;
                ItemDrop drop = null;
                try { drop = ItemDrop.DropItem(copy, 0, pos, p.transform.rotation); }
                finally { if (drop != null || ItemDrop.s_instances.Count > before) record(take); }
                drop.OnPlayerDrop();
                amount -= take;
            }
        }

        // ---------------------------------------------------------------
        // Resizing a viewed chest to its requested size.
        // ---------------------------------------------------------------

        internal static void Refit(Container c)
        {
            // Applies only to remote views. It resets the fit state so the next FitViewed tick
            // plans afresh, including clearing the cells already asked for.
            if (!IsRemoteView(c)) return;
            _fitChest = c;
            _fitAsked = false;
            _nextFit = 0;
            GroundAsked.Clear();
        }

        private static void FitViewed(Container c)
        {
            // Runs only for the chest chosen by Refit, and at most once every 0.5 s.
            if (c != _fitChest || Player.m_localPlayer == null || Now < _nextFit) return;
            _nextFit = Now + 0.5;
            var zdo = c.m_nview.GetZDO();
            var inv = c.m_inventory;
            // Without an inventory or a requested size, fitting stops for good until the next
            // Refit.
            if (inv == null || !ChestSize.Requested(zdo, c, out var want))
            {
                _fitChest = null;
                return;
            }
            // A chest size that cannot be asked for yet only skips this tick; the chest stays
            // selected.
            if (!ChestSize.Askable) return;
            // While the chest is still loading, plan and queue nothing.
            if (c.m_loading || !LoadChecked(c)) return;
            var chest = Identity(zdo);
            // One resize at a time; the next continues when it arrives.
            if (Pending.Entries.Any(e => e.Kind == ReqKind.Fit && e.State.ChestId == chest)) return;
            var items = inv.GetAllItems();
            // Items lying outside the requested width or height, ordered by row and then by
            // column.
            var ground = items.Where(i => i.m_gridPos.x >= want.x || i.m_gridPos.y >= want.y)
                .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                .ToList();
            // Free cells in the requested area are the cells minus the items already inside it:
            // for want 5x3 with 12 items, 2 of them outside, that is 15 - 10 = 5.
            ChestFitRules.Ask ask = ChestFitRules.Next(inv.GetWidth(), inv.GetHeight(),
                want.x, want.y, ground.Count,
                want.x * want.y - (items.Count - ground.Count), _fitAsked);
            if (ask == ChestFitRules.Ask.Nothing)
            {
                // Nothing to ask (the chest fits, or its fit was asked and no take is due); items
                // still outside keep the chest selected for later ticks.
                if (ground.Count == 0) _fitChest = null;
                return;
            }

            string stamp = ChestFitRules.Stamp(want.x, want.y);
            if (ask == ChestFitRules.Ask.Fit)
            {
                // _fitAsked is set only when the edit request was actually sent.
                if (RequestEdit(c, ReqKind.Fit, "fit", true, stamp))
                    _fitAsked = true;
                return;
            }
            foreach (var item in ground)
            {
                // The cell key packs y into the high 32 bits and x into the low 32 bits: cell
                // (2,3) gives (3<<32)|2.
                long key = ((long)item.m_gridPos.y << 32) | (uint)item.m_gridPos.x;
                if (!GroundAsked.Contains(key) &&
                    InventoryActions.Movable(item, false))
                {
                    // The loop stops at the first cell that cannot be requested now; later ticks
                    // continue from there.
                    if (!ReadyOperation(c, true) || !MayRequest(c, 0)) break;
                    var request = Operation(c, OperationKey(item), item.m_gridPos.x, item.m_gridPos.y, false, false);
                    // The stamp lets ApplyOutcome recognise the take as automatic and drop it at
                    // the player's feet.
                    request.LockStamp = stamp;
                    // Only a send that succeeded records the cell and clears _fitAsked, so a
                    // failed cell is retried.
                    if (Send(c, ReqKind.Take, item, item.m_stack, new Vector2i(-1, -1), request, 0, default) == 0) break;
                    GroundAsked.Add(key);
                    _fitAsked = false;
                }
            }
        }

        /// <summary>
        /// Places a counted amount through successive steps: the target cell for grants, then any
        /// room in the bag, then a pack for returns, then the ground. The shared recorded callback
        /// lowers left and updates the counters, so each step sees only the rest.
        /// </summary>
        private static void Give(Player p, ItemDrop.ItemData item, Vector2i target,
                                 int amount, bool granted, Action<int> record,
                                 byte[] wire = null)
        {
            var inv = p.GetInventory();
            int left = amount;
            Action<int> recorded = n => { left -= n; if (granted) Granted += n; else Returned += n; record(n); };
            // A granted stack with a target cell tries that cell first; the
            // rest goes wherever the bag has room.
            if (target.x >= 0 && target.y >= 0 && granted)
            {
                var probe = item.Clone(); int want = left; probe.m_stack = want;
                // Progress for the target cell is read from the probe's remaining stack; the later
                // steps read bag unit totals instead.
                ChestProgress.Run(want, () => probe.m_stack, () => Slots.InsertGranted(inv, probe, want, target.x, target.y), recorded, true);
            }
            if (left > 0)
            {
                var give = item.Clone(); int want = left; give.m_stack = want;
                ChestProgress.Run(want, () => Units(inv, give), () => inv.AddItem(give), recorded, false);
            }

            // Returned goods get one more try as a pack. Anything not taken
            // really is dropped, counted and logged.
            if (left > 0 && !granted)
            {
                var pack = item.Clone(); int want = left; pack.m_stack = want;
                ChestProgress.Run(want, () => Units(inv, pack), () => Slots.ReturnPack(inv, pack, want), recorded, false);
            }
            if (left > 0)
            {
                // Anything still left after the bag steps is dropped 0.8 units in front of the
                // player and 0.5 up, and counted.
                MwLog.Warn($"inventory full, dropped {left} {item.m_shared.m_name}");
                DropCounted(item, left,
                    p.transform.position + p.transform.forward * 0.8f + Vector3.up * 0.5f, n => { left -= n; Dropped += n; record(n); GroundTrace("inventory-full", item, n, p.transform.position + p.transform.forward * 0.8f + Vector3.up * 0.5f, wire); });
            }
        }

        /// <summary>
        /// Handles each due entry on its own; an exception postpones that entry by 5 s if it is
        /// still pending, and the loop continues.
        /// </summary>
        public static void Expire()
        {
            if (Pending.Count == 0) return;
            var player = Player.m_localPlayer;
            foreach (var p in Pending.Due(Now))
            {
                try { ExpireOne(player, p); }
                catch (Exception e)
                {
                    MwLog.Warn($"chest request check failed: {e.GetType().Name}");
                    if (Pending.Find(p.Id) != null)
                        Pending.ExtendRetry(p, Now + 5d);
                }
            }
        }

        /// <summary>
        /// Checks one due entry. It refreshes the chest reference, asks the server again while no
        /// outcome is known, tries delivery, and then schedules the next check according to the
        /// step Pending.Check chose.
        /// </summary>
        private static void ExpireOne(Player p, ChestPending<PendingState>.Entry e)
        {
            // Entries replaced in the pending table, or belonging to another player or world, are
            // skipped.
            if (!ReadyRestore(p) || Pending.Find(e.Id) != e || e.State.PlayerId != p.GetPlayerID() ||
                e.State.WorldId != ZNet.instance.GetWorldUID())
                return;
            if (e.State.NeedsReconciliation && !ZNet.instance.IsServer()) return;
            // A timeout is counted once per entry, and it clears WearSlot so that a later delivery
            // grants no wear.
            if (e.Outcome == null && Now >= e.BackoffAt && !e.State.TimeoutLogged)
            {
                e.State.TimeoutLogged = true;
                e.State.WearSlot = null;
                TimedOut++;
            }
            var c = e.State.Chest;
            // The chest is resolved lazily from its identity and cached on the entry.
            if (c == null && ZNetScene.instance != null) c = e.State.Chest = FindChest(e.State.ChestId);
            var zdo = c != null && c.m_nview != null && c.m_nview.IsValid()
                ? c.m_nview.GetZDO() : null;
            // The cached chest may now hold a different ZDO; clear the stale
            // reference before deciding whether this request waits or retries.
            if (zdo != null && Identity(zdo) != e.State.ChestId)
            {
                c = e.State.Chest = null;
                zdo = null;
            }
            if (zdo != null) RefreshOwner(e, zdo.GetOwner());
            if (e.Outcome == null) AskServer(e.State.ChestId, e.State.Wire, e.Id);
            if (e.Outcome == null && zdo != null && e.State.ServerIncomplete)
            {
                // Corrected data does not prove the previous partial transfer
                // failed. Restart a bounded refused retry from the beginning.
                e.State.RetryCount = 0;
                e.State.ServerIncomplete = false;
            }
            // silent records that no outcome existed before Check; if Check then resolves the entry
            // (its outcome is there to deliver), the pending state is saved first.
            bool silent = e.Outcome == null;
            ChestStep step = Pending.Check(e, e.State.PlayerId, zdo != null ? Shown(zdo) : null, Now);
            if (silent && step == ChestStep.Resolved) SavePending(p);
            Deliver(e.Id);
            // A finished delivery removes the entry, and nothing more is scheduled.
            if (Pending.Find(e.Id) == null) return;
            if (step == ChestStep.Resolved)
            {
                // An unfinished delivery is retried in 5 s, unless the press wait has already set
                // its own 0.2 s poll.
                if (!e.State.PressWaiting)
                    Pending.ExtendRetry(e, Now + 5d);
                return;
            }
            if (step == ChestStep.Poll)
            {
                Pending.ExtendRetry(e, Now + 0.2);
                return;
            }
            if (step == ChestStep.Wait)
            {
                // Waiting resumes at AskAt, but never later than 5 s from now.
                Pending.ExtendRetry(e, Math.Min(e.AskAt, Now + 5d));
                return;
            }
            if (zdo != null)
            {
                // Legacy unstamped requests go out on the request RPC,
                // versioned ones on the operation RPC.
                byte[] retryWire = ChestShareRules.RetryWire(e.State.Wire);
                // The request is resent only while the chest is loaded, and only when the retry
                // wire still parses.
                if (ChestShareRules.TryRequest(retryWire, out var retryRequest, false)) {
                    c.m_nview.InvokeRPC(Server, retryRequest.OperationVersion == 0 ? ReqRpc : OperationRpc, new ZPackage(retryWire));
                }
            }
            // RetryCount rises only outside the cooling period and stops at 6, which bounds the
            // delay ChestRetryRules derives from it.
            bool cooling = Now < e.BackoffAt;
            double delay = ChestRetryRules.Delay(e.State.RetryCount, cooling);
            if (!cooling && e.State.RetryCount < 6)
                e.State.RetryCount++;
            Pending.Asked(e, Now + delay);
        }

        // ---------------------------------------------------------------
        // Helpers.
        // ---------------------------------------------------------------

        // Units of the item the bag can still take safely. A payment counts
        // the payment rows and the coin slot.
        private static long SafeRoom(global::Inventory inv, ItemDrop.ItemData item, bool payment = false)
        {
            // For a payment, the simulated amount each cell accepts is summed from the first
            // payment row up to the placeable rows, plus the coin cell when it has room.
            if (payment)
            {
                long total = 0L;
                int rows = InventoryActions.PlaceRows(inv), start = PaymentFirstRow(inv, rows);
                var simulation = new SafeInsertion { Inventory = inv, Player = true, Payment = true, FirstRow = start };
                for (int y = start; y < rows; y++) for (int x = 0; x < inv.GetWidth(); x++)
                    total += simulation.AmountAt(item, int.MaxValue, x, y, rows);
                if (Slots.CoinRoom(inv, item, out var cell) > 0)
                    total += simulation.AmountAt(item, int.MaxValue, cell.x, cell.y, rows);
                return total;
            }
            long normal = Slots.CoinRoom(inv, item, out _);
            int placement = InventoryActions.PlaceRows(inv);
            // Outside payments, row 0 is skipped and the coin room is added to the per-cell
            // amounts PutAmount allows.
            for (int y = 1; y < placement; y++)
                for (int x = 0; x < inv.GetWidth(); x++)
                {
                    var existing = inv.GetItemAt(x, y);
                    normal += ChestOperationRules.PutAmount(int.MaxValue,
                        existing?.m_stack ?? 0, existing?.m_shared.m_maxStackSize ?? item.m_shared.m_maxStackSize,
                        existing != null, existing != null && InventoryActions.Compatible(item, existing),
                        existing != null && !InventoryActions.Movable(existing, true), false);
                }
            return normal;
        }

        // Payments may start in the top row only when no guard is active and
        // every row of the bag is placeable.
        private static int PaymentFirstRow(global::Inventory bag, int rows)
        {
            // Example: a bag with 4 of 4 rows placeable and no guard starts at row 0; with a guard
            // on, it starts at row 1.
            return !DropGuard.Enabled && rows >= Slots.Rows(bag) ? 0 : 1;
        }

        /// <summary>
        /// True only while a safe insertion is in progress, that is while _safeInsertion is set.
        /// </summary>
        internal static bool InsertingSafely { get { return _safeInsertion != null; } }
    }
}

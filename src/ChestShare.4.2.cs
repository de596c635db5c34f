/*
 * Moves items between the local player's bag and a shared chest through request and reply packets,
 * and keeps an owner-side ledger of applied replies in the chest's ZDO. A client sends a request,
 * the reply is matched to a pending entry in OnReply, and Deliver applies it through ApplyOutcome.
 * ApplyOutcome places items with AddSafe, Give or DeliverToBag, or drops them. Expire re-checks
 * due entries, resends their requests with backoff and drives delivery when no reply has come. On
 * the owner side, OnRequest passes valid packets to Serve, and OnAck prunes acknowledged replies
 * from the stored ledger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.Inventory;

namespace CyriBex.Inventory {
public static partial class ChestShare {
    /// <summary>
    /// Clamps the amount to the stack, so asking 50 of a 20 stack sends 20. Nothing is sent when
    /// the result is zero or less, when MayRequest refuses this chest, or when the target bag slot
    /// is blocked.
    /// </summary>
    public static void RequestTake(Container c, ItemDrop.ItemData item, int amount, Vector2i target) {
        if (!On()) return;
        amount = Mathf.Min(amount, item.m_stack);
        if (amount <= 0) return;
        if (!MayRequest(c)) return;
        if (BarHold.Blocked(Player.m_localPlayer?.GetInventory(), target.x, target.y)) return;
        Send(c, ReqKind.Take, item, amount, target);
    }

    /// <summary>
    /// Any exception from reading or applying the reply is logged by type name only and not
    /// rethrown.
    /// </summary>
    static void OnReply(Container c, long sender, ZPackage pkg) {
        if (!On()) return;
        try { OnReplyUnsafe(c, sender, pkg); }
        catch (Exception e) { MwLog.Debug("chest reply failed: " + e.GetType().Name); }
    }

    static void OnReplyUnsafe(Container c, long sender, ZPackage pkg) {
        ChestReply rep;
        // Packets over 1 MiB (1048576 bytes) are rejected before parsing. A reply whose id has no
        // pending entry is ignored.
        if (pkg == null || pkg.Size() > 1048576 ||
            !ChestShareRules.TryReply(pkg.GetArray(), out rep)) { MwLog.Debug("chest reply packet ignored"); return; }
        var entry = Pending.Find(rep.Id);
        if (entry == null) return;
        var state = entry.State;
        // A reply counts only if it is for the current world and the same chest identity the
        // request was made to, and comes from the Server peer.
        if (ZNet.instance == null || state.WorldId != ZNet.instance.GetWorldUID() || c.m_nview == null || !c.m_nview.IsValid() ||
            state.ChestId != Identity(c.m_nview.GetZDO()) || sender != Server) return;
        // For a kind 0 reply with a positive amount, the item it carries must rebuild to the key
        // stored with the request, so a reply can't deliver a different item than was asked for.
        if (rep.Kind == 0 && rep.Amount > 0) {
            ItemDrop.ItemData replied = Unpack(rep.Data as byte[]);
            ChestRequest request;
            if (replied == null || !ChestShareRules.TryRequest(state.Wire, out request, true) ||
                RequestKey(replied, request) != state.ItemKey) {
                MwLog.Debug("chest reply item ignored");
                return;
            }
        }
        // Only the first final reply is recorded. Held pushes the next retry 0.2 s out without
        // delivering. Final stores the outcome and saves pending state.
        if (entry.Outcome == null) {
            ChestHeard heard = Pending.Hear(rep, state.PlayerId, Shown(c.m_nview.GetZDO()), Now);
            if (heard == ChestHeard.Held) {
                Pending.ExtendRetry(entry, Now + 0.2);
                return;
            }
            if (heard == ChestHeard.Final) {
                // A closed, late reply marks the source as gone, which makes Deliver skip owing an
                // acknowledgement.
                if (rep.Closed && entry.Outcome.Late) state.FromGone = true;
                SaveForLocalPlayer();
                MwLog.Debug("chest request received: " + rep.Kind);
            }
        }
        // Runs even when an outcome was already stored, so a repeated reply can finish a delivery
        // that stopped part way.
        Deliver(rep.Id);
    }

    /// <summary>
    /// Applies the stored outcome of entry id to the local player. The chest id, world, prompt flag
    /// and delivered count are read up front, and the steps after Pending.Deliver use these copies.
    /// seen is passed through to Acks.Owe.
    /// </summary>
    static void Deliver(long id, bool owe = true, bool seen = true) {
        Player p = Player.m_localPlayer;
        if (p == null || ZNet.instance == null) return;
        var entry = Pending.Find(id);
        // Entries that need reconciliation are delivered only on the server; clients leave them
        // pending.
        if (entry != null && entry.State.NeedsReconciliation && !ZNet.instance.IsServer()) return;
        var chestId = entry != null ? entry.State.ChestId : ZDOID.None;
        if (entry != null && entry.State.FromGone) owe = false;
        long worldId = entry != null ? entry.State.WorldId : 0;
        bool prompt = entry != null && ChestAckRules.Prompt(entry.State.Saved);
        ChestReply applied = null;
        int before = entry != null ? entry.State.Delivered : 0;
        // The callback refuses delivery to another player, another world or a dead player by
        // returning false. A thrown exception also returns false after a warning, so the entry
        // stays pending.
        if (Pending.Deliver(id, (item, outcome) => {
            applied = outcome;
            if (!ChestShareRules.CanDeliver(item.State.PlayerId, item.State.WorldId, p.GetPlayerID(),
                                            ZNet.instance.GetWorldUID(), !p.IsDead()))
                return false;
            try {
                bool done = ApplyOutcome(p, item, outcome);
                if (done && !ZNet.instance.IsServer() && !outcome.Closed &&
                    (item.Kind == ReqKind.Put || item.Kind == ReqKind.Take))
                    Receipts.Retain(Transfer(item));
                return done;
            } catch (Exception e) { MwLog.Warn("chest delivery failed, kept pending: " + e.GetType().Name); return false; }
        })) {
            // A prompt acknowledgement pulls the next ack time in to at most 0.2 s from now.
            if (owe && ChestAckRules.Owed(applied)) {
                Acks.Owe(chestId.UserID, chestId.ID, id, worldId, p.GetPlayerID(), prompt, seen);
                if (prompt) _nextAck = Math.Min(_nextAck, Now + 0.2);
            }
            // The bulk callback is cleared before it is called, so it fires once. It gets the
            // applied amount, or 0 when no outcome was captured or the reply was late.
            Action<int> bulkSettled = entry != null ? entry.State.BulkSettled : null;
            if (entry != null) entry.State.BulkSettled = null;
            if (bulkSettled != null) bulkSettled(applied == null || applied.Late ? 0 : applied.Amount);
            SavePending(p);
        }
        else if (entry != null && entry.State.Delivered != before) SavePending(p);
    }

    /// <summary>
    /// Places what an outcome grants or returns, and reports whether the entry is fully settled. On
    /// false the entry is tried again, and state.Delivered carries what already landed. Operation
    /// requests (nonzero OperationVersion) and older requests take separate paths.
    /// </summary>
    static bool ApplyOutcome(Player p, ChestPending<PendingState>.Entry entry, ChestReply outcome) {
        var state = entry.State;
        ChestRequest request;
        if (!ChestShareRules.TryRequest(state.Wire, out request, true)) return false;
        if (request.OperationVersion != 0) {
            // A late or zero-amount outcome reads as refused, an edit reads as updated, and
            // anything else shows the transferred amount.
            string message = outcome.Late || outcome.Amount == 0 ? Lang.T("inventory.chest_action_refused", "Chest action refused") :
                ChestOperationRules.Edit(entry.Kind) ? Lang.T("inventory.chest_updated", "Chest updated") :
                Lang.T("inventory.transferred", "Transferred: {0}", outcome.Amount);
            // Edit kinds move nothing into the bag and finish at once. A Sort reports its result
            // only when it changed something or was a merge.
            if (ChestOperationRules.Edit(entry.Kind)) {
                if (entry.Kind == ReqKind.Sort && !outcome.Closed && !outcome.Late &&
                    (outcome.Amount > 0 || request.Key == "merge"))
                    ReportStackResult(request.Key == "merge" ? "Fill stacks" : "Sort", state.Chest, true);
                if (ChestOperationRules.Announced(entry.Kind)) ChestPanel.Toast(message);
                return true;
            }
            // total is what should end up with the player: for a put, what comes back; for a take,
            // what was granted.
            int total = entry.Kind == ReqKind.Put ? ChestSettle.PutBack(entry.Amount, outcome) :
                                                    ChestSettle.TakeGrant(outcome);
            // Fit is not user work.
            bool automatic = entry.Kind == ReqKind.Take && ChestFitRules.Automatic(request.LockStamp);
            // Once nothing remains, a fit-driven take finishes silently and other kinds show the
            // toast.
            if (ChestOperationRules.Remaining(total, state.Delivered) == 0) {
                if (!automatic) ChestPanel.Toast(message);
                return true;
            }
            // A put rebuilds the item saved with the request, and a take uses the item in the
            // reply. Either one must match the stored key.
            ItemDrop.ItemData item = Unpack(entry.Kind == ReqKind.Put ? state.ItemWire : outcome.Data as byte[]);
            if (item == null || OperationKey(item) != state.ItemKey) return false;
            MarkTake(item, entry);
            // Fit-driven takes go to the ground at the player's feet. For example, total 30 with
            // 10 delivered drops 20, and the entry finishes only if all 20 landed.
            if (automatic) {
                int remaining = ChestOperationRules.Remaining(total, state.Delivered);
                if (remaining > 0) DropAtFeet(p, item, remaining, n => { state.Delivered += n; Dropped += n; });
                return ChestOperationRules.Remaining(total, state.Delivered) == 0;
            }
            // A take first runs PlaceKeyGrant, which adds what it placed to Delivered.
            // DeliverToBag handles the rest, counted as granted for a take and as returned for a
            // put. It waits for room when DropGuard is on or the bag has fewer place rows than
            // rows; otherwise overflow is dropped.
            var inv = p.GetInventory();
            bool grant = entry.Kind == ReqKind.Put;
            if (!grant) Slots.PlaceKeyGrant(inv, item,
                ChestOperationRules.Remaining(total, state.Delivered),
                n => { state.Delivered += n; Granted += n; });
            bool full = DropGuard.Enabled || InventoryActions.PlaceRows(inv) < Slots.Rows(inv);
            if (!DeliverToBag(p, state, item, total, !grant, full))
                return false;
            ChestPanel.Toast(message);
            return true;
        }
        // For requests without an operation version, left is what is still owed. Below zero leaves
        // the entry unsettled, and zero means done.
        bool take = entry.Kind == ReqKind.Take;
        int settled = take ? ChestSettle.TakeGrant(outcome) : ChestSettle.PutBack(entry.Amount, outcome);
        int left = ChestOperationRules.Remaining(settled, state.Delivered);
        if (left < 0) return false;
        if (left == 0) return true;
        ItemDrop.ItemData one = Unpack(take ? outcome.Data as byte[] : state.ItemWire);
        if (one == null || (take && RequestKey(one, request) != state.ItemKey)) return false;
        MarkTake(one, entry);
        var bag = p.GetInventory();
        if (take) {
            Slots.PlaceKeyGrant(bag, one, left, n => { state.Delivered += n; Granted += n; });
            left = ChestOperationRules.Remaining(settled, state.Delivered);
            if (left == 0) return true;
        }
        // A take aimed at a bag slot first fills that slot (fill-only), then sends the rest
        // through DeliverToBag, which waits for room instead of dropping.
        if (take && state.Target.x >= 0 && state.Target.y >= 0) {
            AddSafe(bag, one, left, state.Target.x, state.Target.y, true, true, false,
                landed => { state.Delivered += landed; Granted += landed; });
            return DeliverToBag(p, state, one, settled, take, true);
        }
        // HandAside returns how many units it took. The rest goes to the bag under the same room
        // rule as above, or else through Give, which may drop what doesn't fit.
        left -= HandAside(entry, one, left, take);
        if (left == 0) return true;
        if (DropGuard.Enabled || InventoryActions.PlaceRows(bag) < Slots.Rows(bag))
            return DeliverToBag(p, state, one, settled, take, true);
        Give(p, one, (take ? state.Target : Vector2i.zero), left, take, n => state.Delivered += n);
        return ChestOperationRules.Remaining(settled, state.Delivered) == 0;
    }

    /// <summary>
    /// Delivers what remains of total into any bag cell through ChestProgress.Deliver, which reads
    /// and raises state.Delivered. With waitForRoom, SafeRoom caps insertion and no dropper is
    /// given, so the excess waits. Without it, -1 replaces the room limit and overflow is dropped
    /// just above the player. Only Done counts as settled.
    /// </summary>
    static bool DeliverToBag(Player p, PendingState state, ItemDrop.ItemData item, int total,
                             bool grant, bool waitForRoom) {
        var bag = p.GetInventory();
        DeliveryResult r = ChestProgress.Deliver(total, () => state.Delivered,
            n => { state.Delivered += n; if (grant) Granted += n; else Returned += n; },
            waitForRoom ? SafeRoom(bag, item) : -1,
            delegate (int n, Action<int> landed) { AddSafe(bag, item, n, -1, -1, false, true, false, landed); },
            waitForRoom ? null : new Action<int, Action<int>>((n, landed) =>
                DropCounted(item, n, p.transform.position + Vector3.up, k => { state.Delivered += k; Dropped += k; })));
        // The bag-full toast is shown once per entry.
        if (r == DeliveryResult.Waiting && !state.WaitToasted) {
            state.WaitToasted = true;
            ChestPanel.Toast(Lang.T("inventory.bag_full_receive", "Bag full: free a bag slot to receive {0}", ChestOperationRules.Remaining(total, state.Delivered)));
        }
        return r == DeliveryResult.Done;
    }

    // How many of this the bag's still carrying, named or not, tolerant of clone detail.
    static int Units(global::Inventory inv, ItemDrop.ItemData item) {
        // Matching is by shared name alone, so every stack with that name counts, including stacks
        // that were in the bag before.
        int have = 0;
        foreach (var it in inv.GetAllItems()) if (it.m_shared.m_name == item.m_shared.m_name) have += it.m_stack;
        return have;
    }

    /// <summary>
    /// Coin drops above 999 are split into piles of at most 999, so 2500 drops as 999, 999 and 502.
    /// A pile is recorded if DropItem returned or the world's item count grew, so a pile spawned
    /// before an exception is still counted.
    /// </summary>
    static void DropCounted(ItemDrop.ItemData item, int amount, Vector3 at,
                            Action<int> record) {
        if (Slots.IsCoin(item) && amount > 999) {
            while (amount > 0) { int n = Math.Min(amount, 999); DropCounted(item, n, at, record); amount -= n; }
            return;
        }
        var drop = item.Clone();
        drop.m_stack = amount;
        int before = ItemDrop.s_instances.Count;
        bool spawned = false;
        try { ItemDrop.DropItem(drop, 0, at, Quaternion.identity); spawned = true; }
        finally { if (spawned || ItemDrop.s_instances.Count > before) record(amount); }
    }

    // Spilling a bulk fetch or refund at the player's feet, clone and clamp alike.
    static void DropAtFeet(Player p, ItemDrop.ItemData item, int amount, Action<int> record) {
        // Piles are capped at the vanilla maximum stack, at least 1. With a cap of 50, 120 drops
        // as 50, 50 and 20, one unit ahead of and above the player.
        int cap = Math.Max(1, BiggerStacks.VanillaMaximum(item));
        var at = p.transform.position + p.transform.forward + p.transform.up;
        while (amount > 0) {                            // count what LANDS, never what was asked
            int n = Math.Min(amount, cap);
            var drop = item.Clone();
            drop.m_stack = n;
            int before = ItemDrop.s_instances.Count;
            ItemDrop landed = null;
            try { landed = ItemDrop.DropItem(drop, 0, at, p.transform.rotation); }
            finally { if (landed != null || ItemDrop.s_instances.Count > before) record(n); }
            landed.OnPlayerDrop();
            amount -= n;
        }
    }

    /// <summary>
    /// Owner-side handler for a request packet. Operation requests need TrustedOperations() to
    /// return true. The version inside the packet must agree with the channel it came on, otherwise
    /// it is dropped. A Fault hook returning 2 vetoes the request.
    /// </summary>
    static void OnRequest(Container c, long sender, ZPackage pkg, bool operation = false) {
        if (!On()) return;
        try {
            if (operation && !TrustedOperations()) return;
            ChestRequest rq;
            if (pkg == null || pkg.Size() > 1048576 ||
                !ChestShareRules.TryRequest(pkg.GetArray(), out rq, false)) { MwLog.Debug("chest request packet ignored"); return; }
            if ((rq.OperationVersion != 0) != operation) return;
            if (Fault != null && Fault(rq) == 2) return;
            Serve(c, sender, rq);
        } catch (Exception e) { MwLog.Debug("chest request failed: " + e.GetType().Name); }
    }

    /// <summary>
    /// Works only for a remote view. It makes the next FitViewed check due at once and forgets
    /// which cells were already sent to the ground.
    /// </summary>
    internal static void Refit(Container c) {
        if (!IsRemoteView(c)) return;
        _fitChest = c; _fitAsked = false; _nextFit = 0; GroundAsked.Clear();
    }

    /// <summary>
    /// Fits the viewed chest to its requested size, checking at most once every 0.5 s. Items
    /// outside the wanted grid are handled by one Fit edit or taken out one by one. Tracking stops
    /// when no size is requested or nothing lies outside.
    /// </summary>
    static void FitViewed(Container c) {
        if (!ReferenceEquals(c, _fitChest) || Player.m_localPlayer == null || Now < _nextFit) return;
        _nextFit = Now + 0.5;
        ZDO zdo = c.m_nview.GetZDO();
        global::Inventory inv = c.m_inventory;
        if (inv == null || !ChestSize.Requested(zdo, c, out var want)) { _fitChest = null; return; }
        if (!ChestSize.Askable) return;
        if (c.m_loading || !LoadChecked(c)) return;
        ZDOID remoteChest = Identity(zdo);
        // Waits while a Fit request for this chest is still pending.
        if (Pending.Entries.Any(e => e.Kind == ReqKind.Fit && e.State.ChestId == remoteChest)) return;
        var items = inv.GetAllItems();
        // out2 holds the items outside the wanted width or height, in row-major order. held is the
        // free cells inside the wanted area: with want 5x3 and 12 items, 4 of them outside, held
        // is 15 - 8 = 7.
        var out2 = items.Where(i => i.m_gridPos.x >= want.x || i.m_gridPos.y >= want.y)
                        .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
        int held = want.x * want.y - (items.Count - out2.Count);
        ChestFitRules.Ask next = ChestFitRules.Next(inv.GetWidth(), inv.GetHeight(), want.x, want.y,
                                  out2.Count, held, _fitAsked);
        if (next == ChestFitRules.Ask.Stop) { if (out2.Count == 0) _fitChest = null; return; }
        var stamp = ChestFitRules.Stamp(want.x, want.y);
        if (next == ChestFitRules.Ask.Fit) {
            if (RequestEdit(c, ReqKind.Fit, "fit", true, stamp))
                _fitAsked = true;
            return;
        }
        // Each outside item is requested as a take to no slot, with the fit stamp, so ApplyOutcome
        // drops it at the player's feet. A cell is packed as y in the high and x in the low 32
        // bits, and is asked for only once until Refit clears the set.
        foreach (var it in out2) {
            long was = ((long)it.m_gridPos.y << 32) | (uint)it.m_gridPos.x;
            if (GroundAsked.Contains(was) || !InventoryActions.Movable(it, false)) continue;
            // The loop stops when a send isn't possible or returns 0; later items wait for the
            // next check.
            if (!ReadyOperation(c, true) || !MayRequest(c)) return;
            var rq = Operation(c, OperationKey(it), it.m_gridPos.x, it.m_gridPos.y, false, false);
            rq.LockStamp = stamp;
            if (Send(c, ReqKind.Take, it, it.m_stack, new Vector2i(-1, -1), rq) == 0) return;
            GroundAsked.Add(was);
            _fitAsked = false;
        }
    }

    /// <summary>
    /// Puts amount into the bag in up to three stages. First the target slot, for granted items
    /// only; then anywhere through AddItem; then any remainder is dropped in front of the player
    /// with a warning. Each stage reports landed units through one callback, which lowers left and
    /// counts them as granted or returned.
    /// </summary>
    static void Give(Player p, ItemDrop.ItemData item, Vector2i target, int amount, bool granted, Action<int> record) {
        global::Inventory inv = p.GetInventory();
        int left = amount;
        Action<int> landed = n => { left -= n; if (granted) Granted += n; else Returned += n; record(n); };
        if (target.x >= 0 && target.y >= 0 && granted) {
            ItemDrop.ItemData probe = item.Clone(); int want = left; probe.m_stack = want;
            // The target stage reads progress from the probe's own stack, and the AddItem stage
            // reads it from Units.
            ChestProgress.Run(want, () => probe.m_stack,
                () => Slots.InsertGranted(inv, probe, want, target.x, target.y), landed, true);
        }
        if (left > 0) {
            ItemDrop.ItemData rest = item.Clone(); int want = left; rest.m_stack = want;
            ChestProgress.Run(want, () => Units(inv, rest),
                () => inv.AddItem(rest), landed, false);
        }
        if (left > 0) {
            MwLog.Warn("inventory full, dropped " + left + " " + item.m_shared.m_name);
            DropCounted(item, left, p.transform.position + p.transform.forward * 0.8f + Vector3.up * 0.5f,
                n => { left -= n; Dropped += n; record(n); });
        }
    }

    /// <summary>
    /// If checking an entry throws and the entry is still pending, its next retry is pushed 5 s
    /// out.
    /// </summary>
    public static void Expire() {
        if (Pending.Count == 0) return;
        Player p = Player.m_localPlayer;
        foreach (var entry in Pending.Due(Now)) {
            try { ExpireOne(p, entry); }
            catch (Exception e) { MwLog.Warn("chest request check failed: " + e.GetType().Name);
                if (Pending.Find(entry.Id) != null) Pending.ExtendRetry(entry, Now + 5); }
        }
    }

    /// <summary>
    /// Entries of another player or world are skipped, and reconciliation entries are handled only
    /// on the server.
    /// </summary>
    static void ExpireOne(Player p, ChestPending<PendingState>.Entry entry) {
        if (p == null || ZNet.instance == null || entry.State.PlayerId != p.GetPlayerID() || entry.State.WorldId != ZNet.instance.GetWorldUID()) return;
        if (entry.State.NeedsReconciliation && !ZNet.instance.IsServer()) return;
        // The timeout is logged and counted once, after BackoffAt passes with no outcome.
        if (entry.Outcome == null && Now >= entry.BackoffAt && !entry.State.TimeoutLogged) {
            entry.State.TimeoutLogged = true;
            TimedOut++;
            MwLog.Debug("chest request pending: " + entry.Kind);
        }
        // The chest is looked up again when the cached one is missing. The cache is dropped if its
        // ZDO now has another identity, so nothing is read from or sent to the wrong chest.
        Container c = entry.State.Chest;
        if (c == null && ZNetScene.instance != null) c = entry.State.Chest = FindChest(entry.State.ChestId);
        ZDO zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
        if (zdo != null && Identity(zdo) != entry.State.ChestId) { c = entry.State.Chest = null; zdo = null; }
        if (zdo != null) RefreshOwner(entry, zdo.GetOwner());
        // While no outcome is known, the server is asked about this id on each pass. With the
        // chest visible and ServerIncomplete set, the retry count restarts at 0.
        if (entry.Outcome == null) AskServer(entry.State.ChestId, entry.State.Wire, entry.Id);
        if (entry.Outcome == null && zdo != null && entry.State.ServerIncomplete) {
            entry.State.RetryCount = 0;
            entry.State.ServerIncomplete = false;
        }
        // open makes the resolved save and log happen only on the pass that settles the entry.
        bool open = entry.Outcome == null;
        var result = Pending.Check(entry, entry.State.PlayerId,
            zdo != null ? Shown(zdo) : null, Now);
        if (open && result == ChestStep.Done) {
            SavePending(p);
            MwLog.Debug("chest request resolved: " + entry.Kind);
        }
        Deliver(entry.Id);
        // If the entry is still pending after delivery, the next check comes 5 s after Done or 0.2
        // s for Poll. For Wait it comes at the earlier of AskAt and 5 s.
        if (Pending.Find(entry.Id) == null) return;
        if (result == ChestStep.Done) { Pending.ExtendRetry(entry, Now + 5); return; }
        if (result == ChestStep.Poll) { Pending.ExtendRetry(entry, Now + 0.2); return; }
        if (result == ChestStep.Wait) {
            Pending.ExtendRetry(entry, Math.Min(entry.AskAt, Now + 5));
            return;
        }
        // Any other result resends the retry form of the request through the RPC that matches its
        // version, but only while the chest is visible.
        if (zdo != null) {
            byte[] wire = ChestShareRules.RetryWire(entry.State.Wire);
            ChestRequest currentRequest;
            if (ChestShareRules.TryRequest(wire, out currentRequest, false))
                c.m_nview.InvokeRPC(Server, currentRequest.OperationVersion == 0 ?
                                               ReqRpc : OperationRpc, new ZPackage(wire));
        }
        // RetryCount rises, up to 6, only once BackoffAt has passed. ChestRetryRules.Delay turns
        // the count and the prolonged flag into the wait before the next ask.
        bool prolonged = Now < entry.BackoffAt;
        double wait = ChestRetryRules.Delay(entry.State.RetryCount, prolonged);
        if (!prolonged && entry.State.RetryCount < 6) entry.State.RetryCount++;
        Pending.Asked(entry, Now + wait);
    }

    /// <summary>
    /// Counts the units the bag can take without dropping: the coin room, plus what PutAmount
    /// allows with an unlimited request in each cell from row 1 up to the place rows. Empty cells
    /// use the item's own max stack.
    /// </summary>
    static long SafeRoom(global::Inventory inv, ItemDrop.ItemData item) {
        int w = inv.GetWidth(), h = InventoryActions.PlaceRows(inv);
        long room = Slots.CoinRoom(inv, item, out _);
        for (int y = 1; y < h; y++) for (int x = 0; x < w; x++) {
            var slot = inv.GetItemAt(x, y);
            room += ChestOperationRules.PutAmount(int.MaxValue, slot?.m_stack ?? 0,
                slot?.m_shared.m_maxStackSize ?? item.m_shared.m_maxStackSize,
                slot != null, slot != null && InventoryActions.Compatible(item, slot),
                slot != null && !InventoryActions.Movable(slot, true), false);
        }
        return room;
    }

    /// <summary>
    /// True only while AddSafe is inside an insert call; _safeInsertion then holds that insert's
    /// inventory, item and flags.
    /// </summary>
    internal static bool InsertingSafely { get { return _safeInsertion != null; } }

    // x/y < 0: anywhere in the bag.
    internal static int AddSafe(global::Inventory inv, ItemDrop.ItemData item, int amount, int x, int y, bool fillOnly, bool player, bool similarOnly = false, Action<int> record = null) {
        // A target with x, y >= 0 limits the scan to one cell. Otherwise cells go row by row up to
        // the place rows, starting at row 1 for a player's bag and row 0 otherwise. For a player's
        // bag, the coin cell goes first.
        bool bounded = x >= 0 && y >= 0;
        var cells = new List<Vector2i>();
        // Coin airlock first, matching CoinRoom's view of the self bag.
        if (!bounded && player) {
            Vector2i cell;
            if (Slots.CoinRoom(inv, item, out cell) > 0) cells.Add(cell);
        }
        int rows = InventoryActions.PlaceRows(inv);
        // Cells beyond the width or blocked by BarHold are skipped. A target below the place rows
        // is accepted only for a fill-only restock of a restockable stack.
        for (int cy = bounded ? y : (player ? 1 : 0); cy < (bounded ? y + 1 : rows); cy++)
            for (int cx = bounded ? x : 0; cx < (bounded ? x + 1 : inv.GetWidth()); cx++) {
                if (cx >= inv.GetWidth() || BarHold.Blocked(inv, cx, cy)) continue;
                if (cy < rows || (player && fillOnly && Slots.Restockable(inv.GetItemAt(cx, cy))))
                    cells.Add(new Vector2i(cx, cy));
            }
        int placed = 0;
        // PutAmount sizes each cell. The coin gather cell counts as compatible, and coin or
        // restockable occupants aren't treated as immovable.
        try { return ChestProgress.Place(cells, amount, (cell, want) => {
            var occupied = inv.GetItemAt(cell.x, cell.y);
            bool coin = player && Slots.CoinRoom(inv, item, out var gather) > 0 && cell == gather;
            bool stock = player && fillOnly && Slots.Restockable(occupied);
            return ChestOperationRules.PutAmount(want, occupied != null ? occupied.m_stack : 0,
                Slots.CoinMaximum(inv, item, cell.x, cell.y), occupied != null,
                occupied != null && (coin || InventoryActions.Compatible(item, occupied)),
                occupied != null && !coin && !stock && !InventoryActions.Movable(occupied, player), fillOnly);
        }, (cell, n) => { var probe = item.Clone(); probe.m_stack = n; return probe; },
        (cell, probe, n) => { var saved = _safeInsertion; _safeInsertion = new SafeInsertion { Inventory = inv, Item = probe, FillOnly = fillOnly, Player = player, SimilarOnly = similarOnly };
            try {
                var occupied = inv.GetItemAt(cell.x, cell.y);
                if (player && fillOnly && Slots.Restockable(occupied)) {
                    if (InventoryActions.FillStack(inv, probe, occupied, n) > 0) inv.Changed(false, false);
                } else inv.AddItem(probe, n, cell.x, cell.y, false);
            }
            finally { _safeInsertion = saved; }
            if (AfterMove != null) AfterMove(); }, probe => probe.m_stack,
        n => { placed += n; if (record != null) record(n); }); } finally { if (placed > 0) inv.Changed(false, false); }
    }

    // ---------------------------------------------------------------- owner side

    static ChestOwner OwnerOf(Container c) {
        // Creates one ChestOwner per container on first use, with MaxPerSender 96, MaxEntries 192
        // and MaxBytes 262144.
        ChestOwner owner;
        if (!Owners.TryGetValue(c, out owner)) {
            owner = new ChestOwner(int.MaxValue) { MaxPerSender = 96, MaxEntries = 192, MaxBytes = 262144 };
            Owners[c] = owner;
        }
        return owner;
    }

    static List<ChestReply> ReadApplied(ZDO zdo) {
        bool ok;
        return ReadApplied(zdo, out ok);
    }

    /// <summary>
    /// Before BlindUntil the ledger reads as empty, so nothing on the chest counts as applied.
    /// </summary>
    static List<ChestReply> Shown(ZDO zdo) =>
        Now < BlindUntil ? new List<ChestReply>() : ReadApplied(zdo);

    static List<ChestReply> ReadApplied(ZDO zdo, out bool ok) => ReadLedger(zdo, out ok).Applied;

    static bool SplitSavedLedger(ZDO zdo, out byte[] ledger) {
        byte[] items;
        return ChestPublicationRules.Split(ContainerWorldProjection.SavedTrailer(zdo), out items, out ledger);
    }

    /// <summary>
    /// Reads the ledger from one of three places, in order: joined to the stored items, kept apart
    /// under AppliedHash when the fence value calls for it, or the saved trailer. A chest flagged
    /// uncertain isn't read at all. Any failure gives a new empty ledger and ok false.
    /// </summary>
    static ChestLedger ReadLedger(ZDO zdo, out bool ok) {
        ChestLedger ledger = null;
        ok = false;
        if (!zdo.GetBool(UncertainHash, false)) {
            byte[] items, bytes;
            if (ChestPublicationRules.Split(StoredItems(zdo), out items, out bytes))
                ok = bytes != null && ChestLedgerRules.TryRead(bytes, out ledger);
            else if (ChestAuthorityRules.ReadsLedgerApart(zdo.GetInt(FenceHash, 0))) {
                byte[] apart = zdo.GetByteArray(AppliedHash, null);
                // An empty array is read as no data.
                ok = ChestLedgerRules.TryRead(apart == null || apart.Length == 0 ? null : apart, out ledger);
            }
            else if (SplitSavedLedger(zdo, out bytes))
                ok = bytes != null && ChestLedgerRules.TryRead(bytes, out ledger);
        }
        if (!ok) {
            ledger = new ChestLedger();
            MwLog.Debug("chest ledger ignored");
        }
        return ledger;
    }

    static byte[] LedgerBytes(ChestOwner owner) =>
        ChestLedgerRules.Write(owner.AppliedLedger(int.MaxValue), owner.SpentLedger(Now), owner.Stamp);

    /// <summary>
    /// Rewrites the stored items with the current ledger joined on and the item part unchanged. An
    /// Uncertain result is held through HoldUncertain. Any result other than Committed throws
    /// before TrackRetire.
    /// </summary>
    static void WriteApplied(ZDO zdo, ChestOwner owner) {
        byte[] stored = StoredItems(zdo);
        byte[] items, old;
        ChestPublicationRules.Split(stored, out items, out old);
        byte[] joined = ChestPublicationRules.Join(items, LedgerBytes(owner));
        ChestPublication result = ChestPublicationRules.Publish(stored, joined,
            bytes => Own.Items(zdo, bytes), () => StoredItems(zdo));
        if (result == ChestPublication.Uncertain) HoldUncertain(zdo);
        if (result != ChestPublication.Committed) throw new ChestPublicationUncertain();
        TrackRetire(zdo, owner.AppliedLedger(int.MaxValue), true);
    }

    /// <summary>
    /// Returns how many entries an acknowledgement settled, or 0 on any rejection or failure. The
    /// chest id (long, then uint) and the id list are read in that order, and the id must name this
    /// chest. The owner is rebuilt from the stored ledger before pruning. The ledger is rewritten
    /// only when something was pruned.
    /// </summary>
    internal static int OnAck(Container c, long sender, ZPackage pkg) {
        if (!On()) return 0;
        try {
            if (!Sequencer(c) || Destroying.Contains(c) || pkg == null) return 0;
            ZDO zdo = c.m_nview.GetZDO();
            var id = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
            if (id != Identity(zdo)) return 0;
            List<long> ids;
            if (!ChestAckRules.TryDecode(pkg.ReadByteArray(), out ids)) return 0;
            var who = Sender(sender);
            if (who == null) return 0;
            bool ok;
            ChestLedger ledger = ReadLedger(zdo, out ok);
            if (!ok) return 0;
            ChestOwner owner = OwnerOf(c);
            owner.Reset(ledger, Now);
            int settled = owner.Prune(who.PlayerId, ids, Now);
            if (settled > 0) WriteApplied(zdo, owner);
            return settled;
        }
        catch (Exception e) { MwLog.Debug("chest ack failed: " + e.GetType().Name); return 0; }
    }
}
}

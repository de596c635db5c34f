/*
 * Reconciles chest-transfer and pickup receipts against the world save, as part of the ChestShare
 * inventory code. On load, RegisterWorldReceipts gives WorldSaveReceipts a reader: it turns each
 * eligible chest's stored ledger into deliveries, records them in LoadedReceipts, and shares the
 * retired store with the Preparing and Committed hooks. A client calls QueryWorldReceipts to ask
 * about its kept receipts, pending transfers and pickups. The answers come back through
 * ReconcileLoaded and PickedUpLoaded, which decode them into ReceiptState values. Reconciled and
 * ReconciledPickups then act on those states by confirming, compensating or releasing, and every
 * path that settles a receipt ends in SavePending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using UnityEngine;
using static CyriBex.Core.GraveCommitRules;

namespace CyriBex.Inventory;

public static partial class ChestShare
{
        private static void CommittedRetired(IEnumerable<GraveCommitRules.Delivery> deliveries)
        {
            // Runs only on the server. Deliveries are filtered to owner 0 and to this world's save
            // source, so receipts bound to a player or to another world never reach the retired
            // store.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var source = SaveSource(ZNet.instance.GetWorldUID());
            // Only this world's deliveries
            foreach (var delivery in deliveries
                .Where(d => d.Owner == 0 && d.Source == source && d.Tokens is not null))
                foreach (var token in delivery.Tokens)
                {
                    // NumberStyles.None rejects signs, whitespace and separators. A token that
                    // does not parse as a uint is skipped silently and is not treated as an error.
                    if (uint.TryParse(token, System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out var object_))
                        RetiredStore().Commit(object_);
                }
        }

        private static string ReceiptIdentity(SavedTransfer r)
        {
            // Combines the per-player source with the receipt Id, so two receipts with the same Id
            // on different chests or for different players never collide in ReconcileReceipts or
            // ReconcileAnswered.
            return ChestReceiptRules.Source(r.WorldId, r.ChestUser, r.ChestObject, r.PlayerId) + ":" + r.Id.ToString();
        }

        private static void RegisterWorldReceipts()
        {
            WorldSaveReceipts.Register(new WorldSaveReceipts.Reader
            {
                Prefix = "inventory:chest:",
                Eligible = zdo => zdo.GetLong(IdentityUserHash) != 0,
                Saved = SavedReceipts,
                Loaded = zdo =>
                {
                    // fileFound tells whether the chest's ledger could be read. It decides both
                    // what TrackRetire is given and whether the chest reports deliveries at all.
                    var stored = ReadLedger(zdo, out var fileFound);
                    var liveChestId = Identity(zdo);
                    var world = ZNet.instance.GetWorldUID();
                    TrackRetire(zdo, fileFound ? stored.Applied : null, fileFound);
                    // An unreadable ledger is recorded under the chest-level source, which uses
                    // player 0, and yields no deliveries instead of failing the whole load.
                    if (!fileFound)
                    {
                        LoadedReceipts.Unreadable(ChestReceiptRules.Source(world, liveChestId.UserID,
                            liveChestId.ID, 0));
                        return Array.Empty<GraveCommitRules.Delivery>();
                    }
                    LoadedReceipts.Chest(ChestReceiptRules.Source(world, liveChestId.UserID,
                        liveChestId.ID, 0));
                    var deliveries = ChestReceiptRules.Deliveries(world, liveChestId.UserID,
                        liveChestId.ID, stored);
                    // The array is built once so that the same deliveries are both recorded in
                    // LoadedReceipts and returned, without enumerating the rules' sequence twice.
                    var deliveryList = deliveries.ToArray();
                    foreach (var d in deliveryList)
                        LoadedReceipts.Source(d.Source, d.Tokens);
                    return deliveryList;
                },
                Confirm = ConfirmReceipts,
                BeginLoaded = () =>
                {
                    // Load state is reset before any chest is read: the reconciliation cache is
                    // cleared and _retired is dropped.
                    LoadedReceipts.Begin();
                    Reconciliation.Clear();
                    _retired = null;
                },
                EndLoaded = () =>
                {
                    LoadedReceipts.End();
                    // Called only for its effect, with the result discarded. It runs once all
                    // chests have been loaded, after BeginLoaded set _retired to null.
                    RetiredStore();
                },
                Preparing = PrepareRetired,
                Committed = CommittedRetired,
                Reconcile = ReconcileLoaded,
                Reconciled = Reconciled,
            });
            // Reset hook registered under this name. It empties every receipt collection, restarts
            // LoadedReceipts and drops the retired store.
            Ledger.Add("inventory transfer receipts", () =>
            {
                Receipts.Clear();
                ReconcileReceipts.Clear();
                ReconcileAnswered.Clear();
                Pickups.Clear();
                ReconcilePickups.Clear();
                LoadedReceipts.Begin();
                _retired = null;
            });
        }

        // Pure decode for one source's tokens plus their observed epochs; null = unreadable.
        private static ReceiptState[] ReconcileLoaded(long owner, string source, string[] tokens, long[] epochs)
        {
            // Returning null reports the whole batch as unreadable, not individual tokens.
            if (ZNet.instance == null) return null;
            // Pickup questions are answered separately from chest content
            if (ChestDropRules.TryQuestion(source, out var pickupChestKey))
                return PickedUpLoaded(owner, pickupChestKey, tokens);
            var world = ZNet.instance.GetWorldUID();
            // The source must decode for this world and this owner. A source naming another world
            // or player is unreadable here.
            if (!ChestReceiptRules.TrySource(source, world, owner, out var user, out var object_))
                return null;
            // Each token must be a positive long and must equal exactly what Token produces for
            // that number. Any other spelling of the same value makes the whole batch unreadable.
            foreach (var token in tokens)
                if (!long.TryParse(token, out var seq) || seq <= 0 || ChestReceiptRules.Token(seq) != token)
                    return null;
            var states = LoadedReceipts.Query(
                ChestReceiptRules.Source(world, user, object_, 0), source, tokens);
            var stored = FindStoredChest(new ZDOID(user, object_));
            var hasCopy = false;
            // hasCopy stays false when the chest is absent. When the chest is present, it reports
            // whether its stored ledger could be read.
            var stored0 = stored == null ? null : ReadLedger(stored, out hasCopy);
            var lost = stored == null ? 0 : stored.GetLong(LostEpochHash);
            for (var i = 0; i < states.Length; i++)
            {
                // Epochs line up with tokens by index. A null or shorter epochs array gives epoch
                // 0 for the missing positions.
                var epoch = epochs != null && i < epochs.Length ? epochs[i] : 0;
                // The retired store is consulted only when the chest is no longer stored. The
                // token is parsed again here; it was already validated above.
                ReceiptState retired = stored != null
                    ? default
                    : RetiredStore().Query(user, object_, owner,
                        long.Parse(tokens[i], System.Globalization.CultureInfo.InvariantCulture), epoch);
                // The boolean argument is true only if the chest's applied ledger holds a record
                // from this owner whose Id produces this exact token.
                states[i] = Reconciliation.Reconcile(
                    source, tokens[i], states[i], stored is not null, hasCopy,
                    stored0 is { } st && st.Applied.Any(r => r.Sender == owner && ChestReceiptRules.Token(r.Id) == tokens[i]),
                    retired, lost, epoch);
            }
            return states;
        }

        // The receipts' reconciled-event half: settle pending chest transfers and act on the
        // reconciled states.
        private static void Reconciled(long world, long owner, string source, string[] tokens, ReceiptState[] states)
        {
            var player = Player.m_localPlayer;
            // Acts only for the local player, and only when the event's world and owner pass
            // GraveCommitRules.Accept.
            if (player == null || ZNet.instance == null || !GraveCommitRules.Accept(
                    ZNet.instance.GetWorldUID(), world, player.GetPlayerID(), owner, true)) return;
            if (ChestDropRules.TryQuestion(source, out var chestKeyStr))
            {
                ReconciledPickups(player, world, owner, chestKeyStr, tokens, states);
                return;
            }
            for (var i = 0; i < tokens.Length; i++)
            {
                // The receipt and the pending entry are looked up independently, so both, either
                // or neither may exist for a token.
                var receipt = Receipts.Items.FirstOrDefault(r =>
                    r.WorldId == world && r.PlayerId == owner &&
                    ChestReceiptRules.Source(world, r.ChestUser, r.ChestObject, owner) == source &&
                    ChestReceiptRules.Token(r.Id) == tokens[i]);
                var entry = Pending.Entries.FirstOrDefault(e =>
                    e.State.WorldId == world && e.State.PlayerId == owner && e.State.NeedsReconciliation &&
                    ChestReceiptRules.Source(world, e.State.ChestId.UserID, e.State.ChestId.ID, owner) == source &&
                    ChestReceiptRules.Token(e.Id) == tokens[i]);
                // A saved receipt is handled only while its identity is still in
                // ReconcileReceipts. Marking it answered lets ReconciledPickups see that this
                // chest's question was settled.
                if (receipt is not null && ReconcileReceipts.Contains(ReceiptIdentity(receipt)))
                {
                    ReconcileAnswered.Add(ReceiptIdentity(receipt));
                    if (states[i] == ReceiptState.FinalizedApplied)
                        ConfirmReceipts(world, owner, source, new[] { tokens[i] });
                    else if (CompensateOffset(player, receipt, ChestCompensationRules.Effective(states[i], receipt.Proof)))
                    {
                        // Setting entry to null stops the pending block below from compensating
                        // the same transfer a second time.
                        if (entry is not null) { Pending.Complete(entry.Id); entry = null; }
                        ResolveReceipt(player, receipt);
                    }
                }
                // Pending transfers are marked answered whatever their state, even when the step
                // is None.
                if (entry is not null)
                {
                    var record = Transfer(entry);
                    ReconcileAnswered.Add(ReceiptIdentity(record));
                    var effective = ChestCompensationRules.Effective(states[i], record.Proof);
                    var step = ChestCompensationRules.Restored(effective);
                    if (step != ChestCompensationRules.RestoredStep.None)
                    {
                        // Release only clears the reconciliation flag. The entry stays in Pending
                        // and nothing is compensated.
                        if (step == ChestCompensationRules.RestoredStep.Release)
                            entry.State.NeedsReconciliation = false;
                        else
                        {
                            // A missing outcome is filled in with a Late reply before
                            // compensating. An existing outcome is kept.
                            if (record.Outcome is null)
                            {
                                record.Outcome = ReplyWire(new ChestReply
                                {
                                    Id = entry.Id, Kind = entry.Kind, Late = true,
                                }).GetArray();
                            }
                            // The entry is completed and the receipt resolved only if compensation
                            // succeeds. On failure the entry keeps NeedsReconciliation and is
                            // asked about again later.
                            if (Compensate(player, record, effective, null))
                            {
                                Pending.Complete(entry.Id);
                                ResolveReceipt(player, record);
                            }
                        }
                    }
                }
            }
        }

        // Release a closed receipt's owed acknowledgement once the world save has settled it;
        // confirmed receipts (FinalizedApplied) come through ConfirmReceipts instead.
        private static void ResolveReceipt(Player player, SavedTransfer receipt)
        {
            // The order matters: the acknowledgement is owed and tied to the next save before the
            // receipt is confirmed closed, and SavePending persists all of it.
            ReconcileReceipts.Remove(ReceiptIdentity(receipt));
            Acks.Owe(receipt.ChestUser, receipt.ChestObject, receipt.Id, receipt.WorldId,
                receipt.PlayerId, false, false);
            Acks.WaitForSave(receipt.WorldId, receipt.PlayerId,
                receipt.ChestUser, receipt.ChestObject, receipt.Id);
            Receipts.Confirm(receipt.WorldId, receipt.PlayerId,
                ChestReceiptRules.Source(receipt.WorldId, receipt.ChestUser, receipt.ChestObject, receipt.PlayerId),
                new[] { ChestReceiptRules.Token(receipt.Id) });
            SavePending(player);
        }

        // Pickup questions: a stored chest answers directly, an absent one is looked up in the
        // retired store.
        private static ReceiptState[] PickedUpLoaded(long owner, string source, string[] tokens)
        {
            // Called only from ReconcileLoaded, after that method has checked ZNet.instance for
            // null.
            if (!ChestReceiptRules.TrySource(source, ZNet.instance.GetWorldUID(), owner, out var user, out var object_))
                return null;
            var stored = FindStoredChest(new ZDOID(user, object_));
            var states = new ReceiptState[tokens.Length];
            for (var i = 0; i < tokens.Length; i++)
            {
                // A chest token asks whether the chest itself is gone. Any other token must decode
                // as a drop made by a sender.
                if (ChestDropRules.IsChestToken(tokens[i]))
                    states[i] = ChestReconciliationRules.PickedUp(stored is not null,
                        stored is not null ? default : RetiredStore().Gone(user, object_));
                else
                {
                    // A single undecodable drop token makes the whole batch unreadable, as in
                    // ReconcileLoaded.
                    if (!ChestDropRules.TryToken(tokens[i], out var dropSender, out var drop)) return null;
                    states[i] = ChestReconciliationRules.PickedUp(stored is not null,
                        stored is not null ? default : RetiredStore().Query(user, object_, dropSender, drop, 0));
                }
            }
            return states;
        }

        private static void ReconciledPickups(Player player, long world, long owner, string source, string[] tokens, ReceiptState[] states)
        {
            for (var i = 0; i < tokens.Length; i++)
            {
                // Only records still in ReconcilePickups are matched. The matches are copied into
                // a list first because the loop body passes Pickups to Compensate and confirms
                // into it.
                foreach (var record in Pickups.Items.Where(r =>
                             r.WorldId == world && r.PlayerId == owner && ReconcilePickups.Contains(r.Id) &&
                             ChestReceiptRules.Source(world, r.ChestUser, r.ChestObject, owner) == source &&
                             ChestDropRules.Token(r.DropSender, r.DropPut) == tokens[i]).ToList())
                {
                    var effective = ChestCompensationRules.Effective(states[i], record.Proof);
                    var step = ChestCompensationRules.Restored(effective);
                    if (step != ChestCompensationRules.RestoredStep.None)
                    {
                        if (step == ChestCompensationRules.RestoredStep.Undo)
                        {
                            // The pickup's drop is undone only while no chest receipt or pending
                            // transfer toward the same chest is still unanswered
                            if (!ChestDropRules.MayUndo(
                                    Receipts.Items.Any(r => r.WorldId == world && r.PlayerId == owner &&
                                        r.Kind == 1 && r.ChestUser == record.ChestUser &&
                                        r.ChestObject == record.ChestObject &&
                                        ReconcileReceipts.Contains(ReceiptIdentity(r)) &&
                                        !ReconcileAnswered.Contains(ReceiptIdentity(r))) ||
                                    Pending.Entries.Any(e => e.State.NeedsReconciliation && e.Kind == ReqKind.Put &&
                                        e.State.WorldId == world && e.State.PlayerId == owner &&
                                        e.State.ChestId.UserID == record.ChestUser &&
                                        e.State.ChestId.ID == record.ChestObject &&
                                        !ReconcileAnswered.Contains(ReceiptIdentity(Transfer(e))))))
                                continue;
                            // If compensation fails, the pickup is not confirmed and stays in
                            // ReconcilePickups.
                            if (!Compensate(player, record, effective, Pickups))
                                continue;
                        }
                        // Every step other than None ends here once it gets past the checks above.
                        // The confirm token is built from the record Id, not from the drop token
                        // that was matched.
                        Pickups.Confirm(world, owner, source, new[] { ChestReceiptRules.Token(record.Id) });
                        ReconcilePickups.Remove(record.Id);
                        SavePending(player);
                    }
                }
            }
        }

        // The saved chest's receipts, read from its stored identity, items and applied ledger
        private static IEnumerable<GraveCommitRules.Delivery> SavedReceipts(
            IReadOnlyList<KeyValuePair<int, int>> ints,
            IReadOnlyList<KeyValuePair<int, long>> longs,
            IReadOnlyList<KeyValuePair<int, byte[]>> bytes)
        {
            // A missing key gives FirstOrDefault's default pair, so user 0, object 0 and null byte
            // arrays stand in for absent entries, exactly as for a null list.
            var user = longs is null ? 0L : longs.FirstOrDefault(p => p.Key == IdentityUserHash).Value;
            var object_ = (uint)(ints is null ? 0 : ints.FirstOrDefault(p => p.Key == IdentityObjectHash).Value);
            var fileBytes = bytes is null ? null : bytes.FirstOrDefault(p => p.Key == ZDOVars.s_items).Value;
            var appliedBytes = bytes is null ? null : bytes.FirstOrDefault(p => p.Key == AppliedHash).Value;
            return ChestReceiptRules.Snapshot(ZNet.instance.GetWorldUID(), user, object_, fileBytes,
                appliedBytes);
        }

        // Receipts the world save confirmed as durable: release their owed acknowledgements and
        // close them in one save. Only deliveries for THIS world/owner.
        private static void ConfirmReceipts(long world, long owner, string source, string[] tokens)
        {
            var player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !GraveCommitRules.Accept(
                    ZNet.instance.GetWorldUID(), world, player.GetPlayerID(), owner, true)) return;
            if (tokens is null) return;
            // Ordinal matching means tokens must equal exactly what ChestReceiptRules.Token
            // produces.
            var confirmed = new HashSet<string>(tokens, StringComparer.Ordinal);
            foreach (var receipt in Receipts.Items.Where(r =>
                         r.WorldId == world && r.PlayerId == owner &&
                         ChestReceiptRules.Source(world, r.ChestUser, r.ChestObject, owner) == source &&
                         confirmed.Contains(ChestReceiptRules.Token(r.Id))))
            {
                Acks.Owe(receipt.ChestUser, receipt.ChestObject, receipt.Id, world, owner, false, false);
                Acks.WaitForSave(world, owner, receipt.ChestUser, receipt.ChestObject, receipt.Id);
                ReconcileReceipts.Remove(ReceiptIdentity(receipt));
            }
            // Saves only when at least one receipt was actually confirmed, so a repeated or empty
            // confirmation writes nothing.
            if (Receipts.Confirm(world, owner, source, tokens) > 0) SavePending(player);
        }

        private static void QueryWorldReceipts(Player player)
        {
            // Runs only on a connected client. A server returns at once.
            if (player == null || ZNet.instance == null || ZNet.instance.IsServer()) return;
            var world = ZNet.instance.GetWorldUID();
            // Pending transfers still awaiting reconciliation are converted to SavedTransfer
            // records and asked about together with the kept receipts.
            IEnumerable<SavedTransfer> kept = Receipts.Items.Where(r => r.WorldId == world && r.PlayerId == player.GetPlayerID())
                .Concat(Pending.Entries.Where(e => e.State.NeedsReconciliation &&
                    e.State.WorldId == world && e.State.PlayerId == player.GetPlayerID())
                    .Select(Transfer));
            foreach (var receipt in kept.GroupBy(r => ChestReceiptRules.Source(world, r.ChestUser, r.ChestObject, player.GetPlayerID())))
            {
                // Within a source, only the highest Id per chest object is sent. For example,
                // receipts with Ids 3 and 5 for one chest yield only the token of 5, along with
                // its epoch.
                var winners = receipt.GroupBy(r => r.ChestObject)
                    .Select(g => g.OrderByDescending(r => r.Id).First()).ToArray();
                WorldSaveReceipts.ReconcileLoaded(player.GetPlayerID(), receipt.Key,
                    winners.Select(r => ChestReceiptRules.Token(r.Id)).ToArray(),
                    winners.Select(ChestEscrowRules.Epoch).ToArray());
            }
            // Pickup tokens ride the same event under a question name
            foreach (var pickup in Pickups.Items.Where(r => r.WorldId == world && r.PlayerId == player.GetPlayerID())
                         .GroupBy(r => ChestReceiptRules.Source(world, r.ChestUser, r.ChestObject, player.GetPlayerID())))
                WorldSaveReceipts.ReconcileLoaded(player.GetPlayerID(), ChestDropRules.Question(pickup.Key),
                    pickup.Select(r => ChestDropRules.Token(r.DropSender, r.DropPut)).Distinct().ToArray(), null);
            // Outstanding queries that Receipts reports for this world and player are forwarded as
            // they are.
            foreach (var q in Receipts.Queries(world, player.GetPlayerID()))
                WorldSaveReceipts.Query(q.Owner, q.Source, q.Tokens);
        }
}

/*
 * Reconciles chest-transfer records restored after a load against what the stored chests hold.
 * While the world loads, each chest ledger that is read feeds LoadedReceipts, a snapshot kept in
 * LoadedChestLedgers and a retired-chest store. That store is prepared and committed with the
 * world save. Questions about transfers are answered by ReconcileLoaded and ReconcileChest from
 * the loaded receipts, the live ledger or the retired store. Reconciled turns those answers into
 * confirmations, releases and compensations, saving a recovery batch before it changes the
 * inventory. Pending, Receipts, Pickups, Kept, ReconcileReceipts and ReconcileAnswers are shared
 * state, and the registered Ledger reset clears them.
 */
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory {
public static partial class ChestShare {
    /// <summary>
    /// Selects this owner's pending entries for the world, either all of them or those from other
    /// generations. It closes the matching receipts and pickups, drops the Kept records that
    /// ChestEscrowRules.BeforeRestore selects, then completes each entry and forgets its
    /// reconciliation and acknowledgement state.
    /// </summary>
    static void CloseBeforeRestore(long world, long owner, long generation, bool all) {
      // ToArray fixes the selection before the loop below completes entries from Pending.
      var restored = Pending.Entries.Where(e =>
        e.State.WorldId == world && e.State.PlayerId == owner &&
        (all || e.State.Generation != generation)).ToArray();
      var closedReceipts = Receipts.CloseBeforeRestore(world, owner, generation, all);
      var closedPickups = Pickups.CloseBeforeRestore(world, owner, generation, all);
      Kept.RemoveAll(r => ChestEscrowRules.BeforeRestore(r, world, owner, generation, all));
      foreach (var p in restored) {
        Pending.Complete(p.Id);
        ForgetReconciliation(Transfer(p));
      }
      foreach (var record in closedReceipts) ForgetReconciliation(record);
      foreach (var record in closedPickups) ReconcilePickups.Remove(record.Id);
    }

    /// <summary>
    /// A null list yields nothing. Null replies and replies with sender 0 are skipped, and each
    /// remaining reply becomes a (sender, reply id) pair.
    /// </summary>
    static IEnumerable<KeyValuePair<long, long>> RetireTokens(IEnumerable<ChestReply> applied) =>
      (applied ?? Enumerable.Empty<ChestReply>()).Where(r => r != null && r.Sender != 0)
        .Select(r => new KeyValuePair<long, long>(r.Sender, r.Id));

    /// <summary>
    /// Runs only on the server and only for chests with a real identity.
    /// </summary>
    static void TrackRetire(ZDO zdo, IEnumerable<ChestReply> applied, bool readable) {
      if (zdo == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
      var id = Identity(zdo);
      if (id.IsNone()) return;
      // Every reply must have a nonzero sender for the record to count as safe. For example,
      // senders {5, 0} give false, and the sender-0 reply is also left out of the tokens. A null
      // list counts as safe only when readable, but Loaded passes null only for unreadable
      // ledgers.
      bool safe = readable && (applied == null || applied.All(r => r != null && r.Sender != 0));
      RetiredStore().Track(id.UserID, id.ID, RetireTokens(applied), safe, zdo.GetLong(LostEpochHash, 0));
    }

    /// <summary>
    /// Records a lost chest under its identity with its lost epoch. Like the other retire notes, it
    /// does nothing off the server.
    /// </summary>
    static void NoteLost(ZDO zdo) {
      if (zdo == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
      var id = Identity(zdo);
      if (id.IsNone()) return;
      RetiredStore().Lost(id.UserID, id.ID, zdo.GetLong(LostEpochHash, 0));
    }

    /// <summary>
    /// Works like TrackRetire but reports a destroyed chest, and here a null applied list makes the
    /// record not safe.
    /// </summary>
    static void NoteRetired(ZDO zdo, List<ChestReply> applied, bool readable) {
      if (zdo == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
      var id = Identity(zdo);
      if (id.IsNone()) return;
      RetiredStore().Destroyed(id.UserID, id.ID, RetireTokens(applied),
        readable && applied != null && applied.All(r => r != null && r.Sender != 0),
        zdo.GetLong(LostEpochHash, 0));
    }

    /// <summary>
    /// Asks the retired store to prepare the given attempt, using "still found in storage" as its
    /// existence test, and writes the result. It returns one world-level delivery (owner 0) whose
    /// only token is the attempt number in invariant form, which CommittedRetired parses back. Off
    /// the server it returns null.
    /// </summary>
    static IEnumerable<GraveCommitRules.Delivery> PrepareRetired(uint attempt) {
      if (ZNet.instance == null || !ZNet.instance.IsServer()) return null;
      long world = ZNet.instance.GetWorldUID();
      WriteRetired(world, RetiredStore().Prepare(attempt,
        (user, chest) => FindStoredChest(new ZDOID(user, chest)) != null));
      return new[] { new GraveCommitRules.Delivery { Owner = 0, Source = SaveSource(world),
        Tokens = new[] { attempt.ToString(System.Globalization.CultureInfo.InvariantCulture) } } };
    }

    static void CommittedRetired(IEnumerable<GraveCommitRules.Delivery> deliveries) {
      if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
      long world = ZNet.instance.GetWorldUID();
      string source = SaveSource(world);
      // Only owner-0 deliveries for this world's save source carry retired-store attempts.
      foreach (var delivery in deliveries.Where(d => d.Owner == 0 && d.Source == source && d.Tokens != null))
      foreach (string token in delivery.Tokens) {
        // NumberStyles.None rejects signs and whitespace, so a token such as " 5" or "+5" is
        // skipped rather than committed.
        if (!uint.TryParse(token, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out uint attempt)) continue;
        var store = RetiredStore();
        // If the commit is refused, nothing is written or broadcast. Otherwise the encoded store
        // is persisted and the local restore is readied. Ready peers that speak restore protocol
        // "3" then receive the restore head.
        if (!store.Commit(attempt)) continue;
        WriteRetired(world, store.Encode());
        ReadyRestore(Player.m_localPlayer);
        foreach (var peer in ZNet.instance.GetPeers())
          if (peer.IsReady() && ModuleSetParity.ClientProtocol(peer.m_rpc, "inventory", RestoreProtocol) == "3")
            SendRestoreHead(peer.m_rpc, world);
      }
    }

    static string ReceiptIdentity(SavedTransfer r) { return ChestRollbackRules.Identity(r); }

    /// <summary>
    /// Hooks the chest ledgers into the world-save receipt reader. Loading resets restore state at
    /// BeginLoaded, records each chest in Loaded and closes LoadedReceipts at EndLoaded. Saving
    /// runs Preparing and then Committed, and questions go through Reconcile and Reconciled.
    /// </summary>
    static void RegisterWorldReceipts() {
      WorldSaveReceipts.Register(new WorldSaveReceipts.Reader {
        Prefix = "inventory:chest:",
        // Only result ledgers are receipt sources. Live actions are handled
        // against it, while a terminal trailer must keep its chest saveable.
        Eligible = zdo => zdo.GetLong(IdentityUserHash, 0) != 0,
        KeepTrailerProjected = zdo => zdo.GetInt(FenceHash, 0) == 1,
        Saved = (ints, longs, bytes) => SavedReceipts(ZNet.instance.GetWorldUID(), ints, longs, bytes),
        Loaded = zdo => {
          // An unreadable ledger passes no applied list, so its retire record is never marked
          // safe.
          var parsed = ReadLedger(zdo, out bool readable);
          TrackRetire(zdo, readable ? parsed.Applied : null, readable);
          return RecordLoadedChest(ZNet.instance.GetWorldUID(), zdo, parsed, readable);
        },
        Confirm = ConfirmReceipts, BeginLoaded = () => { ClearRestoreGeneration(); ResetLoadedChests(); ResetRetired(); }, EndLoaded = () => { LoadedReceipts.End(); RetiredStore(); },
        Preparing = PrepareRetired, Committed = CommittedRetired,
        Reconcile = ReconcileLoaded, Reconciled = Reconciled
      });
      // Registers a reset that clears client and load-time reconciliation state together. Nulling
      // _reconcileServer makes the next Reconciled call treat its server as new.
      Ledger.Add("inventory transfer receipts", () => {
        Receipts.Clear();
        ReconcileReceipts.Clear();
        ReconcileAnswers.Clear();
        _reconcileServer = null;
        CompensationShortfalls.Clear();
        _shortfallPlayer = 0;
        Pickups.Clear();
        ReconcilePickups.Clear(); ResetLoadedChests(); ResetRetired();
      });
    }

    /// <summary>
    /// Starts a new LoadedReceipts pass and discards the snapshots and reconciliation state left
    /// from the previous load.
    /// </summary>
    static void ResetLoadedChests() {
      LoadedReceipts.Begin();
      LoadedChestLedgers.Clear();
      Reconciliation.Clear();
    }

    static IEnumerable<GraveCommitRules.Delivery> RecordLoadedChest(long world, ZDO zdo,
        ChestLedger ledger, bool readable) {
      // The chest claim uses owner 0, which keeps it apart from the per-owner delivery sources
      // computed below.
      var id = Identity(zdo);
      long boot = zdo.GetLong(EpochHash, 0);
      long lost = zdo.GetLong(LostEpochHash, 0);
      string source = ChestReceiptRules.Source(world, id.UserID, id.ID, 0);
      // A damaged save cannot be granted acceptance-free status merely because every
      // recovered field happens to decode as blank. Retain the durable chest identity
      // and let cache-only reconciliation enquire about its tokens later.
      if (!readable) { LoadedReceipts.Unreadable(source); return System.Array.Empty<GraveCommitRules.Delivery>(); }
      // Only fenced chests (FenceHash 1) keep a snapshot that RestoreLoadedLedger can later
      // replay.
      if (zdo.GetInt(FenceHash, 0) == 1)
        LoadedChestLedgers[zdo] = (id, zdo.GetLong(BootHash, 0), boot, lost, ledger);
      // The boot epoch is claimed only if every applied reply names a sender. Senders {7, 9}, or
      // no replies, give boot, while {7, 0} gives 0.
      long epoch = ledger.Applied.All(r => r.Sender != 0) ? boot : 0;
      LoadedReceipts.Chest(source, epoch, lost);
      var sources = ChestReceiptRules.Deliveries(world, id.UserID, id.ID, ledger).ToArray();
      foreach (var delivery in sources)
        LoadedReceipts.Source(delivery.Source, delivery.Tokens);
      return sources;
    }

    /// <summary>
    /// Replays the snapshot taken at load only if the chest still has the same identity, fence,
    /// boot, epoch and lost epoch. Any change returns false, with null outputs, so a chest altered
    /// since load is never rewritten from stale data.
    /// </summary>
    static bool RestoreLoadedLedger(ZDO zdo, out byte[] bytes, out ChestLedger ledger) {
      bytes = null; ledger = null;
      if (!LoadedChestLedgers.TryGetValue(zdo, out var head) ||
          Identity(zdo) != head.Item1 || zdo.GetInt(FenceHash, 0) != 1 ||
          zdo.GetLong(BootHash, 0) != head.Item2 || zdo.GetLong(EpochHash, 0) != head.Item3 ||
          zdo.GetLong(LostEpochHash, 0) != head.Item4) return false;
      ledger = head.Item5;
      bytes = ChestLedgerRules.Write(ledger.Applied, ledger.Spent, ledger.Stamp);
      return true;
    }

    static ReceiptState[] ReconcileLoaded(long owner, string source, string[] tokens, long[] epochs) {
      // Returns null until a retired store exists, which marks the question as unanswerable here.
      if (ZNet.instance == null || _retired == null) return null;
      if (ChestDropRules.TryQuestion(source, out string digest))
        return PickedUpLoaded(owner, digest, tokens);
      long world = ZNet.instance.GetWorldUID();
      // Each token must parse as a positive long and match ChestReceiptRules.Token of that number
      // exactly, so non-canonical spellings fail. One bad token rejects the whole batch.
      if (!ChestReceiptRules.TrySource(source, world, owner, out long user, out uint chest) ||
          tokens.Any(token => !long.TryParse(token, out var number) || number <= 0 ||
            ChestReceiptRules.Token(number) != token))
        return null;
      ZDOID id = new ZDOID(user, chest);
      return ReconcileChest(world, owner, source, tokens, epochs, id, FindStoredChest(id));
    }

    /// <summary>
    /// Starts from LoadedReceipts' answer for each token, then folds in the evidence. That evidence
    /// is whether the chest is live or readable, whether its ledger has the token applied for this
    /// owner, the retired store's view, the lost epoch, and whether the loaded chest covers an
    /// earlier epoch.
    /// </summary>
    static ReceiptState[] ReconcileChest(long world, long owner, string source, string[] tokens,
        long[] epochs, ZDOID identity, ZDO live) {
      string claim = ChestReceiptRules.Source(world, identity.UserID, identity.ID, 0);
      var states = LoadedReceipts.Query(claim, source, tokens);
      bool readable = false;
      var ledger = live == null ? null : ReadLedger(live, out readable);
      // Only replies sent by the asking owner count as applied, so another player's identical
      // token id does not confirm this owner's transfer.
      var applied = new HashSet<string>((ledger?.Applied ?? System.Linq.Enumerable.Empty<ChestReply>()).Where(r => r.Sender == owner).Select(r => ChestReceiptRules.Token(r.Id)), System.StringComparer.Ordinal);
      long lost = live == null ? 0 : live.GetLong(LostEpochHash, 0);
      long boot = live == null ? 0 : live.GetLong(EpochHash, 0);
      for (int i = 0; i < states.Length; i++) {
        // Missing or short epoch arrays default to 0 for the remaining tokens.
        long epoch = epochs != null && i < epochs.Length ? epochs[i] : 0;
        // The retired store is consulted only when no live chest exists. Parsing cannot fail here
        // because ReconcileLoaded has already validated the tokens.
        ReceiptState retired = live != null ? ReceiptState.Unknown :
          RetiredStore().Query(identity.UserID, identity.ID, owner, long.Parse(tokens[i], System.Globalization.CultureInfo.InvariantCulture), epoch);
        states[i] = Reconciliation.Reconcile(source, tokens[i], states[i], live != null,
          readable, applied.Contains(tokens[i]), retired, lost, epoch,
          LoadedReceipts.CoversEarlierEpoch(claim, epoch, boot));
      }
      return states;
    }

    // World replay passes an intrinsic answer so a copy deleted with its chest does
    // not become missing proof. Only a boot-scoped inactive cache entry is corroborated.
    static void Reconciled(long world, long owner, string source, string[] tokens,
        ReceiptState[] states) {
      // Ignores answers unless the restore is ready, a restore head has arrived and the world and
      // owner are accepted for this player.
      var player = Player.m_localPlayer;
      if (!ReadyRestore(player) || _restoreHead == null ||
          !GraveCommitRules.Accept(ZNet.instance.GetWorldUID(), world, player.GetPlayerID(), owner, true)) return;
      var server = ZNet.instance.GetServerRPC();
      // Answers recorded from a different server connection are discarded before new ones are
      // stored.
      if (_reconcileServer != server) { ReconcileAnswers.Clear(); _reconcileServer = server; }
      if (ChestDropRules.TryQuestion(source, out string digest)) {
        ReconciledPickups(player, world, owner, digest, tokens, states);
        return;
      }
      if (!ChestReceiptRules.TrySource(source, world, owner, out long user, out uint chest)) return;
      // Survived provisional and restored receipts are not independent stakes. A
      // provisional entry also owns the authoritative transfer it is offsetting, so
      // identity lookup here would compensate the old inventory state twice.
      var retained = RestoredReceipts(world, owner).ToDictionary(ReceiptIdentity);
      // Keyed by per-owner source plus token so the retained-key check below can recognise an open
      // entry that a retained receipt already covers.
      var open = RestoredEntries(world, owner).ToDictionary(e =>
        ChestReceiptRules.Source(world, e.State.ChestId.UserID, e.State.ChestId.ID, owner) + ":" + ChestReceiptRules.Token(e.Id));
      // Stores only answers whose key belongs to a retained receipt or an open entry.
      ReconcileAnswers.Record(source, tokens, states, key => retained.ContainsKey(key) || open.ContainsKey(key));
      foreach (var receipt in retained.Values.ToArray()) {
        string key = ReceiptIdentity(receipt);
        var verdict = ReconcileAnswers.State(receipt);
        if (verdict == ReceiptState.Applied)
          ConfirmReceipts(world, owner, ChestReceiptRules.Source(world, receipt.ChestUser, receipt.ChestObject, owner), new[] { ChestReceiptRules.Token(receipt.Id) });
        else if (verdict == ReceiptState.ServiceAbsent || (verdict != ReceiptState.Unknown && receipt.Compensation == 2)) {
          if (open.Remove(key)) Pending.Complete(receipt.Id);
          ResolveReceipt(player, receipt);
        } else continue;
        // Only handled receipts leave retained. Unknown or other undecided verdicts stay and
        // become rollback inverses below.
        retained.Remove(key);
      }
      var inverses = retained.Values.Select(RollbackInverse).ToList();
      foreach (var pair in open) {
        if (retained.ContainsKey(pair.Key)) continue;
        var pending = pair.Value;
        var pendingInverse = PendingInverse(pending);
        // If the answer lets the pending entry go, it stops needing reconciliation and its answer
        // is dropped. Otherwise it joins the rollback inputs.
        if (ChestCompensationRules.Restored(ReconcileAnswers.State(pendingInverse)) == ChestCompensationRules.RestoredStep.Release) {
          pending.State.NeedsReconciliation = false;
          ReconcileAnswers.Remove(ReceiptIdentity(pendingInverse));
        } else inverses.Add(RollbackInverse(pendingInverse));
      }
      inverses.AddRange(UnreadableInverses(world, owner));
      // A dead player gets no compensation. The answers and releases above are already recorded,
      // and a later call can finish the work.
      if (player.IsDead()) return;
      var plan = ChestRollbackRules.Plan(inverses).ToArray();
      var holds = ChestRollbackRules.NewHoldGroups(inverses, ReconcileAnswers).ToArray();
      // The corrections are saved before any of them is applied. If that save fails, nothing is
      // compensated.
      if (holds.Length > 0 || plan.Any(row => row.Item2 > 0))
        if (!SaveRecovery(player, plan, holds, retained, open)) return;
      foreach (var step in plan) {
        var receipt = step.Item1;
        string key = ReceiptIdentity(receipt);
        // Retained receipts are offset against their earlier compensation, while open entries are
        // compensated directly, both treated as Missing.
        bool done = retained.ContainsKey(key) ? CompensateOffset(player, receipt, ReceiptState.Missing) :
          Compensate(player, receipt, ReceiptState.Missing, null);
        if (done) {
          if (open.ContainsKey(key)) Pending.Complete(receipt.Id);
          ResolveReceipt(player, receipt, true);
        }
      }
    }

    /// <summary>
    /// Restored receipts are those still flagged in ReconcileReceipts for this world and owner.
    /// </summary>
    static IEnumerable<SavedTransfer> RestoredReceipts(long world, long owner) =>
      Receipts.Items.Where(r => r.WorldId == world && r.PlayerId == owner && ReconcileReceipts.Contains(ReceiptIdentity(r)));

    static IEnumerable<ChestPending<PendingState>.Entry> RestoredEntries(long world, long owner) =>
      Pending.Entries.Where(e => e.State.NeedsReconciliation && e.State.WorldId == world && e.State.PlayerId == owner);

    /// <summary>
    /// Kept records are passed to rollback with an Unknown state and no further detail.
    /// </summary>
    static IEnumerable<ChestRollbackRules.Inverse> UnreadableInverses(long world, long owner) =>
      Kept.Where(r => r.WorldId == world && r.PlayerId == owner).Select(r =>
        new ChestRollbackRules.Inverse(r, ReceiptState.Unknown, null, null, false, false, 0));

    /// <summary>
    /// Converts a pending entry into a transfer receipt for rollback.
    /// </summary>
    static SavedTransfer PendingInverse(ChestPending<PendingState>.Entry pending) {
      var inverse = Transfer(pending);
      // A timeout is only "likely applied" until the inventory/chest mutation has
      // actually completed. Successful responses are written through immediately;
      // the old ack-gated reply can still be a compensation cause across restart.
      if (inverse.Outcome == null) inverse.Outcome = ReplyWire(new ChestReply {
        Id = pending.Id, Kind = pending.Kind, Late = true }).GetArray();
      return inverse;
    }

    /// <summary>
    /// Known answers other than Missing and Unknown become plain inverses. Missing and Unknown
    /// answers go through NamedInverse, together with whether the answer is final.
    /// </summary>
    static ChestRollbackRules.Inverse RollbackInverse(SavedTransfer receipt) {
      var state = ReconcileAnswers.State(receipt);
      if (state != ReceiptState.Missing && state != ReceiptState.Unknown)
        return new ChestRollbackRules.Inverse(receipt, state, null, null, false, false, 0);
      return NamedInverse(Player.m_localPlayer, receipt, state, ReconcileAnswers.Final(receipt));
    }

    /// <summary>
    /// Names a receipt's move from its stored request and item. Content is the item's
    /// compensation key without the take mark, so worn, fresh and marked copies match. An
    /// unstackable unit is a single move: a take's Own is its take identity, a put's the take
    /// identity its unit still carries, or "" (Link then falls back to Content); Held says the
    /// player still holds the unit the take marked. A stackable move is named by its key alone.
    /// When is the request's deadline, so moves order by when they were sent. A receipt whose
    /// request or item cannot be read gets no key.
    /// </summary>
    static ChestRollbackRules.Inverse NamedInverse(Player player, SavedTransfer receipt, ReceiptState state, bool final) {
      var item = receipt.Item == null ? null : Unpack(receipt.Item);
      if (item == null || !ChestShareRules.TryRequest(receipt.Wire, out ChestRequest request, true))
        return new ChestRollbackRules.Inverse(receipt, state, null, null, false, final, 0);
      var plain = item.Clone();
      plain.m_customData.Remove(TakeIdentityKey);
      string content = CompensationKey(plain, request);
      if (item.m_shared.m_maxStackSize > 1)
        return new ChestRollbackRules.Inverse(receipt, state, content, null, false, final, request.Deadline);
      string identity = TakeIdentity(receipt.WorldId, receipt.ChestUser, receipt.ChestObject, receipt.PlayerId, receipt.Id);
      bool take = ChestRollbackRules.IsTake(receipt);
      string own = take ? identity : item.m_customData.TryGetValue(TakeIdentityKey, out string from) ? from : "";
      bool held = take && player != null && player.GetInventory().GetAllItems().Any(i =>
        i.m_customData.TryGetValue(TakeIdentityKey, out string mark) && mark == identity);
      return new ChestRollbackRules.Inverse(receipt, state, own, content, held, final, request.Deadline);
    }

    // The restored transfer state and the corrections it requests belong in one save
    // batch. A failed writer leaves the old full transaction active; once bytes reach
    // the game, the old player mutations are already gone, so replay needs no ledger.
    static bool SaveRecovery(Player player, (SavedTransfer, int)[] plan, (SavedTransfer, System.Guid)[] holds,
        Dictionary<string, SavedTransfer> retained, Dictionary<string, ChestPending<PendingState>.Entry> open) {
      // Copies the custom data pairs so they can be put back exactly if the recovery save throws.
      var previous = player.m_customData.ToArray();
      try {
        // For each planned receipt, retained ones are re-retained in Receipts, while open ones
        // copy Linked and HoldGroup onto their pending state before SavePending runs.
        ChestRollbackRules.SaveRecovery(plan, receipt => {
          string key = ReceiptIdentity(receipt);
          if (retained.ContainsKey(key)) Receipts.Retain(receipt);
          else { open[key].State.Linked = receipt.Linked; open[key].State.HoldGroup = receipt.HoldGroup; }
        }, () => SavePending(player), holds);
        return true;
      } catch (System.Exception e) {
        // A failed serializer/writer must not leave this load bundle half-encoded for
        // a later successful save. Restore only the customData representation; the
        // decoded retained/open/Receipts/Pending objects remain as the tentative
        // attempt for the next load that still contains all their evidence.
        player.m_customData.Clear();
        foreach (var pair in previous) player.m_customData[pair.Key] = pair.Value;
        MwLog.Warn("Chest recovery retained: " + e.GetType().Name);
        return false;
      }
    }

    /// <summary>
    /// Removes the receipt from reconciliation tracking and answers. It then registers the
    /// acknowledgement as owed and waiting for a save.
    /// </summary>
    static void ForgetReconciliation(SavedTransfer receipt) {
      ReconcileReceipts.Remove(ReceiptIdentity(receipt));
      ReconcileAnswers.Remove(ReceiptIdentity(receipt));
      Acks.Owe(receipt.ChestUser, receipt.ChestObject, receipt.Id, receipt.WorldId, receipt.PlayerId, false, false);
      Acks.WaitForSave(receipt.WorldId, receipt.PlayerId, receipt.ChestUser, receipt.ChestObject, receipt.Id);
    }

    /// <summary>
    /// Confirms the receipt under its per-owner source and saves pending state. Only compensated
    /// Kind 0 receipts record a shortfall of their unrecoverable amount.
    /// </summary>
    static void ResolveReceipt(Player player, SavedTransfer receipt, bool compensated = false) {
      ForgetReconciliation(receipt);
      Receipts.Confirm(receipt.WorldId, receipt.PlayerId, ChestReceiptRules.Source(receipt.WorldId, receipt.ChestUser, receipt.ChestObject, receipt.PlayerId), new[] { ChestReceiptRules.Token(receipt.Id) });
      SavePending(player);
      if (compensated && receipt.Kind == 0)
        CompensationShortfalls.Add(receipt.Id, receipt.Unrecoverable);
    }

    /// <summary>
    /// Chest tokens are answered from existence or the retired store's Gone state. Other tokens
    /// must decode into a sender and put, which are queried with epoch 0.
    /// </summary>
    static ReceiptState[] PickedUpLoaded(long owner, string source, string[] tokens) {
      if (!ChestReceiptRules.TrySource(source, ZNet.instance.GetWorldUID(), owner, out long user, out uint chest)) return null;
      bool exists = FindStoredChest(new ZDOID(user, chest)) != null;
      var states = new ReceiptState[tokens.Length];
      for (int i = 0; i < tokens.Length; i++) {
        if (ChestDropRules.IsChestToken(tokens[i])) {
          states[i] = ChestReconciliationRules.PickedUp(exists, exists ? ReceiptState.Unknown : RetiredStore().Gone(user, chest));
          continue;
        }
        // A malformed live token cannot retrieve the pending proof needed to verify
        // a pickup. Dropping such a receipt would have no path to reconciliation.
        if (!ChestDropRules.TryToken(tokens[i], out long sender, out long put)) return null;
        states[i] = ChestReconciliationRules.PickedUp(exists, exists ? ReceiptState.Unknown : RetiredStore().Query(user, chest, sender, put, 0));
      }
      return states;
    }

    /// <summary>
    /// The Lazy postpones the put check until an undo actually needs it.
    /// </summary>
    static void ReconciledPickups(Player player, long world, long owner, string source, string[] tokens, ReceiptState[] states) {
      var uncertainPut = new System.Lazy<bool>(() => PickupWaitsForPut(world, owner, source));
      for (int i = 0; i < tokens.Length; i++) {
        // A pickup may follow a restored atomic put before that put has completed reply
        // exchange. Until then, undoing the pickup could restore an item the put later
        // consumes. Launch-load input is complete, so missing and queued resolve here.
        foreach (var receipt in Pickups.Items.Where(r =>
            r.WorldId == world && r.PlayerId == owner && ReconcilePickups.Contains(r.Id) &&
            ChestReceiptRules.Source(world, r.ChestUser, r.ChestObject, r.PlayerId) == source && ChestDropRules.Token(r.DropSender, r.DropPut) == tokens[i]).ToList()) {
          // Hold leaves the pickup for a later answer. Undo needs permission from MayUndo and a
          // successful compensation. Any other step confirms the pickup at once.
          var state = ChestCompensationRules.Effective(states[i], receipt.Proof);
          var action = ChestCompensationRules.Restored(state);
          if (action == ChestCompensationRules.RestoredStep.Hold) continue;
          bool charged = false;
          if (action == ChestCompensationRules.RestoredStep.Undo) {
            if (!ChestDropRules.MayUndo(uncertainPut.Value)) continue;
            // A shortfall is charged only when the receipt's Compensation is not 2, and it is
            // recorded after the save.
            charged = receipt.Compensation != 2;
            if (!Compensate(player, receipt, state, Pickups)) continue;
          }
          Pickups.Confirm(world, owner, source, new[] { ChestReceiptRules.Token(receipt.Id) });
          ReconcilePickups.Remove(receipt.Id);
          SavePending(player);
          if (charged) CompensationShortfalls.Add(receipt.Id, receipt.Unrecoverable);
        }
      }
    }

    /// <summary>
    /// Merges restored receipts with pending inverses and deduplicates them by identity, keeping
    /// the receipt over the pending entry. Reports true if any put into this chest still waits
    /// according to the recorded answers.
    /// </summary>
    static bool PickupWaitsForPut(long world, long owner, string source) {
      if (!ChestReceiptRules.TrySource(source, world, owner, out long user, out uint chest)) return false;
      var restored = RestoredReceipts(world, owner).Concat(RestoredEntries(world, owner).Select(PendingInverse))
        .GroupBy(ReceiptIdentity).Select(group => group.First()).ToArray();
      var puts = restored.Where(r => r.Kind == 1 && r.ChestUser == user && r.ChestObject == chest)
        .Select(RollbackInverse);
      // The full inverse list, including unreadable Kept records, is built only if a put check
      // asks for it.
      var others = new System.Lazy<ChestRollbackRules.Inverse[]>(() => restored.Select(RollbackInverse)
        .Concat(UnreadableInverses(world, owner)).ToArray());
      return puts.Any(put => ReconcileAnswers.PickupWaitsFor(put, () => others.Value));
    }
  }
}

/*
 * Shared-chest moves are served on the peer that owns the chest. OnRequest decodes a packet and
 * passes it to Serve, and ServeStored checks the chest, the sender, cancellation, the ledger, the
 * epoch, reach, ward and item before the ChestOwner applies or refuses the move and the reply goes
 * back over RepRpc. The applied-move ledger is read from the chest's ZDO by ReadLedger and written
 * back by WriteApplied, joined to the stored item bytes, and acknowledgements prune it through
 * OnAck. AddSafe places items cell by cell, and the active SafeInsertion sits in a static field
 * while each insert runs. When an owned chest is destroyed, AnnounceGone sends players the ledger
 * entries for their moves, OnGone and OnGoneFromServer receive them, and the per-chest owner,
 * session and capability state is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static partial class ChestShare
    {
        /// <summary>
        /// Places up to amount of item into inv. It builds an ordered list of candidate cells, and
        /// ChestProgress.Place then asks each cell how much fits, clones a probe of that size,
        /// inserts it and reports what landed. The method returns whatever Place returns.
        /// </summary>
        internal static int AddSafe(global::Inventory inv, ItemDrop.ItemData item,
            int amount, int x, int y, bool fillOnly, bool player, bool similarOnly = false,
            Action<int> record = null, bool freeCellsOnly = false, bool bagOnly = false,
            bool payment = false, Action<ItemDrop.ItemData, ItemDrop.ItemData, int, int> paymentLanded = null)
        {
            // A call is targeted only when both coordinates are nonnegative, so (3, -1) counts as
            // untargeted and scans rows.
            bool targeted = x >= 0 && y >= 0;
            var cells = new List<Vector2i>();
            Vector2i coinCell;
            // An untargeted player insert that is not limited to free cells or the bag puts the
            // coin cell from Slots.CoinRoom first, when that cell has room.
            if (!targeted && player && !freeCellsOnly && !bagOnly
                && Slots.CoinRoom(inv, item, out coinCell) > 0)
                cells.Add(coinCell);
            // coinCells is 0 or 1 and marks how many leading cells the payment reorder must leave
            // in place.
            int coinCells = cells.Count;
            int rows = InventoryActions.PlaceRows(inv);
            // Player inventories start at row 1 and other inventories at row 0, while payment
            // starts wherever PaymentFirstRow says.
            int firstRow = payment ? PaymentFirstRow(inv, rows)
                : player ? 1 : 0;
            // Rows come from one of three sources: the single target row, the free-cell rows, or
            // firstRow through rows-1. Math.Max keeps the count from going negative, so firstRow 1
            // with rows 0 gives an empty range instead of throwing.
            IEnumerable<int> full = targeted ? new[] { y }
                : freeCellsOnly || bagOnly ? ChestOperationRules.FreeCellRows(rows, player)
                : Enumerable.Range(firstRow, Math.Max(0, rows - firstRow));
            // A targeted call adds only column x of row y. Otherwise every column of each row is
            // added in row-major order.
            foreach (int row in full)
                for (int column = targeted ? x : 0; column < (targeted ? x + 1 : inv.GetWidth()); column++)
                    cells.Add(new Vector2i(column, row));
            // OrderBy is stable, and false sorts before true. The cells after the coin cell
            // therefore become occupied cells first and empty ones after, each group still in
            // row-major order, so payment tops up existing stacks before it opens new cells.
            if (payment)
                cells = cells.Take(coinCells).Concat(
                    cells.Skip(coinCells).OrderBy(cell => inv.GetItemAt(cell.x, cell.y) == null)).ToList();
            // These settings are built once and shared by the amount callback and the insert
            // callback.
            var insertion = new SafeInsertion
            {
                Inventory = inv,
                FillOnly = fillOnly,
                Player = player,
                SimilarOnly = similarOnly,
                FreeCellsOnly = freeCellsOnly,
                Targeted = targeted,
                BagOnly = bagOnly,
                Payment = payment,
                FirstRow = firstRow
            };
            // placed, before and destination are captured by the callbacks and carry state from
            // the insert step to the reporting step.
            int placed = 0;
            int before = 0;
            ItemDrop.ItemData destination = null;
            try
            {
                // Place receives the callbacks in this order: how much fits at a cell, build a
                // probe of n, insert the probe, read its stack size, and report n placed.
                return ChestProgress.Place(cells, amount, (cell, want) =>
                    insertion.AmountAt(item, want, cell.x, cell.y, rows),
                    (cell, n) =>
                    {
                        // The probe is a clone, so the caller's item keeps its own stack count.
                        var probe = item.Clone();
                        probe.m_stack = n;
                        return probe;
                    },
                    (cell, probe, n) =>
                    {
                        // The previous _safeInsertion is saved here and restored in finally, so a
                        // nested call gets its own settings back and an exception cannot leave
                        // this insertion installed.
                        SafeInsertion outer = _safeInsertion;
                        insertion.Item = probe;
                        _safeInsertion = insertion;
                        try
                        {
                            // existing is read before the insert so that before holds the prior
                            // stack size handed to paymentLanded.
                            ItemDrop.ItemData existing = inv.GetItemAt(cell.x, cell.y);
                            if (paymentLanded != null)
                                before = existing == null ? 0 : existing.m_stack;
                            // Non-coin restocks fill the existing stack. A targeted player cell at
                            // or past rows that Slots.ChestStorageCell accepts goes through
                            // InsertGranted, and everything else goes through AddItem.
                            if (insertion.RestockAt(probe, existing, cell.y)
                                && !Slots.IsCoin(probe))
                            {
                                // Changed is raised here only when FillStack reports that
                                // something moved.
                                if (InventoryActions.FillStack(inv, probe, existing, n) > 0)
                                    inv.Changed();
                            }
                            else if (player && targeted && cell.y >= rows
                                && !Slots.IsCoin(probe)
                                && Slots.ChestStorageCell(inv, probe, cell.x, cell.y))
                                Slots.InsertGranted(inv, probe, n, cell.x, cell.y);
                            else inv.AddItem(probe, n, cell.x, cell.y, false);
                        }
                        finally
                        {
                            // The outer insertion is restored before AfterMove runs. destination
                            // is read after the insert, so it is the stack that now holds the
                            // item.
                            _safeInsertion = outer;
                            if (paymentLanded != null)
                                destination = inv.GetItemAt(cell.x, cell.y);
                        }
                        // AfterMove runs after each single insert, with the outer insertion
                        // already back in place.
                        if (AfterMove != null) AfterMove();
                    },
                    probe => probe.m_stack,
                    n =>
                    {
                        // placed sums the amounts while record gets each one separately. Two cells
                        // taking 20 and 5 call record(20) and record(5) and leave placed at 25.
                        placed += n;
                        if (record != null)
                            record(n);
                        // destination is set only when paymentLanded is non-null. The callback
                        // gets the original item, the landed stack, its size before the insert and
                        // n.
                        if (destination != null)
                            paymentLanded(item, destination, before, n);
                    });
            }
            finally
            {
                // Changed is raised once more when anything was placed, even if Place throws
                // afterwards.
                if (placed > 0)
                    inv.Changed();
            }
        }

        /// <summary>
        /// Creates a shared ChestOwner for each container on first use and caches it in Owners.
        /// Later calls return the same instance until AnnounceGone removes it.
        /// </summary>
        private static ChestOwner OwnerOf(Container c)
        {
            ChestOwner owner;
            if (!Owners.TryGetValue(c, out owner))
            {
                owner = ChestOwner.Shared();
                Owners[c] = owner;
            }
            return owner;
        }

        /// <summary>
        /// The ok flag is dropped here, so a ledger that fails to read yields the Applied list of a
        /// new ChestLedger.
        /// </summary>
        private static List<ChestReply> ReadApplied(ZDO zdo)
        {
            bool ok;
            return ReadApplied(zdo, out ok);
        }

        /// <summary>
        /// Returns an empty list while Now is before BlindUntil, and the applied ledger after that.
        /// </summary>
        private static List<ChestReply> Shown(ZDO zdo)
        {
            return Now < BlindUntil ? new List<ChestReply>() : ReadApplied(zdo);
        }

        private static List<ChestReply> ReadApplied(ZDO zdo, out bool ok)
        {
            return ReadLedger(zdo, out ok).Applied;
        }

        /// <summary>
        /// Splits the saved trailer from ContainerWorldProjection and passes back only the ledger
        /// part.
        /// </summary>
        private static bool SplitSavedLedger(ZDO zdo, out byte[] ledger)
        {
            byte[] items;
            return ChestPublicationRules.Split(
                ContainerWorldProjection.SavedTrailer(zdo), out items, out ledger);
        }

        /// <summary>
        /// A ZDO flagged with UncertainHash is never read. Otherwise three sources are tried in
        /// order: ledger bytes joined to the stored items, a separate AppliedHash array when the
        /// fence value says the ledger is kept apart, and the saved trailer. A failure, including a
        /// split that yields null ledger bytes, returns a new ChestLedger with ok false.
        /// </summary>
        private static ChestLedger ReadLedger(ZDO zdo, out bool ok)
        {
            ChestLedger ledger = null;
            ok = false;
            if (!zdo.GetBool(UncertainHash, false))
            {
                byte[] items, bytes;
                if (ChestPublicationRules.Split(StoredItems(zdo), out items, out bytes))
                    ok = bytes != null && ChestLedgerRules.TryRead(bytes, out ledger);
                else if (ChestAuthorityRules.ReadsLedgerApart(zdo.GetInt(FenceHash, 0)))
                {
                    // An empty stored array is passed as null, so TryRead sees the same input
                    // whether the data is absent or zero-length.
                    byte[] current = zdo.GetByteArray(AppliedHash, (byte[])null);
                    ok = ChestLedgerRules.TryRead(
                        current == null || current.Length == 0 ? null : current, out ledger);
                }
                else if (SplitSavedLedger(zdo, out bytes))
                    ok = bytes != null && ChestLedgerRules.TryRead(bytes, out ledger);
            }
            // Callers that must not act on an unread ledger check ok. The two-argument ReadApplied
            // does not.
            if (!ok) ledger = new ChestLedger();
            if (!ok) MwLog.Debug("chest ledger ignored");
            return ledger;
        }

        /// <summary>
        /// The applied part is taken with int.MaxValue as its limit and the spent part as of Now,
        /// and the owner's Stamp is written alongside.
        /// </summary>
        private static byte[] LedgerBytes(ChestOwner owner)
        {
            return ChestLedgerRules.Write(
                owner.AppliedLedger(int.MaxValue), owner.SpentLedger(Now), owner.Stamp);
        }

        /// <summary>
        /// Keeps the items part of the stored bytes, replaces the ledger part with the owner's
        /// current ledger, and publishes the result through Own.Items, rereading with StoredItems.
        /// An uncertain result holds the ZDO. Any result other than Committed throws
        /// ChestPublicationUncertain, so callers never treat the write as done, and TrackRetire
        /// runs only after a commit.
        /// </summary>
        private static void WriteApplied(ZDO zdo, ChestOwner owner)
        {
            byte[] full = StoredItems(zdo), items, ignored;
            ChestPublicationRules.Split(full, out items, out ignored);
            byte[] joined = ChestPublicationRules.Join(items, LedgerBytes(owner));
            ChestPublication result = ChestPublicationRules.Publish(full, joined,
                bytes => Own.Items(zdo, bytes),
                () => StoredItems(zdo));
            if (result == ChestPublication.Uncertain) HoldUncertain(zdo);
            if (result != ChestPublication.Committed) throw new ChestPublicationUncertain();
            TrackRetire(zdo, owner.AppliedLedger(int.MaxValue), true);
        }

        /// <summary>
        /// Drops a missing package, one larger than 1 MiB, or one that fails to decode. A nonzero
        /// OperationVersion must arrive with operation true and a zero one with operation false,
        /// otherwise the request is ignored. A Fault hook returning 2 drops the request, and
        /// exceptions are logged by type name only.
        /// </summary>
        private static void OnRequest(Container c, long sender, ZPackage pkg,
            bool operation = false)
        {
            if (!On()) return;
            try
            {
                if (operation && !TrustedOperations()) return;
                ChestRequest r;
                if (pkg == null || pkg.Size() > 1024 * 1024
                    || !ChestShareRules.TryRequest(pkg.GetArray(), out r, false))
                {
                    MwLog.Debug("chest request packet ignored");
                    return;
                }
                if ((r.OperationVersion != 0) != operation)
                    return;
                if (Fault != null && Fault(r) == 2) return;
                Serve(c, sender, r);
            }
            catch (Exception ex)
            {
                MwLog.Debug("chest request failed: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Only the sequencer handles acks, and only for a chest that is not being destroyed. The
        /// package holds the chest's user as a long, its id as a uint and then the encoded id list.
        /// The owner is reset from the stored ledger before pruning, and the ledger is rewritten
        /// only when at least one entry was pruned. Returns the pruned count, or 0 on any failure.
        /// </summary>
        internal static int OnAck(Container c, long sender, ZPackage pkg)
        {
            if (!On()) return 0;
            try
            {
                if (!Sequencer(c) || Destroying.Contains(c) || pkg == null) return 0;
                ZDOID chest = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
                List<long> ids;
                if (chest != Identity(c.m_nview.GetZDO())
                    || !ChestAckRules.TryDecode(pkg.ReadByteArray(), out ids)) return 0;
                Who who = Sender(sender);
                if (who == null) return 0;
                ZDO zdo = c.m_nview.GetZDO();
                bool ok;
                ChestLedger ledger = ReadLedger(zdo, out ok);
                if (!ok) return 0;
                ChestOwner owner = OwnerOf(c);
                owner.Reset(ledger, Now);
                int n = owner.Prune(who.PlayerId, ids, Now);
                if (n > 0) WriteApplied(zdo, owner);
                return n;
            }
            catch (Exception ex)
            {
                MwLog.Debug("chest ack failed: " + ex.GetType().Name);
                return 0;
            }
        }

        /// <summary>
        /// Only the server serves direct requests, and never for a chest whose ZDO is held
        /// uncertain or that is being destroyed. Those cases return null and send nothing.
        /// </summary>
        internal static ChestReply Serve(Container c, long sender, ChestRequest r)
        {
            if (!On()) return null;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || c == null
                || c.m_nview == null || !c.m_nview.IsValid()
                || Uncertain.Contains(c.m_nview.GetZDO().m_uid) || Destroying.Contains(c))
            {
                MwLog.Debug("chest request ignored: not the owner");
                return null;
            }
            ZDO zdo = c.m_nview.GetZDO();
            return ServeStored(c, zdo, null, sender, r);
        }

        /// <summary>
        /// Serves a live Container when data is null, or a DataChest otherwise. Identity, sender
        /// and cancellation checks come first, and then the ledger must read. The owner then
        /// recalls any earlier answer for r.Id, so a repeated request gets the stored reply instead
        /// of being applied again.
        /// </summary>
        private static ChestReply ServeStored(Container c, ZDO zdo, DataChest data,
            long sender, ChestRequest r)
        {
            if (data != null) data.Wards.Begin();
            ZDOID chest = Identity(zdo);
            if (!ChestAuthorityRules.SameChest(r.ChestUser, r.ChestObject,
                chest.UserID, chest.ID)) return null;
            Who who = Sender(sender);
            if (who == null) return null;
            r.Sender = who.PlayerId;
            // A remote request whose receipt Reconciliation has cancelled is dropped. Requests
            // from this peer itself skip the check.
            if (sender != ZNet.GetUID() && Reconciliation.Cancelled(
                ChestReceiptRules.Source(ZNet.instance.GetWorldUID(), chest.UserID, chest.ID, r.Sender),
                ChestReceiptRules.Token(r.Id))) return null;
            bool valid;
            ChestLedger ledger = ReadLedger(zdo, out valid);
            if (!valid) return null;
            ChestOwner owner = data == null ? OwnerOf(c) : data.Owner;
            bool advanced;
            // advanced means Recall changed the owner's state, and the sequencer persists that
            // change at once.
            ChestReply recalled = owner.Recall(ledger, r, Now, out advanced);
            if (advanced && (data == null ? Sequencer(c) : SequencerData(data)))
                WriteApplied(zdo, owner);
            // An id the owner knows but cannot recall gets no reply.
            if (recalled == null && owner.Knows(r.Id, 0L)) return null;
            // When CanClose accepts the request's epoch against the stored epoch and lost epoch,
            // the request is answered late and closed without being applied.
            if (recalled == null && ChestAuthorityRules.CanClose(
                r.Epoch, zdo.GetLong(EpochHash, 0L), zdo.GetLong(LostEpochHash, 0L)))
                recalled = new ChestReply
                {
                    Id = r.Id, Kind = r.Kind, Sender = r.Sender,
                    Late = true, Closed = true
                };
            // Any other fresh request needs Enabled, the sequencer role and an epoch that
            // MayApplyEpoch accepts.
            if (recalled == null && !ChestAuthorityRules.MayApplyEpoch(
                Enabled && (data == null ? Sequencer(c) : SequencerData(data)),
                r.Epoch, zdo.GetLong(EpochHash, 0L))) return null;
            ChestReply reply = recalled;
            if (recalled == null && owner.Knows(r.Id, 0L)) return null;
            if (recalled == null)
            {
                ChestRequest tested;
                // The request is re-encoded with its item bytes and decoded again, and one that
                // does not round-trip gets no reply.
                if (!ChestShareRules.TryRequest(
                    Wire(r, r.Item as byte[]).GetArray(), out tested, false))
                    return null;
                // Operations use the registry's server range, while plain moves use PlainReach.
                float need = r.OperationVersion != 0
                    ? ChestRegistry.ServerRange : PlainReach(zdo, sender, r, who);
                // A request is refused when the feature is off, the sender is not authorized, or
                // Deadline lies more than 2.5 past Now. With Now 100, a deadline of 103 is
                // refused. Remote requests to a live chest also need an open session.
                bool refused = Enabled
                    ? (data == null ? !Authorized(c, sender, who, sender != ZNet.GetUID(), need)
                        : !AuthorizedData(data, sender, who, true, need)) || r.Deadline > Now + 2.5
                    : true;
                if (refused)
                    MwLog.Debug("chest request refused: purpose=" + r.Purpose + " kind=" + r.Kind
                        + " reach=" + need + " enabled=" + Enabled);
                // A proposal's past deadline answers with a late closed reply.
                if (refused && Now <= r.Deadline) return null;
                // A refused request that is already past its deadline gets a late closed reply.
                // One still inside its deadline returned null on the line above.
                if (refused) reply = new ChestReply
                {
                    Id = r.Id, Kind = r.Kind, Sender = r.Sender, Late = true, Closed = true
                };
                // Safe-purpose requests are refused when the ZDO's crafting flag is false, and a
                // missing flag counts as true.
                if (!refused && r.Purpose == ChestPurpose.Safe
                    && !zdo.GetBool("mw.inventory.crafting", true)) refused = true;
                if (!refused && r.Kind == ReqKind.Put)
                {
                    // For Put, the unpacked item must match the requested amount exactly, must not
                    // be a quest item, must fit within one max stack, and must give the same
                    // RequestKey as the request.
                    ItemDrop.ItemData one = Unpack(r.Item as byte[]);
                    refused = one == null || one.m_stack != r.Amount
                        || one.m_shared.m_questItem || r.Amount > one.m_shared.m_maxStackSize
                        || RequestKey(one, r) != r.Key;
                }
                // A reply that is already set here is the late closed reply, and it is kept. Any
                // other refusal is built by owner.Refuse and counted.
                if (refused && reply == null)
                {
                    MwLog.Debug("chest request refused: setting, access, session or item");
                    reply = owner.Refuse(r);
                    Refused++;
                }
                else if (!refused)
                {
                    // A live chest is readable when its loaded revision matches the ZDO, it is in
                    // use, or LoadChecked succeeds. A DataChest uses LoadData instead.
                    bool readable = data == null
                        ? zdo.DataRevision == c.m_lastRevision || c.m_inUse || LoadChecked(c)
                        : LoadData(data);
                    if (!readable)
                    {
                        MwLog.Debug("chest request refused: stored items unreadable");
                        reply = owner.Refuse(r);
                        Refused++;
                    }
                    else
                    {
                        // _deferred is cleared whether Apply returns or throws.
                        try { reply = owner.Apply(
                            data == null ? new Store(c, sender) : new Store(data, sender), r, Now); }
                        finally { _deferred = null; }
                        if (reply == null) return null;
                        // Late replies and fetches that moved nothing count as refused. Every
                        // other reply adds its amount to Served.
                        if (reply.Late || reply.Amount <= 0 && r.Kind == ReqKind.Fetch) Refused++;
                        else Served += reply.Amount;
                    }
                }
            }
            // A late reply that is still open is closed once its deadline has passed. Before that,
            // the sequencer must record and persist the refusal before replying, and if recording
            // fails no reply is sent.
            if (reply.Late && !reply.Closed
                && (data == null ? Sequencer(c) : SequencerData(data)))
            {
                if (Now > r.Deadline)
                    reply.Closed = true;
                else if (owner.RecordRefusal(r, reply))
                    WriteApplied(zdo, owner);
                else return null;
            }
            // When ReplyTap returns true or Fault returns 1, the reply is returned without being
            // sent.
            ZPackage w = ReplyWire(reply);
            if (ReplyTap != null && ReplyTap(sender, reply)) return reply;
            if (Fault != null && Fault(r) == 1) return reply;
            if (data == null) c.m_nview.InvokeRPC(sender, RepRpc, new object[] { w });
            else SendData(data, sender, RepRpc, w);
            return reply;
        }

        /// <summary>
        /// The wire order is id, kind as an int, amount, late, data bytes and closed. Data that is
        /// not a byte array is written as an empty array. Readers must follow this order.
        /// </summary>
        private static ZPackage ReplyWire(ChestReply reply)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(reply.Id);
            pkg.Write((int)reply.Kind);
            pkg.Write(reply.Amount);
            pkg.Write(reply.Late);
            pkg.Write(reply.Data as byte[] ?? new byte[0]);
            pkg.Write(reply.Closed);
            return pkg;
        }

        /// <summary>
        /// Resolves a peer id to a player. The host uses the local player's character, and other
        /// peers use their character id, with readiness taken from the peer. Returns null for id 0,
        /// missing managers, a missing character ZDO, or when ChestAuthorityRules.Identified
        /// rejects the combination.
        /// </summary>
        private static Who Sender(long sender)
        {
            if (sender == 0 || ZNet.instance == null || ZDOMan.instance == null) return null;
            ZDOID character;
            bool ready = true;
            if (sender == ZNet.GetUID())
                character = Player.m_localPlayer != null
                    ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            else
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                ready = peer != null && peer.IsReady();
                character = peer == null ? ZDOID.None : peer.m_characterID;
            }
            ZDO zdo = character.IsNone() ? null : ZDOMan.instance.GetZDO(character);
            if (zdo == null) return null;
            long id = zdo.GetLong(ZDOVars.s_playerID, 0L);
            if (!ChestAuthorityRules.Identified(ready, character.UserID, sender, zdo.GetOwner(), id))
                return null;
            return new Who { PlayerId = id, Position = zdo.GetPosition(),
                Dead = zdo.GetBool(ZDOVars.s_dead, false) };
        }

        /// <summary>
        /// A chest that does not check guard stones always allows access. Otherwise access fails
        /// only when the chest lies inside at least one enabled area and none of the covering areas
        /// was created by the player or permits them.
        /// </summary>
        private static bool WardAccess(Container c, long playerId)
        {
            if (!c.m_checkGuardStone) return true;
            bool within = false;
            foreach (PrivateArea area in PrivateArea.m_allAreas)
            {
                if (area == null || !area.IsEnabled()
                    || !area.IsInside(c.transform.position, 0f)) continue;
                within = true;
                if (area.m_piece.GetCreator() == playerId || area.IsPermitted(playerId))
                    return true;
            }
            return !within;
        }

        /// <summary>
        /// Passes every check to ChestShareRules.Authorized: identified, alive, distance (infinite
        /// when the player is unknown), chest access, ward access, and an unexpired session when
        /// requireSession is set.
        /// </summary>
        private static bool Authorized(Container c, long sender, Who who, bool requireSession,
            float reach = 5f)
        {
            Dictionary<long, double> open;
            double until;
            bool session = !requireSession
                || (Sessions.TryGetValue(c, out open) && open.TryGetValue(sender, out until)
                    && Now <= until);
            return ChestShareRules.Authorized(who != null, who != null && !who.Dead,
                who == null ? float.PositiveInfinity : Vector3.Distance(who.Position, c.transform.position),
                who != null && c.CheckAccess(who.PlayerId), who != null && WardAccess(c, who.PlayerId),
                session, reach);
        }

        /// <summary>
        /// Only the sequencer tracks sessions. Closing removes the sender. Opening requires
        /// authorization at reach 106 without a session, then sets the sender's expiry to Now +
        /// 3.0, and each reopen refreshes it. Capability 6 is sent back when the rules allow
        /// advertising.
        /// </summary>
        private static void Session(Container c, long sender, bool open)
        {
            if (!On()) return;
            if (!Sequencer(c)) return;
            Dictionary<long, double> map;
            if (!open)
            {
                if (Sessions.TryGetValue(c, out map)) map.Remove(sender);
                return;
            }
            if (!Authorized(c, sender, Sender(sender), false, 106f)) return;
            if (!Sessions.TryGetValue(c, out map)) Sessions[c] = map = new Dictionary<long, double>();
            map[sender] = Now + 3.0;
            if (ChestOperationRules.Advertises(Enabled, TrustedOperations()))
                c.m_nview.InvokeRPC(sender, CapabilityRpc,
                    new object[] { 6 });
        }

        /// <summary>
        /// Acts only on a non-server client and only for actions sent by Server. _forced holds the
        /// chest for the duration and is cleared in finally. Action 1 calls MoveAll between the
        /// player and chest inventories and fires m_onTakeAllSuccess. Action 2 stacks with StackAll
        /// and plays the move effect only when something stacked.
        /// </summary>
        private static void OnAction(Container c, long sender, int action)
        {
            if (!On()) return;
            Player player = Player.m_localPlayer;
            if (sender != Server || ZNet.instance.IsServer() || player == null || c == null
                || c.m_nview == null || !c.m_nview.IsValid()) return;
            _forced = c;
            try
            {
                LoadChecked(c);
                if (action == 1)
                {
                    player.GetInventory().MoveAll(c.m_inventory);
                    if (c.m_onTakeAllSuccess != null) c.m_onTakeAllSuccess();
                }
                else if (action == 2
                    && c.m_inventory.StackAll(player.GetInventory(), true) > 0
                    && InventoryGui.instance != null)
                    InventoryGui.instance.m_moveItemEffects.Create(
                        c.transform.position, Quaternion.identity);
            }
            catch (Exception ex) { MwLog.Debug("chest action failed: " + ex.GetType().Name); }
            finally { _forced = null; }
        }

        /// <summary>
        /// Returns false at once when this revision is already marked unreadable. On a revision
        /// change it snapshots the contents, size, revision and loading flag, calls Load, and
        /// restores all of them when LoadHolds rejects the result. Every false result records the
        /// revision in Unreadable, so loading is not retried until the revision changes.
        /// </summary>
        private static bool LoadChecked(Container c)
        {
            ZDO zdo = c.m_nview.GetZDO();
            uint unreadable;
            if (Unreadable.TryGetValue(c, out unreadable) && unreadable == zdo.DataRevision)
                return false;
            if (c.m_lastRevision != zdo.DataRevision)
            {
                global::Inventory inv = c.m_inventory;
                // The contents are copied with ToList so the snapshot is a separate list from the
                // one Load refills.
                List<ItemDrop.ItemData> keep = inv.m_inventory.ToList();
                int width = inv.m_width, height = inv.m_height;
                uint last = c.m_lastRevision;
                bool wasLoading = c.m_loading;
                bool damaged = false;
                try { c.Load(); }
                catch (Exception ex) { damaged = true; MwLog.Debug("chest load failed: " + ex.GetType().Name); }
                if (!ChestShareRules.LoadHolds(damaged,
                    zdo.GetString(ZDOVars.s_items, "").Length != 0))
                {
                    inv.m_inventory.Clear();
                    inv.m_inventory.AddRange(keep);
                    inv.m_width = width;
                    inv.m_height = height;
                    inv.UpdateTotalWeight();
                    c.m_lastRevision = last;
                    c.m_loading = wasLoading;
                    Unreadable[c] = zdo.DataRevision;
                    return false;
                }
            }
            if (ChestShareRules.Shows(c.m_lastRevision, zdo.DataRevision)) return true;
            Unreadable[c] = zdo.DataRevision;
            return false;
        }

        /// <summary>
        /// Loads at most once per ZDO revision and skips while Busy. Seen is updated only on
        /// success, so a failed or skipped load is tried again on the next call.
        /// </summary>
        public static void Sync(Container c)
        {
            ZDO zdo = c.m_nview.GetZDO();
            uint seen;
            if (Seen.TryGetValue(c, out seen) && seen == zdo.DataRevision) return;
            if (Busy()) return;
            if (LoadChecked(c)) Seen[c] = zdo.DataRevision;
        }

        // Bound once per routed instance rather than once per announce.
        private static void BindGone()
        {
            // Each handler's hash is removed before Register is called. OldNames entries are only
            // removed and never registered again.
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null || routed == _routed) return;
            _routed = routed;
            routed.m_functions.Remove(GoneRpc.GetStableHashCode());
            routed.Register<ZPackage>(GoneRpc, OnGone);
            routed.m_functions.Remove(GoneSrvRpc.GetStableHashCode());
            routed.Register<ZPackage>(GoneSrvRpc, OnGoneFromServer);
            foreach (string name in new[] { KeepRpc, QueryRpc, AckSrvRpc }.Concat(OldNames))
                routed.m_functions.Remove(name.GetStableHashCode());
            routed.Register<ZPackage>(KeepRpc, OnKeep);
            routed.Register<ZPackage>(QueryRpc, OnQuery);
            routed.Register<ZPackage>(AckSrvRpc, OnAckServer);
        }

        /// <summary>
        /// Removes every routed name, saves the gone store if it is dirty, and clears the pending
        /// queries.
        /// </summary>
        private static void UnbindGone()
        {
            if (_routed != null)
                foreach (string name in new[] { GoneRpc, GoneSrvRpc, KeepRpc, QueryRpc, AckSrvRpc }.Concat(OldNames))
                    _routed.m_functions.Remove(name.GetStableHashCode());
            _routed = null;
            if (_goneDirty && _gone != null) SaveGone();
            _gone = null;
            _goneDirty = false;
            Queries.Clear();
        }

        /// <summary>
        /// Only the chest's owner announces. The chest joins Destroying at once, so Serve and OnAck
        /// stop handling it. Retirement is noted before the CanAnnounce check. The finally drops
        /// the owner, session and capability state even when the announcement fails.
        /// </summary>
        private static void AnnounceGone(Container c)
        {
            try
            {
                if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
                Destroying.Add(c);
                ZRoutedRpc routed = ZRoutedRpc.instance;
                if (routed == null || ZNet.instance == null) return;
                ZDO zdo = c.m_nview.GetZDO();
                bool valid;
                List<ChestReply> ledger = ReadApplied(zdo, out valid);
                NoteRetired(zdo, ledger, valid);
                if (!ChestGoneRules.CanAnnounce(valid, ledger))
                {
                    MwLog.Debug("chest gone notice skipped: ledger incomplete");
                    return;
                }
                // fenced is true when no lost epoch is stored. When it is false, the per-player
                // loop sends nothing, while the server path still sends with fenced written as
                // false.
                bool fenced = zdo.GetLong(LostEpochHash, 0L) == 0L;
                Dictionary<long, double> open;
                bool viewersOnline = Sessions.TryGetValue(c, out open) && open.Count > 0;
                ZDOID lid = Identity(zdo);
                if (lid.IsNone()) return;
                if (ChestGoneStore.WorthKeeping(ledger.Count, viewersOnline))
                    KeepOnServer(lid, ledger);
                // remoted records which client uids got GoneRpc, so the peer loop does not send
                // them a second notice.
                var remoted = new HashSet<long>();
                foreach (Player other in Player.s_players.ToList())
                {
                    if (!fenced) break;
                    if (other == null || other.m_nview == null || !other.m_nview.IsValid()
                        || other.GetPlayerID() == 0L) continue;
                    long clientUid = other.GetZDOID().UserID;
                    if (clientUid == ZNet.GetUID()) continue;
                    // A null packet means the ledger holds nothing for that player.
                    byte[] packed = ChestGoneRules.PacketFor(ledger, other.GetPlayerID());
                    if (packed == null) continue;
                    ZPackage pkg = new ZPackage();
                    pkg.Write(lid.UserID);
                    pkg.Write(lid.ID);
                    pkg.Write(packed);
                    routed.InvokeRoutedRPC(clientUid, GoneRpc, pkg);
                    remoted.Add(clientUid);
                }
                if (ZNet.instance.IsServer())
                    foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToList())
                    {
                        if (peer == null || !peer.IsReady()) continue;
                        long playerUid = PlayerIdOfPeer(peer.m_uid);
                        if (playerUid == 0L || remoted.Contains(peer.m_uid)
                            || peer.m_uid == ZNet.GetUID()) continue;
                        byte[] packed = ChestGoneRules.PacketFor(ledger, playerUid);
                        if (packed == null) continue;
                        ZPackage pkg = new ZPackage();
                        pkg.Write(lid.UserID);
                        pkg.Write(lid.ID);
                        pkg.Write(packed);
                        // The server package adds the fenced flag after the packed ledger, and
                        // OnGoneFromServer reads it in that order.
                        pkg.Write(fenced);
                        routed.InvokeRoutedRPC(peer.m_uid, GoneSrvRpc, pkg);
                    }
                // The local player's own entries are settled directly, with no RPC.
                if (Player.m_localPlayer != null
                    && ChestGoneRules.PacketFor(ledger, Player.m_localPlayer.GetPlayerID()) != null)
                    SettleGone(lid, ZNet.GetUID(),
                        ChestGoneRules.ForSender(ledger, Player.m_localPlayer.GetPlayerID()), false,
                        fenced);
            }
            catch (Exception ex)
            { MwLog.Debug("chest gone notice failed: " + ex.GetType().Name); }
            finally
            {
                if (c != null) { Owners.Remove(c); Sessions.Remove(c);
                    CapableOwners.Remove(c); }
            }
        }

        /// <summary>
        /// Ignores packages larger than 1 MiB. It reads the chest user, the chest id and the ledger
        /// filtered for the local player's id, then settles with SettleGone's remaining arguments
        /// left at their defaults.
        /// </summary>
        private static void OnGone(long sender, ZPackage pkg)
        {
            if (!On()) return;
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || pkg == null || pkg.Size() > 1024 * 1024)
                    return;
                ZDOID chest = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
                List<ChestReply> ledger;
                if (!ChestGoneRules.TryDecode(pkg.ReadByteArray(), player.GetPlayerID(), out ledger))
                { MwLog.Debug("chest gone packet ignored"); return; }
                SettleGone(chest, sender, ledger, false);
            }
            catch (Exception ex)
            { MwLog.Debug("chest gone packet failed: " + ex.GetType().Name); }
        }

        private static void OnGoneFromServer(long sender, ZPackage pkg)
        {
            if (!On()) return;
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || pkg == null || pkg.Size() > 1024 * 1024
                    || ZRoutedRpc.instance == null) return;
                // Sender-validated: a record trims the ledger of whatever chest
                // the packet names, so it must come from the server.
                if (!ChestGoneRules.Accepts(sender,
                    ZRoutedRpc.instance.GetServerPeerID(), true, 0)) return;
                // Read order: chest user, chest id, packed ledger, fenced flag, then an optional
                // dropStale flag.
                ZDOID chest = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
                List<ChestReply> ledger;
                if (!ChestGoneRules.TryDecode(pkg.ReadByteArray(), player.GetPlayerID(), out ledger))
                { MwLog.Debug("chest gone record ignored"); return; }
                bool fenced = pkg.ReadBool();
                // dropStale is an optional trailing bool that is read only when bytes remain, so a
                // package without it means false.
                bool dropStale = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
                // Sendable acks with a positive id for this chest whose ids are missing from the
                // received ledger are dropped. ToList takes a snapshot before Drop changes the
                // collection.
                if (dropStale)
                    foreach (AckLedger.Item stale in Acks.For(player.GetPlayerID(),
                        ZNet.instance.GetWorldUID()).Where(a => a.Sendable && a.Id > 0
                        && a.ChestUser == chest.UserID && a.ChestObject == chest.ID
                        && !ledger.Any(r => r.Id == a.Id)).ToList())
                        Acks.Drop(stale);
                SettleGone(chest, sender, ledger, true, fenced, dropStale);
            }
            catch (Exception ex)
            { MwLog.Debug("chest gone record failed: " + ex.GetType().Name); }
        }
    }
}

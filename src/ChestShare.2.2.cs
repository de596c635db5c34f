/*
 * Moves chests into and out of a sequenced sharing protocol, keeps unreadable chest bytes as
 * recovery evidence, and stores per-world closing books on disk. Enroll checks grants and
 * ownership, asks the owner by RPC to hand over or takes ownership as server, runs Retire to clear
 * any leftover state, and then EnrollInventory stamps identity, epoch, fence and sequencing flags.
 * Retire undoes this, raising the lost epoch and keeping evidence when no ledger can be read, and
 * writes a closing book that Evidence reads once the chest is gone. Pending transfers,
 * acknowledgements and pickups are written as JSON into the player's custom data and restored per
 * player. Init installs patches, the setting, teardown actions and RPC bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static partial class ChestShare
    {
        /// <summary>
        /// Writes the bytes to a recovery file named from the chest's stamped identity, or from its
        /// ZDOID when no identity exists yet. Null or empty input is ignored, a false return from
        /// Keep is logged as too large, and any exception is logged by type name only, so callers
        /// such as Retire and Enroll carry on.
        /// </summary>
        private static void KeepEvidence(ZDO zdo, byte[] stored)
        {
            if (stored == null || stored.Length == 0) return;
            try
            {
                var id = Identity(zdo);
                var name = id.IsNone()
                    ? ChestRecoveryFiles.Name(zdo.m_uid.UserID, zdo.m_uid.ID)
                    : ChestRecoveryFiles.Name(id.UserID, id.ID);
                if (!ChestRecoveryFiles.Keep(RecoveryPath, name, stored, DateTime.UtcNow))
                    MwLog.Warn("chest evidence too large to keep");
            }
            catch (Exception e) { MwLog.Warn("chest evidence not kept: " + e.GetType().Name); }
        }

        /// <summary>
        /// Takes a chest out of sequencing, dropping its in-memory tracking first. "careful" means
        /// a ledger was read and the chest is not marked uncertain. When it is not careful, the
        /// stored bytes are kept as evidence and every epoch issued so far is stamped lost. Fence
        /// value 2 marks the chest retired, and a closing book is written last.
        /// </summary>
        private static void Retire(ZDO zdo)
        {
            // Chests for which NativeFrozen holds are left alone, including their Sequencing and
            // Checked entries.
            if (zdo == null || NativeFrozen(zdo.m_uid)) return;
            Sequencing.Remove(zdo.m_uid);
            Checked.Remove(zdo.m_uid);
            try
            {
                var sequenced = zdo.GetBool(SequencedHash, false);
                // An owned chest that is not sequenced, not fenced at 1 and not marked uncertain
                // in either place has nothing to retire.
                if (!Owns(zdo) || (!sequenced && zdo.GetInt(FenceHash, 0) != 1 &&
                    !zdo.GetBool(UncertainHash, false) && !Uncertain.Contains(zdo.m_uid))) return;
                var epoch = zdo.GetLong(EpochHash, 0L);
                var stored = StoredItems(zdo);
                byte[] inventory, ledger;
                ChestLedger book = null;
                // Split separates bundled bytes into inventory and ledger parts. When they are not
                // bundled, the ledger is looked for in the saved trailer, but only if
                // ReadsLedgerApart is false for the current fence value.
                var bundled = ChestPublicationRules.Split(stored, out inventory, out ledger);
                var readable = bundled || (!ChestAuthorityRules.ReadsLedgerApart(zdo.GetInt(FenceHash, 0))
                    && SplitSavedLedger(zdo, out ledger));
                var careful = readable && ledger != null && !zdo.GetBool(UncertainHash, false) &&
                    !Uncertain.Contains(zdo.m_uid) && ChestLedgerRules.TryRead(ledger, out book);
                if (!careful)
                {
                    KeepEvidence(zdo, stored);
                    // The lost epoch only rises: with epoch 7 and a lost epoch of 4 it becomes 7,
                    // and with a lost epoch of 9 it stays 9.
                    Own.Set(zdo, LostEpochHash, Math.Max(zdo.GetLong(LostEpochHash, 0L),
                        epoch));
                    NoteLost(zdo);
                }
                // Applied keeps the ledger bytes when it was read, and an empty array otherwise.
                Own.Set(zdo, AppliedHash, careful ? ledger : new byte[0]);
                // Restores the plain inventory bytes so the stored items no longer carry the
                // ledger bundle.
                if (bundled && inventory != null) Own.Items(zdo, inventory);
                if (careful) ContainerWorldProjection.ClearSavedTrailer(zdo);
                if (sequenced)
                {
                    // The checked addition throws at long.MaxValue. The catch below logs it, and
                    // the writes already made stay in place.
                    Own.Set(zdo, EpochHash, checked(epoch + 1L));
                    Own.Set(zdo, SequencedHash, false);
                    Own.Set(zdo, NativeHash, 0L);
                }
                // EnrollInventory sets 1 and this sets 2. Retire's entry test and ReadsLedgerApart
                // both read this value.
                Own.Set(zdo, FenceHash, 2);
                Own.Set(zdo, UncertainHash, false);
                Uncertain.Remove(zdo.m_uid);
                // Applied replies reach the book only from a ledger that was actually read.
                // Otherwise the book gets null.
                CloseBook(zdo, careful && book != null ? book.Applied : null);
            }
            catch (Exception e) { MwLog.Warn("chest not retired: " + e.GetType().Name); }
        }

        /// <summary>
        /// Uses one file per world UID under the BepInEx config folder. World 0 is used when there
        /// is no ZNet.
        /// </summary>
        private static string ClosedPath(long world)
        {
            return System.IO.Path.Combine(Paths.ConfigPath,
                "cyribex.inventory.chestclosed." + world + ".bin");
        }

        /// <summary>
        /// Caches the store for the current world and reloads it when the world UID changes. A
        /// failed load falls back to an empty store, so later calls still work.
        /// </summary>
        private static ChestClosedStore ClosedBooks()
        {
            var world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            if (_closed != null && _closedWorld == world) return _closed;
            _closedWorld = world;
            _closedDirty = false;
            try
            {
                _closed = ChestClosedFiles.Load(ClosedPath(world));
            }
            catch (Exception e)
            {
                _closed = new ChestClosedStore();
                MwLog.Warn("chest closing books not read: " + e.GetType().Name);
            }
            return _closed;
        }

        /// <summary>
        /// Records the chest's epoch, lost-through epoch and applied replies under its stamped
        /// identity. The file is marked dirty and the next save is scheduled for Now + 5. A chest
        /// without an identity gets no book.
        /// </summary>
        private static void CloseBook(ZDO zdo, List<ChestReply> applied)
        {
            var id = Identity(zdo);
            if (id.IsNone()) return;
            try
            {
                ClosedBooks().Close(id.UserID, id.ID, zdo.GetLong(EpochHash, 0L),
                    zdo.GetLong(LostEpochHash, 0L), applied, UnixNow);
                _closedDirty = true;
                _nextClosedSave = Now + 5;
            }
            catch (Exception e)
            {
                MwLog.Warn("chest closing book not kept: " + e.GetType().Name);
            }
        }

        /// <summary>
        /// Trims old books before writing. The dirty flag is cleared only after a successful save,
        /// so a failed write is retried on a later call once the 30 back-off has passed.
        /// </summary>
        private static void SaveClosed()
        {
            if (!_closedDirty || _closed == null) return;
            _nextClosedSave = Now + 30;   // back off until the next write, whatever else goes wrong below
            try
            {
                _closed.Trim(UnixNow);
                ChestClosedFiles.Save(ClosedPath(_closedWorld), _closed);
                _closedDirty = false;
            }
            catch (Exception e)
            {
                MwLog.Warn("chest closing books not written: " + e.GetType().Name);
            }
        }

        // `standing` means the chest is still in the world and this is its book itself; otherwise
        // the book was written down when it closed.
        private static bool Evidence(ZDOID chest, out List<ChestReply> applied, out long epoch,
            out long lostThrough, out bool standing)
        {
            applied = null;
            epoch = 0;
            lostThrough = 0;
            standing = false;
            // Only identities in the negative UserID space with a nonzero ID are looked up, which
            // is the form EnrollInventory stamps.
            if (chest.UserID >= 0 || chest.ID == 0 || ZDOMan.instance == null) return false;
            // A chest still in the world is answered from its own ledger. An unreadable or
            // uncertain ledger yields false rather than falling back to a closed book.
            var zdo = FindStoredChest(chest);
            if (zdo != null)
            {
                standing = true;
                bool readable;
                var ledger = ReadLedger(zdo, out readable);
                if (!readable || Uncertain.Contains(zdo.m_uid)) return false;
                applied = ledger.Applied;
                epoch = zdo.GetLong(EpochHash, 0L);
                lostThrough = zdo.GetLong(LostEpochHash, 0L);
                return true;
            }
            // Once the chest is gone, the book written by CloseBook at retirement is the only
            // record left.
            var book = ClosedBooks().Find(chest.UserID, chest.ID);
            if (book == null) return false;
            applied = book.Applied;
            epoch = book.Epoch;
            lostThrough = book.LostThrough;
            return true;
        }

        /// <summary>
        /// Sets both the in-memory set and the ZDO flag. The checks in this file test either one.
        /// </summary>
        private static void MarkUncertain(ZDO zdo)
        {
            Uncertain.Add(zdo.m_uid);
            Own.Set(zdo, UncertainHash, true);
        }

        /// <summary>
        /// Also registers the chest with TrackRetire, passing no applied replies.
        /// </summary>
        private static void HoldUncertain(ZDO zdo)
        {
            MarkUncertain(zdo);
            TrackRetire(zdo, null, false);
        }

        /// <summary>
        /// Retires an owned chest only when ChestNativeRules.Orphaned judges it so, from its
        /// uncertain mark and its recovery trailer bytes.
        /// </summary>
        private static void RetireOrphan(ZDO zdo)
        {
            if (!Owns(zdo) || !ChestNativeRules.Orphaned(
                zdo.GetBool(UncertainHash, false) || Uncertain.Contains(zdo.m_uid),
                zdo.GetByteArray(RecoveryHash, null))) return;
            Retire(zdo);
        }

        /// <summary>
        /// A ready peer that has not announced support gets a hello deadline of Now + 3 when first
        /// seen, and allCapable becomes false. The result is false once any such peer is past its
        /// deadline. For example, a peer first seen at 100 has a deadline of 103 and is treated as
        /// silent at 104. The log line appears only on the first unsettled result after a settled
        /// one.
        /// </summary>
        private static bool CompatiblePeers(out bool allCapable)
        {
            allCapable = ZNet.instance != null;
            if (!allCapable) return false;
            ZNetPeer silent = null;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady() || Supports(peer.m_uid)) continue;
                allCapable = false;
                double asked;
                if (!HelloDue.TryGetValue(peer.m_uid, out asked)) HelloDue[peer.m_uid] = asked = Now + 3;
                if (Now > asked) { silent = peer; break; }
            }
            var settled = silent == null;
            if (_compatibleLogged && !settled)
                MwLog.Info("Shared chests: peer " + silent.m_uid + " has not sent a hello.");
            _compatibleLogged = settled;
            return settled;
        }

        /// <summary>
        /// Logs only when the sequencing state flips. The native count adds the NativeOnly chests
        /// to the data chests outside NativeOnly that have a native transfer or were handed back.
        /// </summary>
        private static void LogSequencing(bool sequencing)
        {
            if (_sequencingLogged == sequencing) return;
            _sequencingLogged = sequencing;
            var native = NativeOnly.Count + DataChests.Values.Count(d => !NativeOnly.Contains(d.Zdo.m_uid) &&
                (NativeTransfers.ContainsKey(d.Zdo.m_uid) || HandedBack(d.Zdo)));
            MwLog.Info("Shared chests: sequencing " + (sequencing ? "started" : "stopped")
                + " (sequenced=" + Sequencing.Count + ", native=" + native + ", asking="
                + (Asks.Count + DataAsks.Count) + ").");
        }

        /// <summary>
        /// Decides whether this peer may serve the open chest. MayServe gets the server role, the
        /// sequenced state, ownership, and whether the chest is uncertain in either place.
        /// </summary>
        private static bool Sequencer(Container c)
        {
            return ZNet.instance != null && c != null && c.m_nview != null && c.m_nview.IsValid() &&
                ChestAuthorityRules.MayServe(ZNet.instance.IsServer(),
                    Sequenced(c.m_nview.GetZDO()), c.m_nview.IsOwner(),
                    Uncertain.Contains(c.m_nview.GetZDO().m_uid) || c.m_nview.GetZDO().GetBool(UncertainHash, false));
        }

        /// <summary>
        /// Called per container. It either checks an already-sequenced chest or walks a new chest
        /// through grant, ownership and loading checks before enrolling it.
        /// </summary>
        private static void Enroll(Container c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.m_nview.m_ghost) return;
            var zdo = c.m_nview.GetZDO();
            if (!CanEnroll(zdo)) return;
            if (NativeOnly.Contains(zdo.m_uid)) return; // native protocol has frozen it

            if (Sequencing.Contains(zdo.m_uid))
            {
                // Steady state is inexpensive: only a changed revision is read again.
                uint seen;
                // A chest that is owned, not uncertain and whose DataRevision matches the last
                // checked revision is skipped. A changed revision rereads the ledger, and a failed
                // read or lost ownership retires the chest.
                var healthy = Owns(zdo) && !Uncertain.Contains(zdo.m_uid);
                if (healthy && Checked.TryGetValue(zdo.m_uid, out seen) && seen == zdo.DataRevision) return;
                var reread = false;
                if (healthy) ReadLedger(zdo, out reread);
                if (reread) { Checked[zdo.m_uid] = zdo.DataRevision; return; }
                Retire(zdo);
                return;
            }

            // When the grant is refused, any pending ask is dropped and the chest is fenced.
            if (!ChestGrantRules.MayEnrol(ChestGrantRules.GrantedHere(c.m_lastTakeAllTime), false))
            {
                Asks.Remove(c);
                FenceGrant(zdo.m_uid);
                return;
            }

            // A chest owned by another peer is asked for rather than taken.
            if (zdo.HasOwner() && !Owns(zdo)) { AskFor(c, zdo); return; }
            // Enrolment waits while the chest is in use or still loading.
            if (c.IsInUse() || c.m_loading) return;
            Asks.Remove(c);
            if (!zdo.HasOwner()) zdo.SetOwner(Server);

            // Retire runs first, so enrolment always starts from a retired chest.
            Retire(zdo);
            // Any leftover recovery trailer is kept as evidence and cleared before new bytes are
            // written.
            var stale = zdo.GetByteArray(RecoveryHash, null);
            if (stale != null && stale.Length > 0)
            {
                // Preserve the trailer's bytes before replacing them.
                KeepEvidence(zdo, stale);
                Own.Set(zdo, RecoveryHash, new byte[0]);
            }
            if (!LoadChecked(c)) return;
            EnrollInventory(zdo, c.m_inventory);
            // Recording the new revision keeps the container from treating its own write as a
            // remote change.
            c.m_lastRevision = zdo.DataRevision;
        }

        /// <summary>
        /// Writes the chest's inventory and ledger as one bundle and marks the chest sequenced.
        /// "protocolOwned" means the stored bytes are bundled but have no inventory part. An
        /// unreadable ledger is replaced by an empty one, after its bytes are kept and every issued
        /// epoch is marked lost.
        /// </summary>
        private static void EnrollInventory(ZDO zdo, global::Inventory inventory)
        {
            bool readable;
            var book = ReadLedger(zdo, out readable);
            var stored0 = StoredItems(zdo);
            byte[] inv0;
            var protocolOwned = ChestPublicationRules.Split(stored0, out inv0, out _) && inv0 == null;
            if (!readable)
            {
                KeepEvidence(zdo, protocolOwned ? stored0 : zdo.GetByteArray(AppliedHash, null));
                // Every revision the server may have issued is stamped gone.
                Own.Set(zdo, LostEpochHash,
                    Math.Max(zdo.GetLong(LostEpochHash, 0L), zdo.GetLong(EpochHash, 0L)));
                Own.Set(zdo, UncertainHash, false);
                book = new ChestLedger();
            }
            // With nothing stored, or only a ledger stored, the live inventory is serialized to
            // supply the inventory part.
            if (stored0 == null || protocolOwned)
            {
                var plain = new ZPackage();
                inventory.Save(plain);
                inv0 = plain.GetArray();
            }
            Own.Items(zdo, ChestPublicationRules.Join(inv0,
                ChestLedgerRules.Write(book.Applied, book.Spent, book.Stamp)));
            Own.Set(zdo, AppliedHash, new byte[0]);
            if (Identity(zdo).IsNone())
            {
                // A random GUID in the reserved high-bit identity space, so it cannot mimic a live object
                // reference.
                var guid = Guid.NewGuid().ToByteArray();
                // OR-ing with long.MinValue sets the top bit, so the UserID is always negative.
                // OR-ing with 1 makes the object ID odd and so never 0, which matches Evidence's
                // lookup test.
                Own.Set(zdo, IdentityUserHash, BitConverter.ToInt64(guid, 0) | long.MinValue);
                Own.Set(zdo, IdentityObjectHash, BitConverter.ToInt32(guid, 8) | 1);
            }
            // Each enrolment advances the epoch by one. The checked addition throws instead of
            // wrapping.
            Own.Set(zdo, EpochHash, checked(zdo.GetLong(EpochHash, 0L) + 1));
            Own.Set(zdo, BootHash, SessionId);
            // Fence 1 together with the sequenced flag is one of the states that Retire acts on.
            Own.Set(zdo, FenceHash, 1);
            Own.Set(zdo, SequencedHash, true);
            Own.Set(zdo, NativeHash, 0L);
            Sequencing.Add(zdo.m_uid);
            // Indexes the ZDO by its stamped identity as well as by its ZDOID.
            StoredChests[Identity(zdo)] = zdo;
            TrackRetire(zdo, book.Applied, true);
            Checked[zdo.m_uid] = zdo.DataRevision;
        }

        /// <summary>
        /// Keeps one ask state per container, which restarts when the owner changes, when
        /// StartsOver says so, or when the open state flips. Asks are spaced by Next. After a full
        /// round, the chest rests for Rest(Rounds) and a one-time warning is logged.
        /// </summary>
        private static void AskFor(Container c, ZDO zdo)
        {
            var owner = zdo.GetOwner();
            if (!Supports(owner)) return;
            var open = zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
            ChestShare.Ask rounds;
            if (!Asks.TryGetValue(c, out rounds) || ChestAskRules.StartsOver(rounds.Owner, owner, false) ||
                rounds.Open != open)
                Asks[c] = rounds = new Ask { Owner = owner, Open = open };
            if (Now < rounds.Next) return;
            if (ChestAskRules.RoundOver(rounds.Count))
            {
                rounds.Count = 0;
                rounds.Rounds++;
                rounds.Next = Now + ChestAskRules.Rest(rounds.Rounds);
                MwLog.WarnOnce("chest-ask:" + zdo.m_uid, "A chest was not handed over for sharing by its owner; it is asked for again later");
                return;
            }
            // Attempts made while the chest is open are not counted, so an open chest keeps being
            // asked every 2 without ever reaching the rest.
            if (!open) rounds.Count++;               // while it is open the user is there to see it refused
            rounds.Next = Now + 2;
            // Sends the current OwnerRevision, which Handover compares so a stale request is
            // ignored.
            c.m_nview.InvokeRPC(owner, EnrollRpc, (int)zdo.OwnerRevision);
        }

        /// <summary>
        /// Resets every ask aimed at this owner in both tables, so the next pass asks again at
        /// once. It is called when the owner's hello marks it capable.
        /// </summary>
        private static void AskAgain(long owner)
        {
            foreach (var rounds in Asks.Values.Concat(DataAsks.Values))
            {
                if (rounds.Owner != owner) continue;
                rounds.Count = 0;
                rounds.Rounds = 0;
                rounds.Next = 0;
            }
        }

        /// <summary>
        /// Runs on a client when the server asks for a chest. It ignores senders other than the
        /// server and refuses on the server itself. It hands over only when MayHandOver agrees on
        /// ownership, a matching revision, loading state and grant.
        /// </summary>
        private static void Handover(Container c, long sender, int revision, bool again = false)
        {
            if (!On()) return;
            if (sender != Server || ZNet.instance.IsServer()) return;
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
            var zdo = c.m_nview.GetZDO();
            if (!CanEnroll(zdo)) return;
            if (NativeOnly.Contains(zdo.m_uid)) return;
            var granted = ChestGrantRules.GrantedHere(c.m_lastTakeAllTime);
            if (!ChestGrantRules.MayHandOver(c.m_nview.IsOwner(), zdo.OwnerRevision == revision,
                c.m_loading, granted)) return;
            var returning = HandedBack(zdo);
            // A chest that is not being returned stays with its user while in use. The server's
            // next request asks again.
            if (!returning && ContainerAccess.InUse(c)) return; // their interaction continues first; a repeat asks again
            // A returning chest that is not ready stores only the latest revision, with a deadline
            // of Now + 10. A repeat call marked again does not overwrite it.
            if (returning && !ReadyToReturn(c, zdo))
            {
                // Remember only the current revision until it is ready to return.
                if (!again) ReturnAsks[c] = new ReturnAsk { Revision = revision, Until = Now + 10 };
                return;
            }
            try
            {
                if (returning)
                {
                    // Publish the peer's open/lid state with this custody before giving its
                    // native write authority away, or the released chest could appear frozen closed.
                    if (c.m_inUse) c.SetInUse(false);
                    zdo.IncreaseDataRevision();
                    c.m_lastRevision = zdo.DataRevision;
                }
                else if (ChestShareRules.Shows(c.m_lastRevision, zdo.DataRevision)) c.Save();
                zdo.SetOwner(Server);
                // Handing records a deadline of Now + 10 for this container.
                Handing[c] = Now + 10;        // the owner stops writing once the transfer applies
                if (IsViewed(c)) _viewed = c;
                if (returning)
                {
                    ReturnAsks.Remove(c);
                    _nextSession = 0;
                    // Pushes the ZDO to the server immediately rather than waiting for normal
                    // sync.
                    ZDOMan.instance.ForceSendZDO(Server, zdo.m_uid);
                }
            }
            catch (Exception e) { MwLog.Debug("chest not handed over: " + e.GetType().Name); }
        }

        /// <summary>
        /// Flattens a pending entry into its saved form. Proof 1 means proven, StationDrop is saved
        /// only when a drop point was set, and the outcome is kept as reply wire bytes.
        /// </summary>
        private static SavedTransfer Transfer(ChestPending<PendingState>.Entry e)
        {
            var saved = new SavedTransfer();
            saved.Id = e.Id;
            saved.PlayerId = e.State.PlayerId;
            saved.WorldId = e.State.WorldId;
            saved.ChestUser = e.State.ChestId.UserID;
            saved.ChestObject = e.State.ChestId.ID;
            saved.Kind = (int)e.Kind;
            saved.Amount = e.Amount;
            saved.X = e.State.Target.x;
            saved.Y = e.State.Target.y;
            saved.Delivered = e.State.Delivered;
            saved.Wire = e.State.Wire;
            saved.Item = e.State.ItemWire;
            saved.Proof = e.State.Unproven ? 0 : 1;
            saved.StationDrop = e.State.DropSet
                ? new[] { e.State.DropAt.x, e.State.DropAt.y, e.State.DropAt.z } : null;
            saved.Outcome = e.Outcome == null ? null : ReplyWire(e.Outcome).GetArray();
            return saved;
        }

        private static void SaveForLocalPlayer()
        {
            var player = Player.m_localPlayer;
            if (player != null) SavePending(player);
        }

        /// <summary>
        /// Restores this player first when a different player was loaded, so one player's state is
        /// not saved under another. Each list is written as JSON, and its key is removed when the
        /// list is empty.
        /// </summary>
        private static void SavePending(Player p)
        {
            if (p != _loadedPlayer) RestorePending(p);
            var escrow = Pending.Entries.Where(e => e.State.PlayerId == p.GetPlayerID()).Select(Transfer).ToList();
            // Transfers this save cannot hold ride along unread, exactly as
            // acknowledgements do — else the next save drops the only surviving record.
            escrow = ChestEscrowRules.Merge(escrow, Kept, p.GetPlayerID());
            if (escrow.Count == 0) p.m_customData.Remove(EscrowKey);
            else p.m_customData[EscrowKey] = Newtonsoft.Json.JsonConvert.SerializeObject(escrow);
            var acks = Receipts.Save(Acks.Items, p.GetPlayerID());
            if (acks.Count == 0) p.m_customData.Remove(AckKey);
            else p.m_customData[AckKey] = Newtonsoft.Json.JsonConvert.SerializeObject(acks);
            var pickups = Pickups.Items.Where(r => r.PlayerId == p.GetPlayerID()).ToList();
            if (pickups.Count == 0) p.m_customData.Remove(PickupKey);
            else p.m_customData[PickupKey] = Newtonsoft.Json.JsonConvert.SerializeObject(pickups);
        }

        /// <summary>
        /// Switching to another player clears every per-player queue and resets the retry state of
        /// all pending entries before this player's records are loaded.
        /// </summary>
        private static void RestorePending(Player p)
        {
            if (p == null || p.GetPlayerID() == 0) return;
            if (_loadedPlayer != p)
            {
                Queries.Clear();
                Receipts.Clear();
                ReconcileReceipts.Clear();
                ReconcileAnswered.Clear();
                Pickups.Clear();
                ReconcilePickups.Clear();
                _nextCompensation = 0;
                foreach (var entry in Pending.Entries)
                {
                    entry.State.ServerIncomplete = false;
                    entry.State.RetryCount = 0;
                }
            }
            _loadedPlayer = p;
            RestorePickups(p);
            Acks.DropPlayersOtherThan(p.GetPlayerID());
            RestoreAcks(p);
            // Rows kept for another version belong only to the current player.
            Kept.RemoveAll(k => k.PlayerId != p.GetPlayerID());
            if (!p.m_customData.TryGetValue(EscrowKey, out var escrow)) return;
            try
            {
                // An unreadable file must stay here for a newer version to read.
                var saved = ChestEscrowRules.Read(escrow);
                if (saved == null) return;
                var readable = new List<KeyValuePair<SavedTransfer, ChestRequest>>();
                var before = Kept.Count;
                // Split sorts the saved rows into readable pairs and rows added to Kept. It is
                // given a test for ids that are already pending.
                ChestEscrowRules.Split(saved, p.GetPlayerID(),
                    id => Pending.Find(id) != null, readable, Kept);
                if (Kept.Count > before)
                    MwLog.Warn("chest transfers kept for another version: " + (Kept.Count - before));
                foreach (var entry in readable)
                {
                    var s = entry.Key;
                    var req = entry.Value;
                    if (!ChestAuthorityRules.SameChest(req.ChestUser, req.ChestObject,
                        s.ChestUser, s.ChestObject))
                    {
                        if (!Kept.Any(k => k.Id == s.Id && k.PlayerId == s.PlayerId)) Kept.Add(s);
                        continue;     // a row that contradicts its own request is kept, not resent
                    }
                    // Restored entries get Now as both timestamps. A saved outcome is replayed
                    // only when its reply id matches the row.
                    Pending.Add(s.Id, req.Kind, s.Amount, Now, Now,
                        RestoreTransferState(s, req));
                    ChestReply reply;
                    if (s.Outcome != null && ChestShareRules.TryReply(s.Outcome, out reply) && reply.Id == s.Id)
                        Pending.Receive(reply);
                }
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // Damaged escrow is set aside under its own key.
                if (!p.m_customData.ContainsKey(UnreadKey)) p.m_customData[UnreadKey] = escrow;
                MwLog.Warn("chest escrow could not be read and was set aside");
            }
        }

        /// <summary>
        /// A drop point is accepted only for a Put with Purpose 2 and exactly three finite
        /// coordinates. Otherwise DropSet is false. Every restored transfer is marked as saved and
        /// in need of reconciliation.
        /// </summary>
        private static PendingState RestoreTransferState(SavedTransfer saved, ChestRequest request)
        {
            var drop = saved.StationDrop;
            var dropKnown = request.Kind == ReqKind.Put && request.Purpose == 2 &&
                drop != null && drop.Length == 3 && drop.All(coordinate =>
                    !float.IsNaN(coordinate) && !float.IsInfinity(coordinate));
            return new PendingState
            {
                PlayerId = saved.PlayerId, WorldId = saved.WorldId,
                ChestId = new ZDOID(saved.ChestUser, saved.ChestObject),
                Target = new Vector2i(saved.X, saved.Y), Wire = saved.Wire, ItemWire = saved.Item,
                ItemKey = request.Key, Delivered = saved.Delivered, Saved = true,
                NeedsReconciliation = true, Unproven = saved.Proof == 0, DropSet = dropKnown,
                DropAt = dropKnown ? new Vector3(drop[0], drop[1], drop[2]) : default
            };
        }

        /// <summary>
        /// Restore the recorded outcomes for this player; a save that cannot be read is set aside.
        /// </summary>
        private static void RestoreAcks(Player p)
        {
            // A player with no saved acknowledgements restores nothing.
            if (!p.m_customData.TryGetValue(AckKey, out var data)) return;
            try
            {
                var saved = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SavedChestAck>>(data);
                if (saved == null) return;
                foreach (var ack in saved)
                {
                    // Every confirmation restored here is owed to the player this save belongs to.
                    if (Receipts.Restore(ack, p.GetPlayerID()))
                    {
                        if (ack.Receipt != null) ReconcileReceipts.Add(ReceiptIdentity(ack.Receipt));
                        Acks.Owe(ack.ChestUser, ack.ChestObject, ack.Id, ack.World, p.GetPlayerID(), false, false);
                    }
                    else if (!p.m_customData.ContainsKey("miteren.cyribex.inventory.chest_acks.unread"))
                        p.m_customData["miteren.cyribex.inventory.chest_acks.unread"] = data;
                }
            }
            catch (Newtonsoft.Json.JsonException)
            {
                if (!p.m_customData.ContainsKey("miteren.cyribex.inventory.chest_acks.unread"))
                    p.m_customData["miteren.cyribex.inventory.chest_acks.unread"] = data;
                MwLog.Debug("chest acknowledgements could not be restored");
            }
        }

        internal static bool Trusted()
        {
            // True when ChestAuthRules.Trusted accepts this peer's server role and the vouch value
            // received from the server.
            return ZNet.instance != null && ChestAuthRules.Trusted(ZNet.instance.IsServer(),
                _vouched);
        }

        private static bool TrustedOperations()
        {
            // Same test for operations, using the separate vouch value set by the operations RPC.
            return ZNet.instance != null && ChestOperationRules.Trusted(ZNet.instance.IsServer(),
                _operationsVouched);
        }

        public static bool Enabled
        {
            // Requires the protocol patches to be ready, the setting to exist and be on, and
            // Trusted to hold.
            get { return _protocolReady && _on != null && _on.Value && Trusted(); }
        }

        public static int PendingCount
        {
            get { return Pending.Count; }
        }

        public static void Init(SettingsPage page)
        {
            // Blocks the built-in transfer path for sequenced chests and durably held chests. The
            // first teardown action restores it.
            ContainerAccess.TransferAllowed = c =>
                !Sequenced(c.m_nview?.GetZDO()) && !DurableNativeHold(c.m_nview?.GetZDO());
            Ledger.Add("inventory chest owner policy", delegate
            {
                ContainerAccess.TransferAllowed = null;
            });
            _protocolReady = false;
            // A server-policy toggle, on by default. Turning it on sends a hello again.
            _on = page.Toggle("chest_share", "Shared chests", true, SettingPolicy.Server, false);
            Action changed = () => { if (On()) SayHello(); };
            _on.Changed += changed;
            RegisterWorldReceipts();
            _harmony = new Harmony("miteren.cyribex.inventory.share");
            _harmony.PatchAll(typeof(Patches));
            _harmony.PatchAll(typeof(DataPatches));
            _harmony.PatchAll(typeof(NativePatches));
            LedgerTrack.Patch(_harmony, "inventory share");
            // Sharing stays unavailable unless the protocol patches check out after patching.
            _protocolReady = ProtocolPatchesReady();
            if (!_protocolReady)
                MwLog.Warn("shared chests unavailable: incomplete protocol patches");
            // The local player's pending state is saved before it is cleared, so a teardown does
            // not lose transfers.
            Ledger.Add("inventory share state", delegate
            {
                SaveForLocalPlayer();
                // Out-of-band pending state must never outlive its session.
                Pending.Clear(); _loadedPlayer = null;
                _on = null;
                Kept.Clear(); Acks.DropWorldsOtherThan(-1L);
                UnbindGone(); UnbindVouch(); Forget();
                _session = 0; _closed = null; _closedDirty = false;
            });
            Ledger.Add("inventory share rpcs", delegate
            {
                foreach (var chest in UnityEngine.Object.FindObjectsOfType<Container>()) UnbindRpcs(chest);
            });
            Ledger.Add("inventory share stop", delegate
            {
                // Unsubscribes the change handler and stops the live session if one is running.
                _on.Changed -= changed;
                if (_live) { _live = false; Stop(); }
            });
            // Peers already connected when Init runs get bound here. The server binds hello
            // handlers and a client binds vouch handlers.
            if (ZNet.instance != null)
                foreach (var peer in ZNet.instance.GetPeers().ToList())
                {
                    if (ZNet.instance.IsServer()) BindHello(peer);
                    else BindVouch(peer);
                }
        }

        /// <summary>
        /// Server side. Logs the first hello from each peer. ChestWordRules.Hello decides whether
        /// to mark the peer capable and reset its asks, and whether to send the welcome.
        /// </summary>
        private static void BindHello(ZNetPeer peer)
        {
            BindNativeServer(peer);
            peer.m_rpc.Register<int>(HelloRpc, (rpc, protocol) =>
            {
                if (LoggedHellos.Add(peer.m_uid))
                    MwLog.Info("Shared chests: hello from peer " + peer.m_uid +
                        " (protocol=" + protocol + ").");
                ChestWordRules.Hello(protocol, peer.IsReady(), On, () =>
                {
                    CapablePeers.Add(peer.m_uid);
                    AskAgain(peer.m_uid);
                }, () => Welcome(rpc));
            });
            peer.m_rpc.Register<ZPackage>(CustodyRpc, (rpc, pkg) => AnswerCustody(peer, pkg));
        }

        private static void Welcome(ZRpc rpc)
        {
            rpc.Invoke(BootRpc, SessionId);
            // Sends this server's session id and operations version 6 to the peer.
            rpc.Invoke(OperationVouchRpc, 6);
        }

        /// <summary>
        /// Client side. Registers the server's session, vouch, operations and custody-reply
        /// handlers on the server peer, and ignores a peer without an RPC.
        /// </summary>
        private static void BindVouch(ZNetPeer server)
        {
            if (server == null || server.m_rpc == null) return;
            BindNativeClient(server);
            server.m_rpc.Register<long>(BootRpc, (rpc, session) => ChestWordRules.Boot(session,
                On, value => _session = value));
            server.m_rpc.Register<int>(VouchRpc, (rpc, protocol) => ChestWordRules.Vouch(protocol,
                SharedOpen,
                value => _vouched = value,
                On, SayHello,
                () => _session = 0, HideShared));
            server.m_rpc.Register<int>(OperationVouchRpc, (rpc, version) =>
                ChestWordRules.Operations(version, On, value => _operationsVouched = value));
            server.m_rpc.Register<ZPackage>(CustodyReplyRpc, (rpc, pkg) => OnCustodyReply(pkg));
        }

        /// <summary>
        /// True only while live and the inventory GUI shows a sequenced container. The vouch
        /// handler uses it together with HideShared.
        /// </summary>
        private static bool SharedOpen()
        {
            var open = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
            return _live && open != null && Sequenced(open.m_nview?.GetZDO());
        }

        private static void HideShared()
        {
            if (InventoryGui.instance != null) InventoryGui.instance.Hide();
        }
    }
}

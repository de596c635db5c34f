/*
 * Keeps server-side records of chests that have vanished, so that pending chest deliveries can
 * still be settled. Clients send a chest's receipt ledger to the server (KeepOnServer to OnKeep),
 * which stores it in a per-world record store kept in a file. When a chest is gone, clients ask
 * for a settlement (AskServer to OnQuery). The server answers from the live chest's ledger if it
 * still stores the chest, otherwise from the closed books or the record store. Confirmations flow
 * back through SendAcks and OnAckServer, which prune the ledger or the record. SettleGone applies
 * a settlement to the local player's pending entries.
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
        /// Applies a settlement for a vanished chest to the local player's pending entries in the
        /// current world. Entries are marked as delivered-gone, ChestGoneRules.Resolve fills in
        /// their outcomes from the ledger, the profile is saved, and only then is Deliver called
        /// for each id that had no outcome beforehand, so the resolved state is on disk before any
        /// delivery runs.
        /// </summary>
        private static void SettleGone(ZDOID chest, long claimedOwner,
                                       List<ChestReply> ledger, bool fromServer,
                                       bool complete = true, bool retained = false)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null) return;
            long world = ZNet.instance.GetWorldUID();
            // This runs only for server answers, and it runs before and independently of the owner
            // check below, so every matching entry gets the server's completeness flag.
            if (fromServer)
                foreach (var w in Pending.Entries.Where(e => e.State.ChestId == chest
                    && e.State.PlayerId == p.GetPlayerID() && e.State.WorldId == world))
                    w.State.ServerIncomplete = !complete;
            // For an answer that did not come from the server, an entry matches only if
            // ChestGoneRules.Accepts agrees that the claimed owner fits the owner last recorded
            // for that entry.
            Func<ChestPending<PendingState>.Entry, bool> of = e => e.State.ChestId == chest
                && e.State.PlayerId == p.GetPlayerID() && e.State.WorldId == world
                && (fromServer || ChestGoneRules.Accepts(
                    claimedOwner, 0L, false, e.State.LastOwner));
            foreach (var w in Pending.Entries.Where(of)) w.State.GoneDelivery = true;
            // The ids are taken before Resolve runs, so only entries that were still open at this
            // point are delivered afterwards.
            var saved = Pending.Entries.Where(e => e.Outcome == null && of(e))
                .Select(e => e.Id).ToList();
            // When nothing is open, the GoneDelivery flags set above stay in place, but nothing is
            // resolved or saved.
            if (saved.Count == 0) return;
            ChestGoneRules.Resolve(Pending, of, p.GetPlayerID(), ledger, complete);
            SaveForLocalPlayer();
            foreach (var id in saved) Deliver(id, true, true);
        }

        /// <summary>
        /// There is one record file per world, keyed by the world UID, so records from different
        /// worlds never mix.
        /// </summary>
        private static string GonePath(long world) =>
            System.IO.Path.Combine(Paths.ConfigPath,
                $"cyribex.inventory.chestgone.{world}.bin");

        /// <summary>
        /// Wall-clock seconds, used for record timestamps and expiry, while the Now value used
        /// elsewhere drives the local timers.
        /// </summary>
        private static long UnixNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Returns the record store cached for the current world and reloads it when the world
        /// changes. World 0 is used when there is no network instance.
        /// </summary>
        private static ChestGoneStore GoneStore()
        {
            long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            if (_gone != null && _goneWorld == world) return _gone;
            _goneWorld = world; _gone = new ChestGoneStore(); _goneDirty = false;
            // If the read fails, the fresh empty store stays in place but is flagged Uncertain, so
            // later code does not take the missing records as proof that nothing exists.
            try { _gone = ChestGoneFiles.Load(GonePath(world)); }
            catch (Exception ex) { _gone.Uncertain = true; MwLog.Warn($"chest record read failed: {ex.GetType().Name}"); }
            return _gone;
        }

        /// <summary>
        /// The store is marked dirty and the next save is scheduled before the write is tried. A
        /// failed write therefore leaves the dirty flag set and the retry time in place.
        /// </summary>
        private static void SaveGone()
        {
            _goneDirty = true;
            _nextGoneSave = Now + 5.0;
            try
            {
                // Only the server expires records and narrows uncertainty, because only it can see
                // every stored object. Clients just write the file.
                if (ZDOMan.instance != null && ZNet.instance != null && ZNet.instance.IsServer())
                {
                    // The callback tells Expire whether a chest with the given id is still stored
                    // on the server.
                    _gone.Expire(UnixNow, (u, o) => FindStoredChest(new ZDOID(u, o)) != null);
                    // Uncertainty is narrowed to the identities of stored objects that are chests
                    // or whose prefab is unknown here. At most 4097 identities are passed.
                    if (_gone.Uncertain && ZNetScene.instance != null)
                        _gone.ScopeUncertainty(ZDOMan.instance.m_objectsByID.Values
                        .Where(z => ZNetScene.instance.GetPrefab(z.GetPrefab()) == null || IsChest(z))
                        .Where(z => !Identity(z).IsNone())
                        .Select(z => Tuple.Create(Identity(z).UserID, Identity(z).ID))
                        .Take(4097));
                }
                ChestGoneFiles.Save(GonePath(_goneWorld), _gone);
                _goneDirty = false;
            }
            catch (Exception ex) { MwLog.Debug($"chest record could not be saved: {ex.GetType().Name}"); }
        }

        /// <summary>Records in the chest record store; 0 before one is loaded.</summary>
        public static int GoneRecords => _gone != null ? _gone.Count : 0;

        /// <summary>Confirmations still owed to a server.</summary>
        public static int OwedAcks => Acks.Count;

        /// <summary>Ids a chest still holds that nothing has let go.</summary>
        public static int SpentCount(Container c)
        {
            // An absent or invalid network view counts as zero. The readability flag is ignored,
            // so the count comes from whatever ReadLedger returns.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return 0;
            bool _;
            return ReadLedger(c.m_nview.GetZDO(), out _).Spent.Count;
        }

        /// <summary>Operational only: every id the chest says has arrived.</summary>
        public static int LedgerCount(Container c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return 0;
            bool _;
            return ReadApplied(c.m_nview.GetZDO(), out _).Count;
        }

        /// <summary>Who a peer plays as. 0 when unknown.</summary>
        private static long PlayerIdOfPeer(long uid)
        {
            var who = Sender(uid);
            return who == null ? 0L : who.PlayerId;
        }

        /// <summary>Copy a chest's receipts to the server.</summary>
        private static void KeepOnServer(ZDOID chest, List<ChestReply> ledger)
        {
            // The packet layout is chest user id, chest object id, then the encoded ledger, which
            // is the order OnKeep reads. Packets over 1 MiB are dropped silently, since the server
            // would reject them anyway.
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(chest.UserID); pkg.Write(chest.ID);
            pkg.Write(ChestGoneStore.EncodeLedger(ledger));
            if (pkg.Size() > 1048576) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(KeepRpc, pkg);
        }

        /// <summary>
        /// Server handler for a stored ledger. It decodes the ledger, asks ChestGoneStore.MayKeep
        /// whether the sender may file it for this chest, and then adds it to the record store. The
        /// store is saved whether the add succeeds, keeps only part of the ledger, or refuses it.
        /// </summary>
        private static void OnKeep(long sender, ZPackage pkg)
        {
            if (!On()) return;
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()
                    || pkg == null || pkg.Size() > 1048576) return;
                var chest = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
                byte[] raw = pkg.ReadByteArray();
                if (!ChestGoneStore.TryDecodeLedger(raw, out var ledger)) return;
                ZDO zdo = FindStoredChest(chest);
                bool creating = zdo == null;
                // Whether the chest is still stored, whether it is a real chest, its current owner
                // and the sender all decide if the ledger may be kept.
                if (!ChestGoneStore.MayKeep(!creating, zdo != null && IsChest(zdo),
                    zdo?.GetOwner() ?? 0L, sender)) return;
                var store = GoneStore();
                // The store is marked dirty before the add, so a query arriving in between never
                // reports a settled answer.
                _goneDirty = true;
                // If the file cannot be prepared, the store is flagged Uncertain rather than the
                // request being rejected.
                try { ChestGoneFiles.Begin(GonePath(_goneWorld)); }
                catch (Exception) { store.Uncertain = true; }
                if (store.Add(chest.UserID, chest.ID, ledger, UnixNow, (u, o) =>
                        FindStoredChest(new ZDOID(u, o)) != null,
                        (zdo?.GetLong(LostEpochHash, 0L) ?? 0L) == 0L))
                { SaveGone(); return; }
                // When Add refuses, the log tells apart a record that was kept only in part from
                // one that was refused outright.
                if (store.IsPartial(chest.UserID, chest.ID))
                {
                    MwLog.Debug("chest record kept partial: store full");
                    SaveGone();
                }
                else
                {
                    SaveGone();
                    MwLog.Debug("chest record refused: store full");
                }
            }
            catch (Exception ex) { MwLog.Debug($"chest record failed: {ex.GetType().Name}"); }
        }

        /// <summary>
        /// A prefab counts as a chest when some Container in it, inactive ones included, sits on
        /// the prefab root or names the root as its root override. A null ZDO or a missing scene
        /// gives false.
        /// </summary>
        private static bool IsChest(ZDO zdo)
        {
            GameObject prefab = zdo != null && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            return prefab != null && prefab.GetComponentsInChildren<Container>(true).Any(c =>
                c.gameObject == prefab || (c.m_rootObjectOverride != null
                && c.m_rootObjectOverride.gameObject == prefab));
        }

        /// <summary>A settlement was asked for. A chest the server still stores
        /// answers from its own ledger; otherwise the closed books or the
        /// record store answer.</summary>
        private static void OnQuery(long sender, ZPackage pkg)
        {
            if (!On()) return;
            try
            {
                if (ZDOMan.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()
                    || ZRoutedRpc.instance == null || pkg == null
                    || pkg.Size() > 1048576) return;
                var chest = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
                // Only chest ids with a negative user id and a nonzero object id are answered.
                // Anything else is ignored.
                if (chest.UserID >= 0 || chest.ID == 0) return;
                long player = PlayerIdOfPeer(sender);
                if (player == 0) return;
                ZDO zdo = FindStoredChest(chest);
                if (zdo != null)
                {
                    // For a chest the server still stores, nothing is answered while its ledger is
                    // unreadable or the chest is marked Uncertain.
                    RetireOrphan(zdo);
                    var ledger = ReadLedger(zdo, out bool readable);
                    if (!readable || Uncertain.Contains(zdo.m_uid)) return;
                    var replies = ChestGoneRules.ForSender(ledger.Applied, player);
                    // The query may carry an optional request after the chest id. If it names this
                    // chest, is not yet applied for this player, and the epochs and deadline let
                    // ChestAuthorityRules prove it absent, a late, closed reply for it is added.
                    if (pkg.GetPos() < pkg.Size() && ChestShareRules.TryRequest(
                            pkg.ReadByteArray(), out var ask, true)
                        && ChestAuthorityRules.SameChest(ask.ChestUser,
                            ask.ChestObject, chest.UserID, chest.ID)
                        && !ledger.Applied.Any(r => r.Id == ask.Id && r.Sender == player)
                        && ChestAuthorityRules.CanProveAbsent(ask.Epoch,
                            zdo.GetLong(EpochHash, 0L), zdo.GetLong(LostEpochHash, 0L),
                            ask.Deadline, Now,
                            ledger.Applied.Any(r => r.Id == ask.Id && r.Sender == 0L)))
                        replies.Add(new ChestReply
                        {
                            Id = ask.Id, Kind = ask.Kind, Sender = player,
                            Late = true, Closed = true
                        });
                    byte[] rows = ChestGoneRules.PacketFor(replies, player);
                    // A null packet from PacketFor means no answer is sent at all.
                    if (rows == null) return;
                    send(rows, false);
                    return;
                }

                var record = GoneStore();
                List<ChestReply> fromRecord = record.Query(chest.UserID, chest.ID, player);
                // An answer counts as settled only when the store has no unsaved changes, has a
                // record for the chest, and that record is complete. For example, a full record
                // written but not yet saved gives false, so the closed books are consulted too.
                bool settled = !_goneDirty && fromRecord != null
                    && !record.IsPartial(chest.UserID, chest.ID);
                ChestClosedStore.Book book = settled
                    ? null : ClosedBooks().Find(chest.UserID, chest.ID);
                if (book != null)
                {
                    // Rows from the record store and the closed book are merged for this player.
                    // An optional custody question adds a row only for an id that is not already
                    // present.
                    var merged = ChestGoneRules.Merge(fromRecord, book.Applied, player);
                    if (pkg.GetPos() < pkg.Size() && ChestCustodyRules.Question(
                            pkg.ReadByteArray()) is ChestCustodyQuestion asked
                        && ChestAuthorityRules.SameChest(asked.ChestUser,
                            asked.ChestObject, chest.UserID, chest.ID)
                        && !merged.Any(r => r.Id == asked.Id))
                    {
                        var held = ChestCustodyRules.Outcome(asked, player,
                            book.Applied, book.Epoch, book.LostThrough, false, Now);
                        if (held != null) merged.Add(held);
                    }
                    byte[] rows = ChestGoneRules.PacketFor(merged, player);
                    if (rows == null) return;
                    send(rows, false);
                    return;
                }
                // Without a closed book, ChestGoneStore.MayAnswer decides whether the record store
                // alone may answer. A missing record is then sent as an empty row list.
                if (!ChestGoneStore.MayAnswer(false, fromRecord != null)) return;
                byte[] packet = ChestGoneRules.PacketFor(fromRecord ?? new List<ChestReply>(), player);
                if (packet == null) return;
                {
                    var reply = new ZPackage();
                    reply.Write(chest.UserID); reply.Write(chest.ID);
                    reply.Write(packet);
                    // The fourth field carries the settled flag, which the two branches above
                    // always send as false.
                    reply.Write(settled); reply.Write(true);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, GoneSrvRpc, reply);
                }

                // Sends one answer packet to this asker.
                void send(byte[] rows, bool fromMemory)
                {
                    var reply = new ZPackage();
                    reply.Write(chest.UserID); reply.Write(chest.ID);
                    reply.Write(rows);
                    reply.Write(fromMemory); reply.Write(true);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, GoneSrvRpc, reply);
                }
            }
            catch (Exception ex) { MwLog.Debug($"chest record query failed: {ex.GetType().Name}"); }
        }

        /// <summary>
        /// Server handler for confirmations, with packets capped at 4096 bytes. For a chest it
        /// still stores and owns, the confirmed ids are pruned from the live ledger. For a chest it
        /// no longer stores, they are settled in the closed books and the record store.
        /// </summary>
        private static void OnAckServer(long sender, ZPackage pkg)
        {
            if (!On()) return;
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()
                    || pkg == null || pkg.Size() > 4096) return;
                var chest = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
                long player = PlayerIdOfPeer(sender);
                if (player == 0) return;
                ZDO zdo = FindStoredChest(chest);
                if (zdo != null && pkg.GetPos() < pkg.Size())
                {
                    if (!ChestAckRules.TryDecode(pkg.ReadByteArray(), out var fromStored)) return;
                    // The live ledger is changed only for a sequenced chest that this server owns
                    // and that is not marked Uncertain.
                    if (!Sequencing.Contains(zdo.m_uid) || !Owns(zdo)
                        || Uncertain.Contains(zdo.m_uid)) return;
                    var live = ReadLedger(zdo, out bool readable);
                    if (!readable) return;
                    // The live ledger is loaded into a ChestOwner, the sender's confirmed ids are
                    // pruned, and the ledger is written back only when at least one entry was
                    // removed.
                    var booked = new ChestOwner(int.MaxValue);
                    booked.Reset(live, Now);
                    if (booked.Prune(player, fromStored, Now) > 0) WriteApplied(zdo, booked);
                    return;
                }
                // A stored chest without a payload, or a payload that cannot be decoded, ends here
                // with no change.
                if (zdo != null || pkg.GetPos() == pkg.Size()
                    || !ChestAckRules.TryDecode(pkg.ReadByteArray(), out var fromRow)) return;
                // The closed books are saved later through their dirty flag and a timer, while the
                // record store is saved right away.
                if (ClosedBooks().Settle(chest.UserID, chest.ID, player, fromRow) > 0)
                { _closedDirty = true; _nextClosedSave = Now + 5.0; }
                if (GoneStore().Ack(chest.UserID, chest.ID, player, fromRow) > 0) SaveGone();
            }
            catch (Exception ex) { MwLog.Debug($"chest record ack failed: {ex.GetType().Name}"); }
        }

        /// <summary>
        /// Sends a settlement query with retry backoff per chest and entry id. A new key is refused
        /// while 8 queries for the same chest are still waiting out their delay.
        /// </summary>
        private static void AskServer(ZDOID chest, byte[] request = null, long id = 0L)
        {
            if (ZRoutedRpc.instance == null) return;
            var key = new KeyValuePair<ZDOID, long>(chest, id);
            if (!Queries.TryGetValue(key, out var state))
            {
                if (Queries.Count(q => q.Key.Key == chest && Now < q.Value.Next) >= 8)
                    return;
                Queries[key] = state = new QueryRetry();
            }
            if (Now < state.Next) return;
            // The attempt count stops at 6, so the delay from ChestRetryRules.Delay stops growing
            // after that.
            state.Next = Now + ChestRetryRules.Delay(state.Attempts, false);
            if (state.Attempts < 6) state.Attempts++;
            var pkg = new ZPackage();
            pkg.Write(chest.UserID); pkg.Write(chest.ID);
            // The optional request is appended after the chest id, where OnQuery looks for a
            // trailing byte array.
            if (request != null) pkg.Write(request);
            ZRoutedRpc.instance.InvokeRoutedRPC(QueryRpc, pkg);
        }

        /// <summary>
        /// On an owner change, the retry state starts over: the retry count and the
        /// server-incomplete flag are cleared, and the query backoff for this entry is removed, so
        /// the next AskServer creates a fresh entry with zero attempts.
        /// </summary>
        private static void RefreshOwner(ChestPending<PendingState>.Entry entry, long owner)
        {
            if (!ChestRetryRules.OwnerChanged(entry.State.LastOwner, owner)) return;
            entry.State.LastOwner = owner;
            Pending.OwnerChanged(entry, Now);
            entry.State.RetryCount = 0;
            entry.State.ServerIncomplete = false;
            Queries.Remove(new KeyValuePair<ZDOID, long>(entry.State.ChestId, entry.Id));
        }

        private static void RefreshOwners()
        {
            foreach (var entry in Pending.Entries)
            {
                Container chest = entry.State.Chest;
                // Entries whose chest is not loaded are skipped, so their recorded owner stays as
                // it was.
                if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid()) continue;
                long owner = chest.m_nview.GetZDO().GetOwner();
                RefreshOwner(entry, owner);
            }
        }

        /// <summary>
        /// Sends owed confirmations at most every 2 units of Now. Ids of 0 are dropped, and the
        /// rest are grouped by chest. For a chest that is not loaded, confirmed ids go to the
        /// server's record handler and a settlement query is sent. For a loaded chest, ids go to
        /// the chest's owner by RPC.
        /// </summary>
        private static void SendAcks()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (Acks.Count == 0 || Now < _nextAck || !ReadyRestore(p)) return;
                _nextAck = Now + 2.0;
                long world = ZNet.instance.GetWorldUID();
                foreach (var item in Acks.For(p.GetPlayerID(), world)
                    .Where(i => i.Sendable && i.Id == 0).ToList()) Acks.Drop(item);
                foreach (var pair in Acks.For(p.GetPlayerID(), world)
                    .Where(i => i.Sendable && i.Id > 0
                        && !Receipts.Contains(i.World, i.PlayerId, i.ChestUser, i.ChestObject, i.Id))
                    .GroupBy(i => new ZDOID(i.ChestUser, i.ChestObject)).ToList())
                {
                    Container chest = FindChest(pair.Key);
                    if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid())
                    {
                        // Unconfirmed items for an unloaded chest wait for a save instead of being
                        // sent.
                        foreach (var w in pair.Where(i => !i.Confirmed)) Acks.WaitForSave(w.World, w.PlayerId, w.ChestUser, w.ChestObject, w.Id);
                        // Batches are capped at 256 ids per chest per pass. Leftover ids go out on
                        // later passes.
                        var batch = pair.Where(i => i.Confirmed && ChestAckRules.SendDue(i.LastSent, Now))
                            .Take(256).ToList();
                        if (batch.Count > 0)
                        {
                            var pkg = new ZPackage();
                            pkg.Write(pair.Key.UserID); pkg.Write(pair.Key.ID);
                            pkg.Write(ChestAckRules.Encode(batch.Select(i => i.Id)));
                            ZRoutedRpc.instance?.InvokeRoutedRPC(AckSrvRpc, pkg);
                            foreach (var i in batch) i.LastSent = Now;
                        }
                        AskServer(pair.Key);
                        continue;
                    }
                    ZDO zdo = chest.m_nview.GetZDO();
                    var ledger = ReadApplied(zdo, out bool readable);
                    if (readable)
                    {
                        var senders = pair.ToList();
                        var held = new HashSet<long>(
                            ChestAckRules.StillHeld(senders.Select(i => i.Id), ledger, p.GetPlayerID()));
                        var toSend = new List<long>();
                        foreach (var item in senders)
                        {
                            if (held.Contains(item.Id)) item.Seen = true;
                            // An item is dropped once ChestAckRules.Settled says it is finished.
                            // Otherwise it is sent only when the server owns the chest, the chest
                            // is sequenced, and a resend is due.
                            if (ChestAckRules.Settled(held.Contains(item.Id), item.Seen, item.SentAt, Now)) Acks.Drop(item);
                            else if (zdo.GetOwner() == Server && Sequenced(zdo) && ChestAckRules.SendDue(item.LastSent, Now)
                                && toSend.Count < 256)
                            {
                                toSend.Add(item.Id); item.LastSent = Now;
                                if (item.SentAt <= 0) item.SentAt = Now;
                            }
                        }
                        if (toSend.Count > 0)
                        {
                            var pkg = new ZPackage();
                            pkg.Write(pair.Key.UserID); pkg.Write(pair.Key.ID);
                            pkg.Write(ChestAckRules.Encode(toSend));
                            chest.m_nview.InvokeRPC(Server, AckRpc, pkg);
                        }
                    }
                }
                // While confirmations are still unwritten, the player profile may be saved early.
                // This is skipped while the inventory is open, while the world is saving, or while
                // the player is targeted, sensed or attacking, and after a save the next one waits
                // 300 units.
                if (Game.instance != null && Acks.AnyUnwritten && Now >= _nextEarlySave)
                {
                    long player = p.GetPlayerID();
                    int busiest = ChestAckRules.MostWaiting(
                        Pending.Entries.Where(e => e.State.PlayerId == player
                            && e.State.WorldId == world)
                            .Select(e => new KeyValuePair<long, uint>(
                                e.State.ChestId.UserID, e.State.ChestId.ID)),
                        Acks.For(player, world).Where(
                            i => i.Id > 0 && !i.Gone
                                && !Receipts.Contains(i.World, i.PlayerId, i.ChestUser, i.ChestObject, i.Id))
                            .Select(i => new KeyValuePair<long, uint>(i.ChestUser, i.ChestObject)));
                    if (ChestAckRules.EarlySaveDue(true, busiest, Now, _nextEarlySave,
                        InventoryGui.IsVisible(), ZNet.instance.IsSaving(),
                        p.IsTargeted() || p.IsSensed() || p.InAttack()))
                    {
                        _nextEarlySave = Now + 300.0;
                        Game.instance.SavePlayerProfile(false, false);
                    }
                }
            }
            catch (Exception ex) { MwLog.Debug($"chest ack send failed: {ex.GetType().Name}"); }
        }

        /// <summary>Drop cache entries whose chest object is gone. Once per second.</summary>
        private static void TrimCaches()
        {
            // The check uses unscaled time, so it keeps running when game time is paused or
            // scaled.
            if (Time.unscaledTimeAsDouble < _nextTrim) return;
            _nextTrim = Time.unscaledTimeAsDouble + 1.0;
            // The comparison uses Unity's overloaded equality, so a destroyed Container also
            // counts as null here.
            bool gone(Container chest) => chest == null;
            ChestCacheRules.Trim(Seen, gone);
            ChestCacheRules.Trim(Owners, gone);
            ChestCacheRules.Trim(Sessions, gone);
            ChestCacheRules.Trim(Unreadable, gone);
            ChestCacheRules.Trim(Asks, gone);
            ChestCacheRules.Trim(Handing, gone);
            ChestCacheRules.Trim(Paced, gone);
        }
    }
}

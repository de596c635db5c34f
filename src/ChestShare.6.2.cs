/*
 * Runs the per-frame upkeep of shared chest state and the client and server exchanges that settle
 * chest outcomes. Tick acts only while On() is true. It flushes dirty stores on their timers. On
 * the server it checks peer compatibility to decide whether chests are retired, enrolled or just
 * refreshed, while a client prunes its handoff entries. Both sides then trim caches, restore a new
 * player's pending records, send acknowledgements and age out queries before syncing the open
 * remote container. Custody and OnCustodyReply act only when On() is false. OnQuery and
 * OnAckServer answer the requests that AskServer and SendAcks send, and all of these share static
 * state such as Pending, Queries and Acks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    public static partial class ChestShare
    {
        public static void Tick()
        {
            // Nothing here runs while the feature is off; Custody and OnCustodyReply are the paths
            // that act in that state.
            if (!On()) { return; }
            TickNative();

            // BindGone runs before the save check, so SaveGone is only tried once the store is
            // bound, dirty and past its save time.
            BindGone();
            if (_goneDirty && _gone != null && Now >= _nextGoneSave) { SaveGone(); }
            if (_closedDirty && Now >= _nextClosedSave) { SaveClosed(); }
            // Unity destroyed objects compare equal to null, so these calls drop chests destroyed
            // since the last frame.
            Chests.RemoveWhere(c => c == null);
            Fixed.RemoveWhere(c => c == null);

            ZNet net = ZNet.instance;
            if (net != null && net.IsServer())
            {
                Vouch();
                // The keys are copied with ToArray because removing from a dictionary while
                // enumerating its Keys would throw.
                foreach (long gone in HelloDue.Keys
                    .Where(id => (net.GetPeer(id) as ZNetPeer) == null).ToArray())
                {
                    HelloDue.Remove(gone);
                }

                bool forbidden;
                // There are three outcomes. With incompatible peers, every sequenced chest is
                // retired. With compatible peers and forbidden set, the data chests are refreshed
                // with true and each fixed chest is enrolled. Otherwise there is only a plain
                // refresh.
                if (!CompatiblePeers(out forbidden))
                {
                    RefreshDataChests(false, false);
                    // The set is snapshotted so the loop is unaffected if its body changes
                    // Sequencing.
                    foreach (ZDOID id in Sequencing.ToArray())
                    {
                        Retire(ZDOMan.instance.GetZDO(id));
                    }
                }
                else if (forbidden)
                {
                    RefreshDataChests(true, false);
                    foreach (Container chest in Fixed.ToArray())
                    {
                        // A failing chest is logged once per instance id and does not stop the
                        // others; a later Tick loops over Fixed again.
                        try { Enroll(chest); }
                        catch (Exception e)
                        {
                            MwLog.WarnOnce("chest-enroll:" + chest.GetInstanceID(),
                                "Chest enrollment deferred: " + e.GetType().Name);
                        }
                    }
                }
                else { RefreshDataChests(false, false); }
                LogSequencing(Sequencing.Count > 0);
            }
            else if (Handing.Count > 0)
            {
                // An entry is dropped when its chest is destroyed or its view is invalid, or when
                // StillHanding says the handoff is over. StillHanding is given the sequenced flag,
                // the ZDO owner, the server id, the current time and the stored value. The null
                // and IsValid tests short-circuit before any GetZDO call.
                foreach (Container c in Handing
                    .Where(h => h.Key == null || h.Key.m_nview == null
                        || !h.Key.m_nview.IsValid()
                        || !ChestAuthorityRules.StillHanding(
                            Sequenced(h.Key.m_nview.GetZDO()),
                            h.Key.m_nview.GetZDO().GetOwner(), Server, Now, h.Value))
                    .Select(h => h.Key).ToArray())
                {
                    Handing.Remove(c);
                }
            }

            // Owner tracking only matters while something is pending.
            if (Pending.Count > 0) { RefreshOwners(); }
            if (Destroying.Count > 0) { Destroying.RemoveWhere(x => x == null); }

            // TrimCaches paces itself to once per second of unscaled time.
            TrimCaches();

            if (CapableOwners.Count > 0)
            {
                // A capability goes when its key chest is destroyed or CapabilityStale judges its
                // Until time passed; the keys are listed first so the removal does not disturb the
                // enumeration.
                foreach (var k in CapableOwners.Where(k => ChestOperationRules
                    .CapabilityStale(k.Key == null, Now, k.Value.Until))
                    .Select(k => k.Key).ToList())
                {
                    CapableOwners.Remove(k);
                }
            }

            Player player = Player.m_localPlayer;
            // RestorePending reloads pending records whenever the local player object differs from
            // the one last loaded.
            if (player != null && player != _loadedPlayer) { RestorePending(player); }
            QueryWorldReceipts(player);
            ReturnCompensationCustody(player);

            // SendAcks paces itself to one pass every two seconds.
            SendAcks();

            if (Queries.Count > 0)
            {
                // A chest counts as active while a pending entry or an ack item refers to it.
                var active = new HashSet<ZDOID>(
                    Pending.Entries.Select(e => e.State.ChestId)
                    .Concat(Acks.Items.Select(i => new ZDOID(i.ChestUser, i.ChestObject))));
                // The && binds tighter than ||. A key such as (A, 0) stays while chest A is
                // active, but (A, 17) is also removed once Pending.Find(17) returns null.
                foreach (var k in Queries.Keys.Where(k => !active.Contains(k.Key)
                    || k.Value != 0 && Pending.Find(k.Value) == null).ToList())
                {
                    Queries.Remove(k);
                }
            }

            Expire();
            CloseOrphan();

            Container open = InventoryGui.instance != null
                ? InventoryGui.instance.m_currentContainer : null;
            // Everything below concerns the open container, so the method stops when no inventory
            // is open or its view is invalid.
            if (open == null || open.m_nview == null || !open.m_nview.IsValid()) { return; }
            if (IsRemoteView(open)) { _viewed = open; }

            // The session RPC is sent to the server at most once per second while a remote chest
            // stays open.
            if (IsRemoteView(open) && Now >= _nextSession)
            {
                open.m_nview.InvokeRPC(Server, SessionRpc, true);
                _nextSession = Now + 1.0;
            }

            // Sync is skipped when ForceRemote is set; failures are only logged so the next frame
            // retries.
            if (IsRemoteView(open) && !ForceRemote)
            {
                try { Sync(open); }
                catch (Exception e) { MwLog.Debug("chest view sync failed: " + e.GetType().Name); }
            }

            // FitViewed runs only when _fitChest is set.
            if (_fitChest != null && IsRemoteView(open))
            {
                try { FitViewed(open); }
                catch (Exception e) { MwLog.Debug("chest fit not asked: " + e.GetType().Name); }
            }
        }

        /// <summary>
        /// This uses Time.unscaledTimeAsDouble, so its one-second pacing ignores Time.timeScale.
        /// </summary>
        private static void TrimCaches()
        {
            if (Time.unscaledTimeAsDouble < _nextTrim) { return; }
            _nextTrim = Time.unscaledTimeAsDouble + 1.0;
            // Each of the seven collections goes through ChestCacheRules.Trim with the same
            // predicate, which treats destroyed containers as gone.
            Func<Container, bool> gone = chest => chest == null;
            ChestCacheRules.Trim(Seen, gone);
            ChestCacheRules.Trim(Owners, gone);
            ChestCacheRules.Trim(Sessions, gone);
            ChestCacheRules.Trim(Unreadable, gone);
            ChestCacheRules.Trim(Asks, gone);
            ChestCacheRules.Trim(Handing, gone);
            ChestCacheRules.Trim(Paced, gone);
        }

        /// <summary>
        /// Runs only when On() is false, on a client whose player has a nonzero id.
        /// </summary>
        public static void Custody()
        {
            if (On()) { return; }
            Player player = Player.m_localPlayer;
            ZNet net = ZNet.instance;
            if (player == null || net == null || net.IsServer() || player.GetPlayerID() == 0) { return; }
            if (player != _loadedPlayer) { RestorePending(player); }
            QueryWorldReceipts(player);
            ReturnCompensationCustody(player);
            // After the question has been asked, there is work only while entries remain pending.
            if (_custodyAsked && Pending.Count == 0) { return; }
            if (!_custodyAsked)
            {
                // Something counts as saved when entries are pending or the player's custom data
                // holds EscrowKey.
                bool saved = Pending.Count > 0 || player.m_customData.ContainsKey(EscrowKey);
                var presence = ModuleSetParity.Presence;
                // With nothing saved or no server presence, the question is marked asked so it is
                // never raised again this session.
                if (!saved || presence == ServerPresence.Absent) { _custodyAsked = true; return; }
                // The first due time is set ten seconds out and then kept. AskDue weighs it
                // together with whether the server is an Anchor.
                if (_custodyDue <= 0) { _custodyDue = Now + 10; }
                if (!ChestCustodyRules.AskDue(_custodyAsked,
                    presence == ServerPresence.Anchor, saved, Now, _custodyDue)) { return; }
                AskCustody();
            }
            // Delivery is retried at most once per second.
            if (Pending.Count == 0 || Now < _custodyNext) { return; }
            _custodyNext = Now + 1;
            long playerId = player.GetPlayerID(); long world = net.GetWorldUID();
            // Only entries that already have an outcome and belong to this player and world are
            // delivered. The ids are listed first so Deliver can change Pending safely.
            foreach (long id in Pending.Entries.Where(e => e.Outcome != null
                    && e.State.PlayerId == playerId && e.State.WorldId == world)
                .Select(e => e.Id).ToList())
            {
                Deliver(id, true, false);
            }
        }

        private static void AskCustody()
        {
            // The flag is set before any check, so an early return or a failure below still stops
            // Custody from asking again.
            _custodyAsked = true;
            try
            {
                Player player = Player.m_localPlayer;
                ZNet net = ZNet.instance;
                if (player == null || net == null || net.IsServer()
                    || player.GetPlayerID() == 0 || ModuleSetParity.Presence != ServerPresence.Anchor) { return; }
                if (player != _loadedPlayer) { RestorePending(player); }
                long playerId = player.GetPlayerID(); long world = net.GetWorldUID();
                // Only entries still lacking an outcome for this player and world become
                // questions.
                byte[] payload = ChestCustodyRules.Ask(Pending.Entries
                    .Where(e => e.Outcome == null && e.State.PlayerId == playerId && e.State.WorldId == world)
                    .Select(e => ChestCustodyRules.Question(e.State.Wire)));
                ZNetPeer server = net.GetServerPeer();
                // A null payload or missing server connection ends the attempt with no retry,
                // because _custodyAsked is already true.
                if (payload == null || server == null || server.m_rpc == null) { return; }
                server.m_rpc.Invoke(CustodyRpc, new ZPackage(payload));
            }
            catch (Exception e) { MwLog.Debug("chest custody question failed: " + e.GetType().Name); }
        }

        private static void OnCustodyReply(ZPackage pkg)
        {
            // Replies are handled only in the same off state that Custody asks from.
            if (On()) { return; }
            try
            {
                Player player = Player.m_localPlayer;
                ZNet net = ZNet.instance;
                // The reply is ignored on the server, without a player, or when its size exceeds
                // 1048576 bytes.
                if (player == null || net == null || net.IsServer() || pkg == null || pkg.Size() > 1048576) { return; }
                if (player != _loadedPlayer) { RestorePending(player); }
                long playerId = player.GetPlayerID(); long world = net.GetWorldUID();
                List<ChestReply> settlements;
                // TryAnswer parses the array for this player id; an unparsable answer is logged
                // and dropped whole.
                if (!ChestCustodyRules.TryAnswer(pkg.GetArray(), playerId, out settlements))
                {
                    MwLog.Debug("chest custody answer ignored"); return;
                }
                var applied = new List<long>();
                foreach (ChestReply settlement in settlements)
                {
                    var entry = Pending.Find(settlement.Id);
                    // Settlements for ids no longer pending are skipped.
                    if (entry == null) { continue; }
                    // A regular move carrying items must prove it matches. Its data must unpack to
                    // an item whose RequestKey, built from the entry's own parsed request, equals
                    // the stored ItemKey; otherwise the settlement is skipped.
                    if (settlement.Kind == (byte)ChestEffect.MoveRegular && settlement.Amount > 0)
                    {
                        ItemDrop.ItemData item = Unpack(settlement.Data as byte[]);
                        ChestRequest bound;
                        if (item == null || !ChestShareRules.TryRequest(entry.State.Wire, out bound, true)
                            || RequestKey(item, bound) != entry.State.ItemKey) { continue; }
                    }
                    // Accept is limited by the filter to entries of the current player and world,
                    // and only accepted ids are delivered.
                    if (ChestCustodyRules.Accept(Pending, settlement,
                        e => e.State.PlayerId == playerId && e.State.WorldId == world)) { applied.Add(settlement.Id); }
                }
                if (applied.Count == 0) { return; }
                // Pending state is saved before any delivery, so accepted outcomes are persisted
                // first.
                SavePending(player);
                foreach (long id in applied) { Deliver(id, true, false); }
                MwLog.Debug("chest custody settled: " + applied.Count);
            }
            catch (Exception e) { MwLog.Debug("chest custody answer failed: " + e.GetType().Name); }
        }

        private static void OnQuery(long sender, ZPackage pkg)
        {
            // Server handler; every failure path returns without replying, so the asker's retry
            // schedule decides what happens next.
            if (!On()) { return; }
            try
            {
                if (ZDOMan.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()
                    || ZRoutedRpc.instance == null || pkg == null || pkg.Size() > 1048576) { return; }
                var id = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
                // Only ids with a negative UserID and a nonzero ID are answered.
                if (id.UserID >= 0 || id.ID == 0) { return; }
                long player = PlayerIdOfPeer(sender);
                // A sender that maps to player id 0 gets no reply.
                if (player == 0) { return; }
                // Answers come from the live stored chest first. Otherwise they come from the gone
                // store, or from a closed book when the gone store holds nothing.
                ZDO chest = FindStoredChest(id);
                if (chest != null)
                {
                    RetireOrphan(chest);
                    bool ok;
                    ChestLedger ledger = ReadLedger(chest, out ok);
                    // An unreadable ledger or a chest marked uncertain gets no answer rather than
                    // a possibly wrong one.
                    if (!ok || Uncertain.Contains(chest.m_uid)) { return; }
                    List<ChestReply> replies = ChestGoneRules.ForSender(ledger.Applied, player);
                    ChestRequest request;
                    // An optional trailing request adds a late, closed reply only under four
                    // conditions. It must parse and target this chest. It must not already be
                    // applied for this player. CanProveAbsent must agree, given the chest epochs,
                    // the deadline and whether a sender-0 record exists for that id.
                    if (pkg.GetPos() < pkg.Size()
                        && ChestShareRules.TryRequest(pkg.ReadByteArray(), out request, true)
                        && ChestAuthorityRules.SameChest(request.ChestUser, request.ChestObject, id.UserID, id.ID)
                        && !ledger.Applied.Any(r => r.Id == request.Id && r.Sender == player)
                        && ChestAuthorityRules.CanProveAbsent(request.Epoch, chest.GetLong(EpochHash, 0L),
                            chest.GetLong(LostEpochHash, 0L), request.Deadline, Now,
                            ledger.Applied.Any(r => r.Id == request.Id && r.Sender == 0)))
                    {
                        replies.Add(new ChestReply
                        {
                            Id = request.Id, Kind = request.Kind, Sender = player, Late = true, Closed = true
                        });
                    }
                    byte[] packet = ChestGoneRules.PacketFor(replies, player);
                    if (packet == null) { return; }
                    var answer = new ZPackage();
                    answer.Write(id.UserID); answer.Write(id.ID);
                    answer.Write(packet);
                    // The live-chest and closed-book replies end with false then true, while the
                    // gone-store reply ends with a single completeness flag.
                    answer.Write(false);
                    answer.Write(true);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, GoneSrvRpc, answer);
                    return;
                }
                ChestGoneStore gone = GoneStore();
                List<ChestReply> stored = gone.Query(id.UserID, id.ID, player);
                ChestClosedStore.Book book = stored == null ? ClosedBooks().Find(id.UserID, id.ID) : null;
                if (book != null)
                {
                    List<ChestReply> replies = ChestGoneRules.ForSender(book.Applied, player);
                    // The book path accepts an optional custody question and answers it only if it
                    // names this chest and has no reply yet.
                    ChestCustodyQuestion asked = pkg.GetPos() < pkg.Size()
                        ? ChestCustodyRules.Question(pkg.ReadByteArray()) : null;
                    if (asked != null
                        && ChestAuthorityRules.SameChest(asked.ChestUser, asked.ChestObject, id.UserID, id.ID)
                        && !replies.Any(r => r.Id == asked.Id))
                    {
                        // The outcome is derived from the book's applied records, epoch and
                        // LostThrough; a null result adds nothing.
                        ChestReply outcome = ChestCustodyRules.Outcome(asked, player, book.Applied,
                            book.Epoch, book.LostThrough, false, Now);
                        if (outcome != null) { replies.Add(outcome); }
                    }
                    byte[] packet = ChestGoneRules.PacketFor(replies, player);
                    if (packet == null) { return; }
                    var answer = new ZPackage();
                    answer.Write(id.UserID); answer.Write(id.ID);
                    answer.Write(packet);
                    answer.Write(false);
                    answer.Write(true);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, GoneSrvRpc, answer);
                    return;
                }
                // MayAnswer decides, from whether a record was found, if an empty answer may still
                // be sent.
                if (!ChestGoneStore.MayAnswer(false, stored != null)) { return; }
                byte[] data = ChestGoneRules.PacketFor(stored ?? new List<ChestReply>(), player);
                if (data == null) { return; }
                var reply = new ZPackage();
                reply.Write(id.UserID); reply.Write(id.ID);
                reply.Write(data);
                // The record is reported complete only when the gone store has no unsaved changes,
                // holds the record and does not mark it partial.
                reply.Write(!_goneDirty && stored != null && !gone.IsPartial(id.UserID, id.ID));
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, GoneSrvRpc, reply);
            }
            catch (Exception e) { MwLog.Debug("chest record query failed: " + e.GetType().Name); }
        }

        private static void OnAckServer(long sender, ZPackage pkg)
        {
            if (!On()) { return; }
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()
                    || pkg == null || pkg.Size() > 4096) { return; }
                var id = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
                long stateless = PlayerIdOfPeer(sender);
                if (stateless == 0) { return; }
                var chest = FindStoredChest(id);
                if (chest != null && pkg.GetPos() < pkg.Size())
                {
                    List<long> settlements;
                    if (!ChestAckRules.TryDecode(pkg.ReadByteArray(), out settlements)) { return; }
                    // A live chest is pruned only when it is sequenced, owned here and not
                    // uncertain.
                    if (!Sequencing.Contains(chest.m_uid) || !Owns(chest)
                        || Uncertain.Contains(chest.m_uid)) { return; }
                    bool ok;
                    ChestLedger ledger = ReadLedger(chest, out ok);
                    if (!ok) { return; }
                    // A scratch ChestOwner built with int.MaxValue is loaded from the ledger. The
                    // applied list is written back only if Prune removed something for this
                    // sender.
                    var owner = new ChestOwner(int.MaxValue);
                    owner.Reset(ledger, Now);
                    if (owner.Prune(stateless, settlements, Now) > 0) { WriteApplied(chest, owner); }
                    return;
                }
                List<long> closed;
                // Without a live chest, the ids settle the closed book, whose save is deferred
                // five seconds.
                if (chest == null && pkg.GetPos() < pkg.Size()
                    && ChestAckRules.TryDecode(pkg.ReadByteArray(), out closed)
                    && ClosedBooks().Settle(id.UserID, id.ID, stateless, closed) > 0)
                { _closedDirty = true; _nextClosedSave = Now + 5; }
                // This is also reached when a live chest sent no payload. Gone-store acks are
                // saved at once.
                if (GoneStore().Ack(id.UserID, id.ID, stateless) > 0) { SaveGone(); }
            }
            catch (Exception e) { MwLog.Debug("chest record ack failed: " + e.GetType().Name); }
        }
        private static void AskServer(ZDOID chest, byte[] request = null, long id = 0)
        {
            if (ZRoutedRpc.instance == null) { return; }
            var k = new KeyValuePair<ZDOID, long>(chest, id);
            // Retry state is keyed by chest and pending id, so each entry of a chest backs off on
            // its own.
            if (!Queries.TryGetValue(k, out QueryRetry attempt))
            {
                // Bounded and aging: a query that will never be answered can
                // not grow the dictionary or keep paying routed RPCs forever.
                if (Queries.Count(q => q.Key.Key == chest && Now < q.Value.Next) >= 8) { return; }
                Queries[k] = attempt = new QueryRetry();
            }
            // The first call sets Next to Now plus Delay(0) and sets Attempts to 1. Attempts stops
            // at 6, so the delay stops growing after six sends.
            if (Now < attempt.Next) { return; }
            attempt.Next = Now + ChestRetryRules.Delay(attempt.Attempts, false);
            if (attempt.Attempts < 6) { attempt.Attempts++; }
            var pkg = new ZPackage();
            pkg.Write(chest.UserID); pkg.Write(chest.ID);
            // The request is optional; OnQuery reads it only when bytes remain after the chest id.
            if (request != null) { pkg.Write(request); }
            ZRoutedRpc.instance.InvokeRoutedRPC(QueryRpc, pkg);
        }

        private static void RefreshOwner(ChestPending<PendingState>.Entry entry, long owner)
        {
            // Nothing changes unless OwnerChanged reports a new owner.
            if (!ChestRetryRules.OwnerChanged(entry.State.LastOwner, owner)) { return; }
            entry.State.LastOwner = owner;
            // A new owner restarts retries and removes this entry's query, so the next AskServer
            // for it is sent without the old backoff.
            Pending.OwnerChanged(entry, Now); entry.State.RetryCount = 0;
            entry.State.ServerIncomplete = false;
            Queries.Remove(new KeyValuePair<ZDOID, long>(entry.State.ChestId, entry.Id));
        }

        private static void RefreshOwners()
        {
            foreach (var entry in Pending.Entries)
            {
                Container chest = entry.State.Chest;
                if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid()) { continue; }
                long owner = chest.m_nview.GetZDO().GetOwner();
                RefreshOwner(entry, owner);
            }
        }

        private static void SendAcks()
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || ZNet.instance == null || Acks.Count == 0 || Now < _nextAck) { return; }
                _nextAck = Now + 2;
                long world = ZNet.instance.GetWorldUID();
                // Items with id 0 carry only the chest id and are dropped right after one send.
                foreach (AckLedger.Item tombstone in Acks.For(player.GetPlayerID(), world).Where(i => i.Sendable && i.Id == 0).ToList())
                {
                    var pkg = new ZPackage();
                    pkg.Write(tombstone.ChestUser);
                    pkg.Write(tombstone.ChestObject);
                    if (ZRoutedRpc.instance != null) { ZRoutedRpc.instance.InvokeRoutedRPC(AckSrvRpc, pkg); }
                    Acks.Drop(tombstone);
                }

                // Remaining sendable items are grouped by chest, skipping those already covered by
                // a stored receipt.
                foreach (var group in Acks.For(player.GetPlayerID(), world)
                    .Where(i => i.Sendable && i.Id > 0
                        && !Receipts.Contains(i.World, i.PlayerId, i.ChestUser, i.ChestObject, i.Id))
                    .GroupBy(i => new ZDOID(i.ChestUser, i.ChestObject)).ToList())
                {
                    // When the chest is not loaded, up to 256 due ids go by routed RPC, are
                    // stamped as sent, and the server is asked about the chest.
                    Container chest = FindChest(group.Key);
                    if (chest == null || chest.m_nview == null
                        || !chest.m_nview.IsValid())
                    {
                        var missing = group.Where(i => ChestAckRules.SendDue(i.LastSent, Now))
                            .Take(256).ToList();
                        if (missing.Count > 0)
                        {
                            var pkg = new ZPackage();
                            pkg.Write(group.Key.UserID); pkg.Write(group.Key.ID);
                            pkg.Write(ChestAckRules.Encode(missing.Select(i => i.Id)));
                            ZRoutedRpc.instance?.InvokeRoutedRPC(AckSrvRpc, pkg);
                            foreach (var item in missing) { item.LastSent = Now; }
                        }
                        AskServer(group.Key);
                        continue;
                    }

                    var zdo = chest.m_nview.GetZDO();
                    List<ChestReply> still = ReadApplied(zdo, out bool ok);
                    // An unreadable applied list skips the group until a later pass.
                    if (!ok) { continue; }
                    var items = group.ToList();
                    // These are the ids the chest ledger still holds for this player.
                    var held = new HashSet<long>(ChestAckRules.StillHeld(
                        items.Select(i => i.Id), still, player.GetPlayerID()));
                    var due = new List<long>();
                    foreach (var item in items)
                    {
                        if (held.Contains(item.Id)) { item.Seen = true; }
                        // Settled gets whether the id is still held, whether it was ever seen
                        // held, and the first send time, and a settled item is dropped.
                        if (ChestAckRules.Settled(held.Contains(item.Id), item.Seen,
                            item.SentAt, Now))
                        {
                            Acks.Drop(item); continue;
                        }
                        // Acks go direct only while the server owns a sequenced chest, at most 256
                        // per packet. SentAt keeps the first send time.
                        if (zdo.GetOwner() == Server && Sequenced(zdo)
                            && ChestAckRules.SendDue(item.LastSent, Now)
                            && due.Count < 256)
                        {
                            due.Add(item.Id); item.LastSent = Now;
                            if (item.SentAt <= 0) { item.SentAt = Now; }
                        }
                    }
                    if (due.Count > 0)
                    {
                        var pkg = new ZPackage();
                        pkg.Write(group.Key.UserID); pkg.Write(group.Key.ID);
                        pkg.Write(ChestAckRules.Encode(due));
                        chest.m_nview.InvokeRPC(Server, AckRpc, pkg);
                    }
                }

                if (Game.instance != null && Acks.AnyUnwritten && Now >= _nextEarlySave)
                {
                    long playerId = player.GetPlayerID();
                    // MostWaiting is computed over the chests of pending entries and of live ack
                    // items for this player and world.
                    int deep = ChestAckRules.MostWaiting(
                        Pending.Entries.Where(e => e.State.PlayerId == playerId
                            && e.State.WorldId == world)
                            .Select(e => new KeyValuePair<long, uint>(
                                e.State.ChestId.UserID, e.State.ChestId.ID)),
                        Acks.For(playerId, world).Where(i => i.Id > 0 && !i.Gone)
                            .Select(i => new KeyValuePair<long, uint>(
                                i.ChestUser, i.ChestObject)));
                    // EarlySaveDue also weighs an open inventory, a save already running, and
                    // whether the player is targeted, sensed or attacking. After a save the next
                    // one waits 300 seconds.
                    if (ChestAckRules.EarlySaveDue(true, deep, Now, _nextEarlySave,
                        InventoryGui.IsVisible(), ZNet.instance.IsSaving(),
                        player.IsTargeted() || player.IsSensed()
                            || player.InAttack()))
                    {
                        _nextEarlySave = Now + 300;
                        Game.instance.SavePlayerProfile(false, false);
                    }
                }
            }
            catch (Exception e) { MwLog.Debug("chest ack send failed: " + e.GetType().Name); }
        }
    }
}

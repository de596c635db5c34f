/*
 * Keeps shared chests in step between players. Tick and Custody do periodic upkeep and split the
 * work by On(): Tick runs only when it is true, Custody only when it is false. Moves a player
 * makes on a remote chest are sent to the server instead of being applied locally. Pending
 * transfers are settled by a question and answer exchange: the client asks (AskCustody), the
 * server answers from its own records (AnswerCustody), and the client applies the reply
 * (OnCustodyReply). On a dedicated server, RefreshDataChests and LoadData keep inventories for
 * chests that are near ready peers but have no scene instance, and clear that state when the chest
 * leaves every peer's area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    /// <summary>Shared containers use a live server view rather than the local broadcast snapshot.</summary>
    public static partial class ChestShare
    {
        /// <summary>Periodic upkeep of shared chests and of the open remote view.</summary>
        public static void Tick()
        {
            // When the feature is off, nothing below runs; Custody handles that case because its
            // guard is the reverse of this one.
            if (!On()) return;
            TickNative();
            BindGone();
            // The gone and closed sets are written only when marked dirty and their scheduled save
            // time has passed, not on every tick.
            if (_goneDirty && _gone != null && Now >= _nextGoneSave) SaveGone();
            if (_closedDirty && Now >= _nextClosedSave) SaveClosed();
            // Destroyed Unity objects compare equal to null, so these sweeps drop containers whose
            // game objects are gone.
            Chests.RemoveWhere(c => c == null);
            Fixed.RemoveWhere(c => c == null);
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                Vouch();
                // Drops queued hellos for peers that have since disconnected. ToArray copies the
                // keys first so the dictionary is not changed while it is being enumerated.
                foreach (var id in HelloDue.Keys.Where(id => ZNet.instance.GetPeer(id) == null).ToArray()) HelloDue.Remove(id);
                // There are three cases. If the compatibility check fails, data chests refresh
                // without enrollment and every sequenced chest is retired. If it succeeds and
                // reports compatible, data chests refresh with enrollment and fixed chests are
                // enrolled. Otherwise data chests refresh without enrollment and sequencing is
                // left alone.
                if (!CompatiblePeers(out var compatible))
                {
                    RefreshDataChests(false);
                    foreach (var id in Sequencing.ToArray()) Retire(ZDOMan.instance.GetZDO(id), "Tick");
                }
                else if (compatible)
                {
                    RefreshDataChests(true);
                    // A chest that throws does not stop the rest of the loop. Its warning key
                    // includes the instance id, so each chest warns separately.
                    foreach (var c in Fixed.ToArray()) try { Enroll(c); } catch (Exception ex) { MwLog.WarnOnce("chest-enroll:" + c.GetInstanceID(), "Chest enrollment deferred: " + ex.GetType().Name); }
                }
                else RefreshDataChests(false);
                LogSequencing(Sequencing.Count > 0);
            }
            else if (Handing.Count > 0)
                foreach (var c in Handing.Where(h => h.Key == null || h.Key.m_nview == null || !h.Key.m_nview.IsValid() || !ChestAuthorityRules.StillHanding(Sequenced(h.Key.m_nview.GetZDO()), h.Key.m_nview.GetZDO().GetOwner(), Server, Now, h.Value)).Select(h => h.Key).ToArray()) Handing.Remove(c);
            // Owners are refreshed only while something is pending.
            if (Pending.Count > 0) RefreshOwners();
            if (Destroying.Count > 0) Destroying.RemoveWhere(x => x == null);
            TrimCaches();
            // Drops capability entries once CapabilityStale says so, including entries whose
            // container key has been destroyed.
            if (CapableOwners.Count > 0)
                foreach (var c in CapableOwners.Where(k => ChestOperationRules.CapabilityStale(k.Key == null, Now, k.Value.Until)).Select(k => k.Key).ToList()) CapableOwners.Remove(c);
            var player = Player.m_localPlayer;
            // Pending state is restored once for each local player object; a different player
            // object triggers a new restore.
            if (player != null && player != _loadedPlayer) RestorePending(player);
            QueryWorldReceipts(player);
            ReturnCompensationCustody(player);
            SendAcks();
            if (Queries.Count > 0)
            {
                // Collects the chests still in play from pending entries and queued acks. A query
                // is removed when its chest is not in that set, or when it names a nonzero pending
                // id that Find no longer returns. With a zero id, the query lasts as long as its
                // chest is active.
                var active = new HashSet<ZDOID>(Pending.Entries.Select(e => e.State.ChestId)
                    .Concat(Acks.Items.Select(i => new ZDOID(i.ChestUser, i.ChestObject))));
                foreach (var k in Queries.Keys
                    .Where(k => !active.Contains(k.Key) || k.Value != 0L && Pending.Find(k.Value) == null)
                    .ToList()) Queries.Remove(k);
            }
            Expire();
            CloseOrphan();

            // Only one view open at a time, so a single reference is the whole set.
            var cur = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
            // Stops here unless a container with a valid network view is open.
            if (cur == null || cur.m_nview == null || !cur.m_nview.IsValid()) return;
            // _viewed keeps the most recent remote view that was seen open.
            if (IsRemoteView(cur)) _viewed = cur;

            // Announce the open view.
            if (IsRemoteView(cur) && Now >= _nextSession)
            {
                // Repeats the open-session notice at most once a second while the view stays open;
                // Release sends the matching false when it closes.
                cur.m_nview.InvokeRPC(Server, SessionRpc, true);
                _nextSession = Now + 1;
            }

            // Sync is skipped when ForceRemote is set. Failures in Sync or FitViewed are logged at
            // debug level, so only that step is lost.
            if (IsRemoteView(cur) && !ForceRemote)
                try { Sync(cur); } catch (Exception e) { MwLog.Debug("chest view sync failed: " + e.GetType().Name); }
            if (_fitChest != null && IsRemoteView(cur))
                try { FitViewed(cur); } catch (Exception e) { MwLog.Debug("chest fit not asked: " + e.GetType().Name); }
        }

        /// <summary>Settle the local player's owed chest outcomes once a client has loaded.</summary>
        public static void Custody()
        {
            // Waits until the shared mode is off and a loaded player has a nonzero id.
            if (On()) return;
            var player = Player.m_localPlayer;
            var net = ZNet.instance;
            if (player == null || net == null || player.GetPlayerID() == 0) return;
            if (player != _loadedPlayer) RestorePending(player);
            QueryWorldReceipts(player);
            // On the host, only local restore and receipt queries happen; custody questions go
            // only from a client to the server.
            if (net.IsServer()) return;
            ReturnCompensationCustody(player);
            // Once the question has been asked, the method keeps running only while entries remain
            // pending, so answered outcomes still get delivered.
            if (_custodyAsked && Pending.Count == 0) return;
            if (!_custodyAsked)
            {
                var unsettled = Pending.Count > 0 || player.m_customData.ContainsKey(ChestShare.EscrowKey);
                var server = ModuleSetParity.Presence;
                // With nothing unsettled, or a server that doesn't require the module, the flag is
                // set without sending anything, so later calls skip the question.
                if (!unsettled || server == ServerPresence.Unrequired) { _custodyAsked = true; return; }
                // The first time through, the deadline is set 10 seconds ahead (for example, Now
                // 100 gives 110). AskDue then decides against that deadline.
                if (_custodyDue <= 0d) _custodyDue = Now + 10d;
                if (!ChestCustodyRules.AskDue(_custodyAsked, server == ServerPresence.Required, unsettled, Now, _custodyDue)) return;
                AskCustody();
            }
            // Delivers at most once a second, and only entries that have an outcome and match this
            // player and world.
            if (Pending.Count == 0 || Now < _custodyNext) return;
            _custodyNext = Now + 1d;
            var playerId = player.GetPlayerID();
            var worldId = net.GetWorldUID();
            foreach (var id in Pending.Entries
                .Where(e => e.Outcome != null && e.State.PlayerId == playerId && e.State.WorldId == worldId)
                .Select(e => e.Id).ToList()) Deliver(id, true, false);
        }

        /// <summary>Ask connected keepers about owed final outcomes; the reply crosses the player-custody boundary.</summary>
        private static void AskCustody()
        {
            try
            {
                var player = Player.m_localPlayer;
                var net = ZNet.instance;
                if (player == null || net == null || net.IsServer() || player.GetPlayerID() == 0) return;
                if (ModuleSetParity.Presence != ServerPresence.Required) return;
                // ReadyRestore must pass before the flag is set. If it fails, the flag stays false
                // and Custody asks again on a later call.
                if (!ReadyRestore(player)) return;
                // The flag is set before the package is built, so a null package or a missing
                // server peer still counts as asked.
                _custodyAsked = true;
                var playerId = player.GetPlayerID();
                var worldId = net.GetWorldUID();
                // Asks only about entries of this player and world that have no outcome yet, each
                // built from its stored wire form.
                var outstanding = Pending.Entries
                    .Where(e => e.Outcome == null && e.State.PlayerId == playerId && e.State.WorldId == worldId)
                    .Select(e => ChestCustodyRules.Question(e.State.Wire));
                var pkg = ChestCustodyRules.Ask(outstanding);
                var server = net.GetServerPeer();
                if (pkg == null || server == null || server.m_rpc == null) return;
                server.m_rpc.Invoke(CustodyRpc, new ZPackage(pkg));
            }
            catch (Exception e) { MwLog.Debug("chest custody question failed: " + e.GetType().Name); }
        }

        /// <summary>Apply authenticated server answers; a wrong player or system identity cannot consume another custody.</summary>
        private static void OnCustodyReply(ZPackage pkg)
        {
            if (On()) return;
            try
            {
                var player = Player.m_localPlayer;
                var net = ZNet.instance;
                // Packages larger than 1048576 bytes are dropped before parsing.
                if (player == null || net == null || net.IsServer() || pkg == null || pkg.Size() > 1048576) return;
                if (!ReadyRestore(player)) return;
                var playerId = player.GetPlayerID();
                var worldId = net.GetWorldUID();
                List<ChestReply> reply;
                // TryAnswer checks the reply against the local player id; if that check fails, the
                // whole reply is ignored.
                if (!ChestCustodyRules.TryAnswer(pkg.GetArray(), playerId, out reply))
                { MwLog.Debug("chest custody answer ignored"); return; }
                var files = new List<long>();
                foreach (var entry in reply)
                {
                    var request = Pending.Find(entry.Id);
                    // Skips reply entries whose id is no longer pending.
                    if (request == null) continue;
                    // An item reply (a take's) with a positive amount must carry item bytes that
                    // unpack. Its key, computed with the stored request, must also equal the
                    // recorded item key; otherwise the entry stays pending.
                    if (entry.Kind == ChestReplyKind.Item && entry.Amount > 0)
                    {
                        var returned = Unpack(entry.Data as byte[]);
                        ChestRequest storedRequest;
                        if (returned == null || !ChestShareRules.TryRequest(request.State.Wire, out storedRequest, true) || RequestKey(returned, storedRequest) != request.State.ItemKey) continue;
                    }
                    // The predicate limits Accept to entries of this player and world.
                    if (ChestCustodyRules.Accept(Pending, entry, e => e.State.PlayerId == playerId && e.State.WorldId == worldId))
                        files.Add(entry.Id);
                }
                if (files.Count == 0) return;
                // Pending state is saved before any accepted outcome is delivered.
                SavePending(player);
                foreach (var id in files) Deliver(id, true, false);
            }
            catch (Exception e) { MwLog.Debug("chest custody answer failed: " + e.GetType().Name); }
        }

        /// <summary>Type one sender's answer from the authority's authenticated file view only.</summary>
        private static void AnswerCustody(ZNetPeer peer, ZPackage pkg)
        {
            if (On()) return;
            try
            {
                var net = ZNet.instance;
                // Answers only on the server, only while it is not closing, and only to ready
                // peers with a live RPC.
                if (net == null || !net.IsServer() || _closing || peer == null || peer.m_rpc == null || !peer.IsReady() || pkg == null || pkg.Size() > 1048576) return;
                double seen;
                // Each peer is answered at most once every 5 seconds. A peer answered at 20 is
                // next answered at 25; an earlier request returns here.
                if (CustodyAnswered.TryGetValue(peer.m_uid, out seen) && Now < seen) return;
                // Entries for disconnected peers are pruned here, but only when a request gets
                // past the throttle.
                foreach (var id in CustodyAnswered.Keys.Where(id => net.GetPeer(id) == null).ToList()) CustodyAnswered.Remove(id);
                CustodyAnswered[peer.m_uid] = Now + 5;
                List<ChestCustodyQuestion> asked;
                if (!ChestCustodyRules.TryAsk(pkg.GetArray(), out asked)) return;
                // The player id comes from the server's mapping of the peer, not from the package;
                // an unknown peer gets no answer.
                var player = PlayerIdOfPeer(peer.m_uid);
                if (player == 0) return;
                var results = new List<ChestReply>();
                foreach (var request in asked)
                {
                    List<ChestReply> files;
                    long serverPlayer;
                    long sequencer;
                    bool active;
                    // Chests without evidence on this server are skipped, and Outcome can also
                    // return null, which adds nothing.
                    if (!Evidence(new ZDOID(request.ChestUser, request.ChestObject), out files, out serverPlayer, out sequencer, out active)) continue;
                    var answer = ChestCustodyRules.Outcome(request, player, files, serverPlayer, sequencer, active, Now);
                    if (answer != null) results.Add(answer);
                }
                var response = ChestCustodyRules.Answer(results);
                // Nothing is sent when Answer returns null.
                if (response != null) peer.m_rpc.Invoke(CustodyReplyRpc, new ZPackage(response));
            }
            catch (Exception e) { MwLog.Debug("chest custody answer not given: " + e.GetType().Name); }
        }

        /// <summary>Answer a remote player's chest action with an action RPC instead of the native handling.</summary>
        private static bool Redirect(Container c, long uid, long playerID, int action, string refusal)
        {
            // Returns true only for the host's own request, which lets the native handling run;
            // every other path returns false.
            if (uid == ZNet.GetUID())
                return true;
            var who = Sender(uid);
            // Refuses when the peer lacks support, has no sender record, gives a different player
            // id, or fails authorization. The refusal RPC carries false.
            if (!Supports(uid) || who == null || who.PlayerId != playerID || !Authorized(c, uid, who, false, 5f))
            {
                c.m_nview.InvokeRPC(uid, refusal, false);
                return false;
            }
            // Action 1 is paced per chest. If the last accepted one was at 10.0 s, a new one at
            // 11.5 s is dropped silently and one at 12.0 s is accepted.
            if (action == 1)
            {
                float last;
                if (Paced.TryGetValue(c, out last) && Time.time - last < 2f) return false;
                Paced[c] = Time.time;
            }
            // Opens the session and force-sends the chest ZDO to the requester before the action
            // RPC. Bypassed counts each redirection.
            Session(c, uid, true);
            ZDOMan.instance.ForceSendZDO(uid, c.m_nview.GetZDO().m_uid);
            c.m_nview.InvokeRPC(uid, ActionRpc, action);
            Bypassed++;
            return false;
        }

        /// <summary>Find the proven routed source before the original chest RPC responds.</summary>
        private static void NoteGrant(ZRoutedRpc routed, ZRpc rpc, ZPackage pkg)
        {
            try
            {
                long chestUser; uint chestObject; long sender;
                // Three checks must all pass: the package parses as a take-all grant, the routed
                // sender can be read, and that sender matches the peer the package arrived from.
                // Any failure returns silently.
                if (!ChestGrantRules.TryGrant(pkg.m_reader, TakeAllGrant, out chestUser, out chestObject)
                    || !CyriBex.Core.RoutedSender.TryPeek(pkg, out int _, out sender)
                    || !CyriBex.Core.RoutedSenderRules.ArrivedFrom(sender, CyriBex.Core.RoutedSender.ArrivalPeer(routed, rpc)))
                    return;
                var chest = new ZDOID(chestUser, chestObject);
                var zdo = ZDOMan.instance?.GetZDO(chest);
                // Fences only chests that exist here, are not being sequenced, and whose prefab
                // maps to a container.
                if (zdo == null || Sequencing.Contains(chest)
                    || ContainerPrefab(zdo.GetPrefab())?.Container == null) return;
                FenceGrant(chest);
            }
            catch (Exception e) { MwLog.Debug("chest grant not noted: " + e.GetType().Name); }
        }

        /// <summary>
        /// Logs only when RecordGrant returns true.
        /// </summary>
        private static void FenceGrant(ZDOID chest)
        {
            if (NativeOnly.RecordGrant(chest))
                MwLog.Info("Chest " + chest + " stays native until the world session ends: native take-all was granted.");
        }

        /// <summary>Send a move between the player's bag and a remote chest to the server instead of applying it locally.</summary>
        private static bool Route(global::Inventory to, global::Inventory from, ItemDrop.ItemData item,
                                  int amount, Vector2i target, bool drag = false)
        {
            // Returns false to leave the move to native code when neither side is remote; true
            // means the move was handled here.
            var fromC = RemoteOf(from);
            var toC = RemoteOf(to);
            if (fromC == null && toC == null) return false;
            // A move between two remote chests is consumed without a request.
            if (fromC != null && toC != null) return true;
            var player = Player.m_localPlayer;
            // Without a local player, the move is consumed and nothing is sent.
            if (player == null) return true;
            if (fromC != null)
            {
                // A take is requested only into the player's own inventory; other targets are
                // consumed.
                if (to == player.GetInventory()) RequestTake(fromC, item, amount, target);
            }
            else if (from == player.GetInventory())
            {
                // A drag targets the dropped cell through PutFromBag; other puts pass -1, -1 to
                // RequestPut.
                if (drag) PutFromBag(toC, from, item, amount, target.x, target.y, false, false, null, 0, true, null);
                else RequestPut(toC, from, item, amount, -1, -1, false, false, null);
            }
            return true;
        }

        /// <summary>
        /// Stacking consults every chest; the local pass below consults the local one. The
        /// report counts what the requests placed rather than what was asked.
        /// </summary>
        private static int PlaceStacks(Container c, global::Inventory from)
        {
            var player = Player.m_localPlayer;
            var moved = 0;
            foreach (var item in from.GetAllItems().ToList())
            {
                // Items in locked bag slots are skipped.
                if (BagLocks.Locked(item.m_gridPos)) continue;
                // Puts only unequipped items the chest already holds something similar to; in a
                // banded bag, slot-assigned items stay. moved sums what each request placed, so
                // results of 5, 0 and 2 give 7.
                if (InventoryActions.HasSimilar(c.m_inventory, item) && !player.IsItemEquiped(item))
                    if (!Slots.Banded(from) || !Slots.Assigned(item)) moved += RequestPut(c, from, item, item.m_stack, -1, -1, false, false, null);
            }
            if (moved > 0) player.Message(MessageHud.MessageType.Center, "$msg_stackall " + moved);
            else player.Message(MessageHud.MessageType.Center, "$msg_stackall_none");
            // The stat goes up by one per call that moved anything, not per item.
            if (moved > 0) Game.instance.IncrementPlayerStat(PlayerStatType.PlaceStacks, 1f);
            return moved;
        }

        /// <summary>Tell the owner a remote view has closed.</summary>
        public static void Release(Container c)
        {
            if (!On()) return;
            if (c == null) return;
            // The closing notice is sent only when this peer does not own the chest; the Seen
            // entry is removed either way.
            if (c.m_nview != null && c.m_nview.IsValid() && !c.m_nview.IsOwner())
                c.m_nview.InvokeRPC(Server, SessionRpc, false);
            Seen.Remove(c);
        }

        /// <summary>Reload every loaded data chest after a size change.</summary>
        internal static void ResizeData()
        {
            // Reloads only data chests that already have an inventory.
            foreach (var data in DataChests.Values.ToArray())
                if (data.Inventory != null)
                    LoadData(data);
        }

        /// <summary>
        /// Shrinking applies only when the chest's size epoch is out of date and no session is open
        /// on it.
        /// </summary>
        private static bool ShrinkData(DataChest data)
            => data.SizeEpoch != ChestSize.Epoch && data.Sessions.Count == 0;

        /// <summary>
        /// Data chests are handled only on a dedicated server with all four managers present.
        /// </summary>
        private static bool DedicatedData => ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated()
            && ZDOMan.instance != null && ZNetScene.instance != null && ZoneSystem.instance != null;

        /// <summary>
        /// Returns null unless the prefab is supported and the eligibility rule passes for this
        /// instance's creator and prior sharing.
        /// </summary>
        private static Container DataPrefab(ZDO zdo)
        {
            var info = ContainerPrefab(zdo.GetPrefab());
            if (info == null || !info.Supported
                || !ChestEligibilityRules.Instance(info.Eligible, zdo.GetLong(ZDOVars.s_creator, 0L), PreviouslyShared(zdo)))
                return null;
            return info.Container;
        }

        private static void RefreshDataChests(bool enroll, bool force = false)
        {
            // Scans at most once a second unless forced.
            if (!DedicatedData || !force && Now < _nextDataScan) return;
            _nextDataScan = Now + 1;
            // The zone of each ready peer's reference position seeds the scan.
            var peers = ZNet.instance.GetPeers().Where(p => p.IsReady()).Select(p => ZoneSystem.GetZone(p.GetRefPos())).ToList();
            var simulation = ZNet.instance.GetSyncedSimulationDistance();
            var objects = new List<ZDO>();
            var visited = new HashSet<ZoneSystem.SectorIndex>();
            // Visits sectors within near simulation distance of each peer, filtered by the zone
            // radius check unless classic. FindObjects collects ZDOs into objects, and visited
            // stops a sector being read twice.
            _dataSectorCount = ChestDataRules.VisitSectors(peers.Select(p => Tuple.Create((int)p.x, (int)p.y)),
                simulation.NearSimulationDistance,
                (px, py, x, y) => simulation.IsClassic || ZoneSystem.instance.ZonesWithinRadius(new Vector2s(px, py), new Vector2s(x, y), simulation.NearSimulationDistance, false),
                (x, y) => ZDOMan.instance.FindObjects(new Vector2s(x, y), objects, visited));
            var visible = new HashSet<ZDOID>();
            foreach (var zdo in objects)
            {
                var prefab = DataPrefab(zdo);
                if (prefab == null) continue;
                // Only chests without a scene instance are treated as data chests here.
                if (ZNetScene.instance.FindInstance(zdo) != null) continue;
                visible.Add(zdo.m_uid);
                DataLoaded[zdo.m_uid] = zdo;
                NativeOnly.Track(zdo, zdo.m_uid);
                DataChest entry;
                // Creates the entry once per id and reuses it on later scans.
                if (!DataChests.TryGetValue(zdo.m_uid, out entry)) DataChests[zdo.m_uid] = entry = new DataChest { Zdo = zdo, Prefab = prefab };
                RetireOrphan(zdo);
                // Enrolls only when asked to and a supporting peer is in the data area. A chest
                // with a durable native hold is recovered instead, and errors warn once per id.
                if (enroll && DataActive(zdo))
                    try
                    {
                        if (DurableNativeHold(zdo)) RecoverNative(entry);
                        else EnrollData(entry, false);
                    }
                    catch (Exception e) { MwLog.WarnOnce("chest-data:" + zdo.m_uid, "Chest data enrollment deferred: " + e.GetType().Name); }
            }
            // Native transfers not yet done count as visible, so their chests are not unloaded.
            foreach (var transfer in NativeTransfers.Values.Where(t => !t.Transferred)) visible.Add(transfer.Id);
            // Chests loaded before but not visible now are retired, and all their per-id state is
            // removed.
            ChestDataRules.UnloadOutside(DataLoaded, visible, (id, zdo) =>
            {
                Retire(zdo, "RefreshDataChests");
                NativeTransfers.Remove(id);
                NativeHeld.Remove(id);
                NativeRests.Remove(id);
                NativeOnly.Unload(zdo);
                DataChests.Remove(id);
                DataAsks.Remove(id);
                NativeReturns.Remove(id);
            });
        }

        /// <summary>
        /// A chest is active only while some ready, supporting peer has it in its data area.
        /// </summary>
        private static bool DataActive(ZDO zdo)
            => ZNet.instance.GetPeers().Any(p => p.IsReady() && Supports(p.m_uid) && PeerInDataArea(zdo, p));

        private static bool PeerInDataArea(ZDO zdo, ZNetPeer peer)
        {
            var simulation = ZNet.instance.GetSyncedSimulationDistance();
            // The radius is capped at 5: a near distance of 4 uses 4, and 8 uses 5.
            return InDataArea(ZoneSystem.GetZone(zdo.GetPosition()), ZoneSystem.GetZone(peer.GetRefPos()), Math.Min(5, simulation.NearSimulationDistance), simulation.IsClassic);
        }

        /// <summary>
        /// A square bounds check comes first, then the zone radius test unless the mode is classic.
        /// </summary>
        private static bool InDataArea(Vector2s sector, Vector2s peer, int near, bool classic)
            => Math.Abs(sector.x - peer.x) <= near && Math.Abs(sector.y - peer.y) <= near && (classic || ZoneSystem.instance.ZonesWithinRadius(peer, sector, near, false));

        private static bool HeldData(DataChest data)
        {
            // Not held when not on a dedicated server, when frozen native, or when the ZDO manager
            // now returns a different object for this id.
            if (!DedicatedData || NativeFrozen(data.Zdo.m_uid) || !ReferenceEquals(ZDOMan.instance.GetZDO(data.Zdo.m_uid), data.Zdo)) return false;
            // Uncertainty counts if the id is in the set or the ZDO carries the persisted flag.
            return ChestAuthorityRules.MayServe(true, Sequenced(data.Zdo), Owns(data.Zdo), Uncertain.Contains(data.Zdo.m_uid) || data.Zdo.GetBool(UncertainHash, false));
        }
        private static bool SequencerData(DataChest data) => HeldData(data) && DataActive(data.Zdo);

        /// <summary>Replace the loaded inventory from the ZDO bytes when its data revision changed.</summary>
        private static bool LoadData(DataChest data)
        {
            var zdo = data.Zdo;
            // If the revision is unchanged, only the size is reapplied and nothing is reloaded.
            if (data.Inventory != null && data.Revision == zdo.DataRevision)
            {
                var shrink = ShrinkData(data);
                ChestSize.Apply(zdo, data.Prefab, data.Inventory, true, shrink);
                if (shrink) data.SizeEpoch = ChestSize.Epoch;
                data.Revision = zdo.DataRevision;
                return true;
            }
            byte[] wire, overflow;
            // Only the wire part of the stored bytes is loaded into the inventory.
            ChestPublicationRules.Split(StoredItems(zdo), out wire, out overflow);
            global::Inventory loadedInventory;
            // TryLoad gets a loader and a saver; on false, data keeps its old inventory and
            // revision.
            if (!ChestDataRules.TryLoad(wire, bytes =>
            {
                var inv = new global::Inventory(data.Prefab.m_name, null, data.Prefab.m_width, data.Prefab.m_height);
                ChestSize.Apply(zdo, data.Prefab, inv, false, false);
                inv.Load(new ZPackage(bytes));
                return inv;
            }, inv =>
            {
                var pkg = new ZPackage();
                inv.Save(pkg);
                return pkg.GetArray();
            }, out loadedInventory)) return false;
            // The height is raised to fit the lowest item. With a prefab height of 4 and an item
            // at y 5, the height becomes 6.
            loadedInventory.SetHeight(Math.Max(data.Prefab.m_height,
                loadedInventory.GetAllItems().Select(i => i.m_gridPos.y + 1).DefaultIfEmpty(0).Max()));
            var shrinkLoaded = ShrinkData(data);
            ChestSize.Apply(zdo, data.Prefab, loadedInventory, true, shrinkLoaded);
            // The size epoch advances only when a shrink was allowed.
            if (shrinkLoaded) data.SizeEpoch = ChestSize.Epoch;
            data.Inventory = loadedInventory;
            // Recording the revision makes the next call take the fast path until the ZDO data
            // changes.
            data.Revision = zdo.DataRevision;
            return true;
        }
    }
}

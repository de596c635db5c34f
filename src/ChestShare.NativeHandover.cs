/*
 * Hands chests that the dedicated server controls over to a nearby player, and takes them back
 * once they settle. On the server, BeginNative reacts to a routed chest request. CloseNative
 * journals and publishes the closing state, the request is queued, and OfferNative sends a prepare
 * message to a chosen peer. OnNativeReady grants ownership only if every marker CloseNative wrote
 * still holds, then drains the queue through ForwardNative. Handbacks drives TickReshare, which
 * releases quiet transfers into NativeRests and re-enrolls the chest. On clients, OnNativePrepare
 * and OnNativeExecute collect headers and forwarded requests in NativeIncomingChests, keyed by
 * chest id.
 */
namespace CyriBex.Inventory
{
    using BepInEx.Bootstrap; using BepInEx.Configuration; using HarmonyLib;
    using CyriBex.Core; using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using Newtonsoft.Json; using UnityEngine;
    public static partial class ChestShare
    {
        /// <summary>Fail closed if reflection-bound handlers or their rooted names are missing.</summary>
        static bool ProtocolPatchesReady()
        {
            // Collects the static non-public methods that carry a HarmonyPatch attribute directly
            // on the three patch classes; inherited attributes are not counted.
            var required = new[] { typeof(Patches), typeof(DataPatches), typeof(NativePatches) }
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic))
                .Where(m => m.IsDefined(typeof(HarmonyPatch), false)).ToArray();
            // Every listed handler name must be among those attributed methods, otherwise the
            // check fails at once.
            if (!new[] { "ZdoDataPre", "OwnerPre", "ItemsWritePre", "RoutedPre",
                "TakeAllRequestPost", "ShutdownPre", "NewConnectionPost", "DataDestroyedPre",
                "HandleDataPre", "NativeOwnerInternalPre", "NativeOwnerPost" }
                .All(name => required.Any(m => m.Name == name))) return false;
            // Gathers the patch methods installed under this Harmony id across all four patch
            // kinds; methods with no patch info are skipped.
            var installed = new HashSet<MethodInfo>(HarmonyLib.Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo).Where(p => p != null)
                .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
                .Where(p => p.owner == _harmony.Id).Select(p => p.PatchMethod));
            // The length test stops an empty attributed set from passing, because All over an
            // empty sequence is true.
            return required.Length != 0 && required.All(installed.Contains);
        }
        #region Durable ownership
        /// <summary>Rebuild an unterminated draining hold after a dedicated-server restart.</summary>
        static void RecoverNative(DataChest data)
        {
            // Rebuilds a transfer from the recovery journal stored on the ZDO, with a fresh epoch
            // and token, then runs the same close as a new handback.
            var z = data.Zdo;
            // A transfer already tracked for this chest is left as it is, so no second transfer is
            // built.
            if (NativeTransfers.ContainsKey(z.m_uid)) return;
            var close = ChestNativeClose.Read(z.GetByteArray(RecoveryHash), false);
            // If there is no readable journal or no identity, the chest is only marked in
            // NativeOnly, which ReshareNative later reads as draining.
            if (close == null || Identity(z).IsNone()) { NativeOnly.Add(z.m_uid); return; }
            // The server takes ownership back before rebuilding the hold.
            if (!Owns(z)) z.SetOwner(Server);
            // Epoch is one past the stored epoch. The token is 64 random bits with the low bit
            // forced on, so it is never zero. The owner revision wraps, so 65535 becomes 0.
            var transfer = new NativeTransfer { Zdo = z, Id = z.m_uid, Identity = Identity(z), Close = close,
                Epoch = z.GetLong(EpochHash) + 1, Token = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) | 1,
                OwnerRevision = unchecked((ushort)(z.OwnerRevision + 1)) };
            // The chest stays in NativeHeld until OnNativeReady sees the ownership grant succeed.
            NativeTransfers.Add(z.m_uid, transfer); NativeHeld.Add(z.m_uid);
            CloseNative(transfer);
        }
        /// <summary>
        /// Acts only on a dedicated server with a package present. It returns true to proceed and
        /// false only when filtering throws.
        /// </summary>
        static bool FilterNativeHeld(ref ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !ZNet.instance.IsDedicated() || pkg == null) return true;
            try
            {
                var bytes = pkg.GetArray();
                var filtered = ZdoRecordRules.Filter(bytes, (user, id) =>
                    DurableNativeHold(ZDOMan.instance?.GetZDO(new ZDOID(user, id))));
                // The package is replaced only when the filter returned a different array than it
                // was given.
                if (!ReferenceEquals(filtered, bytes)) pkg = new ZPackage(filtered);
                return true;
            }
            catch (Exception) { return false; }
        }
        #endregion
        #region Native transfer
        /// <summary>
        /// The handler captures the connection's peer, so the sender is taken from the link rather
        /// than from the payload.
        /// </summary>
        static void BindNativeServer(ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(NativeReadyRpc, (_, pkg) => OnNativeReady(peer, pkg));
        }
        /// <summary>
        /// Clients accept prepare and execute messages only on the connection to the server.
        /// </summary>
        static void BindNativeClient(ZNetPeer server)
        {
            server.m_rpc.Register<ZPackage>(NativePrepareRpc, (_, pkg) => OnNativePrepare(pkg));
            server.m_rpc.Register<ZPackage>(NativeExecuteRpc, (_, pkg) => OnNativeExecute(pkg));
        }
        /// <summary>
        /// Applies only to requests addressed to the server, with parameters, while the server
        /// holds the chest data.
        /// </summary>
        static void BeginNative(DataChest data, ZRoutedRpc.RoutedRPCData packet)
        {
            if (!DedicatedData || packet.m_targetPeerID != Server || packet.m_parameters == null) return;
            var z = data.Zdo;
            var peer = ZNet.instance.GetPeer(packet.m_senderPeerID);
            // Readiness and range are computed once and passed to every rule below.
            var ready = peer != null && peer.IsReady(); var inRange = peer != null && PeerInDataArea(z, peer);
            if (!NativeTransfers.TryGetValue(z.m_uid, out var transfer))
            {
                // A request that cannot start a handback may still be a snow update. That update
                // is applied only while the server owns the chest and the parsed level differs
                // from the stored one.
                if (!ChestNativeRules.MayBegin(packet.m_methodHash, ready, inRange))
                {
                    if (ChestNativeRules.Step(packet.m_methodHash, ready, inRange)
                        == ChestNativeRules.NativeStep.Snow
                        && ChestNativeRules.TrySnow(packet.m_parameters.GetArray(), out float level)
                        && Owns(z) && z.GetFloat(ZDOVars.s_snow, 0) != level)
                        Own.Set(z, ZDOVars.s_snow, level);
                    return;
                }
                // The close counts as uncertain if the chest is flagged either in memory or on the
                // ZDO.
                var close = ChestNativeClose.Read(StoredItems(z), Uncertain.Contains(z.m_uid) || z.GetBool(UncertainHash));
                if (close == null) return;
                MwLog.Info($"chest {z.m_uid} handed back to a player for {ChestNativeRules.Name(packet.m_methodHash)}");
                transfer = new NativeTransfer { Zdo = z, Id = z.m_uid, Identity = Identity(z), Close = close,
                    Epoch = z.GetLong(EpochHash) + 1, Token = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) | 1,
                    OwnerRevision = unchecked((ushort)(z.OwnerRevision + 1)), Began = Now };
                // A rest record left by an earlier release feeds the repeat count. SettleFor later
                // turns that count into a longer or shorter settle time.
                if (NativeRests.TryGetValue(z.m_uid, out var last))
                    transfer.Repeats = ChestNativeRules.Repeats(last.Repeats, Now - last.Released);
                NativeTransfers.Add(z.m_uid, transfer); NativeHeld.Add(z.m_uid);
                CloseNative(transfer);
            }
            // Drops requests whose transfer no longer refers to this exact ZDO object and
            // identity.
            if (!ReferenceEquals(transfer.Zdo, z) || z.m_uid != transfer.Id || Identity(z) != transfer.Identity) return;
            // After ownership has moved, allowed requests go straight to the new owner and are not
            // queued.
            if (transfer.Transferred)
            {
                if (ChestNativeRules.MayForward(packet.m_methodHash, ready, inRange)) ForwardNative(transfer, packet);
                return;
            }
            if (!ChestNativeRules.MayBegin(packet.m_methodHash, ready, inRange)) return;
            // The parameters are copied into a new package, so the queued request does not share a
            // buffer with the caller's packet.
            var copy = new ZRoutedRpc.RoutedRPCData
            {
                m_msgID = packet.m_msgID, m_senderPeerID = packet.m_senderPeerID,
                m_targetPeerID = packet.m_targetPeerID, m_targetZDO = packet.m_targetZDO,
                m_methodHash = packet.m_methodHash, m_parameters = new ZPackage(packet.m_parameters.GetArray())
            };
            // The queue refuses a request when it is full or when the same sender and message id
            // are already queued.
            if (!transfer.Queue.Add(copy.m_senderPeerID, copy.m_msgID, copy.m_parameters.Size(), copy))
                MwLog.Debug("chest native queue full or duplicate request");
            // An offer is made only after the close is confirmed and while no peer is being
            // offered the chest.
            if (transfer.Close.Confirmed && transfer.Peer == 0) OfferNative(transfer, packet.m_senderPeerID);
        }
        /// <summary>
        /// Each attempt raises the retry count, capped at 6, and sets the next due time before any
        /// step can fail.
        /// </summary>
        static void CloseNative(NativeTransfer transfer)
        {
            var z = transfer.Zdo;
            transfer.CloseAttempts = Math.Min(6, transfer.CloseAttempts + 1);
            transfer.Next = Now + ChestNativeRules.CloseRetry(transfer.CloseAttempts);
            // The journal is written, then read back; on failure the chest is marked uncertain.
            // Until the journal is confirmed, nothing is published.
            if (!transfer.Close.Hold(
                b => Own.Set(z, RecoveryHash, b), () => z.GetByteArray(RecoveryHash),
                () => MarkUncertain(z)))
            { MwLog.WarnOnce("chest-native-close:" + transfer.Id, "chest native handback held: recovery journal not confirmed"); return; }
            // Publish receives callbacks in order: record the closing book, write items, read
            // items, write markers, and verify markers.
            transfer.Close.Publish(() =>
            {
                var store = ClosedBooks(); store.Close(transfer.Identity.UserID, transfer.Identity.ID,
                    transfer.Epoch, z.GetLong(LostEpochHash), transfer.Close.Book.Applied, UnixNow);
                // The dirty flag is raised before saving and cleared only after the reloaded file
                // matches, so a failed save leaves it set.
                _closedDirty = true; var expected = store.Encode();
                ChestClosedFiles.Save(ClosedPath(_closedWorld), store);
                var actual = ChestClosedFiles.Load(ClosedPath(_closedWorld));
                var book = actual.Find(transfer.Identity.UserID, transfer.Identity.ID);
                // The reloaded store must hold this chest's book at this epoch and encode
                // identically to what was written.
                if (book == null || book.Epoch != transfer.Epoch || !ChestPublicationRules.Same(expected, actual.Encode())) return false;
                _closedDirty = false; return true;
            }, b => Own.Items(z, b), () => StoredItems(z), () =>
            {
                // These marker values are the ones the verifier below, OnNativeReady and the
                // client's NativeMatches all compare against.
                Own.Set(z, AppliedHash, transfer.Close.Ledger); Own.Set(z, EpochHash, transfer.Epoch);
                Own.Set(z, SequencedHash, false); Own.Set(z, FenceHash, 2);
                Own.Set(z, NativeHash, transfer.Token);
                Own.Set(z, NativeRevisionHash, unchecked((int)transfer.OwnerRevision));
            }, () => !z.GetBool(SequencedHash) && z.GetLong(EpochHash) == transfer.Epoch
                && z.GetInt(FenceHash) == 2 && z.GetLong(NativeHash) == transfer.Token
                && z.GetInt(NativeRevisionHash) == unchecked((int)transfer.OwnerRevision)
                && ChestPublicationRules.Same(z.GetByteArray(AppliedHash), transfer.Close.Ledger));
            // On confirmation the retry count resets. Otherwise the pre-close items are kept as
            // evidence and the chest is held as uncertain.
            if (transfer.Close.Confirmed) { transfer.CloseAttempts = 0; Sequencing.Remove(z.m_uid); Checked.Remove(z.m_uid); }
            else { KeepEvidence(z, transfer.Close.Before); HoldUncertain(z); MwLog.WarnOnce("chest-native-close:" + transfer.Id, "chest native handback held: publication or closing book not confirmed"); }
        }
        /// <summary>
        /// Writes id, identity, token and epoch in this order; ReadNativeHeader reads the same
        /// order.
        /// </summary>
        static ZPackage NativeHeader(NativeTransfer transfer)
        {
            var pkg = new ZPackage();
            pkg.Write(transfer.Id); pkg.Write(transfer.Identity); pkg.Write(transfer.Token);
            pkg.Write(transfer.Epoch);
            return pkg;
        }
        /// <summary>
        /// Picks a ready, supporting, in-range peer that has not been excluded. Peers are ranked by
        /// OfferOrder on an unexpired session and the preferred sender, then by distance to the
        /// chest.
        /// </summary>
        static void OfferNative(NativeTransfer transfer, long preferred)
        {
            DataChests.TryGetValue(transfer.Id, out var data);
            var peer = ZNet.instance.GetPeers().Where(p => p.IsReady() && Supports(p.m_uid)
                    && !transfer.Unloaded.Contains(p.m_uid)
                    && PeerInDataArea(transfer.Zdo, p))
                .OrderBy(p => ChestNativeRules.OfferOrder(data != null
                        && data.Sessions.TryGetValue(p.m_uid, out double expiry) && Now <= expiry,
                    p.m_uid == preferred))
                .ThenBy(p => Vector3.Distance(p.GetRefPos(), transfer.Zdo.GetPosition())).FirstOrDefault();
            // With no candidate the exclusion list is cleared, so every peer qualifies again. Peer
            // 0 lets the next request in BeginNative retry the offer.
            if (peer == null)
            {
                transfer.Unloaded.Clear();
                transfer.Peer = 0; return;
            }
            transfer.Peer = peer.m_uid; transfer.Next = Now + 2;
            var pkg = NativeHeader(transfer); pkg.Write(transfer.Close.Items);
            // The chest's ZDO is sent before the prepare message, so the peer has the object when
            // the items arrive.
            ZDOMan.instance.ForceSendZDO(peer.m_uid, transfer.Zdo.m_uid);
            peer.m_rpc.Invoke(NativePrepareRpc, pkg);
        }
        static void OnNativeReady(ZNetPeer peer, ZPackage pkg)
        {
            if (!On()) return;
            // Only ready, supporting peers are heard, and only with a payload no larger than the
            // receipt batch limit.
            if (!DedicatedData || !peer.IsReady() || !Supports(peer.m_uid) || pkg == null
                || pkg.Size() > ChestReceiptBatches) return;
            try
            {
                ZDOID id = pkg.ReadZDOID(); long token = pkg.ReadLong();
                // Every condition must hold: the peer is the one offered, the token matches, the
                // server still owns the same ZDO, and the items, journal and all close markers are
                // unchanged.
                if (!NativeTransfers.TryGetValue(id, out var transfer) || transfer.Transferred
                    || !transfer.Close.Confirmed || transfer.Peer != peer.m_uid
                    || transfer.Token != token || !ReferenceEquals(ZDOMan.instance.GetZDO(id), transfer.Zdo)
                    || Identity(transfer.Zdo) != transfer.Identity || !Owns(transfer.Zdo)
                    || !PeerInDataArea(transfer.Zdo, peer)
                    || transfer.Zdo.GetLong(NativeHash) != transfer.Token
                    || transfer.Zdo.GetBool(SequencedHash)
                    || transfer.Zdo.GetInt(NativeRevisionHash) != unchecked((int)transfer.OwnerRevision)
                    || transfer.Zdo.GetLong(EpochHash) != transfer.Epoch
                    || transfer.Zdo.GetInt(FenceHash) != 2
                    || !ChestPublicationRules.Same(StoredItems(transfer.Zdo), transfer.Close.Items)
                    || !ChestPublicationRules.Same(
                        transfer.Zdo.GetByteArray(RecoveryHash), transfer.Close.Before)) return;
                // The uncertain flag and the journal are cleared before ownership is granted.
                Own.Set(transfer.Zdo, UncertainHash, false);
                Own.Set(transfer.Zdo, RecoveryHash, new byte[0]);
                Uncertain.Remove(id);
                if (DurableNativeHold(transfer.Zdo)) return;
                // The grant field names this ZDO only while SetOwner runs; the finally block
                // clears it even if SetOwner throws.
                _nativeGrant = transfer.Zdo;
                try { transfer.Zdo.SetOwner(peer.m_uid); }
                finally { _nativeGrant = null; transfer.Transferred = transfer.Zdo.GetOwner() == peer.m_uid;
                    if (transfer.Transferred) NativeHeld.Remove(id); }
                if (!transfer.Transferred) return;
                // The quiet timer restarts, and a zero due time makes the next TickReshare pass
                // run at once.
                transfer.Quiet.Touch(Now); _reshareDue = 0;
                ZDOMan.instance.ForceSendZDO(peer.m_uid, id);
                // Queued requests are forwarded only while the ZDO manager still returns this same
                // object.
                transfer.Queue.Drain(
                    () => ReferenceEquals(ZDOMan.instance.GetZDO(id), transfer.Zdo),
                    packet => ForwardNative(transfer, packet));
            }
            catch (Exception e) { MwLog.Debug("chest native ready ignored: " + e.GetType().Name); }
        }
        static void ForwardNative(NativeTransfer transfer, ZRoutedRpc.RoutedRPCData packet)
        {
            if (!ReferenceEquals(ZDOMan.instance.GetZDO(transfer.Id), transfer.Zdo)
                || Identity(transfer.Zdo) != transfer.Identity) return;
            // Sends to whoever owns the chest now, provided that peer is ready and supports the
            // protocol.
            var owner = ZNet.instance.GetPeer(transfer.Zdo.GetOwner());
            if (owner == null || !owner.IsReady() || !Supports(owner.m_uid)) return;
            transfer.Quiet.Touch(Now);
            var pkg = NativeHeader(transfer); packet.Serialize(pkg);
            owner.m_rpc.Invoke(NativeExecuteRpc, pkg);
        }
        /// <summary>
        /// Any routed request for a chest in transfer whose method counts as unsettling pushes back
        /// the quiet timer, which delays the reshare.
        /// </summary>
        static void NoteNativeUse(ZPackage pkg)
        {
            if (NativeTransfers.Count == 0 || pkg == null) return;
            try
            {
                if (!ChestNativeRules.TryTarget(pkg.m_reader, out long user, out uint id,
                        out int method) || !NativeTransfers.TryGetValue(new ZDOID(user, id), out var transfer)
                    || !ChestNativeRules.Unsettles(method)) return;
                transfer.Quiet.Touch(Now);
            }
            catch (Exception e) { MwLog.Debug("chest request not noted: " + e.GetType().Name); }
        }
        public static void Handbacks()
        {
            // Returns early only when nothing is tracked and the one-second window opened by the
            // client message handlers has passed.
            if ((NativeTransfers.Count == 0 && ReturnAsks.Count == 0) && UnityEngine.Time.unscaledTime >= _nativeFast) return;
            if (!On()) return;
            if (DedicatedData) TickReshare();
            else { if (ZNet.instance == null || ZNet.instance.IsServer()) return; TickNative(); }
        }
        /// <summary>
        /// The next due time is the earliest value returned for any transferred chest, or infinity
        /// when none remain.
        /// </summary>
        static void TickReshare()
        {
            if (Now < _reshareDue) return;
            double next = double.PositiveInfinity;
            // Loops over a snapshot because ReshareNative can remove entries from the dictionary.
            foreach (var transfer in NativeTransfers.Values.ToArray())
                if (transfer.Transferred) next = Math.Min(next, ReshareNative(transfer));
            _reshareDue = next;
        }
        static void SeeHandbacks()
        {
            if (NativeTransfers.Count == 0 || !DedicatedData) return;
            foreach (var transfer in NativeTransfers.Values)
                if (transfer.Transferred) transfer.Quiet.See(transfer.Zdo.DataRevision, Now);
        }
        /// <summary>
        /// Returns the time at which this transfer should next be checked, or infinity once it has
        /// been released.
        /// </summary>
        static double ReshareNative(NativeTransfer transfer)
        {
            var z = transfer.Zdo; transfer.Quiet.See(z.DataRevision, Now);
            // Settle time depends on the repeat count. Until the due time is reached, that time is
            // returned without further checks.
            double settle = ChestNativeRules.SettleFor(transfer.Repeats);
            double wait = ChestNativeRules.Due(transfer.Quiet.Since, settle, transfer.Recheck);
            if (Now < wait) return wait;
            double quiet = transfer.Quiet.For(Now);
            bool current = ReferenceEquals(ZDOMan.instance.GetZDO(transfer.Id), z)
                && Identity(z) == transfer.Identity && z.GetLong(NativeHash) == transfer.Token
                && !z.GetBool(SequencedHash);
            long owned = z.GetOwner();
            bool draining = NativeOnly.Contains(transfer.Id);
            // Ready means another peer owns the chest and that peer supports the protocol; zero or
            // the server do not count.
            bool ready = owned != 0 && !Owns(z) && Supports(owned);
            bool transferred = false;
            // The ledger is read only for a current, non-draining chest held by a ready owner.
            if (current && !draining && ready) ReadLedger(z, out transferred);
            // If the rules refuse the release, the transfer is checked again one second later.
            if (!ChestNativeRules.MayReshare(transfer.Transferred, transfer.Queue.Count,
                current, draining, ready, transferred,
                Uncertain.Contains(transfer.Id) || z.GetBool(UncertainHash), quiet, settle))
            { transfer.Recheck = Now + 1; return transfer.Recheck; }
            // The rest record keeps the token and ledger. CheckReturn uses them while the native
            // token still matches, and BeginNative uses the repeats.
            NativeTransfers.Remove(transfer.Id); NativeRests[transfer.Id] = new NativeRest {
                Released = Now, Repeats = transfer.Repeats, Ledger = transfer.Close.Ledger,
                Token = transfer.Token, Began = transfer.Began };
            DataAsks.Remove(transfer.Id); NativeReturns.Remove(transfer.Id);
            MwLog.Info($"chest {transfer.Id} left alone, its owner is asked to share it again");
            // The chest is re-enrolled only if its data entry still points at this ZDO and is
            // active; failures are logged and deferred.
            if (DataChests.TryGetValue(transfer.Id, out var data)
                && ReferenceEquals(data.Zdo, z) && DataActive(z))
                try { EnrollData(data, false); }
                catch (Exception e)
                { MwLog.WarnOnce("chest-data:" + transfer.Id, "Chest data enrollment deferred: " + e.GetType().Name); }
            return double.PositiveInfinity;
        }
        /// <summary>
        /// Snapshots owner, revisions, token, epoch and identity for a chest expected to come back;
        /// See records the state observed now.
        /// </summary>
        static void ExpectReturn(ZDO zdo, long owner)
        {
            var item = new NativeReturn { Owner = owner, Revision = zdo.OwnerRevision,
                Token = zdo.GetLong(NativeHash), Epoch = zdo.GetLong(EpochHash), Identity = Identity(zdo) };
            item.See(zdo); NativeReturns[zdo.m_uid] = item;
        }
        static HashSet<ZDOID> SeeReturns(long sender)
        {
            // Returns null when no chest qualifies; otherwise it returns the set of returned ids.
            if (NativeReturns.Count == 0) return null;
            HashSet<ZDOID> returned = null;
            foreach (var entry in NativeReturns.ToArray())
            {
                var zdo = ZDOMan.instance.GetZDO(entry.Key); var item = entry.Value;
                // Entries whose ZDO no longer exists are dropped.
                if (zdo == null) { NativeReturns.Remove(entry.Key); continue; }
                if (HandedBack(zdo) && zdo.GetLong(NativeHash) == item.Token
                    && Identity(zdo) == item.Identity && zdo.GetLong(EpochHash) == item.Epoch
                    && ChestNativeRules.Returned(item.Owner, sender, item.SeenOwner, zdo.GetOwner(),
                        Server, item.Revision, item.SeenRevision, zdo.OwnerRevision,
                        item.SeenData, zdo.DataRevision))
                    (returned = returned ?? new HashSet<ZDOID>()).Add(entry.Key);
                // The snapshot is refreshed on every pass, so the next comparison uses the latest
                // observed owner and revisions.
                item.See(zdo);
            }
            return returned;
        }
        static ChestNativeRules.ReturnCheck CheckReturn(ZDO zdo)
        {
            var id = Identity(zdo);
            var book = ClosedBooks().Find(id.UserID, id.ID);
            NativeRests.TryGetValue(zdo.m_uid, out var last);
            // The earlier ledger is passed only when the rest record's token equals the chest's
            // current native token.
            return ChestNativeRules.Check(Uncertain.Contains(zdo.m_uid) || zdo.GetBool(UncertainHash),
                book != null, book?.Epoch ?? 0, book?.LostThrough ?? 0, book?.Applied, zdo.GetLong(EpochHash),
                zdo.GetLong(LostEpochHash), zdo.GetByteArray(AppliedHash),
                last != null && last.Token == zdo.GetLong(NativeHash) ? last.Ledger : null,
                ChestPublicationRules.Split(StoredItems(zdo), out _, out _));
        }
        /// <summary>
        /// Prefers in-range peers that support the protocol, then the nearest one; nothing is done
        /// if that peer already owns the chest.
        /// </summary>
        static void GiveBack(ZDO zdo)
        {
            var peer = ZNet.instance.GetPeers().Where(p => p.IsReady()
                && PeerInDataArea(zdo, p))
                .OrderBy(p => Supports(p.m_uid) ? 0 : 1)
                .ThenBy(p => Vector3.Distance(p.GetRefPos(), zdo.GetPosition())).FirstOrDefault();
            if (peer == null || zdo.GetOwner() == peer.m_uid) return;
            zdo.SetOwner(peer.m_uid); ZDOMan.instance.ForceSendZDO(peer.m_uid, zdo.m_uid);
        }
        static bool ReadyToReturn(Container c, ZDO zdo)
        {
            // A handback counts as pending only when the incoming header still matches the markers
            // on the ZDO.
            bool handback = NativeIncomingChests.TryGetValue(zdo.m_uid, out var incoming)
                && NativeMatches(incoming, zdo);
            bool viewed = IsViewed(c) && Busy();
            // The live inventory is serialized and compared byte for byte with the items stored on
            // the ZDO.
            var pkg = new ZPackage(); c.m_inventory.Save(pkg);
            bool match = ChestPublicationRules.Same(pkg.GetArray(), StoredItems(zdo));
            return ChestNativeRules.MayReturn(ChestNativeRules.HandbackDone(handback,
                    handback ? incoming.Queue.Count : 0),
                viewed, c.m_loading, match);
        }
        static NativeIncoming ReadNativeHeader(ZPackage pkg)
            => new NativeIncoming { Id = pkg.ReadZDOID(), Identity = pkg.ReadZDOID(),
                Token = pkg.ReadLong(), Epoch = pkg.ReadLong() };
        static void OnNativePrepare(ZPackage pkg)
        {
            if (!On()) return;
            // Clients ignore prepare messages when they are the server, or when the package is
            // larger than 1048640 bytes.
            if (ZNet.instance == null || ZNet.instance.IsServer() || pkg == null
                || pkg.Size() > 1048640) return;
            _nativeFast = UnityEngine.Time.unscaledTime + 1;
            try
            {
                var incoming = ReadNativeHeader(pkg); incoming.Items = pkg.ReadByteArray();
                // A repeated prepare with the same token keeps the existing entry and its items,
                // and only resets its answered flag.
                if (NativeIncomingChests.TryGetValue(incoming.Id, out var known)
                    && known.Token == incoming.Token) { known.Answered = false; return; }
                NativeIncomingChests[incoming.Id] = incoming;
            }
            catch (Exception e) { MwLog.Debug("chest native preparation ignored: " + e.GetType().Name); }
        }
        static void OnNativeExecute(ZPackage pkg)
        {
            if (!On()) return;
            if (ZNet.instance == null || ZNet.instance.IsServer() || pkg == null
                || pkg.Size() > 1048704) return;
            _nativeFast = UnityEngine.Time.unscaledTime + 1;
            try
            {
                var incoming = ReadNativeHeader(pkg);
                // An execute that arrives before any prepare creates the entry from its own
                // header, marked as answered.
                if (!NativeIncomingChests.TryGetValue(incoming.Id, out var known))
                { known = incoming; known.Answered = true; NativeIncomingChests.Add(known.Id, known); }
                // Forwarded requests are kept only if token, identity and epoch all match the
                // entry already recorded.
                if (known.Token != incoming.Token || known.Identity != incoming.Identity
                    || known.Epoch != incoming.Epoch) return;
                var packet = new ZRoutedRpc.RoutedRPCData(); packet.Deserialize(pkg);
                // The forwarded request must target this chest.
                if (packet.m_targetZDO != known.Id) return;
                known.Queue.Add(packet.m_senderPeerID, packet.m_msgID, packet.m_parameters.Size(), packet);
            }
            catch (Exception e) { MwLog.Debug("chest native operation ignored: " + e.GetType().Name); }
        }
        /// <summary>
        /// Holds only while the ZDO carries the identity, token, epoch and fence values written by
        /// the server's close, with sequencing off.
        /// </summary>
        static bool NativeMatches(NativeIncoming incoming, ZDO zdo)
            => zdo != null && Identity(zdo) == incoming.Identity && zdo.GetLong(NativeHash) == incoming.Token
                && zdo.GetLong(EpochHash) == incoming.Epoch && !zdo.GetBool(SequencedHash) && zdo.GetInt(FenceHash) == 2;
        #endregion
    }
}

/*
 * Hands a shared chest's ZDO ownership from the data-holding side to a ready client and later
 * takes it back, and keeps a per-world record of retired chests. On the DedicatedData side,
 * OfferNative sends a prepare package. OnNativeReady checks the client's reply against the
 * transfer's token, epoch, fence and stored items before calling SetOwner, and calls that queued
 * meanwhile are forwarded through ForwardNative. TickReshare later ends a transfer through
 * ReshareNative once the chest has stayed quiet long enough. On a client, OnNativePrepare and
 * OnNativeExecute fill NativeIncomingChests, and TickNative loads the prepared inventory, answers
 * with NativeReadyRpc and replays the queued calls on the chest's view. The retirement helpers run
 * only on the server and keep a ChestRetireRules store, cached in _retired and saved to a
 * per-world file under the config path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

public static partial class ChestShare
{
    /// <summary>
    /// Picks the peer to offer a transfer to. It must be ready, pass Supports, be absent from
    /// Unloaded and be inside the chest's data area. ChestNativeRules.OfferOrder ranks peers by
    /// whether their data session for this chest is still live and whether they are the preferred
    /// peer, and distance to the chest breaks ties.
    /// </summary>
    private static void OfferNative(NativeTransfer transfer, long preferred)
    {
        // data stays null when the chest has no DataChests entry, and the ranking then treats
        // every peer as not recently seen.
        DataChest data;
        DataChests.TryGetValue(transfer.Id, out data);
        var peer = ZNet.instance.GetPeers()
            .Where(p => p.IsReady() && Supports(p.m_uid) &&
                !transfer.Unloaded.Contains(p.m_uid) &&
                PeerInDataArea(transfer.Zdo, p))
            .OrderBy(p => ChestNativeRules.OfferOrder(
                data != null && data.Sessions.TryGetValue(p.m_uid, out var seen) && Now <= seen,
                p.m_uid == preferred))
            .ThenBy(p => Vector3.Distance(p.GetRefPos(), transfer.Zdo.GetPosition()))
            .FirstOrDefault();
        if (peer == null)
        {
            // Nobody observed recently may still be a valid new owner: clear
            // the evidence and try again instead of stranding the transfer on
            // a player who was a moment out of range or was between sessions
            transfer.Unloaded.Clear();
            transfer.Peer = 0L;
            return;
        }
        // Next gives the chosen peer two seconds before TickNative offers again.
        transfer.Peer = peer.m_uid;
        transfer.Next = Now + 2.0;
        // The package carries the transfer header plus the confirmed close items, which the client
        // compares with its stored items before it answers. ForceSendZDO pushes the current ZDO to
        // that peer ahead of the prepare call.
        var pkg = NativeHeader(transfer);
        pkg.Write(transfer.Close.Items);
        ZDOMan.instance.ForceSendZDO(peer.m_uid, transfer.Zdo.m_uid);
        peer.m_rpc.Invoke(NativePrepareRpc, pkg);
    }

    /// <summary>
    /// Data-holding side of the handshake: a client that has loaded the prepared inventory reports
    /// the chest id and the token. Packages over 64 bytes are dropped, since a valid reply holds
    /// only a ZDOID and a long.
    /// </summary>
    private static void OnNativeReady(ZNetPeer peer, ZPackage pkg)
    {
        if (!On())
        {
            return;
        }
        if (!DedicatedData || !peer.IsReady() || !Supports(peer.m_uid) ||
            pkg == null || pkg.Size() > 64)
        {
            return;
        }

        try
        {
            var id = pkg.ReadZDOID();
            var token = pkg.ReadLong();
            // Every check must hold or the reply is ignored. The transfer is still waiting and its
            // close is confirmed. The reply comes from the offered peer with the current token.
            // The ZDO instance and identity are unchanged, this side still owns it and the peer is
            // still in range. The ZDO's token, sequencing flag, native revision, epoch, fence
            // value 2, stored items and recovery bytes all still equal what the close recorded.
            if (!NativeTransfers.TryGetValue(id, out var transfer) ||
                transfer.Transferred || !transfer.Close.Confirmed ||
                transfer.Peer != peer.m_uid || transfer.Token != token ||
                ZDOMan.instance.GetZDO(id) != transfer.Zdo ||
                Identity(transfer.Zdo) != transfer.Identity || !Owns(transfer.Zdo) ||
                !PeerInDataArea(transfer.Zdo, peer) ||
                transfer.Zdo.GetLong(NativeHash) != transfer.Token ||
                transfer.Zdo.GetBool(SequencedHash) ||
                transfer.Zdo.GetInt(NativeRevisionHash) != transfer.OwnerRevision ||
                transfer.Zdo.GetLong(EpochHash) != transfer.Epoch ||
                transfer.Zdo.GetInt(FenceHash) != 2 ||
                !ChestPublicationRules.Same(StoredItems(transfer.Zdo), transfer.Close.Items) ||
                !ChestPublicationRules.Same(transfer.Zdo.GetByteArray(RecoveryHash), transfer.Close.Before))
            {
                return;
            }
            // The uncertain flag and the recovery bytes are cleared before the hold check, so a
            // chest stopped by DurableNativeHold loses them too.
            Own.Set(transfer.Zdo, UncertainHash, false);
            Own.Set(transfer.Zdo, RecoveryHash, new byte[0]);
            Uncertain.Remove(id);
            if (DurableNativeHold(transfer.Zdo))
            {
                return;
            }
            // _nativeGrant names the ZDO only for the span of SetOwner, and the finally block
            // resets it even if SetOwner throws.
            _nativeGrant = transfer.Zdo;
            try
            {
                transfer.Zdo.SetOwner(peer.m_uid);
            }
            finally
            {
                _nativeGrant = null;
                // Transferred is read back from the actual owner rather than assumed. If SetOwner
                // did not take, the transfer keeps waiting and its NativeHeld entry stays.
                transfer.Transferred = transfer.Zdo.GetOwner() == peer.m_uid;
                if (transfer.Transferred)
                {
                    NativeHeld.Remove(id);
                }
            }
            if (!transfer.Transferred)
            {
                return;
            }
            // Touching Quiet restarts the settle window. Setting _reshareDue to 0 makes the next
            // TickReshare run at once instead of waiting on an older due time.
            transfer.Quiet.Touch(Now);
            _reshareDue = 0.0;
            ZDOMan.instance.ForceSendZDO(peer.m_uid, id);
            // Calls queued while the client was preparing are forwarded in order, and draining
            // stops if the ZDO under this id is replaced.
            transfer.Queue.Drain(
                () => ZDOMan.instance.GetZDO(id) == transfer.Zdo,
                packet => ForwardNative(transfer, packet));
        }
        catch (Exception e)
        {
            MwLog.Debug("chest native ready ignored: " + e.GetType().Name);
        }
    }

    /// <summary>
    /// Wraps one routed call in the transfer header and sends it to the chest's current owner
    /// through NativeExecuteRpc. Nothing is sent if the ZDO or its identity changed, or if the
    /// owner is not a ready peer that passes Supports. Each forwarded call counts as activity and
    /// pushes back resharing.
    /// </summary>
    private static void ForwardNative(NativeTransfer transfer, ZRoutedRpc.RoutedRPCData packet)
    {
        if (ZDOMan.instance.GetZDO(transfer.Id) != transfer.Zdo ||
            Identity(transfer.Zdo) != transfer.Identity)
        {
            return;
        }
        var peer = ZNet.instance.GetPeer(transfer.Zdo.GetOwner());
        if (peer == null || !peer.IsReady() || !Supports(peer.m_uid))
        {
            return;
        }
        transfer.Quiet.Touch(Now);

        var pkg = NativeHeader(transfer);
        packet.Serialize(pkg);
        peer.m_rpc.Invoke(NativeExecuteRpc, pkg);
    }

    /// <summary>
    /// When an incoming routed package targets a chest under transfer with a method that
    /// ChestNativeRules.Unsettles, the activity is recorded so ReshareNative waits for a fresh
    /// quiet period. Parse failures are only logged.
    /// </summary>
    private static void NoteNativeUse(ZPackage pkg)
    {
        if (NativeTransfers.Count == 0 || pkg == null)
        {
            return;
        }

        try
        {
            if (!ChestNativeRules.TryTarget(pkg.m_reader, out var user, out var chest, out var method) ||
                !NativeTransfers.TryGetValue(new ZDOID(user, chest), out var transfer) ||
                !ChestNativeRules.Unsettles(method))
            {
                return;
            }
            transfer.Quiet.Touch(Now);
        }
        catch (Exception e)
        {
            MwLog.Debug("chest request not noted: " + e.GetType().Name);
        }
    }

    /// <summary>
    /// Public tick entry. The early exit looks only at NativeTransfers, ReturnAsks and _nativeFast.
    /// A client with only incoming chests is therefore processed while it is within one second of
    /// its last prepare or execute package.
    /// </summary>
    public static void Handbacks()
    {
        if (NativeTransfers.Count == 0 && ReturnAsks.Count == 0 &&
            UnityEngine.Time.unscaledTime >= _nativeFast)
        {
            return;
        }
        if (!On())
        {
            return;
        }
        // The data-holding side only reshares here; a client that is not the server runs
        // TickNative.
        if (DedicatedData)
        {
            TickReshare();
            return;
        }
        if (ZNet.instance == null || ZNet.instance.IsServer())
        {
            return;
        }
        TickNative();
    }

    /// <summary>
    /// Runs ReshareNative for each transferred entry no earlier than _reshareDue, then stores the
    /// soonest due time they return. For example, dues of 5.0, 3.5 and infinity give 3.5. With
    /// nothing transferred the value becomes infinity and stays so until OnNativeReady resets it to
    /// zero. The loop uses a copy because ReshareNative may remove entries.
    /// </summary>
    private static void TickReshare()
    {
        if (Now < _reshareDue)
        {
            return;
        }

        var due = double.PositiveInfinity;
        foreach (var transfer in NativeTransfers.Values.ToArray())
        {
            if (transfer.Transferred)
            {
                due = Math.Min(due, ReshareNative(transfer));
            }
        }
        _reshareDue = due;
    }


    /// <summary>
    /// Feeds each transferred chest's current data revision into its Quiet tracker, so changes are
    /// noticed between reshare runs. This is skipped off the data-holding side.
    /// </summary>
    private static void SeeHandbacks()
    {
        if (NativeTransfers.Count == 0 || !DedicatedData)
        {
            return;
        }
        foreach (var transfer in NativeTransfers.Values)
        {
            if (transfer.Transferred)
            {
                transfer.Quiet.See(transfer.Zdo.DataRevision, Now);
            }
        }
    }

    /// <summary>
    /// Decides whether a handed-out chest can be taken back into shared data. SettleFor lengthens
    /// or shortens the settle time from transfer.Repeats. Until the due time, computed from the
    /// last activity and Recheck, has passed, that time is returned for TickReshare to wait on.
    /// </summary>
    private static double ReshareNative(NativeTransfer transfer)
    {
        var zdo = transfer.Zdo;
        var current = zdo.DataRevision;
        transfer.Quiet.See(current, Now);

        var settle = ChestNativeRules.SettleFor(transfer.Repeats);
        var due = ChestNativeRules.Due(transfer.Quiet.Since, settle, transfer.Recheck);
        if (Now < due)
        {
            return due;
        }
        var quiet = transfer.Quiet.For(Now);

        // awaited means the ZDO, identity and token are the ones handed out and the chest is not
        // sequenced. foreign means another supporting peer holds ownership. The owner's ledger is
        // read only when the chest is awaited, not parked and foreign.
        var awaited = ZDOMan.instance.GetZDO(transfer.Id) == zdo &&
            Identity(zdo) == transfer.Identity &&
            zdo.GetLong(NativeHash) == transfer.Token &&
            !zdo.GetBool(SequencedHash);
        var owner = zdo.GetOwner();
        var parked = NativeOnly.Contains(transfer.Id);
        var foreign = owner != 0L && !Owns(zdo) && Supports(owner);
        var recorded = false;
        if (awaited && !parked && foreign)
        {
            ReadLedger(zdo, out recorded);
        }
        // A refusal schedules a recheck one second later rather than waiting out a whole settle
        // period again.
        if (!ChestNativeRules.MayReshare(
                transfer.Transferred, transfer.Queue.Count, awaited, parked, foreign, recorded,
                Uncertain.Contains(transfer.Id) || zdo.GetBool(UncertainHash),
                quiet, settle))
        {
            transfer.Recheck = Now + 1.0;
            return transfer.Recheck;
        }

        // Releasing keeps a NativeRest with the repeat count, ledger, token and start time.
        // CheckReturn uses that ledger only while the ZDO still carries the same token.
        NativeTransfers.Remove(transfer.Id);
        NativeRests[transfer.Id] = new NativeRest
        {
            Released = Now, Repeats = transfer.Repeats, Ledger = transfer.Close.Ledger,
            Token = transfer.Token, Began = transfer.Began
        };
        DataAsks.Remove(transfer.Id);
        NativeReturns.Remove(transfer.Id);
        MwLog.Info($"chest {transfer.Id} left alone, its owner is asked to share it again");
        // Re-enrolment runs only if the data record still points at this ZDO and the ZDO is
        // active. A failure is logged once per chest and left for later.
        if (DataChests.TryGetValue(transfer.Id, out var data) &&
            data.Zdo == zdo && DataActive(zdo))
        {
            try
            {
                EnrollData(data, false);
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("chest-data:" + transfer.Id,
                    "Chest data enrollment deferred: " + e.GetType().Name);
            }
        }
        // Infinity tells TickReshare this transfer needs no further time.
        return double.PositiveInfinity;
    }

    /// <summary>
    /// Snapshots owner, owner revision, token, epoch and identity when the chest is handed to
    /// owner, and records a first observation through See. SeeReturns later compares against this
    /// snapshot.
    /// </summary>
    private static void ExpectReturn(ZDO zdo, long owner)
    {
        var state = new NativeReturn
        {
            Owner = owner, Revision = zdo.OwnerRevision,
            Token = zdo.GetLong(NativeHash),
            Epoch = zdo.GetLong(EpochHash),
            Identity = Identity(zdo)
        };
        state.See(zdo);
        NativeReturns[zdo.m_uid] = state;
    }

    /// <summary>
    /// Lists the chests whose expected return has happened, judged when a package from sender
    /// arrives, and returns null rather than an empty set when there are none. Entries whose ZDO
    /// vanished are dropped. See runs after the test, so each check compares against the previous
    /// observation.
    /// </summary>
    private static HashSet<ZDOID> SeeReturns(long sender)
    {
        if (NativeReturns.Count == 0)
        {
            return null;
        }

        HashSet<ZDOID> returned = null;
        foreach (var item in NativeReturns.ToArray())
        {
            var zdo = ZDOMan.instance.GetZDO(item.Key);
            var wait = item.Value;
            if (zdo == null)
            {
                NativeReturns.Remove(item.Key);
                continue;
            }
            if (HandedBack(zdo) && zdo.GetLong(NativeHash) == wait.Token &&
                Identity(zdo) == wait.Identity &&
                zdo.GetLong(EpochHash) == wait.Epoch &&
                ChestNativeRules.Returned(
                    wait.Owner, sender, wait.SeenOwner, zdo.GetOwner(), Server,
                    wait.Revision, wait.SeenRevision, zdo.OwnerRevision,
                    wait.SeenData, zdo.DataRevision))
            {
                (returned ??= []).Add(item.Key);
            }
            wait.See(zdo);
        }
        return returned;
    }

    /// <summary>
    /// Gathers the evidence ChestNativeRules.Check needs. That is the uncertain mark and the closed
    /// book for this identity, with zero epochs and null applied when no book exists. It also takes
    /// the ZDO's epoch, lost epoch and applied bytes, and the released ledger only while its token
    /// still equals the ZDO's. Last come the stored items as split by ChestPublicationRules.
    /// </summary>
    private static ChestNativeRules.ReturnCheck CheckReturn(ZDO zdo)
    {
        var identity = Identity(zdo);
        var book = ClosedBooks().Find(identity.UserID, identity.ID);
        NativeRests.TryGetValue(zdo.m_uid, out var nativeRest);
        return ChestNativeRules.Check(
            Uncertain.Contains(zdo.m_uid) || zdo.GetBool(UncertainHash),
            book != null,
            book != null ? book.Epoch : 0L, book != null ? book.LostThrough : 0L,
            book != null ? book.Applied : null,
            zdo.GetLong(EpochHash), zdo.GetLong(LostEpochHash),
            zdo.GetByteArray(AppliedHash),
            nativeRest != null && nativeRest.Token == zdo.GetLong(NativeHash)
                ? nativeRest.Ledger : null,
            ChestPublicationRules.Split(StoredItems(zdo), out _, out _));
    }

    // Hands the chest to a ready peer in its area, preferring peers that
    // support the mod, then the closest one.
    private static void GiveBack(ZDO zdo)
    {
        var peer = ZNet.instance.GetPeers()
            .Where(p => p.IsReady() && PeerInDataArea(zdo, p))
            .OrderBy(p => Supports(p.m_uid) ? 0 : 1)
            .ThenBy(p => Vector3.Distance(p.GetRefPos(), zdo.GetPosition()))
            .FirstOrDefault();
        // Nothing changes when no peer qualifies or the best one already owns the chest. Otherwise
        // the new owner gets the ZDO pushed directly.
        if (peer == null || zdo.GetOwner() == peer.m_uid)
        {
            return;
        }

        zdo.SetOwner(peer.m_uid);
        ZDOMan.instance.ForceSendZDO(peer.m_uid, zdo.m_uid);
    }

    /// <summary>
    /// A client may hand the chest back once any matching handback has no queued calls left, the
    /// chest is not viewed while Busy, it is not loading, and its live inventory, saved again,
    /// equals the stored items bytes.
    /// </summary>
    private static bool ReadyToReturn(Container c, ZDO zdo)
    {
        bool prepared = NativeIncomingChests.TryGetValue(zdo.m_uid, out var incoming) &&
            NativeMatches(incoming, zdo);
        var viewed = IsViewed(c) && Busy();
        var handbackDone = ChestNativeRules.HandbackDone(prepared, prepared ? incoming.Queue.Count : 0);
        var package = new ZPackage();
        c.m_inventory.Save(package);
        var settled = ChestPublicationRules.Same(package.GetArray(), StoredItems(zdo));
        return ChestNativeRules.MayReturn(handbackDone, viewed, c.m_loading, settled);
    }


    /// <summary>
    /// ZPackage fields carry no tags, so these four are read in this fixed order and the sender
    /// must write the header in the same order.
    /// </summary>
    private static NativeIncoming ReadNativeHeader(ZPackage pkg) => new()
    {
        Id = pkg.ReadZDOID(),
        Identity = pkg.ReadZDOID(),
        Token = pkg.ReadLong(),
        Epoch = pkg.ReadLong()
    };

    /// <summary>
    /// Client side of an offer. A repeated offer with the same token only clears Answered, so
    /// TickNative sends the ready reply again; an offer with a new token replaces the entry.
    /// </summary>
    private static void OnNativePrepare(ZPackage pkg)
    {
        if (!On())
        {
            return;
        }
        if (ZNet.instance == null || ZNet.instance.IsServer() ||
            pkg == null || pkg.Size() > 1048640)
        {
            return;
        }

        // This peer is receiving a handback from the server: the send is in
        // some outbox, if not on the wire already
        _nativeFast = UnityEngine.Time.unscaledTime + 1f;
        try
        {
            var incoming = ReadNativeHeader(pkg);
            incoming.Items = pkg.ReadByteArray();
            if (NativeIncomingChests.TryGetValue(incoming.Id, out var existing) &&
                existing.Token == incoming.Token)
            {
                existing.Answered = false;
                return;
            }
            NativeIncomingChests[incoming.Id] = incoming;
        }
        catch (Exception e)
        {
            MwLog.Debug("chest native preparation ignored: " + e.GetType().Name);
        }
    }

    /// <summary>
    /// Receives one forwarded routed call for a chest. If it arrives before any prepare, an entry
    /// is created already marked Answered, so no ready reply is sent for it and TickNative loads
    /// the inventory itself before replaying. Header fields must match the stored entry and the
    /// call must target the chest, or it is dropped.
    /// </summary>
    private static void OnNativeExecute(ZPackage pkg)
    {
        if (!On())
        {
            return;
        }
        if (ZNet.instance == null || ZNet.instance.IsServer() ||
            pkg == null || pkg.Size() > 1048704)
        {
            return;
        }
        _nativeFast = UnityEngine.Time.unscaledTime + 1f;

        try
        {
            var incoming = ReadNativeHeader(pkg);
            if (!NativeIncomingChests.TryGetValue(incoming.Id, out var existing))
            {
                existing = incoming;
                existing.Answered = true;
                NativeIncomingChests.Add(existing.Id, existing);
            }
            if (existing.Token != incoming.Token || existing.Identity != incoming.Identity ||
                existing.Epoch != incoming.Epoch)
            {
                return;
            }

            var packet = new ZRoutedRpc.RoutedRPCData();
            packet.Deserialize(pkg);
            if (packet.m_targetZDO != existing.Id)
            {
                return;
            }
            existing.Queue.Add(packet.m_senderPeerID, packet.m_msgID,
                packet.m_parameters.Size(), packet);
        }
        catch (Exception e)
        {
            MwLog.Debug("chest native operation ignored: " + e.GetType().Name);
        }
    }

    /// <summary>
    /// True only while the ZDO still carries the handback's identity, token and epoch, is not
    /// sequenced, and its fence value is 2.
    /// </summary>
    private static bool NativeMatches(NativeIncoming incoming, ZDO zdo) =>
        zdo != null && Identity(zdo) == incoming.Identity &&
        zdo.GetLong(NativeHash) == incoming.Token &&
        zdo.GetLong(EpochHash) == incoming.Epoch &&
        !zdo.GetBool(SequencedHash) && zdo.GetInt(FenceHash) == 2;

    /// <summary>
    /// On the data-holding side it retries offers every two seconds for transfers not yet handed
    /// over. On a client it completes prepared handbacks, replays queued calls and prunes stale
    /// entries.
    /// </summary>
    private static void TickNative()
    {
        if (DedicatedData)
        {
            foreach (var transfer in NativeTransfers.Values.ToArray())
            {
                if (transfer.Transferred || Now < transfer.Next)
                {
                    continue;
                }
                transfer.Next = Now + 2.0;
                if (!transfer.Close.Confirmed)
                {
                    CloseNative(transfer);
                }

                if (transfer.Close.Confirmed)
                {
                    // Every third attempt marks the currently offered peer as unloaded so
                    // OfferNative skips it. Attempts 1 and 2 re-offer the same preferred peer, and
                    // attempt 3 moves on. Once no peer is left, OfferNative clears the set again.
                    if (++transfer.Attempts % 3 == 0)
                    {
                        transfer.Unloaded.Add(transfer.Peer);
                    }
                    OfferNative(transfer, transfer.Peer);
                    transfer.Next = Now + 2.0;
                }
            }
            return;
        }

        foreach (var incoming in NativeIncomingChests.Values.ToArray())
        {
            var zdo = ZDOMan.instance?.GetZDO(incoming.Id);
            if (!NativeMatches(incoming, zdo))
            {
                continue;
            }
            var view = ZNetScene.instance?.FindInstance(zdo);
            var c = view != null ? view.GetComponent<Container>() : null;
            // An incoming entry binds to the first Container instance found for the chest, and a
            // different instance seen later is skipped.
            if (c == null ||
                (!ReferenceEquals(incoming.View, null) && !ReferenceEquals(incoming.View, c)))
            {
                continue;
            }
            incoming.View = c;
            // The ready reply goes out only after the stored items equal what the offer carried
            // and the inventory was loaded, so the server grants ownership only for contents this
            // client has loaded. NativeShown records the native revision for this view.
            if (!incoming.Answered)
            {
                if (!ChestPublicationRules.Same(StoredItems(zdo), incoming.Items) ||
                    !PrepareNativeInventory(c))
                {
                    continue;
                }
                incoming.View = c;
                incoming.Answered = true;
                incoming.Loaded = true;
                NativeShown[view] = unchecked((uint)zdo.GetInt(NativeRevisionHash));
                var pkg = new ZPackage();
                pkg.Write(incoming.Id);
                pkg.Write(incoming.Token);
                ZNet.instance.GetServerPeer()?.m_rpc.Invoke(NativeReadyRpc, pkg);
            }
            try
            {
                // Entries created by OnNativeExecute have not loaded yet, and they load only once
                // this client already owns the ZDO.
                if (incoming.Queue.Count > 0 && !incoming.Loaded)
                {
                    if (zdo.GetOwner() != ZNet.GetUID() || !PrepareNativeInventory(c))
                    {
                        continue;
                    }
                    incoming.Loaded = true;
                }
                // Each call is replayed only while ChestNativeRules.Ready accepts the current
                // view, match, sequencing and ownership state. Parameters are rewound to 0 so the
                // handler reads them from the start.
                incoming.Queue.Drain(
                    () => ChestNativeRules.Ready(
                        c != null && c.m_nview != null && c.m_nview.GetZDO() == zdo,
                        NativeMatches(incoming, zdo), !Sequenced(zdo),
                        zdo.GetOwner() == ZNet.GetUID(), c.m_nview.IsOwner()),
                    packet =>
                    {
                        packet.m_parameters.SetPos(0);
                        view.HandleRoutedRPC(packet);
                    });
            }
            catch (Exception e)
            {
                // A replay exception is logged and the failed call is not tried again.
                MwLog.Warn("chest native operation failed without replay: " +
                    e.GetType().Name);
            }
        }
        // ReferenceEquals keeps entries that were never bound. Entries whose bound Container was
        // destroyed (Unity's == null), or whose view went invalid, are removed.
        foreach (var zdoId in NativeIncomingChests
            .Where(p => !ReferenceEquals(p.Value.View, null) &&
                (p.Value.View == null || p.Value.View.m_nview == null ||
                !p.Value.View.m_nview.IsValid()))
            .Select(p => p.Key).ToArray())
        {
            NativeIncomingChests.Remove(zdoId);
        }

        foreach (var item in NativeShown.Keys.Where(v => v == null || !v.IsValid()).ToArray())
        {
            NativeShown.Remove(item);
        }
        // A return ask stays only while it is unexpired, still owned here at the recorded owner
        // revision, and handed back. Each tick it asks Handover to pass the chest to Server.
        foreach (var item in ReturnAsks.ToArray())
        {
            var container = item.Key;
            if (container == null || container.m_nview == null ||
                !container.m_nview.IsValid() || Now > item.Value.Until ||
                !container.m_nview.IsOwner() ||
                container.m_nview.GetZDO().OwnerRevision != item.Value.Revision ||
                !HandedBack(container.m_nview.GetZDO()))
            {
                ReturnAsks.Remove(container);
                continue;
            }
            Handover(container, Server, item.Value.Revision, true);
        }
    }

    /// <summary>
    /// Loads the chest's stored items into the live Container and keeps them only if a save of the
    /// result equals the stored bytes. _nativeLoading blocks re-entry. ChestDataRules.TryLoad must
    /// first accept the stored bytes, using a scratch Inventory of the container's size.
    /// </summary>
    private static bool PrepareNativeInventory(Container c)
    {
        if (_nativeLoading || c.m_inventory == null || c.m_nview == null ||
            !c.m_nview.IsValid())
        {
            return false;
        }

        var expected = StoredItems(c.m_nview.GetZDO());
        if (!ChestDataRules.TryLoad(expected,
                bytes =>
                {
                    var inv = new global::Inventory(c.m_name, null, c.m_inventory.GetWidth(),
                        c.m_inventory.GetHeight());
                    inv.Load(new ZPackage(bytes));
                    return inv;
                },
                inv =>
                {
                    var package = new ZPackage();
                    inv.Save(package);
                    return package.GetArray();
                },
                out var expectedInventory))
        {
            return false;
        }

        // Container state is captured so a failed or throwing load can be undone. m_inUse and
        // m_lastRevision are changed only for the LoadChecked call.
        var inUse = c.m_inUse;
        var revision = c.m_lastRevision;
        var items = c.m_inventory.m_inventory.ToList();
        var width = c.m_inventory.m_width;
        var height = c.m_inventory.m_height;
        var loading = c.m_loading;
        var installed = false;
        try
        {
            _nativeLoading = true;
            c.m_inUse = false;
            c.m_lastRevision = uint.MaxValue;
            if (LoadChecked(c))
            {
                var package = new ZPackage();
                c.m_inventory.Save(package);
                if (ChestPublicationRules.Same(expected, package.GetArray()))
                {
                    installed = true;
                    return true;
                }
            }
            return false;
        }
        catch (Exception e)
        {
            MwLog.Debug("chest native load deferred: " + e.GetType().Name);
            return false;
        }
        finally
        {
            // On failure the previous items, size, weight and revision go back. On success the
            // loaded items and whatever revision LoadChecked left are kept. m_loading and m_inUse
            // are restored in both cases.
            if (!installed)
            {
                c.m_inventory.m_inventory.Clear();
                c.m_inventory.m_inventory.AddRange(items);
                c.m_inventory.m_width = width;
                c.m_inventory.m_height = height;
                c.m_inventory.UpdateTotalWeight();
                c.m_lastRevision = revision;
            }
            c.m_loading = loading;
            c.m_inUse = inUse;
            _nativeLoading = false;
        }
    }

    /// <summary>
    /// On the data-holding side, checks that a routed call to a chest being sequenced or handed out
    /// claims the peer it actually arrived from. It reads the header (three longs with the sender
    /// second, then the target ZDOID) and restores the read position so later handlers see the
    /// package unchanged. Short packages and other targets pass, and a parse failure rejects the
    /// call.
    /// </summary>
    private static bool AuthenticateNative(ZRoutedRpc routed, ZRpc rpc, ZPackage pkg)
    {
        if (!DedicatedData || pkg == null)
        {
            return true;
        }
        var position = pkg.GetPos();
        try
        {
            if (pkg.Size() < 40)
            {
                return true;
            }
            pkg.ReadLong();
            var packageSender = pkg.ReadLong();
            pkg.ReadLong();
            var zdo = pkg.ReadZDOID();
            if (!DataChests.TryGetValue(zdo, out var data) ||
                !Sequencing.Contains(data.Zdo.m_uid) && !NativeTransfers.ContainsKey(data.Zdo.m_uid))
            {
                return true;
            }
            return ChestAuthRules.Authentic(true, packageSender,
                    RoutedSender.ArrivalPeer(routed, rpc));
        }
        catch
        {
            return false;
        }
        finally
        {
            pkg.SetPos(position);
        }
    }

    // -------------------------------------------------
    // Cross-save retirement
    // -------------------------------------------------

    private static string RetirePath(long world) =>
        Path.Combine(Paths.ConfigPath, "cyribex.inventory.chestretired." +
            world.ToString() + ".bin");

    /// <summary>
    /// Formats the world id with the invariant culture; it names this world's save in the delivery
    /// built by PrepareRetired.
    /// </summary>
    private static string SaveSource(long world) =>
        "inventory:chest:save:" +
        world.ToString(global::System.Globalization.CultureInfo.InvariantCulture);


    /// <summary>
    /// Loads the retire store once and caches it in _retired, using the current save number. An
    /// unreadable file yields an empty store and a warning. When Load asks for a rewrite, the
    /// normalized record is written back at once.
    /// </summary>
    private static ChestRetireRules RetiredStore()
    {
        if (_retired != null)
        {
            return _retired;
        }
        var world = ZNet.instance.GetWorldUID();
        var active = SaveSystem.GetSaveNumber();
        var rewrite = false;
        try
        {
            _retired = ChestRetireRules.Load(
                    ChestRetireFiles.Read(RetirePath(world)), active, out rewrite);
        }
        catch (Exception e)
        {
            _retired = ChestRetireRules.Load([], active, out rewrite);
            MwLog.Warn("Chest retire record unreadable: " + e.GetType().Name);
        }
        if (_retired.Uncertain)
        {
            MwLog.Warn("Chest retire record does not cover every world save; transfers of missing chests stay retained");
        }
        if (rewrite)
        {
            WriteRetired(world, _retired.Encode());
        }
        return _retired;
    }


    /// <summary>
    /// Write errors are logged rather than thrown, so callers continue with the in-memory record.
    /// </summary>
    private static void WriteRetired(long world, byte[] bytes)
    {
        try
        {
            ChestRetireFiles.Write(RetirePath(world), bytes);
        }
        catch (Exception e)
        {
            MwLog.Warn("Chest retire record not written: " + e.GetType().Name);
        }
    }

    /// <summary>
    /// Turns applied replies into sender and id pairs, skipping null replies and those with sender
    /// 0; a null input gives an empty sequence.
    /// </summary>
    private static IEnumerable<KeyValuePair<long, long>> RetireTokens(
        IEnumerable<ChestReply> applied) =>
        (applied ?? Enumerable.Empty<ChestReply>())
        .Where(r => r != null && r.Sender != 0L)
        .Select(r => new KeyValuePair<long, long>(r.Sender, r.Id));

    /// <summary>
    /// Runs only on the server and for a chest with an identity. The record counts as complete only
    /// when it is readable and every reply is non-null with a nonzero sender; a null list counts as
    /// complete here. For example, readable replies [A, null] give complete false, while A's pair
    /// is still passed.
    /// </summary>
    private static void TrackRetire(ZDO zdo, IEnumerable<ChestReply> applied, bool readable)
    {
        if (zdo == null || ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        var identity = Identity(zdo);
        if (identity.IsNone())
        {
            return;
        }
        var complete = readable && (applied == null ||
            applied.All(r => r != null && r.Sender != 0L));
        RetiredStore().Track(identity.UserID, identity.ID, RetireTokens(applied), complete,
            zdo.GetLong(LostEpochHash));
    }

    /// <summary>
    /// Runs only on the server and records the chest as lost with its current lost epoch.
    /// </summary>
    private static void NoteLost(ZDO zdo)
    {
        if (zdo == null || ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        var identity = Identity(zdo);
        if (identity.IsNone())
        {
            return;
        }
        RetiredStore().Lost(identity.UserID, identity.ID, zdo.GetLong(LostEpochHash));
    }

    /// <summary>
    /// Works like TrackRetire, except that a null applied list counts as incomplete.
    /// </summary>
    private static void NoteRetired(ZDO zdo, List<ChestReply> applied, bool readable)
    {
        if (zdo == null || ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        var identity = Identity(zdo);
        if (identity.IsNone())
        {
            return;
        }
        RetiredStore().Destroyed(identity.UserID, identity.ID,
            RetireTokens(applied), readable && applied != null &&
                applied.All(r => r != null && r.Sender != 0L),
            zdo.GetLong(LostEpochHash));
    }

    /// <summary>
    /// Runs only on the server and returns null elsewhere. Prepare gets the attempt number and a
    /// check of whether each chest is still stored. Its bytes are written before the delivery is
    /// returned, which carries Owner 0, this world's save source and the attempt as its only token.
    /// </summary>
    private static IEnumerable<GraveCommitRules.Delivery> PrepareRetired(uint attempt)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return null;
        }
        var world = ZNet.instance.GetWorldUID();
        var bytes = RetiredStore().Prepare(attempt, (u, id) =>
            FindStoredChest(new ZDOID(u, id)) != null);
        WriteRetired(world, bytes);
        return [new GraveCommitRules.Delivery { Owner = 0L,
            Source = SaveSource(world),
            Tokens = [attempt.ToString(global::System.Globalization.CultureInfo.InvariantCulture)] }];
    }
}

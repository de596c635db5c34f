/*
 * Arbitrates who may hold a player's grave so that only one peer at a time opens, empties or
 * stacks into it, while other objects keep the native proximity ownership rules. Native open,
 * take-all and stack calls on a grave are intercepted and become a local claim, which goes to the
 * server through MW_GraveClaim; a server-side local claim calls Ask directly. The server answers
 * in one of four ways: it grants the grave, refuses, points the client at a native holder, or
 * first asks the current holder to yield through a release/yield round trip. Every ZDOMan.Update
 * tick, the client applies a granted claim by replaying the native request with _applying set, so
 * the ownership patches let it through. All state lives in static collections and is cleared on
 * shutdown or through the registered ledger callback.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

// Shares only grave settlement. Everything Valheim already synchronizes to nearby players remains native.
internal static class GraveOwnership
{
    /// <summary>
    /// The first three names are requests and the last three are their responses, in matching
    /// order. A claim value v maps to the request name NativeCalls[v - 1] and to the response name
    /// NativeCalls[v + 2]. For example, v = 2 gives RPC_RequestTakeAll and RPC_TakeAllResponse.
    /// </summary>
    private static readonly string[] NativeCalls =
    {
        "RPC_RequestOpen", "RPC_RequestTakeAll", "RPC_RequestStack",
        "RPC_OpenResponse", "RPC_TakeAllResponse", "RPC_StackResponse"
    };
    /// <summary>
    /// Hashes of the three request names only, so RequireLocalHolder can tell incoming requests
    /// apart from incoming responses.
    /// </summary>
    private static readonly HashSet<int> NativeRequests = new(NativeCalls.Take(3).Select(s => s.GetStableHashCode()));
    private static readonly HashSet<int> NativeHashes = new(NativeCalls.Select(s => s.GetStableHashCode()));
    /// <summary>
    /// Server-side graves with a holder that the ReleaseZDOS sweep checks for the holder leaving
    /// its active area.
    /// </summary>
    private static readonly HashSet<ZDOID> Held = new();
    /// <summary>
    /// Graves whose container must be reloaded on the next tick. The set is emptied every tick
    /// after the refresh.
    /// </summary>
    private static readonly HashSet<ZDOID> Updated = new();
    /// <summary>
    /// Per-grave peers already refused by proximity assignment. This only stops the same debug line
    /// from repeating, and it is reset whenever the holder changes.
    /// </summary>
    private static readonly Dictionary<ZDOID, HashSet<long>> RefusedNearby = new();
    /// <summary>
    /// Server-side pending requests for a holder to give up a grave, keyed by grave, so at most one
    /// exists per grave.
    /// </summary>
    private static readonly Dictionary<ZDOID, Release> Releases = new();
    /// <summary>
    /// Client-side release requests received from the server, kept until the local ZDO reaches the
    /// expected owner revision or times out.
    /// </summary>
    private static readonly Dictionary<ZDOID, Yield> Yields = new();
    /// <summary>
    /// Grave to the earliest time another automatic recovery claim may be queued after a refusal.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> RecoveryRetry = new();
    private const string ClaimRpc = "MW_GraveClaim";
    private const string ReleaseRpc = "MW_GraveRelease";
    private const string RefusedRpc = "MW_GraveRefused";
    private const string ResultRpc = "MW_GraveResult";
    /// <summary>
    /// Sent in the revision slot to mean that a native holder owns the grave. The data slot then
    /// carries that holder's peer id instead of a data revision.
    /// </summary>
    private const int NativeResult = -2;
    /// <summary>
    /// Lifetime of a claim request, counted from the moment it is created on the client or on the
    /// server.
    /// </summary>
    private const float ClaimSeconds = 10f;
    private const float ReleaseSeconds = 8f;
    private const float YieldSeconds = 7f;
    private const float RecoveryRetrySeconds = 2f;
    private const float InteractionDistance = 8f;
    /// <summary>
    /// The single outstanding claim of the local player. A new claim replaces it, and results with
    /// a different id or number are ignored.
    /// </summary>
    private static LocalClaim _claim;
    /// <summary>
    /// Grave currently being replayed by this code. Patches let native calls and ownership changes
    /// pass only for this id, and it is reset in finally blocks.
    /// </summary>
    private static ZDOID _applying;
    /// <summary>
    /// Increments per local claim so that a late result for an earlier request is not applied to a
    /// newer one.
    /// </summary>
    private static int _nextRequest;
    /// <summary>
    /// Increments per release so that a refusal or timeout for an earlier release cannot cancel a
    /// newer one on the same grave.
    /// </summary>
    private static int _nextRelease;

    /// <summary>
    /// Installs the patches and the recovery hook, and registers a teardown callback with the
    /// ledger.
    /// </summary>
    internal static void Init()
    {
        var harmony = new Harmony("miteren.cyribex.inventory.graveownership");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "grave ownership");
        // This ownership-specific hook stays under the grave patch guard.
        InventoryPersistence.RequestGraveOwnership = QueueRecovery;
        Ledger.Add("grave ownership state", () =>
        {
            // The hook is cleared only if it still points at this method, which leaves a hook
            // assigned by other code in place.
            if (InventoryPersistence.RequestGraveOwnership == (Func<Container, bool>)QueueRecovery)
            {
                InventoryPersistence.RequestGraveOwnership = null;
            }
            var manager = ZDOMan.instance;
            if (manager != null)
            {
                // The handlers are registered per peer connection in Register, so they are removed
                // from every connected peer here.
                foreach (var peer in manager.m_peers)
                {
                    var rpc = peer.m_peer.m_rpc;
                    rpc.Unregister(ClaimRpc);
                    rpc.Unregister(ReleaseRpc);
                    rpc.Unregister(RefusedRpc);
                    rpc.Unregister(ResultRpc);
                }
            }
            Clear();
        });
    }

    // --- State ---
    private static bool Server => ZNet.instance != null && ZNet.instance.IsServer();
    /// <summary>
    /// True on the server, or on a client when the server reports the inventory module as present.
    /// When false, all patches fall back to native behaviour.
    /// </summary>
    private static bool Managed => Server || ModuleSetParity.ServerModule("inventory") == ModulePresence.Present;
    private static long LocalPeer => ZDOMan.GetSessionID();
    /// <summary>
    /// Real time is used so that deadlines keep running while game time is paused or scaled.
    /// </summary>
    private static float Now => Time.realtimeSinceStartup;

    private static Container Live(ZDO zdo)
        => ZNetScene.instance?.FindInstance(zdo)?.GetComponent<Container>();

    /// <summary>
    /// Returns the prefab's Container only for a ZDO with a nonzero s_owner whose prefab has a
    /// TombStone. The out value is that owning player id. A null ZDO gives null and 0.
    /// </summary>
    private static Container Prefab(ZDO zdo, out long gravePlayer)
    {
        gravePlayer = zdo?.GetLong(ZDOVars.s_owner, 0L) ?? 0L;
        if (gravePlayer == 0L) return null;
        var prefab = ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
        return prefab != null && prefab.GetComponent<TombStone>() != null
            ? prefab.GetComponent<Container>()
            : null;
    }

    private static ZDO Character(long peer)
    {
        // The local peer's character comes from ZNet, and other peers' characters come from their
        // peer entry.
        var id = peer == LocalPeer ? ZNet.instance.LocalPlayerCharacterID : ZNet.instance.GetPeer(peer)?.m_characterID ?? ZDOID.None;
        // Accepts the character only if its ZDO id belongs to the peer and the peer currently owns
        // that ZDO. This rules out a stale or spoofed character id.
        if (id.IsNone() || id.UserID != peer) return null;
        var zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null && zdo.GetOwner() == peer ? zdo : null;
    }

    private static bool Nearby(ZDO zdo, long peer)
        => ZDOMan.instance.IsInPeerActiveArea(zdo.GetPosition(), peer);

    private static bool Connected(long peer)
        => peer == LocalPeer || ZNet.instance.GetPeer(peer)?.IsReady() == true;

    // An unknown reply is unmanaged. Its old state stays native, while new state stays with the grave.
    private static bool PeerManaged(long peer)
        => peer == LocalPeer || ModuleSetParity.ClientModule(ZNet.instance.GetPeer(peer)?.m_rpc, "inventory") == ModulePresence.Present;

    /// <summary>
    /// Sets a new holder through the snapshot path and records it for the server sweep. The local
    /// client is also queued to refresh its container. It does nothing if the owner is unchanged.
    /// </summary>
    private static void ChangeHolder(ZDO zdo, long holder, string reason)
    {
        var previous = zdo.GetOwner();
        if (previous == holder) return;
        SetOwnerWithSnapshot(zdo, holder);
        RefusedNearby.Remove(zdo.m_uid);
        if (holder != 0L) Held.Add(zdo.m_uid);
        // A granted local client must open/close on the following tick.
        if (holder == LocalPeer) Updated.Add(zdo.m_uid);
        MwLog.Debug($"Grave {zdo.m_uid} holder {previous} -> {holder}: {reason}");
    }

    // Cached later snapshots skip older revisions, including this hold's available-empty content.
    private static void SetOwnerWithSnapshot(ZDO zdo, long holder)
    {
        zdo.SetOwner(holder);
        // Raising the data revision together with the owner makes peers treat the current contents
        // as newer than any snapshot they hold.
        zdo.IncreaseDataRevision();
    }

    // --- Ownership and settlement ---
    private static void Proximity(ZDO zdo, long nearby)
    {
        var grave = Prefab(zdo, out var player);
        if (grave == null) { zdo.SetOwner(nearby); return; }
        var nearbyManaged = nearby != 0L && PeerManaged(nearby);
        if (zdo.HasOwner())
        {
            // A managed holder must yield through a release. An unmanaged holder is handed to an
            // unmanaged nearby peer, and is cleared when the nearby peer is managed.
            if (PeerManaged(zdo.GetOwner())) ReleaseHolder(zdo);
            else if (!nearbyManaged) zdo.SetOwner(nearby);
            else zdo.SetOwner(0L);
        }
        // Nothing more is done when no peer is near, when the grave still has a holder, or when a
        // release is pending. For example, an owner being asked to yield keeps the grave until
        // ServerTick settles it.
        if (nearby == 0L || zdo.HasOwner() || Releases.ContainsKey(zdo.m_uid)) return;
        // The player id is read only for a managed peer with a verified character. Otherwise 0 is
        // passed to the rules.
        var nearbyPlayer = nearbyManaged ? Character(nearby)?.GetLong(ZDOVars.s_playerID) ?? 0L : 0L;
        if (GraveOwnershipRules.MayAssignNearby(player, nearbyPlayer, nearbyManaged))
        {
            if (nearbyManaged) ChangeHolder(zdo, nearby, "owner near");
            else zdo.SetOwner(nearby);
            return;
        }
        if (!RefusedNearby.TryGetValue(zdo.m_uid, out var refused))
            RefusedNearby.Add(zdo.m_uid, refused = new HashSet<long>());
        // HashSet.Add returns false for a repeat, so each refused peer is logged once per holder
        // period.
        if (refused.Add(nearby)) MwLog.Debug($"Grave {zdo.m_uid} holder 0 -> 0: proximity refused for {nearby}");
    }

    // --- Grave state and actions ---
    private static bool Refresh(ZDO zdo, Container container)
    {
        // Returns true only when the container is loaded and its revision equals the ZDO data
        // revision, reloading first if they differ. A failed load is logged once per grave and
        // counts as not ready.
        if (container == null || container.m_loading) return false;
        try
        {
            if (container.m_lastRevision != zdo.DataRevision) container.Load();
            return container.m_lastRevision == zdo.DataRevision;
        }
        catch (Exception error)
        {
            MwLog.WarnOnce("grave ownership load " + zdo.m_uid, "Grave inventory refresh failed: " + error.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// A grave counts as in use if the container says so or if it is the one shown in the local
    /// inventory window.
    /// </summary>
    private static bool InUse(Container container)
        => container != null && (container.IsInUse() || InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == container);

    /// <summary>
    /// Public containers pass the privacy check. Private ones pass only if they are Pieces created
    /// by this player. Other settings fail.
    /// </summary>
    private static bool Allowed(ZDO zdo, Container prefab, long player)
    {
        if (player == 0L) return false;
        if (prefab.m_privacy != Container.PrivacySetting.Public &&
            (prefab.m_privacy != Container.PrivacySetting.Private || prefab.GetComponent<Piece>() == null ||
             zdo.GetLong(ZDOVars.s_creator, 0L) != player))
        {
            return false;
        }
        // Ward membership is never inherited from the dead player.
        return !prefab.m_checkGuardStone || PrivateArea.m_allAreas.All(ward => !ward ||
            !ward.IsEnabled() || !ward.IsInside(zdo.GetPosition(), 0f) || ward.m_piece.GetCreator() == player ||
            ward.IsPermitted(player));
    }

    /// <summary>
    /// The request must be unexpired, come from a peer with a verified character, and that peer's
    /// active area must cover the grave. Recovery then only asks the rules. Other actions also need
    /// the character within 8 units and Allowed access.
    /// </summary>
    private static bool CanRequest(ZDO zdo, Container prefab, Request request, out long player)
    {
        var zdoPlayer = Character(request.Peer);
        player = zdoPlayer?.GetLong(ZDOVars.s_playerID) ?? 0L;
        // Recovery is deliberately outside the withdrawal radius.
        return Now < request.Deadline && zdoPlayer != null && Nearby(zdo, request.Peer) &&
            (request.Action == GraveClaim.Recover
                ? GraveOwnershipRules.MayRecover(zdo.GetLong(ZDOVars.s_owner), player, zdo.GetInt(ZDOVars.s_inUse) != 0)
                : Vector3.Distance(zdoPlayer.GetPosition(), zdo.GetPosition()) <= InteractionDistance &&
                    Allowed(zdo, prefab, player));
    }

    /// <summary>
    /// Server entry point for one claim. First, an expired release on this grave is cancelled so it
    /// cannot block the request.
    /// </summary>
    private static void Ask(ZDOID id, Request request)
    {
        var zdo = ZDOMan.instance.GetZDO(id);
        var prefab = Prefab(zdo, out _);
        if (Releases.TryGetValue(id, out var active) && GraveOwnershipRules.Expired(Now, active.Deadline)) Refuse(id, active.Holder, active.Attempt);
        // A requester that has an unexpired release on any grave whose opener action blocks this
        // action may be refused by CanClaim.
        if (prefab == null || !CanRequest(zdo, prefab, request, out var player) ||
            !GraveOwnershipRules.CanClaim(Releases.Values.Any(r => r.Opener?.Peer == request.Peer && !GraveOwnershipRules.Expired(Now, r.Deadline) && GraveOwnershipRules.BlocksClaim(r.Opener.Action, request.Action)), request.Action, zdo.GetOwner() == request.Peer))
        { Reply(id, request, null); return; }
        if (Releases.TryGetValue(id, out var pending))
        {
            // A pending release takes one opener. The same peer may replace its opener with a
            // non-blocking action. Any other second request is refused at once.
            if (pending.Opener == null || pending.Opener.Peer == request.Peer && !GraveOwnershipRules.BlocksClaim(pending.Opener.Action, request.Action)) pending.Opener = request;
            else Reply(id, request, null);
            return;
        }

        var holder = zdo.GetOwner();
        var held = holder != 0L && Connected(holder);
        var holderManaged = held && PeerManaged(holder);
        // A holder that must yield is asked to. The requester's player id is passed only when the
        // holder is near the grave, and 0 marks the release as out of range.
        if (GraveOwnershipRules.NeedsRelease(holder, request.Peer, held, holderManaged))
        {
            ReleaseHolder(zdo, request, Nearby(zdo, holder) ? player : 0L);
            return;
        }
        // A native holder remains the current authority until its own peer yields.
        if (held && !holderManaged && Nearby(zdo, holder)) { SendResult(id, request, NativeResult, holder); return; }
        Grant(zdo, request);
    }

    /// <summary>
    /// Starts a release of the current holder, optionally on behalf of an opener. A release already
    /// pending, or a grave queued for destruction, refuses the opener. A disconnected holder is
    /// cleared immediately, and an unmanaged one loses ownership without a release.
    /// </summary>
    private static void ReleaseHolder(ZDO zdo, Request opener = null, long player = 0L)
    {
        var holder = zdo.GetOwner();
        if (Releases.ContainsKey(zdo.m_uid) || ZDOMan.instance.m_destroySendList.Contains(zdo.m_uid))
        {
            if (opener != null) Reply(zdo.m_uid, opener, null);
            return;
        }
        if (!Connected(holder)) { ChangeHolder(zdo, 0L, "holder disconnected"); return; }
        if (!PeerManaged(holder)) { zdo.SetOwner(0L); return; }
        var release = new Release { Holder = holder, Attempt = ++_nextRelease, Deadline = Now + ReleaseSeconds, OutOfRange = player == 0L, Opener = opener };
        Releases.Add(zdo.m_uid, release);
        var action = opener == null ? GraveClaim.Open : opener.Action;
        // The owner revision goes in the high 16 bits and the action in the low bits. For example,
        // revision 3 with action 2 gives 3 << 16 | 2 = 196610, which the client splits back into 3
        // and 2.
        var revisionAndAction = zdo.OwnerRevision << 16 | (int)action;
        if (holder == LocalPeer)
        {
            // The server's own holder yields synchronously. If it cannot yield, the release is
            // refused at once instead of waiting for a timeout.
            if (!Relinquish(zdo, new Yield { Action = action, Player = player })) Refuse(zdo.m_uid, holder, release.Attempt);
        }
        else
        {
            // The holder gets the newest ZDO before the release request, so its owner revision can
            // match the one in the message.
            ZDOMan.instance.ForceSendZDO(holder, zdo.m_uid);
            ZNet.instance.GetPeer(holder).m_rpc.Invoke(ReleaseRpc, zdo.m_uid, release.Attempt, revisionAndAction, player);
        }
    }

    /// <summary>
    /// Gives up the grave if the rules allow it for this release, then clears s_inUse and the owner
    /// and pushes the ZDO out. It returns false without changes when the grave is in use, was
    /// emptied under 2 seconds ago, or the requester lacks access.
    /// </summary>
    private static bool Relinquish(ZDO zdo, Yield @yield)
    {
        var grave = Live(zdo);
        var changedJustNow = grave != null && Time.time - grave.m_lastTakeAllTime < 2f;
        if (!GraveOwnershipRules.MayRelease(@yield.Player == 0L, InUse(grave), changedJustNow, @yield.Action) ||
            (@yield.Player != 0L && grave != null && !grave.CheckAccess(@yield.Player)))
            return false;
        // Closing the local window prevents a recent local edit from being
        // persisted beneath the exact ownership snapshot that yields it.
        if (grave != null && InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == grave)
            InventoryGui.instance.CloseContainer();
        zdo.Set(ZDOVars.s_inUse, 0);
        SetOwnerWithSnapshot(zdo, 0L);
        ZDOMan.instance.ForceSendZDO(zdo.m_uid);
        return true;
    }

    /// <summary>
    /// Cancels a release only if the holder and attempt number match the pending one, then refuses
    /// any waiting opener.
    /// </summary>
    private static void Refuse(ZDOID id, long holder, int attempt)
    {
        if (!Releases.TryGetValue(id, out var release) || !GraveOwnershipRules.MatchesRelease(release.Holder, holder, release.Attempt, attempt)) return;
        Releases.Remove(id);
        if (release.Opener != null) Reply(id, release.Opener, null);
    }

    /// <summary>
    /// The opener receives the ZDO with its new owner before the reply carrying that owner and data
    /// revision, so ApplyClaim can wait for both to arrive.
    /// </summary>
    private static void Grant(ZDO zdo, Request request)
    {
        ChangeHolder(zdo, request.Peer, "opened by " + request.Peer);
        ZDOMan.instance.ForceSendZDO(request.Peer, zdo.m_uid);
        Reply(zdo.m_uid, request, zdo);
    }

    /// <summary>
    /// A null ZDO means refusal and is sent as revision -1 with data 0.
    /// </summary>
    private static void Reply(ZDOID id, Request request, ZDO zdo)
        => SendResult(id, request, zdo?.OwnerRevision ?? -1, zdo?.DataRevision ?? 0L);

    private static void SendResult(ZDOID id, Request request, int revision, long data)
    {
        // Results for the server's own player are delivered in place instead of through RPC.
        if (request.Peer == LocalPeer) ReceiveResult(id, request.Number, revision, data);
        else ZNet.instance.GetPeer(request.Peer)?.m_rpc.Invoke(ResultRpc, id, request.Number, revision, data);
    }

    /// <summary>
    /// Handles a server answer for the current local claim only. A native answer makes the client
    /// call the request directly on the native holder. A negative revision refuses. Otherwise the
    /// granted revisions are stored for ApplyClaim.
    /// </summary>
    private static void ReceiveResult(ZDOID id, int number, int revision, long data)
    {
        if (_claim == null || _claim.Id != id || _claim.Request.Number != number) return;
        if (revision == NativeResult && data != 0L)
        {
            // The direct native call is made once per claim, and only while the same live player
            // is still within the deadline.
            if (ZNetScene.instance?.FindInstance(id)?.GetComponent<ZNetView>() is { } view &&
                _claim.Player is { } player && player == Player.m_localPlayer && !player.IsDead() &&
                Now < _claim.Request.Deadline && _claim.NativeHolder == 0L)
            {
                _claim.NativeHolder = data;
                // Recover is sent to the native holder as an open request.
                view.InvokeRPC(data, NativeCalls[(int)NativeAction(_claim.Request.Action) - 1], player.GetPlayerID());
            }
            return;
        }
        if (revision < 0) { RefuseLocal(); return; }
        _claim.GrantedRequest = number;
        _claim.Revision = revision;
        _claim.DataRevision = (uint)data;
    }

    /// <summary>
    /// Recovery uses the open exchange whenever native calls are involved.
    /// </summary>
    private static GraveClaim NativeAction(GraveClaim action)
        => action == GraveClaim.Recover ? GraveClaim.Open : action;

    /// <summary>
    /// A refused recovery is retried after 2 seconds, through RecoveryRetry and QueueRecovery.
    /// Other refused actions show the in-use message to the local player.
    /// </summary>
    private static void RefuseLocal()
    {
        var claim = _claim;
        _claim = null;
        if (claim.Request.Action == GraveClaim.Recover)
        {
            RecoveryRetry[claim.Id] = Now + RecoveryRetrySeconds;
        }
        else if (claim.Player != null && claim.Player == Player.m_localPlayer) claim.Player.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    private static void CompleteNative(ZNetView view, ZRoutedRpc.RoutedRPCData data)
    {
        var claim = _claim;
        // A stale response must not choose open versus empty later.
        if (claim == null || claim.NativeHolder != data.m_senderPeerID || claim.Id != data.m_targetZDO ||
            Now >= claim.Request.Deadline || claim.Player != Player.m_localPlayer ||
            claim.Player == null || data.m_methodHash !=
                NativeCalls[(int)NativeAction(claim.Request.Action) + 2].GetStableHashCode() ||
            data.m_parameters.Size() - data.m_parameters.GetPos() != 1)
        {
            return;
        }
        var container = view.GetComponent<Container>();
        if (container == null) return;
        bool success = data.m_parameters.ReadBool();
        if (claim.Request.Action == GraveClaim.Recover)
        {
            // Success of a recovery needs nothing more, and failure schedules a retry.
            if (success) _claim = null;
            else RefuseLocal();
            return;
        }
        _claim = null;
        // The native response handler runs with _applying set so the ownership patches let any
        // calls it makes pass.
        _applying = claim.Id;
        try
        {
            switch (claim.Request.Action)
            {
                case GraveClaim.Open: container.RPC_OpenResponse(data.m_senderPeerID, success); break;
                case GraveClaim.TakeAll: container.RPC_TakeAllResponse(data.m_senderPeerID, success); break;
                case GraveClaim.Stack: container.RPC_StackResponse(data.m_senderPeerID, success); break;
            }
        }
        finally { _applying = ZDOID.None; }
    }

    /// <summary>
    /// Runs every tick. It drops the claim when the player changed, died, is teleporting, or a
    /// client lost the server connection.
    /// </summary>
    private static void ApplyClaim()
    {
        var claim = _claim;
        if (claim == null) return;
        var player = Player.m_localPlayer;
        if (player == null || player != claim.Player || player.IsDead() || player.IsTeleporting() ||
            (!Server && ZNet.instance?.GetServerRPC()?.IsConnected() != true)) { _claim = null; return; }
        if (GraveOwnershipRules.Expired(Now, claim.Request.Deadline)) { RefuseLocal(); return; }
        var zdo = ZDOMan.instance.GetZDO(claim.Id);
        // Waits until the local copy of the ZDO matches the granted request, owner and revisions,
        // and until the container has reloaded to that data revision.
        if (zdo == null || !GraveOwnershipRules.CanApply(claim.Request.Number, claim.GrantedRequest,
            zdo.GetOwner(), LocalPeer, zdo.OwnerRevision, claim.Revision, zdo.DataRevision, claim.DataRevision))
            return;
        var container = Live(zdo);
        if (!Refresh(zdo, container)) return;
        _claim = null;
        // A granted recovery ends here, because holding the grave was all it needed.
        if (claim.Request.Action == GraveClaim.Recover) return;
        // Range and access are checked again locally. A failure drops the claim silently, while
        // the grave stays held.
        if (Vector3.Distance(player.transform.position, zdo.GetPosition()) > InteractionDistance ||
            !container.CheckAccess(player.GetPlayerID()) || container.m_checkGuardStone &&
            !PrivateArea.CheckAccess(container.transform.position, 0f, true, false))
            return;
        var playerID = player.GetPlayerID();
        _applying = claim.Id;
        try
        {
            switch (claim.Request.Action)
            {
                // The native request handlers are called directly with the local peer as sender.
                // They pass RequireLocalHolder and RequireServerGrant only because _applying is
                // set.
                case GraveClaim.Open: container.RPC_RequestOpen(LocalPeer, playerID); break;
                case GraveClaim.TakeAll:
                    // Take-all on an empty grave is skipped.
                    if (container.GetInventory().NrOfItems() > 0) container.RPC_RequestTakeAll(LocalPeer, playerID);
                    break;
                case GraveClaim.Stack: container.RPC_RequestStack(LocalPeer, playerID); break;
            }
        }
        finally { _applying = ZDOID.None; }
    }
    #region Timers and disconnect
    /// <summary>
    /// Settles pending releases. Expired ones are refused. A release also ends when its grave is
    /// gone, the holder no longer owns it, or the holder disconnected or stopped being managed.
    /// </summary>
    private static void ServerTick(ZDOMan man)
    {
        foreach (var pair in Releases.ToArray())
        {
            var zdo = man.GetZDO(pair.Key);
            var release = pair.Value;
            if (GraveOwnershipRules.Expired(Now, release.Deadline)) Refuse(pair.Key, release.Holder, release.Attempt);
            else if (zdo == null || zdo.GetOwner() != release.Holder || !Connected(release.Holder) || !PeerManaged(release.Holder))
            {
                Releases.Remove(pair.Key);
                var opener = release.Opener;
                if (zdo != null)
                {
                    if (zdo.GetOwner() == release.Holder)
                    {
                        // A holder that still owns the grave loses it if it disconnected or left
                        // its active area.
                        if (!Connected(release.Holder)) ChangeHolder(zdo, 0L, "holder disconnected");
                        else if (!Nearby(zdo, release.Holder)) zdo.SetOwner(0L);
                    }
                    else if (!zdo.HasOwner()) MwLog.Debug($"Grave {pair.Key} holder {release.Holder} -> 0: {(release.OutOfRange ? "holder out of range" : "holder yielded to opener")}");
                }
                if (opener != null)
                {
                    var prefab = Prefab(zdo, out _);
                    // The waiting opener is granted only if the grave is now free and the request
                    // still passes every check made when it was asked.
                    if (prefab != null && !zdo.HasOwner() && CanRequest(zdo, prefab, opener, out _))
                        Grant(zdo, opener);
                    else Reply(pair.Key, opener, null);
                }
            }
        }
    }

    /// <summary>
    /// Recovery hook for InventoryPersistence. It returns true for every managed grave, even when
    /// no claim is queued, and false otherwise.
    /// </summary>
    private static bool QueueRecovery(Container grave)
    {
        var zdo = grave.m_nview?.GetZDO();
        if (!Managed || Prefab(zdo, out var player) == null) return false;
        var local = Player.m_localPlayer;
        // Recovery is queued only for a local player the rules accept, and not before a refused
        // recovery's retry time.
        if (local != null && GraveOwnershipRules.MayRecover(player, local.GetPlayerID(), zdo.GetInt(ZDOVars.s_inUse) != 0) &&
            (!RecoveryRetry.TryGetValue(zdo.m_uid, out var retryAt) || GraveOwnershipRules.Expired(Now, retryAt)))
        {
            RecoveryRetry.Remove(zdo.m_uid);
            QueueClaim(zdo, GraveClaim.Recover);
        }
        return true;
    }

    /// <summary>
    /// Creates the local claim and sends it to the server, or to Ask directly on the server. An
    /// unexpired claim with a blocking action can stop a new one, and no claim is made without a
    /// local player.
    /// </summary>
    private static void QueueClaim(ZDO zdo, GraveClaim action)
    {
        var player = Player.m_localPlayer;
        var pending = _claim != null && !GraveOwnershipRules.Expired(Now, _claim.Request.Deadline) &&
            GraveOwnershipRules.BlocksClaim(_claim.Request.Action, action);
        if (player == null || !GraveOwnershipRules.CanClaim(pending, action, zdo.IsOwner())) return;
        var request = new Request { Peer = LocalPeer, Number = ++_nextRequest, Action = action, Deadline = Now + ClaimSeconds };
        _claim = new LocalClaim { Id = zdo.m_uid, Player = player, Request = request, Revision = -1 };
        if (Server) Ask(zdo.m_uid, request);
        else ZNet.instance.GetServerRPC()?.Invoke(ClaimRpc, zdo.m_uid, request.Number, (int)request.Action);
    }

    private static void SendRefusal(ZDOID id, Yield @yield)
        => ZNet.instance?.GetServerRPC()?.Invoke(RefusedRpc, id, @yield.Attempt);

    /// <summary>
    /// Empties every collection and resets both counters, so request and release numbers start
    /// again from 1.
    /// </summary>
    private static void Clear()
    {
        Held.Clear(); Updated.Clear(); RefusedNearby.Clear(); RecoveryRetry.Clear(); Releases.Clear(); Yields.Clear();
        _claim = null; _nextRequest = 0; _nextRelease = 0; _applying = ZDOID.None;
    }
    #endregion
    #region Types
    /// <summary>
    /// One claim as seen by the server. The peer is the requester, and the number echoes the
    /// client's request counter.
    /// </summary>
    private sealed class Request
    {
        internal long Peer;
        internal int Number;
        internal GraveClaim Action;
        internal float Deadline;
    }

    /// <summary>
    /// A pending request for a holder to yield. OutOfRange only selects the debug wording used when
    /// the holder gives the grave up.
    /// </summary>
    private sealed class Release
    {
        internal long Holder;
        internal int Attempt;
        internal float Deadline;
        internal bool OutOfRange;
        internal Request Opener;
    }

    /// <summary>
    /// The client-side copy of a release. The revision is the owner revision the server saw, kept
    /// in its low 16 bits.
    /// </summary>
    private sealed class Yield
    {
        internal int Attempt;
        internal float Deadline;
        internal ushort Revision;
        internal GraveClaim Action;
        internal long Player;
    }

    /// <summary>
    /// GrantedRequest, Revision and DataRevision are filled from the server result. Revision starts
    /// at -1 until then. NativeHolder is set once a native holder has been asked.
    /// </summary>
    private sealed class LocalClaim
    {
        internal ZDOID Id;
        internal Player Player;
        internal Request Request;
        internal int GrantedRequest;
        internal int Revision;
        internal uint DataRevision;
        internal long NativeHolder;
    }
    #endregion
    #region Patches
    private static class Patches
    {
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> RestrictProximity(IEnumerable<CodeInstruction> instructions)
        {
            var original = AccessTools.Method(typeof(ZDO), nameof(ZDO.SetOwner));
            var local = AccessTools.Method(typeof(GraveOwnership), nameof(Proximity));
            var code = instructions.ToList();
            var calls = code.Where(i => i.Calls(original)).ToArray();
            if (calls.Length != 2) throw new InvalidOperationException("Grave proximity requires both native ownership writes");
            foreach (var call in calls) { call.opcode = OpCodes.Call; call.operand = local; }
            return code;
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseZDOS))]
        [HarmonyPostfix]
        private static void ReleaseOutsideNearbySearch(ZDOMan __instance)
        {
            // The sweep runs only on the frame where ReleaseZDOS has just reset its timer, so it
            // follows the native release interval.
            if (__instance.m_releaseZDOTimer != 0f) return;
            foreach (var id in Held.ToArray())
            {
                var zdo = __instance.GetZDO(id);
                // Entries for destroyed or unowned graves are dropped. A holder whose active area
                // no longer covers the grave is asked to release it.
                if (zdo == null || !zdo.HasOwner()) Held.Remove(id);
                else if (!Nearby(zdo, zdo.GetOwner())) ReleaseHolder(zdo);
            }
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddIfPortal))]
        [HarmonyPostfix]
        private static void ObserveGraveData(ZDO zdo)
        {
            if (Prefab(zdo, out _) == null) return;
            // Only already-owned loaded graves belong to the server sweep.
            if (Server && zdo.HasOwner()) Held.Add(zdo.m_uid);
            else if (Managed) Updated.Add(zdo.m_uid);
        }

        [HarmonyPatch(typeof(TombStone), nameof(TombStone.Setup))]
        [HarmonyPostfix]
        private static void ObserveLocalGrave(TombStone __instance)
        {
            var zdo = __instance.m_nview?.GetZDO();
            if (Server && zdo?.HasOwner() == true && Prefab(zdo, out _) != null) Held.Add(zdo.m_uid);
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))]
        [HarmonyPostfix]
        private static void Forget(ZDOID uid)
        {
            // A destroyed grave clears all local state. A yield still waiting is refused, so the
            // server ends its release instead of waiting for the timeout.
            Held.Remove(uid); Updated.Remove(uid); RefusedNearby.Remove(uid); RecoveryRetry.Remove(uid);
            if (Yields.TryGetValue(uid, out var @yield)) { Yields.Remove(uid); SendRefusal(uid, @yield); }
        }

        [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.InvokeRPC), typeof(string), typeof(object[]))]
        [HarmonyPrefix]
        private static bool RouteGraveRequest(ZNetView __instance, string method, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            // Only the three request names count. Index 0, 1 or 2 becomes claim value 1, 2 or 3.
            var action = Array.IndexOf(NativeCalls, method, 0, 3);
            if (action < 0 || !Managed) return true;
            var zdo = __instance.GetZDO();
            if (Prefab(zdo, out _) == null) return true;
            QueueClaim(zdo, (GraveClaim)(action + 1));
            return false;
        }

        [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RPC_RoutedRPC))]
        [HarmonyPrefix]
        private static bool RouteNativeGrave(ZRoutedRpc __instance, ZRpc rpc, ZPackage pkg, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            // The server inspects only routed packets whose method hash is a grave call. It reads
            // past two longs to the target peer and ZDO id, then restores the position so the
            // original handler reads the packet unchanged.
            if (!Server || !RoutedSender.TryPeek(pkg, NativeHashes, out _, out var claimed)) return true;
            var start = pkg.GetPos();
            try
            {
                pkg.ReadLong(); pkg.ReadLong();
                var target = pkg.ReadLong();
                var zdo = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
                // Grave calls are forwarded only with a nonzero target, from a sender that matches
                // the arriving connection, and when the rules allow a native exchange between the
                // two peers' module states.
                return Prefab(zdo, out _) == null || target != 0L && claimed == RoutedSender.ArrivalPeer(__instance, rpc) &&
                    GraveOwnershipRules.UsesNativeExchange(PeerManaged(claimed), PeerManaged(target));
            }
            finally { pkg.SetPos(start); }
        }

        [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.HandleRoutedRPC))]
        [HarmonyPrefix]
        private static bool RequireLocalHolder(ZNetView __instance, ZRoutedRpc.RoutedRPCData rpcData, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            // The open animation RPC carries no inventory capability and stays native.
            if (!NativeHashes.Contains(rpcData.m_methodHash) || !Managed || Prefab(__instance.GetZDO(), out _) == null) return true;
            // Grave calls addressed to another peer are dropped.
            if (rpcData.m_targetPeerID != LocalPeer) return false;
            if (rpcData.m_senderPeerID == LocalPeer) return __instance.IsOwner() && rpcData.m_targetZDO == _applying;
            // A remote request is served only by the current holder. A remote response goes to
            // CompleteNative and never reaches the native handler.
            if (NativeRequests.Contains(rpcData.m_methodHash)) return __instance.IsOwner();
            CompleteNative(__instance, rpcData);
            return false;
        }

        [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.ClaimOwnership))]
        [HarmonyPrefix]
        private static bool RequireServerGrant(ZNetView __instance, bool __runOriginal = true)
            => __runOriginal && (__instance.IsOwner() || !Managed || Prefab(__instance.GetZDO(), out _) == null ||
                __instance.GetZDO().m_uid == _applying);

        /// <summary>
        /// When the window's grave is not owned locally, the take-all button calls
        /// container.TakeAll instead of running the window's own take-all code.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
        [HarmonyPrefix]
        private static bool TakeFromWindow(InventoryGui __instance, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            var container = __instance.m_currentContainer;
            if (container == null || container.IsOwner() || !Managed || Prefab(container.m_nview?.GetZDO(), out _) == null) return true;
            var player = Player.m_localPlayer;
            if (player != null && !player.IsTeleporting()) container.TakeAll(player);
            return false;
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddPeer))]
        [HarmonyPostfix]
        private static void Register(ZNetPeer netPeer)
        {
            var rpc = netPeer.m_rpc;
            if (Server)
            {
                // Claims are accepted only from ready, managed peers whose connection matches the
                // source. The peer id always comes from the connection, never from the message.
                rpc.Register<ZDOID, int, int>(ClaimRpc, (source, id, number, action) =>
                {
                    if (!netPeer.IsReady() || ZNet.instance?.GetPeer(source) != netPeer || !PeerManaged(netPeer.m_uid)) return;
                    Ask(id, new Request { Peer = netPeer.m_uid, Number = number, Action = (GraveClaim)action, Deadline = Now + ClaimSeconds });
                });
                rpc.Register<ZDOID, int>(RefusedRpc, (source, id, attempt) => { if (ZNet.instance?.GetPeer(source) == netPeer) Refuse(id, netPeer.m_uid, attempt); });
            }
            else
            {
                // Release requests and results are accepted only when they arrive on the server
                // connection.
                rpc.Register<ZDOID, int, int, long>(ReleaseRpc, (source, id, attempt, revisionAndAction, player) =>
                {
                    if (ZNet.instance?.GetServerRPC() == source)
                        Yields[id] = new Yield { Attempt = attempt, Deadline = Now + YieldSeconds, Revision = (ushort)(revisionAndAction >> 16), Action = (GraveClaim)(revisionAndAction & 0xffff), Player = player };
                });
                rpc.Register<ZDOID, int, int, long>(ResultRpc, (source, id, number, revision, data) => { if (ZNet.instance?.GetServerRPC() == source) ReceiveResult(id, number, revision, data); });
            }
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Update))]
        [HarmonyPostfix]
        private static void Tick(ZDOMan __instance)
        {
            // The order matters. Releases settle first, then pending refreshes run, so ApplyClaim
            // sees reloaded containers in the same tick, and yields are handled last.
            if (Server && Releases.Count > 0) ServerTick(__instance);
            foreach (var id in Updated)
            {
                var zdo = __instance.GetZDO(id);
                if (zdo != null) Refresh(zdo, Live(zdo));
            }
            Updated.Clear();
            ApplyClaim();
            foreach (var pair in Yields.ToArray())
            {
                var zdo = __instance.GetZDO(pair.Key);
                var @yield = pair.Value;
                // The rules decide from the deadline, local ownership, the matching owner revision
                // and pending destruction whether to wait, yield or refuse.
                var disposition = GraveOwnershipRules.YieldDisposition(Now, @yield.Deadline, zdo != null,
                    zdo?.IsOwner() == true, zdo?.OwnerRevision ?? 0, @yield.Revision,
                    __instance.m_destroySendList.Contains(pair.Key));
                if (disposition != GraveYield.Wait)
                {
                    Yields.Remove(pair.Key);
                    // A yield the rules allow can still fail in Relinquish. In that case the
                    // server gets a refusal, just as it does for a yield the rules refuse.
                    if (disposition == GraveYield.Refuse || !Relinquish(zdo, @yield))
                        SendRefusal(pair.Key, @yield);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        [HarmonyPostfix]
        private static void Leaving() => Clear();
    }
    #endregion
}

/*
 * Puts storage chests under server custody and moves items for players by request. A client hands
 * a chest to the server when asked (AskFor, Handover), and the server enrolls it by joining its
 * items with a ledger, stamping identity and epoch, and registering it in shared tables
 * (EnrollInventory). Transfers still pending are turned into SavedTransfer records, stored as JSON
 * in the player's custom data, and read back into Pending when that player is loaded (SavePending,
 * RestorePending). Trust comes from a hello, vouch and boot exchange: clients say hello, the
 * server vouches back to each ready peer, and Enabled requires that vouch. Init registers the
 * patches, RPC bindings and undo actions in an order the later steps depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using Newtonsoft.Json;
using UnityEngine;

namespace CyriBex.Inventory;

public static partial class ChestShare
{
  static void EnrollInventory(ZDO zdo, global::Inventory inventory)
  {
    // An unreadable ledger is not fatal; it is replaced with an empty one further down, after its
    // bytes are kept.
    ChestLedger ledger = ReadLedger(zdo, out bool readable);
    byte[] stored = StoredItems(zdo);
    // "bare" means the stored blob splits cleanly but has no item part, so the chest's live
    // inventory must supply the items.
    bool bare = ChestPublicationRules.Split(stored, out byte[] items, out byte[] rest) && items == null;
    if (!readable)
    {
      // The bytes kept as evidence are the bare stored blob if there is one, and otherwise the
      // last applied marker.
      KeepEvidence(zdo, bare ? stored : zdo.GetByteArray(AppliedHash, null));
      // The lost epoch only moves forward: it takes the larger of the earlier lost epoch and the
      // current epoch.
      long lost = Math.Max(zdo.GetLong(LostEpochHash, 0L), zdo.GetLong(EpochHash, 0L));
      Own.Set(zdo, LostEpochHash, lost);
      Own.Set(zdo, UncertainHash, false);
      ledger = new ChestLedger();
    }
    if (stored == null || bare)
    {
      ZPackage pkg = new ZPackage();
      inventory.Save(pkg);
      items = pkg.GetArray();
    }
    // Stored data always becomes items plus a freshly written ledger, so a readable layout
    // replaces whatever was there.
    Own.Items(zdo, ChestPublicationRules.Join(items, ChestLedgerRules.Write(ledger.Applied, ledger.Spent, ledger.Stamp)));
    Own.Set(zdo, AppliedHash, new byte[0]);
    if (Identity(zdo).IsNone())
    {
      byte[] guid = Guid.NewGuid().ToByteArray();
      // Setting the sign bit makes the user part negative and OR-ing 1 makes the object part odd,
      // so neither part of the new identity can be zero.
      Own.Set(zdo, IdentityUserHash, BitConverter.ToInt64(guid, 0) | long.MinValue);
      Own.Set(zdo, IdentityObjectHash, BitConverter.ToInt32(guid, 8) | 1);
    }
    // The epoch bumps by one on every enrollment, and checked arithmetic throws on overflow
    // instead of wrapping to a negative epoch.
    Own.Set(zdo, EpochHash, checked(zdo.GetLong(EpochHash, 0L) + 1L));
    Own.Set(zdo, BootHash, SessionId);
    Own.Set(zdo, FenceHash, 1);
    Own.Set(zdo, SequencedHash, true);
    Own.Set(zdo, NativeHash, 0L);
    Sequencing.Add(zdo.m_uid);
    StoredChests[Identity(zdo)] = zdo;
    TrackRetire(zdo, ledger.Applied, true);
    // Recording the data revision marks the chest as checked at this revision.
    Checked[zdo.m_uid] = zdo.DataRevision;
  }

  // Ask the chest's owner to hand it over; after a round of unanswered asks, rest before asking again.
  static void AskFor(Container c, ZDO zdo)
  {
    long owner = zdo.GetOwner();
    if (!Supports(owner)) return;
    bool open = zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
    // The ask record restarts when none exists, when the rules say the owner changed, or when the
    // chest's open state flipped, which resets its count and rounds.
    if (!Asks.TryGetValue(c, out Ask ask) || ChestAskRules.StartsOver(ask.Owner, owner, false) || ask.Open != open)
      Asks[c] = ask = new Ask { Owner = owner, Open = open };
    if (Now < ask.Next) return;
    // Once a round is used up, the count resets and the wait grows with the number of rounds, so a
    // chest whose owner never answers is asked less and less often.
    if (ChestAskRules.RoundOver(ask.Count))
    {
      ask.Count = 0;
      ask.Rounds++;
      ask.Next = Now + ChestAskRules.Rest(ask.Rounds);
      MwLog.WarnOnce("chest-ask:" + zdo.m_uid, "A chest was not handed over for sharing by its owner; it is asked for again later");
      return;
    }
    // Asks made while the chest is open do not count toward the round, so a chest that is in use
    // is never put to rest.
    if (!open) ask.Count++;
    ask.Next = Now + 2.0;
    // The owner revision goes along with the ask, and Handover compares it with its own value
    // before handing over.
    c.m_nview.InvokeRPC(owner, EnrollRpc, (int)zdo.OwnerRevision);
  }

  static void AskAgain(long owner)
  {
    // Asks for both container and data chests are reset, so the next AskFor to this owner sends at
    // once with a fresh round.
    foreach (Ask ask in Asks.Values.Concat<Ask>(DataAsks.Values))
    {
      if (ask.Owner != owner) continue;
      ask.Count = 0;
      ask.Rounds = 0;
      ask.Next = 0.0;
    }
  }

  // Hand a chest this client owns over to the server when the server asks for it.
  static void Handover(Container c, long sender, int revision, bool again = false)
  {
    // Only a client acts on this, and only when the server itself sent the ask and the chest's
    // view is valid.
    if (!On() || sender != Server || ZNet.instance.IsServer() || c == null ||
        c.m_nview == null || !c.m_nview.IsValid()) return;
    ZDO zdo = c.m_nview.GetZDO();
    if (!CanEnroll(zdo)) return;
    if (NativeOnly.Contains(zdo.m_uid)) return;
    if (!ChestGrantRules.MayHandOver(c.m_nview.IsOwner(), zdo.OwnerRevision == revision,
          c.m_loading, ChestGrantRules.GrantedHere(c.m_lastTakeAllTime))) return;
    bool recovered = HandedBack(zdo);
    // A chest being handed back may go over while in use; any other chest waits until no one uses
    // it.
    if (!recovered && ContainerAccess.InUse(c)) return;
    if (recovered && !ReadyToReturn(c, zdo))
    {
      // A recovered chest that is not ready is recorded for a ten-second retry, and a repeat call
      // (again) leaves the first deadline in place.
      if (!again) ReturnAsks[c] = new ReturnAsk { Revision = revision, Until = Now + 10.0 };
      return;
    }
    try
    {
      if (recovered)
      {
        if (c.m_inUse) c.SetInUse(false);
        // Bumping the data revision and syncing m_lastRevision marks the recovered state as new
        // without saving the inventory again.
        zdo.IncreaseDataRevision();
        c.m_lastRevision = zdo.DataRevision;
      }
      else if (ChestShareRules.Shows(c.m_lastRevision, zdo.DataRevision)) c.Save();
      zdo.SetOwner(Server);
      // Handing records a ten-second window for the handover.
      Handing[c] = Now + 10.0;
      if (IsViewed(c)) _viewed = c;
      if (recovered)
      {
        ReturnAsks.Remove(c);
        _nextSession = 0.0;
        // A recovered chest is pushed to the server at once instead of waiting for normal sync.
        ZDOMan.instance.ForceSendZDO(Server, zdo.m_uid);
      }
    }
    catch (Exception ex) { MwLog.Debug("chest not handed over: " + ex.GetType().Name); }
  }

  /// <summary>
  /// Proof is stored as 0 for unproven and 1 otherwise, and the drop point becomes a three-float
  /// array or null; RestoreTransferState reverses both mappings.
  /// </summary>
  static SavedTransfer Transfer(ChestPending<PendingState>.Entry e)
  {
    PendingState state = e.State;
    return new SavedTransfer
    {
      Id = e.Id,
      PlayerId = state.PlayerId,
      WorldId = state.WorldId,
      ChestUser = state.ChestId.UserID,
      ChestObject = state.ChestId.ID,
      Kind = (int)e.Kind,
      Amount = e.Amount,
      X = state.Target.x,
      Y = state.Target.y,
      Delivered = state.Delivered,
      BagCountBefore = state.BagCountBefore,
      Linked = state.Linked,
      HoldGroup = state.HoldGroup,
      Wire = state.Wire,
      Item = state.ItemWire,
      Proof = state.Unproven ? 0 : 1,
      Generation = state.Generation,
      StationDrop = state.DropSet ? new[] { state.DropAt.x, state.DropAt.y, state.DropAt.z } : null,
      Outcome = e.Outcome == null ? null : ReplyWire(e.Outcome).GetArray(),
    };
  }

  internal static int HeldTransferStacks(Player player) => HeldTransfers(player).Count();

  /// <summary>
  /// Yields nothing unless the player is the one whose transfers are loaded, so another player's
  /// escrow never counts as held.
  /// </summary>
  static IEnumerable<ChestPending<PendingState>.Entry> HeldTransfers(Player player)
  {
    if (player == null || player != _loadedPlayer || Pending.Count == 0 || ZNet.instance == null)
      return Array.Empty<ChestPending<PendingState>.Entry>();
    return HeldTransfers(Pending.Entries, player.GetPlayerID(), ZNet.instance.GetWorldUID());
  }

  internal static IEnumerable<ChestPending<PendingState>.Entry> HeldTransfers(
    IEnumerable<ChestPending<PendingState>.Entry> entries, long playerId, long world) =>
    entries.Where(e => e.State.PlayerId == playerId && e.State.WorldId == world &&
      ChestEscrowRules.WaitingForBag(e.Kind, e.Amount, e.Outcome, e.State.Delivered,
        e.State.OrderedBagDelivery, e.State.WaitToasted));

  /// <summary>
  /// Does nothing when there is no local player.
  /// </summary>
  static void SaveForLocalPlayer()
  {
    Player player = Player.m_localPlayer;
    if (player != null) SavePending(player);
  }

  static void SavePending(Player p)
  {
    // Loading the player first makes sure their saved transfers are in Pending before the stored
    // list is rewritten from it; otherwise the save would drop them.
    if (p != _loadedPlayer) RestorePending(p);
    List<SavedTransfer> transfers = Pending.Entries
      .Where(e => e.State.PlayerId == p.GetPlayerID())
      .Select(Transfer)
      .ToList();
    // Transfers kept for another version are merged back in, so saving does not lose entries this
    // code could not restore.
    transfers = ChestEscrowRules.Merge(transfers, Kept, p.GetPlayerID());
    List<SavedChestAck> acks = Receipts.Save(Acks.Items, p.GetPlayerID());
    List<SavedTransfer> pickups = Pickups.Items.Where(t => t.PlayerId == p.GetPlayerID()).ToList();
    string escrowJson = transfers.Count == 0 ? null : JsonConvert.SerializeObject(transfers);
    string ackJson = acks.Count == 0 ? null : JsonConvert.SerializeObject(acks);
    string pickupJson = pickups.Count == 0 ? null : JsonConvert.SerializeObject(pickups);
    Store(EscrowKey, escrowJson);
    Store(AckKey, ackJson);
    Store(PickupKey, pickupJson);

    // An empty list removes its key instead of writing an empty JSON array.
    void Store(string key, string json)
    {
      if (json == null) p.m_customData.Remove(key);
      else p.m_customData[key] = json;
    }
  }

  static void RestorePending(Player p)
  {
    if (p == null || p.GetPlayerID() == 0L) return;
    _restoreCheckedPlayer = null;
    // Switching players clears every per-player cache and resets retry state on pending entries;
    // shortfalls survive only when the player id is unchanged.
    if (_loadedPlayer != p)
    {
      _nextReceiptQuery = 0.0;
      Queries.Clear();
      Receipts.Clear();
      ReconcileReceipts.Clear();
      ReconcileAnswers.Clear();
      if (_shortfallPlayer != p.GetPlayerID()) CompensationShortfalls.Clear();
      _shortfallPlayer = p.GetPlayerID();
      Pickups.Clear();
      ReconcilePickups.Clear();
      _nextCompensation = 0.0;
      foreach (ChestPending<PendingState>.Entry entry in Pending.Entries)
      {
        entry.State.ServerIncomplete = false;
        entry.State.RetryCount = 0;
      }
    }
    _loadedPlayer = p;
    RestorePickups(p);
    Acks.DropPlayersOtherThan(p.GetPlayerID());
    RestoreAcks(p);
    // Kept entries belonging to other players are dropped, so Kept only ever holds this player's
    // transfers.
    Kept.RemoveAll(k => k.PlayerId != p.GetPlayerID());
    if (!p.m_customData.TryGetValue(EscrowKey, out string json)) return;
    try
    {
      List<SavedTransfer> saved = ChestEscrowRules.Read(json);
      if (saved == null) return;
      var ready = new List<KeyValuePair<SavedTransfer, ChestRequest>>();
      int keptBefore = Kept.Count;
      // The split sends each saved transfer either to ready or to Kept, and ids already in Pending
      // are reported to it through the lookup.
      ChestEscrowRules.Split(saved, p.GetPlayerID(), id => Pending.Find(id) != null, ready, Kept);
      if (Kept.Count > keptBefore)
        MwLog.Warn("chest transfers kept for another version: " + (Kept.Count - keptBefore));
      foreach (KeyValuePair<SavedTransfer, ChestRequest> pair in ready)
      {
        SavedTransfer transfer = pair.Key;
        ChestRequest request = pair.Value;
        // A request that names a different chest than its record is kept rather than restored, and
        // added to Kept only once per id and player.
        if (!ChestAuthorityRules.SameChest(request.ChestUser, request.ChestObject, transfer.ChestUser, transfer.ChestObject))
        {
          if (!Kept.Any(k => k.Id == transfer.Id && k.PlayerId == transfer.PlayerId)) Kept.Add(transfer);
        }
        else
        {
          // Restored entries get Now as both timestamps, and a saved outcome is replayed only if
          // it parses and carries the same id.
          Pending.Add(transfer.Id, request.Kind, transfer.Amount, Now, Now, RestoreTransferState(transfer, request));
          if (transfer.Outcome != null && ChestShareRules.TryReply(transfer.Outcome, out ChestReply reply) && reply.Id == transfer.Id)
            Pending.Receive(reply);
        }
      }
    }
    catch (JsonException)
    {
      // The unreadable JSON is set aside once; a later failure does not overwrite the first copy.
      if (!p.m_customData.ContainsKey(UnreadKey)) p.m_customData[UnreadKey] = json;
      MwLog.Warn("chest escrow could not be read and was set aside");
    }
  }

  static PendingState RestoreTransferState(SavedTransfer saved, ChestRequest request)
  {
    float[] drop = saved.StationDrop;
    // The drop point is kept only for a Put whose Purpose is 2 and whose array has exactly three
    // finite values; anything else leaves DropSet false.
    bool dropSet = request.Kind == ReqKind.Put && request.Purpose == 2 && drop != null && drop.Length == 3 &&
      drop.All(coordinate => !float.IsNaN(coordinate) && !float.IsInfinity(coordinate));
    return new PendingState
    {
      PlayerId = saved.PlayerId,
      WorldId = saved.WorldId,
      ChestId = new ZDOID(saved.ChestUser, saved.ChestObject),
      Target = new Vector2i(saved.X, saved.Y),
      Wire = saved.Wire,
      ItemWire = saved.Item,
      ItemKey = request.Key,
      Delivered = saved.Delivered,
      BagCountBefore = saved.BagCountBefore,
      Linked = saved.Linked,
      HoldGroup = saved.HoldGroup,
      Saved = true,
      NeedsReconciliation = true,
      Unproven = saved.Proof == 0,
      Generation = saved.Generation,
      OrderedBagDelivery = ChestBagDeliveryRules.Ordered(request),
      DropSet = dropSet,
      DropAt = dropSet ? new Vector3(drop[0], drop[1], drop[2]) : default(Vector3),
    };
  }

  static void RestoreAcks(Player p)
  {
    if (!p.m_customData.TryGetValue(AckKey, out string json)) return;
    try
    {
      List<SavedChestAck> acks = JsonConvert.DeserializeObject<List<SavedChestAck>>(json);
      if (acks == null) return;
      foreach (SavedChestAck ack in acks)
      {
        // Each acknowledgement that restores re-queues its receipt for reconciliation and owes the
        // acknowledgement again; one that fails stashes the whole JSON once.
        if (Receipts.Restore(ack, p.GetPlayerID()))
        {
          if (ack.Receipt != null) ReconcileReceipts.Add(ReceiptIdentity(ack.Receipt));
          Acks.Owe(ack.ChestUser, ack.ChestObject, ack.Id, ack.World, p.GetPlayerID(), false, false);
        }
        else if (!p.m_customData.ContainsKey("miteren.cyribex.inventory.chest_acks.unread"))
        {
          p.m_customData["miteren.cyribex.inventory.chest_acks.unread"] = json;
        }
      }
    }
    catch (JsonException)
    {
      if (!p.m_customData.ContainsKey("miteren.cyribex.inventory.chest_acks.unread"))
        p.m_customData["miteren.cyribex.inventory.chest_acks.unread"] = json;
      MwLog.Debug("chest acknowledgements could not be restored");
    }
  }

  /// <summary>
  /// True only when ZNet exists and the auth rules accept the server flag together with the vouched
  /// protocol.
  /// </summary>
  internal static bool Trusted() =>
    ZNet.instance != null && ChestAuthRules.Trusted(ZNet.instance.IsServer(), _vouched);

  static bool TrustedOperations() =>
    ZNet.instance != null && ChestOperationRules.Trusted(ZNet.instance.IsServer(), _operationsVouched);

  /// <summary>
  /// All four conditions must hold: the protocol patches are ready, the toggle exists and is on,
  /// and the server is trusted.
  /// </summary>
  public static bool Enabled => _protocolReady && _on != null && _on.Value && Trusted();

  public static int PendingCount => Pending.Count;

  public static void Init(SettingsPage page)
  {
    // Container transfers are refused for chests that are sequenced or held natively.
    ContainerAccess.TransferAllowed = c =>
      !Sequenced(c.m_nview?.GetZDO()) && !DurableNativeHold(c.m_nview?.GetZDO());
    Ledger.Add("inventory chest owner policy", () => ContainerAccess.TransferAllowed = null);
    // Shared chests stay off until every patch has been applied and ProtocolPatchesReady confirms
    // them.
    _protocolReady = false;
    _on = page.Toggle("chest_share", "Shared chests", true, SettingPolicy.Synced, false);
    Action changed = () =>
    {
      if (On()) SayHello();
    };
    _on.Changed += changed;
    RegisterWorldReceipts();
    ModuleSetParity.RegisterProtocol("inventory", RestoreProtocol, "3");
    Ledger.Add("inventory chest restore protocol", () => ModuleSetParity.UnregisterProtocol("inventory", RestoreProtocol));
    _harmony = new Harmony("miteren.cyribex.inventory.share");
    _harmony.PatchAll(typeof(Patches));
    _harmony.PatchAll(typeof(DataPatches));
    _harmony.PatchAll(typeof(NativePatches));
    _harmony.PatchAll(typeof(AddGuardPatches));
    LedgerTrack.Patch(_harmony, "inventory share");
    _protocolReady = ProtocolPatchesReady();
    if (!_protocolReady) MwLog.Warn("shared chests unavailable: incomplete protocol patches");
    // On teardown this saves the local player's escrow before clearing Pending, so transfers still
    // in flight are written first.
    Ledger.Add("inventory share state", () =>
    {
      SaveForLocalPlayer();
      Pending.Clear();
      _loadedPlayer = null;
      _on = null;
      Kept.Clear();
      Acks.DropWorldsOtherThan(-1L);
      UnbindGone();
      UnbindVouch();
      Forget();
      _session = 0L;
      _closed = null;
      _closedDirty = false;
    });
    Ledger.Add("inventory share rpcs", () =>
    {
      foreach (Container c in UnityEngine.Object.FindObjectsOfType<Container>()) UnbindRpcs(c);
    });
    Ledger.Add("inventory share stop", () =>
    {
      _on.Changed -= changed;
      if (_live)
      {
        _live = false;
        Stop();
      }
    });
    // Peers that connected before Init get their bindings now: the server binds hello handling,
    // and a client binds vouch handling.
    if (ZNet.instance != null)
    {
      foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToList())
      {
        if (ZNet.instance.IsServer()) BindHello(peer);
        else BindVouch(peer);
      }
    }
  }

  static void BindHello(ZNetPeer peer)
  {
    BindNativeServer(peer);
    BindRestoreGeneration(peer, true);
    peer.m_rpc.Register<int>(HelloRpc, (rpc, protocol) =>
    {
      if (LoggedHellos.Add(peer.m_uid))
        MwLog.Info("Shared chests: hello from peer " + peer.m_uid + " (protocol=" + protocol + ").");
      // A capable hello marks the peer and resets its pending asks, so chests it owns are asked
      // for at once.
      ChestWordRules.Hello(protocol, peer.IsReady(), On, () =>
      {
        CapablePeers.Add(peer.m_uid);
        AskAgain(peer.m_uid);
      }, () => Welcome(rpc));
    });
    peer.m_rpc.Register<ZPackage>(CustodyRpc, (rpc, pkg) => AnswerCustody(peer, pkg));
  }

  static void Welcome(ZRpc rpc)
  {
    // The server replies with its session id and its operations version.
    rpc.Invoke(BootRpc, SessionId);
    rpc.Invoke(OperationVouchRpc, 6);
  }

  static void BindVouch(ZNetPeer server)
  {
    if (server == null || server.m_rpc == null) return;
    BindNativeClient(server);
    BindRestoreGeneration(server, false);
    // The client records the server's session, its vouch and its operations version only through
    // the word rules, which also check whether sharing is on.
    server.m_rpc.Register<long>(BootRpc, (rpc, session) =>
      ChestWordRules.Boot(session, On, heard => _session = heard));
    server.m_rpc.Register<int>(VouchRpc, (rpc, protocol) =>
      ChestWordRules.Vouch(protocol, SharedOpen, heard => _vouched = heard, On, SayHello,
        () => _session = 0L, HideShared));
    server.m_rpc.Register<int>(OperationVouchRpc, (rpc, version) =>
      ChestWordRules.Operations(version, On, heard => _operationsVouched = heard));
    server.m_rpc.Register<ZPackage>(CustodyReplyRpc, (rpc, pkg) => OnCustodyReply(pkg));
  }

  /// <summary>
  /// True only while sharing is live and the chest open in the GUI is sequenced.
  /// </summary>
  static bool SharedOpen()
  {
    Container open = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
    return _live && open != null && Sequenced(open.m_nview?.GetZDO());
  }

  static void HideShared()
  {
    if (InventoryGui.instance != null) InventoryGui.instance.Hide();
  }

  static void SayHello()
  {
    ZNet net = ZNet.instance;
    ZNetPeer server = net != null && !net.IsServer() ? net.GetServerPeer() : null;
    // Only a client with a connected server peer sends the hello.
    if (server != null && server.m_rpc != null) server.m_rpc.Invoke(HelloRpc, 12);
  }

  /// <summary>
  /// Clears all vouch and capability state, then removes every chest handler from each peer by its
  /// stable hash.
  /// </summary>
  static void UnbindVouch()
  {
    _vouched = 0;
    _operationsVouched = 0;
    ClearRestoreGeneration();
    VouchedPeers.Clear();
    CapablePeers.Clear();
    ZNet net = ZNet.instance;
    if (net == null) return;
    foreach (ZNetPeer peer in net.GetPeers().ToList())
    {
      if (peer == null || peer.m_rpc == null) continue;
      peer.m_rpc.m_functions.Remove(VouchRpc.GetStableHashCode());
      peer.m_rpc.m_functions.Remove(OperationVouchRpc.GetStableHashCode());
      peer.m_rpc.m_functions.Remove(BootRpc.GetStableHashCode());
      peer.m_rpc.m_functions.Remove(HelloRpc.GetStableHashCode());
      peer.m_rpc.m_functions.Remove(CustodyRpc.GetStableHashCode());
      peer.m_rpc.m_functions.Remove(CustodyReplyRpc.GetStableHashCode());
      peer.m_rpc.Unregister(RestoreGenerationRpc);
      peer.m_rpc.m_functions.Remove(NativePrepareRpc.GetStableHashCode());
      peer.m_rpc.m_functions.Remove(NativeReadyRpc.GetStableHashCode());
      peer.m_rpc.m_functions.Remove(NativeExecuteRpc.GetStableHashCode());
    }
  }

  static void Revoke()
  {
    // Each peer is sent zero for both vouches, and a failure on one peer is logged without
    // stopping the rest.
    foreach (ZNetPeer peer in VouchedPeers.Keys.ToList())
    {
      try
      {
        if (peer != null && peer.m_rpc != null)
        {
          peer.m_rpc.Invoke(OperationVouchRpc, 0);
          peer.m_rpc.Invoke(VouchRpc, 0);
        }
      }
      catch (Exception ex) { MwLog.Debug("chest vouch revoke failed: " + ex.GetType().Name); }
    }
    VouchedPeers.Clear();
  }

  static void Vouch()
  {
    ZNet net = ZNet.instance;
    if (net == null || !net.IsServer()) return;
    // Peers that are gone or not ready lose their vouch entry, and capable ids without a live peer
    // are dropped.
    foreach (ZNetPeer stale in VouchedPeers.Keys.Where(peer => peer == null || !peer.IsReady() || peer.m_rpc == null).ToList())
      VouchedPeers.Remove(stale);
    CapablePeers.RemoveWhere(id => net.GetPeer(id) == null);
    foreach (ZNetPeer peer in net.GetPeers().ToList())
    {
      if (peer == null || peer.m_rpc == null || !peer.IsReady()) continue;
      // Each ready peer is vouched at most every ten seconds; one vouched at Now = 100 is skipped
      // until Now reaches 110.
      if (VouchedPeers.TryGetValue(peer, out double until) && Now < until) continue;
      peer.m_rpc.Invoke(VouchRpc, 12);
      VouchedPeers[peer] = Now + 10.0;
    }
  }

  static void BindRpcs(Container c, bool replace)
  {
    ZNetView view = c.m_nview;
    if (view == null || view.GetZDO() == null) return;
    // With replace set, the old handlers are removed before the new ones are registered.
    if (replace) UnbindRpcs(c);
    view.Register<int>(EnrollRpc, (sender, revision) => Handover(c, sender, revision, false));
    view.Register<int>(ActionRpc, (sender, action) => OnAction(c, sender, action));
    // Plain requests and operation requests share one handler and differ only by the last flag.
    view.Register<ZPackage>(ReqRpc, (sender, pkg) => OnRequest(c, sender, pkg, false));
    view.Register<ZPackage>(OperationRpc, (sender, pkg) => OnRequest(c, sender, pkg, true));
    view.Register<int>(CapabilityRpc, (sender, version) => OnCapability(c, sender, version));
    view.Register<ZPackage>(RepRpc, (sender, pkg) => OnReply(c, sender, pkg));
    view.Register<bool>(SessionRpc, (sender, open) => Session(c, sender, open));
    view.Register<ZPackage>(AckRpc, (sender, pkg) => OnAck(c, sender, pkg));
  }

  static void OnCapability(Container c, long sender, int version)
  {
    if (!On()) return;
    ZNetView view = c != null ? c.m_nview : null;
    // Capability is recorded only from the chest's current owner, with operations trusted and
    // version 6, and it lapses after three seconds.
    if (view != null && TrustedOperations() && view.IsValid() && sender == view.GetZDO().GetOwner() && version == 6)
      CapableOwners[c] = new Capability { Owner = sender, Until = Now + 3.0 };
  }

  static void UnbindRpcs(Container c)
  {
    ZNetView view = c != null ? c.m_nview : null;
    if (view == null) return;
    view.m_functions.Remove(EnrollRpc.GetStableHashCode());
    view.m_functions.Remove(ActionRpc.GetStableHashCode());
    view.m_functions.Remove(ReqRpc.GetStableHashCode());
    view.m_functions.Remove(OperationRpc.GetStableHashCode());
    view.m_functions.Remove(CapabilityRpc.GetStableHashCode());
    CapableOwners.Remove(c);
    view.m_functions.Remove(RepRpc.GetStableHashCode());
    view.m_functions.Remove(SessionRpc.GetStableHashCode());
    view.m_functions.Remove(AckRpc.GetStableHashCode());
    // Handlers under older RPC names are removed as well.
    foreach (string name in OldNames) view.m_functions.Remove(name.GetStableHashCode());
  }

  public static bool IsViewed(Container c)
  {
    InventoryGui gui = InventoryGui.instance;
    return gui != null && c != null && gui.m_currentContainer == c;
  }

  public static bool Viewed(ZDOID id)
  {
    if (!On() || id.IsNone()) return false;
    // Data chest sessions are checked first; after that, the first container whose object id
    // matches decides the answer.
    if (DataChests.TryGetValue(id, out DataChest chest) && ChestShareRules.Viewing(chest.Sessions.Values, Now))
      return true;
    foreach (KeyValuePair<Container, Dictionary<long, double>> pair in Sessions)
    {
      ZNetView view = pair.Key != null ? pair.Key.m_nview : null;
      if (view != null && view.IsValid() && view.GetZDO() != null && view.GetZDO().m_uid == id)
        return ChestShareRules.Viewing(pair.Value.Values, Now);
    }
    return false;
  }
}

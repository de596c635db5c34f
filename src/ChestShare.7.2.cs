/*
 * Handles the shared-chest traffic between peers and the server. On the server it answers peers'
 * custody questions, redirects container actions from clients that support sharing into a
 * server-held session, and marks chests native when a take-all grant is observed. On a dedicated
 * server it scans sectors near ready peers for chest ZDOs that have no live object, and keeps a
 * DataChest record for each in DataChests and DataLoaded. These records have their inventories
 * loaded from stored bytes, are enrolled or requested from their current owner, and are dropped
 * from every per-chest map once they fall out of range. Access checks combine session expiry,
 * privacy, distance and a scan of nearby ward ZDOs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;
using IU = CyriBex.Inventory.Slots;
namespace CyriBex.Inventory {
  public static partial class ChestShare {

    /// <summary>
    /// Server-only. A peer gets at most one answer per 5 seconds of Now, and packages over 1 MiB
    /// are dropped. Failures are logged at debug level with only the exception type name.
    /// </summary>
    private static void AnswerCustody(ZNetPeer peer, ZPackage pkg) {
      if (!On()) return;
      try {
        var net = ZNet.instance;
        if (net == null || !net.IsServer() || _closing || peer == null || peer.m_rpc == null || !peer.IsReady() || pkg == null || pkg.Size() > 1048576) return;
        double until;
        // Example: an answer at Now=100 stores 105. A request at 103 is ignored, and one at 105
        // passes because the test is strictly less than.
        if (CustodyAnswered.TryGetValue(peer.m_uid, out until) && Now < until) return;
        // Keys are copied with ToList before removal, because removing while enumerating the live
        // key collection would throw. This purge keeps departed peers from piling up in the map.
        foreach (var id in CustodyAnswered.Keys.Where(id => net.GetPeer(id) == null).ToList()) CustodyAnswered.Remove(id);
        CustodyAnswered[peer.m_uid] = Now + 5d;
        List<ChestCustodyQuestion> questions;
        if (!ChestCustodyRules.TryAsk(pkg.GetArray(), out questions)) return;
        var asker = PlayerIdOfPeer(peer.m_uid);
        // An asker with no known player id (0) gets no reply at all.
        if (asker == 0) return;
        var records = new List<ChestReply>();
        foreach (var question in questions) {
          List<ChestReply> chests;
          long owner;
          long enrolment;
          bool present;
          // Questions without evidence for their chest are left out rather than answered, and
          // Outcome may also yield null. When Answer returns null, no reply RPC is sent.
          if (Evidence(new ZDOID(question.ChestUser, question.ChestObject), out chests, out owner, out enrolment, out present)) {
            var record = ChestCustodyRules.Outcome(question, asker, chests, owner, enrolment, present, Now);
            if (record != null) records.Add(record);
          }
        }
        var answer = ChestCustodyRules.Answer(records);
        if (answer != null) peer.m_rpc.Invoke(CustodyReplyRpc, new ZPackage(answer));
      } catch (Exception e) {
        MwLog.Debug("chest custody answer not given: " + e.GetType().Name);
      }
    }

    /// <summary>
    /// Returns true only for a request from this process itself, which lets the caller run
    /// natively. Every other path returns false. A sender that lacks support, is unknown, claims
    /// another player id or fails authorization within 5 units receives the refusal RPC with false.
    /// </summary>
    private static bool Redirect(Container c, long uid, long playerID, int action, string refusal) {
      if (uid == ZNet.GetUID()) return true;
      var s = Sender(uid);
      if (!Supports(uid) || s == null || s.PlayerId != playerID || !Authorized(c, uid, s, false, 5f)) {
        c.m_nview.InvokeRPC(uid, refusal, new object[] { false });
        return false;
      }
      // Action 1 is paced per container, and the time is stored only when the action passes.
      // Example: last at 10.0, so 11.5 is dropped silently with no refusal and 12.0 goes through.
      if (action == 1) {
        float last;
        if (Paced.TryGetValue(c, out last) && Time.time - last < 2f) return false;
        Paced[c] = Time.time;
      }
      Session(c, uid, true);
      // The chest ZDO is pushed to the sender before ActionRpc is invoked, so the sender receives
      // the current chest data ahead of the action.
      ZDOMan.instance.ForceSendZDO(uid, c.m_nview.GetZDO().m_uid);
      c.m_nview.InvokeRPC(uid, ActionRpc, new object[] { action });
      Bypassed++;
      return false;
    }

    /// <summary>
    /// Proceeds only if the grant parses, the routed sender can be peeked and that sender matches
    /// the peer the package arrived from. Unknown ZDOs, chests already sequencing and prefabs
    /// without a Container are ignored.
    /// </summary>
    private static void NoteGrant(ZRoutedRpc routed, ZRpc rpc, ZPackage pkg) {
      try {
        long user;
        uint obj;
        long sender;
        int kind;
        if (!ChestGrantRules.TryGrant(pkg.m_reader, TakeAllGrant, out user, out obj) ||
            !CyriBex.Core.RoutedSender.TryPeek(pkg, out kind, out sender) ||
            !CyriBex.Core.RoutedSenderRules.ArrivedFrom(sender, CyriBex.Core.RoutedSender.ArrivalPeer(routed, rpc))) return;
        var zdoid = new ZDOID(user, obj);
        var z = ZDOMan.instance?.GetZDO(zdoid);
        if (z == null || Sequencing.Contains(zdoid) || ContainerPrefab(z.GetPrefab())?.Container == null) return;
        FenceGrant(zdoid);
      } catch (Exception e) {
        MwLog.Debug("chest grant not noted: " + e.GetType().Name);
      }
    }

    private static void FenceGrant(ZDOID chest) {
      // The log line is written only when RecordGrant reports true.
      if (NativeOnly.RecordGrant(chest)) {
        MwLog.Info("Chest " + chest + " stays native until the world session ends: native take-all was granted.");
      }
    }


    // A transfer involving a shared chest goes to its holder.
    private static bool Route(global::Inventory to, global::Inventory from, ItemDrop.ItemData item, int amount, Vector2i target) {
      // Returns whether the transfer was taken over. It returns false only when neither inventory
      // has a RemoteOf result. A transfer between two such inventories, or one refused by
      // MayRequest, is swallowed without any request.
      var a = RemoteOf(from); var b = RemoteOf(to);
      if (a == null && b == null) return false;
      if (a != null && b != null) return true;
      var p = Player.m_localPlayer;
      if (p == null || !MayRequest(a ?? b)) return true;
      // Only moves between the chest and the local player's own inventory become requests. Other
      // pairings are consumed with no effect.
      if (a != null) { if (to == p.GetInventory()) RequestTake(a, item, amount, target); }
      else if (from == p.GetInventory()) RequestPut(b, from, item, amount);
      return true;
    }

    // Every carried stack with a twin here goes across.
    private static int PlaceStacks(Container c, global::Inventory from) {
      var p = Player.m_localPlayer;
      int x = 0;
      // The items are snapshotted with ToList before the loop. Equipped items are skipped, and in
      // a banded inventory so are assigned items. x sums RequestPut's results, and the stacking
      // stat rises once per call, not once per stack.
      foreach (var it in from.GetAllItems().ToList()) {
        if (!InventoryActions.HasSimilar(c.m_inventory, it) || p.IsItemEquiped(it) || (IU.Banded(from) && IU.Assigned(it))) continue;
        x += RequestPut(c, from, it, it.m_stack);
      }
      if (x > 0) p.Message(MessageHud.MessageType.Center, "$msg_stackall " + x);
      else p.Message(MessageHud.MessageType.Center, "$msg_stackall_none");
      if (x > 0) Game.instance.IncrementPlayerStat(PlayerStatType.Stacking, 1f);
      return x;
    }

    public static void Release(Container c) {
      if (!On() || c == null) return;
      // Only a non-owner sends SessionRpc false to Server. The Seen entry is removed in either
      // case.
      if (c.m_nview != null && c.m_nview.IsValid() && !c.m_nview.IsOwner()) c.m_nview.InvokeRPC(Server, SessionRpc, new object[] { false });
      Seen.Remove(c);
    }

    internal static void ResizeData() {
      // Loads from a snapshot of the values. For inventories whose revision is unchanged, LoadData
      // only reapplies the size.
      foreach (var data in DataChests.Values.ToArray()) {
        if (data.Inventory != null) LoadData(data);
      }
    }

    // Only when the size changed and nobody has it open. A visible shrink would
    // drop the overflow out of a chest someone is looking at.
    private static bool ShrinkData(DataChest data) {
      return data.SizeEpoch != ChestSize.Epoch && data.Sessions.Count == 0;
    }

    private static bool DedicatedData {
      // All data-chest work depends on this being true: a dedicated server with all four
      // singletons present.
      get { return ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated() && ZDOMan.instance != null && ZNetScene.instance != null && ZoneSystem.instance != null; }
    }

    private static Container DataPrefab(ZDO zdo) {
      var info = ContainerPrefab(zdo.GetPrefab());
      // Returns null unless the prefab is known and supported, and the eligibility rules accept
      // its creator and its earlier sharing.
      if (info == null || !info.Supported || !ChestEligibilityRules.Instance(info.Eligible, zdo.GetLong(ZDOVars.s_creator, 0L), PreviouslyShared(zdo))) return null;
      return info.Container;
    }

    /// <summary>
    /// Throttled to once per second of Now unless forced. Only ZDOs with an eligible prefab and no
    /// instantiated object count as data chests, and each gets a DataChest if it lacks one.
    /// Enrollment is attempted only when enroll is set and a supporting peer is near. A loaded id
    /// that is not found this pass and has no pending handover is retired and removed from every
    /// per-chest map.
    /// </summary>
    private static void RefreshDataChests(bool enroll, bool force = false) {
      if (!DedicatedData || (!force && Now < _nextDataScan)) return;
      _nextDataScan = Now + 1d;
      var newZones = ZNet.instance.GetPeers().Where(p => p.IsReady()).Select(p => ZoneSystem.GetZone(p.GetRefPos())).ToList();
      var simulation = ZNet.instance.GetSyncedSimulationDistance();
      var objs = new List<ZDO>();
      var visited = new HashSet<ZoneSystem.SectorIndex>();
      _dataSectorCount = ChestDataRules.VisitSectors(newZones.Select(p => Tuple.Create<int, int>(p.x, p.y)), simulation.NearSimulationDistance,
        (px, py, x, y) => simulation.IsClassic || ZoneSystem.instance.ZonesWithinRadius(new Vector2s(px, py), new Vector2s(x, y), simulation.NearSimulationDistance, false),
        (x, y) => ZDOMan.instance.FindObjects(new Vector2s(x, y), objs, visited));
      var found = new HashSet<ZDOID>();
      foreach (var zdo in objs) {
        var prefab = DataPrefab(zdo);
        // A ZDO with a live scene instance is skipped here.
        if (prefab == null || ZNetScene.instance.FindInstance(zdo) != null) continue;
        found.Add(zdo.m_uid);
        DataLoaded[zdo.m_uid] = zdo;
        NativeOnly.Track(zdo, zdo.m_uid);
        DataChest d;
        if (!DataChests.TryGetValue(zdo.m_uid, out d)) DataChests[zdo.m_uid] = d = new DataChest { Zdo = zdo, Prefab = prefab };
        RetireOrphan(zdo);
        if (!enroll || !DataActive(zdo)) continue;
        try {
          if (DurableNativeHold(zdo)) RecoverNative(d);
          else EnrollData(d);
        } catch (Exception e) { MwLog.WarnOnce("chest-data:" + zdo.m_uid, "Chest data enrollment deferred: " + e.GetType().Name); }
      }
      // A chest whose handover has not gone through yet stays loaded.
      foreach (var transfer in NativeTransfers.Values.Where(t => !t.Transferred)) found.Add(transfer.Id);
      ChestDataRules.UnloadOutside(DataLoaded, found, (id, zdo) => { Retire(zdo); NativeTransfers.Remove(id); NativeHeld.Remove(id); NativeRests.Remove(id); NativeOnly.Unload(zdo); DataChests.Remove(id); DataAsks.Remove(id); NativeReturns.Remove(id); });
    }

    private static bool DataActive(ZDO zdo) {
      return ZNet.instance.GetPeers().Any(p => p.IsReady() && Supports(p.m_uid) && PeerInDataArea(zdo, p));
    }

    private static bool PeerInDataArea(ZDO zdo, ZNetPeer peer) {
      var simulation = ZNet.instance.GetSyncedSimulationDistance();
      // The near distance is capped at 5 sectors. For example, a near distance of 8 becomes 5, and
      // 3 stays 3.
      return InDataArea(ZoneSystem.GetZone(zdo.GetPosition()), ZoneSystem.GetZone(peer.GetRefPos()),
        Math.Min(5, simulation.NearSimulationDistance), simulation.IsClassic);
    }

    private static bool InDataArea(Vector2s sector, Vector2s peer, int near, bool classic) {
      // Square test first. Example: sector (3,7), peer (1,5) and near 2 give differences of 2 and
      // 2, which pass. Non-classic mode also needs ZonesWithinRadius.
      return Math.Abs(sector.x - peer.x) <= near && Math.Abs(sector.y - peer.y) <= near && (classic || ZoneSystem.instance.ZonesWithinRadius(peer, sector, near, false));
    }

    private static bool HeldData(DataChest data) {
      // ZDOMan must still hand back this same ZDO object, so a replaced ZDO is never served.
      // Uncertainty comes from the local set or the flag on the ZDO.
      return DedicatedData && !NativeFrozen(data.Zdo.m_uid) && ZDOMan.instance.GetZDO(data.Zdo.m_uid) == data.Zdo &&
        ChestAuthorityRules.MayServe(true, Sequenced(data.Zdo), Owns(data.Zdo), Uncertain.Contains(data.Zdo.m_uid) || data.Zdo.GetBool(UncertainHash));
    }

    private static bool SequencerData(DataChest data) {
      return HeldData(data) && DataActive(data.Zdo);
    }

    private static bool LoadData(DataChest data) {
      var zdo = data.Zdo;
      // Fast path: when the inventory is cached at the current revision, only the size is
      // reapplied, and shrinking happens only when ShrinkData allows it.
      if (data.Inventory != null && data.Revision == zdo.DataRevision) {
        bool shrink = ShrinkData(data); ChestSize.Apply(zdo, data.Prefab, data.Inventory, true, shrink); if (shrink) data.SizeEpoch = ChestSize.Epoch; data.Revision = zdo.DataRevision; return true;
      }
      byte[] slots, ledger;
      // The ledger part is split off and unused here. If TryLoad fails, the method returns false
      // and data is left untouched.
      ChestPublicationRules.Split(StoredItems(zdo), out slots, out ledger);
      global::Inventory inv;
      if (!ChestDataRules.TryLoad(slots, bytes => {
        var candidate = new global::Inventory(data.Prefab.m_name, null, data.Prefab.m_width, data.Prefab.m_height);
        ChestSize.Apply(zdo, data.Prefab, candidate, false, false);
        candidate.Load(new ZPackage(bytes));
        return candidate;
      }, candidate => {
        var package = new ZPackage();
        candidate.Save(package);
        return package.GetArray();
      }, out inv)) return false;
      // The height grows to fit the lowest item before sizing. Example: prefab height 4 with an
      // item at y=5 gives height 6.
      inv.SetHeight(Math.Max(data.Prefab.m_height, inv.GetAllItems().Select(i => i.m_gridPos.y + 1).DefaultIfEmpty(0).Max()));
      bool sized = ShrinkData(data); ChestSize.Apply(zdo, data.Prefab, inv, true, sized); if (sized) data.SizeEpoch = ChestSize.Epoch;
      data.Inventory = inv; data.Revision = zdo.DataRevision;
      return true;
    }


    /// <summary>
    /// The checks run in order. A pending transfer wins. An owned, handed-back, native-only chest
    /// is given back, and any other native-only chest is left alone. A sequencing chest is
    /// rechecked only when the rules report a change, and it is retired if it is not owned, not
    /// recovered or fails to load. A chest with another owner is asked for.
    /// </summary>
    private static void EnrollData(DataChest data, bool returned = false) {
      var zdo = data.Zdo;
      if (NativeTransfers.ContainsKey(zdo.m_uid)) return;
      if (Owns(zdo) && HandedBack(zdo) && NativeOnly.Contains(zdo.m_uid)) { GiveBack(zdo); return; }
      if (NativeOnly.Contains(zdo.m_uid)) return;
      if (Sequencing.Contains(zdo.m_uid)) {
        uint checkedRevision;
        if (ChestDataRules.Unchanged(Owns(zdo), Uncertain.Contains(zdo.m_uid), Checked.TryGetValue(zdo.m_uid, out checkedRevision), checkedRevision, zdo.DataRevision, data.Inventory != null, data.Revision, ShrinkData(data))) return;
        bool recovered;
        ReadLedger(zdo, out recovered);
        if (!Owns(zdo) || !recovered || !LoadData(data)) { Retire(zdo); return; }
        Checked[zdo.m_uid] = zdo.DataRevision;
        return;
      }
      if (zdo.HasOwner() && !Owns(zdo)) { AskData(zdo); return; }
      bool wasReturning = HandedBack(zdo);
      if (HandedBack(zdo)) {
        // A handed-back chest is re-enrolled only when the call says returned and CheckReturn is
        // Proven. Otherwise it is fixed as native-only, its pending ask and return are dropped,
        // and it is given back.
        if (!returned) { GiveBack(zdo); return; }
        var returnCheck = CheckReturn(zdo);
        if (returnCheck != ChestNativeRules.ReturnCheck.Proven) { NativeOnly.Add(zdo.m_uid); DataAsks.Remove(zdo.m_uid); NativeReturns.Remove(zdo.m_uid); MwLog.Warn("chest " + zdo.m_uid + " stays the game's own: " + ChestNativeRules.Reason(returnCheck)); GiveBack(zdo); return; }
      }
      DataAsks.Remove(zdo.m_uid);
      NativeReturns.Remove(zdo.m_uid);
      if (!LoadData(data)) return;
      // Earlier branches returned for a foreign owner, so the ZDO here is unowned or ours.
      if (!zdo.HasOwner()) zdo.SetOwner(Server);
      Retire(zdo);
      var recovery = zdo.GetByteArray(RecoveryHash);
      if (recovery != null && recovery.Length > 0) {
        KeepEvidence(zdo, recovery);
        // Writing an empty array makes the Length > 0 test skip the recovery bytes on later
        // enrollments.
        Own.Set(zdo, RecoveryHash, new byte[0]);
      }
      EnrollInventory(zdo, data.Inventory);
      data.Revision = zdo.DataRevision;
      if (wasReturning) {
        NativeRest rest;
        // The elapsed seconds are shown with two decimals in the invariant culture, and only when
        // a start time was recorded.
        var took = NativeRests.TryGetValue(zdo.m_uid, out rest) && rest.Began > 0 ? ", " + (Now - rest.Began).ToString("0.00", CultureInfo.InvariantCulture) + " s after the request that handed it back" : "";
        MwLog.Info("chest " + zdo.m_uid + " is shared again" + took);
      }
    }

    /// <summary>
    /// There is one Ask per chest, reset when the holder changes, and holders without support are
    /// never asked. Asks are spaced 2 s apart. When RoundOver reports the round done, the count
    /// resets, Rounds grows and nothing is sent until Rest(Rounds) has passed.
    /// </summary>
    private static void AskData(ZDO zdo) {
      var holder = zdo.GetOwner();
      if (!Supports(holder)) return;
      Ask a;
      if (!DataAsks.TryGetValue(zdo.m_uid, out a) || a.Owner != holder) DataAsks[zdo.m_uid] = a = new Ask { Owner = holder, Count = 0, Rounds = 0, Next = 0 };
      if (Now < a.Next) return;
      if (ChestAskRules.RoundOver(a.Count)) { a.Count = 0; a.Rounds++; a.Next = Now + ChestAskRules.Rest(a.Rounds); return; }
      a.Count++; a.Next = Now + 2d;
      if (HandedBack(zdo)) ExpectReturn(zdo, holder);
      else NativeReturns.Remove(zdo.m_uid);
      // OwnerRevision is sent cast to int.
      ZRoutedRpc.instance.InvokeRoutedRPC(holder, zdo.m_uid, EnrollRpc, (int)zdo.OwnerRevision);
    }

    private static void EnrollAnswered(ZRpc rpc) {
      if (DataAsks.Count == 0 || !DedicatedData || rpc == null) return;
      EnrollAnsweredBy(rpc);
    }

    private static void EnrollAnsweredBy(ZRpc rpc) {
      try {
        ZNetPeer peer = null;
        var peers = ZNet.instance.GetPeers();
        // The peer is found by matching its rpc. SeeReturns runs before the null check and gets 0
        // when no peer matched.
        for (int i = 0; i < peers.Count; i++) if (peers[i].m_rpc == rpc) { peer = peers[i]; break; }
        var avoid = SeeReturns(peer != null ? peer.m_uid : 0);
        bool compatible;
        if (peer == null || !peer.IsReady() || !CompatiblePeers(out compatible) || !compatible) return;
        bool supported = Supports(peer.m_uid);
        // Each pending ask is skipped if its ZDO was replaced, the rules don't count it as
        // answered, it now has a live instance, or no supporting peer is near. returned is true
        // only for ids in the set from SeeReturns.
        foreach (var pair in DataAsks.ToArray()) {
          DataChest data;
          if (!DataChests.TryGetValue(pair.Key, out data)) continue;
          if (ZDOMan.instance.GetZDO(pair.Key) != data.Zdo) continue;
          if (!ChestAskRules.Answered(pair.Value.Count, pair.Value.Rounds, pair.Value.Owner, peer.m_uid, supported, Owns(data.Zdo))) continue;
          if (ZNetScene.instance.FindInstance(data.Zdo) != null) continue;
          if (!DataActive(data.Zdo)) continue;
          RetireOrphan(data.Zdo);
          try {
            if (DurableNativeHold(data.Zdo)) RecoverNative(data);
            else EnrollData(data, avoid != null && avoid.Contains(pair.Key));
          } catch (Exception e) { MwLog.WarnOnce("chest-data:" + pair.Key, "Chest data enrollment deferred: " + e.GetType().Name); }
        }
      } catch (Exception e) { MwLog.Debug("chest handover not enrolled: " + e.GetType().Name); }
    }

    private static void SendData(DataChest data, long peer, string method, params object[] args) {
      ZRoutedRpc.instance.InvokeRoutedRPC(peer, data.Zdo.m_uid, method, args);
    }

    private static bool AuthorizedData(DataChest data, long sender, Who who, bool requireSession, float reach = 5f) {
      double expires;
      // With requireSession, the sender needs an unexpired session, and the expiry instant itself
      // still counts. Without it, the session test passes.
      bool owns = !requireSession || (data.Sessions.TryGetValue(sender, out expires) && Now <= expires);
      var privacy = data.Prefab.m_privacy;
      // Personal access holds for Public chests, or for Private chests whose creator is the
      // player. Any other privacy setting gives false.
      bool personal = who != null && (privacy == Container.PrivacySetting.Public || (privacy == Container.PrivacySetting.Private && data.Zdo.GetLong(ZDOVars.s_creator, 0L) == who.PlayerId));
      // A missing Who is passed as infinite distance, and the ward test runs only when Who exists.
      return Supports(sender) && ChestShareRules.Authorized(who != null, who != null && !who.Dead, who == null ? float.PositiveInfinity : Vector3.Distance(who.Position, data.Zdo.GetPosition()), personal,
        who != null && WardData(data, who.PlayerId), owns, reach);
    }

    private static bool WardData(DataChest data, long player) {
      // Prefabs that don't check guard stones always pass. When the ward table was just rebuilt,
      // Begin is called on this chest's ward cache before Check.
      if (!data.Prefab.m_checkGuardStone) return true;
      if (EnsureWardPrefabs()) data.Wards.Begin();
      return data.Wards.Check(player, () => ScanWards(data.Zdo.GetPosition(), player));
    }

    internal static bool WardAt(Vector3 at, long player) {
      try {
        // Player 0, missing singletons or any exception yields false.
        if (player == 0 || ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null) return false;
        EnsureWardPrefabs();
        return ScanWards(at, player);
      } catch (Exception e) {
        MwLog.Debug("ward check failed: " + e.GetType().Name);
        return false;
      }
    }

    private static void ClearWardPrefabs() {
      WardPrefabs.Clear();
      _wardScene = null;
      _wardRegistry = null;
      _wardPrefabCount = -1;
      // ContainerPrefabs is cleared together with the ward table, so both are rebuilt against the
      // same registry.
      ContainerPrefabs.Clear();
    }

    // The count catches names added after we looked and the map being swapped.
    private static bool EnsureWardPrefabs() {
      var scene = ZNetScene.instance;
      var registry = scene.m_namedPrefabs;
      // The cast forces a reference comparison with the stored registry. The method returns true
      // only after a rebuild.
      if (scene == _wardScene && (object)registry == _wardRegistry && registry.Count == _wardPrefabCount) return false;
      ClearWardPrefabs();
      foreach (var item in registry) {
        var ward = item.Value != null ? item.Value.GetComponent<PrivateArea>() : null;
        if (ward != null) WardPrefabs[item.Key] = ward;
      }
      _wardScene = scene;
      _wardRegistry = registry;
      _wardPrefabCount = registry.Count;
      return true;
    }

    // Bounded and decisive: anything odd refuses.
    private static bool ScanWards(Vector3 at, long player) {
      // span is the number of sectors covering the largest ward radius, plus one. Example: radius
      // 32 with zone size 64 gives ceil(0.5)+1 = 2, so 5×5 sectors are scanned. With no wards,
      // span is 1.
      int span = (int)Math.Ceiling(WardPrefabs.Values.Where(ward => ward != null).Select(ward => ward.m_radius).DefaultIfEmpty(0f).Max() / ZoneSystem.instance.m_zoneSize) + 1;
      if (span > 8 || span < 0) return false;
      var zone = ZoneSystem.GetZone(at);
      var found = new List<ZDO>();
      var visited = new HashSet<ZoneSystem.SectorIndex>();
      for (int x = zone.x - span; x <= zone.x + span; x++) for (int y = zone.y - span; y <= zone.y + span; y++) ZDOMan.instance.FindObjects(new Vector2s(x, y), found, visited);
      bool present = false;
      foreach (var z in found) {
        PrivateArea ward;
        // A ward counts only if it is enabled and the XZ distance is strictly less than its
        // radius.
        if (!WardPrefabs.TryGetValue(z.GetPrefab(), out ward) || ward == null || !z.GetBool(ZDOVars.s_enabled, false) || global::Utils.DistanceXZ(z.GetPosition(), at) >= ward.m_radius) continue;
        present = true;
        // The first ward that names the player as creator or permitted returns true at once, even
        // when other wards cover the spot. A permitted count outside 0..4096 refuses.
        if (z.GetLong(ZDOVars.s_creator, 0L) == player) return true;
        int permitted = z.GetInt(ZDOVars.s_permitted, 0);
        if (permitted < 0 || permitted > 4096) return false;
        for (int i = 0; i < permitted; i++) if (z.GetLong("pu_id" + i, 0L) == player) return true;
      }
      // Covered by wards that all failed to match means refusal, and no ward at all means allowed.
      return !present;
    }
  }
}

/*
 * Holds the receipt-recovery helpers, the shared static state and the guards for chest sharing.
 * SavedReceipts rebuilds delivery receipts from a chest's saved key/value lists. ConfirmReceipts
 * applies an authority's answer to those receipts, and QueryWorldReceipts asks the authority about
 * receipts it has not answered yet. Nearly all state lives in static collections keyed by
 * Container, ZDOID or peer id, and the methods of this partial class share them. AddGuardPatches
 * can refuse Inventory.AddItem while RefusesAdd holds, and records each Inventory.Load for
 * RecordRead. Own makes every chest ZDO write check ownership first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CyriBex.Inventory {
  public static partial class ChestShare {
    /// <summary>
    /// Rebuilds receipts from a saved chest's int, long and byte lists, any of which may be null. A
    /// nonzero uncertain flag yields no receipts at all. A missing user reads as 0, a missing
    /// object as 0 and missing items as null, and each of these still reaches
    /// ChestReceiptRules.Snapshot.
    /// </summary>
    private static IEnumerable<GraveCommitRules.Delivery> SavedReceipts(
        long world, IReadOnlyList<KeyValuePair<int, int>> ints,
        IReadOnlyList<KeyValuePair<int, long>> longs, IReadOnlyList<KeyValuePair<int, byte[]>> bytes) {
      // FirstOrDefault on a KeyValuePair list returns a default pair when the key is absent, so a
      // missing uncertain entry reads as 0 and does not block.
      if (ints != null && ints.FirstOrDefault(p => p.Key == UncertainHash).Value != 0)
        return Array.Empty<GraveCommitRules.Delivery>();
      var user = longs != null ? longs.FirstOrDefault(p => p.Key == IdentityUserHash).Value : 0L;
      // The object identity is stored as an int and reinterpreted as uint here, matching the uint
      // chest object used by the receipt rules.
      var obj = (uint)(ints != null
        ? ints.FirstOrDefault(p => p.Key == IdentityObjectHash).Value : 0);
      var loaded = bytes != null ? bytes.FirstOrDefault(p => p.Key == ZDOVars.s_items).Value : null;
      // The fence value picks the saved layout. When ReadsLedgerApart is false, receipts come from
      // the items plus the trailer that ContainerWorldProjection reads from the bytes. Otherwise
      // they come from the separate applied-ledger entry, and no trailer is passed.
      if (!ChestAuthorityRules.ReadsLedgerApart(ints != null
        ? ints.FirstOrDefault(p => p.Key == FenceHash).Value : 0))
        return ChestReceiptRules.Snapshot(world, user, obj, loaded, null,
          ContainerWorldProjection.SnapshotTrailer(bytes));
      return ChestReceiptRules.Snapshot(world, user, obj, loaded,
        bytes != null ? bytes.FirstOrDefault(p => p.Key == AppliedHash).Value : null, null);
    }
    /// <summary>
    /// Applies an authority's confirmation of receipt tokens for one owner and one chest source.
    /// Nothing happens unless the local player is ready to restore and GraveCommitRules.Accept
    /// approves this world and player.
    /// </summary>
    private static void ConfirmReceipts(long world, long owner,
        string source, string[] tokens) {
      var client = Player.m_localPlayer;
      if (!ReadyRestore(client) || !GraveCommitRules.Accept(ZNet.instance.GetWorldUID(),
        world, client.GetPlayerID(), owner, true)) return;
      // The Accept gate runs first, so a null token list still passes through it before returning.
      if (tokens == null) return;
      // Ordinal comparison with duplicates collapsed, so each token is tested once and byte for
      // byte.
      var answered = new HashSet<string>(tokens, StringComparer.Ordinal);
      // Only receipts of this world and owner whose recomputed source equals the answered source
      // and whose token was answered are settled. A token answered for another chest does not
      // match.
      foreach (var r in Receipts.Items.Where(r => r.WorldId == world && r.PlayerId == owner
        && ChestReceiptRules.Source(world, r.ChestUser, r.ChestObject, owner) == source
        && answered.Contains(ChestReceiptRules.Token(r.Id)))) {
        // Each matched receipt first owes an ack and waits for a save, and only then leaves the
        // reconciliation set.
        Acks.Owe(r.ChestUser, r.ChestObject, r.Id, world, owner);
        Acks.WaitForSave(world, owner, r.ChestUser, r.ChestObject, r.Id);
        ReconcileReceipts.Remove(ReceiptIdentity(r));
        // The condition is true both when no pending entry exists (null is not true) and when the
        // entry no longer needs reconciliation. The stored answer is kept only while a pending
        // transfer still needs it.
        if (Pending.Find(r.Id)?.State.NeedsReconciliation != true)
          ReconcileAnswers.Remove(ReceiptIdentity(r));
      }
      // Pending state is saved only when Confirm reports at least one confirmed receipt, so an
      // answer that matches nothing causes no save.
      if (Receipts.Confirm(world, owner, source, tokens) > 0) SavePending(client);
    }
    /// <summary>
    /// World-backed Store answers can die with the client that received them. Loading
    /// users/drops that still carry receipts ask their authority to resend unresolved ones.
    /// </summary>
    private static void QueryWorldReceipts(Player player) {
      // Runs only on a client whose restore has a head, and only once the throttle time has
      // passed. A server never asks itself.
      if (!ReadyRestore(player) || _restoreHead == null || ZNet.instance.IsServer()
        || Now < _nextReceiptQuery) return;
      // The next allowed pass is set before anything is sent. If a later step throws, this still
      // waits one unit of Now before retrying.
      _nextReceiptQuery = Now + 1d;
      var world = ZNet.instance.GetWorldUID();
      // Restored receipts and restored entries (converted by Transfer) are merged and grouped by
      // the source key built from world, chest user, chest object and player. Each chest therefore
      // gets one reconcile request.
      foreach (var chest in RestoredReceipts(world, player.GetPlayerID()).Concat(
        RestoredEntries(world, player.GetPlayerID()).Select(Transfer))
        .GroupBy(r => ChestReceiptRules.Source(world, r.ChestUser, r.ChestObject, r.PlayerId))) {
        // Keeps the first receipt per Id, so a receipt found in both lists is sent once. For
        // example, Ids 7, 7, 9 become 7, 9. The token and epoch arrays stay index-aligned.
        var loaded = chest.GroupBy(r => r.Id).Select(g => g.First()).ToArray();
        WorldSaveReceipts.ReconcileLoaded(player.GetPlayerID(), chest.Key,
          loaded.Select(r => ChestReceiptRules.Token(r.Id)).ToArray(),
          loaded.Select(ChestEscrowRules.Epoch).ToArray(),
          ChestReceiptBatches);
      }
      // Drop pickups are reconciled only when flagged in ReconcilePickups. Their tokens are built
      // from sender and put values and deduplicated, and they carry no epochs and a batch size of
      // 0.
      foreach (var drops in Pickups.Items.Where(r => r.WorldId == world && r.PlayerId == player.GetPlayerID()
          && ReconcilePickups.Contains(r.Id)).GroupBy(r => ChestReceiptRules.Source(world,
          r.ChestUser, r.ChestObject, r.PlayerId)))
        WorldSaveReceipts.ReconcileLoaded(player.GetPlayerID(), ChestDropRules.Question(drops.Key),
          drops.Select(r => ChestDropRules.Token(r.DropSender, r.DropPut)).Distinct().ToArray(),
          null, 0);
      // Last, any outstanding queries that the receipt ledger reports for this player are sent to
      // their owners.
      foreach (var chest in Receipts.Queries(world, player.GetPlayerID()))
        WorldSaveReceipts.Query(chest.Owner, chest.Source, chest.Tokens, ChestReceiptBatches);
    }
    /// <summary>
    /// The Load prefixes fill this before the original Load runs. The finalizers then pass each
    /// instance on to RecordRead.
    /// </summary>
    private static readonly List<global::Inventory> RecordLoads = new List<global::Inventory>();
    private static double _addTold = double.NegativeInfinity;
    private static readonly ChestCompensationRules.Shortfalls CompensationShortfalls = new ChestCompensationRules.Shortfalls();
    /// <summary>
    /// Most RPC names pass through ChestAuthRules.Name. OperationRpc and CapabilityRpc are fixed
    /// strings that carry their own suffix.
    /// </summary>
    public static readonly string ReqRpc = ChestAuthRules.Name("MW_ChestReq");
    public static readonly string RepRpc = ChestAuthRules.Name("MW_ChestRep");
    private static readonly string EnrollRpc = ChestAuthRules.Name("MW_ChestEnroll");
    private static readonly string ActionRpc = ChestAuthRules.Name("MW_ChestAction");
    private static readonly string OperationRpc = "MW_ChestOperation.6";
    private static readonly string CapabilityRpc = "MW_ChestCapability.6";
    private static readonly Dictionary<Container, Capability> CapableOwners =
      new Dictionary<Container, Capability>();
    private static readonly string SessionRpc = ChestAuthRules.Name("MW_ChestSession");
    private static readonly string GoneRpc = ChestAuthRules.Name("MW_ChestGone");
    private static readonly string AckRpc = ChestAuthRules.Name("MW_ChestAck");
    private static readonly string KeepRpc = ChestAuthRules.Name("MW_ChestKeep");
    private static readonly string QueryRpc = ChestAuthRules.Name("MW_ChestQuery");
    private static readonly string GoneSrvRpc = ChestAuthRules.Name("MW_ChestGoneSrv");
    private static readonly string AckSrvRpc = ChestAuthRules.Name("MW_ChestAckSrv");
    private static readonly string VouchRpc = ChestAuthRules.Name("MW_ChestVouch");
    private static readonly string CustodyRpc = ChestAuthRules.Name("MW_ChestCustody");
    private static readonly string CustodyReplyRpc = ChestAuthRules.Name("MW_ChestCustodyReply");
    private static readonly Dictionary<long, double> CustodyAnswered = new Dictionary<long, double>();
    /// <summary>
    /// Each of the 9 base names appears bare and with ".3" and ".4" appended, giving 27 entries.
    /// </summary>
    private static readonly string[] OldNames = new[] { "MW_ChestReq", "MW_ChestRep",
      "MW_ChestSession", "MW_ChestGone", "MW_ChestAck", "MW_ChestKeep", "MW_ChestQuery",
      "MW_ChestGoneSrv", "MW_ChestAckSrv" }
      .SelectMany(n => new[] { n, n + ".3", n + ".4" }).ToArray();
    /// <summary>
    /// Holds stable hashes of three stock container RPC names and of this class's RPC names. Every
    /// field used here must stay declared above it, because static initializers in one file run in
    /// textual order and a later field would still be null.
    /// </summary>
    private static readonly HashSet<int> Guarded = new HashSet<int>(new[]
      { "RPC_RequestOpen", "RPC_RequestTakeAll", "RPC_RequestStack",
        ReqRpc, RepRpc, SessionRpc, GoneRpc, AckRpc, KeepRpc,
        QueryRpc,
        GoneSrvRpc, AckSrvRpc, OperationRpc, CapabilityRpc, EnrollRpc,
        ActionRpc }
      .Select(n => n.GetStableHashCode()));
    /// <summary>
    /// Sequencing, Checked and many fields below key chest state by ZDOID. Entries follow a chest's
    /// network identity, not its Container object.
    /// </summary>
    private static readonly HashSet<ZDOID> Sequencing = new HashSet<ZDOID>();
    private static readonly Dictionary<ZDOID, uint> Checked =
      new Dictionary<ZDOID, uint>();
    /// <summary>
    /// An owner peer together with the time until which its capability stands.
    /// </summary>
    private sealed class Capability {
      public long Owner; public double Until;
    }
    /// <summary>
    /// Per-chest asking state: when to ask next, how many asks and rounds were made, whom to ask
    /// and whether the chest is open.
    /// </summary>
    private sealed class Ask {
      public double Next; public int Count; public int Rounds; public long Owner;
      public bool Open;
    }
    private static readonly Dictionary<Container, Ask> Asks = new Dictionary<Container, Ask>();
    private static readonly Dictionary<Container, double> Handing = new Dictionary<Container, double>();
    private static readonly string BootRpc = ChestAuthRules.Name("MW_ChestBoot");
    private static readonly ChestNativeLoads<object, ZDOID> NativeOnly =
      new ChestNativeLoads<object, ZDOID>();
    private static readonly Dictionary<ZDOID, ZDO> StoredChests = new Dictionary<ZDOID, ZDO>();
    private static readonly Dictionary<long, double> HelloDue = new Dictionary<long, double>();
    private static readonly HashSet<long> CapablePeers = new HashSet<long>();
    private static readonly HashSet<long> LoggedHellos = new HashSet<long>();
    private static readonly Dictionary<ZNetPeer, double> VouchedPeers =
      new Dictionary<ZNetPeer, double>();
    private static readonly Dictionary<Container, uint> Seen = new Dictionary<Container, uint>();
    private static readonly Dictionary<Container, ChestOwner> Owners =
      new Dictionary<Container, ChestOwner>();
    private static readonly Dictionary<Container, Dictionary<long, double>> Sessions =
      new Dictionary<Container, Dictionary<long, double>>();
    private static readonly ChestPending<PendingState> Pending = new ChestPending<PendingState>();
    private static readonly System.Random Ids = new System.Random();
    /// <summary>
    /// These ZDO keys come from GetStableHashCode, which gives the same hash on every peer, so the
    /// saved keys match across machines and sessions.
    /// </summary>
    private static readonly int AppliedHash = "mw_chest_applied".GetStableHashCode();
    private static readonly AckLedger Acks = new AckLedger();
    private static readonly HashSet<Container> Destroying = new HashSet<Container>();
    private static readonly int SequencedHash = "mw_chest_sequence".GetStableHashCode();
    private static readonly int EpochHash = "mw_chest_epoch".GetStableHashCode();
    private static readonly int FenceHash = "mw_chest_fence".GetStableHashCode();
    private static readonly int UncertainHash = "mw_chest_uncertain".GetStableHashCode();
    private static readonly int BootHash = "mw_chest_boot".GetStableHashCode();
    private static readonly int IdentityUserHash = "mw_chest_identity_user".GetStableHashCode();
    private static readonly int IdentityObjectHash = "mw_chest_identity_object".GetStableHashCode();
    private static readonly int LostEpochHash = "mw_chest_lost_epoch".GetStableHashCode();
    private static readonly int RecoveryHash = "mw_chest_recovery".GetStableHashCode();
    private static readonly HashSet<Container> Chests = new HashSet<Container>();
    private static readonly HashSet<Container> Fixed = new HashSet<Container>();
    private static readonly Dictionary<ZNetView, Container> Views = new Dictionary<ZNetView, Container>();
    private static readonly Dictionary<ZDOID, Container> Found = new Dictionary<ZDOID, Container>();
    private static readonly HashSet<ZDOID> Uncertain = new HashSet<ZDOID>();
    private static bool _compatibleLogged = true;
    private static readonly Dictionary<KeyValuePair<ZDOID, long>, QueryRetry> Queries =
      new Dictionary<KeyValuePair<ZDOID, long>, QueryRetry>();
    /// <summary>
    /// Receipts and Pickups below are separate ledgers. Chest deliveries and drop pickups are
    /// confirmed and queried apart.
    /// </summary>
    private static readonly ChestReceiptRules Receipts = new ChestReceiptRules();
    private static readonly List<SavedTransfer> Kept = new List<SavedTransfer>();
    private static readonly ChestRefusalLog RefusalLog = new ChestRefusalLog();
    private static readonly HashSet<long> GroundAsked = new HashSet<long>();
    private static readonly Dictionary<Container, uint> Unreadable = new Dictionary<Container, uint>();
    private static readonly Dictionary<Container, float> Paced = new Dictionary<Container, float>();
    private static readonly int TakeAllGrant = "RPC_TakeAllResponse".GetStableHashCode();
    private static readonly Dictionary<ZDOID, DataChest> DataChests = new Dictionary<ZDOID, DataChest>();
    private static readonly Dictionary<ZDOID, ZDO> DataLoaded = new Dictionary<ZDOID, ZDO>();
    private static readonly Dictionary<ZDOID, Ask> DataAsks = new Dictionary<ZDOID, Ask>();
    private static readonly Dictionary<int, PrivateArea> WardPrefabs = new Dictionary<int, PrivateArea>();
    private static int _wardPrefabCount = -1;
    private static readonly int DropSourceHash = "mw_chest_drop".GetStableHashCode();
    private static readonly ChestReceiptRules Pickups = new ChestReceiptRules();
    private static readonly HashSet<long> ReconcilePickups = new HashSet<long>();
    private static readonly string NativePrepareRpc = ChestAuthRules.Name("MW_ChestNativePrepare");
    private static readonly string NativeReadyRpc = ChestAuthRules.Name("MW_ChestNativeReady");
    private static readonly string NativeExecuteRpc = ChestAuthRules.Name("MW_ChestNativeExecute");
    private static readonly int NativeHash = "mw_chest_native_handback".GetStableHashCode();
    private static readonly int NativeRevisionHash = "mw_chest_native_revision".GetStableHashCode();
    private static readonly Dictionary<ZDOID, NativeTransfer> NativeTransfers =
      new Dictionary<ZDOID, NativeTransfer>();
    private static readonly HashSet<ZDOID> NativeHeld = new HashSet<ZDOID>();
    private static readonly Dictionary<ZDOID, NativeRest> NativeRests = new Dictionary<ZDOID, NativeRest>();
    private static readonly Dictionary<ZDOID, NativeReturn> NativeReturns = new Dictionary<ZDOID, NativeReturn>();
    private static readonly Dictionary<Container, ReturnAsk> ReturnAsks = new Dictionary<Container, ReturnAsk>();
    /// <summary>
    /// Positive infinity means that no reshare time has been set.
    /// </summary>
    private static double _reshareDue = double.PositiveInfinity;
    private static readonly Dictionary<ZDOID, NativeIncoming> NativeIncomingChests =
      new Dictionary<ZDOID, NativeIncoming>();
    private static readonly Dictionary<ZNetView, uint> NativeShown = new Dictionary<ZNetView, uint>();
    private static readonly ChestPrefabCache<ContainerPrefabInfo> ContainerPrefabs =
      new ChestPrefabCache<ContainerPrefabInfo>();
    private static readonly LoadedReceiptRules LoadedReceipts = new LoadedReceiptRules();
    /// <summary>
    /// Keyed by the ZDO reference itself, not its ZDOID.
    /// </summary>
    private static readonly Dictionary<ZDO, (ZDOID, long, long, long, ChestLedger)> LoadedChestLedgers =
      new Dictionary<ZDO, (ZDOID, long, long, long, ChestLedger)>();
    private static readonly ChestRestoreWatch RestoreWatch = new ChestRestoreWatch();
    private static readonly ChestReconciliationRules Reconciliation = new ChestReconciliationRules();
    private static readonly HashSet<string> ReconcileReceipts = new HashSet<string>(StringComparer.Ordinal);
    private static readonly ChestRollbackRules.Answers ReconcileAnswers = new ChestRollbackRules.Answers();

    // The direct add and take guard. On a client, a chest the server owns (sequenced or with the
    // native mark) or one being handed over is only a copy, so ChestAddGuardRules refuses direct
    // adds and takes; record reads and the safe insertion path are exempt. Each refusal toasts at
    // most every MessageGap seconds and is logged once.
    private static double _takeTold = double.NegativeInfinity;
    /// <summary>
    /// True when the inventory belongs to a tracked chest whose contents this game only
    /// mirrors.
    /// </summary>
    private static bool ViewOnly(global::Inventory inventory)
    {
      if (inventory == null || ZNet.instance == null) return false;
      Container chest = Chests.FirstOrDefault(c => c != null && c.m_inventory == inventory);
      if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid()) return false;
      ZDO zdo = chest.m_nview.GetZDO();
      return ChestAddGuardRules.ViewOnly(On(), ZNet.instance.IsServer(), Handing.ContainsKey(chest),
        zdo.GetOwner() == Server, Sequenced(zdo), zdo.GetLong(NativeHash) != 0);
    }
    private static bool RefusesAdd(global::Inventory inventory)
    {
      if (!ChestAddGuardRules.Refuses(ViewOnly(inventory), RecordLoads.Contains(inventory), InsertingSafely)) return false;
      Tell(ref _addTold, "chest-add-refused", true);
      return true;
    }
    private static bool RefusesTake(global::Inventory inventory)
    {
      if (!ChestAddGuardRules.Refuses(ViewOnly(inventory), false, InsertingSafely)) return false;
      Tell(ref _takeTold, "chest-take-refused", false);
      return true;
    }
    private static void Tell(ref double told, string key, bool add)
    {
      string caller = ChestAddGuardRules.Caller(new System.Diagnostics.StackTrace().GetFrames()?
        .Select(f => f.GetMethod()?.DeclaringType?.Assembly.GetName().Name).Where(n => n != null));
      MwLog.WarnOnce(key, add ? ChestAddGuardRules.Line(caller) : ChestAddGuardRules.TakeLine(caller));
      if (!ChestAddGuardRules.Due(Now, told)) return;
      told = Now;
      ChestPanel.Toast(add ? ChestAddGuardRules.Words() : ChestAddGuardRules.TakeWords());
    }
    /// <summary>
    /// The Load finalizers end the record read here, whether Load finished or threw.
    /// </summary>
    private static void RecordRead(global::Inventory inventory, bool recorded)
    {
      if (recorded) RecordLoads.Remove(inventory);
    }
    private static void ForgetAddGuard()
    {
      RecordLoads.Clear();
      _addTold = _takeTold = double.NegativeInfinity;
    }

    /// <summary>
    /// Four AddItem overloads share one guard. When RefusesAdd holds, the original is skipped and
    /// the add reports failure. Priority 950 is above Harmony's First level of 800, so this usually
    /// runs ahead of other prefixes.
    /// </summary>
    internal static class AddGuardPatches {
      [HarmonyPatch(typeof(global::Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
      [HarmonyPrefix, HarmonyPriority(950)]
      internal static bool AddPre(global::Inventory __instance, ref bool __result, bool __runOriginal = true) {
        // If an earlier prefix already skipped the original, this leaves the result that prefix
        // set untouched.
        if (!__runOriginal) return false;
        if (!RefusesAdd(__instance)) return true;
        // A refused add reports false, as a full inventory would.
        __result = false;
        return false;
      }
      [HarmonyPatch(typeof(global::Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
      [HarmonyPrefix, HarmonyPriority(950)]
      internal static bool AddAtPre(global::Inventory __instance, ref bool __result, bool __runOriginal = true) {
        if (!__runOriginal) return false;
        if (!RefusesAdd(__instance)) return true;
        __result = false;
        return false;
      }
      [HarmonyPatch(typeof(global::Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int),
        typeof(int), typeof(int), typeof(bool) })]
      [HarmonyPrefix, HarmonyPriority(950)]
      internal static bool AddCellPre(global::Inventory __instance, ref bool __result, bool __runOriginal = true) {
        if (!__runOriginal) return false;
        if (!RefusesAdd(__instance)) return true;
        __result = false;
        return false;
      }
      [HarmonyPatch(typeof(global::Inventory), "AddItem", new[] { typeof(string), typeof(int), typeof(int),
        typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
      [HarmonyPrefix, HarmonyPriority(950)]
      internal static bool AddNamedPre(global::Inventory __instance, ref ItemDrop.ItemData __result,
          bool __runOriginal = true) {
        if (!__runOriginal) return false;
        if (!RefusesAdd(__instance)) return true;
        // This overload returns the placed item, so a refusal is reported as null.
        __result = null;
        return false;
      }
      [HarmonyPatch(typeof(global::Inventory), "Load", new[] { typeof(ZPackage) })]
      [HarmonyPrefix, HarmonyPriority(950)]
      internal static void RecordPre(global::Inventory __instance, out bool __state) {
        // Recorded before the original Load runs, so RecordRead sees the instance even when Load
        // throws, because the finalizer still runs.
        RecordLoads.Add(__instance);
        __state = true;
      }
      [HarmonyPatch(typeof(global::Inventory), "Load", new[] { typeof(ZPackage) })]
      [HarmonyFinalizer]
      internal static void RecordDone(global::Inventory __instance, bool __state) {
        RecordRead(__instance, __state);
      }
      [HarmonyPatch(typeof(global::Inventory), "Load", new[] { typeof(ZPackage), typeof(bool) })]
      [HarmonyPrefix, HarmonyPriority(950)]
      internal static void RecordWithFlagPre(global::Inventory __instance, out bool __state) {
        RecordLoads.Add(__instance);
        __state = true;
      }
      [HarmonyPatch(typeof(global::Inventory), "Load", new[] { typeof(ZPackage), typeof(bool) })]
      [HarmonyFinalizer]
      internal static void RecordWithFlagDone(global::Inventory __instance, bool __state) {
        RecordRead(__instance, __state);
      }
    }

    /// <summary>
    /// Per-transfer state kept while a delivery is pending. Newtonsoft skips the members marked
    /// JsonIgnore when serializing, while flags such as Saved and NeedsReconciliation are written
    /// out.
    /// </summary>
    public sealed class PendingState {
      public Container Chest; public Vector2i Target; public byte[] Wire; public long PlayerId;
      public long WorldId;
      public long Generation; public ZDOID ChestId;
      public byte[] ItemWire; public string ItemKey;
      public bool TimeoutLogged; public long LastOwner; public bool FromGone;
      public bool GoneDelivery; public bool ServerIncomplete;
      public int RetryCount; public int Delivered;
      internal int? BagCountBefore;
      internal int Linked;
      internal System.Guid HoldGroup;
      [JsonIgnore] public System.Action<int> BulkSettled;
      /// <summary>
      /// ConfirmReceipts reads NeedsReconciliation to decide whether a stored reconciliation answer
      /// must be kept.
      /// </summary>
      public bool Saved; public bool NeedsReconciliation;
      public bool Unproven;
      public bool WaitToasted; public bool OrderedBagDelivery;
      [JsonIgnore] internal string WearSlot;
      public Func<ItemDrop.ItemData, int, int> Receiver;
      public Func<ItemDrop.ItemData, System.Action, int> PressReceiver;
      public System.Action<ItemDrop.ItemData, ItemDrop.ItemData, int, int> PaymentLanded;
      public System.Func<bool> ReturnPayment;
      public bool PressWaiting;
      [JsonIgnore] internal System.Action<IReadOnlyList<TrashPortion>> TrashSettled;
      [JsonIgnore] internal List<TrashPortion> TrashPortions;
      public bool DropSet; public Vector3 DropAt;
    }

    private static class Own {
      /// <summary>
      /// Every write below goes through here, so writing to a chest ZDO the local peer does not own
      /// throws instead of changing it.
      /// </summary>
      private static ZDO Held(ZDO zdo) {
        if (!Owns(zdo)) throw new InvalidOperationException("chest write without ownership");
        return zdo;
      }
      internal static void Set(ZDO zdo, int hash, long value) { Held(zdo).Set(hash, value); }
      internal static void Set(ZDO zdo, int hash, int value) { Held(zdo).Set(hash, value); }
      internal static void Set(ZDO zdo, int hash, bool value) { Held(zdo).Set(hash, value); }
      internal static void Set(ZDO zdo, int hash, float value) { Held(zdo).Set(hash, value); }
      internal static void Set(ZDO zdo, int hash, byte[] value) { Held(zdo).Set(hash, value); }
      internal static void Set(ZDO zdo, string name, string value) { Held(zdo).Set(name, value); }
      internal static void Set(ZDO zdo, string name, bool value) { Held(zdo).Set(name, value); }
      /// <summary>
      /// The items write runs with _rawWrite set. The previous value is restored in finally, so
      /// nested calls and exceptions leave the flag as it was.
      /// </summary>
      internal static void Items(ZDO zdo, byte[] bytes) {
        Held(zdo);
        bool old = _rawWrite;
        _rawWrite = true;
        try { zdo.Set(ZDOVars.s_items, bytes); }
        finally { _rawWrite = old; }
      }
    }
    private sealed class QueryRetry {
      public double Next; public int Attempts;
    }
    private sealed class Outgoing {
      public long Id; public ReqKind Kind; public int Amount; public bool Operation;
      public double RetryAt;
      public ChestShare.PendingState State;
    }
    /// <summary>
    /// Placement options for putting one item into an inventory. AmountAt applies them cell by
    /// cell.
    /// </summary>
    internal sealed class SafeInsertion {
      public global::Inventory Inventory; public ItemDrop.ItemData Item;
      public bool FillOnly, Player, SimilarOnly, FreeCellsOnly, Targeted, BagOnly, Payment;
      public int FirstRow;
      /// <summary>
      /// Restocking applies only to a player inventory in fill or targeted mode, and the target
      /// must be restockable. Row 0 skips the hold and coin tests; other rows need a held target
      /// and an item that is not a coin.
      /// </summary>
      internal bool RestockAt(ItemDrop.ItemData item, ItemDrop.ItemData target, int y) {
        return Player && (FillOnly || Targeted) && (y == 0 || Slots.Holds(target)) && (y == 0 || !Slots.IsCoin(item)) && Slots.Restockable(target);
      }
      /// <summary>
      /// Returns how many units of the amount can go into cell (x, y), where rows is the first row
      /// that is not ordinary storage. Every rejected cell gives 0.
      /// </summary>
      internal int AmountAt(ItemDrop.ItemData item, int amount, int x, int y, int rows) {
        if (x < 0 || x >= Inventory.GetWidth() || y < 0
          || BarHold.Blocked(Inventory, x, y)) return 0;
        if (Payment && LockedSlots.Holds(Inventory, new Vector2i(x, y))) return 0;
        var target = Inventory.GetItemAt(x, y);
        if (FreeCellsOnly && target != null) return 0;
        // A coin cell needs a player inventory outside bag mode, a row at or past rows, and
        // remaining coin room whose preserved cell is exactly (x, y).
        bool coin = Player && !BagOnly && y >= rows
          && Slots.CoinRoom(Inventory, item, out var preserve) > 0
          && preserve.x == x && preserve.y == y;
        bool restock = RestockAt(item, target, y);
        bool storage = y >= rows && !coin && !restock && Player && Targeted
          && Slots.ChestStorageCell(Inventory, item, x, y);
        // Cells at or past rows are refused unless they count as coin, restock or storage cells.
        // Row 0 of a player inventory is also refused unless one of these holds: restock,
        // FreeCellsOnly, Targeted, BagOnly, or payment with FirstRow 0. For example, a player with
        // FillOnly and Targeted both false gets 0 at y = 0, since restock then fails.
        if ((y >= rows && !coin && !restock && !storage)
          || (y == 0 && Player && !restock && !FreeCellsOnly && !Targeted
          && !BagOnly && (!Payment || FirstRow > 0))) return 0;
        // An occupied cell counts as immovable when its item cannot be moved, unless it is a coin
        // or restock cell or a payment starting at row 0.
        bool immovable = target != null && !coin && !restock
          && (!Payment || FirstRow > 0) && !InventoryActions.Movable(target, Player);
        // ChestOperationRules.PutAmount sets the final count from the amount, the current stack,
        // the cell's coin maximum, occupancy, compatibility, immovability and fill-only mode.
        return ChestOperationRules.PutAmount(amount,
          target != null ? target.m_stack : 0,
          Slots.CoinMaximum(Inventory, item, x, y), target != null,
          target != null && (coin || InventoryActions.Compatible(item, target)),
          immovable, FillOnly);
      }
    }
  }
}

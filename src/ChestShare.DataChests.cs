/*
 * Serves shared chests from server-side data on a dedicated server, and on clients tags chest
 * drops and records their pick-ups so refunds can be offset against them. Chests either get
 * enrolled as server-held data, with the current remote owner asked first for a handover, or are
 * handed back to the game's own Container handling. HandleData intercepts routed calls aimed at
 * server-held chests that have no scene instance, and answers them only after privacy, distance,
 * ward and session checks. State is shared through static tables keyed by chest id: DataChests,
 * DataAsks, NativeTransfers, NativeOnly, Checked and others. On clients, PickingUp must run before
 * PickedUp, since it takes a reservation that PickedUp releases.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using Newtonsoft.Json;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static partial class ChestShare
    {
        /// <summary>
        /// Decides whether a chest is loaded, rechecked, requested from its owner or handed back to
        /// the game. `returned` is true only when the owner's answer listed this chest as returned.
        /// </summary>
        private static void EnrollData(ChestShare.DataChest data, bool returned = false)
        {
            ZDO zdo = data.Zdo;
            // A native transfer in progress controls this chest, so enrolling now would compete
            // with it.
            if (NativeTransfers.ContainsKey(zdo.m_uid)) return;
            // A handed-back chest pinned to native handling that this server owns is given back
            // again rather than enrolled.
            if (Owns(zdo) && HandedBack(zdo) && NativeOnly.Contains(zdo.m_uid))
            {
                GiveBack(zdo);
                return;
            }

            if (NativeOnly.Contains(zdo.m_uid)) return;
            bool handedBack;
            byte[] recovery;
            uint checkedRevision;
            bool shared, ledgerValid;
            // The chest is already sequenced, so it is only rechecked. Checked holds the last
            // verified DataRevision, and Unchanged returns early when nothing relevant moved. Lost
            // ownership, an invalid ledger or a failed load retires the chest.
            if (Sequencing.Contains(zdo.m_uid))
            {
                shared = Checked.TryGetValue(zdo.m_uid, out checkedRevision);
                if (ChestDataRules.Unchanged(Owns(zdo), Uncertain.Contains(zdo.m_uid), shared, checkedRevision, zdo.DataRevision, data.Inventory != null, data.Revision, ShrinkData(data))) return;
                ReadLedger(zdo, out ledgerValid);
                if (!Owns(zdo) || !ledgerValid || !LoadData(data))
                {
                    Retire(zdo, "EnrollData");
                    return;
                }
                // Stores the revision just verified, so later calls return early while it stays
                // the same.
                Checked[zdo.m_uid] = zdo.DataRevision;
                return;
            }
            // Another peer owns the chest, so its ZDO data may be stale until that owner hands it
            // over.
            if (zdo.HasOwner() && !Owns(zdo))
            {
                AskData(zdo);
                return;
            }
            // Kept for the log at the end, after the ZDO has been rewritten.
            handedBack = HandedBack(zdo);
            if (handedBack)
            {
                // A handed-back chest without a confirmed return from its owner goes straight back
                // to the game.
                if (!returned)
                {
                    GiveBack(zdo);
                    return;
                }
                // A failed return check pins the chest to native handling and drops any pending
                // ask and expected return, so later calls stop at the NativeOnly check.
                ChestNativeRules.ReturnCheck check = CheckReturn(zdo);
                if (check != ChestNativeRules.ReturnCheck.Accept)
                {
                    NativeOnly.Add(zdo.m_uid); DataAsks.Remove(zdo.m_uid); NativeReturns.Remove(zdo.m_uid);
                    MwLog.Warn("chest " + zdo.m_uid + " stays the game's own: " + ChestNativeRules.Reason(check));
                    GiveBack(zdo);
                    return;
                }
            }
            // Pending asks are cleared before loading so AskData stops asking about a chest that
            // is being taken.
            DataAsks.Remove(zdo.m_uid);
            NativeReturns.Remove(zdo.m_uid);
            // A failed load leaves ownership untouched, so nothing is claimed.
            if (!LoadData(data)) return;
            // The earlier owner check means a chest that has an owner at this point is already
            // owned by this server.
            if (!zdo.HasOwner()) zdo.SetOwner(Server);
            Retire(zdo, "EnrollData");
            // Recovery bytes are kept as evidence and then emptied. DurableNativeHold passes this
            // same field to ChestNativeRules.Held, so emptying it can end a durable hold.
            recovery = zdo.GetByteArray(RecoveryHash, null);
            if (recovery != null && recovery.Length > 0)
            {
                KeepEvidence(zdo, recovery);
                Own.Set(zdo, RecoveryHash, new byte[0]);
            }
            EnrollInventory(zdo, data.Inventory);
            // Taken after EnrollInventory, so the next sequenced pass compares against the
            // enrolled state.
            data.Revision = zdo.DataRevision;
            if (handedBack)
            {
                ChestShare.NativeRest rest;
                // Example: if the rest began at 100.0 and Now is 102.5, the suffix reads ", 2.50 s
                // after…". With no rest entry, or Began at 0, the suffix is empty.
                string held = NativeRests.TryGetValue(zdo.m_uid, out rest) && rest.Began > 0d ? ", " + (Now - rest.Began).ToString("0.00", CultureInfo.InvariantCulture) + " s after the request that handed it back" : "";
                MwLog.Info("chest " + zdo.m_uid + " is shared again" + held);
            }
        }
        /// <summary>
        /// Throttled handover request. Within a round, asks are spaced 2 s apart. Once
        /// RoundOver(Count) is true, that call sends nothing: it resets Count, increments Rounds
        /// and waits Rest(Rounds). Suppose RoundOver were true at 3: asks go out at t, t+2 and t+4,
        /// and the call at t+6 only starts round 1.
        /// </summary>
        private static void AskData(ZDO zdo)
        {
            var owner = zdo.GetOwner();
            // An owner that Supports rejects is never asked, so the chest stays unenrolled while
            // that owner holds it.
            if (!Supports(owner)) return;
            ChestShare.Ask ask;
            // A change of owner starts a fresh Ask, discarding the old owner's counts and backoff.
            if (!DataAsks.TryGetValue(zdo.m_uid, out ask) || ask.Owner != owner) DataAsks[zdo.m_uid] = ask = new ChestShare.Ask { Owner = owner };
            if (Now < ask.Next) return;
            if (ChestAskRules.RoundOver(ask.Count))
            {
                ask.Count = 0;
                ask.Rounds++;
                ask.Next = Now + ChestAskRules.Rest(ask.Rounds);
                return;
            }
            ask.Count++;
            ask.Next = Now + 2;
            // A return is expected only for a chest that is already handed back. Otherwise a stale
            // expectation is cleared.
            if (HandedBack(zdo)) ExpectReturn(zdo, owner);
            else NativeReturns.Remove(zdo.m_uid);
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, EnrollRpc, (int)zdo.OwnerRevision);
        }
        /// <summary>
        /// Returns cheaply before any peer scan when nothing is pending or this is not a dedicated
        /// data server.
        /// </summary>
        private static void EnrollAnswered(ZRpc rpc)
        {
            if (DataAsks.Count == 0 || !DedicatedData || rpc == null) return;
            EnrollAnsweredBy(rpc);
        }
        /// <summary>
        /// Finds the answering peer by its ZRpc and then re-examines every pending ask.
        /// </summary>
        private static void EnrollAnsweredBy(ZRpc rpc)
        {
            try
            {
                ZNetPeer peer = null;
                var peers = ZNet.instance.GetPeers();
                for (int p = 0; p < peers.Count; p++) if (peers[p].m_rpc == rpc) { peer = peers[p]; break; }
                // Runs before the readiness checks, with peer id 0 when no peer matched. The
                // result lists the chests that peer returned.
                var returned = SeeReturns(peer == null ? 0L : peer.m_uid);
                bool compatibility;
                // Both the CompatiblePeers result and its out value must be true.
                if (peer == null || !peer.IsReady() || !CompatiblePeers(out compatibility) || !compatibility) return;
                var recognized = Supports(peer.m_uid);
                // Iterates a snapshot, because EnrollData removes entries from DataAsks.
                foreach (var entry in DataAsks.ToArray())
                {
                    ChestShare.DataChest data;
                    // Skips chests whose record is gone or whose ZDO was replaced, answers that
                    // ChestAskRules.Answered does not accept, chests with a live scene instance,
                    // and chests that are not DataActive.
                    if (!DataChests.TryGetValue(entry.Key, out data) || ZDOMan.instance.GetZDO(entry.Key) != data.Zdo || !ChestAskRules.Answered(entry.Value.Count, entry.Value.Rounds, entry.Value.Owner, peer.m_uid, recognized, Owns(data.Zdo)) || ZNetScene.instance.FindInstance(data.Zdo) != null || !DataActive(data.Zdo)) continue;
                    RetireOrphan(data.Zdo);
                    try
                    {
                        // A chest under a durable native hold is recovered rather than enrolled.
                        if (DurableNativeHold(data.Zdo)) RecoverNative(data);
                        else EnrollData(data, returned != null && returned.Contains(entry.Key));
                    }
                    catch (Exception failure)
                    {
                        // A failure is contained to one chest and logged once per chest id, and
                        // the loop goes on.
                        MwLog.WarnOnce("chest-data:" + entry.Key, "Chest data enrollment deferred: " + failure.GetType().Name);
                    }
                }
            }
            catch (Exception error)
            {
                MwLog.Debug("chest handover not enrolled: " + error.GetType().Name);
            }
        }
        private static void SendData(ChestShare.DataChest data, long peer, string method, params object[] args)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, data.Zdo.m_uid, method, args);
        }
        /// <summary>
        /// Combines all access checks. With requireSession, the sender needs an unexpired session:
        /// one expiring at 103 is still valid at Now = 103. An unknown player gets infinite
        /// distance, so range checks fail for them. ChestShareRules.Authorized makes the final
        /// call, and Supports(sender) must also hold.
        /// </summary>
        private static bool AuthorizedData(ChestShare.DataChest data, long sender, ChestShare.Who who, bool requireSession, float reach = 5f)
        {
            double expires;
            bool session = !requireSession || data.Sessions.TryGetValue(sender, out expires) && Now <= expires;
            var privacy = data.Prefab.m_privacy;
            // Public chests trust any player, and Private chests trust only their creator. Every
            // other privacy setting trusts no one.
            bool trusted = who != null && (privacy == Container.PrivacySetting.Public || privacy == Container.PrivacySetting.Private && data.Zdo.GetLong(ZDOVars.s_creator, 0L) == who.PlayerId);
            return Supports(sender) && ChestShareRules.Authorized(who != null, who != null && !who.Dead, who == null ? float.PositiveInfinity : Vector3.Distance(who.Position, data.Zdo.GetPosition()), trusted, who != null && WardData(data, who.PlayerId), session, reach);
        }
        /// <summary>
        /// Prefabs that skip guard-stone checks always pass. When the ward prefab table is rebuilt,
        /// the per-chest ward cache is begun again. Check receives the scan as a delegate, so the
        /// scan runs only when Check calls it.
        /// </summary>
        private static bool WardData(ChestShare.DataChest data, long player)
        {
            if (!data.Prefab.m_checkGuardStone) return true;
            if (EnsureWardPrefabs())
                data.Wards.Begin();
            return data.Wards.Check(player, delegate
            {
                return ScanWards(data.Zdo.GetPosition(), player);
            });
        }
        /// <summary>
        /// Entry point for callers outside the data path. A zero player, a missing game system or
        /// any exception yields false.
        /// </summary>
        internal static bool WardAt(Vector3 at, long player)
        {
            try
            {
                if (player == 0 || ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null) return false;
                EnsureWardPrefabs();
                return ScanWards(at, player);
            }
            catch (Exception e)
            {
                MwLog.Debug("ward check failed: " + e.GetType().Name);
                return false;
            }
        }
        /// <summary>
        /// Sets the cache keys to values that cannot match, so the next EnsureWardPrefabs rebuilds.
        /// The container prefab cache is cleared along with them.
        /// </summary>
        private static void ClearWardPrefabs()
        {
            WardPrefabs.Clear();
            _wardScene = null; _wardRegistry = null; _wardPrefabCount = -1;
            ContainerPrefabs.Clear();
        }
        /// <summary>
        /// Returns true only when the table was rebuilt. The cache key is the scene instance, the
        /// registry dictionary instance and its count. Swapping entries while keeping the same
        /// count does not trigger a rebuild.
        /// </summary>
        private static bool EnsureWardPrefabs()
        {
            ZNetScene scene = ZNetScene.instance;
            Dictionary<int, GameObject> registry = scene.m_namedPrefabs;
            if (scene == _wardScene && registry == _wardRegistry && registry.Count == _wardPrefabCount) return false;
            ClearWardPrefabs();
            foreach (KeyValuePair<int, GameObject> item in registry)
            {
                PrivateArea ward = item.Value != null ? item.Value.GetComponent<PrivateArea>() : null;
                if (ward != null) WardPrefabs[item.Key] = ward;
            }
            _wardScene = scene; _wardRegistry = registry; _wardPrefabCount = registry.Count; return true;
        }
        /// <summary>
        /// Scans zones around the point. Example: a largest ward radius of 32 with zone size 64
        /// gives ceil(0.5)+1 = 2, so 5×5 zones are scanned. No ward prefabs gives 3×3. A reach
        /// above 8, or negative, denies outright.
        /// </summary>
        private static bool ScanWards(Vector3 at, long player)
        {
            int scan = (int)Math.Ceiling(WardPrefabs.Values.Where(delegate(PrivateArea candidate) { return candidate != null; }).Select(delegate(PrivateArea candidate) { return candidate.m_radius; }).DefaultIfEmpty(0f).Max() / ZoneSystem.instance.m_zoneSize) + 1;
            if (scan > 8 || scan < 0) return false;
            Vector2s center = ZoneSystem.GetZone(at);
            List<ZDO> found = new List<ZDO>();
            HashSet<ZoneSystem.SectorIndex> extra = new HashSet<ZoneSystem.SectorIndex>();
            bool ward = false;
            for (int x = center.x - scan; x <= center.x + scan; x++)
            {
                // Every zone adds to the same result list and extra-sector set.
                for (int y = center.y - scan; y <= center.y + scan; y++) ZDOMan.instance.FindObjects(new Vector2s(x, y), found, extra);
            }
            foreach (ZDO candidate in found)
            {
                PrivateArea prefab;
                // Only enabled wards whose XZ distance to the point is strictly less than their
                // radius count as covering it.
                if (!WardPrefabs.TryGetValue(candidate.GetPrefab(), out prefab) || prefab == null || !candidate.GetBool(ZDOVars.s_enabled, false) || Utils.DistanceXZ(candidate.GetPosition(), at) >= prefab.m_radius) continue;
                ward = true;
                // One covering ward that grants access is enough. The creator, or any player
                // listed under the permitted keys, is granted.
                if (candidate.GetLong(ZDOVars.s_creator, 0L) == player) return true;
                int count = candidate.GetInt(ZDOVars.s_permitted, 0);
                // A permitted count outside 0 to 4096 denies immediately, even if a later ward
                // would grant.
                if (count < 0 || count > 4096) return false;
                for (int index = 0; index < count; index++) if (candidate.GetLong("pu_id" + index, 0L) == player) return true;
            }
            // True when no ward covers the point. False when wards cover it but none granted
            // access.
            return !ward;
        }
        /// <summary>
        /// Returning true lets the game handle the packet, and false consumes it. Chests with a
        /// scene instance, unknown chests and non-dedicated servers pass through. While a native
        /// transfer's close is unconfirmed, every packet is dropped.
        /// </summary>
        private static bool HandleData(ZRoutedRpc.RoutedRPCData packet)
        {
            if (!DedicatedData || packet.m_targetZDO.IsNone()) return true;
            ChestShare.DataChest data;
            if (!DataChests.TryGetValue(packet.m_targetZDO, out data) || ZNetScene.instance.FindInstance(data.Zdo) != null) return true;
            data.Wards.Begin();
            if (!SequencerData(data) && !NativeTransfers.ContainsKey(data.Zdo.m_uid)) return true;
            long sender = packet.m_senderPeerID;
            int method = packet.m_methodHash;
            ZPackage values = packet.m_parameters;
            ChestShare.NativeTransfer exchange;
            if (NativeTransfers.TryGetValue(data.Zdo.m_uid, out exchange) && !exchange.Close.Confirmed) return false;
            try
            {
                // Parameter packages that are missing or larger than 1 MiB are rejected before
                // anything is read.
                if (values == null || values.Size() > 1048576) return false;
                if (method == StringExtensionMethods.GetStableHashCode(ReqRpc) || method == StringExtensionMethods.GetStableHashCode(OperationRpc))
                {
                    ChestRequest request;
                    // Version 0 requests must arrive via ReqRpc and versioned ones via
                    // OperationRpc. Example: version 2 via ReqRpc gives true != false, so the
                    // request is dropped.
                    if (!ChestShareRules.TryRequest(values.ReadPackage().GetArray(), out request, false) || request.OperationVersion != 0 != (method == StringExtensionMethods.GetStableHashCode(OperationRpc))) return false;
                    ServeStored(null, data.Zdo, data, sender, request);
                }
                else if (method == StringExtensionMethods.GetStableHashCode(SessionRpc))
                {
                    if (!SequencerData(data)) return false;
                    // false closes the sender's session. true opens a session that lasts 3 s and
                    // needs no prior session, checked at a reach of 106.
                    if (!values.ReadBool()) { data.Sessions.Remove(sender); return false; }
                    if (AuthorizedData(data, sender, Sender(sender), false, 106f)) { data.Sessions[sender] = Now + 3; SendData(data, sender, CapabilityRpc, 6); }
                }
                else if (method == StringExtensionMethods.GetStableHashCode(AckRpc))
                {
                    if (!SequencerData(data)) return false;
                    // The ack carries the chest identity as a long and a uint, plus encoded
                    // operations. The owner state is reset from the ledger before pruning, and
                    // applied data is written only when something was pruned.
                    ZPackage ack = values.ReadPackage();
                    ZDOID acked = new ZDOID(ack.ReadLong(), ack.ReadUInt());
                    List<long> operations;
                    ChestShare.Who who = Sender(sender);
                    bool via;
                    ChestLedger ledger = ReadLedger(data.Zdo, out via);
                    if (acked != Identity(data.Zdo) || who == null || !via || !ChestAckRules.TryDecode(ack.ReadByteArray(), out operations)) return false;
                    data.Owner.Reset(ledger, Now);
                    if (data.Owner.Prune(who.PlayerId, operations, Now) > 0) WriteApplied(data.Zdo, data.Owner);
                }
                else if (method == StringExtensionMethods.GetStableHashCode("RPC_RequestOpen") || method == StringExtensionMethods.GetStableHashCode("RPC_RequestTakeAll") || method == StringExtensionMethods.GetStableHashCode("RPC_RequestStack"))
                {
                    ChestShare.NativeTransfer held;
                    if (NativeTransfers.TryGetValue(data.Zdo.m_uid, out held))
                    {
                        if (held.Transferred)
                        {
                            BeginNative(data, packet);
                        }
                        else
                        {
                            string name = method == StringExtensionMethods.GetStableHashCode("RPC_RequestOpen") ? "RPC_OpenResponse" : (method == StringExtensionMethods.GetStableHashCode("RPC_RequestTakeAll") ? "RPC_TakeAllResponse" : "RPC_StackResponse");
                            SendData(data, sender, name, false);
                        }
                        return false;
                    }
                    ChestShare.Who served = Sender(sender);
                    // The player id in the packet must be the sender's own. Open uses
                    // ChestRegistry.ServerRange, while take-all and stack use 5.
                    long player = values.ReadLong();
                    bool open = method == StringExtensionMethods.GetStableHashCode("RPC_RequestOpen");
                    string response = open ? "RPC_OpenResponse" : (method == StringExtensionMethods.GetStableHashCode("RPC_RequestTakeAll") ? "RPC_TakeAllResponse" : "RPC_StackResponse");
                    float range = open ? ChestRegistry.ServerRange : 5f;
                    if (served == null || served.PlayerId != player || !AuthorizedData(data, sender, served, false, range)) { SendData(data, sender, response, false); return false; }
                    // On approval, a session opens, the chest ZDO is pushed to the sender, and
                    // capability is sent. Take-all and stack are answered false and then followed
                    // by ActionRpc with 1 or 2. Bypassed counts these served requests.
                    data.Sessions[sender] = Now + 3; ZDOMan.instance.ForceSendZDO(sender, data.Zdo.m_uid); SendData(data, sender, CapabilityRpc, 6);
                    if (open) { SendData(data, sender, response, true); }
                    else { SendData(data, sender, response, false); SendData(data, sender, ActionRpc, response == "RPC_TakeAllResponse" ? 1 : 2); }
                    Bypassed++;
                }
                else
                {
                    BeginNative(data, packet);
                }
            }
            catch (Exception e)
            {
                MwLog.Debug("chest data packet ignored: " + e.GetType().Name);
            }
            // Every path that reaches here consumes the packet, including after an exception.
            return false;
        }
        /// <summary>
        /// Reloads pick-up records kept as JSON in the player's custom data. Restorable keeps those
        /// for this player that Pickups does not already hold, and each one is retained and marked
        /// for reconciliation. If records are unreadable or the JSON fails, the raw text is kept
        /// once under the unread key and never overwritten.
        /// </summary>
        private static void RestorePickups(Player p)
        {
            string raw;
            if (p == null || !p.m_customData.TryGetValue(PickupKey, out raw)) return;
            try
            {
                bool unreadable;
                foreach (SavedTransfer receipt in ChestDropRules.Restorable(JsonConvert.DeserializeObject<List<SavedTransfer>>(raw), p.GetPlayerID(), delegate(SavedTransfer candidate) { return Pickups.Contains(candidate.WorldId, candidate.PlayerId, candidate.ChestUser, candidate.ChestObject, candidate.Id); }, out unreadable))
                {
                    Pickups.Retain(receipt);
                    ReconcilePickups.Add(receipt.Id);
                }
                if (unreadable && !p.m_customData.ContainsKey("miteren.cyribex.inventory.chest_pickups.unread")) p.m_customData["miteren.cyribex.inventory.chest_pickups.unread"] = raw;
            }
            catch (JsonException)
            {
                if (!p.m_customData.ContainsKey("miteren.cyribex.inventory.chest_pickups.unread")) p.m_customData["miteren.cyribex.inventory.chest_pickups.unread"] = raw;

                MwLog.Debug("chest pick-up records could not be restored");
            }
        }
        /// <summary>
        /// Builds the tag placed on drops from a destroyed chest. It applies only on the owner side
        /// and without a destroyed-loot prefab, and null means no tag. When the applied ledger
        /// gives a reference, the player and receipt are included.
        /// </summary>
        private static string DropSource(Container c)
        {
            try
            {
                if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner() || c.m_destroyedLootPrefab != null) return null;
                ZDO zdo = c.m_nview.GetZDO(); ZDOID chest = Identity(zdo); if (chest.IsNone()) return null;
                bool valid;
                var applied = ReadApplied(zdo, out valid);
                if (!ChestDropRules.Marks(valid, applied)) return null;
                long player, receipt;
                return ChestDropRules.Reference(valid, applied, out player, out receipt) ? ChestDropRules.Source(chest.UserID, chest.ID, player, receipt) : ChestDropRules.Source(chest.UserID, chest.ID);
            }
            catch (Exception error) { MwLog.Debug("chest drops not marked: " + error.GetType().Name); return null; }
        }
        /// <summary>
        /// Reads the source from _dropSource. Only drops this peer owns get tagged.
        /// </summary>
        private static void MarkDrop(ItemDrop drop)
        {
            string source = _dropSource; if (source == null || drop == null) return;
            try { ZNetView view = drop.GetComponent<ZNetView>(); if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set(DropSourceHash, source); }
            catch (Exception e) { MwLog.Debug("chest drop not marked: " + e.GetType().Name); }
        }
        /// <summary>
        /// True lets the pick-up go ahead, and false blocks it. Unmarked drops, server-side calls,
        /// non-local pickers and an active server inventory module are let through untouched. Once
        /// a drop is known to be marked, every failure blocks, exceptions included.
        /// </summary>
        private static bool PickingUp(Humanoid picker, GameObject go, out ChestShare.PickedDrop picked)
        {
            picked = null;
            Player expected = Player.m_localPlayer; if (expected == null || picker != expected || go == null || ZNet.instance == null || ZNet.instance.IsServer()) return true;
            bool marked = false;
            try
            {
                ZNetView view = go.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) return true;
                string source = view.GetZDO().GetString(DropSourceHash, "");
                if (string.IsNullOrEmpty(source)) return true;
                if (ModuleSetParity.ServerModule("inventory") == ModulePresence.On) return true;
                marked = true;
                long chestUser, receipt, chestPlayer;
                uint chestObject;
                if (!ChestDropRules.TrySource(source, out chestUser, out chestObject, out receipt, out chestPlayer)) return false;
                if (!ReadyRestore(expected)) return false;
                long playerId = expected.GetPlayerID();
                // Open reservations count toward the record limit, so overlapping pick-ups cannot
                // all pass it.
                if (!ChestDropRules.MayRecord(Pickups.CountFor(playerId) + _pickupReservations)) return false;
                ItemDrop item = go.GetComponent<ItemDrop>(); if (item == null) return false;
                item.Load();
                ItemDrop.ItemData data = item.m_itemData; if (data == null || data.m_stack <= 0) return false;
                // The item must survive a pack and unpack with the same key and stack, so a record
                // never holds data that cannot be restored.
                byte[] packed = Pack(data); ItemDrop.ItemData copy = Unpack(packed);
                if (copy == null || !ChestOperationRules.RoundTrips(Key(data), data.m_stack, Key(copy), copy.m_stack)) return false;
                // Two 32-bit ids form one 64-bit id, with the low half cast to uint to stop sign
                // extension. Example: 1 and -1 give 0x1FFFFFFFF rather than -1.
                SavedTransfer record = ChestDropRules.PickUp(((long)Ids.Next() << 32) | (uint)Ids.Next(), playerId, ZNet.instance.GetWorldUID(), chestUser, chestObject, receipt, chestPlayer, Key(copy), packed, data.m_stack, RestoreGeneration);
                if (record == null) return false;
                picked = new ChestShare.PickedDrop { Player = expected, Item = data, Record = record, Before = Units(expected.GetInventory(), data) };
                _pickupReservations++;
                return true;
            }
            catch (Exception error) { MwLog.Debug("chest drop pick-up deferred: " + error.GetType().Name); return !marked; }
        }
        /// <summary>
        /// Counts only the real inventory gain, capped at the record amount. Example: a record of
        /// 10 with units going from 4 to 11 keeps 7, reduced by 3. The finally block releases the
        /// reservation PickingUp took, and null input skips it.
        /// </summary>
        private static void PickedUp(ChestShare.PickedDrop picked)
        {
            if (picked == null) return;
            try
            {
                global::Inventory inventory = picked.Player.GetInventory(); SavedTransfer record = picked.Record;
                int amount = Math.Min(record.Amount, Units(inventory, picked.Item) - picked.Before); if (amount <= 0) return;
                if (amount < record.Amount) record = ChestDropRules.Less(record, record.Amount - amount);
                Pickups.Retain(record);
                // Single-stack items still in the inventory get a take identity tying them to this
                // record.
                if (picked.Item.m_shared.m_maxStackSize <= 1 && inventory.ContainsItem(picked.Item)) picked.Item.m_customData[TakeIdentityKey] = TakeIdentity(record.WorldId, record.ChestUser, record.ChestObject, record.PlayerId, record.Id);
                SavePending(picked.Player);
                return;
            }
            catch (Exception error) { MwLog.Warn("chest drop pick-up not counted: " + error.GetType().Name); return; }
            finally { _pickupReservations--; }
        }
        /// <summary>
        /// Applied kind-1 receipts with no compensation yet are offset against matching pending
        /// pick-ups before paying. All other receipts go straight to Compensate. Example: amount 10
        /// with PutBack 3 offsets 7 units. If Compensate fails, Collected, the receipt and the
        /// counted pick-ups are restored.
        /// </summary>
        private static bool CompensateOffset(Player player, SavedTransfer receipt, ReceiptState state)
        {
            if (state != ReceiptState.Applied || receipt.Kind != 1 || receipt.Compensation != 0) return Compensate(player, receipt, state, null);
            int before = receipt.Collected;
            List<SavedTransfer> counted = new List<SavedTransfer>(), matched = new List<SavedTransfer>(); string source = ChestReceiptRules.Source(receipt.WorldId, receipt.ChestUser, receipt.ChestObject, receipt.PlayerId);
            try
            {
                ItemDrop.ItemData sent = Unpack(receipt.Item); ChestRequest request; ChestReply reply;
                if (sent != null && ChestShareRules.TryRequest(receipt.Wire, out request, true) && ChestShareRules.TryReply(receipt.Outcome, out reply))
                {
                    counted = Pickups.Items.Where(delegate(SavedTransfer r) { return r.WorldId == receipt.WorldId && r.PlayerId == receipt.PlayerId && r.ChestUser == receipt.ChestUser && r.ChestObject == receipt.ChestObject && ReconcilePickups.Contains(r.Id) && SameItem(r, sent, request); }).ToList();
                    List<SavedTransfer> kept;
                    ChestDropRules.Offset(receipt, receipt.Amount - ChestSettle.PutBack(receipt.Amount, reply), counted, out kept, out matched);
                    foreach (SavedTransfer record in kept) Pickups.Retain(record);
                    foreach (SavedTransfer record in matched) Pickups.Confirm(record.WorldId, record.PlayerId, source, new[] { ChestReceiptRules.Token(record.Id) });
                }
            }
            catch (Exception error) { MwLog.Debug("chest pick-ups not set against a refund: " + error.GetType().Name); }
            if (Compensate(player, receipt, state, null))
            {
                // Matched pick-ups leave reconciliation only once compensation has succeeded.
                foreach (SavedTransfer record in matched) ReconcilePickups.Remove(record.Id);
                return true;
            }
            receipt.Collected = before; Receipts.Retain(receipt);
            foreach (SavedTransfer record in counted) Pickups.Retain(record);
            return false;
        }
        /// <summary>
        /// A record whose reply cannot be decoded, or whose data cannot be unpacked, never matches.
        /// </summary>
        private static bool SameItem(SavedTransfer record, ItemDrop.ItemData item, ChestRequest request)
        {
            ChestReply reply;
            if (!ChestShareRules.TryReply(record.Outcome, out reply)) return false;
            ItemDrop.ItemData replied = Unpack(reply.Data as byte[]);
            return replied != null && CompensationEquivalent(replied, item, request);
        }
        /// <summary>
        /// Cached per prefab hash and reset on the same scene, registry and count key as the ward
        /// cache. Returns null when no scene exists.
        /// </summary>
        private static ChestShare.ContainerPrefabInfo ContainerPrefab(int hash)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;
            ContainerPrefabs.Reset(scene, scene.m_namedPrefabs, scene.m_namedPrefabs.Count);
            return ContainerPrefabs.Get(hash, ReadContainerPrefab);
        }
        private static ChestShare.ContainerPrefabInfo ReadContainerPrefab(int hash)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            Container container = prefab != null ? prefab.GetComponent<Container>() : null;
            if (container == null) return null;
            Piece piece = container.GetComponent<Piece>();
            // Wagons, root-override containers and tombstones are unsupported, as are pieces
            // without WearNTear.
            bool supported = container.m_wagon == null && container.m_rootObjectOverride == null && container.GetComponent<TombStone>() == null && (piece == null || container.GetComponent<WearNTear>() != null);
            bool stocked = container.m_defaultItems != null && container.m_defaultItems.m_drops != null && container.m_defaultItems.m_drops.Count > 0;
            return new ChestShare.ContainerPrefabInfo { Container = container, Supported = supported, Eligible = ChestEligibilityRules.Prefab(supported, piece != null, stocked) };
        }
        /// <summary>
        /// Any lasting trace of earlier sharing counts: an identity, the sequenced flag, fence
        /// value 1, or a durable hold.
        /// </summary>
        private static bool PreviouslyShared(ZDO zdo)
        {
            return !Identity(zdo).IsNone() || zdo.GetBool(SequencedHash, false) || zdo.GetInt(FenceHash, 0) == 1 || DurableNativeHold(zdo);
        }
        private static bool CanEnroll(ZDO zdo)
        {
            ChestShare.ContainerPrefabInfo prefab = ContainerPrefab(zdo.GetPrefab());
            return prefab != null && prefab.Supported && ChestEligibilityRules.Instance(prefab.Eligible, zdo.GetLong(ZDOVars.s_creator, 0L), PreviouslyShared(zdo));
        }
        /// <summary>
        /// Checks the in-memory hold first. Without ZDOMan, a null ZDO makes the durable check
        /// false.
        /// </summary>
        private static bool NativeFrozen(ZDOID id)
        {
            return NativeHeld.Contains(id) || DurableNativeHold(ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id));
        }
        /// <summary>
        /// Durable holds exist only on a dedicated server.
        /// </summary>
        private static bool DurableNativeHold(ZDO zdo)
        {
            return ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated() && zdo != null && ChestNativeRules.Held(zdo.GetBool(UncertainHash, false), zdo.GetByteArray(RecoveryHash, null));
        }
        /// <summary>
        /// Handed back means not sequenced, a nonzero native marker and fence value 2.
        /// </summary>
        private static bool HandedBack(ZDO zdo)
        {
            return zdo != null && !zdo.GetBool(SequencedHash, false) && zdo.GetLong(NativeHash, 0L) != 0 && zdo.GetInt(FenceHash, 0) == 2;
        }
        /// <summary>
        /// Expects the container's view to have a ZDO.
        /// </summary>
        private static bool NativeWaiting(Container c)
        {
            return c.m_nview.GetZDO().GetLong(NativeHash, 0L) != 0 && c.m_nview.GetZDO().GetOwner() == Server;
        }
    }
}

/*
 * Harmony patches that route the game's chest, inventory, network and save paths through the share
 * authority. Most patches first check On() and leave the native behaviour untouched when it is
 * false; the lifecycle and cleanup patches run regardless. On reads, a chest's stored item image
 * is filtered through ChestPublicationRules before native code sees it, and on writes the mod's
 * ledger is joined back in. On the server, routed RPCs are checked against their arrival
 * connection, and open, take-all and stack requests for ledger-bound chests are redirected. On
 * clients, moves into and out of remote chest views become requests, and using, equipping, eating
 * or dropping items held in those views is refused. DataChest holds per-chest server state, and
 * DataPatches clears the ward prefab cache whenever the scene or object database is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    // Server-owned durable shares. A native ZDO image holds the grid; the mod's bounded ledger carries application operations.
    public static partial class ChestShare
    {
        private static partial class Patches
        {
            /// <summary>
            /// Rewrites the items byte array on every read so native readers see the published
            /// view. That view is computed from the stored bytes and the fence value kept on the
            /// same ZDO, which defaults to 0.
            /// </summary>
            [HarmonyPatch(typeof(ZDO), "GetByteArray", new Type[] { typeof(int), typeof(byte[]) })]
            [HarmonyPostfix]
            private static void ItemsReadPost(ZDO __instance, int hash, ref byte[] __result)
            {
                if (!On()) return;
                // _rawRead lets the mod read the stored image itself, with its ledger included.
                // Other hashes and null results pass through unchanged.
                if (_rawRead || hash != ZDOVars.s_items || __result == null) return;
                __result = ChestPublicationRules.Shown(__result, __instance.GetInt(FenceHash, 0));
            }

            /// <summary>
            /// Covers the out-parameter overload by passing the out value by ref into the same
            /// logic, so both overloads return the same filtered bytes.
            /// </summary>
            [HarmonyPatch(typeof(ZDO), "GetByteArray", new Type[] { typeof(int), typeof(byte[]) }, new ArgumentType[] { ArgumentType.Normal, ArgumentType.Out })]
            [HarmonyPostfix]
            private static void ItemsReadOutPost(ZDO __instance, int hash, ref byte[] value)
            {
                if (!On()) return;
                ItemsReadPost(__instance, hash, ref value);
            }

            /// <summary>
            /// Runs last among prefixes. If an earlier prefix has already skipped the original, it
            /// returns false so the write stays skipped.
            /// </summary>
            [HarmonyPatch(typeof(ZDO), "Set", new Type[] { typeof(int), typeof(byte[]) })]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            private static bool ItemsWritePre(ZDO __instance, int hash, ref byte[] bytes, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                // The durable hold is checked before On(), so a held ZDO rejects native item
                // writes even while the feature is off. _rawWrite is the mod's own way past the
                // hold.
                if (!_rawWrite && hash == ZDOVars.s_items && DurableNativeHold(__instance)) return false;
                if (!On()) return true;
                // Only sequenced ZDOs carry a ledger. Other hashes, raw writes and unsequenced
                // chests are written natively.
                if (_rawWrite || hash != ZDOVars.s_items || !Sequencing.Contains(__instance.m_uid)) return true;
                bool readable;
                ChestLedger ledger = ReadLedger(__instance, out readable);
                // Reads _publishing once so the identity check and the later Attempt call see the
                // same store.
                Store active = _publishing;
                bool publishing = active != null && ReferenceEquals(active.Zdo, __instance);
                // If the ledger can't be read or the chest is marked uncertain, an active
                // publication to this ZDO is aborted with an exception. Any other writer retires
                // the chest and writes its bytes as given.
                if (!readable || Uncertain.Contains(__instance.m_uid)) {
                    if (publishing) throw new ChestPublicationUncertain();
                    Retire(__instance);
                    return true;
                }
                // A publication attempt builds its own bytes with its ledger. A foreign write gets
                // the current ledger (applied, spent, stamp) joined back in, so a native grid
                // write does not drop the ledger.
                if (publishing) bytes = active.Attempt.Writing(bytes, active.Ledger);
                else bytes = ChestPublicationRules.Join(bytes, ChestLedgerRules.Write(ledger.Applied, ledger.Spent, ledger.Stamp));
                return true;
            }

            /// <summary>
            /// Filters native AddItem only while _safeInsertion names this exact inventory and
            /// item; every other call runs natively. Returning false skips the insertion at that
            /// cell.
            /// </summary>
            [HarmonyPatch(typeof(global::Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            private static bool SafeInsertionPre(global::Inventory __instance, ItemDrop.ItemData item, int amount, int x, int y, bool __runOriginal = true) {
                if (!__runOriginal) return false;
                SafeInsertion ring = _safeInsertion;
                if (ring == null || !ReferenceEquals(ring.Inventory, __instance) || !ReferenceEquals(ring.Item, item)) return true;
                Vector2i coin;
                // The coin exception holds only when the coin slot has room and is exactly the
                // requested cell.
                bool allowedCoin = ring.Player && Slots.CoinRoom(__instance, item, out coin) > 0 && coin.x == x && coin.y == y;
                ItemDrop.ItemData target = __instance.GetItemAt(x, y);
                bool allowedRestock = ring.Player && ring.FillOnly && Slots.Restockable(target);
                // For a player inventory the lowest row is 1, unless the cell is a restock target.
                // For example, Player=true and FillOnly=false puts y=0 out of range. Rows at or
                // past PlaceRows are refused unless the cell is the coin or restock cell.
                if (x < 0 || x < 0 || y < (!ring.Player || allowedRestock ? 0 : 1) || x >= __instance.GetWidth() ||
                    (y >= InventoryActions.PlaceRows(__instance) && !allowedCoin && !allowedRestock)) return false;
                if (ring.SimilarOnly && !InventoryActions.HasSimilar(__instance, item)) return false;
                // Accepts only when PutAmount yields a positive amount. The coin cell counts as
                // compatible, and an occupant that cannot be moved blocks the cell unless it is
                // the coin or restock cell.
                return ChestOperationRules.PutAmount(amount, target == null ? 0 : target.m_stack, Slots.CoinMaximum(__instance, item, x, y), target != null,
                    target != null && (allowedCoin || InventoryActions.Compatible(item, target)), target != null && !allowedCoin && !allowedRestock && !InventoryActions.Movable(target, ring.Player), ring.FillOnly) > 0;
            }

            /// <summary>
            /// Runs first, so authentication happens before other mods or the native handler see
            /// the packet.
            /// </summary>
            [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool RoutedPre(ZRoutedRpc __instance, ZRpc rpc, ZPackage pkg, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                // Consume a native grant in the same order as the native handler: replay or disconnect cannot fence later application writes.
                if (__instance.m_server && pkg != null) NoteGrant(__instance, rpc, pkg);
                if (!On()) return true;
                if (!__instance.m_server || pkg == null) return true;
                if (!AuthenticateNative(__instance, rpc, pkg)) return false;
                // Native packets that pass authentication are recorded before the chest-specific
                // check.
                NoteNativeUse(pkg);
                int type; long claimed;
                // TryPeek fails for packets whose type is not in Guarded; those go to native
                // handling unchecked here.
                if (!RoutedSender.TryPeek(pkg, Guarded, out type, out claimed)) return true;
                // A guarded packet is kept only when its claimed sender matches the peer it
                // arrived on; otherwise it is dropped before the native handler runs.
                if (ChestAuthRules.Authentic(true, claimed, RoutedSender.ArrivalPeer(__instance, rpc))) return true;
                MwLog.Debug("chest packet dropped: sender does not match its connection");
                return false;

            }

            /// <summary>
            /// Not gated by On(). Clients bind the vouch and the server binds the hello. Any
            /// exception is logged by type name only, so connection setup continues.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
            [HarmonyPostfix]
            private static void NewConnectionPost(ZNet __instance, ZNetPeer peer) {
                try {
                    if (!__instance.IsServer()) BindVouch(peer);
                    else BindHello(peer);
                } catch (Exception error) { MwLog.Debug("chest vouch bind failed: " + error.GetType().Name); }
            }

            [HarmonyPatch(typeof(ZNet), "Shutdown")]
            [HarmonyPrefix]
            private static void ShutdownPre() {
                if (!On()) return;
                // _closing is set before On() is called again.
                _closing = true;
                On();
            }

            /// <summary>
            /// Resets every session-scoped static whether or not the feature is on, so the next
            /// connection starts with no pending entries, vouches, custody or loaded views.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), "OnDestroy")]
            [HarmonyPostfix]
            private static void NetGonePost() { _vouched = 0; _operationsVouched = 0; _session = 0; _live = false; _closing = false; _custodyAsked = false; _custodyDue = 0.0; _closed = null; _closedDirty = false;
                Pending.Clear(); _loadedPlayer = null; Forget(); NativeOnly.Clear();
                DataLoaded.Clear(); NativeShown.Clear();
                StackMergeDiagnostics.Clear();
            }

            [HarmonyPatch(typeof(Player), "Load", new Type[] { typeof(ZPackage) })]
            [HarmonyPostfix]
            private static void PlayerLoadPost(Player __instance)
            {
                if (!On()) return;
                // Pending escrow is restored only for the local player's load.
                try { if (__instance == Player.m_localPlayer) RestorePending(__instance); }
                catch (Exception error) { MwLog.Debug("chest escrow restore failed: " + error.GetType().Name); }
            }

            [HarmonyPatch(typeof(Player), "Save", new Type[] { typeof(ZPackage) })]
            [HarmonyPrefix]
            private static void PlayerSavePre(Player __instance)
            {
                if (!On()) return;
                try {
                    if (__instance != Player.m_localPlayer) return;
                    // Saves pending escrow first, then marks this player's entries as saved and
                    // stages acknowledgements. Staged acknowledgements are released only by
                    // ProfileSavedPost.
                    SavePending(__instance);
                    foreach (ChestPending<PendingState>.Entry entry in Pending.Entries)
                        if (entry.State.PlayerId == __instance.GetPlayerID()) entry.State.Saved = true;
                    Acks.Stage(__instance.GetPlayerID());
                }
                catch (Exception error) { MwLog.Debug("chest escrow save failed: " + error.GetType().Name); }
            }

            [HarmonyPatch(typeof(PlayerProfile), "Save")]
            [HarmonyPostfix]
            private static void ProfileSavedPost(PlayerProfile __instance, bool __result)
            {
                if (!On()) return;
                try {
                    // Acts only on a successful save of the current game profile.
                    if (!__result || Game.instance == null || !ReferenceEquals(__instance, Game.instance.GetPlayerProfile())) return;
                    ZPackage saved = __instance.LoadPlayerDataFromDisk();
                    // Reloads the file from disk and confirms it holds the in-memory player data
                    // before releasing acknowledgements. If that can't be confirmed, they stay
                    // held.
                    if (saved != null && ChestAckRules.SavedHolds(saved.GetArray(), __instance.m_playerData)) Acks.Written(__instance.GetPlayerID());
                    else MwLog.Debug("chest acknowledgements held: saved character file not confirmed");
                } catch (Exception error) { MwLog.Debug("chest ack release failed: " + error.GetType().Name); }
            }

            [HarmonyPatch(typeof(Container), "OnDestroyed")]
            [HarmonyPrefix]
            private static void DestroyedPre(Container __instance) {
                if (!On()) return;
                // Announces the chest's removal and records the drop source, which MarkDrop may
                // use for items spilled during destruction. The finalizer below clears it.
                AnnounceGone(__instance);
                _dropSource = DropSource(__instance);
            }

            /// <summary>
            /// A finalizer runs even if OnDestroyed throws, so _dropSource never outlives one
            /// destruction.
            /// </summary>
            [HarmonyPatch(typeof(Container), "OnDestroyed")]
            [HarmonyFinalizer]
            private static void DestroyedEnd() { _dropSource = null; }

            [HarmonyPatch(typeof(ItemDrop), "DropItem")]
            [HarmonyPostfix]
            private static void DropItemPost(ItemDrop __result) {
                if (!On()) return;
                // Not skipped when no container is being destroyed. MarkDrop receives every
                // dropped item.
                MarkDrop(__result);
            }

            [HarmonyPatch(typeof(Humanoid), "Pickup")]
            [HarmonyPrefix]
            private static bool PickupPre(Humanoid __instance, GameObject go, out PickedDrop __state, bool __runOriginal = true) {
                // The out state must be assigned before any return, including the skipped-original
                // path.
                __state = null;
                if (!__runOriginal) return false;
                return PickingUp(__instance, go, out __state);
            }

            /// <summary>
            /// The finalizer hands the state to PickedUp whether Pickup ran, was skipped or threw.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), "Pickup")]
            [HarmonyFinalizer]
            private static void PickupEnd(PickedDrop __state) { PickedUp(__state); }

            [HarmonyPatch(typeof(Container), "Awake")]
            [HarmonyPostfix]
            private static void AwakePost(Container __instance) { if (On()) Track(__instance); }

            [HarmonyPatch(typeof(ZNetView), "OnDestroy")]
            [HarmonyPrefix]
            private static void ViewGonePre(ZNetView __instance)
            {
                if (!On()) return;
                Container container;
                // Only views registered by Track are handled. The container is removed from every
                // tracking collection before the ZDO is touched.
                if (!Views.TryGetValue(__instance, out container)) return;
                Views.Remove(__instance);
                Chests.Remove(container);
                Fixed.Remove(container);
                Asks.Remove(container);
                Handing.Remove(container);
                ZDO zdo = __instance.GetZDO();
                // Only the server retires the ZDO. Clients just drop their local tracking.
                if (zdo == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                Retire(zdo);
            }

            /// <summary>
            /// NativeOnly is unloaded after the view is gone, even when the feature is off.
            /// </summary>
            [HarmonyPatch(typeof(ZNetView), "OnDestroy")]
            [HarmonyPostfix]
            private static void ViewGonePost(ZNetView __instance) { NativeOnly.Unload(__instance); }

            /// <summary>
            /// Resetting a view's ZDO is cleaned up the same way as destroying the view.
            /// </summary>
            [HarmonyPatch(typeof(ZNetView), "ResetZDO")]
            [HarmonyPrefix]
            private static void ViewResetPre(ZNetView __instance) { if (On()) ViewGonePre(__instance); }

            [HarmonyPatch(typeof(ZNetView), "ResetZDO")]
            [HarmonyPostfix]
            private static void ViewResetPost(ZNetView __instance) { NativeOnly.Unload(__instance); }

            // Only roots with a bound ledger enter the authority. Legacy chests keep the native path.
            [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
            [HarmonyPrefix]
            private static bool OpenPre(Container __instance, long uid, long playerID, bool __runOriginal = true) {
                if (!__runOriginal) return false;
                // Chests that are not sequencers go to the native open handler.
                if (!On() || !Sequencer(__instance)) return true;
                Who who = Sender(uid);
                // Refuses unless the peer is supported, its sender resolves, its player id matches
                // the request, and Authorized passes. A refusal is answered with a false open
                // response.
                if (!Supports(uid) || who == null || who.PlayerId != playerID || !Authorized(__instance, uid, who, false, 5f)) {
                    __instance.m_nview.InvokeRPC(uid, "RPC_OpenResponse", false);
                    return false;
                }
                // On acceptance the session is registered and the ZDO is force-sent before the
                // true response, so the client holds the current grid when it opens. The native
                // handler never runs for these chests.
                Session(__instance, uid, true);
                ZDOMan.instance.ForceSendZDO(uid, __instance.m_nview.GetZDO().m_uid);
                __instance.m_nview.InvokeRPC(uid, "RPC_OpenResponse", true);
                Bypassed++;
                return false;
            }

            [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
            [HarmonyPrefix]
            private static bool TakeAllRequestPre(Container __instance, long uid, long playerID, bool __runOriginal = true) {
                if (!__runOriginal) return false;
                if (!On() || !Sequencer(__instance)) return true;
                // Sequenced take-all requests are redirected with code 1 and answered through
                // RPC_TakeAllResponse.
                return Redirect(__instance, uid, playerID, 1, "RPC_TakeAllResponse");
            }

            [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
            [HarmonyPostfix]
            private static void TakeAllRequestPost(Container __instance) {
                // Not gated by On(). When the native take-all grant was made here for an
                // unsequenced chest, the grant is fenced.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || !ChestGrantRules.GrantedHere(__instance.m_lastTakeAllTime)) return;
                ZDO zdo = __instance.m_nview?.GetZDO();
                if (zdo != null && !Sequencing.Contains(zdo.m_uid)) FenceGrant(zdo.m_uid);
            }

            [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
            [HarmonyPrefix]
            private static bool StackRequestPre(Container __instance, long uid, long playerID, bool __runOriginal = true) {
                if (!__runOriginal) return false;
                if (!On() || !Sequencer(__instance)) return true;
                // Sequenced stack requests are redirected with code 2 and answered through
                // RPC_StackResponse.
                return Redirect(__instance, uid, playerID, 2, "RPC_StackResponse");
            }
            [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
            [HarmonyPrefix]
            private static void TakeAllResponsePre(Container __instance, bool granted)
            {
                if (!On()) return;
                // Only a granted response on a client for a sequenced chest loads the checked grid
                // before the native take-all runs.
                if (!granted || ZNet.instance.IsServer() || !Sequenced(__instance.m_nview.GetZDO())) return;
                _forced = __instance;
                LoadChecked(__instance);
            }

            [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
            [HarmonyFinalizer]
            private static Exception TakeAllResponseDone(Exception __exception)
            {
                // Clears _forced whether or not the response threw, and returns the original
                // exception unchanged.
                _forced = null;
                return __exception;
            }

            [HarmonyPatch(typeof(Container), "IsOwner")]
            [HarmonyPostfix]
            private static void IsOwnerPost(Container __instance, ref bool __result) { if (On() && !__result && IsRemoteView(__instance)) __result = true; }

            [HarmonyPatch(typeof(Container), "OnContainerChanged")]
            [HarmonyPrefix]
            private static bool ChangedPre(Container __instance, bool __runOriginal = true) { if (!__runOriginal) return false; if (!On()) return true; if (ReferenceEquals(__instance, _deferred)) return false; if (!IsRemoteView(__instance) || __instance.m_loading) return true; if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return true; return __instance.m_nview.IsOwner(); }

            [HarmonyPatch(typeof(Container), "StackAll")]
            [HarmonyPrefix]
            private static bool StackAllPre(Container __instance, bool __runOriginal = true) { if (!__runOriginal) return false; if (!On()) return true; if (!IsRemoteView(__instance)) return true; PlaceStacks(__instance, Player.m_localPlayer.GetInventory()); return false; }

            [HarmonyPatch(typeof(InventoryGui), "Show", new Type[] { typeof(Container), typeof(int) })]
            [HarmonyPostfix]
            private static void ShowPost(Container container) {
                if (!On()) return;
                if (container == null || !IsRemoteView(container)) return;
                // Opening a remote view resets fit tracking and ground requests, then tells the
                // server a session is open. Unless ForceRemote is set, the view is marked unseen
                // and synced.
                _viewed = container; _fitChest = container; _fitAsked = false; _nextFit = 0.0; GroundAsked.Clear();
                container.m_nview.InvokeRPC(Server, SessionRpc, true);
                if (ForceRemote) return;
                Seen.Remove(container);
                try { Sync(container); }
                catch (Exception error) { MwLog.Debug("chest view sync failed: " + error.GetType().Name); }
            }

            [HarmonyPatch(typeof(InventoryGui), "Hide")]
            [HarmonyPrefix]
            private static void HidePre(InventoryGui __instance, ref Container __state) { if (On() && IsRemoteView(__instance.m_currentContainer)) __state = __instance.m_currentContainer; }

            [HarmonyPatch(typeof(InventoryGui), "Hide")]
            [HarmonyPostfix]
            private static void HidePost(Container __state) { if (On()) Release(__state); }

            [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
            [HarmonyPrefix]
            private static void ClosePre(InventoryGui __instance, ref Container __state) { if (On() && IsRemoteView(__instance.m_currentContainer)) __state = __instance.m_currentContainer; }

            [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
            [HarmonyPostfix]
            private static void ClosePost(Container __state) { if (On()) Release(__state); }

            [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
            [HarmonyPrefix]
            [HarmonyPriority(900)]
            private static bool SelectedPre(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod, bool __runOriginal = true) {
                if (!__runOriginal) return false;
                if (!On()) return true;
                CloseOrphan();
                Player player = Player.m_localPlayer;
                Container open = __instance.m_currentContainer;
                if (player == null || !IsRemoteView(open)) return true;
                if (__instance.m_dragGo != null) {
                    // While something is being dragged from the player into the open remote chest,
                    // the drop is refused when MayRequest is false. Other drags run natively.
                    if (ReferenceEquals(__instance.m_dragInventory, player.GetInventory()) && ReferenceEquals(grid.GetInventory(), open.GetInventory()) && !MayRequest(open)) return false;
                    return true;
                }
                // Only a move-modifier click on an item in the player's own grid becomes a
                // request.
                if (mod != InventoryGrid.Modifier.Move || item == null || !ReferenceEquals(grid.GetInventory(), player.GetInventory())) return true;
                if (player.IsTeleporting()) return false;
                __instance.SetActiveGroup(grid.m_uiGroup, false);
                // The item is sent as a put request for its whole stack, with no target cell. The
                // move effect plays only when some amount moved.
                int moved = RequestPut(open, player.GetInventory(), item, item.m_stack, -1, -1, false, false);
                if (moved > 0) __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
                return false;
            }

            [HarmonyPatch(typeof(global::Inventory), "MoveItemToThis", new Type[] { typeof(global::Inventory), typeof(ItemDrop.ItemData) })]
            [HarmonyPrefix]
            [HarmonyPriority(900)]
            private static bool MoveOnePre(global::Inventory __instance, global::Inventory fromInventory, ItemDrop.ItemData item, bool __runOriginal = true) {
                if (!__runOriginal) return false;
                if (!On()) return true;
                // Route returns true when it took over the move, which skips the native one.
                return !Route(__instance, fromInventory, item, item.m_stack, new Vector2i(-1, -1));
            }

            [HarmonyPatch(typeof(global::Inventory), "MoveItemToThis", new Type[] { typeof(global::Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
            [HarmonyPrefix]
            [HarmonyPriority(900)]
            private static bool MoveAmountPre(global::Inventory __instance, global::Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y, ref bool __result, bool __runOriginal = true) {
                if (!__runOriginal) return false;
                if (!On()) return true;
                if (!Route(__instance, fromInventory, item, amount, new Vector2i(x, y))) return true;
                // A routed move reports success to the caller, since the transfer itself is left
                // to the request.
                __result = true;
                return false;
            }

            [HarmonyPatch(typeof(global::Inventory), "MoveAll")]
            [HarmonyPrefix]
            [HarmonyPriority(900)]
            private static bool MoveAllPre(global::Inventory __instance, global::Inventory fromInventory, bool __runOriginal = true) {
                if (!__runOriginal) return false;
                if (!On()) return true;
                // Native when neither side is a remote chest view.
                if (RemoteOf(__instance) == null && RemoteOf(fromInventory) == null) return true;
                // Iterates a snapshot because routing can change the source list. Each item is
                // routed at its own grid position.
                foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList()) Route(__instance, fromInventory, item, item.m_stack, item.m_gridPos);
                return false;
            }

            [HarmonyPatch(typeof(global::Inventory), "StackAll")]
            [HarmonyPrefix]
            [HarmonyPriority(900)]
            private static bool StackAllInvPre(global::Inventory __instance, global::Inventory fromInventory, ref int __result, bool __runOriginal = true) {
                if (!__runOriginal) return false;
                if (!On()) return true;
                Container source = RemoteOf(__instance);
                Container target = RemoteOf(fromInventory);
                // InterceptStackAll decides from which side is remote. Here target is the remote
                // source inventory and source is the remote destination.
                if (!ChestShareRules.InterceptStackAll(target != null, source != null)) return true;
                __result = 0;
                if (target != null) {
                    Player player = Player.m_localPlayer;
                    // Taking from a remote chest only requests items that already have a similar
                    // item in the local player's inventory. The result stays 0 because nothing
                    // moves locally.
                    if (source == null && player != null && ReferenceEquals(__instance, player.GetInventory())) {
                        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
                            if (InventoryActions.HasSimilar(__instance, item)) RequestTake(target, item, item.m_stack, new Vector2i(-1, -1));
                    }
                }
                else __result = PlaceStacks(source, fromInventory);
                return false;
            }

            [HarmonyPatch(typeof(Humanoid), "DropItem")]
            [HarmonyPrefix]
            private static bool DropPre(global::Inventory inventory, ref bool __result, bool __runOriginal = true) { if (!__runOriginal) return false; if (!On()) return true; if (inventory == null || RemoteOf(inventory) == null) return true; __result = false; return false; }

            [HarmonyPatch(typeof(Humanoid), "UseItem")]
            [HarmonyPrefix]
            private static bool UsePre(global::Inventory inventory, bool __runOriginal = true) {
                if (!__runOriginal) return false;
                if (!On()) return true;
                // Using an item from a remote view is skipped with no result set.
                return inventory == null || RemoteOf(inventory) == null;
            }

            [HarmonyPatch(typeof(Humanoid), "ConsumeItem")]
            [HarmonyPrefix]
            private static bool ConsumePre(global::Inventory inventory, ref bool __result, bool __runOriginal = true) { if (!__runOriginal) return false; if (!On()) return true; if (inventory == null || RemoteOf(inventory) == null) return true; __result = false; return false; }

            [HarmonyPatch(typeof(Humanoid), "EquipItem")]
            [HarmonyPrefix]
            private static bool EquipPre(ItemDrop.ItemData item, ref bool __result, bool __runOriginal = true) {
                if (!__runOriginal) return false;
                if (!On()) return true;
                // Items held in a remote chest can't be equipped.
                if (!InRemoteChest(item)) return true;
                __result = false;
                return false;
            }

            [HarmonyPatch(typeof(Player), "EatFood")]
            [HarmonyPrefix]
            private static bool EatPre(ItemDrop.ItemData item, ref bool __result, bool __runOriginal = true) {
                if (!__runOriginal) return false;
                if (!On()) return true;
                // Items held in a remote chest can't be eaten.
                if (!InRemoteChest(item)) return true;
                __result = false;
                return false;
            }

            [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
            [HarmonyPrefix]
            private static bool GridDropPre(InventoryGrid __instance, global::Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result, bool __runOriginal = true) {
                if (!__runOriginal) return false;
                if (!On()) return true;
                global::Inventory target = __instance.GetInventory();
                // Native unless either grid side is a remote view.
                if (RemoteOf(target) == null && RemoteOf(fromInventory) == null) return true;
                // Dropping an item on its own cell is a successful no-op.
                if (target.GetItemAt(pos.x, pos.y) == item) { __result = true; return false; }
                // This goes back through MoveItemToThis, so MoveAmountPre routes it.
                __result = target.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
                return false;
            }
        }

        /// <summary>
        /// Server-side record for one data chest: its ZDO, prefab, inventory, revision and size
        /// epoch. Revision starts at uint.MaxValue and SizeEpoch at -1 before a value is recorded.
        /// </summary>
        private sealed class DataChest
        {
            internal ZDO Zdo;
            internal Container Prefab;
            internal global::Inventory Inventory;
            internal uint Revision = uint.MaxValue;
            /// <summary>
            /// Bounds the owner's queue to 96 entries per sender, 192 entries in all and 256 KiB of
            /// data.
            /// </summary>
            internal readonly ChestOwner Owner = new ChestOwner(int.MaxValue) { MaxPerSender = 96, MaxEntries = 192, MaxBytes = 256 * 1024 };
            /// <summary>
            /// Maps each session's long key to a double value.
            /// </summary>
            internal readonly Dictionary<long, double> Sessions = new Dictionary<long, double>();
            internal readonly ChestWardRequest Wards = new ChestWardRequest();
            internal int SizeEpoch = -1;
        }

        private static partial class DataPatches
        {
            /// <summary>
            /// The ward prefab cache is cleared whenever the scene awakes or the object database is
            /// created or copied, so it is never read against a replaced prefab set.
            /// </summary>
            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            [HarmonyPostfix]
            private static void WardSceneReady() { ClearWardPrefabs(); }

            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
            [HarmonyPostfix]
            private static void WardDatabaseCopied() { ClearWardPrefabs(); }

            [HarmonyPatch(typeof(ObjectDB), "Awake")]
            [HarmonyPostfix]
            private static void WardDatabaseReady() { ClearWardPrefabs(); }

        }
    }
}

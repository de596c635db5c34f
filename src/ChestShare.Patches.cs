/*
 * Harmony patches that let several clients share chests: the server decides who may open a chest
 * and whether take-all and stack requests go through. On clients, a chest open as a remote view is
 * treated as owned by the game's own checks, while moves, stacks and drops into or out of it are
 * turned into requests (Route, RequestPut, RequestTake, PlaceStacks), and using, eating,
 * equipping, consuming or dropping its items is refused. Data patches clear cached tables when a
 * chest's ZDO is destroyed and pass ZDO data and routed RPCs to the share logic. Most prefixes
 * first return false when `__runOriginal` is already false, then defer to the game when On() is
 * false. ShareTicker drives the periodic work: Handbacks every frame, and RetryRetired, Tick and
 * Custody at most every 0.2 s.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
namespace CyriBex.Inventory {
    public static partial class ChestShare {
        private sealed class PickedDrop {
            public Player Player;
            public ItemDrop.ItemData Item;
            public SavedTransfer Record;
            public int Before;
        }
        private static partial class Patches {
            [HarmonyPatch(typeof(Container), "RPC_RequestOpen"), HarmonyPrefix]
            private static bool OpenPre(Container __instance, long uid, long playerID, bool __runOriginal = true) {
                // If an earlier prefix has already cancelled the original, stay cancelled rather
                // than re-enabling it; every prefix here with `__runOriginal` does the same.
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                Container self = __instance;
                if (!Sequencer(self))
                    return true;
                Who who = Sender(uid);
                // Refused when the peer lacks support for this system, the sender cannot be
                // resolved, the player id in the request is not the sender's own, or Authorized
                // rejects it within ChestRegistry.ServerRange; the refusal uses the same response
                // RPC with false.
                if (!Supports(uid) || who == null || who.PlayerId != playerID || !Authorized(self, uid, who, false, ChestRegistry.ServerRange)) {
                    self.m_nview.InvokeRPC(uid, "RPC_OpenResponse", new object[] { false });
                    return false;
                }
                // Session is called before any data or grant is sent to this peer.
                Session(self, uid, true);
                // Send the chest data the player needs before our answer, so the window
                // opens on fresh contents.
                ZDOMan.instance.ForceSendZDO(uid, self.m_nview.GetZDO().m_uid);
                self.m_nview.InvokeRPC(uid, "RPC_OpenResponse", new object[] { true });
                // Counts opens answered here rather than by the game's handler.
                Bypassed++;
                return false;
            }
            [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll"), HarmonyPrefix]
            private static bool TakeAllRequestPre(Container __instance, long uid, long playerID, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                // Chests outside Sequencer go to the game; otherwise Redirect's result decides,
                // with 1 marking take-all and the name of the response RPC to answer with.
                return !Sequencer(__instance) || Redirect(__instance, uid, playerID, 1, "RPC_TakeAllResponse");
            }
            [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll"), HarmonyPostfix]
            private static void TakeAllRequestPost(Container __instance) {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || !ChestGrantRules.GrantedHere(__instance.m_lastTakeAllTime))
                    return;
                ZDO zdo = __instance.m_nview?.GetZDO();
                if (zdo != null && !Sequencing.Contains(zdo.m_uid))
                    FenceGrant(zdo.m_uid);
            }
            [HarmonyPatch(typeof(Container), "RPC_RequestStack"), HarmonyPrefix]
            private static bool StackRequestPre(Container __instance, long uid, long playerID, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                // Same split as take-all, with 2 marking a stack request.
                return !Sequencer(__instance) || Redirect(__instance, uid, playerID, 2, "RPC_StackResponse");
            }
            [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse"), HarmonyPrefix]
            private static void TakeAllResponsePre(Container __instance, bool granted) {
                if (!On())
                    return;
                if (!granted || ZNet.instance.IsServer() || !Sequenced(__instance.m_nview.GetZDO()))
                    return;
                _forced = __instance;
                LoadChecked(__instance);
            }
            [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse"), HarmonyFinalizer]
            private static Exception TakeAllResponseDone(Exception __exception) {
                _forced = null;
                return __exception;
            }
            [HarmonyPatch(typeof(Container), "IsOwner"), HarmonyPostfix]
            private static void IsOwnerPost(Container __instance, ref bool __result) {
                if (!On())
                    return;
                if (!__result && IsRemoteView(__instance))
                    __result = true;
            }
            [HarmonyPatch(typeof(Container), "OnContainerChanged"), HarmonyPrefix]
            private static bool ChangedPre(Container __instance, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                if (__instance == _deferred)
                    return false;
                if (!IsRemoteView(__instance) || __instance.m_loading)
                    return true;
                if (__instance.m_nview == null || !__instance.m_nview.IsValid())
                    return true;
                return __instance.m_nview.IsOwner();
            }
            [HarmonyPatch(typeof(Container), "StackAll"), HarmonyPrefix]
            private static bool StackAllPre(Container __instance, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                if (!IsRemoteView(__instance))
                    return true;
                PlaceStacks(__instance, Player.m_localPlayer.GetInventory());
                return false;
            }
            [HarmonyPatch(typeof(InventoryGui), "Show", new Type[] { typeof(Container), typeof(int) }), HarmonyPostfix]
            private static void ShowPost(Container container) {
                if (!On())
                    return;
                if (container == null || !IsRemoteView(container))
                    return;
                _viewed = container;
                RefusalLog.Opened(container.m_nview.GetZDO().m_uid.ToString());
                _fitChest = container;
                _fitAsked = false;
                _nextFit = 0;
                GroundAsked.Clear();
                container.m_nview.InvokeRPC(Server, SessionRpc, new object[] { true });
                if (ForceRemote)
                    return;
                Seen.Remove(container);
                try {
                    Sync(container);
                } catch (Exception e) {
                    MwLog.Debug("chest view sync failed: " + e.GetType().Name);
                }
            }
            [HarmonyPatch(typeof(InventoryGui), "Hide"), HarmonyPrefix]
            private static void HidePre(InventoryGui __instance, ref Container __state) {
                if (!On())
                    return;
                if (IsRemoteView(__instance.m_currentContainer))
                    __state = __instance.m_currentContainer;
            }
            [HarmonyPatch(typeof(InventoryGui), "Hide"), HarmonyPostfix]
            private static void HidePost(Container __state) {
                if (!On())
                    return;
                Release(__state);
            }
            [HarmonyPatch(typeof(InventoryGui), "CloseContainer"), HarmonyPrefix]
            private static void ClosePre(InventoryGui __instance, ref Container __state) {
                if (!On())
                    return;
                if (IsRemoteView(__instance.m_currentContainer))
                    __state = __instance.m_currentContainer;
            }
            [HarmonyPatch(typeof(InventoryGui), "CloseContainer"), HarmonyPostfix]
            private static void ClosePost(Container __state) {
                if (!On())
                    return;
                Release(__state);
            }
            [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem"), HarmonyPrefix, HarmonyPriority(900)]
            private static bool SelectedPre(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                CloseOrphan();
                Player player = Player.m_localPlayer;
                Container container = __instance.m_currentContainer;
                if (player == null || !IsRemoteView(container))
                    return true;
                // While dragging, dropping from the player's inventory onto the chest grid is
                // blocked with a toast when MayRequest refuses; every other drag is left to the
                // game.
                if (__instance.m_dragGo != null) {
                    if (__instance.m_dragInventory == player.GetInventory() && grid.GetInventory() == container.GetInventory() && !MayRequest(container, 0)) {
                        PendingTransferToast();
                        return false;
                    }
                    return true;
                }
                // Only a move-modifier click on an item in the player's own grid becomes a request
                // here; a teleporting player's click is swallowed.
                if (mod != InventoryGrid.Modifier.Move || item == null || grid.GetInventory() != player.GetInventory())
                    return true;
                if (player.IsTeleporting())
                    return false;
                __instance.SetActiveGroup(grid.m_uiGroup, false);
                // Requests the whole stack; the move effect plays only when RequestPut reports
                // more than zero, so a refused put gives no feedback sound or effect.
                int done = RequestPut(container, player.GetInventory(), item, item.m_stack);
                if (done > 0)
                    __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
                return false;
            }
            [HarmonyPatch(typeof(global::Inventory), "MoveItemToThis", new Type[] { typeof(global::Inventory), typeof(ItemDrop.ItemData) }), HarmonyPrefix, HarmonyPriority(900)]
            private static bool MoveOnePre(global::Inventory __instance, global::Inventory fromInventory, ItemDrop.ItemData item, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                // The original is skipped when Route handled the move or when RefusesTake blocks
                // taking from the source; this overload has no target cell, so -1,-1 is passed.
                return !Route(__instance, fromInventory, item, item.m_stack, new Vector2i(-1, -1), false) && !RefusesTake(fromInventory);
            }
            [HarmonyPatch(typeof(global::Inventory), "MoveItemToThis", new Type[] { typeof(global::Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) }), HarmonyPrefix, HarmonyPriority(900)]
            private static bool MoveAmountPre(global::Inventory __instance, global::Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y, ref bool __result, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                // A routed move reports success to the caller; a refused take reports false
                // without moving anything.
                if (Route(__instance, fromInventory, item, amount, new Vector2i(x, y), false)) {
                    __result = true;
                    return false;
                }
                if (!RefusesTake(fromInventory))
                    return true;
                __result = false;
                return false;
            }
            [HarmonyPatch(typeof(global::Inventory), "MoveAll"), HarmonyPrefix, HarmonyPriority(900)]
            private static bool MoveAllPre(global::Inventory __instance, global::Inventory fromInventory, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                // Between two ordinary inventories the game runs unless taking from the source is
                // refused.
                if (RemoteOf(__instance) == null && RemoteOf(fromInventory) == null)
                    return !RefusesTake(fromInventory);
                // Each item is routed on its own from a copied list, so the loop stays valid if
                // the source inventory changes while routing; per-item results are ignored and the
                // original never runs.
                foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
                    Route(__instance, fromInventory, item, item.m_stack, new Vector2i(-1, -1), false);
                return false;
            }
            [HarmonyPatch(typeof(global::Inventory), "StackAll"), HarmonyPrefix, HarmonyPriority(900)]
            private static bool StackAllInvPre(global::Inventory __instance, global::Inventory fromInventory, ref int __result, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                Container into = RemoteOf(__instance);
                Container from = RemoteOf(fromInventory);
                // ChestShareRules.InterceptStackAll decides from whether each side is a remote
                // view whether the game handles this stack.
                if (!ChestShareRules.InterceptStackAll(from != null, into != null))
                    return true;
                __result = 0;
                if (from != null) {
                    Player player = Player.m_localPlayer;
                    // From a remote chest into the player's own inventory, each item the player
                    // already holds a similar one of is requested whole. The result stays 0
                    // because these are requests, and any other pairing with a remote source does
                    // nothing.
                    if (into == null && player != null && __instance == player.GetInventory()) {
                        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList()) {
                            if (InventoryActions.HasSimilar(__instance, item))
                                RequestTake(from, item, item.m_stack, new Vector2i(-1, -1));
                        }
                    }
                } else
                    __result = PlaceStacks(into, fromInventory);
                return false;
            }
            [HarmonyPatch(typeof(Humanoid), "DropItem"), HarmonyPrefix]
            private static bool DropPre(global::Inventory inventory, ref bool __result, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                if (inventory == null || RemoteOf(inventory) == null)
                    return true;
                __result = false;
                return false;
            }
            [HarmonyPatch(typeof(Humanoid), "UseItem"), HarmonyPrefix]
            private static bool UsePre(global::Inventory inventory, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                return inventory == null || RemoteOf(inventory) == null;
            }
            [HarmonyPatch(typeof(Humanoid), "ConsumeItem"), HarmonyPrefix]
            private static bool ConsumePre(global::Inventory inventory, ref bool __result, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                if (inventory == null || RemoteOf(inventory) == null)
                    return true;
                __result = false;
                return false;
            }
            [HarmonyPatch(typeof(Humanoid), "EquipItem"), HarmonyPrefix]
            private static bool EquipPre(ItemDrop.ItemData item, ref bool __result, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                if (!InRemoteChest(item))
                    return true;
                __result = false;
                return false;
            }
            [HarmonyPatch(typeof(Player), "EatFood"), HarmonyPrefix]
            private static bool EatPre(ItemDrop.ItemData item, ref bool __result, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                if (!InRemoteChest(item))
                    return true;
                __result = false;
                return false;
            }
            [HarmonyPatch(typeof(InventoryGrid), "DropItem"), HarmonyPrefix]
            private static bool GridDropPre(InventoryGrid __instance, global::Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                if (!Route(__instance.GetInventory(), fromInventory, item, amount, pos, true))
                    return true;
                __result = true;
                return false;
            }
        }
        private sealed class DataChest {
            internal ZDO Zdo;
            internal Container Prefab;
            internal global::Inventory Inventory;
            internal uint Revision = uint.MaxValue;
            internal readonly ChestOwner Owner = ChestOwner.Shared();
            internal readonly Dictionary<long, double> Sessions = new Dictionary<long, double>();
            internal readonly ChestWardRequest Wards = new ChestWardRequest();
            internal int SizeEpoch = -1;
        }
        private static class DataPatches {
            /// <summary>
            /// Each point where the scene or object database is set up or copied calls
            /// ClearWardPrefabs, so nothing it holds carries over across them.
            /// </summary>
            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
            private static void WardSceneReady() {
                ClearWardPrefabs();
            }
            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix]
            private static void WardDatabaseCopied() {
                ClearWardPrefabs();
            }
            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
            private static void WardDatabaseReady() {
                ClearWardPrefabs();
            }
            [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO"), HarmonyPrefix]
            private static bool DataDestroyedPre(ZDOID uid, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (DurableNativeHold(ZDOMan.instance?.GetZDO(uid)))
                    return false;
                if (!On())
                    return true;
                DataChest chest;
                if (DedicatedData && DataChests.TryGetValue(uid, out chest)) {
                    // A tracked chest this side owns is kept alive while it is sequencing or
                    // frozen.
                    if (Owns(chest.Zdo) && (Sequencing.Contains(uid) || NativeFrozen(uid)))
                        return false;
                    // Retire and SaveClosed run while the chest is still in every table; only then
                    // is its id removed from each one, and the game's destroy proceeds.
                    Retire(chest.Zdo, "DataDestroyedPre");
                    SaveClosed();
                    NativeTransfers.Remove(uid);
                    NativeHeld.Remove(uid);
                    NativeRests.Remove(uid);
                    NativeOnly.Unload(chest.Zdo);
                    DataLoaded.Remove(uid);
                    DataChests.Remove(uid);
                    DataAsks.Remove(uid);
                    NativeReturns.Remove(uid);
                }
                return true;
            }
            [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData"), HarmonyPostfix]
            private static void HandedOverPost(ZRpc rpc) {
                if (!On())
                    return;
                SeeHandbacks();
                EnrollAnswered(rpc);
            }
            [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC"), HarmonyPrefix]
            private static bool HandleDataPre(ZRoutedRpc.RoutedRPCData data, bool __runOriginal = true) {
                if (!__runOriginal)
                    return false;
                if (!On())
                    return true;
                return HandleData(data);
            }
        }
        private sealed class NativeTransfer {
            internal ZDO Zdo;
            internal ZDOID Id;
            internal ZDOID Identity;
            internal ChestNativeClose Close;
            internal long Token, Epoch, Peer;
            internal uint OwnerRevision;
            internal double Next;
            internal int Attempts, CloseAttempts;
            internal bool Transferred;
            internal int Repeats;
            internal double Recheck;
            internal double Began;
            internal readonly ChestNativeQuiet Quiet = new ChestNativeQuiet();
            internal readonly HashSet<long> Unloaded = new HashSet<long>();
            internal readonly ChestNativeQueue<ZRoutedRpc.RoutedRPCData> Queue = new ChestNativeQueue<ZRoutedRpc.RoutedRPCData>();
        }
        private sealed class NativeIncoming {
            internal ZDOID Id;
            internal ZDOID Identity;
            internal long Token, Epoch;
            internal byte[] Items;
            internal Container View;
            internal bool Answered;
            internal bool Loaded;
            internal readonly ChestNativeQueue<ZRoutedRpc.RoutedRPCData> Queue = new ChestNativeQueue<ZRoutedRpc.RoutedRPCData>();
        }
        private sealed class NativeRest {
            internal double Released;
            internal double Began;
            internal int Repeats;
            internal byte[] Ledger;
            internal long Token;
        }
        private sealed class NativeReturn {
            internal long Owner, Token, Epoch;
            internal long SeenOwner;
            internal ZDOID Identity;
            internal uint Revision, SeenRevision, SeenData;
            /// <summary>
            /// Records the ZDO's current owner, owner revision and data revision.
            /// </summary>
            internal void See(ZDO zdo) {
                SeenOwner = zdo.GetOwner();
                SeenRevision = zdo.OwnerRevision;
                SeenData = zdo.DataRevision;
            }
        }
        private sealed class ReturnAsk {
            internal int Revision;
            internal double Until;
        }
        private sealed class ContainerPrefabInfo {
            internal Container Container;
            internal bool Supported;
            internal bool Eligible;
        }
        private static class NativePatches {
            [HarmonyPatch(typeof(ZDO), "SetOwnerInternal"), HarmonyPrefix]
            private static bool NativeOwnerInternalPre(ZDO __instance, long uid, bool __runOriginal = true) {
                return __runOriginal && (!DurableNativeHold(__instance) || uid == Server);
            }
            [HarmonyPatch(typeof(ZNetView), "IsOwner"), HarmonyPostfix]
            private static void NativeOwnerPost(ZNetView __instance, ref bool __result) {
                if (__result && DurableNativeHold(__instance.GetZDO())) {
                    __result = false;
                    return;
                }
                if (!On())
                    return;
                // The rest applies only to clients that believe they own a ZDO whose prefab maps
                // to a container.
                if (!__result || ZNet.instance == null || ZNet.instance.IsServer())
                    return;
                ZDO zdo = __instance.GetZDO();
                if (zdo == null)
                    return;
                if (ContainerPrefab(zdo.GetPrefab())?.Container == null)
                    return;
                uint shown;
                // The last owner revision shown for this view, or null if none was recorded, is
                // passed to MustLoadOwner together with whether the native marker is set and the
                // stored native revision.
                uint? loaded = NativeShown.TryGetValue(__instance, out shown) ? (uint?)shown : null;
                if (!ChestNativeRules.MustLoadOwner(zdo.GetLong(NativeHash, 0L) != 0L,
                    (uint)zdo.GetInt(NativeRevisionHash, 0), zdo.OwnerRevision, loaded))
                    return;
                Container container = __instance.GetComponent<Container>();
                // Ownership then holds only if PrepareNativeInventory succeeds; on success the
                // current owner revision is stored, and the next call passes it as the last shown
                // revision.
                __result = container != null && PrepareNativeInventory(container);
                if (__result)
                    NativeShown[__instance] = zdo.OwnerRevision;
            }
        }
        internal sealed class TrashPortion {
            internal ItemDrop.ItemData Item;
            internal int Amount, Stack;
            internal Vector2i Cell;
            /// <summary>
            /// True only when Cell still holds the same item with the same stack size; for example,
            /// with Stack 20, taking 5 leaves 15 and the portion no longer counts.
            /// </summary>
            internal bool StillIn(global::Inventory bag) {
                return bag.GetItemAt(Cell.x, Cell.y) == Item && Item.m_stack == Stack;
            }
        }
    }
    public class ShareTicker : MonoBehaviour {
        private float _next;
        /// <summary>
        /// Handbacks runs every frame; the other three wait on unscaled time, so a changed time
        /// scale does not slow them.
        /// </summary>
        void Update() {
            ChestShare.Handbacks();
            if (Time.unscaledTime < _next)
                return;
            // `_next` starts at 0, so the first frame runs all four; after that they run at most
            // every 0.2 s, in this order.
            _next = Time.unscaledTime + 0.2f;
            ChestShare.RetryRetired();
            ChestShare.Tick();
            ChestShare.Custody();
        }
    }
}

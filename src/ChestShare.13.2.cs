/*
 * Harmony patches that splice the chest-sharing logic into the game's object destruction, incoming
 * object data, routed RPC dispatch and ownership checks, plus the plain records those paths keep
 * per chest. Every prefix first honours __runOriginal, so a skip decided by an earlier prefix
 * stays a skip. Most hooks do nothing unless On() is true, but the durable-hold checks apply even
 * when it is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Newtonsoft.Json;
using CyriBex.Core;
using Object = UnityEngine.Object;

namespace CyriBex.Inventory
{
    public static partial class ChestShare
    {
        private static class DataPatches
        {
            [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
            [HarmonyPrefix]
            private static bool DataDestroyedPre(ZDOID uid, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                // A held object is never destroyed here, whatever On() reports; returning false
                // skips the game's handling.
                if (DurableNativeHold(ZDOMan.instance?.GetZDO(uid))) return false;
                if (!On()) return true;
                if (DedicatedData && DataChests.TryGetValue(uid, out DataChest lost))
                {
                    // A chest this side owns that is still in Sequencing or frozen keeps its
                    // object, so destruction is refused rather than losing its state.
                    if (Owns(lost.Zdo) && (Sequencing.Contains(uid) || NativeFrozen(uid))) return false;
                    // Retire and SaveClosed run before the removals below, while every table still
                    // holds this id; afterwards no per-id table keeps an entry for the destroyed
                    // object.
                    Retire(lost.Zdo);
                    SaveClosed();
                    NativeTransfers.Remove(uid);
                    NativeHeld.Remove(uid);
                    NativeRests.Remove(uid);
                    NativeOnly.Unload(lost.Zdo);
                    DataLoaded.Remove(uid);
                    DataChests.Remove(uid);
                    DataAsks.Remove(uid);
                    NativeReturns.Remove(uid);
                }
                return true;
            }

            [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
            [HarmonyPostfix]
            private static void HandedOverPost(ZRpc rpc)
            {
                if (!On()) return;
                // As a postfix this runs after the game's own handling of the data message, so
                // handbacks are checked before answered transfers are enrolled.
                SeeHandbacks();
                EnrollAnswered(rpc);
            }

            [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
            [HarmonyPrefix]
            private static bool HandleDataPre(ZRoutedRpc.RoutedRPCData data, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                // With sharing off the game always dispatches the RPC; otherwise HandleData's
                // result decides whether the original runs.
                return !On() || HandleData(data);
            }
        }

        private sealed class PickedDrop
        {
            public Player Player;
            public ItemDrop.ItemData Item;
            public SavedTransfer Record;
            public int Before;
        }

        private sealed class NativeTransfer
        {
            internal ZDO Zdo;
            internal ZDOID Id, Identity;
            internal ChestNativeClose Close;
            internal long Token, Epoch, Peer;
            internal uint OwnerRevision;
            internal double Next;
            internal int Attempts, CloseAttempts;
            internal bool Transferred;
            internal int Repeats;
            internal double Recheck, Began;
            internal readonly ChestNativeQuiet Quiet = new ChestNativeQuiet();
            internal readonly HashSet<long> Unloaded = new HashSet<long>();
            internal readonly ChestNativeQueue<ZRoutedRpc.RoutedRPCData> Queue = new ChestNativeQueue<ZRoutedRpc.RoutedRPCData>();
        }

        private sealed class NativeIncoming
        {
            internal ZDOID Id, Identity;
            internal long Token, Epoch;
            internal byte[] Items;
            internal Container View;
            internal bool Answered, Loaded;
            internal readonly ChestNativeQueue<ZRoutedRpc.RoutedRPCData> Queue = new ChestNativeQueue<ZRoutedRpc.RoutedRPCData>();
        }

        private sealed class NativeRest
        {
            internal double Released, Began;
            internal int Repeats;
            internal byte[] Ledger;
            internal long Token;
        }

        private sealed class NativeReturn
        {
            internal long Owner, Token, Epoch, SeenOwner;
            internal ZDOID Identity;
            internal uint Revision, SeenRevision, SeenData;

            /// <summary>
            /// Snapshots the owner, owner revision and data revision so later code can compare them
            /// against the live object.
            /// </summary>
            internal void See(ZDO zdo)
            {
                SeenOwner = zdo.GetOwner();
                SeenRevision = zdo.OwnerRevision;
                SeenData = zdo.DataRevision;
            }
        }

        private sealed class ReturnAsk
        {
            internal int Revision;
            internal double Until;
        }

        private sealed class ContainerPrefabInfo
        {
            internal Container Container;
            internal bool Supported;
            internal bool Eligible;
        }

        private static class NativePatches
        {
            [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwnerInternal))]
            [HarmonyPrefix]
            private static bool NativeOwnerInternalPre(ZDO __instance, long uid, bool __runOriginal = true)
            {
                // While an object is held, ownership may only move to Server; any other id leaves
                // the current owner in place.
                return __runOriginal && (!DurableNativeHold(__instance) || uid == Server);
            }

            [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.IsOwner))]
            [HarmonyPostfix]
            private static void NativeOwnerPost(ZNetView __instance, ref bool __result)
            {
                // IsOwner is forced to false for a held object before any other check runs.
                if (__result && DurableNativeHold(__instance.GetZDO()))
                {
                    __result = false;
                    return;
                }
                // Only a client that currently owns the object goes on; the server and non-owners
                // keep the game's answer.
                if (!On() || !__result || ZNet.instance == null || ZNet.instance.IsServer()) return;
                ZDO zdo = __instance.GetZDO();
                if (zdo == null || ContainerPrefab(zdo.GetPrefab())?.Container == null) return;
                // MustLoadOwner gets whether the native marker is set, the stored native revision,
                // the object's owner revision and the revision last shown for this view, or null
                // when none was shown yet; false keeps ownership as is.
                if (!ChestNativeRules.MustLoadOwner(zdo.GetLong(NativeHash, 0L) != 0L,
                    (uint)zdo.GetInt(NativeRevisionHash, 0), zdo.OwnerRevision,
                    NativeShown.TryGetValue(__instance, out uint seen) ? (uint?)seen : null)) return;
                Container container = __instance.GetComponent<Container>();
                // Ownership is granted only if the container's inventory could be prepared; the
                // owner revision is then stored so the next call passes it as the shown revision.
                __result = container != null && PrepareNativeInventory(container);
                if (__result) NativeShown[__instance] = (uint)zdo.OwnerRevision;
            }
        }
    }
}

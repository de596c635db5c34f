/*
 * Runs shared-chest requests as small transactions against a chest's inventory and ZDO, and uses
 * Harmony patches to guard the game's networking, saves and object lifetimes around them. A Store
 * is built for one request from either a live Container or a DataChest. Begin snapshots the chest,
 * CanApply checks authority and request rules, and Execute, Remove or Add make the change. Commit
 * then publishes the items together with ledger bytes, or Rollback restores the snapshot. Static
 * state such as _publishing, _deferred, Sequencing and Uncertain links Store to the patches:
 * during Commit, ItemsWritePre sees _publishing and wraps the bytes that Container.Save writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static partial class ChestShare
    {
        /// <summary>
        /// Exactly one of _c and _data is set, and every `_data == null` test chooses the
        /// live-container path. Begin must run before Commit or Rollback, because the snapshot
        /// fields they depend on are filled there.
        /// </summary>
        private sealed class Store : IChestOperations, IChestStore, IChestProgress, IChestCommit
        {
            private readonly Container _c;
            private readonly DataChest _data;
            private readonly ZDO _zdo;
            private readonly global::Inventory _inventory;
            private readonly long _sender;
            /// <summary>
            /// Stays null for Label and Crafting requests, and Rollback uses that to stop after
            /// restoring the single value.
            /// </summary>
            private ChestSnapshot<ItemDrop.ItemData> _before;
            private (ItemDrop.ItemData Item, bool Cheated)[] _cheatedBefore;
            private ReqKind _kind;
            /// <summary>
            /// Set only for Fit requests; calling it puts back the grid size that was remembered
            /// before the fit.
            /// </summary>
            private Action _grid;
            private string _label;
            private bool _crafting;
            /// <summary>
            /// The stored item bytes as they were before the request; ChestSaveAttempt gets them so
            /// Finish can judge what a save actually changed.
            /// </summary>
            private byte[] _storedBefore;
            /// <summary>
            /// Attempt and Ledger are internal so that ItemsWritePre can reach them through
            /// _publishing while Commit is saving.
            /// </summary>
            internal ChestSaveAttempt Attempt;
            internal byte[] Ledger;
            internal Container Container { get { return _c; } }
            internal ZDO Zdo { get { return _zdo; } }

            /// <summary>
            /// Live-chest form: the ZDO comes from the container's network view and _data stays
            /// null.
            /// </summary>
            public Store(Container c, long sender)
            {
                _c = c;
                _sender = sender;
                _zdo = c.m_nview.GetZDO();
                _inventory = c.m_inventory;
            }

            /// <summary>
            /// Data-chest form: _c stays null, so the `_deferred = _c` in Begin leaves _deferred
            /// null for these chests.
            /// </summary>
            public Store(DataChest chest, long sender)
            {
                _data = chest;
                _sender = sender;
                _zdo = chest.Zdo;
                _inventory = chest.Inventory;
            }

            /// <summary>
            /// Stored bytes are read before the Uncertain check, so _storedBefore is set even when
            /// Begin throws. Label and Crafting requests save only their one value. Every other
            /// kind records stack sizes, grid positions and cheat flags, and a Fit request also
            /// remembers the grid size.
            /// </summary>
            public void Begin(ChestRequest r)
            {
                _kind = r.Kind;
                var z = _zdo;
                _storedBefore = StoredItems(z);
                // A chest whose earlier publication could not be confirmed accepts no new request
                // until that is resolved.
                if (Uncertain.Contains(z.m_uid)) throw new ChestPublicationUncertain();
                if (r.Kind == ReqKind.Label) { _label = z.GetString("mw.inventory.label", ""); return; }
                if (r.Kind == ReqKind.Crafting) { _crafting = z.GetBool("mw.inventory.crafting", true); return; }
                _before = ChestSnapshot<ItemDrop.ItemData>.Capture(_inventory.m_inventory, i => i.m_stack, i => i.m_gridPos.x, i => i.m_gridPos.y);
                _cheatedBefore = _inventory.m_inventory.Select(item => (item, item.m_cheated)).ToArray();
                if (r.Kind == ReqKind.Fit) _grid = ChestSize.Remember(z, _inventory);
                // _deferred is shared static state; Commit and Rollback clear it again.
                _deferred = _c;
            }

            /// <summary>
            /// Success is not decided by the save call. Exceptions during the save are swallowed,
            /// including the ChestPublicationUncertain that ItemsWritePre can throw. Attempt.Finish
            /// then re-reads the stored items to classify the outcome. An Uncertain result holds
            /// the chest and throws, any other non-Committed result returns false, and Committed
            /// retires the applied ledger entries and records the new data revision.
            /// </summary>
            public bool Commit(ChestOwner ledger)
            {
                var z = _zdo;
                Attempt = new ChestSaveAttempt(_storedBefore);
                Ledger = LedgerBytes(ledger);
                _deferred = null;
                // While this is set, ItemsWritePre recognises writes to this ZDO as this commit's
                // own and wraps them with Attempt and Ledger; the finally clears it even when the
                // save throws.
                _publishing = this;
                try
                {
                    if (BeforeSave != null) BeforeSave();
                    // A live container saves through the game, which goes through the ZDO.Set
                    // patch. A data chest has no Container, so its inventory is serialised here
                    // and wrapped directly.
                    if (_data == null) _c.Save();
                    else
                    {
                        var package = new ZPackage();
                        _inventory.Save(package);
                        Own.Items(z, Attempt.Writing(package.GetArray(), Ledger));
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    _publishing = null;
                }
                // Finish receives a reader rather than a value, so it checks the bytes actually
                // stored after the save.
                var result = Attempt.Finish(() => StoredItems(z));
                if (result == ChestPublication.Uncertain)
                {
                    HoldUncertain(z);
                    throw new ChestPublicationUncertain();
                }
                if (result != ChestPublication.Committed) return false;
                // int.MaxValue passes no upper bound to AppliedLedger.
                TrackRetire(z, ledger.AppliedLedger(int.MaxValue), true);
                if (_data == null) _c.m_lastRevision = z.DataRevision;
                else _data.Revision = z.DataRevision;
                return true;
            }

            /// <summary>
            /// Label and Crafting write back the value saved in Begin. Other kinds restore stacks,
            /// positions and cheat flags, then raise the inventory change with _deferred set only
            /// for that call. A Fit request also restores the grid, copying its size onto a live
            /// container. Failures in the change notification and in the weight update are ignored
            /// so that the rest of the restore still runs.
            /// </summary>
            public void Rollback()
            {
                _deferred = null;
                var z = _zdo;
                if (_kind == ReqKind.Label) { Own.Set(z, "mw.inventory.label", _label); return; }
                if (_kind == ReqKind.Crafting) { Own.Set(z, "mw.inventory.crafting", _crafting); return; }
                // A null snapshot means Begin never reached the capture, so there is nothing to
                // restore.
                if (_before == null) return;
                var inv = _inventory;
                _before.Restore(inv.m_inventory, (i, n) => i.m_stack = n, (i, x, y) => i.m_gridPos = new Vector2i(x, y));
                if (_cheatedBefore != null) foreach (var (item, cheated) in _cheatedBefore) item.m_cheated = cheated;
                try { _deferred = _c; inv.Changed(false, false); }
                catch (Exception) { }
                finally { _deferred = null; }
                if (_grid != null) { _grid(); if (_data == null) { _c.m_width = inv.GetWidth(); _c.m_height = inv.GetHeight(); } }
                try { inv.UpdateTotalWeight(); } catch (Exception) { }
            }

            /// <summary>
            /// Reset to 0 at the start of Execute, Remove and Add, and counted up by their
            /// callbacks.
            /// </summary>
            public int Moved { get; private set; }

            /// <summary>
            /// Set only by Remove, to the packed removed item with its stack equal to Moved.
            /// </summary>
            public object MovedData { get; private set; }

            /// <summary>
            /// The first check combines the request owner, the ZDO owner, whether this peer owns
            /// the ZDO, and the enabled, trusted-operations and range checks. A live container
            /// passes whether the sender is someone other than this peer; a data chest passes true.
            /// Each later branch returns as soon as its request kind is decided, so the order of
            /// the checks matters.
            /// </summary>
            public bool CanApply(ChestRequest r)
            {
                if (!ChestOperationRules.Authorized(r.Owner, _zdo.GetOwner(), Owns(_zdo), Enabled && TrustedOperations() && (_data == null ? Authorized(_c, _sender, Sender(_sender), _sender != ZNet.GetUID(), ChestRegistry.ServerRange) : AuthorizedData(_data, _sender, Sender(_sender), true, ChestRegistry.ServerRange)))) return false;
                // A sort needs a chest that is not a tombstone and a lock stamp matching the
                // inventory's current stamp, so a sort based on an outdated view is refused.
                if (r.Kind == ReqKind.Sort) return (_data != null || _c.GetComponent<TombStone>() == null) && r.LockStamp == LockStampInventory(_inventory);
                // Fit always counts as automatic. An Open request counts as automatic only when
                // its lock stamp says so, and only then is the requested size read and checked.
                bool automatic = r.Kind == ReqKind.Fit || r.Kind == ReqKind.Open && ChestFitRules.Automatic(r.LockStamp);
                Vector2i requested = default(Vector2i);
                if (automatic)
                {
                    bool held = ChestSize.Requested(_zdo, _data != null ? _data.Prefab : _c, out requested);
                    if (!ChestFitRules.Stands(r.LockStamp, ChestSize.Settled, held, requested.x, requested.y)) return false;
                }
                if (ChestOperationRules.Edit(r.Kind)) return _data != null || _c.GetComponent<TombStone>() == null;
                var inv = _inventory;
                if (ChestOperationRules.DragPut(r)) return Unpack(r.Item as byte[]) != null;
                // Only the upper bounds are compared against the live grid size.
                if (r.X >= inv.GetWidth() || r.Y >= inv.GetHeight()) return false;
                var i = inv.GetItemAt(r.X, r.Y);
                if (r.Kind == ReqKind.Open)
                {
                    // The last argument is the number of free cells inside the requested area. For
                    // example, a requested size of 5 by 4 holding 18 items with x below 5 and y
                    // below 4 gives 20 − 18 = 2.
                    if (automatic && !ChestFitRules.StillOverflow(r.X, r.Y, requested.x, requested.y, requested.x * requested.y - inv.GetAllItems().Count(v => v.m_gridPos.x < requested.x && v.m_gridPos.y < requested.y))) return false;
                    if (!InventoryActions.Movable(i, false)) return false;
                    // The item in the cell must still match the key the client saw, so a swapped
                    // item is refused.
                    if (OperationKey(i) != r.Key) return false;
                    if (ChestTrashRules.Take(r) && !ChestTrashRules.Exact(r.Amount, i.m_stack)) return false;
                    return true;
                }
                var item = Unpack(r.Item as byte[]);
                if (item == null) return false;
                if (r.SimilarOnly && !InventoryActions.HasSimilar(inv, item)) return false;
                // The target cell's stack (0 when empty), its max stack or else the incoming
                // item's, whether it is occupied, whether the two items are compatible, and
                // whether the target can be moved all go into the amount. A trash return must be
                // able to take the exact amount; any other put needs at least one.
                int amount = ChestOperationRules.PutAmount(
                    r.Amount,
                    i != null ? i.m_stack : 0,
                    i != null ? i.m_shared.m_maxStackSize : item.m_shared.m_maxStackSize,
                    i != null,
                    i != null && InventoryActions.Compatible(item, i),
                    i != null && !InventoryActions.Movable(i, false),
                    r.FillOnly);
                if (ChestTrashRules.Return(r)) return ChestTrashRules.Exact(r.Amount, amount);
                return amount > 0;
            }

            /// <summary>
            /// Handles the request kinds that move no items, and reports 1 or 0 through Moved.
            /// </summary>
            public int Execute(ChestRequest r)
            {
                Moved = 0;
                MovedData = null;
                if (r.Kind == ReqKind.Sort)
                {
                    // Moved becomes 1 only if the merge or sort calls the callback.
                    if (r.Key == "merge") InventoryActions.Merge(_inventory, false, () => Moved = 1);
                    else InventoryActions.SortShared(_inventory, r.Key, () => Moved = 1);
                }
                else if (r.Kind == ReqKind.Label) { Own.Set(_zdo, "mw.inventory.label", r.Key.Substring(1)); Moved = 1; }
                else if (r.Kind == ReqKind.Crafting) { Own.Set(_zdo, "mw.inventory.crafting", r.Key == "1"); Moved = 1; }
                else if (r.Kind == ReqKind.Fit)
                {
                    // Only the peer that owns the ZDO resizes; anyone else reports 0 moved.
                    if (!Owns(_zdo)) return 0;
                    if (ChestSize.FitInside(_zdo, _data != null ? _data.Prefab : _c, _inventory)) Moved = 1;
                    if (_data == null) { _c.m_width = _inventory.GetWidth(); _c.m_height = _inventory.GetHeight(); }
                }
                return Moved;
            }

            /// <summary>
            /// Collects every item whose request key matches. When OperationVersion is not 0, only
            /// the item at X,Y qualifies. A matching cell item is moved to the front so it is taken
            /// first. The amount is capped by the purpose's LimitTake, with Use treated as Open.
            /// </summary>
            public int Remove(ChestRequest r, out object data)
            {
                data = null;
                Moved = 0;
                MovedData = null;
                var inv = _inventory;
                var first = inv.GetItemAt(r.X, r.Y);
                var all = inv.GetAllItems().Where(i => RequestKey(i, r) == r.Key && (r.OperationVersion == 0 || ReferenceEquals(i, first))).ToList();
                if (first != null && RequestKey(first, r) == r.Key) { all.Remove(first); all.Insert(0, first); }
                if (all.Count == 0) return 0;
                var limit = ChestAccess.Of(r.Purpose == ChestPurpose.Use ? ChestPurpose.Open : r.Purpose)?.LimitTake;
                int amount = limit == null ? r.Amount : Math.Min(r.Amount, limit(inv, all[0].m_shared.m_name, r.Amount));
                if (amount <= 0) return 0;
                // The clone is taken before anything is removed, so the packed result still
                // describes the item when its last stack leaves the inventory.
                var sample = all[0].Clone();
                try
                {
                    ItemDrop.ItemData debited = null;
                    // The stack size is read as 0 once an item has left the inventory. Each
                    // RemoveItem also fires AfterMove, and the count callback copies the cheat
                    // flag of the last stack that was debited onto the sample.
                    ChestTake.Remove(all, amount, s => inv.m_inventory.Contains(s) ? s.m_stack : 0, (s, n) => { debited = s; bool removed = inv.RemoveItem(s, n); Action changed = AfterMove; if (changed != null) changed(); return removed; }, n =>
                    {
                        if (n > 0) InventoryStackRules.PreserveCheatFlag(sample, debited);
                        Moved += n;
                    });
                }
                finally
                {
                    // This runs in finally, so a removal that stops part way still packs what
                    // actually left. For example, callbacks reporting 20 and then 10 give Moved 30
                    // and a packed stack of 30.
                    if (Moved > 0) { sample.m_stack = Moved; MovedData = Pack(sample); }
                }
                data = MovedData;
                return Moved;
            }

            /// <summary>
            /// Returns the packed byte length of the first matching item with its stack set to the
            /// request amount, with an amount of 0 or less counted as 1. A request other than Open,
            /// or one with no matching item, returns 0.
            /// </summary>
            public int Size(ChestRequest r)
            {
                if (r.Kind != ReqKind.Open) return 0;
                var item = _inventory.GetAllItems().FirstOrDefault(i => RequestKey(i, r) == r.Key);
                if (item == null) return 0;
                var copy = item.Clone();
                copy.m_stack = Math.Max(1, r.Amount);
                return Pack(copy).Length;
            }

            /// <summary>
            /// When OperationVersion is not 0, the add goes to X,Y with the request's FillOnly and
            /// SimilarOnly rules, and a drag-put places any remainder anywhere. When it is 0, the
            /// add first only fills existing stacks and then places the rest anywhere. For example,
            /// 50 requested with 35 filled leads to a second call for 15.
            /// </summary>
            public int Add(ChestRequest r)
            {
                Moved = 0;
                MovedData = null;
                var incoming = Unpack((byte[])r.Item);
                if (incoming == null) return 0;
                Action<int> changed = n => Moved += n;
                if (r.OperationVersion != 0)
                {
                    AddSafe(_inventory, incoming, r.Amount, r.X, r.Y, r.FillOnly, false, r.SimilarOnly, changed);
                    if (ChestOperationRules.DragPut(r) && Moved < r.Amount) AddSafe(_inventory, incoming, r.Amount - Moved, -1, -1, false, false, false, changed, true);
                }
                else
                {
                    AddSafe(_inventory, incoming, r.Amount, -1, -1, true, false, false, changed);
                    if (Moved < r.Amount) AddSafe(_inventory, incoming, r.Amount - Moved, -1, -1, false, false, false, changed);
                }
                return Moved;
            }
        }

        /// <summary>
        /// Holds one player's id, position and dead flag.
        /// </summary>
        private sealed class Who
        {
            public long PlayerId;
            public Vector3 Position;
            public bool Dead;
        }

        private static partial class Patches
        {
            /// <summary>
            /// Runs first, and returns false when an earlier prefix has already cancelled the
            /// original. FilterNativeHeld can drop or rewrite the package even when the mod is off.
            /// After that, the package is filtered record by record only when a chest is sequenced
            /// or natively held. A client write to a sequenced or frozen ZDO is rejected, and any
            /// exception drops the whole package.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            static bool ZdoDataPre(ref ZPackage pkg, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!FilterNativeHeld(ref pkg)) return false;
                if (!On()) return true;
                if (Sequencing.Count == 0 && NativeHeld.Count == 0 || pkg == null) return true;
                try
                {
                    var raw = pkg.GetArray();
                    var filtered = ZdoRecordRules.Filter(raw, (user, id) => ChestAuthorityRules.RejectClientWrite(true, true, Sequencing.Contains(new ZDOID(user, id)) || NativeFrozen(new ZDOID(user, id))));
                    // The package is replaced only when the filter returned a different array.
                    if (!ReferenceEquals(filtered, raw)) pkg = new ZPackage(filtered);
                    return true;
                }
                catch (Exception) { return false; }
            }

            /// <summary>
            /// A durable native hold lets only Server take ownership, and this check runs even when
            /// the mod is off. On a client, BlocksClientOwner decides for sequenced chests. On the
            /// server, a frozen ZDO may change owner only through _nativeGrant, and a held data
            /// chest not at all. A sequenced chest passing to a non-server owner is retired and
            /// marked NativeOnly, and then the change goes ahead.
            /// </summary>
            [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner))]
            [HarmonyPrefix]
            static bool OwnerPre(ZDO __instance, long uid, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (DurableNativeHold(__instance) && uid != Server) return false;
                if (!On()) return true;
                if (uid == Server) return true;
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return !ChestAuthorityRules.BlocksClientOwner(false, Sequenced(__instance), uid, Server);
                }
                if (NativeFrozen(__instance.m_uid)) return ReferenceEquals(_nativeGrant, __instance);
                if (DataChests.TryGetValue(__instance.m_uid, out var data) && HeldData(data)) return false;
                if (ChestAuthorityRules.MustRetireForOwner(true, Sequencing.Contains(__instance.m_uid), uid, Server))
                {
                    Retire(__instance, "OwnerPre");
                    NativeOnly.Add(__instance.m_uid);
                }
                return true;
            }

            /// <summary>
            /// Reads of the items key pass through ChestPublicationRules.Shown using the ZDO's
            /// fence value. _rawRead bypasses this, and so does a null result.
            /// </summary>
            [HarmonyPatch(typeof(ZDO), nameof(ZDO.GetByteArray), new[] { typeof(int), typeof(byte[]) })]
            [HarmonyPostfix]
            static void ItemsReadPost(ZDO __instance, int hash, ref byte[] __result)
            {
                if (!On()) return;
                if (_rawRead || hash != ZDOVars.s_items || __result == null) return;
                __result = ChestPublicationRules.Shown(__result, __instance.GetInt(FenceHash));
            }

            /// <summary>
            /// Covers the out-parameter overload by running the same filter.
            /// </summary>
            [HarmonyPatch(typeof(ZDO), nameof(ZDO.GetByteArray), new[] { typeof(int), typeof(byte[]) }, new[] { ArgumentType.Normal, ArgumentType.Out })]
            [HarmonyPostfix]
            static void ItemsReadOutPost(ZDO __instance, int hash, ref byte[] value) { if (!On()) return; ItemsReadPost(__instance, hash, ref value); }

            /// <summary>
            /// Runs last, so it sees bytes that earlier prefixes have already changed. Items writes
            /// to a durably held chest are blocked unless _rawWrite is set, even when the mod is
            /// off. For a sequenced chest, the bytes get the ledger appended: the committing
            /// Store's own Attempt and Ledger, or else the ledger already stored, so that native
            /// saves keep it.
            /// </summary>
            [HarmonyPatch(typeof(ZDO), nameof(ZDO.Set), new[] { typeof(int), typeof(byte[]) })]
            [HarmonyPrefix, HarmonyPriority(Priority.Last)]
            static bool ItemsWritePre(ZDO __instance, int hash, ref byte[] bytes, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!_rawWrite && hash == ZDOVars.s_items && DurableNativeHold(__instance)) return false;
                if (!On()) return true;
                if (_rawWrite || hash != ZDOVars.s_items || !Sequencing.Contains(__instance.m_uid)) return true;
                bool known;
                var ledger = ReadLedger(__instance, out known);
                var writer = _publishing;
                bool writingChest = writer != null && ReferenceEquals(writer.Zdo, __instance);
                // If the ledger cannot be read or the chest is uncertain, Commit's own write
                // throws and is caught in Commit, which leaves the verdict to Finish. Any other
                // writer retires the chest and writes normally.
                if (!known || Uncertain.Contains(__instance.m_uid))
                {
                    if (writingChest) throw new ChestPublicationUncertain();
                    Retire(__instance, "ItemsWritePre");
                    return true;
                }
                if (writingChest) bytes = writer.Attempt.Writing(bytes, writer.Ledger);
                else bytes = ChestPublicationRules.Join(bytes, ChestLedgerRules.Write(ledger.Applied, ledger.Spent, ledger.Stamp));
                return true;
            }

            /// <summary>
            /// Acts only while _safeInsertion names this inventory and this item. SimilarOnly
            /// refuses an inventory without a similar item, and otherwise the add runs only if
            /// AmountAt allows more than 0.
            /// </summary>
            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
            [HarmonyPrefix, HarmonyPriority(Priority.Last)]
            static bool SafeInsertionPre(global::Inventory __instance, ItemDrop.ItemData item, int amount, int x, int y, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                var safe = _safeInsertion;
                if (safe == null || !ReferenceEquals(safe.Inventory, __instance) || !ReferenceEquals(safe.Item, item)) return true;
                if (safe.SimilarOnly && !InventoryActions.HasSimilar(__instance, item)) return false;
                return safe.AmountAt(item, amount, x, y, InventoryActions.PlaceRows(__instance)) > 0;
            }

            /// <summary>
            /// NoteGrant runs on the server before the On check, so grants are noted even when the
            /// mod is off. Native RPCs must pass authentication. A guarded RPC whose claimed sender
            /// is not the peer it arrived from is dropped.
            /// </summary>
            [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RPC_RoutedRPC))]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            static bool RoutedPre(ZRoutedRpc __instance, ZRpc rpc, ZPackage pkg, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (__instance.m_server && pkg != null) NoteGrant(__instance, rpc, pkg);
                if (!On()) return true;
                if (!__instance.m_server || pkg == null) return true;
                if (!AuthenticateNative(__instance, rpc, pkg)) return false;
                NoteNativeUse(pkg);
                if (!RoutedSender.TryPeek(pkg, Guarded, out _, out var sender)) return true;
                if (ChestAuthRules.Authentic(true, sender, RoutedSender.ArrivalPeer(__instance, rpc))) return true;
                MwLog.Debug("chest packet dropped: sender does not match its connection");
                return false;
            }

            /// <summary>
            /// A client binds its vouch to the new peer and the server binds its hello. A failure
            /// is logged by exception type only.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
            [HarmonyPostfix]
            static void NewConnectionPost(ZNet __instance, ZNetPeer peer)
            {
                try { if (!__instance.IsServer()) BindVouch(peer); else BindHello(peer); }
                catch (Exception e) { MwLog.Debug("chest vouch bind failed: " + e.GetType().Name); }
            }

            /// <summary>
            /// Nothing is finalised when the world failed to load.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), "ServerLoadWorld")]
            [HarmonyPostfix]
            static void ServerLoadWorldPost()
            {
                if (ZNet.m_loadError) return;
                LoadedReceipts.End();
                RetiredStore();
            }

            /// <summary>
            /// On() is called again after _closing is set, so it runs with the closing flag in
            /// place.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
            [HarmonyPrefix]
            static void ShutdownPre()
            {
                if (!On()) return;
                _closing = true;
                On();
            }

            /// <summary>
            /// Runs without an On check, so no session, pending, retired or loaded-chest state
            /// carries over to the next connection.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
            [HarmonyPostfix]
            static void NetGonePost()
            {
                _vouched = 0;
                _operationsVouched = 0;
                _session = 0;
                _live = false;
                _closing = false;
                _custodyAsked = false;
                _custodyDue = 0;
                _closed = null;
                _closedDirty = false;
                Pending.Clear();
                _loadedPlayer = null;
                ClearRestoreGeneration();
                ResetLoadedChests();
                ResetRetired();
                Forget();
                NativeOnly.Clear();
                DataLoaded.Clear();
                NativeShown.Clear();
                StackMergeDiagnostics.Clear();
            }

            /// <summary>
            /// Only the local player's pending escrow is restored, and a failure is logged.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.Load), typeof(ZPackage))]
            [HarmonyPostfix]
            static void PlayerLoadPost(Player __instance)
            {
                if (!On()) return;
                try
                {
                    if (ReferenceEquals(__instance, Player.m_localPlayer)) RestorePending(__instance);
                }
                catch (Exception e) { MwLog.Debug("chest escrow restore failed: " + e.GetType().Name); }
            }

            /// <summary>
            /// With the mod off, only the shortfalls of the loaded local player are staged. With it
            /// on, pending entries are saved and marked Saved for this player, and then acks and
            /// shortfalls are staged for the profile write.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.Save), typeof(ZPackage))]
            [HarmonyPrefix]
            static void PlayerSavePre(Player __instance)
            {
                if (!On())
                {
                    if (ReferenceEquals(__instance, _loadedPlayer) && ReferenceEquals(__instance, Player.m_localPlayer)) CompensationShortfalls.Stage();
                    return;
                }
                try
                {
                    if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
                    SavePending(__instance);
                    foreach (var entry in Pending.Entries) if (entry.State.PlayerId == __instance.GetPlayerID()) entry.State.Saved = true;
                    Acks.Stage(__instance.GetPlayerID());
                    CompensationShortfalls.Stage();
                }
                catch (Exception e) { MwLog.Debug("chest escrow save failed: " + e.GetType().Name); }
            }

            /// <summary>
            /// Acts only after a successful save of the current game profile. Acks are released,
            /// and unrecoverable shortfalls logged, only when the file read back from disk is
            /// confirmed to hold the player data; otherwise they stay held.
            /// </summary>
            [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
            [HarmonyPostfix]
            static void ProfileSavedPost(PlayerProfile __instance, bool __result)
            {
                bool on = On();
                if (!on && !CompensationShortfalls.HasPending) return;
                try
                {
                    if (!__result || Game.instance == null || !ReferenceEquals(__instance, Game.instance.GetPlayerProfile())) return;
                    var saved = __instance.LoadPlayerDataFromDisk();
                    if (saved != null && ChestAckRules.SavedHolds(saved.GetArray(), __instance.m_playerData))
                    {
                        if (on) Acks.Written(__instance.GetPlayerID());
                        foreach (var (requestId, amount) in CompensationShortfalls.Written()) MwLog.Warn("Chest take compensation unrecoverable (no proven delivery still in the bag): " + amount + " request " + requestId);
                    }
                    else MwLog.Debug("chest acknowledgements held: saved character file not confirmed");
                }
                catch (Exception e) { MwLog.Debug("chest ack release failed: " + e.GetType().Name); }
            }

            /// <summary>
            /// _dropSource is set for the duration of OnDestroyed, and the finalizer clears it even
            /// if OnDestroyed throws.
            /// </summary>
            [HarmonyPatch(typeof(Container), nameof(Container.OnDestroyed))]
            [HarmonyPrefix]
            static void DestroyedPre(Container __instance)
            {
                if (!On()) return;
                AnnounceGone(__instance);
                _dropSource = DropSource(__instance);
            }

            [HarmonyPatch(typeof(Container), nameof(Container.OnDestroyed))]
            [HarmonyFinalizer]
            static void DestroyedEnd(Exception __exception) { _dropSource = null; }

            [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
            [HarmonyPostfix]
            static void DropItemPost(ItemDrop __result) { if (!On()) return; MarkDrop(__result); }

            /// <summary>
            /// __state is set to null first, so the finalizer always receives a value, even when an
            /// earlier prefix cancelled the pickup.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
            [HarmonyPrefix]
            static bool PickupPre(Humanoid __instance, GameObject go, out PickedDrop __state, bool __runOriginal = true)
            {
                __state = null;
                if (!__runOriginal) return false;
                return PickingUp(__instance, go, out __state);
            }

            /// <summary>
            /// A finalizer runs even when Pickup throws, so PickedUp sees every PickingUp result.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
            [HarmonyFinalizer]
            static void PickupEnd(PickedDrop __state) { PickedUp(__state); }

            [HarmonyPatch(typeof(Container), "Awake")]
            [HarmonyPostfix]
            static void AwakePost(Container __instance) { if (!On()) return; Track(__instance); }

            /// <summary>
            /// Removes the container from every tracking collection. On the server its ZDO is also
            /// retired, which does not happen when there is no ZDO or no network.
            /// </summary>
            [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.OnDestroy))]
            [HarmonyPrefix]
            static void ViewGonePre(ZNetView __instance)
            {
                if (!On()) return;
                if (!Views.TryGetValue(__instance, out var c)) return;
                Views.Remove(__instance);
                Chests.Remove(c);
                Fixed.Remove(c);
                Asks.Remove(c);
                Handing.Remove(c);
                var z = __instance.GetZDO();
                if (z == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                Retire(z, "ViewGonePre");
            }

            /// <summary>
            /// Runs even when the mod is off, so NativeOnly entries for the view are unloaded in
            /// every case.
            /// </summary>
            [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.OnDestroy))]
            [HarmonyPostfix]
            static void ViewGonePost(ZNetView __instance) { NativeOnly.Unload(__instance); }

            /// <summary>
            /// A reset ZDO is handled the same way as a destroyed view.
            /// </summary>
            [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.ResetZDO))]
            [HarmonyPrefix]
            static void ViewResetPre(ZNetView __instance) { if (!On()) return; ViewGonePre(__instance); }

            [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.ResetZDO))]
            [HarmonyPostfix]
            static void ViewResetPost(ZNetView __instance) { NativeOnly.Unload(__instance); }
        }
    }
}

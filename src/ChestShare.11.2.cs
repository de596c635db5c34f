/*
 * Keeps the static state and RPC names behind a shared-chest system, a Store that applies one
 * chest request, and two Harmony prefixes that guard ZDO data and ownership. Store works against
 * either a live Container or a DataChest. Begin captures the prior state, CanApply checks
 * authorization and bounds, and Execute, Remove or Add change the inventory. Commit then publishes
 * the result and reads it back, and Rollback restores the captured state. The prefixes drop
 * incoming client records for chests that are sequenced or frozen, and block, permit or retire
 * owner changes depending on peer role and chest state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using Newtonsoft.Json;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static partial class ChestShare
    {
        /// <summary>
        /// Most RPC names go through ChestAuthRules.Name. OperationRpc and CapabilityRpc below are
        /// used as the literal strings.
        /// </summary>
        public static readonly string ReqRpc = ChestAuthRules.Name("MW_ChestReq"), RepRpc = ChestAuthRules.Name("MW_ChestRep");
        private static readonly string EnrollRpc = ChestAuthRules.Name("MW_ChestEnroll");
        private static readonly string ActionRpc = ChestAuthRules.Name("MW_ChestAction");
        private static readonly string OperationRpc = "MW_ChestOperation.6";
        private static readonly string CapabilityRpc = "MW_ChestCapability.6";
        /// <summary>
        /// Keyed by the live Container; each entry stores an owner UID and an Until value.
        /// </summary>
        private static readonly Dictionary<Container, Capability> CapableOwners = new Dictionary<Container, Capability>();
        private sealed class Capability
        {
            public long Owner;
            public double Until;
        }
        private static readonly string SessionRpc = ChestAuthRules.Name("MW_ChestSession"), GoneRpc = ChestAuthRules.Name("MW_ChestGone");
        private static readonly string AckRpc = ChestAuthRules.Name("MW_ChestAck"), KeepRpc = ChestAuthRules.Name("MW_ChestKeep");
        private static readonly string QueryRpc = ChestAuthRules.Name("MW_ChestQuery");
        private static readonly string GoneSrvRpc = ChestAuthRules.Name("MW_ChestGoneSrv"), AckSrvRpc = ChestAuthRules.Name("MW_ChestAckSrv");
        private static readonly string VouchRpc = ChestAuthRules.Name("MW_ChestVouch");
        private static readonly string CustodyRpc = ChestAuthRules.Name("MW_ChestCustody"), CustodyReplyRpc = ChestAuthRules.Name("MW_ChestCustodyReply");
        /// <summary>
        /// Keyed by a long id with a double value per id.
        /// </summary>
        private static readonly Dictionary<long, double> CustodyAnswered = new Dictionary<long, double>();
        /// <summary>
        /// Each base name expands to three entries: bare, ".3" and ".4". For example, "MW_ChestReq"
        /// yields "MW_ChestReq", "MW_ChestReq.3" and "MW_ChestReq.4", so the nine bases give 27
        /// names.
        /// </summary>
        private static readonly string[] OldNames = new[] { "MW_ChestReq", "MW_ChestRep", "MW_ChestSession",
            "MW_ChestGone", "MW_ChestAck", "MW_ChestKeep", "MW_ChestQuery", "MW_ChestGoneSrv", "MW_ChestAckSrv" }
            .SelectMany(n => new[] { n, n + ".3", n + ".4" }).ToArray();
        /// <summary>
        /// Holds stable hashes of 16 RPC names: the three vanilla container requests plus 13 of
        /// this class's names. VouchRpc, CustodyRpc, BootRpc and the Native names are not included.
        /// Static initializers run in textual order, so every name field used here must be declared
        /// above this line, or it would still be null when hashed.
        /// </summary>
        private static readonly HashSet<int> Guarded = new HashSet<int>(new[]
            { "RPC_RequestOpen", "RPC_RequestTakeAll", "RPC_RequestStack", ReqRpc, RepRpc, SessionRpc, GoneRpc,
                AckRpc, KeepRpc, QueryRpc, GoneSrvRpc, AckSrvRpc, OperationRpc, CapabilityRpc, EnrollRpc, ActionRpc }
            .Select(n => n.GetStableHashCode()));
        /// <summary>
        /// ZDO ids in this set have incoming client data records rejected by ZdoDataPre, and
        /// OwnerPre checks them when ownership changes.
        /// </summary>
        private static readonly HashSet<ZDOID> Sequencing = new HashSet<ZDOID>();
        private static readonly Dictionary<ZDOID, uint> Checked = new Dictionary<ZDOID, uint>();
        /// <summary>
        /// Per-transfer record of the chest, item, player and delivery progress. Newtonsoft
        /// serialization skips BulkSettled.
        /// </summary>
        public sealed class PendingState
        {
            public Container Chest;
            public Vector2i Target;
            public byte[] Wire;
            public long PlayerId;
            public long WorldId;
            public ZDOID ChestId;
            public byte[] ItemWire;
            public string ItemKey;
            public bool TimeoutLogged;
            public long LastOwner;
            public bool FromGone;
            public bool ServerIncomplete;
            public int RetryCount;
            public int Delivered;
            public bool Saved;
            public bool NeedsReconciliation;
            public bool Unproven;
            public bool WaitToasted;
            public Func<ItemDrop.ItemData, int, int> Receiver;
            /// <summary>
            /// JsonIgnore keeps this delegate out of the serialized form.
            /// </summary>
            [JsonIgnore] public Action<int> BulkSettled;
            public bool DropSet;
            public Vector3 DropAt;
        }
        private sealed class Ask
        {
            public double Next;
            public int Count;
            public int Rounds;
            public long Owner;
            public bool Open;
        }
        /// <summary>
        /// Routes every ZDO write through Held, which throws InvalidOperationException unless
        /// Owns(zdo) is true. A write on a chest this peer does not own therefore fails loudly
        /// instead of landing silently.
        /// </summary>
        private static class Own
        {
            private static ZDO Held(ZDO zdo)
            {
                if (!Owns(zdo)) throw new InvalidOperationException("chest write without ownership");
                return zdo;
            }
            internal static void Set(ZDO zdo, int hash, long value) { Held(zdo).Set(hash, value); }
            /// <summary>
            /// The int overload passes false as the third ZDO.Set argument, unlike the other
            /// overloads.
            /// </summary>
            internal static void Set(ZDO zdo, int hash, int value) { Held(zdo).Set(hash, value, false); }
            internal static void Set(ZDO zdo, int hash, bool value) { Held(zdo).Set(hash, value); }
            internal static void Set(ZDO zdo, int hash, float value) { Held(zdo).Set(hash, value); }
            internal static void Set(ZDO zdo, int hash, byte[] value) { Held(zdo).Set(hash, value); }
            internal static void Set(ZDO zdo, string name, string value) { Held(zdo).Set(name, value); }
            internal static void Set(ZDO zdo, string name, bool value) { Held(zdo).Set(name, value); }
            /// <summary>
            /// Writes the item blob with _rawWrite raised for the duration of the Set call.
            /// </summary>
            internal static void Items(ZDO zdo, byte[] bytes)
            {
                Held(zdo);
                // Saving the previous flag and restoring it in finally keeps an outer raw write
                // raised when calls nest, and resets it even if Set throws.
                bool was = _rawWrite;
                _rawWrite = true;
                try { zdo.Set(ZDOVars.s_items, bytes); } finally { _rawWrite = was; }
            }
        }
        private static readonly Dictionary<Container, Ask> Asks = new Dictionary<Container, Ask>();
        private static readonly Dictionary<Container, double> Handing = new Dictionary<Container, double>();
        private static readonly string BootRpc = ChestAuthRules.Name("MW_ChestBoot");
        private static readonly ChestNativeLoads<object, ZDOID> NativeOnly = new ChestNativeLoads<object, ZDOID>();
        private static readonly Dictionary<ZDOID, ZDO> StoredChests = new Dictionary<ZDOID, ZDO>();
        private static readonly Dictionary<long, double> HelloDue = new Dictionary<long, double>();
        private static readonly HashSet<long> CapablePeers = new HashSet<long>();
        private static readonly HashSet<long> LoggedHellos = new HashSet<long>();
        private static readonly Dictionary<ZNetPeer, double> VouchedPeers = new Dictionary<ZNetPeer, double>();
        private static readonly Dictionary<Container, uint> Seen = new Dictionary<Container, uint>();
        private static readonly Dictionary<Container, ChestOwner> Owners = new Dictionary<Container, ChestOwner>();
        private static readonly Dictionary<Container, Dictionary<long, double>> Sessions = new Dictionary<Container, Dictionary<long, double>>();
        private static readonly ChestPending<PendingState> Pending = new ChestPending<PendingState>();
        private static readonly System.Random Ids = new System.Random();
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
        /// <summary>
        /// Applies one chest request as a transaction. When _data is null it works on the live
        /// Container _c; otherwise it works on the DataChest, and _c stays null. Callers use Begin,
        /// then CanApply, then Execute, Remove or Add, then Commit or Rollback on the same
        /// instance, because the captured before-state lives in its fields.
        /// </summary>
        private sealed class Store : IChestOperations, IChestStore, IChestProgress, IChestCommit
        {
            private readonly Container _c;
            private readonly DataChest _data;
            private readonly ZDO _zdo;
            private readonly global::Inventory _inventory;
            private readonly long _sender;
            private ChestSnapshot<ItemDrop.ItemData> _before;
            private (ItemDrop.ItemData, bool)[] _cheatedBefore;
            private ReqKind _kind;
            private Action _grid;
            private string _label;
            private bool _crafting;
            private byte[] _storedBefore;
            internal ChestSaveAttempt Attempt;
            internal byte[] Ledger;
            internal Container Container { get { return _c; } }
            internal ZDO Zdo { get { return _zdo; } }
            public Store(Container c, long sender) { _c = c; _sender = sender; _zdo = c.m_nview.GetZDO(); _inventory = c.m_inventory; }
            public Store(DataChest chest, long sender)
            {
                _data = chest;
                _sender = sender;
                _zdo = chest.Zdo;
                _inventory = chest.Inventory;
            }
            /// <summary>
            /// Records the request kind and the stored item bytes before anything else. It then
            /// refuses a ZDO marked Uncertain by throwing ChestPublicationUncertain.
            /// </summary>
            public void Begin(ChestRequest r)
            {
                _kind = r.Kind;
                var z = _zdo;
                _storedBefore = StoredItems(z);
                if (Uncertain.Contains(z.m_uid)) throw new ChestPublicationUncertain();
                // Label and Crafting touch only one ZDO value, so only that value is saved for
                // Rollback.
                if (r.Kind == ReqKind.Label) { _label = z.GetString("mw.inventory.label", ""); return; }
                if (r.Kind == ReqKind.Crafting) { _crafting = z.GetBool("mw.inventory.crafting", true); return; }
                // Snapshots each item's stack and grid position, and separately its m_cheated
                // flag, so Rollback can put both back.
                _before = ChestSnapshot<ItemDrop.ItemData>.Capture(_inventory.m_inventory,
                    i => i.m_stack, i => i.m_gridPos.x, i => i.m_gridPos.y);
                _cheatedBefore = _inventory.m_inventory.Select(item => (item, item.m_cheated)).ToArray();
                // Only Fit changes the grid size, so only Fit gets a closure that restores it.
                if (r.Kind == ReqKind.Fit) _grid = ChestSize.Remember(z, _inventory);
                _deferred = _c;
            }
            /// <summary>
            /// Publishes the inventory and decides success by reading the stored bytes back, not by
            /// whether the save threw. ChestSaveAttempt starts from the bytes captured in Begin.
            /// Exceptions from BeforeSave or the save itself are swallowed, and Attempt.Finish
            /// compares what is stored now.
            /// </summary>
            public bool Commit(ChestOwner ledger)
            {
                ZDO z = _zdo;
                Attempt = new ChestSaveAttempt(_storedBefore);
                Ledger = LedgerBytes(ledger);
                _deferred = null;
                // _publishing points at this store only while the save runs, and finally always
                // clears it.
                _publishing = this;
                try {
                    if (BeforeSave != null) BeforeSave();
                    // A live container saves through Container.Save. A data chest serializes its
                    // inventory into a ZPackage and writes the bytes through Own.Items, which
                    // requires ownership.
                    if (_data == null) _c.Save();
                    else {
                        ZPackage p = new ZPackage();
                        _inventory.Save(p);
                        Own.Items(z, Attempt.Writing(p.GetArray(), Ledger));
                    }
                } catch (Exception) {} finally {
                    _publishing = null;
                }
                ChestPublication result = Attempt.Finish(() => StoredItems(z));
                // An Uncertain outcome marks the ZDO via HoldUncertain and throws. Later Begin
                // calls on it then throw as well.
                if (result == ChestPublication.Uncertain) {
                    HoldUncertain(z);
                    throw new ChestPublicationUncertain();
                }
                if (result != ChestPublication.Committed) return false;
                // Only after a confirmed commit is the applied ledger handed to TrackRetire. The
                // new DataRevision is then stored as the last revision seen, so the container's
                // own revision check does not reload its own save as a remote change.
                TrackRetire(z, ledger.AppliedLedger(int.MaxValue), true);
                if (_data == null) _c.m_lastRevision = z.DataRevision;
                else _data.Revision = z.DataRevision;
                return true;
            }
            /// <summary>
            /// Undoes the effect of Execute, Remove or Add using the state from Begin. Label and
            /// Crafting are written back through Own, so this throws if ownership was lost.
            /// </summary>
            public void Rollback()
            {
                _deferred = null;
                ZDO z = _zdo;
                if (_kind == ReqKind.Label) { Own.Set(z, "mw.inventory.label", _label); return; }
                if (_kind == ReqKind.Crafting) { Own.Set(z, "mw.inventory.crafting", _crafting); return; }
                // _before stays null when Begin returned early or threw before the snapshot, and
                // then there is nothing to restore.
                if (_before == null) return;
                global::Inventory inv = _inventory;
                _before.Restore(inv.m_inventory, (item, stack) => item.m_stack = stack,
                    (item, x, y) => item.m_gridPos = new Vector2i(x, y));
                if (_cheatedBefore != null) foreach (var p in _cheatedBefore) p.Item1.m_cheated = p.Item2;
                // Changed runs with _deferred set to this container, then _deferred is cleared in
                // finally. Exceptions from it are swallowed so the grid and weight steps still
                // run.
                try { _deferred = _c; inv.Changed(false, false); } catch (Exception) {} finally { _deferred = null; }
                // The grid closure restores the size first, and only then are the live container's
                // width and height copied from the inventory.
                if (_grid != null) { _grid(); if (_data == null) { _c.m_width = inv.GetWidth(); _c.m_height = inv.GetHeight(); } }
                try { inv.UpdateTotalWeight(); } catch (Exception) {}
            }

            public int Moved { get; private set; }
            public object MovedData { get; private set; }
            /// <summary>
            /// Returns false unless ChestOperationRules.Authorized accepts the owner fields and the
            /// sender passes Authorized or AuthorizedData with a 5f argument. After that, each
            /// request kind gets its own checks.
            /// </summary>
            public bool CanApply(ChestRequest r)
            {
                bool authorized = ChestOperationRules.Authorized(
                    r.Owner, _zdo.GetOwner(), Owns(_zdo), Enabled && TrustedOperations()
                    && (_data == null ? Authorized(_c, _sender, Sender(_sender), _sender != ZNet.GetUID(), 5f)
                        : AuthorizedData(_data, _sender, Sender(_sender), true, 5f)));
                if (!authorized) return false;
                // Sort is refused on a live TombStone container, and the request's lock stamp must
                // match the inventory's current stamp.
                if (r.Kind == ReqKind.Sort) return (_data != null || _c.GetComponent<TombStone>() == null) && r.LockStamp == LockStampInventory(_inventory);
                Vector2i shape = default(Vector2i);
                // A Fit, or a Take whose lock stamp ChestFitRules marks as automatic, must also
                // pass Stands against the requested shape.
                bool automatic = r.Kind == ReqKind.Fit || r.Kind == ReqKind.Take && ChestFitRules.Automatic(r.LockStamp);
                if (automatic && !ChestFitRules.Stands(r.LockStamp, ChestSize.Settled,
                    ChestSize.Requested(_zdo, _data != null ? _data.Prefab : _c, out shape), shape.x, shape.y)) return false;
                if (ChestOperationRules.Edit(r.Kind)) return _data != null || _c.GetComponent<TombStone>() == null;
                global::Inventory i = _inventory;
                // Coordinates at or past the width or height are rejected before GetItemAt is
                // called.
                if (r.X >= i.GetWidth() || r.Y >= i.GetHeight()) return false;
                ItemDrop.ItemData here = i.GetItemAt(r.X, r.Y);
                if (r.Kind == ReqKind.Take)
                {
                    // The free-cell count is limited to the requested shape. For a 5×4 shape with
                    // 18 items inside it, the count is 20 − 18 = 2, and that count goes to
                    // StillOverflow.
                    if (automatic && !ChestFitRules.StillOverflow(r.X, r.Y, shape.x, shape.y,
                        shape.x * shape.y - i.GetAllItems().Count(q => q.m_gridPos.x < shape.x && q.m_gridPos.y < shape.y)))
                        return false;
                    return InventoryActions.Movable(here, false) && OperationKey(here) == r.Key;
                }
                // Any other kind is a put. The carried item must unpack, must have a similar item
                // present when SimilarOnly is set, and PutAmount must allow more than zero.
                ItemDrop.ItemData carried = Unpack(r.Item as byte[]);
                return carried != null && (!r.SimilarOnly || InventoryActions.HasSimilar(i, carried))
                    && ChestOperationRules.PutAmount(r.Amount, here != null ? here.m_stack : 0,
                        here != null ? here.m_shared.m_maxStackSize : carried.m_shared.m_maxStackSize,
                        here != null, here != null && InventoryActions.Compatible(carried, here),
                        here != null && !InventoryActions.Movable(here, false), r.FillOnly) > 0;
            }
            /// <summary>
            /// Handles the kinds that need no item transfer, and reports 1 in Moved when something
            /// changed. Take and put requests fall through all the branches and return 0 here;
            /// Remove and Add handle them.
            /// </summary>
            public int Execute(ChestRequest r)
            {
                Moved = 0;
                MovedData = null;
                if (r.Kind == ReqKind.Sort)
                {
                    // Key "merge" selects merging, and any other key sorts by category. The
                    // callback sets Moved only if the inventory changed.
                    if (r.Key == "merge") InventoryActions.Merge(_inventory, false, () => Moved = 1);
                    else InventoryActions.Sort(_inventory, false, InventorySortMode.Category, () => Moved = 1);
                }
                else if (r.Kind == ReqKind.Label) { Own.Set(_zdo, "mw.inventory.label", r.Key.Substring(1)); Moved = 1; }
                else if (r.Kind == ReqKind.Crafting) { Own.Set(_zdo, "mw.inventory.crafting", r.Key == "1"); Moved = 1; }
                else if (r.Kind == ReqKind.Fit)
                {
                    // Fit resizes the ZDO, so without ownership it returns 0 before touching
                    // anything. The live container's width and height are synced whether or not
                    // FitInside reported a change.
                    if (!Owns(_zdo)) return 0;
                    if (ChestSize.FitInside(_zdo, _data != null ? _data.Prefab : _c, _inventory)) Moved = 1;
                    if (_data == null) { _c.m_width = _inventory.GetWidth(); _c.m_height = _inventory.GetHeight(); }
                }
                return Moved;
            }
            /// <summary>
            /// Removes up to r.Amount items that match r.Key and returns the count taken. The moved
            /// items are packed into data as one stack.
            /// </summary>
            public int Remove(ChestRequest r, out object data)
            {
                data = null;
                Moved = 0;
                MovedData = null;
                global::Inventory inv = _inventory;
                ItemDrop.ItemData first = inv.GetItemAt(r.X, r.Y);
                // With OperationVersion 0 any matching stack may be drawn from. Otherwise only the
                // stack at X,Y qualifies.
                var stacks = inv.GetAllItems().Where(i => RequestKey(i, r) == r.Key
                    && (r.OperationVersion == 0 || i == first)).ToList();
                // Moving the stack at X,Y to the front makes the take drain it first.
                if (first != null && RequestKey(first, r) == r.Key) { stacks.Remove(first); stacks.Insert(0, first); }
                if (stacks.Count == 0) return 0;
                // The sample is cloned before any removal, so its data survives even if its stack
                // empties.
                ItemDrop.ItemData sample = stacks[0].Clone();
                byte[] planned = null;
                try
                {
                    ItemDrop.ItemData debited = null;
                    // The amount callback reports 0 for a stack already gone from the inventory.
                    // The debit callback remembers which stack it touched, removes from it and
                    // runs AfterMove. The settle callback copies that stack's cheat flag onto the
                    // sample and adds n to Moved.
                    ChestTake.Remove(stacks, r.Amount, s => inv.m_inventory.Contains(s) ? s.m_stack : 0,
                        (s, n) => {
                            debited = s;
                            bool removed = inv.RemoveItem(s, n);
                            Action after = AfterMove;
                            if (after != null) after();
                            return removed; }, n => {
                            if (n > 0) InventoryStackRules.PreserveCheatFlag(sample, debited);
                            Moved += n; });
                }
                finally
                {
                    // Runs even if the removal throws, so MovedData still holds a packed stack for
                    // the amount actually taken. For example, if 40 were taken, the sample is
                    // packed with m_stack 40. The out parameter is set only on normal return.
                    if (Moved > 0)
                    {
                        sample.m_stack = Moved;
                        planned = Pack(sample);
                        MovedData = planned;
                    }
                }
                data = MovedData;
                return Moved;
            }

            /// <summary>
            /// Estimates the packed byte size of a take by cloning the first matching item in
            /// inventory order. Amount 0 or less is treated as 1; every other kind returns 0.
            /// </summary>
            public int Size(ChestRequest r)
            {
                if (r.Kind != ReqKind.Take) return 0;
                ItemDrop.ItemData first = _inventory.GetAllItems().FirstOrDefault(i => RequestKey(i, r) == r.Key);
                if (first == null) return 0;
                ItemDrop.ItemData planned = first.Clone();
                planned.m_stack = Math.Max(1, r.Amount);
                return Pack(planned).Length;
            }
            /// <summary>
            /// Unpacks the carried item and adds up to r.Amount of it, and returns the number
            /// placed. Returns 0 if the item does not unpack.
            /// </summary>
            public int Add(ChestRequest r)
            {
                Moved = 0;
                MovedData = null;
                ItemDrop.ItemData carried = Unpack((byte[])r.Item);
                if (carried == null) return 0;
                Action<int> moved = n => Moved += n;
                if (r.OperationVersion != 0)
                {
                    AddSafe(_inventory, carried, r.Amount, r.X, r.Y, r.FillOnly, false, r.SimilarOnly, moved);
                }
                else
                {
                    // Version-0 requests place items in two passes without a target cell: first
                    // with fill-only set, then without it for the rest. For example, Amount 20
                    // with 12 placed in the first pass leaves 8 for the second.
                    AddSafe(_inventory, carried, r.Amount, -1, -1, true, false, false, moved);
                    if (Moved < r.Amount)
                        AddSafe(_inventory, carried, r.Amount - Moved, -1, -1, false, false, false, moved);
                }
                return Moved;
            }
        }
        private sealed class Who
        {
            public long PlayerId;
            public Vector3 Position;
            public bool Dead;
        }
        private sealed class QueryRetry
        {
            public double Next;
            public int Attempts;
        }

        private static readonly Dictionary<KeyValuePair<ZDOID, long>, QueryRetry> Queries = new Dictionary<KeyValuePair<ZDOID, long>, QueryRetry>();
        private static bool _compatibleLogged = true;
        private static readonly HashSet<Container> Chests = new HashSet<Container>();
        private static readonly HashSet<Container> Fixed = new HashSet<Container>();
        private static readonly Dictionary<ZNetView, Container> Views = new Dictionary<ZNetView, Container>();
        private static readonly Dictionary<ZDOID, Container> Found = new Dictionary<ZDOID, Container>();
        private static readonly HashSet<ZDOID> Uncertain = new HashSet<ZDOID>();
        private static readonly ChestReceiptRules Receipts = new ChestReceiptRules();
        private static readonly List<SavedTransfer> Kept = new List<SavedTransfer>();
        private static readonly HashSet<long> GroundAsked = new HashSet<long>();
        private static readonly Dictionary<Container, uint> Unreadable = new Dictionary<Container, uint>();
        private sealed class Outgoing
        {
            public long Id;
            public ReqKind Kind;
            public int Amount;
            public bool Operation;
            public double RetryAt;
            public PendingState State;
        }
        private static readonly Dictionary<Container, float> Paced = new Dictionary<Container, float>();
        /// <summary>
        /// Stable hash of the vanilla take-all response RPC name.
        /// </summary>
        private static readonly int TakeAllGrant = "RPC_TakeAllResponse".GetStableHashCode();
        private static readonly Dictionary<ZDOID, DataChest> DataChests = new Dictionary<ZDOID, DataChest>();
        private static readonly Dictionary<ZDOID, ZDO> DataLoaded = new Dictionary<ZDOID, ZDO>();
        private static readonly Dictionary<ZDOID, Ask> DataAsks = new Dictionary<ZDOID, Ask>();
        private static readonly Dictionary<int, PrivateArea> WardPrefabs = new Dictionary<int, PrivateArea>();
        /// <summary>
        /// Starts at −1, a value no real count takes.
        /// </summary>
        private static int _wardPrefabCount = -1;
        private static readonly int DropSourceHash = "mw_chest_drop".GetStableHashCode();
        private static readonly ChestReceiptRules Pickups = new ChestReceiptRules();
        private static readonly HashSet<long> ReconcilePickups = new HashSet<long>();
        private sealed class SafeInsertion
        {
            public global::Inventory Inventory;
            public ItemDrop.ItemData Item;
            public bool FillOnly;
            public bool Player;
            public bool SimilarOnly;
        }
        private static readonly string NativePrepareRpc = ChestAuthRules.Name("MW_ChestNativePrepare");
        private static readonly string NativeReadyRpc = ChestAuthRules.Name("MW_ChestNativeReady");
        private static readonly string NativeExecuteRpc = ChestAuthRules.Name("MW_ChestNativeExecute");
        private static readonly int NativeHash = "mw_chest_native_handback".GetStableHashCode();
        private static readonly int NativeRevisionHash = "mw_chest_native_revision".GetStableHashCode();
        private static readonly Dictionary<ZDOID, NativeTransfer> NativeTransfers = new Dictionary<ZDOID, NativeTransfer>();
        private static readonly HashSet<ZDOID> NativeHeld = new HashSet<ZDOID>();
        private static readonly Dictionary<ZDOID, NativeRest> NativeRests = new Dictionary<ZDOID, NativeRest>();
        private static readonly Dictionary<ZDOID, NativeReturn> NativeReturns = new Dictionary<ZDOID, NativeReturn>();
        private static readonly Dictionary<Container, ReturnAsk> ReturnAsks = new Dictionary<Container, ReturnAsk>();
        private static double _reshareDue = double.PositiveInfinity;
        private static readonly Dictionary<ZDOID, NativeIncoming> NativeIncomingChests = new Dictionary<ZDOID, NativeIncoming>();
        private static readonly Dictionary<ZNetView, uint> NativeShown = new Dictionary<ZNetView, uint>();
        private static readonly ChestPrefabCache<ContainerPrefabInfo> ContainerPrefabs = new ChestPrefabCache<ContainerPrefabInfo>();
        private static readonly LoadedReceiptRules LoadedReceipts = new LoadedReceiptRules();
        private static readonly ChestReconciliationRules Reconciliation = new ChestReconciliationRules();
        private static readonly HashSet<string> ReconcileReceipts = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> ReconcileAnswered = new HashSet<string>(StringComparer.Ordinal);
        private static partial class Patches
        {
            /// <summary>
            /// Runs before every other prefix on incoming ZDO data. When another prefix has already
            /// cancelled the original, it keeps it cancelled, and FilterNativeHeld can drop the
            /// whole package.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool ZdoDataPre(ref ZPackage pkg, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!FilterNativeHeld(ref pkg)) return false;
                // Passes through unchanged when the feature is off, when nothing is sequenced or
                // held, or when there is no package.
                if (!On() || (Sequencing.Count == 0 && NativeHeld.Count == 0) || pkg == null) return true;
                try
                {
                    byte[] bytes = pkg.GetArray();
                    // Drops each record whose id is sequenced or natively frozen. A new package is
                    // built only when Filter returns a different array.
                    byte[] filtered = ZdoRecordRules.Filter(bytes, (user, id) =>
                        ChestAuthorityRules.RejectClientWrite(true, true,
                            Sequencing.Contains(new ZDOID(user, id)) || NativeFrozen(new ZDOID(user, id))));
                    if (filtered != bytes) pkg = new ZPackage(filtered);
                    return true;
                }
                catch (Exception) { return false; }
            }
            /// <summary>
            /// Guards ZDO ownership changes. A durable native hold lets only Server take ownership.
            /// Off, or a change to Server, always passes. A client defers to BlocksClientOwner.
            /// </summary>
            [HarmonyPatch(typeof(ZDO), "SetOwner")]
            [HarmonyPrefix]
            private static bool OwnerPre(ZDO __instance, long uid, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (DurableNativeHold(__instance) && uid != Server) return false;
                if (!On() || uid == Server) return true;
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                    return !ChestAuthorityRules.BlocksClientOwner(false, Sequenced(__instance), uid, Server);
                // On the server, a frozen chest changes owner only when this ZDO is the current
                // _nativeGrant, and a held data chest refuses any change.
                if (NativeFrozen(__instance.m_uid)) return _nativeGrant == __instance;
                DataChest rd;
                if (DataChests.TryGetValue(__instance.m_uid, out rd) && HeldData(rd)) return false;
                // If a sequenced chest must be retired for the new owner, it is retired and
                // recorded in NativeOnly before the change is allowed.
                if (ChestAuthorityRules.MustRetireForOwner(true, Sequencing.Contains(__instance.m_uid), uid, Server))
                {
                    Retire(__instance);
                    NativeOnly.Add(__instance.m_uid);
                }
                return true;
            }
        }
    }
}

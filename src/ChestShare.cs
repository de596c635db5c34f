/*
 * Brokers shared chest storage on both server and clients. On turns sharing on or off by calling
 * Start or Stop when the enabled state changes, and Stop retires every sequenced chest, writes the
 * per-world closing books and then clears all shared state through Forget. Chests are found by an
 * identity stored in two ZDO fields, first among tracked Container objects and then among all
 * world ZDOs through a lazily built index. Retire moves a chest out of sequencing: it reads its
 * ledger, keeps unreadable bytes as recovery files and records the result in the closing books,
 * which Evidence later reads back. Separately, clients put kept compensation items back into the
 * player's bag, topping up existing stacks before filling empty cells, and roll back if the kept
 * record cannot be retired.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static partial class ChestShare
    {
        /// <summary>
        /// Finds the bag items that a delivered Give receipt put there, for compensation. Stackable
        /// items match every stack with the same stack identity, but only when a bag count was
        /// recorded before delivery. Single items must carry the receipt's take identity in custom
        /// data, and exactly one must match. Any other case, including a null item, a non-Give
        /// receipt, no delivered units or an automatic take, yields an empty array.
        /// </summary>
        private static ItemDrop.ItemData[] CompensationMatches(IEnumerable<ItemDrop.ItemData> items, ItemDrop.ItemData item, ChestRequest request, SavedTransfer receipt)
        {
            if (item == null || receipt.Kind != TransferKind.Give || receipt.Delivered <= 0 || !PlainBagTake(request))
                return Array.Empty<ItemDrop.ItemData>();
            if (item.m_shared.m_maxStackSize > 1)
                return receipt.BagCountBefore >= 0 ? MatchingStacks(items, item).ToArray() : Array.Empty<ItemDrop.ItemData>();
            // Built from the world, chest identity, player and receipt id, so an item stamped by
            // another chest or another receipt never matches.
            string identity = TakeIdentity(receipt.WorldId, receipt.ChestUser, receipt.ChestObject, receipt.PlayerId, receipt.Id);
            // Taking two is enough to tell a unique match from a duplicate. Two stamped items with
            // the same identity fail the check below.
            ItemDrop.ItemData[] exact = items.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_customData.TryGetValue(TakeIdentityKey, out string value) && value == identity).Take(2).ToArray();
            // A single match is accepted only if it is still one unstackable unit, so a changed or
            // merged item is not treated as the delivered one.
            return exact.Length == 1 && exact[0].m_shared.m_maxStackSize == 1 && exact[0].m_stack == 1 ? exact : Array.Empty<ItemDrop.ItemData>();
        }

        /// <summary>
        /// True only for manual or command takes whose lock stamp the fit rules do not mark as
        /// automatic.
        /// </summary>
        private static bool PlainBagTake(ChestRequest request) =>
            (request.Purpose == ChestPurpose.Manual || request.Purpose == ChestPurpose.Command) &&
            !ChestFitRules.Automatic(request.LockStamp);

        /// <summary>
        /// Evaluated lazily, so callers see the inventory as it is when they enumerate. Empty and
        /// unstackable entries never match, even if their identity is the same.
        /// </summary>
        private static IEnumerable<ItemDrop.ItemData> MatchingStacks(IEnumerable<ItemDrop.ItemData> items, ItemDrop.ItemData item)
        {
            // The target's identity is computed once, not once per candidate.
            string key = InventoryStackRules.StackIdentity(item);
            return items.Where(stack => stack.m_shared.m_maxStackSize > 1 && stack.m_stack > 0 && InventoryStackRules.StackIdentity(stack) == key);
        }

        /// <summary>
        /// Returns the units of matching stacks already in the bag before the first delivery of a
        /// plain stackable Give. Null means no baseline, which happens once units were delivered,
        /// for unstackable items, automatic or trash takes, and non-Give kinds. Example: matching
        /// stacks of 20 and 5 give 25.
        /// </summary>
        internal static int? StackTakeBagCount(IEnumerable<ItemDrop.ItemData> items, ItemDrop.ItemData item, ChestRequest request, int delivered)
        {
            return delivered != 0 || request.Kind != TransferKind.Give || item.m_shared.m_maxStackSize <= 1 || !PlainBagTake(request) || ChestTrashRules.Take(request) ? (int?)null : MatchingStacks(items, item).Sum(stack => stack.m_stack);
        }

        /// <summary>
        /// Only the first landing sets the baseline. Later landings add units but keep the count
        /// taken before anything arrived.
        /// </summary>
        internal static void RecordBagLanding(PendingState state, int units, int? bagCountBefore)
        {
            if (state.Delivered == 0)
                state.BagCountBefore = bagCountBefore;
            state.Delivered += units;
        }

        /// <summary>
        /// Units dropped on the ground are not in the bag, so the transfer drops its bag baseline
        /// while the delivered count still grows.
        /// </summary>
        private static void RecordGroundLanding(PendingState state, int units)
        {
            state.BagCountBefore = null;
            state.Delivered += units;
        }

        /// <summary>
        /// Two items are equivalent if they can merge, or if they differ only in slot, hand markers
        /// or durability.
        /// </summary>
        private static bool CompensationEquivalent(ItemDrop.ItemData a, ItemDrop.ItemData b, ChestRequest request) =>
            InventoryStackRules.CanMerge(a, b) || CompensationKey(a, request) == CompensationKey(b, request);

        /// <summary>
        /// Works on a clone, so the caller's item keeps its slot markers and durability. Zeroing
        /// durability makes worn and fresh copies share a key.
        /// </summary>
        private static string CompensationKey(ItemDrop.ItemData item, ChestRequest request)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_customData.Remove("mw.inventory.slot");
            copy.m_customData.Remove("mw.equipment.hand");
            copy.m_customData.Remove("mw.equipment.offhand");
            copy.m_durability = 0;
            return RequestKey(copy, request);
        }

        /// <summary>
        /// Places refund units of item into the inventory and returns how many did not fit. It
        /// first tops up compatible stacks that are neither equipped nor slot-assigned, then puts
        /// fresh copies into empty cells row by row within PlaceRows. Example: refund 50, max stack
        /// 20, one held stack of 15 gives room 5, leaving 45. Empty cells then take 20, 20 and 5,
        /// and 0 is returned.
        /// </summary>
        private static int FillCompensation(global::Inventory inventory, ItemDrop.ItemData item, int refund)
        {
            foreach (ItemDrop.ItemData held in inventory.m_inventory.Where(i =>
                InventoryActions.Compatible(item, i) && !i.m_equipped && !Slots.Assigned(i)))
            {
                // Room is never negative, even for an overfull held stack, and never more than
                // what is still owed.
                int room = Math.Min(refund, Math.Max(0, held.m_shared.m_maxStackSize - held.m_stack));
                // The cheat flag is carried over only when units actually move into the held
                // stack.
                if (room > 0) InventoryStackRules.PreserveCheatFlag(held, item);
                held.m_stack += room;
                refund -= room;
                if (refund == 0)
                    return 0;
            }
            int limit = InventoryActions.PlaceRows(inventory);
            for (int y = 0; y < limit && refund > 0; y++)
            for (int x = 0; x < inventory.m_width && refund > 0; x++)
            {
                // An occupied cell is skipped. Only cells with no item at that grid position get a
                // new copy.
                if (inventory.m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
                    continue;
                ItemDrop.ItemData copy = item.Clone();
                copy.m_equipped = false;
                copy.m_gridPos = new Vector2i(x, y);
                // Math.Max(1, …) keeps each copy at one unit or more, even if the max stack size
                // is zero or negative, so refund always shrinks.
                copy.m_stack = Math.Min(refund, Math.Max(1, item.m_shared.m_maxStackSize));
                inventory.m_inventory.Add(copy);
                refund -= copy.m_stack;
            }
            return refund;
        }

        /// <summary>
        /// Client-side pass that returns items kept under this world's chest-compensation source to
        /// a living player's bag. It is throttled through _nextCompensation. For each kept item the
        /// bag is snapshotted, filled, and the placed units are retired from the kept store. On any
        /// failure the snapshot is restored and the pass stops, leaving the rest for a later pass.
        /// </summary>
        private static void ReturnCompensationCustody(Player player)
        {
            if (player == null || ZNet.instance == null || ZNet.instance.IsServer() || player.IsDead() || Now < _nextCompensation)
                return;
            // The next pass is scheduled before any work, so a failing pass is not retried at
            // once.
            _nextCompensation = Now + 1;
            string source = KeptRules.Source("inventory-chest-compensation", ZNet.instance.GetWorldUID());
            global::Inventory inventory = player.GetInventory();
            foreach (CyriBex.Core.InventoryPersistence.KeptItem kept in CyriBex.Core.InventoryPersistence.Kept(player, source))
            {
                // Stack sizes and grid positions are captured per kept item, so a rollback undoes
                // only this item's changes.
                var backup = ChestSnapshot<ItemDrop.ItemData>.Capture(inventory.m_inventory,
                    i => i.m_stack, i => i.m_gridPos.x, i => i.m_gridPos.y);
                // Cheat flags are saved separately because FillCompensation may change them on
                // held stacks.
                var customs = inventory.m_inventory.Select(item => (item, cheated: item.m_cheated)).ToArray();
                try
                {
                    int refund = FillCompensation(inventory, kept.Item, kept.Item.m_stack);
                    int removed = kept.Item.m_stack - refund;
                    // If nothing fit, the bag is full. The kept record stays whole and the next
                    // kept item is tried.
                    if (removed == 0)
                        continue;
                    // Only the placed units are retired, so a partly placed item keeps its
                    // remainder in custody. A refused retirement is turned into an exception to
                    // force the rollback.
                    if (!CyriBex.Core.InventoryPersistence.Retire(player, source, kept.Id, removed))
                        throw new InvalidOperationException("chest refund retirement unavailable");
                }
                catch (Exception error)
                {
                    backup.Restore(inventory.m_inventory, (i, stack) => i.m_stack = stack, (i, x, y) => i.m_gridPos = new Vector2i(x, y));
                    foreach (var (item, cheated) in customs)
                        item.m_cheated = cheated;
                    // The change notification after a rollback is best effort. Its failure must
                    // not hide the warning below.
                    try { inventory.Changed(false, false); } catch (Exception) { }
                    MwLog.WarnOnce("chest-refund:" + kept.Id, "Chest refund retained: " + error.GetType().Name);
                    return;
                }
                try { inventory.Changed(false, false); }
                catch (Exception error) { MwLog.Warn("Chest refund notification failed: " + error.GetType().Name); }
            }
        }

        [Conditional("DEBUG")]
        private static void TraceBagChange(string action, string source, ItemDrop.ItemData item, int units)
        {
        }

        /// <summary>
        /// The server itself always counts as supported. Any other peer must be in CapablePeers. A
        /// dedicated server also needs its own protocol to be ready and the peer's RPC table to
        /// hold the native-ready RPC hash. Elsewhere, membership alone is enough.
        /// </summary>
        private static bool Supports(long peer)
        {
            if (peer == Server)
                return true;
            if (!CapablePeers.Contains(peer))
                return false;
            if (ZNet.instance.IsServer() && ZNet.instance.IsDedicated())
            {
                if (!_protocolReady)
                    return false;
                ZNetPeer target = ZNet.instance.GetPeer(peer);
                return target?.m_rpc?.m_functions != null && target.m_rpc.m_functions.ContainsKey(NativeReadyRpc.GetStableHashCode());
            }
            return true;
        }

        /// <summary>
        /// _rawRead is raised only for the duration of the read and then set back to its previous
        /// value, even on exception. This keeps nested calls correct.
        /// </summary>
        private static byte[] StoredItems(ZDO zdo)
        {
            bool open = _rawRead;
            _rawRead = true;
            try { return zdo.GetByteArray(ZDOVars.s_items, null); }
            finally { _rawRead = open; }
        }

        /// <summary>
        /// The server's own UID on a server, the routed server peer id on a client, and 0 when
        /// neither is available.
        /// </summary>
        private static long Server => ZNet.instance != null && ZNet.instance.IsServer()
            ? ZNet.GetUID()
            : ZRoutedRpc.instance?.GetServerPeerID() ?? 0L;

        /// <summary>
        /// Only a server creates a session id, lazily, from the first eight bytes of a new Guid
        /// with the sign bit cleared, so it is never negative. On a client this getter returns
        /// whatever _session holds. A masked value of 0 would simply be regenerated on the next
        /// read.
        /// </summary>
        private static long SessionId
        {
            get
            {
                if (_session == 0 && ZNet.instance != null && ZNet.instance.IsServer())
                    _session = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
                return _session;
            }
        }

        /// <summary>
        /// Edge-triggered. Start or Stop runs only when the wanted state differs from _live. A stop
        /// that is not caused by closing also asks for custody.
        /// </summary>
        private static bool On()
        {
            bool enabled = Enabled && !_closing;
            if (enabled == _live)
                return enabled;
            // _live is updated before Start or Stop runs, so a throwing start is logged once and
            // not retried on every call.
            _live = enabled;
            try
            {
                if (enabled)
                    Start();
                else
                {
                    Stop();
                    if (!_closing)
                        AskCustody();
                }
            }
            catch (Exception error)
            {
                MwLog.Warn("shared chests " + (enabled ? "start" : "stop") + " failed: " + error.GetType().Name);
            }
            return enabled;
        }

        /// <summary>
        /// Only chests with a ZDO are tracked. Tombstones, wagons, chests with a root override and
        /// pieces without WearNTear are kept out of Fixed, but they are still tracked and have
        /// their RPCs bound.
        /// </summary>
        private static void Track(Container c)
        {
            if (c == null || c.m_nview == null || c.m_nview.GetZDO() == null)
                return;
            Chests.Add(c);
            Views[c.m_nview] = c;
            NativeOnly.Track(c.m_nview, c.m_nview.GetZDO().m_uid);
            if (c.GetComponent<TombStone>() == null && c.m_wagon == null && c.m_rootObjectOverride == null &&
                (c.GetComponent<Piece>() == null || c.GetComponent<WearNTear>() != null))
                Fixed.Add(c);
            BindRpcs(c, true);
        }

        /// <summary>
        /// Resets custody requests, prunes old recovery files on the server, refreshes data chests
        /// and then tracks every loaded container.
        /// </summary>
        private static void Start()
        {
            _custodyAsked = false;
            _custodyDue = 0;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                try { ChestRecoveryFiles.Prune(RecoveryPath, DateTime.UtcNow); }
                catch (Exception error) { MwLog.Debug("chest evidence not pruned: " + error.GetType().Name); }
            }
            var loaded = new List<Container>();
            ChestRegistry.Loaded(loaded);
            RefreshDataChests(false, true);
            foreach (Container c in loaded)
                Track(c);
        }

        private static void Stop()
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                if (ZDOMan.instance != null)
                    foreach (ZDOID uid in Sequencing.ToArray())
                        Retire(ZDOMan.instance.GetZDO(uid));
                SaveClosed();
                Revoke();
            }
            // Each later cleanup step is wrapped on its own, so a failure there does not stop RPC
            // unbinding and Forget.
            try { SaveForLocalPlayer(); }
            catch (Exception error) { MwLog.Warn("chest escrow not written to the character: " + error.GetType().Name); }
            try { CloseOrphan(); }
            catch (Exception error) { MwLog.Debug("chest view not closed: " + error.GetType().Name); }
            foreach (Container c in Chests)
                UnbindRpcs(c);
            UnbindGone();
            Forget();
        }

        /// <summary>
        /// Drops all per-session state so the next Start begins from scratch.
        /// </summary>
        private static void Forget()
        {
            Chests.Clear();
            Fixed.Clear();
            Views.Clear();
            Found.Clear();
            Sequencing.Clear();
            Checked.Clear();
            Asks.Clear();
            Handing.Clear();
            LogSequencing(false);
            // With this set, the first incompatible peer after a restart is logged again.
            _compatibleLogged = true;
            HelloDue.Clear();
            CapablePeers.Clear();
            LoggedHellos.Clear();
            VouchedPeers.Clear();
            CapableOwners.Clear();
            Sessions.Clear();
            Owners.Clear();
            Seen.Clear();
            Unreadable.Clear();
            Destroying.Clear();
            Uncertain.Clear();
            StoredChests.Clear();
            // Forces FindStoredChest to rebuild its identity index on next use.
            _identitiesIndexed = false;
            Paced.Clear();
            CustodyAnswered.Clear();
            DataChests.Clear();
            DataAsks.Clear();
            NativeReturns.Clear();
            ReturnAsks.Clear();
            _nextDataScan = 0;
            // Infinity means no reshare is scheduled.
            _reshareDue = double.PositiveInfinity;
            _nativeFast = 0;
            ClearWardPrefabs();
            NativeTransfers.Clear();
            NativeHeld.Clear();
            NativeRests.Clear();
            NativeIncomingChests.Clear();
            _forced = null;
            _deferred = null;
            _viewed = null;
            _gateChest = null;
            RefusalLog.Clear();
            ForgetAddGuard();
            _fitChest = null;
            _fitAsked = false;
            _nextFit = 0;
            GroundAsked.Clear();
        }

        /// <summary>
        /// Requires the ZDO's sequenced flag and boot stamp to be active for this session per the
        /// authority rules. On a server the chest must also be in the local Sequencing set, so a
        /// flag left by an earlier session does not count.
        /// </summary>
        private static bool Sequenced(ZDO zdo)
        {
            return zdo != null &&
                ChestAuthorityRules.Active(zdo.GetBool(SequencedHash, false), zdo.GetLong(BootHash, 0L), SessionId, Enabled) &&
                (ZNet.instance == null || !ZNet.instance.IsServer() || Sequencing.Contains(zdo.m_uid));
        }

        /// <summary>
        /// Missing identity fields read as 0. A null ZDO gives ZDOID.None.
        /// </summary>
        private static ZDOID Identity(ZDO zdo) =>
            zdo == null ? ZDOID.None : new ZDOID(zdo.GetLong(IdentityUserHash, 0L), (uint)zdo.GetInt(IdentityObjectHash, 0));

        /// <summary>
        /// Uses the Found cache when the cached chest is still valid and still carries the
        /// identity. Otherwise it scans Chests and updates or drops the cache entry to match the
        /// result.
        /// </summary>
        private static Container FindChest(ZDOID identity)
        {
            if (identity.IsNone())
                return null;
            Func<Container, bool> value = chest => chest != null && chest.m_nview != null && chest.m_nview.IsValid() && Identity(chest.m_nview.GetZDO()) == identity;
            Container known;
            if (Found.TryGetValue(identity, out known) && value(known))
                return known;
            known = Chests.FirstOrDefault(value);
            if (known != null)
                Found[identity] = known;
            else
                Found.Remove(identity);
            return known;
        }

        /// <summary>
        /// On first use, indexes every world ZDO whose prefab has a Container by its stored
        /// identity, or every ZDO when no scene is loaded. A hit must still carry the identity and
        /// still be the instance ZDOMan holds for that uid. Otherwise the entry is dropped and null
        /// is returned without a rescan.
        /// </summary>
        private static ZDO FindStoredChest(ZDOID identity)
        {
            if (identity.IsNone() || ZDOMan.instance == null)
                return null;
            if (!_identitiesIndexed)
            {
                HashSet<int> containers = ZNetScene.instance == null ? null : new HashSet<int>(
                    ZNetScene.instance.m_namedPrefabs.Where(prefab => prefab.Value != null && prefab.Value.GetComponent<Container>() != null)
                        .Select(prefab => prefab.Key));
                foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
                    if (containers == null || containers.Contains(zdo.GetPrefab()))
                    {
                        ZDOID id = Identity(zdo);
                        if (!id.IsNone())
                            StoredChests[id] = zdo;
                    }
                _identitiesIndexed = true;
            }
            ZDO found;
            if (StoredChests.TryGetValue(identity, out found) && Identity(found) == identity && ZDOMan.instance.GetZDO(found.m_uid) == found)
                return found;
            StoredChests.Remove(identity);
            return null;
        }

        private static bool Owns(ZDO zdo) =>
            zdo != null && ZNet.instance != null && ChestAuthorityRules.MayWrite(ZNet.instance.IsServer(), zdo.GetOwner(), ZNet.GetUID());

        /// <summary>
        /// One recovery location per world. It uses world 0 when no network instance exists.
        /// </summary>
        private static string RecoveryPath =>
            Path.Combine(Paths.ConfigPath, "cyribex.inventory.chestrecovery." + (ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L));

        /// <summary>
        /// Writes chest bytes to a recovery file named by the chest identity, or by the ZDO uid
        /// when there is no identity. Null or empty bytes are skipped. Errors and oversize refusals
        /// are only logged.
        /// </summary>
        private static void KeepEvidence(ZDO zdo, byte[] stored)
        {
            if (stored == null || stored.Length == 0)
                return;
            try
            {
                ZDOID id = Identity(zdo);
                string name = id.IsNone()
                    ? ChestRecoveryFiles.Name(zdo.m_uid.UserID, zdo.m_uid.ID)
                    : ChestRecoveryFiles.Name(id.UserID, id.ID);
                if (!ChestRecoveryFiles.Keep(RecoveryPath, name, stored, DateTime.UtcNow))
                    MwLog.Warn("chest evidence too large to keep");
            }
            catch (Exception error) { MwLog.Warn("chest evidence not kept: " + error.GetType().Name); }
        }

        /// <summary>
        /// Splits the stored bytes into items and a ledger trailer before the uncertainty check.
        /// This way Retire still gets the items to write back when the ledger is not trusted.
        /// Without a trailer it uses a saved ledger unless the fence says ledgers are read apart,
        /// and falls back to the loaded ledger.
        /// </summary>
        private static bool ReadRetiringLedger(ZDO zdo, byte[] stored, out byte[] items, out bool trailer, out byte[] ledger, out ChestLedger read)
        {
            read = null;
            trailer = ChestPublicationRules.Split(stored, out items, out ledger);
            bool hasLedger = trailer || (!ChestAuthorityRules.ReadsLedgerApart(zdo.GetInt(FenceHash, 0)) && SplitSavedLedger(zdo, out ledger));
            if (zdo.GetBool(UncertainHash, false) || Uncertain.Contains(zdo.m_uid))
                return false;
            if (!hasLedger)
                return RestoreLoadedLedger(zdo, out ledger, out read);
            return ledger != null && ChestLedgerRules.TryRead(ledger, out read);
        }

        /// <summary>
        /// Takes a chest out of sequencing. Local Sequencing and Checked entries are always
        /// dropped, even when this node does not own the ZDO. Only owned chests that were
        /// sequenced, fenced at 1 or uncertain are changed. Example: a sequenced chest at epoch 4
        /// with an unreadable ledger gets its bytes kept as evidence, LostEpoch raised to at least
        /// 4, epoch 5 and fence 2.
        /// </summary>
        private static void Retire(ZDO zdo, [CallerMemberName] string caller = null)
        {
            if (zdo == null || NativeFrozen(zdo.m_uid))
                return;
            Sequencing.Remove(zdo.m_uid);
            Checked.Remove(zdo.m_uid);
            try
            {
                bool sequenced = zdo.GetBool(SequencedHash, false);
                // A chest that never entered sequencing has nothing to close.
                if (!Owns(zdo) || (!sequenced && zdo.GetInt(FenceHash, 0) != 1 && !zdo.GetBool(UncertainHash, false) && !Uncertain.Contains(zdo.m_uid)))
                    return;
                long epoch = zdo.GetLong(EpochHash, 0L);
                byte[] stored = StoredItems(zdo);
                bool readable = ReadRetiringLedger(zdo, stored, out byte[] items, out bool trailer, out byte[] ledger, out ChestLedger read);
                if (!readable)
                {
                    KeepEvidence(zdo, stored);
                    Own.Set(zdo, LostEpochHash, Math.Max(zdo.GetLong(LostEpochHash, 0L), epoch));
                    NoteLost(zdo);
                }
                // An empty applied record marks an unreadable ledger.
                Own.Set(zdo, AppliedHash, readable ? ledger : new byte[0]);
                if (trailer && items != null)
                    Own.Items(zdo, items);
                if (readable)
                    ContainerWorldProjection.ClearSavedTrailer(zdo);
                if (sequenced)
                {
                    // checked makes an epoch overflow throw. The catch below then logs it, and the
                    // later writes in this block do not run.
                    Own.Set(zdo, EpochHash, checked(epoch + 1L));
                    Own.Set(zdo, SequencedHash, false);
                    Own.Set(zdo, NativeHash, 0L);
                }
                Own.Set(zdo, FenceHash, 2);
                Own.Set(zdo, UncertainHash, false);
                Uncertain.Remove(zdo.m_uid);
                LoadedChestLedgers.Remove(zdo);
                // The closing book keeps the applied replies only when the ledger was read.
                CloseBook(zdo, readable && read != null ? read.Applied : null);
            }
            catch (Exception error) { MwLog.Warn("chest not retired: " + error.GetType().Name); }
        }

        private static string ClosedPath(long world) =>
            Path.Combine(Paths.ConfigPath, "cyribex.inventory.chestclosed." + world + ".bin");

        /// <summary>
        /// Loads the closing books once per world and caches them. A world change replaces the
        /// cache and resets the dirty flag. A failed read starts an empty store, which is not
        /// marked dirty.
        /// </summary>
        private static ChestClosedStore ClosedBooks()
        {
            long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            if (_closed != null && _closedWorld == world)
                return _closed;
            _closedWorld = world;
            _closedDirty = false;
            try { _closed = ChestClosedFiles.Load(ClosedPath(world)); }
            catch (Exception error)
            {
                _closed = new ChestClosedStore();
                MwLog.Warn("chest closing books not read: " + error.GetType().Name);
            }
            return _closed;
        }

        /// <summary>
        /// Records a retired chest's epoch, lost epoch and applied replies under its identity, and
        /// schedules a save five time units later.
        /// </summary>
        private static void CloseBook(ZDO zdo, List<ChestReply> applied)
        {
            ZDOID id = Identity(zdo);
            if (id.IsNone())
                return;
            try
            {
                ClosedBooks().Close(id.UserID, id.ID, zdo.GetLong(EpochHash, 0L), zdo.GetLong(LostEpochHash, 0L), applied, UnixNow);
                _closedDirty = true;
                _nextClosedSave = Now + 5;
            }
            catch (Exception error) { MwLog.Warn("chest closing book not kept: " + error.GetType().Name); }
        }

        /// <summary>
        /// Writes the books only when something changed. The next save is pushed back 30 units even
        /// if writing fails, and the dirty flag stays set so the write is retried.
        /// </summary>
        private static void SaveClosed()
        {
            if (!_closedDirty || _closed == null)
                return;
            _nextClosedSave = Now + 30;
            try
            {
                _closed.Trim(UnixNow);
                ChestClosedFiles.Save(ClosedPath(_closedWorld), _closed);
                _closedDirty = false;
            }
            catch (Exception error) { MwLog.Warn("chest closing books not written: " + error.GetType().Name); }
        }

        /// <summary>
        /// Gives the ledger evidence for a chest identity. It accepts only identities with a
        /// negative user id and a nonzero object id. A chest still in the world sets standing and
        /// needs a sealed, certain ledger. Otherwise the closing book is used. standing can be true
        /// even when the result is false.
        /// </summary>
        private static bool Evidence(ZDOID chest, out List<ChestReply> applied, out long epoch, out long lostThrough, out bool standing)
        {
            applied = null;
            epoch = 0;
            lostThrough = 0;
            standing = false;
            if (!(chest.UserID < 0 && chest.ID != 0 && ZDOMan.instance != null))
                return false;
            ZDO zdo = FindStoredChest(chest);
            if (zdo != null)
            {
                standing = true;
                ChestLedger ledger = ReadLedger(zdo, out var sealed_);
                if (!sealed_ || Uncertain.Contains(zdo.m_uid))
                    return false;
                applied = ledger.Applied; epoch = zdo.GetLong(EpochHash, 0L); lostThrough = zdo.GetLong(LostEpochHash, 0L);
                return true;
            }
            ChestClosedStore.Book book = ClosedBooks().Find(chest.UserID, chest.ID);
            if (book == null)
                return false;
            applied = book.Applied; epoch = book.Epoch; lostThrough = book.LostThrough;
            return true;
        }

        private static void MarkUncertain(ZDO zdo)
        {
            Uncertain.Add(zdo.m_uid);
            Own.Set(zdo, UncertainHash, true);
        }

        /// <summary>
        /// Marks the chest uncertain and hands it to TrackRetire so it can be retired later.
        /// </summary>
        private static void HoldUncertain(ZDO zdo)
        {
            MarkUncertain(zdo);
            TrackRetire(zdo, null, false);
        }

        /// <summary>
        /// Only the owner retires. The native rules decide from the uncertainty flags and the
        /// recovery bytes.
        /// </summary>
        private static void RetireOrphan(ZDO zdo)
        {
            if (!Owns(zdo))
                return;
            if (ChestNativeRules.Orphaned(zdo.GetBool(UncertainHash, false) || Uncertain.Contains(zdo.m_uid), zdo.GetByteArray(RecoveryHash)))
                Retire(zdo);
        }

        /// <summary>
        /// allCapable turns false as soon as any ready peer is unsupported. Compatibility fails
        /// only after such a peer has stayed unsupported past a three-unit grace period. Example:
        /// first seen at time 10 gives due 13, so at 12 the result is still compatible, and at 14
        /// that peer is reported. Only a change from compatible to incompatible is logged.
        /// </summary>
        private static bool CompatiblePeers(out bool allCapable)
        {
            allCapable = ZNet.instance != null;
            if (!allCapable)
                return false;
            ZNetPeer incompatible = null;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady() && !Supports(peer.m_uid))
                {
                    allCapable = false;
                    if (!HelloDue.TryGetValue(peer.m_uid, out double due))
                        HelloDue[peer.m_uid] = due = Now + 3;
                    else if (Now > due)
                    {
                        incompatible = peer;
                        break;
                    }
                }
            bool compatible = incompatible == null;
            if (_compatibleLogged && !compatible)
                MwLog.Info("Shared chests: peer " + incompatible.m_uid + " has not sent a hello.");
            _compatibleLogged = compatible;
            return compatible;
        }

        /// <summary>
        /// Logs only on a change of state. The native count covers native-only chests plus data
        /// chests with a native transfer or a handed-back state.
        /// </summary>
        private static void LogSequencing(bool sequencing)
        {
            if (_sequencingLogged == sequencing)
                return;
            _sequencingLogged = sequencing;
            int dataNative = NativeOnly.Count + DataChests.Values.Count(d =>
                !NativeOnly.Contains(d.Zdo.m_uid) && (NativeTransfers.ContainsKey(d.Zdo.m_uid) || HandedBack(d.Zdo)));
            MwLog.Info("Shared chests: sequencing " + (sequencing ? "started" : "stopped") + " (sequenced=" + Sequencing.Count +
                ", native=" + dataNative + ", asking=" + (Asks.Count + DataAsks.Count) + ").");
        }

        private static bool Sequencer(Container c)
        {
            return ZNet.instance != null && c != null && c.m_nview != null && c.m_nview.IsValid() &&
                ChestAuthorityRules.MayServe(ZNet.instance.IsServer(), Sequenced(c.m_nview.GetZDO()), c.m_nview.IsOwner(),
                    Uncertain.Contains(c.m_nview.GetZDO().m_uid) || c.m_nview.GetZDO().GetBool(UncertainHash, false));
        }

        /// <summary>
        /// An already sequenced chest is skipped if this node owns it, it is certain and its data
        /// revision was already checked. Otherwise it is rechecked: a sealed ledger records the
        /// revision, and anything else retires it. A new chest needs a grant, must be owned here
        /// (or requested from its owner) and must be idle. It then claims ownership, retires old
        /// state, moves recovery bytes to a file and enrolls the inventory.
        /// </summary>
        private static void Enroll(Container c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.m_nview.m_ghost || !CanEnroll(c.m_nview.GetZDO()))
                return;
            ZDO zdo = c.m_nview.GetZDO();
            if (NativeOnly.Contains(zdo.m_uid))
                return;
            if (Sequencing.Contains(zdo.m_uid))
            {
                // A matching DataRevision means nothing was written since the last check.
                if (Owns(zdo) && !Uncertain.Contains(zdo.m_uid) && Checked.TryGetValue(zdo.m_uid, out uint answered) &&
                    answered == zdo.DataRevision)
                    return;
                bool sealed_ = false;
                if (Owns(zdo) && !Uncertain.Contains(zdo.m_uid))
                    ReadLedger(zdo, out sealed_);
                if (sealed_)
                    Checked[zdo.m_uid] = zdo.DataRevision;
                else
                    Retire(zdo);
                return;
            }
            if (!ChestGrantRules.MayEnrol(ChestGrantRules.GrantedHere(c.m_lastTakeAllTime), false))
            {
                Asks.Remove(c);
                FenceGrant(zdo.m_uid);
                return;
            }
            if (zdo.HasOwner() && !Owns(zdo))
            {
                AskFor(c, zdo);
                return;
            }
            // A chest that is open or still loading is left for a later pass.
            if (c.IsInUse() || c.m_loading)
                return;
            Asks.Remove(c);
            if (!zdo.HasOwner())
                zdo.SetOwner(Server);
            // Retire runs before enrolment so state from an earlier sequence is closed first.
            Retire(zdo);
            byte[] recovery = zdo.GetByteArray(RecoveryHash);
            if (recovery != null && recovery.Length != 0)
            {
                KeepEvidence(zdo, recovery);
                // The recovery bytes are cleared only after KeepEvidence has tried to write them
                // to a file.
                Own.Set(zdo, RecoveryHash, new byte[0]);
            }
            if (!LoadChecked(c))
                return;
            EnrollInventory(zdo, c.m_inventory);
            // The revision is stored so later changes can be told apart from the enrolled state.
            c.m_lastRevision = zdo.DataRevision;
        }
    }
}

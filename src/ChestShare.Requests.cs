/*
 * Builds and sends client requests that move items into or out of a chest whose state the server
 * peer owns, and decides whether an open chest counts as such a remote view. Each put, take or
 * edit first passes MayRequest, which records the gate stage where it stopped so Refusal and
 * WhyRefused can later name the cause in a toast and a one-time log line. Prepare builds the whole
 * request and its wire package, Hold records it as a pending escrow entry, and Transmit saves the
 * pending set to the character and sends two RPCs to the server. A put removes items from the bag
 * only after the packed item round-trips through Unpack and the request framing, and ChestCustody
 * is given callbacks to read the stack, remove it, hold the escrow and give items back. Items are
 * identified by string keys built from their fields and travel as one-slot inventory save records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static partial class ChestShare
    {
        public static bool IsRemoteView(Container c)
        {
            // && binds tighter than ||, so on the server this returns false only while ForceRemote
            // is off; every other clause needs the feature on and a valid network view.
            if (!On() || c == null || c.m_nview == null || !c.m_nview.IsValid() || !ForceRemote && ZNet.instance.IsServer()) return false;
            // The forced container skips the viewed, handing and sequencing checks below.
            if (c == _forced) return true;
            // Apart from the forced case, the chest must be the one being viewed and then either
            // be handing, be waiting natively, or be sequenced and owned by the server peer.
            return IsViewed(c) && (Handing.ContainsKey(c) ||
                   NativeWaiting(c) || Sequenced(c.m_nview.GetZDO()) && c.m_nview.GetZDO().GetOwner() == Server);
        }

        /// <summary>
        /// Runs when the panel shows the tracked chest but that chest no longer passes
        /// IsRemoteView: the tracking is cleared, and the panel is closed unless this peer owns a
        /// valid view of the chest.
        /// </summary>
        private static void CloseOrphan()
        {
            InventoryGui gui = InventoryGui.instance;
            Container open = gui != null ? gui.m_currentContainer : null;
            if (open == null || open != _viewed) return;
            if (IsRemoteView(open)) return;
            _viewed = null;
            // An owner of a valid view keeps the panel open as an ordinary local chest.
            if (open.m_nview == null || !open.m_nview.IsValid() || !open.m_nview.IsOwner()) gui.CloseContainer();
        }

        // The proven remote container of this inventory, nothing else.
        private static Container RemoteOf(global::Inventory inv)
        {
            InventoryGui gui = InventoryGui.instance;
            // The forced container is preferred only when it holds exactly this inventory;
            // otherwise the GUI's current container is tried, and either one must still pass
            // IsRemoteView.
            Container open = _forced != null && _forced.m_inventory == inv ? _forced : gui != null ? gui.m_currentContainer : null;
            return open != null && open.m_inventory == inv && IsRemoteView(open) ? open : null;
        }

        internal static bool IsRemoteInventory(global::Inventory inv)
        {
            return inv != null && RemoteOf(inv) != null;
        }

        /// <summary>
        /// Unlike RemoteOf, this looks only at the GUI's current container, never at the forced
        /// one.
        /// </summary>
        internal static bool InRemoteChest(ItemDrop.ItemData item)
        {
            InventoryGui gui = InventoryGui.instance;
            Container open = gui != null ? gui.m_currentContainer : null;
            return item != null && open != null && IsRemoteView(open) && open.m_inventory.ContainsItem(item);
        }

        /// <summary>
        /// The invariant culture and ordinal ordering make the same item give the same string on
        /// every machine, whatever its locale.
        /// </summary>
        public static string Key(ItemDrop.ItemData i)
        {
            return PlainKeyPrefix + PlainKey(i, System.Globalization.CultureInfo.InvariantCulture, StringComparer.Ordinal);
        }

        /// <summary>
        /// Fields are joined by '|'. Durability is added only for items whose max stack is 1 or
        /// less, with one decimal, so a sword at durability 50 adds "|50.0". Custom data is sorted
        /// by key with the given comparer, so {b=2, a=1} adds "|a=1|b=2".
        /// </summary>
        private static string PlainKey(ItemDrop.ItemData i, System.Globalization.CultureInfo culture, IComparer<string> order)
        {
            string k = string.Format(culture, "{0}|{1}|{2}|{3}|{4}|{5}",
                i.m_shared.m_name, i.m_quality, i.m_variant, i.m_crafterID, i.m_crafterName, i.m_worldLevel);
            if (i.m_shared.m_maxStackSize <= 1)
                k += "|" + i.m_durability.ToString("0.0", culture);
            foreach (var kv in i.m_customData.OrderBy(k2 => k2.Key, order))
                k += "|" + kv.Key + "=" + kv.Value;
            return k;
        }

        /// <summary>
        /// Key form used by operation requests, built by ChestOperationRules from the item fields,
        /// its durability and its custom data.
        /// </summary>
        private static string OperationKey(ItemDrop.ItemData i)
        {
            return ChestOperationRules.ItemKey(i.m_shared.m_name, i.m_quality, i.m_variant, i.m_crafterID,
                i.m_crafterName, i.m_worldLevel, i.m_durability, i.m_customData);
        }
        /// <summary>
        /// Rebuilds a local item's key in the same form a request used: OperationKey for operation
        /// requests, the prefixed invariant Key when the request key has that prefix, and otherwise
        /// the current-culture, default-comparer form, so the two keys can be compared.
        /// </summary>
        private static string RequestKey(ItemDrop.ItemData i, ChestRequest r)
        {
            if (r.OperationVersion != 0) return OperationKey(i);
            return (r.Key ?? "").StartsWith(PlainKeyPrefix, StringComparison.Ordinal)
                ? Key(i)
                : PlainKey(i, System.Globalization.CultureInfo.CurrentCulture, Comparer<string>.Default);
        }

        /// <summary>
        /// Network time when ZNet exists, else Unity's local time. Deadlines and capability expiry
        /// are measured against it.
        /// </summary>
        private static double Now
        {
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble; }
        }

        /// <summary>
        /// True while the GUI is holding a dragged item or a split item.
        /// </summary>
        private static bool Busy()
        {
            InventoryGui gui = InventoryGui.instance;
            return gui != null && (gui.m_dragItem != null || gui.m_splitItem != null);
        }

        // One item as an ordinary engine record (itemdata 110): the same bytes the chest stores and player saves hold.
        private static byte[] Pack(ItemDrop.ItemData item)
        {
            // A throwaway one-slot inventory is used so that Inventory.Save writes the record. The
            // clone leaves the caller's item untouched, and clearing equip state and slot keeps
            // them out of the bytes.
            var bag = new global::Inventory("req", null, 1, 1);
            var c = item.Clone();
            c.m_equipped = false;
            c.m_gridPos = Vector2i.zero;
            bag.m_inventory.Add(c);
            var save = new ZPackage();
            bag.Save(save);
            return save.GetArray();
        }

        // Strict: exactly one legitimate record must consume every envelope byte.
        private static ItemDrop.ItemData Unpack(byte[] bytes)
        {
            // Empty input and input over 1048576 bytes (1 MiB) are refused before any parsing.
            if (bytes == null || bytes.Length == 0 || bytes.Length > 1048576) return null;
            try
            {
                var source = new ZPackage(bytes);
                int version = source.ReadInt();
                // The save record starts with a version int and then an item count as ushort. Only
                // version 110 with exactly one item is accepted.
                if (version != 110 || source.ReadUShort() != 1) return null;
                // Item1 is used as the prefab name and Item2 as the item data.
                var header = ItemDrop.ItemData.Load(source, (Version.Item)version);
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(header.Item1) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Requires that every byte was consumed, that the prefab exists, a positive stack,
                // a quality from 1 up to the prefab's limit, and a variant in [0, max(1,
                // variants)), so a prefab with 0 variants accepts only variant 0.
                if (source.GetPos() != source.Size() || drop == null || header.Item2.m_stack <= 0
                    || header.Item2.m_quality <= 0 || CyriBex.UI.SlotMath.AboveQualityLimit(header.Item2.m_quality, drop.m_itemData.m_shared.m_maxQuality)
                    || header.Item2.m_variant < 0 || header.Item2.m_variant >= Math.Max(1, drop.m_itemData.m_shared.m_variants)) return null;
                var bag = new global::Inventory("req", null, 1, 1);
                // After validation the bytes are loaded again through the ordinary Inventory.Load,
                // so the returned item is built exactly as the game builds stored items.
                bag.Load(new ZPackage(bytes));
                return bag.GetAllItems().Count == 1 ? bag.GetAllItems()[0] : null;
            }
            catch (Exception)
            {
                // The ordinary game packet reader throws on a malformed or torn packet.
                Core.MwLog.Debug("chest item packet ignored");
                return null;
            }
        }

        // A request is built once, in full, before a pending entry is written. If anything here
        // throws, nothing is pending and the caller changes nothing locally.
        private static Outgoing Prepare(Container c, Player p, ReqKind kind,
            ItemDrop.ItemData item, int amount, Vector2i target, ChestRequest operation, int purpose = 0, ZDOID station = default(ZDOID))
        {
            // Pending escrow of a newly loaded player is restored before any id or entry is made
            // for them.
            if (p != _loadedPlayer) RestorePending(p);
            // The low half is cast to uint so a negative second draw cannot sign-extend over the
            // high 32 bits.
            long id = ((long)Ids.Next() << 32) | (uint)Ids.Next();
            // With Now at 100 the deadline is 102, RetryAt is 102.5, and Hold passes 102.5 and
            // 107.5 to Pending.Add.
            double deadline = Now + 2.0;
            var copy = item != null ? item.Clone() : null;
            // The packed copy carries exactly the requested count, not the whole stack.
            if (copy != null) copy.m_stack = amount;
            // This branch reads item, so a caller without an operation must supply an item.
            var request = operation ?? new ChestRequest {
                Key = Key(item),
                X = item.m_gridPos.x,
                Y = item.m_gridPos.y,
                Purpose = purpose,
                StationUser = station.UserID,
                StationObject = station.ID
            };
            // Id, kind, amount and deadline overwrite any values already set on a passed
            // operation.
            request.Id = id; request.Kind = kind; request.Amount = amount;
            request.Deadline = deadline;
            // The chest's epoch is captured at build time and travels with the request.
            request.Epoch = c.m_nview.GetZDO().GetLong(EpochHash, 0);
            var chest = Identity(c.m_nview.GetZDO());
            request.ChestUser = chest.UserID; request.ChestObject = chest.ID;
            var bytes = copy == null ? null : Pack(copy);
            // The limit is measured in UTF-8 bytes, not characters.
            if (System.Text.Encoding.UTF8.GetByteCount(request.Key) > ChestShareRules.MaxKey) throw new ArgumentException("chest item key is too large");
            // Item bytes go on the wire only for puts; a take keeps its packed copy only in the
            // pending state as ItemWire.
            var package = Wire(request, kind == ReqKind.Put ? bytes : null);
            var owner = c.m_nview.GetZDO();
            return new Outgoing {
                Id = id, Kind = kind, Amount = amount, Operation = request.OperationVersion != 0,
                RetryAt = deadline + 0.5,
                State = new PendingState { Chest = c, ChestId = chest, PlayerId = p.GetPlayerID(),
                    LastOwner = owner.GetOwner(), WorldId = ZNet.instance.GetWorldUID(), Generation = RestoreGeneration,
                    ItemWire = bytes, ItemKey = request.Key, Target = target, Wire = package.GetArray(),
                    OrderedBagDelivery = ChestBagDeliveryRules.Ordered(request) }
            };
        }

        /// <summary>
        /// The pending entry is added first, then bulk feedback tracking, whose callback is stored
        /// on the same state.
        /// </summary>
        private static void Hold(Outgoing o)
        {
            Pending.Add(o.Id, o.Kind, o.Amount, o.RetryAt, o.RetryAt + 5.0, o.State);
            o.State.BulkSettled = BulkFeedback.Track(o.Id, o.State.ChestId);
        }
        /// <summary>
        /// Any send failure is logged and the entry stays pending.
        /// </summary>
        private static void Transmit(Container c, Player p, Outgoing o)
        {
            // The escrow is already in memory, so a save problem must not turn a sent request into a phantom item loss.
            try { SavePending(p); }
            catch (Exception e) { Core.MwLog.Warn("chest escrow not written to the character yet: " + e.GetType().Name); }
            try
            {
                long server = Server;
                // The session RPC goes before the request RPC, both to the server peer. Operation
                // requests use OperationRpc and the others use ReqRpc.
                c.m_nview.InvokeRPC(server, SessionRpc, new object[] { true });
                c.m_nview.InvokeRPC(server, o.Operation ? OperationRpc : ReqRpc, new object[] { new ZPackage(o.State.Wire) });
            }
            catch (Exception e)
            {
                Core.MwLog.Warn("chest request not sent, kept pending: " + e.GetType().Name);
            }
        }
        /// <summary>
        /// Returns 0 when there is no local player, otherwise the new request id. Exceptions from
        /// Prepare are not caught here.
        /// </summary>
        private static long Send(Container c, ReqKind kind, ItemDrop.ItemData item, int amount, Vector2i target, ChestRequest operation = null, int purpose = 0, ZDOID station = default(ZDOID))
        {
            var p = Player.m_localPlayer;
            if (p == null) return 0;
            var o = Prepare(c, p, kind, item, amount, target, operation, purpose, station);
            Hold(o);
            Transmit(c, p, o);
            return o.Id;
        }

        // One whole request in its protocol order.
        internal static ZPackage Wire(ChestRequest r, byte[] item)
        {
            return new ZPackage(ChestShareRules.RequestWire(r, item));
        }
        internal static byte[] PackItem(ItemDrop.ItemData item)
        {
            return Pack(item);
        }
        internal static double NetNow { get { return Now; } }
        /// <summary>
        /// A chest with no stored epoch reads as 0.
        /// </summary>
        internal static long EpochOf(ZDO zdo) { return zdo.GetLong(EpochHash, 0); }

        // Room both for a request BEFORE it is escrowed, and for a reply BEFORE it is sent.
        private static bool OwnerRoom(Container c, long player)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return true;
            var chest = Identity(c.m_nview.GetZDO());
            var world = ZNet.instance.GetWorldUID();
            return ChestAckRules.OwnerRoom(Pending.Entries.Count(e => e.State.PlayerId == player && e.State.WorldId == world && e.State.ChestId == chest),
                Acks.Items.Count(i => i.PlayerId == player && i.World == world && i.Id > 0 && !i.Gone && i.ChestUser == chest.UserID && i.ChestObject == chest.ID));
        }
        // No room in the whole next save: nothing is escrowed, nothing is handed out, nothing is recorded applied.
        private static bool MayRequest(Container c, int purpose = 0)
        {
            // The gate chest, purpose and stage are written as the checks run, so after a false
            // result the stage shows which group failed, for WhyRefused to read.
            var me = Player.m_localPlayer;
            _gateChest = c;
            _gatePurpose = purpose;
            _gateStage = ChestGateStage.Shared;
            if (!On() || me == null || ZNet.instance == null || c == null || c.m_nview == null || !c.m_nview.IsValid()) return false;
            var zdo = c.m_nview.GetZDO();
            // Only chests that are sequenced and owned by the server peer accept requests.
            if (!Sequenced(zdo) || zdo.GetOwner() != Server) return false;
            bool sane;
            var ledger = ReadLedger(zdo, out sane);
            _gateStage = ChestGateStage.Record;
            // A ledger that does not read sanely, or a chest marked uncertain locally, stops the
            // request at the Record stage.
            if (!sane || Uncertain.Contains(zdo.m_uid)) return false;
            _gateStage = ChestGateStage.ServerRecord;
            // Anything offered now would be ambiguous after an unordered restore: wait for authority first.
            if (!ReadyRestore(me)) return false;
            long player = me.GetPlayerID();
            _gateStage = ChestGateStage.Room;
            // All three limits must pass: chest capacity over the applied ledger entries, this
            // player's owed acknowledgements and pending count, and room for this chest.
            return ChestCapacityRules.Admits(ledger.Applied, player, purpose)
                && ChestAckRules.MayRequest(Receipts.Outstanding(Acks.Items.Where(i => i.Id > 0), player), Pending.Entries.Count(e => e.State.PlayerId == player), purpose)
                && OwnerRoom(c, player);
        }

        /// <summary>
        /// Rebuilds the cause from the stage MayRequest left. When another chest was gated, or the
        /// stage is None or Shared, or there is no usable ZDO, the shared conditions are checked
        /// again from scratch.
        /// </summary>
        private static ChestRefusal WhyRefused(Container c, bool detailed, out string detail)
        {
            detail = null;
            var me = Player.m_localPlayer;
            var zdo = me != null && ZNet.instance != null && c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            if (c != _gateChest || _gateStage == ChestGateStage.None || _gateStage == ChestGateStage.Shared || zdo == null)
            {
                bool enabled = On();
                // Diagnostic text is built only when detailed is set.
                if (zdo != null && detailed) detail = "flag=" + zdo.GetBool(SequencedHash) + " session=" + (zdo.GetLong(BootHash) == SessionId && SessionId != 0) + " owner=" + zdo.GetOwner() + " server=" + Server + " handback=" + (zdo.GetLong(NativeHash) != 0) + " vouched=" + _vouched + " setting=" + (_on != null && _on.Value);
                return ChestRefusalRules.Shared(enabled, zdo != null, zdo != null && Handing.ContainsKey(c), zdo != null && zdo.GetLong(NativeHash) != 0, zdo != null && Sequenced(zdo), zdo != null && zdo.GetOwner() == Server);
            }
            if (_gateStage == ChestGateStage.Record)
            {
                bool sane;
                // The ledger is read again only to get its sanity flag.
                ReadLedger(zdo, out sane);
                if (detailed) detail = "fence=" + zdo.GetInt(FenceHash) + " epoch=" + zdo.GetLong(EpochHash) + " lostThrough=" + zdo.GetLong(LostEpochHash);
                return ChestRefusalRules.Record(sane, zdo.GetBool(UncertainHash), Uncertain.Contains(zdo.m_uid));
            }
            if (_gateStage == ChestGateStage.ServerRecord)
            {
                if (detailed) detail = "wait=" + _restoreWait + " asked=" + RestoreWatch.Asked + " module=" + Core.ModuleSetParity.ServerModule("inventory") + " protocol=" + (Core.ModuleSetParity.ServerProtocol("inventory", RestoreProtocol) ?? "none");
                return ChestRefusalRules.Restore(_restoreWait);
            }
            // Room stage: the same three counts MayRequest used are taken again from current
            // state.
            var chestLedger = ReadLedger(zdo, out bool _);
            long player = me.GetPlayerID();
            int outstanding = Receipts.Outstanding(Acks.Items.Where(i => i.Id > 0), player), local = Pending.Entries.Count(e => e.State.PlayerId == player);
            if (detailed) detail = "chestEntries=" + chestLedger.Applied.Count + " ownEntries=" + chestLedger.Applied.Count(r => r.Sender == player) + " pending=" + local + " owed=" + outstanding;
            return ChestRefusalRules.Room(ChestCapacityRules.Admits(chestLedger.Applied, player, _gatePurpose), ChestAckRules.MayRequest(outstanding, local, _gatePurpose), OwnerRoom(c, player));
        }
        private static string Refusal(Container c)
        {
            // If naming the cause throws, it stays None, and Words(None) still gives a sentence.
            var cause = ChestRefusal.None;
            try
            {
                string detail;
                cause = WhyRefused(c, false, out detail);
                var zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
                string chest = zdo == null ? "none" : zdo.m_uid.ToString();
                // The detailed pass and the log line run only when RefusalLog.First returns true
                // for this chest and cause.
                if (RefusalLog.First(chest, cause))
                {
                    WhyRefused(c, true, out detail);
                    Core.MwLog.Info(ChestRefusalRules.Line(cause, chest, detail));
                }
            }
            catch (Exception e)
            {
                Core.MwLog.Debug("chest refusal not named: " + e.GetType().Name);
            }
            // Anything that did not prove a named cause keeps the historical sentence.
            return ChestRefusalRules.Words(cause);
        }
        /// <summary>
        /// Uses the chest MayRequest last gated, so it must follow a MayRequest call.
        /// </summary>
        private static void PendingTransferToast()
        {
            ChestPanel.Toast(Refusal(_gateChest));
        }

        // Put NOW. fillOnly / similarOnly are the server's own instructions, not extra validation:
        // it applies the "only if it tops up a stack there already" verdict atomically,
        // against the state it actually owns at processing time.
        public static int RequestPut(Container c, global::Inventory from, ItemDrop.ItemData item, int amount, int x = -1, int y = -1, bool fillOnly = false, bool similarOnly = false, System.Action settled = null)
        {
            // Purpose 0 is a plain put, 5 a bulk put, and 1 a payment that sends the original
            // item's data.
            return PutFromBag(c, from, item, amount, x, y, fillOnly, similarOnly, settled, 0);
        }
        internal static int RequestBulkPut(Container c, global::Inventory from, ItemDrop.ItemData item, int amount)
        {
            return PutFromBag(c, from, item, amount, -1, -1, false, false, null, 5);
        }
        internal static int RequestPaymentPut(Container c, global::Inventory from, ItemDrop.ItemData item, int amount, ItemDrop.ItemData original)
        {
            return PutFromBag(c, from, item, amount, -1, -1, false, false, null, 1, false, original);
        }

        /// <summary>
        /// Puts a stack from the player's own bag into the chest. A target cell makes it an
        /// operation request, and nothing leaves the bag until the item is proven to pack and the
        /// escrow is prepared.
        /// </summary>
        private static int PutFromBag(Container c, global::Inventory from, ItemDrop.ItemData item,
            int amount, int x, int y, bool fillOnly, bool similarOnly, System.Action settled, int purpose, bool drag = false, ItemDrop.ItemData contents = null)
        {
            if (!On()) return 0;
            var p = Player.m_localPlayer;
            bool keyed = x >= 0 && y >= 0;
            // A drag put must name a target cell.
            if (drag && !keyed) return 0;
            if (p == null || p.IsDead() || from != p.GetInventory()) return 0;
            if (Backpack.Refuse(p, item, true)) return 0;
            // Only purpose 1 reaches MayRequest as itself; every other purpose is gated as 0.
            if (!MayRequest(c, purpose == 1 ? purpose : 0))
            {
                // Only plain puts show a toast; the other purposes only log the refusal.
                if (purpose == 0) PendingTransferToast(); else Refusal(c);
                return 0;
            }
            if (keyed)
            {
                // A drag needs trusted operations. Other keyed puts need a current owner
                // capability and an item that can be bulk moved.
                if (drag ? !TrustedOperations() : (!ReadyOperation(c) || !InventoryActions.BulkMovable(item, true)))
                    return 0;
            }
            // The amount is clamped to the stack, so 500 asked from a stack of 120 becomes 120,
            // and coins are also capped at the native maximum.
            amount = Mathf.Min(amount, item.m_stack);
            if (Slots.IsCoin(item)) amount = Math.Min(amount, CoinRules.NativeMaximum);
            if (amount <= 0 || item.m_shared.m_questItem) return 0;
            if (!CyriBex.Core.InventoryStackRules.CanSpendFromBag(from, item, amount)) return 0;
            // held carries the payment's original data when given, otherwise the item's own, with
            // the stack set to amount. The bag item itself is not changed.
            ItemDrop.ItemData held = (contents ?? item).Clone(); held.m_stack = amount;
            var operation = keyed ? Operation(c, OperationKey(held), x, y, fillOnly, similarOnly) : null;
            if (drag && operation != null) operation.LockStamp = "drag";
            // A container-owned inventory can carry values its save layer cannot hold.  Never remove local stock before
            // proving this exact item-data payload enters consistent request and journal framing.
            bool proven = false;
            try
            {
                var image = Pack(held);
                var copy = Unpack(image);
                // The item must unpack to the same key and the same count. Keyed puts compare
                // operation keys; the others compare plain keys.
                proven = copy != null && ChestOperationRules.RoundTrips(keyed ? OperationKey(held) : Key(held), amount, keyed ? OperationKey(copy) : Key(copy), copy.m_stack);
                if (proven && operation != null)
                {
                    operation.Id = 1; operation.Kind = ReqKind.Put; operation.Amount = amount; operation.Deadline = Now + 2.0;
                    // The full operation wire is also built and parsed back. Prepare later
                    // overwrites the id, amount and deadline set here.
                    proven = ChestShareRules.TryRequest(Wire(operation, image).GetArray(), out ChestRequest _);
                }
            }
            catch (Exception e)
            {
                Core.MwLog.Debug("chest item cannot be packed: " + e.GetType().Name);
            }
            if (!proven)
            {
                if (keyed) ChestPanel.Toast(CyriBex.Core.Lang.T("inventory.chest_action_refused_item_cannot_be_sent", "Chest action refused: item cannot be sent"));
                else p.Message(MessageHud.MessageType.Center, CyriBex.Core.Lang.T("inventory.this_item_cannot_be_sent_to_a_shared_chest", "This item cannot be sent to a shared chest"));
                return 0;
            }
            // Only a drag remembers the item's original cell as the target; the others use (0,0).
            var refundTarget = drag ? item.m_gridPos : Vector2i.zero;
            Outgoing plan;
            // If building fails, nothing has been removed or held yet.
            try { plan = Prepare(c, p, ReqKind.Put, held, amount, refundTarget, operation, purpose); }
            catch (Exception e) { Core.MwLog.Debug("chest request could not be built: " + e.GetType().Name); if (keyed) ChestPanel.Toast(CyriBex.Core.Lang.T("inventory.chest_action_refused_item_cannot_be_sent", "Chest action refused: item cannot be sent")); return 0; }
            Exception trouble;
            // ChestCustody gets four callbacks: the current count (0 once the item has left the
            // bag), the removal, holding the escrow for n items, and giving n items back to the
            // player.
            int took = ChestCustody.Remove(amount, () => from.ContainsItem(item) ? item.m_stack : 0,
                () => { from.RemoveItem(item, amount); if (AfterRemove != null) AfterRemove(); },
                n => {
                    // A fresh escrow id matters: the reply handler acts on an ABSENT id as already settled and renders nothing.
                    if (n != plan.Amount) plan = Prepare(c, p, ReqKind.Put, held, n, refundTarget, operation, purpose);
                    Hold(plan);
                    // The caller's settled callback runs after the tracker's report, even if that
                    // report throws.
                    if (settled != null) { var report = plan.State.BulkSettled; plan.State.BulkSettled = count => { try { report?.Invoke(count); } finally { settled(); } }; }
                    return true;
                }, n => Give(p, held, Vector2i.zero, n, false, delegate { }, null), out trouble);
            if (trouble != null) Core.MwLog.Warn("bag change failed during a chest put, " + took + " kept in escrow: " + trouble.GetType().Name);
            if (took <= 0) return 0;
            // Unequipping happens only after items have left the bag; a failure here is only
            // logged.
            try { p.RemoveEquipAction(item); p.UnequipItem(item, false); }
            catch (Exception e) { Core.MwLog.Debug("chest put unequip failed: " + e.GetType().Name); }
            Transmit(c, p, plan);
            return took;
        }

        private static bool ReadyOperation(Container c, bool quiet = false)
        {
            Capability cap;
            // Needs trusted operations, edit rights, a remote view, and a capability record whose
            // owner is still the chest's current ZDO owner and whose Until has not passed.
            if (TrustedOperations() && ChestPreferences.CanEdit(c) && IsRemoteView(c) && CapableOwners.TryGetValue(c, out cap) && cap.Owner == c.m_nview.GetZDO().GetOwner() && Now <= cap.Until) return true;
            if (!quiet) ChestPanel.Toast(CyriBex.Core.Lang.T("inventory.chest_action_refused_owner_unavailable_or_unsupp", "Chest action refused: owner unavailable or unsupported"));
            return false;
        }

        private static ChestRequest Operation(Container c, string key, int x = 0, int y = 0, bool fillOnly = false, bool similarOnly = false)
        {
            // Version 6 marks an operation request, and it records the owner at build time.
            return new ChestRequest { OperationVersion = 6, Owner = c.m_nview.GetZDO().GetOwner(), Key = key, X = x, Y = y, FillOnly = fillOnly, SimilarOnly = similarOnly };
        }
        internal static void RequestSort(Container c, InventorySortMode mode, bool quiet = false)
        {
            string value = InventoryActions.SharedSortRequest(c.GetInventory(), mode);
            // A sort description over MaxKey UTF-8 bytes is refused rather than sent.
            if (System.Text.Encoding.UTF8.GetByteCount(value) <= ChestShareRules.MaxKey) RequestEdit(c, ReqKind.Sort, value, quiet);
            else if (!quiet) ChestPanel.Toast(CyriBex.Core.Lang.T("inventory.chest_action_refused", "Chest action refused"));
        }
        internal static bool RequestEdit(Container c, ReqKind kind, string value, bool quiet = false, string stamp = null)
        {
            if (!On()) return false;
            // The checks run in this order: kind must be an edit, the owner must be ready, then
            // the shared gate.
            if (!ChestOperationRules.Edit(kind) || !ReadyOperation(c, quiet)) return false;
            if (!MayRequest(c)) { if (!quiet) PendingTransferToast(); return false; }
            var request = Operation(c, value);
            // A sort is stamped with the hash of the chest's non-movable items; other edits use
            // the caller's stamp if given.
            if (kind == ReqKind.Sort) request.LockStamp = LockStamp(c); else if (stamp != null) request.LockStamp = stamp;
            // Edits send no item and an amount of 1.
            Send(c, kind, null, 1, Vector2i.zero, request);
            return true;
        }

        // One push, one line of evidence (gated like every other debug
        // line keyed to the stored item's inventory).
        internal static void ReportStackResult(string action, Container chest, bool remote = false)
        {
            try
            {
                if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid()) return;
                var zdo = chest.m_nview.GetZDO();
                var inv = chest.GetInventory();
                if (inv == null) return;
                // For a remote chest whose revision has moved on, the stored item bytes are loaded
                // into a snapshot inventory so the report reflects current stored data.
                if (remote && chest.m_lastRevision != zdo.DataRevision)
                {
                    int w = inv.GetWidth(), h = inv.GetHeight();
                    byte[] items, history;
                    ChestPublicationRules.Split(StoredItems(zdo), out items, out history);
                    if (!ChestDataRules.TryLoad(items, bytes => { var snapshot = new global::Inventory("chest snapshot", null, w, h); snapshot.Load(new ZPackage(bytes)); return snapshot; }, snapshot => { var cache = new ZPackage(); snapshot.Save(cache); return cache.GetArray(); }, out inv)) return;
                }
                // When the chest has no identity, its ZDO uid is used instead. Any exception
                // anywhere in this method is swallowed.
                var identity = Identity(zdo); StackMergeDiagnostics.Report(action, inv, false, identity == ZDOID.None ? zdo.m_uid : identity);
            }
            catch (Exception)
            {
            }
        }

        internal static bool HasBagTakePending
        {
            // True while any pending take is flagged for ordered bag delivery.
            get { return Pending.Entries.Any(e => e.Kind == ReqKind.Take && e.State.OrderedBagDelivery); }
        }

        internal static bool RequestBulkTake(Container c, ItemDrop.ItemData item, int? count = null)
        {
            if (!On()) return false;
            if (!ReadyOperation(c) || !InventoryActions.Movable(item, false)) return false;
            if (!MayRequest(c)) { PendingTransferToast(); return false; }
            // The count defaults to the whole stack and never exceeds it. The target (-1,-1) names
            // no cell, and a 0 id counts as not sent.
            return Send(c, ReqKind.Take, item, Math.Min(count.GetValueOrDefault(item.m_stack), item.m_stack), new Vector2i(-1, -1), Operation(c, OperationKey(item), item.m_gridPos.x, item.m_gridPos.y)) != 0;
        }

        private static string LockStamp(Container c)
        {
            return LockStampInventory(c.m_inventory);
        }

        private static string LockStampInventory(global::Inventory inventory)
        {
            // Only non-movable items are included, sorted by row and then column as
            // "position:key", so moving any of them or changing one changes the stamp.
            var fixedItems = string.Join(";", inventory.GetAllItems().Where(i => !InventoryActions.Movable(i, false)).OrderBy(i => i.m_gridPos.y)
                .ThenBy(i => i.m_gridPos.x).Select(i => (i.m_gridPos.ToString()) + ":" + OperationKey(i)));
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(fixedItems)));
        }

        // Take then places in the target cell after confirmation.
        public static void RequestTake(Container c, ItemDrop.ItemData item, int amount, Vector2i target)
        {
            if (!On()) return;
            amount = Mathf.Min(amount, item.m_stack);
            // Nothing is sent when the target bar cell is blocked.
            if (amount <= 0 || BarHold.Blocked(Player.m_localPlayer?.GetInventory(), target.x, target.y)) return;
            if (!MayRequest(c)) { PendingTransferToast(); return; }
            // Send's id is passed on even when it is 0.
            RememberWear(Send(c, ReqKind.Take, item, amount, target), item, amount, target);
        }

        // ---------------- owner / replica ----------------

        private static void OnReply(Container c, long sender, ZPackage pkg)
        {
            if (!On()) return;
            // Any exception from reply handling is logged at debug level and not rethrown.
            try { OnReplyUnsafe(c, sender, pkg); }
            catch (Exception e) { Core.MwLog.Debug("chest reply failed: " + e.GetType().Name); }
        }
    }
}

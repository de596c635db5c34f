/*
 * Runs the client and server side of shared chests: setting up and tearing down per-peer and
 * per-container RPC handlers, vouching for ready peers on a ten-second refresh, deciding whether
 * the open chest is a remote view that the server serves, and building item and edit requests. The
 * public request methods first gate on On, MayRequest and ReadyOperation. Prepare then builds the
 * request wire and an Outgoing record, Hold escrows it in Pending with bulk feedback, and Transmit
 * saves the escrow to the character before sending the session and request RPCs. All of this
 * shares the static peer sets, CapableOwners, Sessions, Pending and Acks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Inventory
{
    public static partial class ChestShare
    {
        /// <summary>
        /// Only a client sends the hello, with argument 12, to its server peer; on the server, or
        /// with no network, nothing is sent.
        /// </summary>
        static void SayHello()
        {
            ZNet net = ZNet.instance;
            ZNetPeer server = net != null && !net.IsServer() ? net.GetServerPeer() : null;
            if (server != null && server.m_rpc != null) server.m_rpc.Invoke(HelloRpc, 12);
        }

        /// <summary>
        /// Resets vouch counters and peer sets, then unregisters each peer-level RPC from every
        /// connected peer by the stable hash of its name, which is the key m_functions stores
        /// handlers under.
        /// </summary>
        static void UnbindVouch()
        {
            _vouched = 0;
            _operationsVouched = 0;
            VouchedPeers.Clear();
            CapablePeers.Clear();
            ZNet net = ZNet.instance;
            if (net == null) return;
            // Works on a snapshot so the loop does not walk the live peer collection.
            List<ZNetPeer> peers = net.GetPeers().ToList();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer other = peers[i];
                if (other == null || other.m_rpc == null) continue;
                other.m_rpc.m_functions.Remove(VouchRpc.GetStableHashCode());
                other.m_rpc.m_functions.Remove(OperationVouchRpc.GetStableHashCode());
                other.m_rpc.m_functions.Remove(BootRpc.GetStableHashCode());
                other.m_rpc.m_functions.Remove(HelloRpc.GetStableHashCode());
                other.m_rpc.m_functions.Remove(CustodyRpc.GetStableHashCode());
                other.m_rpc.m_functions.Remove(CustodyReplyRpc.GetStableHashCode());
                other.m_rpc.m_functions.Remove(NativePrepareRpc.GetStableHashCode());
                other.m_rpc.m_functions.Remove(NativeReadyRpc.GetStableHashCode());
                other.m_rpc.m_functions.Remove(NativeExecuteRpc.GetStableHashCode());
            }
        }

        /// <summary>
        /// Sends 0 on both vouch RPCs to every vouched peer, operation vouch first; each peer has
        /// its own try so one failing peer does not stop the rest.
        /// </summary>
        static void Revoke()
        {
            foreach (ZNetPeer peer in VouchedPeers.Keys.ToList())
                try { if (peer != null && peer.m_rpc != null) { peer.m_rpc.Invoke(OperationVouchRpc, 0); peer.m_rpc.Invoke(VouchRpc, 0); } }
                catch (System.Exception e) { MwLog.Debug("chest vouch revoke failed: " + e.GetType().Name); }
            VouchedPeers.Clear();
        }

        /// <summary>
        /// Server only. Stale entries are pruned first, so a peer that dropped or stopped being
        /// ready is vouched afresh when it returns.
        /// </summary>
        static void Vouch()
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            foreach (ZNetPeer peer in VouchedPeers.Keys.Where(peer => peer == null || !peer.IsReady() || peer.m_rpc == null).ToList()) VouchedPeers.Remove(peer);
            CapablePeers.RemoveWhere(id => net.GetPeer(id) == null);
            foreach (ZNetPeer peer in net.GetPeers().ToList())
            {
                if (peer == null || peer.m_rpc == null || !peer.IsReady()) continue;
                // A vouch stays fresh for 10 seconds: one sent at Now=100 is skipped at 105 and
                // resent at 110, because 110 < 110 is false.
                if (VouchedPeers.TryGetValue(peer, out double freshUntil) && Now < freshUntil) continue;
                peer.m_rpc.Invoke(VouchRpc, 12);
                VouchedPeers[peer] = Now + 10.0;
            }
        }

        /// <summary>
        /// Each handler closure captures c, so the same RPC name is routed to this container's own
        /// state. Nothing is registered when the view or its ZDO is missing; with replace, the old
        /// handlers and the capability record are cleared first.
        /// </summary>
        static void BindRpcs(Container c, bool replace)
        {
            ZNetView nview = c.m_nview;
            if (nview == null || nview.GetZDO() == null) return;
            if (replace) UnbindRpcs(c);
            nview.Register<int>(EnrollRpc, (sender, rev) => Handover(c, sender, rev, false));
            nview.Register<int>(ActionRpc, (sender, action) => OnAction(c, sender, action));
            nview.Register<ZPackage>(ReqRpc, (sender, pkg) => OnRequest(c, sender, pkg, false));
            nview.Register<ZPackage>(OperationRpc, (sender, pkg) => OnRequest(c, sender, pkg, true));
            nview.Register<int>(CapabilityRpc, (sender, version) => OnCapability(c, sender, version));
            nview.Register<ZPackage>(RepRpc, (sender, pkg) => OnReply(c, sender, pkg));
            nview.Register<bool>(SessionRpc, (sender, open) => Session(c, sender, open));
            nview.Register<ZPackage>(AckRpc, (sender, pkg) => OnAck(c, sender, pkg));
        }

        /// <summary>
        /// A capability is recorded only from the current ZDO owner and only for version 6, the
        /// same version Operation stamps. It lasts 3 seconds: one received at Now=50 satisfies
        /// ReadyOperation through Now=53 while the owner is unchanged.
        /// </summary>
        static void OnCapability(Container c, long sender, int version)
        {
            if (!On()) return;
            ZNetView nview = c != null ? c.m_nview : null;
            if (nview != null && TrustedOperations() && nview.IsValid() && sender == nview.GetZDO().GetOwner() && version == 6)
                CapableOwners[c] = new Capability { Owner = sender, Until = Now + 3.0 };
        }

        /// <summary>
        /// Removes the eight names BindRpcs registers plus every entry in OldNames, and forgets the
        /// container's capability so a later owner must announce again.
        /// </summary>
        static void UnbindRpcs(Container c)
        {
            ZNetView nview = c != null ? c.m_nview : null;
            if (nview == null) return;
            nview.m_functions.Remove(EnrollRpc.GetStableHashCode());
            nview.m_functions.Remove(ActionRpc.GetStableHashCode());
            nview.m_functions.Remove(ReqRpc.GetStableHashCode());
            nview.m_functions.Remove(OperationRpc.GetStableHashCode());
            nview.m_functions.Remove(CapabilityRpc.GetStableHashCode());
            CapableOwners.Remove(c);
            nview.m_functions.Remove(RepRpc.GetStableHashCode());
            nview.m_functions.Remove(SessionRpc.GetStableHashCode());
            nview.m_functions.Remove(AckRpc.GetStableHashCode());
            for (int i = 0; i < OldNames.Length; ++i) nview.m_functions.Remove(OldNames[i].GetStableHashCode());
        }

        /// <summary>
        /// True only when this exact container is the one the inventory GUI has open.
        /// </summary>
        public static bool IsViewed(Container c)
        {
            InventoryGui o = InventoryGui.instance;
            return o != null && c != null && o.m_currentContainer == c;
        }

        /// <summary>
        /// DataChests is checked first; otherwise the first container in Sessions whose ZDO uid
        /// matches decides, and its session times are tested against Now.
        /// </summary>
        public static bool Viewed(ZDOID id)
        {
            if (!On() || id.IsNone()) return false;
            if (DataChests.TryGetValue(id, out DataChest data) && ChestShareRules.Viewing(data.Sessions.Values, Now)) return true;
            foreach (KeyValuePair<Container, Dictionary<long, double>> found in Sessions)
            {
                ZNetView nview = found.Key != null ? found.Key.m_nview : null;
                if (nview != null && nview.IsValid() && nview.GetZDO() != null && nview.GetZDO().m_uid == id)
                    return ChestShareRules.Viewing(found.Value.Values, Now);
            }
            return false;
        }

        /// <summary>
        /// The server treats nothing as remote unless ForceRemote is set, because &amp;&amp; binds
        /// tighter than ||. Beyond the forced container, a view is remote only while it is open and
        /// either a handover or native wait is in progress, or the ZDO is sequenced and owned by
        /// Server.
        /// </summary>
        public static bool IsRemoteView(Container c)
        {
            if (!On() || c == null || c.m_nview == null || !c.m_nview.IsValid()
                || !ForceRemote && ZNet.instance.IsServer()) return false;
            if (c == _forced) return true;
            if (!IsViewed(c)) return false;
            if (Handing.ContainsKey(c) || NativeWaiting(c)) return true;
            return Sequenced(c.m_nview.GetZDO()) && c.m_nview.GetZDO().GetOwner() == Server;
        }

        /// <summary>
        /// Acts only on the container recorded in _viewed that is still open. Once it stops being a
        /// remote view, the record is cleared, and the GUI is closed unless this client owns a
        /// valid view and can keep editing it locally.
        /// </summary>
        static void CloseOrphan()
        {
            InventoryGui o = InventoryGui.instance;
            Container c = o != null ? o.m_currentContainer : null;
            if (c == null || c != _viewed) return;
            if (IsRemoteView(c)) return;
            _viewed = null;
            if (c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) o.CloseContainer();
        }

        /// <summary>
        /// Maps an inventory back to its container, preferring _forced. It returns null unless the
        /// inventory matches and that container is a remote view.
        /// </summary>
        static Container RemoteOf(global::Inventory inv)
        {
            InventoryGui gui = InventoryGui.instance;
            Container c = _forced != null && _forced.m_inventory == inv ? _forced
                : gui != null ? gui.m_currentContainer : null;
            return c != null && c.m_inventory == inv && IsRemoteView(c) ? c : null;
        }

        /// <summary>
        /// True when the item sits in the inventory of the remote chest that is open now.
        /// </summary>
        internal static bool InRemoteChest(ItemDrop.ItemData item)
        {
            InventoryGui ui = InventoryGui.instance;
            Container current = ui != null ? ui.m_currentContainer : null;
            return item != null && current != null && IsRemoteView(current)
                && current.m_inventory.ContainsItem(item);
        }

        /// <summary>
        /// Invariant culture and ordinal ordering keep the key identical on every machine, whatever
        /// the locale.
        /// </summary>
        public static string Key(ItemDrop.ItemData i)
        {
            return PlainKeyPrefix + PlainKey(i, CultureInfo.InvariantCulture, StringComparer.Ordinal);
        }

        /// <summary>
        /// Fields are joined with "|". Items with a max stack of 1 or less also carry durability to
        /// one decimal (12.34 becomes "12.3"), and custom data entries are appended sorted by key,
        /// so the order they were inserted in does not matter.
        /// </summary>
        static string PlainKey(ItemDrop.ItemData i, CultureInfo culture, IComparer<string> order)
        {
            string k = string.Format(culture, "{0}|{1}|{2}|{3}|{4}|{5}", i.m_shared.m_name, i.m_quality,
                i.m_variant, i.m_crafterID, i.m_crafterName, i.m_worldLevel);
            if (i.m_shared.m_maxStackSize <= 1) k += "|" + i.m_durability.ToString("0.0", culture);
            foreach (KeyValuePair<string, string> f in i.m_customData.OrderBy(p => p.Key, order))
                k += "|" + f.Key + "=" + f.Value;
            return k;
        }

        static string OperationKey(ItemDrop.ItemData i)
        {
            return ChestOperationRules.ItemKey(i.m_shared.m_name, i.m_quality, i.m_variant, i.m_crafterID,
                i.m_crafterName, i.m_worldLevel, i.m_durability, i.m_customData);
        }

        /// <summary>
        /// Picks the key form the request was built with, so keys match across versions: operation
        /// requests use OperationKey, prefixed keys use Key, and anything else uses the current
        /// culture and default comparer. In a culture with a comma decimal separator, durability
        /// then reads "12,3".
        /// </summary>
        static string RequestKey(ItemDrop.ItemData i, ChestRequest r)
        {
            if (r.OperationVersion != 0) return OperationKey(i);
            if (r.Key != null && r.Key.StartsWith(PlainKeyPrefix, StringComparison.Ordinal)) return Key(i);
            return PlainKey(i, CultureInfo.CurrentCulture, Comparer<string>.Default);
        }

        /// <summary>
        /// Network time when a ZNet exists, otherwise Unity's clock, so deadlines follow the
        /// server's time base when connected.
        /// </summary>
        static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

        /// <summary>
        /// True while the GUI holds a dragged or split item.
        /// </summary>
        static bool Busy()
        {
            InventoryGui o = InventoryGui.instance;
            return o != null && (o.m_dragItem != null || o.m_splitItem != null);
        }

        static byte[] Pack(ItemDrop.ItemData item)
        {
            // Inventory has no public "save one item" method.
            global::Inventory one = new global::Inventory("req", null, 1, 1);
            // Works on a clone so the caller's item is untouched; it is unequipped and placed at
            // 0,0 so it fits the only cell of the 1x1 inventory.
            ItemDrop.ItemData detached = item.Clone(); detached.m_equipped = false; detached.m_gridPos = Vector2i.zero;
            one.m_inventory.Add(detached);
            // The bytes are a whole inventory save, which Unpack reads back through
            // Inventory.Load.
            ZPackage pkg = new ZPackage(); one.Save(pkg);
            return pkg.GetArray();
        }

        /// <summary>
        /// Rejects null, empty and over-1048576-byte input. The header must read 110 and then 1;
        /// any other value returns null.
        /// </summary>
        static ItemDrop.ItemData Unpack(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > 1048576) return null;
            try
            {
                ZPackage pkg = new ZPackage(bytes);
                int version = pkg.ReadInt();
                if (version != 110 || pkg.ReadUShort() != 1) return null;
                // This first load only validates. The package must be fully consumed, the prefab
                // must exist, stack and quality must be positive and quality within the prefab's
                // limit, and the variant must lie in 0 to max(1, variants) minus 1; with 0
                // variants only variant 0 passes.
                var loaded = ItemDrop.ItemData.Load(pkg, (Version.Item)version);
                GameObject asset = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(loaded.Item1) : null;
                ItemDrop drop = asset != null ? asset.GetComponent<ItemDrop>() : null;
                if (pkg.GetPos() != pkg.Size() || drop == null || loaded.Item2.m_stack <= 0
                    || loaded.Item2.m_quality <= 0 || SlotMath.AboveQualityLimit(loaded.Item2.m_quality, drop.m_itemData.m_shared.m_maxQuality)
                    || loaded.Item2.m_variant < 0
                    || loaded.Item2.m_variant >= Math.Max(1, drop.m_itemData.m_shared.m_variants)) return null;
                // The checked bytes are loaded again through a fresh 1x1 inventory, and the result
                // is accepted only if it holds exactly one item. Any exception yields null.
                global::Inventory one = new global::Inventory("req", null, 1, 1);
                one.Load(new ZPackage(bytes));
                List<ItemDrop.ItemData> items = one.GetAllItems();
                return items.Count == 1 ? items[0] : null;
            }
            catch (Exception) { MwLog.Debug("chest item packet ignored"); return null; }
        }

        /// <summary>
        /// Restores the escrow for a character other than the loaded one first. The id joins two
        /// Ids.Next values, high half shifted 32 and low half cast to uint so a negative low value
        /// does not sign-extend over the high half.
        /// </summary>
        static Outgoing Prepare(Container c, Player p, ReqKind kind, ItemDrop.ItemData item, int amount, Vector2i target, ChestRequest operation, int purpose = 0, ZDOID station = default)
        {
            if (p != _loadedPlayer) RestorePending(p);
            long id = ((long)Ids.Next() << 32) | (uint)Ids.Next();
            // With Now=100, the deadline is 102, RetryAt 102.5 and, in Hold, the pending expiry
            // 107.5.
            double deadline = Now + 2.0;
            ItemDrop.ItemData held = item != null ? item.Clone() : null;
            if (held != null) held.m_stack = amount;
            // Without an operation, a plain request is built from the item itself, so item must
            // then be non-null.
            ChestRequest r = operation ?? new ChestRequest
            {
                Key = Key(item), X = item.m_gridPos.x, Y = item.m_gridPos.y, Purpose = purpose,
                StationUser = station.UserID, StationObject = station.ID
            };
            r.Id = id; r.Kind = kind; r.Amount = amount; r.Deadline = deadline;
            // The chest epoch and identity are stamped so the server can match the request to this
            // chest state.
            r.Epoch = c.m_nview.GetZDO().GetLong(EpochHash, 0L);
            ZDOID chestId = Identity(c.m_nview.GetZDO());
            r.ChestUser = chestId.UserID; r.ChestObject = chestId.ID;
            byte[] itemWire = held != null ? Pack(held) : null;
            // Keys over 16384 UTF-8 bytes throw; RequestPut catches this and refuses the put.
            if (Encoding.UTF8.GetByteCount(r.Key) > 16384)
                throw new ArgumentException("chest item key is too large");
            // Item bytes go on the wire only for Put, but ItemWire stays in the state either way.
            ZPackage pkg = Wire(r, kind == ReqKind.Put ? itemWire : null);
            ZDO zdo = c.m_nview.GetZDO();
            Outgoing o = new Outgoing {
                Id = id, Kind = kind, Amount = amount, Operation = r.OperationVersion != 0, RetryAt = deadline + 0.5,
                State = new PendingState { Chest = c, ChestId = chestId, PlayerId = p.GetPlayerID(), LastOwner = zdo.GetOwner(), WorldId = ZNet.instance.GetWorldUID(), ItemWire = itemWire, ItemKey = r.Key, Target = target, Wire = pkg.GetArray() }
            };
            return o;
        }

        static void Hold(Outgoing o)
        {
            // The entry expires 5 seconds after its retry time, and the bulk feedback tracker is
            // attached to the same id and chest.
            Pending.Add(o.Id, o.Kind, o.Amount, o.RetryAt, o.RetryAt + 5.0, o.State);
            o.State.BulkSettled = BulkFeedback.Track(o.Id, o.State.ChestId);
        }

        static void Transmit(Container c, Player p, Outgoing o)
        {
            // The escrow is written to the character before sending; a failed save is logged and
            // sending still goes ahead.
            try { SavePending(p); }
            catch (Exception e) { MwLog.Warn("chest escrow not written to the character yet: " + e.GetType().Name); }
            try
            {
                long server = Server;
                // The session is opened before the request. A send failure leaves the entry held,
                // so it can be retried.
                c.m_nview.InvokeRPC(server, SessionRpc, true);
                c.m_nview.InvokeRPC(server, o.Operation ? OperationRpc : ReqRpc, new ZPackage(o.State.Wire));
            }
            catch (Exception e) { MwLog.Warn("chest request not sent, kept pending: " + e.GetType().Name); }
        }

        /// <summary>
        /// Returns 0 with no local player, otherwise the request id. The order Prepare, Hold,
        /// Transmit means the saved escrow already contains this request.
        /// </summary>
        static long Send(Container c, ReqKind kind, ItemDrop.ItemData item, int amount, Vector2i target, ChestRequest operation = null, int purpose = 0, ZDOID station = default)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return 0L;

            Outgoing o = Prepare(c, p, kind, item, amount, target, operation, purpose, station);
            Hold(o);
            Transmit(c, p, o);
            return o.Id;
        }

        internal static ZPackage Wire(ChestRequest r, byte[] item)
        {
            return new ZPackage(ChestShareRules.RequestWire(r, item));
        }

        internal static byte[] PackItem(ItemDrop.ItemData item) { return Pack(item); }
        internal static double NetNow => Now;
        /// <summary>
        /// A chest without an epoch field reads as 0.
        /// </summary>
        internal static long EpochOf(ZDO zdo) { return zdo.GetLong(EpochHash, 0L); }

        /// <summary>
        /// An invalid chest never limits. Otherwise the counts of this player's pending entries and
        /// live positive-id acks for the same world and chest are passed to
        /// ChestAckRules.OwnerRoom.
        /// </summary>
        static bool OwnerRoom(Container c, long player)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return true;
            ZDOID chest = Identity(c.m_nview.GetZDO());
            long world = ZNet.instance.GetWorldUID();
            return ChestAckRules.OwnerRoom(Pending.Entries.Count(e => e.State.PlayerId == player
                    && e.State.WorldId == world && e.State.ChestId == chest),
                Acks.Items.Count(i => i.PlayerId == player && i.World == world && i.Id > 0L
                    && !i.Gone && i.ChestUser == chest.UserID && i.ChestObject == chest.ID));
        }

        /// <summary>
        /// Requests go only to a valid, sequenced chest owned by Server, with a ledger present and
        /// not marked uncertain. Then the player's outstanding receipts, pending count and
        /// per-chest room must all allow another one.
        /// </summary>
        static bool MayRequest(Container c)
        {
            Player player = Player.m_localPlayer;
            if (!On() || player == null || ZNet.instance == null || c == null || c.m_nview == null || !c.m_nview.IsValid() || !Sequenced(c.m_nview.GetZDO()) || c.m_nview.GetZDO().GetOwner() != Server) return false;
            ReadLedger(c.m_nview.GetZDO(), out bool present);
            if (!present || Uncertain.Contains(c.m_nview.GetZDO().m_uid)) return false;
            if (player != _loadedPlayer) RestorePending(player);
            long character = player.GetPlayerID();
            return ChestAckRules.MayRequest(Receipts.Outstanding(Acks.Items.Where(i => i.Id > 0L), character), Pending.Entries.Count(e => e.State.PlayerId == character)) && OwnerRoom(c, character);
        }

        /// <summary>
        /// Returns how many items left the bag, or 0 when refused. A request is targeted only when
        /// x and y are both non-negative, and only targeted refusals show a chest toast.
        /// </summary>
        public static int RequestPut(Container c, global::Inventory from, ItemDrop.ItemData item, int amount,
            int x = -1, int y = -1, bool fillOnly = false, bool similarOnly = false,
            Action settled = null)
        {
            if (!On()) return 0;
            Player p = Player.m_localPlayer;
            bool targeted = x >= 0 && y >= 0;
            if (p == null || p.IsDead() || from != p.GetInventory()) return 0;
            if (Backpack.Refuse(p, item, true)) return 0;
            if (!MayRequest(c)) { if (targeted) ChestPanel.Toast(Lang.T("inventory.chest_action_refused_too_many_pending_transfers", "Chest action refused: too many pending transfers")); return 0; }
            if (targeted && (!ReadyOperation(c) || !InventoryActions.Movable(item, true))) return 0;
            amount = Mathf.Min(amount, item.m_stack);
            // Coins are capped at 999 per request: asking for 2000 from a stack of 1500 gives min
            // 1500, then 999.
            if (Slots.IsCoin(item)) amount = Math.Min(amount, 999);
            if (amount <= 0 || item.m_shared.m_questItem) return 0;
            ItemDrop.ItemData held = item.Clone(); held.m_stack = amount;
            ChestRequest operation = targeted ? Operation(c, OperationKey(held),
                x, y, fillOnly, similarOnly) : null;
            bool canPack = false;
            try
            {
                // A trial pack and unpack must round-trip key and count before anything is
                // removed. Targeted puts also check that a trial wire, using the placeholder id 1,
                // parses; Prepare later overwrites those stamped fields.
                byte[] bytes = Pack(held); ItemDrop.ItemData copy = Unpack(bytes);
                canPack = copy != null && ChestOperationRules.RoundTrips(targeted ? OperationKey(held) : Key(held), amount,
                    targeted ? OperationKey(copy) : Key(copy), copy.m_stack);
                if (canPack && operation != null)
                {
                    operation.Id = 1L; operation.Kind = ReqKind.Put; operation.Amount = amount;
                    operation.Deadline = Now + 2.0;
                    canPack = ChestShareRules.TryRequest(Wire(operation, bytes).GetArray(), out _, false);
                }
            }
            catch (Exception e) { MwLog.Debug("chest item cannot be packed: " + e.GetType().Name); }
            if (!canPack)
            {
                if (targeted) ChestPanel.Toast(Lang.T("inventory.chest_action_refused_item_cannot_be_sent", "Chest action refused: item cannot be sent"));
                else p.Message(MessageHud.MessageType.Center, Lang.T("inventory.this_item_cannot_be_sent_to_a_shared_chest", "This item cannot be sent to a shared chest"));
                return 0;
            }
            Outgoing o;
            try { o = Prepare(c, p, ReqKind.Put, held, amount, Vector2i.zero, operation); }
            catch (Exception e)
            {
                MwLog.Debug("chest request could not be built: " + e.GetType().Name);
                if (targeted) ChestPanel.Toast(Lang.T("inventory.chest_action_refused_item_cannot_be_sent", "Chest action refused: item cannot be sent"));
                return 0;
            }
            // ChestCustody.Remove receives the requested amount, a count of the item still in the
            // bag (0 once it is gone), the removal action, a hold callback and a refund callback
            // that gives n back to the player.
            int removed = ChestCustody.Remove(amount, () => from.ContainsItem(item) ? item.m_stack : 0, () => { from.RemoveItem(item, amount); AfterRemove?.Invoke(); }, n =>
            {
                // If the count n differs from the planned amount, the request is rebuilt for n
                // with a new id before it is held.
                if (n != o.Amount) o = Prepare(c, p, ReqKind.Put, held, n, Vector2i.zero, operation);
                Hold(o);
                // settled runs after the existing bulk report, and still runs if that report
                // throws.
                if (settled != null) { Action<int> report = o.State.BulkSettled; o.State.BulkSettled = a => { try { report?.Invoke(a); } finally { settled(); } }; }
                return true;
            }, n => Give(p, held, Vector2i.zero, n, false, k => { }), out System.Exception error);
            if (error != null) MwLog.Warn("bag change failed during a chest put, " + removed + " kept in escrow: " + error.GetType().Name);
            // Nothing removed means nothing is sent.
            if (removed <= 0) return 0;
            try
            {
                // Unequipping happens only after removal; a failure here is logged and the put
                // continues.
                p.RemoveEquipAction(item); p.UnequipItem(item, false);
            }
            catch (Exception e) { MwLog.Debug("chest put unequip failed: " + e.GetType().Name); }
            Transmit(c, p, o);
            return removed;
        }

        /// <summary>
        /// Owner operations need trusted operations, edit rights, a remote view and an unexpired
        /// capability from the current ZDO owner; otherwise a toast is shown unless quiet.
        /// </summary>
        static bool ReadyOperation(Container c, bool quiet = false)
        {
            if (TrustedOperations() && ChestPreferences.CanEdit(c) && IsRemoteView(c) && CapableOwners.TryGetValue(c, out Capability owner) && owner.Owner == c.m_nview.GetZDO().GetOwner() && Now <= owner.Until) return true;
            if (!quiet) ChestPanel.Toast(Lang.T("inventory.chest_action_refused_owner_unavailable_or_unsupp", "Chest action refused: owner unavailable or unsupported"));
            return false;
        }

        /// <summary>
        /// Version 6 and the current owner are stamped so the request fits the capability
        /// OnCapability recorded.
        /// </summary>
        static ChestRequest Operation(Container c, string key, int x = 0, int y = 0,
            bool fillOnly = false, bool similarOnly = false)
        {
            return new ChestRequest { OperationVersion = 6, Owner = c.m_nview.GetZDO().GetOwner(), Key = key, X = x, Y = y,
                FillOnly = fillOnly, SimilarOnly = similarOnly };
        }
        /// <summary>
        /// Only kinds ChestOperationRules.Edit accepts are sent, as amount 1 with no item. A sort
        /// carries the lock stamp of the chest's current inventory, and other edits carry the
        /// caller's stamp when one is given.
        /// </summary>
        internal static bool RequestEdit(Container c, ReqKind kind, string value, bool quiet = false, string stamp = null)
        {
            if (!On()) return false;
            if (!ChestOperationRules.Edit(kind) || !ReadyOperation(c, quiet)) return false;
            if (!MayRequest(c))
            {
                if (!quiet) ChestPanel.Toast(Lang.T("inventory.chest_action_refused_too_many_pending_transfers", "Chest action refused: too many pending transfers"));
                return false;
            }
            ChestRequest operation = Operation(c, value);
            if (kind == ReqKind.Sort) operation.LockStamp = LockStamp(c);
            else if (stamp != null) operation.LockStamp = stamp;
            Send(c, kind, null, 1, Vector2i.zero, operation);
            return true;
        }

        /// <summary>
        /// Exceptions are swallowed, so a diagnostic can never break the action it reports on.
        /// </summary>
        internal static void ReportStackResult(string action, Container chest, bool remote = false)
        {
            try
            {
                if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid()) return;
                ZDO zdo = chest.m_nview.GetZDO();
                global::Inventory inventory = chest.GetInventory();
                if (inventory == null) return;
                // For a remote view whose last revision lags the ZDO, the local inventory is
                // stale, so a snapshot of the same size is rebuilt from stored ZDO items; if
                // loading fails, nothing is reported.
                if (remote && chest.m_lastRevision != zdo.DataRevision)
                {
                    int width = inventory.GetWidth(), height = inventory.GetHeight();
                    ChestPublicationRules.Split(StoredItems(zdo), out byte[] ns, out byte[] hs);
                    if (!ChestDataRules.TryLoad(ns,
                        bytes => { var i = new global::Inventory("chest snapshot", null, width, height); i.Load(new ZPackage(bytes)); return i; },
                        i => { ZPackage p = new ZPackage(); i.Save(p); return p.GetArray(); },
                        out inventory)) return;
                }
                ZDOID id = Identity(zdo);
                // When the chest has no identity, the ZDO uid is reported instead.
                StackMergeDiagnostics.Report(action, inventory, false, id == ZDOID.None ? (ZDOID?)zdo.m_uid : id);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Takes the whole stack, with a target of -1,-1 and an operation keyed at the item's own
        /// grid position.
        /// </summary>
        internal static void RequestBulkTake(Container c, ItemDrop.ItemData item)
        {
            if (!On()) return;
            if (!ReadyOperation(c)) return;
            if (!InventoryActions.Movable(item, false)) return;
            if (!MayRequest(c)) { ChestPanel.Toast(Lang.T("inventory.chest_action_refused_too_many_pending_transfers", "Chest action refused: too many pending transfers")); return; }
            Send(c, ReqKind.Take, item, item.m_stack, new Vector2i(-1, -1), Operation(c, OperationKey(item), item.m_gridPos.x, item.m_gridPos.y));
        }

        static string LockStamp(Container c)
        {
            return LockStampInventory(c.m_inventory);
        }

        static string LockStampInventory(global::Inventory inventory)
        {
            // Only unmovable items count, ordered by row then column and written as position and
            // operation key. Moving or changing any of them changes the SHA-256 stamp, while
            // movable items never affect it.
            string canonical = string.Join(";", inventory.GetAllItems()
                .Where(i => !InventoryActions.Movable(i, false)).OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                .Select(i => { Vector2i p = i.m_gridPos; return p + ":" + OperationKey(i); }));
            using (var hash = System.Security.Cryptography.SHA256.Create()) return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
        }
    }
}

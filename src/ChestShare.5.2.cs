/*
 * Answers shared-chest requests on the server and settles requests for chests that are destroyed.
 * Serve checks that this peer is the authority, then ServeStored checks chest identity, sender,
 * cancellation, ledger, epoch, access and item before the owner object applies the request and the
 * reply is sent back by RPC. Sender, Authorized, WardAccess and Session derive access from live
 * scene state and short per-container sessions, and LoadChecked keeps an unreadable payload from
 * replacing a visible grid. For a broken chest, AnnounceGone sends each player their slice of the
 * ledger and hands the record to the server, where OnKeep keeps it in a per-world file, while
 * OnGone and OnGoneFromServer feed SettleGone. BindGone has to register the routed handlers before
 * any of this traffic arrives, and UnbindGone flushes unsaved records.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
        /// Returns null whenever this peer should not answer at all; a non-null reply has already
        /// been sent unless a tap or fault hook kept it back.
        /// </summary>
        internal static ChestReply Serve(Container c, long sender, ChestRequest r)
        {
            if (!On())
                return null;
            // Only the server answers, and only for a live network view whose object id is not in
            // Uncertain and whose container is not in Destroying, which AnnounceGone fills before
            // it tears a chest down.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || c == null || c.m_nview == null || !c.m_nview.IsValid()
                || Uncertain.Contains(c.m_nview.GetZDO().m_uid) || Destroying.Contains(c))
            {
                MwLog.Debug("chest request ignored: not the owner");
                return null;
            }
            var zdo = c.m_nview.GetZDO();
            // Null data selects the live-container branch at every fork inside ServeStored.
            return ServeStored(c, zdo, null, sender, r);
        }

        /// <summary>
        /// Serves both a live Container (data null) and a DataChest; each step that differs chooses
        /// by data == null, so a change to one path usually needs the matching change on the other.
        /// </summary>
        private static ChestReply ServeStored(Container c, ZDO zdo, DataChest data, long sender, ChestRequest r)
        {
            if (data != null)
                data.Wards.Begin();
            var snapshot = Identity(zdo);
            // The request carries the identity of the chest it was addressed to; if that differs
            // from the stored identity the request is meant for another chest and is dropped
            // without a reply.
            if (!ChestAuthorityRules.SameChest(r.ChestUser, r.ChestObject, snapshot.UserID, snapshot.ID))
                return null;
            var who = Sender(sender);
            if (who == null)
                return null;
            // From here on the sender's player id comes from the scene object, replacing whatever
            // the packet claimed, so the checks and the reply use the derived id.
            r.Sender = who.PlayerId;
            // Only remote requests are checked against cancellation, keyed by world, chest
            // identity and sender; a local caller skips this step.
            if (sender != ZNet.GetUID()
                && Reconciliation.Cancelled(ChestReceiptRules.Source(ZNet.instance.GetWorldUID(), snapshot.UserID, snapshot.ID, r.Sender), ChestReceiptRules.Token(r.Id)))
                return null;
            bool ledgered;
            var ledger = ReadLedger(zdo, out ledgered);
            // Without a readable ledger no earlier answer can be ruled out, so nothing is decided.
            if (!ledgered)
                return null;
            var owner = data == null ? OwnerOf(c) : data.Owner;
            bool invalidated;
            // Recall returns any answer already recorded for this request id; invalidated reports
            // that the ledger changed, which only the sequencer persists.
            var reply = owner.Recall(ledger, r, Now, out invalidated);
            if (invalidated && (data == null ? Sequencer(c) : SequencerData(data)))
                WriteApplied(zdo, owner);
            // An id the owner already knows but has no reply for is not applied a second time.
            if (reply == null && owner.Knows(r.Id, 0L))
                return null;
            // When the epoch rules let this request be closed against the stored and lost epochs,
            // it gets a late, closed reply and the items stay untouched.
            if (reply == null && ChestAuthorityRules.CanClose(r.Epoch, zdo.GetLong(EpochHash, 0L), zdo.GetLong(LostEpochHash, 0L)))
                reply = new ChestReply { Id = r.Id, Kind = r.Kind, Sender = r.Sender, Late = true, Closed = true };
            // Otherwise the request's epoch must be allowed to apply, which also needs the feature
            // enabled and this peer acting as sequencer.
            if (reply == null && !ChestAuthorityRules.MayApplyEpoch(Enabled && (data == null ? Sequencer(c) : SequencerData(data)), r.Epoch, zdo.GetLong(EpochHash, 0L)))
                return null;

            if (reply == null)
            {
                if (owner.Knows(r.Id, 0L))
                    return null;
                ChestRequest checkedRequest;
                // The request is re-encoded with its item bytes and parsed back; anything that
                // does not survive that round trip is dropped.
                if (!ChestShareRules.TryRequest(Wire(r, r.Item as byte[]).GetArray(), out checkedRequest, false))
                    return null;
                // Versioned operations use a fixed reach of 5; plain ones get the reach that
                // PlainReach works out.
                float access = r.OperationVersion != 0 ? 5f : PlainReach(zdo, sender, r, who);
                // A remote live-container request needs an open session, and a DataChest request
                // always does. A deadline more than 2.5 s past Now is refused too: with Now = 100,
                // a deadline of 103 is refused and 102 is not.
                bool refuse = !Enabled
                    || (data == null
                        ? !Authorized(c, sender, who, sender != ZNet.GetUID(), access)
                        : !AuthorizedData(data, sender, who, true, access))
                    || r.Deadline > Now + 2.5;
                if (refuse)
                    MwLog.Debug("chest request refused: purpose=" + r.Purpose + " kind=" + r.Kind
                        + " reach=" + access + " enabled=" + Enabled);
                // A refusal is answered only after the deadline has passed; before that, null is
                // returned and nothing is recorded.
                if (refuse && Now <= r.Deadline)
                    return null;
                if (refuse)
                    reply = new ChestReply { Id = r.Id, Kind = r.Kind, Sender = r.Sender, Late = true, Closed = true };
                // A Put must carry an item that unpacks, whose stack equals Amount, which is not a
                // quest item, which fits one stack and whose derived key matches the request key.
                if (!refuse && r.Kind == ReqKind.Put)
                {
                    var carried = Unpack(r.Item as byte[]);
                    refuse = carried == null || carried.m_stack != r.Amount
                        || carried.m_shared.m_questItem || r.Amount > carried.m_shared.m_maxStackSize
                        || RequestKey(carried, r) != r.Key;
                }
                // Only a failed Put item check reaches this branch, because every earlier refusal
                // has either returned or built its reply already.
                if (refuse && reply == null)
                {
                    MwLog.Debug("chest request refused: setting, access, session or item");
                    reply = owner.Refuse(r);
                    Refused++;
                }
                else if (!refuse)
                {
                    // Items must be readable before anything is applied. For a live container that
                    // means the loaded revision is current, the container is in use, or
                    // LoadChecked succeeds.
                    if (!(data == null
                        ? (zdo.DataRevision == c.m_lastRevision || c.m_inUse || LoadChecked(c))
                        : LoadData(data)))
                    {
                        MwLog.Debug("chest request refused: stored items unreadable");
                        reply = owner.Refuse(r);
                        Refused++;
                    }
                    else
                    {
                        try
                        {
                            // _deferred is reset in finally, so a throwing Apply cannot leave it
                            // set for the next request.
                            reply = owner.Apply(data == null ? (Store)new Store(c, sender) : new Store(data, sender), r, Now);
                        }
                        finally
                        {
                            _deferred = null;
                        }
                        if (reply == null)
                            return null;
                        // Late replies and empty takes count as refusals; anything else adds the
                        // moved amount to Served.
                        if (reply.Late || (reply.Amount <= 0 && r.Kind == ReqKind.Take))
                            Refused++;
                        else
                            Served += reply.Amount;
                    }
                }
            }
            // A late reply that is still open is settled on the sequencer. Past the deadline it is
            // simply closed; otherwise the refusal must be recorded and written back, or no reply
            // goes out.
            if (reply.Late && !reply.Closed && (data == null ? Sequencer(c) : SequencerData(data)))
            {
                if (Now > r.Deadline)
                    reply.Closed = true;
                else if (owner.RecordRefusal(r, reply))
                    WriteApplied(zdo, owner);
                else
                    return null;
            }

            // Encoded before the hooks run, so a suppressed reply is still returned to the caller.
            var pkg = ReplyWire(reply);
            // When a reply tap claims the reply, or the fault hook returns 1, it is returned
            // without being sent.
            if (ReplyTap != null && ReplyTap(sender, reply))
                return reply;
            if (Fault != null && Fault(r) == 1)
                return reply;
            // Live containers answer through their own network view; data chests go through
            // SendData.
            if (data == null)
                c.m_nview.InvokeRPC(sender, RepRpc, pkg);
            else
                SendData(data, sender, RepRpc, pkg);
            return reply;
        }

        /// <summary>
        /// Field order is Id, Kind as int, Amount, Late, Data bytes, Closed; the reading side must
        /// use the same order.
        /// </summary>
        private static ZPackage ReplyWire(ChestReply reply)
        {
            var p = new ZPackage();
            p.Write(reply.Id);
            p.Write((int)reply.Kind);
            p.Write(reply.Amount);
            p.Write(reply.Late);
            // Data that is not a byte array is sent as an empty array, so the field is never
            // absent.
            p.Write(reply.Data as byte[] ?? new byte[0]);
            p.Write(reply.Closed);
            return p;
        }

        // Trust for a sender comes from the live scene object, never from a
        // byte in the packet. Local callers are self-authorising, remote peers
        // must be ready, and the player object must be owned by the same UID.
        private static Who Sender(long sender)
        {
            // A zero sender, or missing network managers, resolves to no one.
            if (sender == 0 || ZNet.instance == null || ZDOMan.instance == null)
                return null;
            ZDOID id;
            bool ready = true;
            // The local caller uses its own player object and counts as ready.
            if (sender == ZNet.GetUID())
                id = Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            else
            {
                // A remote peer counts only when it is connected and ready, and its character id
                // comes from the peer record.
                var peer = ZNet.instance.GetPeer(sender);
                ready = peer != null && peer.IsReady();
                id = peer != null ? peer.m_characterID : ZDOID.None;
            }
            var data = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
            if (data == null)
                return null;
            // Player id, position and the dead flag are read from the character's ZDO, not from
            // the request.
            long playerId = data.GetLong(ZDOVars.s_playerID, 0L);
            // Identified weighs readiness, the character id's user, the sender, the ZDO owner and
            // the player id; any mismatch rejects the sender.
            if (!ChestAuthorityRules.Identified(ready, id.UserID, sender, data.GetOwner(), playerId))
                return null;
            return new Who { PlayerId = playerId, Position = data.GetPosition(), Dead = data.GetBool(ZDOVars.s_dead, false) };
        }

        // A guard stone that puts the area over this container decides access,
        // and a stone nearby that does not cover it decides nothing.
        private static bool WardAccess(Container c, long playerId)
        {
            // A container that does not check guard stones is open to everyone as far as wards go.
            if (!c.m_checkGuardStone)
                return true;
            bool covered = false;
            foreach (var area in PrivateArea.m_allAreas)
            {
                if (area == null || !area.IsEnabled() || !area.IsInside(c.transform.position, 0f))
                    continue;
                covered = true;
                // Being creator of, or permitted in, any one covering enabled area is enough, even
                // if another covering area does not permit the player.
                if (area.m_piece.GetCreator() == playerId || area.IsPermitted(playerId))
                    return true;
            }
            // Covered with no grant means denied; no covering area at all means allowed.
            return !covered;
        }

        private static bool Authorized(Container c, long sender, Who who, bool requireSession, float reach = 5f)
        {
            Dictionary<long, double> users;
            double until;
            // Checked only when required. The container needs an entry for this sender whose
            // expiry is not before Now.
            var session = !requireSession || (Sessions.TryGetValue(c, out users) && users.TryGetValue(sender, out until) && Now <= until);
            // With no resolved player, distance is infinite and every player-based flag is false.
            return ChestShareRules.Authorized(who != null, who != null && !who.Dead,
                who != null ? Vector3.Distance(who.Position, c.transform.position) : float.PositiveInfinity,
                who != null && c.CheckAccess(who.PlayerId), who != null && WardAccess(c, who.PlayerId), session, reach);
        }

        // A control is a promise only for the player it names, and only for as
        // long as the sending side will keep it enabled. `open=false` is how
        // it is withdrawn; nobody else gets to end anyone's session.
        private static void Session(Container c, long sender, bool open)
        {
            // Sessions are kept only where this peer sequences the container.
            if (!On() || !Sequencer(c))
                return;
            if (!open)
            {
                Dictionary<long, double> gone;
                if (Sessions.TryGetValue(c, out gone))
                    gone.Remove(sender);
                return;
            }
            // Opening checks access with a reach of 106 and no existing session.
            if (!Authorized(c, sender, Sender(sender), false, 106f))
                return;
            Dictionary<long, double> held;
            if (!Sessions.TryGetValue(c, out held))
                Sessions[c] = held = new Dictionary<long, double>();
            // A session lasts 3 s and has to be renewed: opened at Now = 10, it satisfies
            // Authorized until Now = 13.
            held[sender] = Now + 3d;
            // Say what this build is capable of. Nobody else is spoken to, and
            // repeating it every time the menu opens costs one small packet.
            if (ChestOperationRules.Advertises(Enabled, TrustedOperations()))
                c.m_nview.InvokeRPC(sender, CapabilityRpc, 6);
        }

        // The take-all buttons live in the inventory column and always act on
        // whatever container is open, which lets a client empty a chest it is
        // looking at without the usual open check. Only the server is obeyed.
        private static void OnAction(Container c, long sender, int action)
        {
            if (!On())
                return;
            var p = Player.m_localPlayer;
            // Only messages from the server are obeyed, only on a client, and only for a live
            // network view.
            if (sender != Server || ZNet.instance.IsServer() || p == null || c == null || c.m_nview == null || !c.m_nview.IsValid())
                return;
            // _forced marks this container for the length of the action and is cleared in finally,
            // including when the action throws.
            _forced = c;
            try
            {
                // Loads first so the moves work on the stored contents; the result is not checked.
                LoadChecked(c);
                if (action == 1)
                {
                    // Action 1 moves the container's contents into the player's inventory and
                    // fires the take-all callback.
                    p.GetInventory().MoveAll(c.m_inventory);
                    if (c.m_onTakeAllSuccess != null)
                        c.m_onTakeAllSuccess();
                }
                else if (action == 2 && c.m_inventory.StackAll(p.GetInventory(), true) > 0 && InventoryGui.instance != null)
                    InventoryGui.instance.m_moveItemEffects.Create(c.transform.position, Quaternion.identity, null, 1f);
            }
            catch (Exception e) { MwLog.Debug("chest action failed: " + e.GetType().Name); }
            finally { _forced = null; }
        }

        // Populate a container from this peer's own ZDO. A partially readable
        // list is not authoritative: showing it would make a later save delete
        // the damaged tail.
        private static bool LoadChecked(Container c)
        {
            var zdo = c.m_nview.GetZDO();
            uint proven;
            // A revision already shown to be unreadable is not retried until the ZDO revision
            // changes.
            if (Unreadable.TryGetValue(c, out proven) && proven == zdo.DataRevision)
                return false;
            // A reload happens only when the stored revision differs from the one last loaded.
            if (c.m_lastRevision != zdo.DataRevision)
            {
                var idata = c.m_inventory;
                // Keep the already-visible grid long enough to decide whether
                // this new payload is whole. Otherwise one malformed replica
                // would erase a usable snapshot through Load()'s Clear().
                var visible = idata.m_inventory.ToList();
                int visibleWidth = idata.m_width, visibleHeight = idata.m_height;
                uint lastRevision = c.m_lastRevision;
                bool loading = c.m_loading, threw = false;
                try { c.Load(); }
                catch (Exception e) { threw = true; MwLog.Debug("chest load failed: " + e.GetType().Name); }
                // LoadHolds decides from whether Load threw and whether the stored item string is
                // non-empty.
                if (!ChestShareRules.LoadHolds(threw, zdo.GetString(ZDOVars.s_items, "").Length != 0))
                {
                    // `Load()` deliberately calls `Clear()` even when a network
                    // field cannot be read. A remote peer therefore keeps its
                    // old contents, inventory shape and its visible weight.
                    idata.m_inventory.Clear();
                    idata.m_inventory.AddRange(visible);
                    idata.m_width = visibleWidth;
                    idata.m_height = visibleHeight;
                    idata.UpdateTotalWeight();
                    // `Load()` has already advanced the revision and left this
                    // client marked as loading. Preserve the old view, not an
                    // unproved replacement that later save-backs could write.
                    c.m_lastRevision = lastRevision;
                    c.m_loading = loading;
                    Unreadable[c] = zdo.DataRevision;
                    return false;
                }
            }
            // Even without a reload, the grid counts as shown only when Shows accepts the loaded
            // revision against the stored one.
            if (ChestShareRules.Shows(c.m_lastRevision, zdo.DataRevision))
                return true;
            // Recording the revision here makes later calls skip it quickly.
            Unreadable[c] = zdo.DataRevision;
            return false;
        }

        /// <summary>
        /// Seen holds the last revision that was shown successfully. A failed load leaves Seen
        /// unchanged, so the next call reaches LoadChecked again, which skips the same unreadable
        /// revision itself.
        /// </summary>
        public static void Sync(Container c)
        {
            var zdo = c.m_nview.GetZDO();
            uint last;
            if (Seen.TryGetValue(c, out last) && last == zdo.DataRevision)
                return;
            if (Busy())
                return;
            if (LoadChecked(c))
                Seen[c] = zdo.DataRevision;
        }

        /// <summary>
        /// Binds once per ZRoutedRpc instance. Handlers are removed by stable hash before each
        /// Register so a rebind does not collide with an existing entry; the old names are dropped
        /// as well.
        /// </summary>
        private static void BindGone()
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null || routed == _routed)
                return;
            _routed = routed;
            routed.m_functions.Remove(GoneRpc.GetStableHashCode());
            routed.Register<ZPackage>(GoneRpc, OnGone);
            routed.m_functions.Remove(GoneSrvRpc.GetStableHashCode());
            routed.Register<ZPackage>(GoneSrvRpc, OnGoneFromServer);
            foreach (var name in new[] { KeepRpc, QueryRpc, AckSrvRpc }.Concat(OldNames))
                routed.m_functions.Remove(name.GetStableHashCode());
            routed.Register<ZPackage>(KeepRpc, OnKeep);
            routed.Register<ZPackage>(QueryRpc, OnQuery);
            routed.Register<ZPackage>(AckSrvRpc, OnAckServer);
        }

        /// <summary>
        /// Pending records are saved before the cache is cleared, because SaveGone writes from
        /// _gone.
        /// </summary>
        private static void UnbindGone()
        {
            if (_routed != null)
            {
                foreach (var name in new[] { GoneRpc, GoneSrvRpc, KeepRpc, QueryRpc, AckSrvRpc }.Concat(OldNames))
                    _routed.m_functions.Remove(name.GetStableHashCode());
            }
            _routed = null;
            if (_goneDirty && _gone != null)
                SaveGone();
            _gone = null;
            _goneDirty = false;
            Queries.Clear();
        }

        private static string GonePath(long world)
        {
            // One record file per world UID, kept in the BepInEx config folder.
            return Path.Combine(Paths.ConfigPath, "cyribex.inventory.chestgone." + world + ".bin");
        }

        private static long UnixNow { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        /// <summary>
        /// Cached per world and reloaded when the world UID changes; with no ZNet the world is 0.
        /// </summary>
        private static ChestGoneStore GoneStore()
        {
            long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            if (_gone != null && _goneWorld == world)
                return _gone;
            _goneWorld = world;
            _gone = new ChestGoneStore();
            _goneDirty = false;
            try { _gone = ChestGoneFiles.Load(GonePath(world)); }
            catch (Exception e) { _gone.Uncertain = true; MwLog.Warn("chest record read failed: " + e.GetType().Name); }
            return _gone;
        }

        private static void SaveGone()
        {
            // Marks dirty and pushes the next save 5 s ahead before trying, so a failed write
            // stays dirty.
            _goneDirty = true;
            _nextGoneSave = Now + 5d;
            try
            {
                if (ZDOMan.instance != null && ZNet.instance != null && ZNet.instance.IsServer())
                {
                    // Only the server sweeps; records whose chest can still be found in stored
                    // objects are expired.
                    _gone.Expire(UnixNow, (u, o) => FindStoredChest(new ZDOID(u, o)) != null);
                    // While uncertain, the store is scoped to identities of objects whose prefab
                    // is unknown or is a chest, capped at 4097 of them.
                    if (_gone.Uncertain && ZNetScene.instance != null)
                        _gone.ScopeUncertainty(ZDOMan.instance.m_objectsByID.Values
                            .Where(z => ZNetScene.instance.GetPrefab(z.GetPrefab()) == null || IsChest(z))
                            .Where(z => !Identity(z).IsNone())
                            .Select(z => System.Tuple.Create(Identity(z).UserID, Identity(z).ID)).Take(4097));
                }
                ChestGoneFiles.Save(GonePath(_goneWorld), _gone);
                _goneDirty = false;
            }
            catch (Exception e) { MwLog.Debug("chest record could not be saved: " + e.GetType().Name); }
        }

        /// <summary>
        /// Zero until a store has been loaded.
        /// </summary>
        public static int GoneRecords { get { return _gone != null ? _gone.Count : 0; } }
        public static int OwedAcks { get { return Acks.Count; } }
        // Sealed applications currently resident on a real chest whose metadata
        // is still usable.
        public static int SpentCount(Container c)
        {
            // Returns 0 for a missing or invalid view; the ledger's readability flag is ignored in
            // both counts.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid())
                return 0;
            bool ledgered;
            return ReadLedger(c.m_nview.GetZDO(), out ledgered).Spent.Count;
        }
        public static int LedgerCount(Container c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid())
                return 0;
            bool ledgered;
            return ReadApplied(c.m_nview.GetZDO(), out ledgered).Count;
        }

        private static long PlayerIdOfPeer(long uid)
        {
            var w = Sender(uid);
            // Zero when the peer cannot be resolved from the scene.
            return w != null ? w.PlayerId : 0L;
        }

        // Hand the record of a broken chest over to the server; the server
        // holding it also lets it sweep when it does eventually notice.
        private static void KeepOnServer(ZDOID chest, List<ChestReply> ledger)
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null)
                return;
            // Layout is chest user id, chest object id, encoded ledger; OnKeep reads the fields in
            // that order.
            var pkg = new ZPackage();
            pkg.Write(chest.UserID);
            pkg.Write(chest.ID);
            pkg.Write(ChestGoneStore.EncodeLedger(ledger));
            // Packets over 1 MiB (1048576 bytes) are not sent, and OnKeep rejects them with the
            // same limit.
            if (pkg.Size() > 1048576)
                return;
            routed.InvokeRoutedRPC(KeepRpc, pkg);
        }

        private static void OnKeep(long sender, ZPackage pkg)
        {
            if (!On())
                return;
            try
            {
                // Only the server stores these records.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null || pkg.Size() > 1048576)
                    return;
                var chest = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
                List<ChestReply> ledger;
                if (!ChestGoneStore.TryDecodeLedger(pkg.ReadByteArray(), out ledger))
                    return;
                // The sender only tells us where it held a refusal; the claim
                // is checked against what this server knows the chest to be.
                var found = FindStoredChest(chest);
                // MayKeep weighs whether the chest is known here, whether it is a chest prefab,
                // its owner and the sender.
                if (!ChestGoneStore.MayKeep(found != null, IsChest(found), found != null ? found.GetOwner() : 0L, sender))
                    return;
                var store = GoneStore();
                _goneDirty = true;
                // If the file cannot be prepared, the store is marked Uncertain but the record is
                // still processed.
                try { ChestGoneFiles.Begin(GonePath(_goneWorld)); }
                catch (Exception) { store.Uncertain = true; }
                // A positive server observation must not be discarded because a
                // few already-known replies are missing or the store is full.
                if (store.Add(chest.UserID, chest.ID, ledger, UnixNow, (u, o) => FindStoredChest(new ZDOID(u, o)) != null))
                    SaveGone();
                else if (store.IsPartial(chest.UserID, chest.ID))
                {
                    MwLog.Debug("chest record kept partial: store full");
                    SaveGone();
                }
                else
                {
                    SaveGone();
                    MwLog.Debug("chest record refused: store full");
                }
            }
            catch (Exception e) { MwLog.Debug("chest record failed: " + e.GetType().Name); }
        }

        private static bool IsChest(ZDO zdo)
        {
            // A prefab counts as a chest when a Container sits on its root object or has its root
            // override pointing at the root.
            var prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            return prefab != null && prefab.GetComponentsInChildren<Container>(true).Any(c => c.gameObject == prefab || (c.m_rootObjectOverride != null && c.m_rootObjectOverride.gameObject == prefab));
        }

        private static void AnnounceGone(Container c)
        {
            try
            {
                // Only the owner of the chest announces it.
                if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner())
                    return;
                // Added before any early return, so Serve ignores this container from here on
                // whatever happens next.
                Destroying.Add(c);
                var routed = ZRoutedRpc.instance;
                if (routed == null || ZNet.instance == null)
                    return;
                var zdo = c.m_nview.GetZDO();
                // A defective record cannot safely turn ignorance into absence.
                bool auditable;
                var note = ReadApplied(zdo, out auditable);
                NoteRetired(zdo, note, auditable);
                if (!ChestGoneRules.CanAnnounce(auditable, note))
                {
                    MwLog.Debug("chest gone notice skipped: ledger incomplete");
                    return;
                }
                Dictionary<long, double> users;
                // Records whether any player session is still open; that feeds whether the record
                // is worth keeping on the server.
                bool lockLB = Sessions.TryGetValue(c, out users) && users.Count > 0;
                if (Identity(zdo).IsNone())
                    return;
                // Handed over before anything else: if this store comes up
                // short, the only remaining holder has to be able to tell.
                if (ChestGoneStore.WorthKeeping(note.Count, lockLB))
                    KeepOnServer(Identity(zdo), note);
                var told = new HashSet<long>();
                // Each valid remote player in scene gets only the slice of the ledger that
                // PacketFor picks for their player id; a null slice means nothing is sent to them.
                foreach (var player in Player.s_players.ToList())
                {
                    // Scene Remove can leave a cached player entry whose live
                    // DontDestroyOnLoad object has already been destroyed.
                    if (player == null || player.m_nview == null || !player.m_nview.IsValid())
                        continue;
                    long pid = player.GetPlayerID();
                    if (pid == 0)
                        continue;
                    // The routed target is the user id of the player's object, and that id goes
                    // into told so the server does not send to it again.
                    long uid = player.GetZDOID().UserID;
                    if (uid == ZNet.GetUID())
                        continue;
                    var portion = ChestGoneRules.PacketFor(note, pid);
                    if (portion == null)
                        continue;
                    var pkg = new ZPackage();
                    pkg.Write(Identity(zdo).UserID);
                    pkg.Write(Identity(zdo).ID);
                    pkg.Write(portion);
                    routed.InvokeRoutedRPC(uid, GoneRpc, pkg);
                    told.Add(uid);
                }
                // Players who are still being administered by the server may
                // not be in this client's scene yet, so the server repeats the
                // announcement to the ready peers it knows about. The later
                // QueryRpc remains the recovery path for a peer that was
                // neither in scene nor a ready peer.
                if (ZNet.instance.IsServer())
                {
                    foreach (var peer in ZNet.instance.GetPeers().ToList())
                    {
                        if (peer == null || !peer.IsReady())
                            continue;
                        long pid = PlayerIdOfPeer(peer.m_uid);
                        if (pid == 0 || told.Contains(peer.m_uid) || peer.m_uid == ZNet.GetUID())
                            continue;
                        var portion = ChestGoneRules.PacketFor(note, pid);
                        if (portion == null)
                            continue;
                        var spkg = new ZPackage();
                        spkg.Write(Identity(zdo).UserID);
                        spkg.Write(Identity(zdo).ID);
                        spkg.Write(portion);
                        // The trailing true is read by OnGoneFromServer as the complete flag.
                        spkg.Write(true);
                        routed.InvokeRoutedRPC(peer.m_uid, GoneSrvRpc, spkg);
                    }
                }
                // Settle the local player's own requests as well.
                if (Player.m_localPlayer != null && ChestGoneRules.PacketFor(note, Player.m_localPlayer.GetPlayerID()) != null)
                    SettleGone(Identity(zdo), ZNet.GetUID(), ChestGoneRules.ForSender(note, Player.m_localPlayer.GetPlayerID()), false);
            }
            catch (Exception e) { MwLog.Debug("chest gone notice failed: " + e.GetType().Name); }
            finally { if (c != null) { Owners.Remove(c); Sessions.Remove(c); CapableOwners.Remove(c); } }
        }

        /// <summary>
        /// Accepted from any sender, but SettleGone then resolves only entries whose last known
        /// owner fits the claimed owner.
        /// </summary>
        private static void OnGone(long sender, ZPackage pkg)
        {
            if (!On())
                return;
            try
            {
                var p = Player.m_localPlayer;
                if (p == null || pkg == null || pkg.Size() > 1048576)
                    return;
                var chest = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
                List<ChestReply> ledger;
                // Decoding is filtered by the local player id, so a slice for another player is
                // rejected.
                if (!ChestGoneRules.TryDecode(pkg.ReadByteArray(), p.GetPlayerID(), out ledger))
                {
                    MwLog.Debug("chest gone packet ignored");
                    return;
                }
                SettleGone(chest, sender, ledger, false);
            }
            catch (Exception e) { MwLog.Debug("chest gone packet failed: " + e.GetType().Name); }
        }

        private static void OnGoneFromServer(long sender, ZPackage pkg)
        {
            if (!On())
                return;
            try
            {
                var p = Player.m_localPlayer;
                if (p == null || pkg == null || pkg.Size() > 1048576 || ZRoutedRpc.instance == null)
                    return;
                // Only the server peer's messages are taken as server records.
                if (!ChestGoneRules.Accepts(sender, ZRoutedRpc.instance.GetServerPeerID(), true, 0L))
                    return;
                var chest = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
                List<ChestReply> ledger;
                if (!ChestGoneRules.TryDecode(pkg.ReadByteArray(), p.GetPlayerID(), out ledger))
                {
                    MwLog.Debug("chest gone record ignored");
                    return;
                }
                bool complete = pkg.ReadBool();
                // A locally owed ACK is not a loss, merely not yet known. A
                // defective saved tombstone must not convert a not-yet-delivered
                // refusal into a retained chest: the later server record can
                // still deliver it and reconcile that sealed application.
                bool retained = false;
                // The retained flag is optional: packets from AnnounceGone end after the complete
                // flag, so for them it stays false.
                if (pkg.GetPos() < pkg.Size())
                    retained = pkg.ReadBool();
                // A retained chest means owed ACKs for it that the ledger does not mention are
                // dropped.
                if (retained)
                    foreach (var a in Acks.For(p.GetPlayerID(), ZNet.instance.GetWorldUID()).Where(a =>
                        a.Sendable && a.Id > 0 && a.ChestUser == chest.UserID && a.ChestObject == chest.ID
                        && !ledger.Any(r => r.Id == a.Id)).ToList())
                        Acks.Drop(a);
                SettleGone(chest, sender, ledger, true, complete, retained);
            }
            catch (Exception e) { MwLog.Debug("chest gone record failed: " + e.GetType().Name); }
        }

        /// <summary>
        /// Resolves this player's pending requests for one chest in this world against the ledger;
        /// outcomes are saved before delivery.
        /// </summary>
        private static void SettleGone(ZDOID chest, long claimedOwner, List<ChestReply> ledger, bool fromServer, bool complete = true, bool retained = false)
        {
            var p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null)
                return;
            long world = ZNet.instance.GetWorldUID();

            if (fromServer)
            {
                // A server record that is not retained marks the chest as gone for ACKs, and every
                // matching pending entry learns whether the server record was complete.
                if (!retained)
                    Acks.ChestGone(chest.UserID, chest.ID, world);
                foreach (var e in Pending.Entries.Where(e => e.State.ChestId == chest && e.State.PlayerId == p.GetPlayerID() && e.State.WorldId == world))
                    e.State.ServerIncomplete = !complete;
            }

            // Peer notices match only entries whose last known owner the claimed owner fits;
            // server records skip that test.
            Func<ChestPending<PendingState>.Entry, bool> ofChest = e => e.State.ChestId == chest
                && e.State.PlayerId == p.GetPlayerID() && e.State.WorldId == world
                && (fromServer || ChestGoneRules.Accepts(claimedOwner, 0L, false, e.State.LastOwner));
            // Only entries still without an outcome are collected, and with none there is nothing
            // to save or deliver.
            var ids = Pending.Entries.Where(e => e.Outcome == null && ofChest(e)).Select(e => e.Id).ToList();
            if (ids.Count == 0)
                return;
            ChestGoneRules.Resolve(Pending, ofChest, p.GetPlayerID(), ledger, complete);
            foreach (var e in Pending.Entries.Where(e => e.Outcome != null && ids.Contains(e.Id)))
                e.State.FromGone = !retained;
            SaveForLocalPlayer();
            foreach (var id in ids)
                Deliver(id, retained, true);
            // Unless retained, an ACK with id 0 is owed for the chest so the gone state is
            // acknowledged.
            if (!retained)
                Acks.Owe(chest.UserID, chest.ID, 0L, world, p.GetPlayerID(), false);
            MwLog.Debug((retained ? "chest requests settled from the server's record: " : "chest broken, requests settled: ") + ids.Count);
        }

    }
}

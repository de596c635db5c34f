/*
 * Lets a client work a server-owned chest by asking for each take or put, instead of moving items
 * locally. ByRequest and MayRequest decide whether a chest is asked. AccessTake hands its work to
 * Send, while AccessDeposit and AccessReturn go through PutCopy, which prepares, holds and
 * transmits a checked copy of the item. On the answering side, PlainReach turns a request's
 * purpose into the reach it is allowed, or -1. When replies settle, HandAside gives granted units
 * to the caller's receivers or drops refused ones, HandBack returns what a take could not place,
 * and Compensate repairs the inventory from a saved receipt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static partial class ChestShare
    {
        /// <summary>
        /// Custom data key that MarkTake writes onto taken single-unit items; its value comes from
        /// TakeIdentity, so such an item names the world, chest, player and request it came from.
        /// </summary>
        const string TakeIdentityKey = "mw.inventory.chest-take";
        static double _nextCompensation;
        static int _operationsVouched;
        const string OperationVouchRpc = "MW_ChestOperationVouch.6";
        static bool _custodyAsked;
        static double _custodyDue, _custodyNext;
        /// <summary>
        /// Action codes: 1 for taking all, 2 for stacking.
        /// </summary>
        const int TakeAllAction=1, StackAction=2;
        static int _vouched;
        static bool _live;
        const double HandingWait = 10;
        const string HelloRpc="MW_ChestHello.6", EscrowKey="miteren.cyribex.inventory.chest_escrow", AckKey="miteren.cyribex.inventory.chest_acks", UnreadKey="miteren.cyribex.inventory.chest_escrow.unread", PlainKeyPrefix="mw:chest-key:1:";
        static long _session;
        static bool _identitiesIndexed, _closing;
        static double _nextAck, _nextEarlySave;
        static ZRoutedRpc _routed;
        static Container _forced, _deferred;
        public const double Timeout = 2, Grace = .5, RetryInterval = .5, BackoffAfter = 5;
        /// <summary>
        /// Running counters: in this part HandAside adds to Granted and Returned, and the press
        /// callback adds one to Granted for each unit recorded.
        /// </summary>
        public static int Served, Refused, Granted, Returned, Dropped, TimedOut, Bypassed;
        public static bool ForceRemote;
        internal static System.Func<long, ChestReply, bool> ReplyTap;
        internal static System.Func<ChestRequest, int> Fault;
        internal static System.Action AfterMove, AfterRemove, BeforeSave;
        internal static double BlindUntil;

        static Setting<bool> _on;
        static Harmony _harmony;
        static Store _publishing;
        /// <summary>
        /// ThreadStatic flags, so each thread keeps its own value and one thread's raw read or
        /// write does not change another's.
        /// </summary>
        [ThreadStatic] static bool _rawRead;
        [ThreadStatic] static bool _rawWrite;
        static ChestClosedStore _closed;
        static long _closedWorld;
        static bool _closedDirty;
        static double _nextClosedSave;
        static bool _sequencingLogged;
        static ChestGoneStore _gone;
        static long _goneWorld;
        static bool _goneDirty;
        static double _nextGoneSave;
        static Player _loadedPlayer;
        static double _nextSession;
        static bool _protocolReady;
        static Container _viewed;
        static Container _fitChest;
        static bool _fitAsked;
        static double _nextFit;
        static SafeInsertion _safeInsertion;
        const int QueriesAtOnce = 8;
        static double _nextTrim;
        static double _nextDataScan;
        static int _dataSectorCount;
        static ZNetScene _wardScene;
        static object _wardRegistry;
        [ThreadStatic] static string _dropSource;
        const string PickupKey = "miteren.cyribex.inventory.chest_pickups";
        [ThreadStatic] static int _pickupReservations;
        const double ReturnWait = 10;
        static float _nativeFast;
        static bool _nativeLoading;
        static ZDO _nativeGrant;
        static ChestRetireRules _retired;
        // Declared by no part before: the refusal gate, the world save record and the retired
        // record's background write, typed from how the parts use them.
        static Container _gateChest;
        static int _gatePurpose;
        static ChestGateStage _gateStage;
        const string RestoreProtocol = "chest-restore", RestoreGenerationRpc = "MW_ChestRestoreGeneration.3";
        static ChestRestoreWait _restoreWait;
        static ZRpc _restoreServer, _reconcileServer;
        static ChestSaveHead _restoreHead;
        static Player _restoreCheckedPlayer;
        static double _nextRestoreQuery, _nextReceiptQuery;
        static long _shortfallPlayer;
        static System.Threading.Tasks.Task<byte[]> _retireRetry;
        static byte[] _retireWritePending;
        static float _nextRetireWrite;
        // The largest receipt package, in bytes, and the batch limit handed to WorldSaveReceipts.
        const int ChestReceiptBatches = 1024 * 1024;
        // The worn slot a take aims at, when its caller names one; null looks it up at the target cell.
        [ThreadStatic] internal static string WearSlot;

        /// <summary>
        /// True only for a client (never the server) whose chest has a valid net view and a
        /// sequenced ZDO owned by Server; only then are chest moves asked of the server rather than
        /// made locally.
        /// </summary>
        internal static bool ByRequest(Container c)
        {
            if (!On())
                return false;
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || ZNet.instance == null || ZNet.instance.IsServer())
                return false;
            var z = c.m_nview.GetZDO();
            return z != null && Sequenced(z) && z.GetOwner() == Server;
        }

        internal static long AccessTake(Container c, ItemDrop.ItemData item, int amount, Vector2i target, Func<ItemDrop.ItemData, int, int> receiver, int purpose, ZDOID station,
            Func<ItemDrop.ItemData, Action, int> press, Action<ItemDrop.ItemData, ItemDrop.ItemData, int, int> landed, Func<bool> returnToChest)
        {
            if (!On())
                return 0;
            if (c == null || item == null || item.m_shared == null)
                return 0;
            // The amount is capped at the stack size: asking for 50 from a stack of 20 sends a
            // take of 20, and zero or a negative amount asks nothing.
            amount = Mathf.Min(amount, item.m_stack);
            if (amount <= 0 || !MayRequest(c))
                return 0;
            long id;
            // If Send throws, the failure is logged at debug level and 0 is returned, so the
            // caller sees no request.
            try { id = Send(c, ReqKind.Take, item, amount, target, null, purpose, station); }
            catch (Exception e) { MwLog.Debug("chest take not asked: " + e.GetType().Name); return 0; }
            // The receivers are attached only if sending produced a pending entry. An id of 0 means
            // no request exists.
            var p = id != 0 ? Pending.Find(id) : null;
            if (p != null)
            {
                // The callbacks are kept on the pending entry's state; HandAside later calls
                // Receiver and PressReceiver when a grant arrives.
                p.State.Receiver = receiver;
                p.State.PressReceiver = press;
                p.State.PaymentLanded = landed;
                p.State.ReturnPayment = returnToChest;
            }
            return id;
        }

        /// <summary>
        /// A put under purpose 2 with ask 0; setting DropAt and DropSet makes HandAside drop any
        /// units the chest refuses at dropAt, and count them.
        /// </summary>
        internal static long AccessDeposit(Container c, ItemDrop.ItemData item, int amount, Vector3 dropAt, ZDOID station) =>
            PutCopy(c, item, amount, 2, 0, station, "deposit", o => { o.State.DropAt = dropAt; o.State.DropSet = true; });

        /// <summary>
        /// Puts amount of a copy of item back into the chest for a station, as a StationReturn put.
        /// Units the chest refuses come back to the bag, as for any put. Returns the request id, or
        /// 0 when nothing was asked.
        /// </summary>
        internal static long AccessReturn(Container c, ItemDrop.ItemData item, int amount, ZDOID station) =>
            PutCopy(c, item, amount, ChestShareRules.StationReturn, ChestShareRules.StationReturn, station, "return", null);

        // Asks the chest to take a copy of amount of item under purpose, when the chest may be asked
        // under ask; ready, when given, fills the entry before it is held.
        static long PutCopy(Container c, ItemDrop.ItemData item, int amount, int purpose, int ask, ZDOID station, string what, Action<Outgoing> ready)
        {
            if (!On())
                return 0;
            var pl = Player.m_localPlayer;
            // Nothing is asked without a living local player, for quest items, or for an amount
            // that is zero or above the item's max stack size.
            if (pl == null || pl.IsDead() || c == null || item == null || item.m_shared == null || item.m_shared.m_questItem || amount <= 0 || amount > item.m_shared.m_maxStackSize || !MayRequest(c, ask))
                return 0;
            // The clone carries the requested count and is unequipped, so the put describes a
            // plain stack and not the worn item itself.
            var stack = item.Clone();
            stack.m_stack = amount;
            stack.m_equipped = false;
            Outgoing o;
            try
            {
                // The copy is packed and unpacked once; if that round trip changes its key or
                // count, nothing is asked, because the chest would then receive something other
                // than what leaves the bag.
                var copy = Unpack(Pack(stack));
                if (copy == null || !ChestOperationRules.RoundTrips(Key(stack), amount, Key(copy), copy.m_stack))
                    return 0;
                o = Prepare(c, pl, ReqKind.Put, stack, amount, Vector2i.zero, null, purpose, station);
            }
            catch (Exception e) { MwLog.Debug("chest " + what + " not asked: " + e.GetType().Name); return 0; }
            // ready fills the entry before Hold, and Hold comes before Transmit, so the entry is
            // complete when held and held before the request goes out.
            ready?.Invoke(o);
            Hold(o);
            Transmit(c, pl, o);
            return o.Id;
        }

        /// <summary>
        /// Returns the distance within which the sender may use the chest for this request, or -1
        /// to refuse it.
        /// </summary>
        static float PlainReach(ZDO chest, long sender, ChestRequest r, Who who)
        {
            // Purpose 0 is a plain player request and uses the registry's server range.
            if (r.Purpose == 0) return ChestShareRules.PlayerReach(true, ChestRegistry.ServerRange, 0);
            // The chest's crafting flag, true when unset, can rule out purposes; a ruled-out
            // purpose gets -1.
            if (!ChestShareRules.PurposeAllowed(r.Purpose, chest.GetBool("mw.inventory.crafting", true))) return -1;
            // custom stays NaN when the purpose is unknown or its Range throws.
            var purpose = ChestAccess.Of(r.Purpose); var custom = float.NaN;
            try { if (purpose != null) custom = purpose.Range(); } catch (Exception e) { MwLog.Debug("chest purpose range failed: " + e.GetType().Name); }
            // Only purposes 2 and 3 are tied to a station; every other purpose gets player reach.
            if (r.Purpose != 2 && r.Purpose != 3) return ChestShareRules.PlayerReach(purpose != null, custom, r.Purpose);
            // The station piece is found from the ids carried in the request; if it is missing,
            // its distances become infinity below.
            var piece = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(new ZDOID(r.StationUser, r.StationObject));
            bool vouched = false;
            // vouched is false unless the purpose has a Vouches check that accepts the piece; if
            // the check throws, that is logged and it stays false.
            try { vouched = piece != null && purpose != null && purpose.Vouches != null && purpose.Vouches(piece); } catch (Exception e) { MwLog.Debug("chest purpose station check failed: " + e.GetType().Name); }
            var warded = piece != null && WardAt(piece.GetPosition(), r.Sender);
            // Purpose 3 weighs both the player-to-station distance and the station-to-chest
            // distance.
            if (r.Purpose == 3) return ChestShareRules.StationInputReach(
                vouched,
                warded,
                piece == null ? float.PositiveInfinity : Vector3.Distance(who.Position, piece.GetPosition()),
                piece == null ? float.PositiveInfinity : Vector3.Distance(piece.GetPosition(), chest.GetPosition()),
                custom);
            // Purpose 2 also checks that the station piece is owned by the sender, and uses only
            // the station-to-chest distance.
            return ChestShareRules.StationReach(purpose != null, piece != null, piece != null && piece.GetOwner() == sender, vouched, warded, piece == null ? float.PositiveInfinity : Vector3.Distance(piece.GetPosition(), chest.GetPosition()), custom);
        }

        /// <summary>
        /// True while a request id still has a pending entry; an id of 0 is never open.
        /// </summary>
        internal static bool AccessOpen(long id) => id != 0 && Pending.Find(id) != null;

        /// <summary>
        /// Hands units to the caller's receiver instead of the bag and returns how many it took. A
        /// press (service) offers its one unit to the press receiver with the pressing action,
        /// which records the unit as delivered once; a negative answer from the receiver means the
        /// station is not ready, and -1 is returned so the entry is asked again. A unit the press
        /// leaves unreported stays for HandBack.
        /// </summary>
        static int HandAside(Player p, ChestPending<PendingState>.Entry e, ItemDrop.ItemData item, int left, bool grant, bool service)
        {
            var state = e.State; int handed = 0;
            if (grant && service && state.PressReceiver != null)
            {
                // The receiver gets a clone holding the remaining count, not the settled item
                // itself.
                var copy = item.Clone(); copy.m_stack = left;
                int before = state.Delivered, answer = 0;
                try { answer = state.PressReceiver(copy, () => { if (ChestAccessRules.RecordPressStored(ref state.Delivered)) Granted++; }); }
                catch (Exception ex) { MwLog.Warn("chest press receiver failed: " + ex.GetType().Name); }
                // A negative answer means not ready only if no unit was recorded during the call;
                // once Delivered has moved, the recorded count is returned instead.
                if (answer < 0 && state.Delivered == before) return -1;
                return state.Delivered - before;
            }
            if (grant && state.Receiver != null)
            {
                var copy = item.Clone(); copy.m_stack = left;
                int done = 0;
                try { done = state.Receiver(copy, left); }
                catch (Exception ex) { MwLog.Warn("chest grant receiver failed: " + ex.GetType().Name); }
                // ChestAccessRules.Taken turns the receiver's answer into the units counted as
                // handed; only a positive count is added to Delivered and Granted.
                handed = ChestAccessRules.Taken(done, left);
                if (handed > 0) { state.Delivered += handed; Granted += handed; }
            }
            else if (!grant && state.DropSet)
                DropCounted(item, left, state.DropAt, n => { handed += n; state.Delivered += n; Returned += n; });
            return handed;
        }

        /// <summary>
        /// Puts the unreported rest of a take back into its chest as a put of its own, through
        /// ChestAccessRules.HandBack: the put is prepared, held, counted as delivered on the take,
        /// then sent. A take for a station goes back as a StationReturn with its station, any other
        /// under its own purpose. Returns the units handed back, or 0.
        /// </summary>
        static int HandBack(Player p, ChestPending<PendingState>.Entry e, ChestRequest request, ItemDrop.ItemData item, int left, bool noPaymentRoom)
        {
            var c = e.State.Chest;
            // Nothing goes back if the player or chest is gone, or if the chest's identity no
            // longer matches the one the take was made on.
            if (p == null || c == null || c.m_nview == null || !c.m_nview.IsValid() || Identity(c.m_nview.GetZDO()) != e.State.ChestId) return 0;
            var station = new ZDOID(request.StationUser, request.StationObject);
            // A take made for a station returns as a StationReturn tied to that station; any other
            // take keeps its own purpose.
            int purpose = station == ZDOID.None ? request.Purpose : ChestShareRules.StationReturn;
            return ChestAccessRules.HandBack(e.Kind, request.Purpose, left,
                n =>
                {
                    var stack = item.Clone(); stack.m_equipped = false;
                    try { return Prepare(c, p, ReqKind.Put, stack, n, Vector2i.zero, null, purpose, station); }
                    catch (Exception ex) { MwLog.Debug("chest hand-back not asked: " + ex.GetType().Name); return null; }
                },
                o => { Hold(o); return true; },
                n => e.State.Delivered += n,
                o => Transmit(c, p, o), noPaymentRoom);
        }

        /// <summary>
        /// Settles a saved receipt against the player's inventory. Returns true when the receipt is
        /// already compensated or is now resolved, and false when it must wait or cannot be
        /// matched.
        /// </summary>
        static bool Compensate(Player player, SavedTransfer receipt, ReceiptState state, ChestReceiptRules book = null)
        {
            var rules = book ?? Receipts;
            if (state == ReceiptState.Absent)
                return false;
            // A compensation value of 2 marks a receipt already settled, so nothing is done twice.
            if (state == ReceiptState.Compensated || receipt.Compensation == 2)
                return true;
            if (state != ReceiptState.Provisional || player.IsDead())
                return false;
            // The stored wire request and outcome are parsed again and must agree with the receipt
            // on id, kind, amount and chest, and the outcome must be valid, before anything in the
            // bag is touched.
            if (!ChestShareRules.TryRequest(receipt.Wire, out var request, true)
                || request.Id != receipt.Id
                || request.Kind != (ReqKind)receipt.Kind
                || request.Amount != receipt.Amount
                || !ChestAuthorityRules.SameChest(request.ChestUser, request.ChestObject, receipt.ChestUser, receipt.ChestObject)
                || !ChestShareRules.TryReply(receipt.Outcome, out var reply)
                || reply.Id != receipt.Id
                || !ChestShareRules.ValidOutcome(request.Kind, request.Amount, reply))
                return false;
            var kind = (ReqKind)receipt.Kind;
            if (kind != ReqKind.Take && kind != ReqKind.Put)
                return false;
            // provisional is how many units the reply granted to a take, or how many a put got
            // back; Delivered may not exceed it.
            int provisional = kind == ReqKind.Take ? ChestSettle.TakeGrant(reply) : ChestSettle.PutBack(receipt.Amount, reply);
            if (receipt.Delivered < 0 || receipt.Delivered > provisional)
                return false;
            // The replacement stack is the receipt's own item for a put and the reply's data for a
            // take.
            var replacement = Unpack(kind == ReqKind.Put ? receipt.Item : reply.Data as byte[]);
            // A put needs a replacement while some units are undelivered, and a take once any were
            // delivered; for example, a put of 10 with 4 delivered needs one.
            bool replacing = kind == ReqKind.Put ? receipt.Amount > receipt.Delivered : receipt.Delivered > 0;
            if (replacing && (replacement == null || RequestKey(replacement, request) != request.Key))
                return false;
            var inventory = player.GetInventory();
            var matches = CompensationMatches(inventory.m_inventory, replacement, request, receipt);
            var plan = ChestCompensationRules.Decide(state, kind, receipt.Amount, receipt.Delivered,
                matches.Sum(i => i.m_stack), !replacing || replacement != null, receipt.Compensation == 2, receipt.Collected);
            if (!plan.Resolve)
                return false;
            // The equipment and custom data are captured first, so any failure below can put the
            // player back exactly as before.
            var previous = new ChestEquipment(player, inventory);
            var customData = player.m_customData.ToArray();
            int oldCompensation = receipt.Compensation, oldUnrecoverable = receipt.Unrecoverable, refund = plan.Return;
            try
            {
                // Save the in-flight intent first: a fatal failure during equipment repair must leave an idempotent retry, not an all-clear.
                receipt.Compensation = 1;
                rules.Retain(receipt);
                int remove = plan.Remove;
                // Matching stacks are taken in order until plan.Remove is used up: with 7 to
                // remove over stacks of 5 and 4, the first loses 5 and the second 2.
                foreach (var stack in matches)
                {
                    int n = Math.Min(remove, stack.m_stack);
                    ChestEquipment.Remove(player, inventory, stack, n, () => WornExtras.UnequipCompensation(player, stack));
                    remove -= n;
                    if (remove == 0)
                        break;
                }
                // FillCompensation places what it can into the bag; the refund left over must be
                // kept by InventoryPersistence.
                if (refund > 0)
                    refund = FillCompensation(inventory, replacement, refund);
                receipt.Unrecoverable = plan.Unrecoverable;
                // The receipt is marked settled and retained, then the pending state is saved,
                // before the leftover custody is attempted.
                receipt.Compensation = 2;
                rules.Retain(receipt);
                SavePending(player);
                // If custody of the leftover fails, the throw sends control to the rollback, which
                // restores the old compensation state so the receipt can be tried again.
                if (refund > 0 && !InventoryPersistence.Keep(player, KeptRules.Source("inventory-chest-compensation", receipt.WorldId), replacement, refund))
                    throw new InvalidOperationException("chest refund custody unavailable");
            }
            catch (Exception e)
            {
                previous.Restore();
                player.m_customData.Clear();
                foreach (var entry in customData)
                    player.m_customData[entry.Key] = entry.Value;
                receipt.Compensation = oldCompensation;
                receipt.Unrecoverable = oldUnrecoverable;
                rules.Retain(receipt);
                // Equipment is rebuilt after the rollback; a failure there is ignored so that the
                // receipt state is still retained and false is returned.
                try { player.SetupEquipment(); } catch (Exception) {}
                // The warning is keyed by request id, so a receipt that keeps failing is logged
                // once.
                MwLog.WarnOnce("chest-compensation:" + receipt.Id, "Chest compensation retained: " + e.GetType().Name);
                return false;
            }
            if (receipt.Unrecoverable > 0)
                MwLog.Warn("Chest take compensation unrecoverable (consumed, crafted or moved): " + receipt.Unrecoverable + " request " + receipt.Id);
            // Listeners are told of the change only after a successful settle; a failing
            // notification is logged and does not undo it.
            try { inventory.Changed(false, false); }
            catch (Exception e) { MwLog.Warn("Chest compensation notification failed: " + e.GetType().Name); }
            return true;
        }

        /// <summary>
        /// Joins the receipt source for the world, chest and player with a token for the request
        /// id.
        /// </summary>
        static string TakeIdentity(long world, long user, uint chest, long player, long id) => ChestReceiptRules.Source(world, user, chest, player) + ":" + ChestReceiptRules.Token(id);

        static void MarkTake(ItemDrop.ItemData item, ChestPending<PendingState>.Entry entry)
        {
            // Only takes of unstackable items (max stack size 1) are marked, and only on clients.
            if (entry.Kind != ReqKind.Take || item.m_shared.m_maxStackSize > 1 || ZNet.instance.IsServer())
                return;
            var state = entry.State;
            item.m_customData[TakeIdentityKey] = TakeIdentity(state.WorldId, state.ChestId.UserID, state.ChestId.ID, state.PlayerId, entry.Id);
        }
    }
}

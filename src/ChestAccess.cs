/*
 * Decides how a chest can be reached and sends take, put, deposit and payment calls on to
 * ChestShare. Mode turns four facts into None, Direct, Requests or Awaiting through
 * ChestAccessRules: whether the server sequences the chest, local readiness, the local player's
 * distance, and a request reach for each purpose. Other plugins register purpose ranges through
 * Purpose into a static table, which Mode reads back with Of. Ready checks a chest before use and
 * prepares a locally owned one first. The action methods check their arguments and purpose, then
 * pass the work to ChestShare with a purpose code and an optional station.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    /// Provider-owned chest access. External plugins call these API functions
    /// instead of mirroring chest-ownership internals. A chest the server
    /// sequences is reached by request; a locally owned chest is used directly.
    public static class ChestAccess
    {
        /// Interface version for external callers.
        public const int Version = 2;

        /// Neither sequenced by the server nor locally owned, but the chest
        /// is not in use, so access may still follow.
        internal const int Awaiting = 3;

        /// No compatible access path is currently possible.
        public const int None = 0;

        /// Local ownership allows an immediate transaction; no reply is
        /// guaranteed by its presence alone.
        public const int Direct = 1;

        /// A request to the server-owned chest; callers wait for its
        /// outcome.
        public const int Requests = 2;

        /// Nearby purpose: ordinary chest distance.
        public const int Nearby = 0;
        /// Crafting purpose: the configured supplier range.
        public const int Crafting = 1;
        /// Station output purpose.
        public const int Station = 2;

        /// Registers a purpose's range supplier and an optional vouch for a
        /// chest. Null range clears a registration.
        public static void Purpose(int purpose, Func<float> range, Func<ZDO, bool> vouches)
        {
            // Forwards with no take limit and no enabling switch, so every overload ends in the
            // five-argument form.
            Purpose(purpose, range, vouches, null);
        }

        /// As <see cref="Purpose(int,Func{float},Func{ZDO,bool})"/>, plus an
        /// optional quantity limit for takes.
        public static void Purpose(int purpose, Func<float> range, Func<ZDO, bool> vouches, Func<global::Inventory, string, int, int> limitTake)
        {
            Purpose(purpose, range, vouches, limitTake, null);
        }

        /// As above, plus an optional switch that enables the purpose.
        public static void Purpose(int purpose, Func<float> range, Func<ZDO, bool> vouches, Func<global::Inventory, string, int, int> limitTake, Func<bool> enabled)
        {
            // Only Crafting, Station and the codes 3 and 4 can be registered. Nearby and any other
            // code are ignored without notice, so Of(Nearby) is always null and Nearby keeps the
            // fixed Reach.
            if (purpose != Crafting && purpose != Station && purpose != 3 && purpose != 4) return;
            // A null range removes the entry whatever the other arguments are. A repeated call for
            // the same purpose replaces the earlier registration.
            if (range == null) { Purposes.Remove(purpose); return; }
            Purposes[purpose] = new PurposeRange
            {
                Range = range,
                Vouches = vouches,
                LimitTake = limitTake,
                Enabled = enabled
            };
        }

        internal static PurposeRange Of(int purpose)
        {
            PurposeRange p;
            // Null means unregistered, which RequestReach treats as an unknown range.
            return Purposes.TryGetValue(purpose, out p) ? p : null;
        }

        /// <summary>
        /// Each wrapper fixes the purpose and whether a chest opened by the local player still
        /// counts as usable. Only restock combines the Nearby purpose with the local-open
        /// allowance.
        /// </summary>
        public static int Mode(Container chest) { return Mode(chest, false, Nearby); }
        public static int ModeForCrafting(Container chest) { return Mode(chest, true, Crafting); }
        public static int ModeForStation(Container chest) { return Mode(chest, false, Station); }
        public static int ModeForStationInput(Container chest) { return Mode(chest, false, 3); }
        public static int ModeForRestock(Container chest) { return Mode(chest, true); }
        static int Mode(Container chest, bool allowLocalOpen, int purpose = Nearby)
        {
            // A chest without a valid network view and object record has no access path at all.
            if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid() || chest.m_nview.GetZDO() == null) return None;
            bool shared = ChestShare.ByRequest(chest);
            // Station output and purpose 3 ask Inspect for a purpose-range check, and below they
            // are treated as locally owned whatever the real owner is. Crafting is treated the
            // same way.
            bool purposeRange = purpose == Station || purpose == 3;
            // Readiness is checked only for chests the server does not sequence; a sequenced chest
            // goes straight on to the distance test.
            if (!shared && !ChestReadiness.Inspect(chest, purposeRange || purpose == Crafting)) return None;
            var local = Player.m_localPlayer;
            // Distance matters only for requests. A missing or dead local player gives infinity,
            // which keeps a sequenced chest out of reach.
            float distSq = !shared ? float.PositiveInfinity
                : (local != null && !local.IsDead() ? (local.transform.position - chest.transform.position).sqrMagnitude : float.PositiveInfinity);
            PurposeRange p = Of(purpose); float configured = float.NaN;
            // The supplier is called only for a sequenced chest with a registration. If it throws,
            // configured stays NaN and RequestReach falls back, for example to 5 m for crafting.
            try { if (shared && p != null) configured = p.Range(); } catch (Exception ex) { MwLog.Debug("chest purpose range failed: " + ex.GetType().Name); }
            float requestReach = ChestAccessRules.RequestReach(purpose, p != null, configured);
            // Server copy first, local ownership second, guarded await last;
            // ordinary Direct never invents a reply, and none remains none.
            return (int)ChestAccessRules.ModeWithAwaiting(shared, distSq,
                (chest.m_nview.IsOwner() || purpose == Crafting) || purposeRange,
                ContainerAccess.InUse(chest), allowLocalOpen && ChestShare.IsViewed(chest) &&
                !ChestShare.IsRemoteView(chest), requestReach, purpose == Nearby);
        }


        /// <summary>
        /// Asking a known owner is offered only for chests the server does not sequence.
        /// </summary>
        internal static bool CanAsk(Container chest) { return ContainerAccess.CanAskKnownOwner(chest) && !ChestShare.ByRequest(chest); }
        /// Whether the chest can be used now: by request when the server
        /// sequences it, directly after preparing a local one.
        internal static bool Ready(Container chest, bool restock, bool allowRequests = true)
        {
            // A sequenced chest is never prepared locally. It is ready only when requests are
            // allowed and the player stands within request reach.
            if (ChestShare.ByRequest(chest)) return allowRequests && (restock ? ModeForRestock(chest) : Mode(chest)) == Requests;
            // A local chest must be owned here, or have an owner that can be asked, before Prepare
            // is tried.
            if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid() ||
                (!chest.m_nview.IsOwner() && !CanAsk(chest))) return false;
            if (!ContainerAccess.Prepare(chest, true)) return false;
            // Preparing can change the chest's state, so the mode is read again afterwards and
            // only Direct counts.
            return (restock ? ModeForRestock(chest) : Mode(chest)) == Direct;
        }

        // ---- Actions --------------------------------------------------

        /// Takes amount of item from the chest.
        public static long Take(Container chest, ItemDrop.ItemData item, int amount)
        {
            // The (-1, -1) cell leaves the landing slot open. The trailing nulls mean no receiver,
            // press action, landing report or hand-back switch.
            return ChestShare.AccessTake(chest, item, amount, new Vector2i(-1, -1), null, ChestAccess.Nearby, ZDOID.None, null, null, null);
        }

        public static long TakeTo(Container chest, ItemDrop.ItemData item, int amount, int x, int y)
        {
            return TakeTo(chest, item, amount, x, y, Nearby);
        }

        internal static long TakeTo(Container chest, ItemDrop.ItemData item, int amount, int x, int y, int purpose)
        {
            // A blocked target slot in the local bag stops the take before any request and returns
            // 0.
            if (BarHold.Blocked(Player.m_localPlayer?.GetInventory(), x, y)) return 0;
            return ChestShare.AccessTake(chest, item, amount, new Vector2i(x, y), null, purpose, ZDOID.None, null, null, null);
        }

        /// Takes amount of item for a station purpose and hands it to
        /// receiver. Nearby and the reserved purposes are refused here;
        /// pressing goes through TakeForPress.
        public static long TakeFor(Container chest, ItemDrop.ItemData item, int amount, Func<ItemDrop.ItemData, int, int> receiver, int purpose, ZDOID station)
        {
            // Whether a purpose is valid depends on whether a station is given. Nearby and the
            // codes 5 and 6 are refused outright.
            if (!ChestShareRules.ValidPurpose(purpose, station != ZDOID.None) || purpose == Nearby || purpose == 5 || purpose == 6) return 0;
            // Code 7 is refused here, so presses arrive only through TakeForPress with its single
            // unit.
            if (purpose == 7) return 0;
            return ChestShare.AccessTake(chest, item, amount, new Vector2i(-1, -1), receiver, purpose, station, null, null, null);
        }

        /// Payment-aware variant of <see cref="TakeFor(Container,ItemDrop.ItemData,int,Func{ItemDrop.ItemData,int,int},int,ZDOID)"/>.
        /// landed reports the stack that gained the quantity; returnToChest
        /// decides whether a remainder goes back.
        public static long TakeForPayment(Container chest, ItemDrop.ItemData item, int amount, Action<ItemDrop.ItemData, ItemDrop.ItemData, int, int> landed, Func<bool> returnToChest)
        {
            // Payments run under the Crafting purpose, so the crafting request reach applies.
            // HandsBack returns a remainder only when there is no payment room.
            return ChestShare.AccessTake(chest, item, amount, new Vector2i(-1, -1), null, 1, ZDOID.None, null, landed, returnToChest);
        }

        /// Stage exactly one unit for a pressing station. The receiver gets
        /// the item and the pressing action.
        public static long TakeForPress(Container chest, ItemDrop.ItemData item, ZDOID station, Func<ItemDrop.ItemData, Action, int> receiver)
        {
            if (station == ZDOID.None || receiver == null) return 0;
            // Exactly one unit under code 7, which HandsBack always returns if it goes unreported.
            return ChestShare.AccessTake(chest, item, 1, new Vector2i(-1, -1), null, 7, station, receiver, null, null);
        }

        public static int Put(Container chest, ItemDrop.ItemData item, int amount)
        {
            var inv = Player.m_localPlayer;
            // Without a local player there is no source bag, so the put returns 0 without calling
            // ChestShare.
            if (inv == null || item == null) return 0;
            return ChestShare.RequestPut(chest, inv.GetInventory(), item, amount, -1, -1, false, false, null);
        }

        /// Puts a payment stack back into the chest in place of original.
        public static int PutPayment(Container chest, ItemDrop.ItemData stack, int amount, ItemDrop.ItemData original)
        {
            var inv = Player.m_localPlayer;
            // All three must be present: the bag's owner, the stack to put back and the original
            // it replaces.
            if (inv == null || stack == null || original == null) return 0;
            return ChestShare.RequestPaymentPut(chest, inv.GetInventory(), stack, amount, original);
        }

        /// Would the local bag's free space hold all the incoming items?
        public static bool BagTakes(System.Collections.Generic.IList<ItemDrop.ItemData> incoming)
        {
            var inv = Player.m_localPlayer;
            // Without a local player or a list the answer is false, not an empty fit.
            if (inv == null || incoming == null) return false;
            return PaymentBagTakes(inv.GetInventory(), incoming);
        }

        internal static bool PaymentBagTakes(global::Inventory bag, System.Collections.Generic.IList<ItemDrop.ItemData> incoming)
        {
            int nativeRows = InventoryActions.PlaceRows(bag);
            // Safe mode is on when the drop guard is enabled or when the bag has more rows than
            // native placement uses. In safe mode, items that cannot be moved are reported to
            // FitsRows as fixed.
            bool safe = DropGuard.Enabled || nativeRows < Slots.Rows(bag);
            // These two locals are shared by every call of the coin callback within one check, so
            // the purse fills up cumulatively. Each PaymentBagTakes call starts them fresh.
            ItemDrop.ItemData firstCoin = null; int purseUsed = 0;
            return BagRoomRules.FitsRows(bag, safe ? 1 : 0, nativeRows,
                (x, y) => BarHold.Blocked(bag, x, y) || LockedSlots.Holds(bag, new Vector2i(x, y)),
                item => safe && !InventoryActions.Movable(item, true),
                incoming,
                item => {
                    Vector2i ignored;
                    int room = Slots.CoinRoom(bag, item, out ignored);
                    // A coin stack adds nothing once the purse room is used up, or when it cannot
                    // merge with the first coin counted.
                    if (room <= purseUsed || firstCoin != null && !InventoryStackRules.CanMerge(firstCoin, item)) return 0;
                    // Example: with purse room 100, a first coin stack of 60 adds 60. A second
                    // mergeable stack of 70 adds only 40, and the rest must fit elsewhere in the
                    // bag.
                    firstCoin = item; int add = Math.Min(item.m_stack, room - purseUsed);
                    purseUsed += add;
                    return add;
                });
        }



        /// Deposits amount of item for a station; refused without a station.
        public static long Deposit(Container chest, ItemDrop.ItemData item, int amount, Vector3 dropAt, ZDOID station)
        {
            // A missing station returns 0 without contacting ChestShare; Return below follows the
            // same rule.
            return station == ZDOID.None ? 0L : ChestShare.AccessDeposit(chest, item, amount, dropAt, station);
        }

        /// Returns an unused amount of item to the chest for a station;
        /// refused without a station.
        public static long Return(Container chest, ItemDrop.ItemData item, int amount, ZDOID station)
        {
            return station == ZDOID.None ? 0L : ChestShare.AccessReturn(chest, item, amount, station);
        }

        /// Opens the chest behind an accepted ticket.
        public static bool Open(long ticket)
        {
            return ChestShare.AccessOpen(ticket);
        }

        /// <summary>
        /// Keyed by purpose code. Within this class it is written only by Purpose and read by Mode
        /// through Of, and being static, registrations last for the process.
        /// </summary>
        static readonly Dictionary<int, PurposeRange> Purposes = new Dictionary<int, PurposeRange>();

        /// <summary>
        /// One registration. Range feeds the request reach in Mode; the other three callbacks are
        /// stored as given and may be null.
        /// </summary>
        internal sealed class PurposeRange
        {
            public Func<float> Range;
            public Func<ZDO, bool> Vouches;
            public Func<global::Inventory, string, int, int> LimitTake;
            public Func<bool> Enabled;
        }
    }
}

/*
 * Pure rules that turn chest facts into an access mode, a request radius per purpose, clamped take
 * and fit counts, and hand-back decisions. ChestAccess.Mode supplies the facts to ModeWithAwaiting
 * and RequestReach. HandBack runs a caller's plan, record, count and send steps in that order.
 */
using System; using System.Collections.Generic;

namespace CyriBex.Inventory
{
    // Access modes, request reach and hand-back rules for shared chests.
    public static class ChestAccessRules
    {
        // Ordinary chest request radius.
        public const float Reach = 2f * 33f;

        /// Request radius per purpose. Station input needs a known configured
        /// range; crafting follows its configured range plus one metre within
        /// fixed bounds; every other purpose uses Reach.
        public static float RequestReach(int purpose, bool known, float configured)
        {
            // Purpose 3 gets a fixed 106 m when a range is registered and readable, and -1 instead
            // of a distance otherwise.
            if (purpose == 3) return known && !float.IsNaN(configured) ? 106f : -1f;
            if (purpose != ChestAccess.Crafting) return Reach;
            if (!known || float.IsNaN(configured)) return 5f;
            // Example: a configured 20 gives 21, 2 gives 5 and 200 gives 102.
            return Math.Min(102f, Math.Max(5f, configured + 1f));
        }

        public static ChestAccessMode Mode(bool sequencedByServer, float distanceSquared, bool localOwner, bool inUse, bool openByLocalPlayer, float requestReach = Reach)
        {
            // The plain form passes mayAwait as false, so it never yields Awaiting.
            return ModeWithAwaiting(sequencedByServer, distanceSquared, localOwner, inUse, openByLocalPlayer, requestReach, false);
        }

        public static ChestAccessMode ModeWithAwaiting(bool sequencedByServer, float distanceSquared, bool localOwner, bool inUse, bool openByLocalPlayer, float requestReach, bool mayAwait)
        {
            // A sequenced chest is decided by distance alone; ownership and use are ignored.
            if (sequencedByServer)
            {
                return ChestRangeRules.Within(distanceSquared, requestReach) ? ChestAccessMode.Requests
                    : ChestAccessMode.None;
            }
            // Direct when the chest is owned here and is either free or opened by the local
            // player.
            if (localOwner && (!inUse || openByLocalPlayer)) return ChestAccessMode.Direct;
            // An await never covers a chest in use.
            return !mayAwait || inUse ? ChestAccessMode.None : ChestAccessMode.Awaiting;
        }

        /// <summary>
        /// Example: a report of 7 with 5 offered gives 5; a negative report or offer gives 0.
        /// </summary>
        public static int Taken(int reported, int offered) { return Math.Max(0, Math.Min(reported, Math.Max(0, offered))); }
        // Long arithmetic for a 32-bit client slot count; it cannot overflow.
        public static int Fits(int stack, int freeStackSpace, int emptyCells, int maxStack)
        { if (stack <= 0) return 0; long space = Math.Max(0L, freeStackSpace) + Math.Max(0L, emptyCells) * Math.Max(1, maxStack); return (int)Math.Min(stack, space); }
        // The first delivery records the press; later ones are ignored.
        internal static bool RecordPressStored(ref int delivered)
        {
            if (delivered != 0) return false;
            delivered = 1; return true;
        }
        public static bool HandsBack(ReqKind kind, int purpose, bool noPaymentRoom = false)
        {
            if (kind != ReqKind.Take) return false;
            // Station output (2) and presses (7) always hand back. Crafting and purpose 3 hand
            // back only when payment room is missing.
            switch (purpose) { case 2: case 7: return true; }
            return noPaymentRoom && (purpose == 1 || purpose == 3);
        }

        /// Hand back an unreported remainder: plan it, record it, then count
        /// and send it. A failed plan or record leaves it outstanding.
        /// Returns the quantity handed back, or 0.
        public static int HandBack<TPut>(ReqKind kind, int purpose, int left,
            Func<int, TPut> plan, Func<TPut, bool> onRecord, Action<int> count, Action<TPut> send,
            bool noPaymentRoom = false) where TPut : class
        {
            // Nothing is planned for an empty remainder, or for a kind and purpose that do not
            // hand back.
            if (left <= 0 || !HandsBack(kind, purpose, noPaymentRoom)) return 0;
            var put = plan(left);
            // Count and send run only after a successful record, so a failure leaves the quantity
            // neither counted nor sent.
            if (put == null || !onRecord(put)) return 0;
            count(left); send(put); return left;
        }
    }
}

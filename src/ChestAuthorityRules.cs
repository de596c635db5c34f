/*
 * Pure tests for chests the server owns. They decide whether authority is active for this session,
 * whether an epoch can be applied or closed, and whether a sender is identified. They also decide
 * which side may write, serve or own. An epoch closes once a later one is current, and a
 * lost-through mark blocks closing or proving absence at or below it.
 */
using System; using System.Collections.Generic;

namespace CyriBex.Inventory
{
    // Pure jurisdiction rules for host-owned chests held by relay peers.
    public static class ChestAuthorityRules
    {
        /// <summary>
        /// Fence values read by ReadsLedgerApart.
        /// </summary>
        public const int LedgerInItems = 1;

        public const int LedgerApart = 2;

        public static bool Active(bool flag, long savedSession, long session, bool enabled)
        {
            // A zero session is never active, even when the saved one is also zero.
            return enabled && flag && session != 0 && savedSession == session;
        }

        // Closing needs a closed epoch that lies past the lost mark.
        public static bool CanClose(long requestEpoch, long currentEpoch, long lostThrough) { return Closed(requestEpoch, currentEpoch) && requestEpoch > lostThrough; }
        /// <summary>
        /// A zero user or id never matches.
        /// </summary>
        public static bool SameChest(long user, uint id, long expectedUser, uint expectedId) { return user != 0 && id != 0 && user == expectedUser && id == expectedId; }
        /// <summary>
        /// Past the lost mark, absence is proven by a closed epoch or a passed deadline. A marker
        /// without a sender never proves it.
        /// </summary>
        public static bool CanProveAbsent(long requestEpoch, long currentEpoch, long lostThrough, double deadline, double now, bool senderlessMarker) { return !senderlessMarker && requestEpoch > lostThrough && (Closed(requestEpoch, currentEpoch) || now > deadline); }
        public static bool RejectClientWrite(bool enabled, bool server, bool sequenced) { return enabled && server && sequenced; }
        /// <summary>
        /// The server must give up a sequenced chest whose next owner is not the server. The next
        /// rule blocks a client from owning it in the same case.
        /// </summary>
        public static bool MustRetireForOwner(bool isServer, bool sequenced, long next, long server) { return isServer && sequenced && next != server; }
        public static bool BlocksClientOwner(bool isServer, bool sequenced, long next, long server) { return !isServer && sequenced && next != server; }
        public static bool MayServe(bool server, bool sequenced, bool nativeOwner, bool uncertain) { return server && sequenced && nativeOwner && !uncertain; }
        public static bool MayWrite(bool isServer, long owner, long self) { return isServer && self != 0 && owner == self; }
        /// <summary>
        /// Any fence other than LedgerInItems, unknown values included, reads the ledger apart.
        /// </summary>
        public static bool ReadsLedgerApart(int fence) { return fence != LedgerInItems; }

        public static bool Identified(bool ready, long characterUser, long sender, long characterOwner, long playerId)
        {
            // The sender must be nonzero and be both user and owner of the character.
            return ready && sender != 0 && characterUser == sender && characterOwner == sender && playerId != 0;
        }

        public static bool StillHanding(bool sequenced, long owner, long server, double now, double until)
        {
            // Handing lasts until the until time, inclusive, while the chest is not yet sequenced
            // and the server still owns it.
            return !sequenced && owner == server && now <= until;
        }

        /// <summary>
        /// A lostThrough of 0 means nothing was lost.
        /// </summary>
        public static bool LedgerCovers(long requestEpoch, long lostThrough) { return lostThrough == 0 || requestEpoch > lostThrough; }

        public static bool MayApplyEpoch(bool active, long requestEpoch, long currentEpoch)
        {
            // Only a positive epoch equal to the current one applies.
            return active && requestEpoch > 0 && requestEpoch == currentEpoch;
        }

        // An epoch is closed once a later one is current.
        public static bool Closed(long requestEpoch, long currentEpoch) { return requestEpoch >= 0 && requestEpoch < currentEpoch; }
    }
}

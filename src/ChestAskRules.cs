/*
 * Paces how a client asks a chest's owner: up to PerRound asks per round, Between seconds apart,
 * then a rest that doubles from 30 s up to 300 s. A new owner or an owner's hello restarts the
 * round. Answered requires that the owner who was asked is the one replying.
 */
namespace CyriBex.Inventory
{
    public static class ChestAskRules
    {
        public const int PerRound = 3;
        public const double Between = 2.0;
        public const double FirstRest = 30.0;
        public const double LongestRest = 300.0;
        public static double Rest(int rounds)
        {
            double rest = FirstRest;
            // Example: 0 or 1 rounds give 30, 2 give 60, 4 give 240, and 5 or more give 300.
            for (int i = 1; i < rounds && rest < LongestRest; i++, rest *= 2) { }
            return rest < LongestRest ? rest : LongestRest;
        }

        // A round ends after PerRound asks.
        public static bool RoundOver(int asked) { return asked >= PerRound; }

        // A round starts over for a new owner.
        public static bool StartsOver(long askedOwner, long owner, bool ownerSaidHello)
        {
            return askedOwner != owner || ownerSaidHello;
        }

        // Answered once asks were made, the asked owner replied and is
        // capable, and the server owns the chest.
        public static bool Answered(int asked, int rounds, long askedOwner, long sender, bool senderCapable, bool serverOwns)
        {
            // Needs at least one ask or finished round, so a reply that arrives before any asking
            // does not count.
            return ((asked > 0 || rounds > 0) && senderCapable && sender == askedOwner) && serverOwns;
        }
    }
}

/*
 * Names the purpose codes ChestShare tests on a request by where the request comes from. The codes
 * are ChestShareRules' (Nearby 0, Crafting 1, Station 2, StationInput 3, StationFill 4, Bulk 5,
 * StationReturn 6, StationPress 7).
 */
namespace CyriBex.Inventory
{
    public static class ChestPurpose
    {
        /// A player's own move at the chest: Nearby.
        public const int Manual = 0;
        /// A bulk command's move: Bulk.
        public const int Command = 5;
        /// A crafting supply or payment, allowed only from chests marked for crafting: Crafting.
        public const int Safe = 1;
        /// A station press, one unit handed to the station: StationPress.
        public const int Use = 7;
        /// Feeding a station, whose registered take limit a press shares: StationInput.
        public const int Open = 3;
    }
}

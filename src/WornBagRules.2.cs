namespace CyriBex.Inventory
{
    /// <summary>What happens to a worn pack that another drag interacts with.</summary>
    public static class WornBagRules
    {
        public enum Action { Pass, Preserve, TakeOff, Swap, Refuse }

        /// <summary>
        /// Whether a drag from <paramref name="sourceSlot" /> takes off the bag worn in <paramref name="wornSlot" />.
        /// </summary>
        public static bool TakesOff(string sourceSlot,string wornSlot)
        {
            // TRINKET 2 is handled before the lookup and only takes off a bag worn in that same
            // slot.
            if(sourceSlot=="TRINKET 2")return wornSlot=="TRINKET 2";
            int i=SlotRules.Find(sourceSlot);if(i<0)return false;
            switch(SlotRules.All[i].Kind)
            {
                // A pack slot only removes its own bag; extra bags and backpacks always do.
                case SlotKind.Pack:return wornSlot==sourceSlot;
                case SlotKind.ExtraBag:case SlotKind.ExtraPack:case SlotKind.Backpack:return true;
                default:return false;
            }
        }

        /// <summary>
        /// Outside the character's own inventory (<paramref name="sameInventory" /> false) the drag is passed on unchanged.
        /// </summary>
        public static Action Decide(bool sameInventory,string sourceSlot,string wornSlot,bool plainBag,bool occupied,bool occupantFits)
        {
            if(!sameInventory)return Action.Pass;
            // Non-plain bags and drags that don't take the bag off leave it in place.
            if(!plainBag||!TakesOff(sourceSlot,wornSlot))return Action.Preserve;
            if(!occupied)return Action.TakeOff;
            // With the target occupied, the occupant must fit elsewhere for a swap.
            return occupantFits?Action.Swap:Action.Refuse;
        }
    }
}

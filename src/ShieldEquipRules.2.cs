using System.Collections.Generic;

namespace CyriBex.Inventory
{
    /// <summary>Wielding a shield when the pack has one and the second hand is empty:
    /// whether one may be raised, whether the player's own removal is noted, and which shield.
    /// </summary>
    public static class ShieldEquipRules
    {
        /// <summary>States in which no shield is raised: attacking, dodging, or swimming off the ground.</summary>
        public static bool Forbidden(bool attacking, bool dodging, bool swimmingOffGround)
        {
            return attacking || dodging || swimmingOffGround;
        }
        /// <summary>
        /// May a shield be raised here, now: setting on, a one-handed weapon just equipped, the left hand
        /// empty, not swimming, no forbidden state, not refused for this weapon, and not while the game
        /// is restoring the equipment itself.
        /// </summary>
        public static bool Offer(bool enabled, bool oneHanded, bool leftEmpty, bool swimming, bool forbidden, bool refused, bool restoring)
        {
            return enabled && oneHanded && leftEmpty && !swimming && !forbidden && !refused && !restoring;
        }
        /// <summary>
        /// Did the player take the shield down while a one-handed weapon stays up? Only then is the
        /// weapon noted.
        /// </summary>
        public static bool NoteRemoval(bool shield, bool oneHandedStillUp, bool sheathing, bool equipping)
        {
            return shield && oneHandedStillUp && !sheathing && !equipping;
        }
        /// <summary>
        /// A raise is refused only for the very weapon that was noted.
        /// </summary>
        public static bool Refuse(bool noted, bool sameWeapon)
        {
            return noted && sameWeapon;
        }
        /// <summary>Broken shields are never chosen. Of the rest: the one the player raised last, else the
        /// lowest hotbar slot, else the highest block power. -1 when none is left.
        /// </summary>
        public static int Choose(IReadOnlyList<Option> options)
        {
            int perished = -1;
            int hands = -1;
            // Starts at int.MaxValue, so any hotbar slot 1..8 beats it; slot 0 never takes part.
            int swap = int.MaxValue;
            int quiet = -1;
            float quietest = float.NegativeInfinity;
            for (int i = 0; i < options.Count; i++)
            {
                Option o = options[i];
                if (o.Broken) continue;
                // If more than one option is marked Last, the later one wins.
                if (o.Last) perished = i;
                // Example: hotbar slots 5, 0 and 2 pick the third option, whatever its block.
                if (o.Hotbar > 0 && o.Hotbar < swap) { swap = o.Hotbar; hands = i; }
                // Strict comparison keeps the earlier option on equal block. Starting at negative
                // infinity lets any finite block win.
                if (o.Block > quietest) { quietest = o.Block; quiet = i; }
            }
            if (perished >= 0) return perished;  // equipping one made the choice on purpose
            if (hands >= 0) return hands;
            return quiet;
        }
        public readonly struct Option
        {
            // Hotbar slot 1..8; 0 = not on the hotbar.
            public readonly int Hotbar;
            public readonly float Block;
            public readonly bool Broken;
            public readonly bool Last;
            // The shield the player last raised.
            public Option(int hotbar, float block, bool broken, bool last) { Hotbar = hotbar; Block = block; Broken = broken; Last = last; }
        }
    }
}

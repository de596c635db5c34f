/*
 * Decides, from plain flags, whether a shield may be drawn beside a one-handed weapon and which of
 * several candidate shields to restore. Every method is a pure function: callers gather the game
 * state and act on the result. Forbidden's result and the refusal produced by NoteRemoval and
 * Refuse are inputs to Offer. A removal the player makes therefore keeps the shield from being
 * offered again while the same weapon stays drawn.
 */
namespace CyriBex.Inventory;

/// <summary>Pure decisions about drawing a shield alongside a one-handed weapon.</summary>
public static class ShieldEquipRules
{
    /// <summary>
    /// One candidate shield as Choose sees it. A Hotbar value of zero or below counts as not on the
    /// bar.
    /// </summary>
    public readonly struct Option
    {
        public readonly int Hotbar;
        public readonly float Block;
        public readonly bool Broken;
        public readonly bool Last;

        public Option(int hotbar, float block, bool broken, bool last)
        {
            Hotbar = hotbar;
            Block = block;
            Broken = broken;
            Last = last;
        }
    }
    /// <summary>The shield to restore: the one flagged as last worn, else the one with the lowest
    /// positive hotbar position, else the one with the highest block value. Broken shields are
    /// never chosen; -1 when none qualifies.</summary>
    public static int Choose(System.Collections.Generic.IReadOnlyList<Option> options)
    {
        // Choose tracks three independent candidates in one pass. When several options are flagged
        // Last, the later index wins because recorded is overwritten. Ties on hotbar position or
        // block keep the earlier index because the comparisons are strict. Example with no Last
        // flag: (hotbar 0, block 20), (hotbar 3, block 10), (hotbar 2, block 5) makes hotbar index
        // 2 and best index 0, so Choose returns 2.
        int recorded = -1, hotbar = -1, best = -1;
        int unhotbarred = int.MaxValue;
        // Starting at negative infinity lets any unbroken shield become best, even one with zero
        // or negative block. A NaN block never does. An empty list or an all-broken list leaves
        // every candidate at -1.
        float ceiling = float.NegativeInfinity;
        for (int i = 0; i < options.Count; i++)
        {
            Option o = options[i];
            if (o.Broken) continue;
            if (o.Last) recorded = i;
            if (o.Hotbar > 0 && o.Hotbar < unhotbarred) { unhotbarred = o.Hotbar; hotbar = i; }
            if (o.Block > ceiling) { ceiling = o.Block; best = i; }
        }
        if (recorded >= 0) return recorded;
        if (hotbar >= 0) return hotbar;
        return best;
    }

    /// <summary>The actions in which a shield must not be drawn: attacking, dodging, or
    /// swimming off the ground.</summary>
    public static bool Forbidden(bool attacking, bool dodging, bool swimmingOffGround)
        => attacking || dodging || swimmingOffGround;

    /// <summary>Whether a shield removal counts as the player's refusal: the one-hander is still
    /// drawn and the removal came neither from sheathing nor from an equip.</summary>
    public static bool NoteRemoval(bool shield, bool oneHandedStillUp, bool sheathing, bool equipping)
        => shield && oneHandedStillUp && !sheathing && !equipping;

    /// <summary>Whether the shield may be drawn beside a one-hander: enabled, the left hand empty,
    /// not swimming, nothing forbidden, not refused and not already restoring.</summary>
    public static bool Offer(bool enabled, bool oneHanded, bool leftEmpty, bool swimming,
        bool forbidden, bool refused, bool restoring)
        => enabled && oneHanded && leftEmpty && !swimming && !forbidden && !refused && !restoring;

    /// <summary>A noted removal refuses the shield while the same weapon is still drawn.</summary>
    public static bool Refuse(bool noted, bool sameWeapon)
        => noted && sameWeapon;
}

/*
 * Picks which slot indices the HUD readout boxes show, writing into a caller-supplied array that
 * is reset to -1 on every call.
 */
using System;
using System.Collections.Generic;
namespace CyriBex.Inventory;

/// <summary>Pure readout policy for the slot HUD.</summary>
public static class SlotHudRules
{
    /// <summary>Fills <c>boxes</c> with the indices of filled slots, -1 where there is none. When
    /// there are boxes for every slot, each filled slot keeps its own box. Otherwise the worn slot
    /// (an index into <see cref="SlotRules.All"/>, negative for none) leads and the other filled
    /// slots follow in order.</summary>
    public static void Boxes(IList<bool> filled, int worn, int[] boxes)
    {
        for (int i = 0; i < boxes.Length; i++) boxes[i] = -1;
        if (boxes.Length >= filled.Count)
        {
            for (int i = 0; i < filled.Count; i++) if (filled[i]) boxes[i] = i;
            return;
        }
        // Example: filled [T,F,T,T], worn 3 and two boxes gives [3,0], with the worn slot first
        // and then the lowest other filled index. Filling stops once the boxes run out.
        int count = 0;
        if (boxes.Length > 0 && worn >= 0 && worn < filled.Count && filled[worn])
            boxes[count++] = worn;
        for (int i = 0; i < filled.Count && count < boxes.Length; i++)
            if (filled[i] && i != worn) boxes[count++] = i;
    }
}

/*
 * Fills HUD boxes with the indices of filled entries and leaves -1 in unused boxes. When boxes run
 * short, the worn entry goes first and the rest follow in order; for example, filled [T, F, T, T]
 * with worn = 3 and two boxes gives [3, 0].
 */
using System.Collections.Generic;

namespace CyriBex.Inventory;

public static class SlotHudRules
{
    public static void Boxes(IList<bool> filled, int worn, int[] boxes)
    {
        for (int i = 0; i < boxes.Length; i++) boxes[i] = -1;
        // With enough boxes, each box keeps its entry's own index, so gaps stay in place.
        if (boxes.Length >= filled.Count)
        {
            for (int i = 0; i < filled.Count; i++) if (filled[i]) boxes[i] = i;
            return;
        }
        int count = 0;
        if (boxes.Length > 0 && worn >= 0 && worn < filled.Count && filled[worn])
            boxes[count++] = worn;
        for (int i = 0; i < filled.Count && count < boxes.Length; i++)
            if (filled[i] && i != worn) boxes[count++] = i;
    }
}

namespace CyriBex.Inventory;

using System.Collections.Generic;

// At most three foods are active. An item the native checks refuse is left untouched.
public static class AutoFoodRules {
    public static bool CanRun(bool slots, bool dead, bool teleporting, bool cutscene) => slots && !dead && !teleporting && !cutscene;
    /// <summary>
    /// Returns the first slot, in order, holding a food that is not already active and has a name
    /// and a positive stack. Otherwise returns -1.
    /// </summary>
    public static int Choose(IList<string> active, IList<Candidate> slots) {
        if (active.Count >= 3) return -1;
        for (var i = 0; i < slots.Count; i++) {
            var c = slots[i];
            if (c.Food && c.NativeAllowed && c.Stack > 0 && !string.IsNullOrEmpty(c.Name) && !active.Contains(c.Name)) return i;
        }
        return -1;
    }
    public struct Candidate { public string Name; public int Stack; public bool Food; public bool NativeAllowed; }
}

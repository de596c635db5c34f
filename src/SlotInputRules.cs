/*
 * Maps raw pointer or gamepad button states to a slot modifier: split beats move on the mouse
 * path, and drop beats split on the gamepad path.
 */
namespace CyriBex.Inventory;

/// <summary>Pointer modifiers: plain selects, Shift splits, Control moves.</summary>
public static class SlotInputRules
{
    public static SlotModifier Mouse(bool shiftOrLeftTrigger, bool controlOrLeftBumper)
        => shiftOrLeftTrigger ? SlotModifier.Split
            : controlOrLeftBumper ? SlotModifier.Move : SlotModifier.Select;
    /// <summary>RT drops, LT splits, otherwise the submit selects.</summary>
    public static SlotModifier Gamepad(bool leftTrigger, bool rightTrigger)
        => rightTrigger ? SlotModifier.Drop : leftTrigger ? SlotModifier.Split : SlotModifier.Select;
}

/*
 * Turns button states into slot modifiers: on mouse, split beats move; on gamepad, the right
 * trigger's drop beats the left trigger's split.
 */
namespace CyriBex.Inventory;

public static class SlotInputRules
{
    public static SlotModifier Mouse(bool shiftOrLeftTrigger, bool controlOrLeftBumper)
    {
        return shiftOrLeftTrigger ? SlotModifier.Split :
            controlOrLeftBumper ? SlotModifier.Move : SlotModifier.Select;
    }

    public static SlotModifier Gamepad(bool leftTrigger, bool rightTrigger)
    {
        return rightTrigger ? SlotModifier.Drop :
            leftTrigger ? SlotModifier.Split : SlotModifier.Select;
    }
}

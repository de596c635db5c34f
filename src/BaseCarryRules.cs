/*
 * Turns the slider value into the weight BaseCarry writes, and its constants also serve as the
 * slider's default, range and step.
 */
using System;

namespace CyriBex.Inventory
{
    // Pure base carry clamp. Non-finite input returns the player's own base
    // untouched.
    public static class BaseCarryRules
    {
        public const float Native = 300f;
        public const float Minimum = 100f;
        public const float Maximum = 1000f;
        public const float Step = 50f;

        public static float Limit(float setting, float own)
        {
            if (float.IsNaN(setting) || float.IsInfinity(setting))
            {
                return own;
            }
            // Example: 437/50 = 8.74 rounds to 9, giving 450; 1180 gives 1200, clamped to 1000.
            // Math.Round rounds halves to even, so 125 gives 2.5, which becomes 2, i.e. 100.
            float clamped = Math.Max(Minimum, Math.Min(Maximum, (float)Math.Round(setting / Step) * Step));
            // The native value keeps the player's own base.
            return clamped == Native ? own : clamped;
        }
    }
}

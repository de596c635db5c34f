/*
 * Coin identification, weight and stack-cap math, where a purse raises the cap to 9999 and scales
 * weight by 0.01.
 */
using System;

namespace CyriBex.Inventory;

/// <summary>Pure coin math. Valheim/Unity types stay out; this seam is testable.</summary>
public static class CoinRules
{
    public const int Maximum = 9999;
    public const int NativeMaximum = 999;
    public const float PurseWeight = 0.01f;

    public static bool IsCoin(string prefab, string sharedName)
        => prefab == "Coins" || (string.IsNullOrEmpty(prefab) && sharedName == "$item_coins");

    public static float Weight(float nativeWeight, bool purse) => purse ? nativeWeight * PurseWeight : nativeWeight;
    public static int Cap(bool purse) => purse ? Maximum : NativeMaximum;

    /// <summary>
    /// Moves the smallest of the request, the source count and the room left under the cap. With a
    /// purse, requesting 500 from a source of 300 into a target of 9800 moves 199; a target already
    /// above the cap gives 0.
    /// </summary>
    public static int Move(int requested, int source, int target, bool purse)
        => Math.Max(0, Math.Min(Math.Min(requested, source), Cap(purse) - target));
}

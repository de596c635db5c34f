using System;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Inventory
{
    /// <summary>Coin-specific rules used by native inventory methods.</summary>
    public static class CoinRules
    {
        /// <summary>
        /// The purse raises the stack cap from the native 999 to 9999.
        /// </summary>
        public const int Maximum = 9999;
        public const int NativeMaximum = 999;

        /// <summary>A purse weighs this share of the coins' native weight.</summary>
        public const float PurseWeight = 0.01f;

        /// <summary>
        /// Prefab name first, shared name second: a coin without a prefab name is known by its shared name.
        /// </summary>
        public static bool IsCoin(string prefab, string sharedName) =>
            prefab == "Coins"
            || (string.IsNullOrEmpty(prefab) && sharedName == "$item_coins");

        /// <summary>Weight with the purse override applied; otherwise the native weight unchanged.</summary>
        public static float Weight(float nativeWeight, bool purse)
            => purse ? nativeWeight * PurseWeight : nativeWeight;

        /// <summary>
        /// Move clamps to this cap. For example, with the purse on, asking for 500 from a stack of
        /// 600 onto 9800 adds 199.
        /// </summary>
        public static int Cap(bool purse) => purse ? Maximum : NativeMaximum;

        /// <summary>Amount a move may add given both stacks, never taking the target past the cap.</summary>
        public static int Move(int requested, int source, int target, bool purse)
            => Math.Max(0, Math.Min(Math.Min(requested, source), Cap(purse) - target));
    }
}

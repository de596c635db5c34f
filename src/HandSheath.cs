/*
 * Tracks the local player's hand items around the game's own hide and show calls. Patches on
 * Humanoid.HideHandItems expose the items being hidden through PendingMain and PendingOff only for
 * the span of that call, so Role can name each hand. Patches on Player.SetCraftingStation note
 * whether the hands were full on arrival, record the hidden-item slots, and on leaving call
 * ShowHandItems through reflection when Redraw allows. The Ledger callback registered in Init
 * clears all of this state.
 */
using System;
using System.Reflection;
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    /// <summary>
    /// Puts the local player's hand items away at a crafting station and draws them again on leaving.
    /// </summary>
    public static class HandSheath
    {
        /// <summary>
        /// Set by Hold or by the HideHandItems prefix, and cleared by that method's postfix.
        /// </summary>
        internal static ItemDrop.ItemData PendingMain, PendingOff;

        /// <summary>
        /// Hidden-item slots recorded on arrival at a station; leaving redraws only if the slots
        /// still hold these same items.
        /// </summary>
        private static ItemDrop.ItemData _main, _off;
        /// <summary>
        /// _drawn means the hands held something before the station was set; _hid means this visit
        /// recorded hidden items.
        /// </summary>
        private static bool _hid, _drawn;
        private static MethodInfo _show;

        public static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.inventory.sheath");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "inventory hand sheath patches");
            Ledger.Add("inventory hand sheath", delegate
            {
                _off = _main = PendingOff = PendingMain = null;
                _hid = _drawn = false;
            });
        }

        public static void Hold(ItemDrop.ItemData main, ItemDrop.ItemData off)
        {
            PendingMain = main;
            PendingOff = off;
        }

        public static string Role(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            if (item == PendingMain) return "MAIN HAND";
            // With no main item, a two-handed off item is named the main hand.
            if (item == PendingOff) return PendingMain == null && item.IsTwoHanded() ? "MAIN HAND" : "OFF HAND";
            return null;
        }

        public static bool Redraw(bool hidForStation, bool hiddenUnchanged, bool handsEmpty, bool swimming, bool menu, bool dead)
        {
            // Any one failing condition, such as swimming, keeps the items stowed.
            return hidForStation && hiddenUnchanged && handsEmpty && !swimming && !menu && !dead;
        }

        private static bool Local(Player player)
        {
            return player != null && player == Player.m_localPlayer;
        }

        private static bool Menu(Player player)
        {
            return player.IsAttached() || PlayerCustomizaton.IsBarberGuiVisible();
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
            [HarmonyPrefix]
            private static void Hide(Humanoid __instance, bool onlyRightHand, bool __runOriginal = true)
            {
                // A call cancelled by an earlier prefix records nothing, so no pending items
                // outlive it.
                if (!__runOriginal)
                    return;
                Player player = __instance as Player;
                if (!Local(player))
                    return;
                PendingMain = player.m_rightItem;
                PendingOff = onlyRightHand ? null : player.m_leftItem;
            }

            [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
            [HarmonyPostfix]
            private static void Hid(Humanoid __instance)
            {
                if (Local(__instance as Player))
                    PendingOff = PendingMain = null;
            }

            [HarmonyPatch(typeof(Player), "SetCraftingStation")]
            [HarmonyPrefix]
            private static void Enter(Player __instance, CraftingStation station, bool __runOriginal = true)
            {
                if (!__runOriginal || !Local(__instance) || station == null)
                    return;
                // Read before the game's method runs, so it reflects the hands on arrival.
                _drawn = __instance.m_rightItem != null || __instance.m_leftItem != null;
            }

            [HarmonyPatch(typeof(Player), "SetCraftingStation")]
            [HarmonyPostfix]
            private static void Leave(Player __instance, CraftingStation station)
            {
                if (!Local(__instance))
                    return;
                if (station != null)
                {
                    // Empty hands on arrival leave nothing to redraw.
                    if (!_drawn)
                        return;
                    _hid = true;
                    _main = __instance.m_hiddenRightItem;
                    _off = __instance.m_hiddenLeftItem;
                    return;
                }
                // A null station means leaving. The decision is made first, then state is cleared
                // whatever the result, so one visit redraws at most once.
                bool redraw = Redraw(_hid,
                    __instance.m_hiddenRightItem == _main && __instance.m_hiddenLeftItem == _off,
                    __instance.m_rightItem == null && __instance.m_leftItem == null,
                    __instance.IsSwimming(), Menu(__instance), __instance.IsDead());
                _hid = false;
                _off = _main = null;
                if (redraw)
                {
                    // Looked up once and cached.
                    if (_show == null)
                        _show = AccessTools.Method(typeof(Humanoid), "ShowHandItems", new Type[] { typeof(bool), typeof(bool) });
                    _show.Invoke(__instance, new object[] { false, true });
                }
            }
        }
    }
}

/*
 * Sets the local player's m_maxCarryWeight from a synced slider, passed through
 * BaseCarryRules.Limit. Apply runs at init, on every setting change and after SetLocalPlayer. The
 * first time Apply sees a player object, it records that player's current weight as its own base.
 * The rules return this base for the native setting, and the unload handler writes it back.
 */
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    public static class BaseCarry
    {
        private static Setting<float> _base;
        private static Player _player;
        /// <summary>
        /// Valid only for _player; seeing a new player object replaces both fields.
        /// </summary>
        private static float _own;

        public static void Init(SettingsPage page)
        {
            _base = page.Slider("base_carry_weight", "Base carry weight",
                BaseCarryRules.Native, BaseCarryRules.Minimum, BaseCarryRules.Maximum,
                BaseCarryRules.Step, SettingPolicy.Synced);
            _base.Changed += Changed;

            var harmony = new Harmony("miteren.cyribex.inventory.basecarry");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "inventory base carry");
            // Unhooks and nulls the setting, which turns any later Apply into a no-op, then writes
            // the recorded base back onto the last player.
            Ledger.Add("inventory base carry state", delegate
            {
                _base.Changed -= Changed;
                _base = null;
                if (_player != null)
                {
                    _player.m_maxCarryWeight = _own;
                }
                _player = null;
            });
            // Covers a player that already exists at init; otherwise Apply returns on null, and
            // the SetLocalPlayer postfix handles the player later.
            Apply(Player.m_localPlayer);
        }

        private static void Changed()
        {
            Apply(Player.m_localPlayer);
        }

        private static void Apply(Player player)
        {
            if (_base == null || player == null)
            {
                return;
            }
            // The base is captured only on first sight, before anything here writes to the player;
            // capturing it again would record the raised value as the base.
            if (!ReferenceEquals(player, _player))
            {
                _player = player;
                // This player's own base, restored on unload.
                _own = player.m_maxCarryWeight;
            }
            float target = BaseCarryRules.Limit(_base.Value, _own);
            if (player.m_maxCarryWeight == target)
            {
                return;
            }
            player.m_maxCarryWeight = target;
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
            [HarmonyPostfix]
            private static void Local(Player __instance)
            {
                // Runs after the game assigns the local player, so each new player object gets the
                // configured weight.
                Apply(__instance);
            }
        }
    }
}

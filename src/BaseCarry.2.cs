using System;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

/// <summary>
/// The character's carry limit is the base weight replaced by the mod's own value, read and
/// applied live. Removing the mod restores the character's own value.
/// </summary>
public static class BaseCarry {
 private static Setting<float> _base;
 private static Player _player;
 /// <summary>
 /// The character's own limit, captured the first time a given player is applied.
 /// </summary>
 private static float _own;

 public static void Init(SettingsPage page) {
  _base = page.Slider("base_carry_weight", "Base carry weight", BaseCarryRules.Native, BaseCarryRules.Minimum, BaseCarryRules.Maximum, BaseCarryRules.Step);
  _base.Changed += Changed;
  Harmony harmony = new Harmony("miteren.cyribex.inventory.basecarry");
  harmony.PatchAll(typeof(Patches));
  LedgerTrack.Patch(harmony, "inventory base carry");
  // On removal, the player's own limit is put back.
  Ledger.Add("inventory base carry state", delegate {
   _base.Changed -= Changed;
   _base = null;
   if (_player != null)
    _player.m_maxCarryWeight = _own;
   _player = null;
  });
  Apply(Player.m_localPlayer);
 }

 private static void Changed() => Apply(Player.m_localPlayer);

 private static void Apply(Player player) {
  if (_base == null || player == null)
   return;
  // _own is captured only for a new player, so reapplying never captures the mod's own limit.
  if (player != _player) {
   _player = player;
   _own = player.m_maxCarryWeight;
  }
  float limit = BaseCarryRules.Limit(_base.Value, _own);
  if (player.m_maxCarryWeight != limit)
   player.m_maxCarryWeight = limit;
 }

 [HarmonyPatch]
 private static class Patches {
  [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer)), HarmonyPostfix]
  private static void Local(Player __instance) => Apply(__instance);
 }
}

/// <summary>
/// A setting of the native 300 kg yields the character's own value, never a rounded look-alike.
/// Everything else lands on the 50 kg step.
/// </summary>
public static class BaseCarryRules {
 public const float Native = 300f, Minimum = 100f, Maximum = 1000f, Step = 50f;

 /// <summary>
 /// NaN and infinity fall back to the own value. Otherwise the setting is rounded to the step, half
 /// to even, then held to 100..1000. So 327 gives 350, 325 rounds to 300 and so gives the own
 /// value, and 20 gives 100.
 /// </summary>
 public static float Limit(float setting, float own) {
  if (float.IsNaN(setting) || float.IsInfinity(setting))
   return own;
  float kg = Math.Max(Minimum, Math.Min(Maximum, (float)Math.Round(setting / Step) * Step));
  return kg == Native ? own : kg;
 }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

/// <summary>
/// Keeps items across death.
///
/// Everything keeps the whole inventory and writes no tombstone. Worn and
/// action bar keeps equipped items, items marked as worn and the action-bar
/// row, and sends the rest to the tombstone. Nothing keeps the vanilla loss.
/// </summary>
public static class KeepOnDeath
{
    /// <summary>
    /// Null before Init and after the ledger reset. Mode then reads Nothing and Enabled reads
    /// false.
    /// </summary>
    private static Setting<string> _mode;
    /// <summary>OnDeath is on the stack while the items are removed.</summary>
    private static bool _inDeath;

    /// <summary>Everything.</summary>
    public static bool Enabled => _mode != null && _mode.Value == KeepOnDeathRules.Everything;
    internal static string Mode => _mode?.Value ?? KeepOnDeathRules.Nothing;

    /// <summary>
    /// Binds keep_on_death and writes the death card's kept line. The patches
    /// are installed once; they read the mode when they run, so a choice made
    /// on the settings page applies without reinstalling anything.
    /// </summary>
    public static void Init(SettingsPage page, ConfigFile config)
    {
        _mode = Bind(page, config);
        // The line reads Mode when the card asks, so a settings change shows without rebinding.
        DeathCard.Kept = () => KeepOnDeathRules.Kept(Mode);

        var harmony = new Harmony(InventoryPlugin.Guid + ".death");
        harmony.PatchAll(typeof(Patches));
        harmony.PatchAll(typeof(GraveFilter));
        LedgerTrack.Patch(harmony, "inventory death");
        // After this reset the installed patches behave as Nothing until Init binds the mode
        // again.
        Ledger.Add("inventory death state", () => { _mode = null; _inDeath = false; });
    }

    /// <summary>The keep_on_death binding shared with the death card's kept label.</summary>
    internal static Setting<string> Bind(SettingsPage page, ConfigFile config)
    {
        // Readers may run before legacy installs are converted.
        var config_entry = config.Bind("Settings", "keep_on_death", KeepOnDeathRules.Nothing);
        // The converted value is written back before the page binds, so a stored "true" is read as
        // Everything.
        config_entry.Value = KeepOnDeathRules.Migrate(config_entry.Value);
        return page.Choice("keep_on_death", "Keep on death", KeepOnDeathRules.Nothing,
            KeepOnDeathRules.Options, SettingPolicy.Personal, false);
    }

    /// <summary>
    /// Replaces the tombstone routine's Humanoid.UnequipAllItems call: while
    /// the local player dies under Worn and action bar nothing is unequipped,
    /// otherwise the vanilla call runs.
    /// </summary>
    private static void UnequipForDeath(Player player)
    {
        // The vanilla call runs for other players, for other modes and outside a death. Under Worn
        // the local player keeps m_equipped set, so KeptInGrave keeps those items.
        if (!_inDeath || Mode != KeepOnDeathRules.Worn || player != Player.m_localPlayer) player.UnequipAllItems();
    }

    /// <summary>ItemData.m_customData key marking an item held in a worn slot.</summary>
    internal const string GraveWornKey = "mw.inventory.grave_worn";

    /// <summary>Keep predicate for the grave filters: equipped, or kept by the mode while the local player dies.</summary>
    private static bool KeptInGrave(ItemDrop.ItemData item)
    {
        // Equipped items are kept in every mode, as the replaced m_equipped read did.
        if (item.m_equipped) return true;
        var player = Player.m_localPlayer;
        // Outside a local death, or for items not in the local inventory, only equipped items are
        // kept.
        if (!_inDeath || player == null || !player.GetInventory().ContainsItem(item)) return false;

        // Items marked as worn for this player count as worn.
        bool worn = item.m_customData.TryGetValue(GraveWornKey, out var slot) && GraveRecoveryRules.Role(slot, player.GetPlayerID()) != null;
        // A worn mark whose role resolves for this player counts as equipped. Under Worn, row 0 is
        // kept as well.
        return KeepOnDeathRules.Keep(Mode, worn, item.m_gridPos.y);
    }

    /// <summary>Death patches: the mode and death state live here, Harmony only calls in.</summary>
    private static class Patches
    {
        /// <summary>Remembers the local player for grave recovery and marks the death as running.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        [HarmonyPrefix]
        private static void DeathPre(Player __instance)
        {
            // Other players' deaths are left to the game.
            if (__instance != Player.m_localPlayer) return;
            GraveRecovery.Remember(__instance);
            _inDeath = true;
        }

        /// <summary>Ends the death state and clears the worn marks from the items left in the inventory.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        [HarmonyFinalizer]
        private static void DeathPost(Player __instance)
        {
            // As a finalizer this also runs when OnDeath throws, so _inDeath never stays set.
            if (__instance != Player.m_localPlayer) return;
            _inDeath = false;
            var player = Player.m_localPlayer;
            if (player != null)
                foreach (var item in player.GetInventory().GetAllItems()) item.m_customData.Remove(GraveWornKey);
        }

        /// <summary>When every item is kept, writes no tombstone at all.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
        [HarmonyPrefix]
        private static bool NoTombstone(Player __instance, bool __runOriginal = true) =>
            __runOriginal && !(Enabled && _inDeath && __instance == Player.m_localPlayer);

        /// <summary>Routes the tombstone routine's unequip call through <see cref="UnequipForDeath"/>.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> KeepWorn(IEnumerable<CodeInstruction> instructions)
        {
            // The call is matched on the Humanoid method, since CreateTombStone calls it on the
            // Player instance.
            var unequip = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UnequipAllItems));
            var replaced = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(unequip))
                {
                    // Instance call routed through a static helper.
                    instruction.opcode = OpCodes.Call;
                    // The Player reference already on the stack becomes the helper's argument.
                    instruction.operand = AccessTools.Method(typeof(KeepOnDeath), nameof(UnequipForDeath));
                    replaced++;
                }
                yield return instruction;
            }
            // Throwing fails the patch instead of leaving the unequip in place unnoticed.
            if (replaced == 0)
                throw new InvalidOperationException("Keep worn: no unequip call found in the grave routine");
        }
    }

    /// <summary>
    /// MoveInventoryToGrave and its compiler-generated filters decide which
    /// items go to the tombstone by reading m_equipped; that read is replaced
    /// with <see cref="KeptInGrave"/>.
    /// </summary>
    private static class GraveFilter
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // The routine itself is one target, and each of its generated closures is another.
            yield return AccessTools.Method(typeof(global::Inventory), nameof(global::Inventory.MoveInventoryToGrave));
            foreach (var method in Predicates()) yield return method;
        }

        /// <summary>
        /// Generated closures carry names beginning "&lt;MoveInventoryToGrave&gt;" or
        /// "&lt;RemoveUnequipped&gt;". Both kinds are patched.
        /// </summary>
        private static IEnumerable<MethodBase> Predicates()
        {
            // Compiler-generated LINQ closures.
            // Match the generated method names exactly.
            foreach (var type in typeof(global::Inventory).GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
            foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (method.Name.StartsWith("<MoveInventoryToGrave>") || method.Name.StartsWith("<RemoveUnequipped>")) yield return method;
        }

        /// <summary>Each filter keeps an item that is equipped or kept by the mode.</summary>
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Retain(IEnumerable<CodeInstruction> instructions)
        {
            var equipped = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_equipped));
            var replaced = 0;
            foreach (var instruction in instructions)
            {
                // The field load turns into a static call that takes the same ItemData from the
                // stack and leaves the same bool.
                if (instruction.LoadsField(equipped))
                {
                    // Every target, the routine included, must hold exactly one such read, or the
                    // patch throws after yielding.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(KeepOnDeath), nameof(KeptInGrave));
                    replaced++;
                }
                yield return instruction;
            }
            // One equipped read in each filter; anything else means an
            // unknown game build.
            if (replaced != 1)
                throw new InvalidOperationException("Keep worn: expected one equipped read in each grave filter, found " + replaced);
        }
    }
}

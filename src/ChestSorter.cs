/*
 * Runs close-time chest housekeeping from two prefixes on the inventory screen: closing a
 * container, or hiding the screen while it is visible, calls Closing with the current container.
 * Closing first tidies the chest when the tidy setting is on and the rules allow it. It then
 * routes a sort, either as a request to the remote holder or as a direct local sort. Init
 * registers both settings, and its ledger entry unhooks the tidy listener and nulls both settings,
 * which turns tidy and auto-sort off.
 */
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Inventory;

internal static class ChestSorter
{
    private static Setting<bool> _auto, _tidy;

    /// <summary>
    /// Reads false once the ledger teardown has nulled the setting.
    /// </summary>
    internal static bool TidyEnabled => _tidy?.Value ?? false;
    /// <summary>
    /// Bumped on every tidy setting change and once more at teardown, so a caller holding an older
    /// number can tell the setting moved.
    /// </summary>
    internal static int TidyVersion { get; private set; }

    public static void Init(SettingsPage page)
    {
        _auto = page.Toggle("sort_chests_on_close", "Sort chests on close", false);
        _tidy = page.Toggle("chest_tidy_on_close", "Tidy chests on close", true, SettingPolicy.ClientLocal, true);
        _tidy.Changed += TidyChanged;
        var harmony = new Harmony("miteren.cyribex.inventory.sort");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "inventory chest sorter");
        Ledger.Add("inventory chest sorter", () =>
        {
            _tidy.Changed -= TidyChanged;
            _tidy = null;
            _auto = null;
            TidyChanged();
        });
    }

    private static void TidyChanged() => TidyVersion++;

    /// <summary>
    /// Sorts a chest only when its network view is valid and owned here, the local player may open
    /// it, and its position passes the ward check; graves are left untouched.
    /// </summary>
    private static void Sort(Container chest, InventorySortMode mode)
    {
        var player = Player.m_localPlayer;
        if (chest == null || player == null || chest.m_nview == null
            || !chest.m_nview.IsValid() || !chest.m_nview.IsOwner() || !chest.CheckAccess(player.GetPlayerID())
            || !PrivateArea.CheckAccess(chest.transform.position, 0f, false, false))
        {
            return;
        }
        if (chest.GetComponent<TombStone>() != null)
        {
            return;
        }
        // Sequenced means this chest is the one shown in the local inventory screen and not a
        // remote view. Its in-use flag is then the player's own open, and the ship and cart
        // exclusion does not apply.
        var sequenced = InventoryGui.instance != null
            && InventoryGui.instance.m_currentContainer == chest
            && !ChestShare.IsRemoteView(chest);
        if (chest.IsInUse() && !sequenced)
        {
            return;
        }
        if (!sequenced && (chest.GetComponentInParent<Ship>() != null
            || chest.GetComponentInParent<Vagon>() != null))
        {
            return;
        }
        var inventory = chest.GetInventory();
        if (inventory == null)
        {
            return;
        }
        InventoryActions.Sort(inventory, false, mode);
        ChestShare.ReportStackResult("Sort", chest, false);
    }

    private static void CloseSort(Container chest)
    {
        if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid()
            || ChestPreferences.World(chest))
        {
            return;
        }
        // With auto-sort on and no grave, a remote view yields a request to the holder and local
        // ownership yields a direct sort; anything else yields no sort.
        var route = ChestSortRules.OnClose(
            _auto != null && _auto.Value,
            ChestShare.IsRemoteView(chest),
            chest.m_nview.IsOwner(),
            chest.GetComponent<TombStone>() != null);
        if (route == CloseSortRoute.None)
        {
            return;
        }
        var mode = InventoryActions.ManualOrder(Player.m_localPlayer?.m_customData);
        if (route == CloseSortRoute.Request) ChestShare.RequestSort(chest, mode, true);
        else Sort(chest, mode);
    }

    private static void Closing(Container chest)
    {
        try
        {
            // Tidy and sort sit in separate try blocks, so an exception in tidy still lets the
            // sort run, and the container watch is cleared even when the sort throws.
            if (TidyEnabled && chest != null && ChestSortRules.TidyOnClose(
                ChestPanel.Kind(chest),
                ChestShare.IsRemoteView(chest),
                ChestPreferences.CanEdit(chest)))
            {
                NearbyStore.Tidy(chest);
            }
        }
        catch (System.Exception e) { MwLog.Debug("chest tidy on close failed: " + e.GetType().Name); }
        try { CloseSort(chest); }
        catch (System.Exception e) { MwLog.Debug("chest sort on close failed: " + e.GetType().Name); }
        finally { GridPresentation.ClearContainerWatch(); }
    }

    private static class Patches
    {
        /// <summary>
        /// A prefix, so m_currentContainer still names the chest being closed.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
        [HarmonyPrefix]
        private static void Close(InventoryGui __instance) => Closing(__instance.m_currentContainer);

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        [HarmonyPrefix]
        private static void Hide(InventoryGui __instance)
        {
            // Hide can run while the screen is already hidden; the animator's visible flag limits
            // Closing to screens that were actually shown.
            if (__instance.m_animator.GetBool("visible")) Closing(__instance.m_currentContainer);
        }
    }
}

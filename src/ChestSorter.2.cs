using System;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    // Sorts a chest when its window closes.
    internal static class ChestSorter
    {
        static Setting<bool> _auto;

        public static void Init(SettingsPage page)
        {
            _auto = page.Toggle("sort_chests_on_close", "Sort chests on close", false);

            var harmony = new Harmony("miteren.cyribex.inventory.sort");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "inventory chest sorter");

            // Nulling the setting on teardown makes CloseSort read it as off, because it checks
            // for null before reading the value.
            Ledger.Add("inventory chest sorter", () => _auto = null);
        }

        /// <summary>Sorts a chest by category.</summary>
        static void Sort(Container chest)
        {
            // Sorting writes the chest's inventory directly, so it needs a live network view,
            // ownership, chest access and ward access.
            var player = Player.m_localPlayer;
            if (chest == null || player == null || chest.m_nview == null || !chest.m_nview.IsValid())
                return;
            if (!chest.m_nview.IsOwner() || !chest.CheckAccess(player.GetPlayerID()) ||
                !PrivateArea.CheckAccess(chest.transform.position, 0f, false))
                return;
            // A grave is meant to be a burying place, not a sorted store.
            if (chest.GetComponent<TombStone>() != null)
                return;

            var gui = InventoryGui.instance;
            // A remote view does not count as open here, so a chest in use that is shown here only
            // as a remote view is left alone.
            var openHere = gui != null && gui.m_currentContainer == chest && !ChestShare.IsRemoteView(chest);
            // A chest in use elsewhere is never sorted underneath its user. The window open on
            // this client is the exception.
            if (chest.IsInUse() && !openHere) return;

            // A chest on a ship or cart is only sorted while its window is open here.
            if (!openHere && (chest.GetComponentInParent<Ship>() != null || chest.GetComponentInParent<Vagon>() != null)) return;

            global::Inventory inv = chest.GetInventory();
            if (inv == null) return;

            InventoryActions.Sort(inv, false, InventorySortMode.Category, null);
            ChestShare.ReportStackResult("Sort", chest, false);
        }

        static void CloseSort(Container chest)
        {
            if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid() || ChestPreferences.World(chest))
                return;

            // A remote view cannot write the chest, so it asks the owner to sort. A local
            // non-owner does nothing.
            var route = ChestSortRules.OnClose(_auto != null && _auto.Value, ChestShare.IsRemoteView(chest),
                chest.m_nview.IsOwner(), chest.GetComponent<TombStone>() != null);
            if (route == CloseSortRoute.Request)
            {
                ChestShare.RequestEdit(chest, ReqKind.Sort, "sort", true, null);
                return;
            }
            if (route == CloseSortRoute.Direct) Sort(chest);
        }

        static void Closing(Container chest)
        {
            // A remote view leaves the tidy to the owner's own close.
            try
            {
                // Tidy runs before sort, each in its own try, so a failing tidy still lets the
                // sort run.
                if (chest != null && ChestSortRules.TidyOnClose(ChestPanel.Kind(chest), ChestShare.IsRemoteView(chest), ChestPreferences.CanEdit(chest)))
                    NearbyStore.Tidy(chest);
            }
            catch (Exception e) { MwLog.Debug("chest tidy on close failed: " + e.GetType().Name); }

            // The finally clears the container watch even when sorting throws.
            try { CloseSort(chest); }
            catch (Exception e) { MwLog.Debug("chest sort on close failed: " + e.GetType().Name); }
            finally { GridPresentation.ClearContainerWatch(); }
        }

        static class Patches
        {
            // Prefix, so sorting happens while the container is still current.
            // Hide() covers the case where the window closes rather than swapping to another container.
            [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
            [HarmonyPrefix]
            static void Close(InventoryGui __instance) => Closing(__instance.m_currentContainer);

            [HarmonyPatch(typeof(InventoryGui), "Hide")]
            [HarmonyPrefix]
            static void Hide(InventoryGui __instance)
            {
                // Hide is reached while the window is already hidden too. Checking the animator
                // flag keeps close work to a window that was actually showing.
                if (__instance.m_animator.GetBool("visible")) Closing(__instance.m_currentContainer);
            }
        }
    }
}

/*
 * Keeps the crafting column seated right of the bag and chest while the window layout is active.
 * Init hooks ScreenWindows.Changed to Queue and registers a teardown with Ledger. Apply stores the
 * GUI, passes the layout zoom and scaled side margin to SideColumn, and queues Place. Place runs
 * once before the next canvas render and sets the column's left edge from the bag's world corners.
 * Clear undoes each of these steps and forgets the GUI.
 */
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Inventory
{
    /// <summary>
    /// Crafting's seat while the window layout is active: the side column sits to the right of
    /// the bag and chest, zoomed with the layout, and is handed back at full size when cleared.
    /// </summary>
    internal static class CraftingPlacement
    {
        private static InventoryGui _gui;
        /// <summary>
        /// Shared buffer for GetWorldCorners; index 2 is the top-right corner.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        internal static void Init()
        {
            ScreenWindows.Changed += Queue;
            Ledger.Add("inventory crafting placement", () => { ScreenWindows.Changed -= Queue; Clear(); });
        }

        internal static float Width(InventoryGui gui, RectTransform canvas)
        {
            RectTransform window = ChestPanel.CraftingWindow(gui);
            if (window == null) { return 570f; }
            float zoom = window == gui.m_crafting ? 1f : SideColumn.Zoom;
            // Converts the window's world width back to canvas units and also divides out the
            // side-column zoom when the window is not m_crafting. A width of 570 at lossy scale
            // 0.8, canvas scale 1 and zoom 0.8 gives 570.
            return window.rect.width * window.lossyScale.x
                 / Mathf.Max(0.001f, canvas.lossyScale.x * zoom);
        }

        internal static void Apply(InventoryGui gui)
        {
            _gui = gui;
            SideColumn.Set(false, 0f);
            SideColumn.SetZoom(Layout3.Fit.Zoom, Layout3.Fit.Side * Layout3.Fit.Zoom);
            Queue();
        }

        private static void Queue()
        {
            // Removing before adding keeps repeated Changed events from stacking extra Place
            // handlers.
            Canvas.willRenderCanvases -= Place;
            if (_gui != null && Layout3.Active && InventoryGui.IsVisible())
            {
                Canvas.willRenderCanvases += Place;
            }
        }

        private static void Place()
        {
            // Place unhooks itself first, so each Queue yields at most one placement.
            Canvas.willRenderCanvases -= Place;
            if (_gui == null || !Layout3.Active || !InventoryGui.IsVisible()) { return; }
            RectTransform bag = _gui.m_player;
            bag.GetWorldCorners(Corners);
            ColumnFitRules.Windows fit = Layout3.Fit;
            float chest = fit.HasChest ? fit.Chest.Right - fit.Bag.Right : 0f;
            // Starts at the bag's right edge and adds the chest span and one gap, converted to
            // world units by the bag's scale.
            SideColumn.SetLeft(Corners[2].x + (chest + ColumnFitRules.WindowGap) * bag.lossyScale.x);
        }

        internal static void Clear()
        {
            Canvas.willRenderCanvases -= Place;
            SideColumn.Set(false, 0f);
            SideColumn.SetLeft(null);
            SideColumn.SetZoom(1f, ColumnFitRules.Left);
            _gui = null;
        }
    }
}

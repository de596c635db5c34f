/*
 * Hides opaque background layers of the stock inventory screen and, while a replacement layout is
 * active, the armor and weight tiles. An Update postfix calls Tick each frame. When the screen
 * object differs from the one seen before, Tick restores the old one's changes and hides the art
 * on the new one. Art is hidden by zeroing a CanvasGroup's alpha, adding a group where none
 * exists, and Art remembers each group's prior alpha. Restore, also run by the ledger entry, puts
 * the alphas back, destroys added groups and reactivates the tiles.
 */
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

internal static class Chrome
{
    sealed class ArtState
    {
        public CanvasGroup Group;
        public float Alpha;
        public bool Added;
    }

    /// <summary>
    /// Keyed by the layer's transform, so each layer is captured only once and keeps its first
    /// original alpha.
    /// </summary>
    static readonly Dictionary<Transform, ArtState> Art = new();

    // Opaque source layers that would cover the new window. Only their art is
    // hidden; the containers and gameplay handlers remain native. Armor's tile
    // and the existing avatar handling already hide their native pixels.
    static readonly string[] ReplacedArt = { "Darken", "sunken", "selected_frame", "Bkg" };
    static InventoryGui _gui;

    static void ApplyNativeArt(InventoryGui gui)
    {
        foreach (var root in new[] { gui.m_player, gui.m_container,
                gui.m_infoPanel as RectTransform })
        {
            if (root == null) continue;
            foreach (var name in ReplacedArt)
            {
                // Bkg is touched only on the info panel.
                if (name == "Bkg" && root != gui.m_infoPanel) continue;
                var child = root.Find(name);
                // An already recorded layer is skipped so its saved alpha is not overwritten with
                // zero.
                if (child == null || Art.ContainsKey(child)) continue;
                var group = child.GetComponent<CanvasGroup>();
                var state = new ArtState { Group = group, Added = group == null };
                if (state.Added)
                {
                    state.Group = child.gameObject.AddComponent<CanvasGroup>();
                }
                // Alpha is saved before zeroing; a newly added group saves its default.
                state.Alpha = state.Group.alpha;
                Art.Add(child, state);
                state.Group.alpha = 0f;
            }
        }
    }

    public static void Init()
    {
        var harmony = new Harmony("miteren.cyribex.inventory.chrome");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "inventory chrome");
        Ledger.Add("inventory chrome", Restore);
    }

    // Tile = the parent whose SetActive(false) leaves room for siblings.
    private static GameObject TileOf(Component text)
        => text != null && text.transform.parent != null ? text.transform.parent.gameObject : null;

    private static void Show(GameObject tile, bool on)
    {
        // SetActive runs only when the state actually changes.
        if (tile != null && tile.activeSelf != on) tile.SetActive(on);
    }

    private static void Restore()
    {
        foreach (var state in Art.Values)
        {
            // A group whose object was destroyed along with an old screen compares equal to null
            // and is skipped.
            if (state.Group == null) continue;
            state.Group.alpha = state.Alpha;
            if (state.Added) Object.Destroy(state.Group);
        }
        Art.Clear();
        var gui = _gui;
        if (gui != null)
        {
            Show(TileOf(gui.m_armor), true);
            Show(TileOf(gui.m_weight), true);
            Show(TileOf(gui.m_containerWeight), true);
        }
        _gui = null;
    }

    private static void Tick(InventoryGui gui)
    {
        // Valheim rebuilds the menu each time it is entered; re-apply per object.
        if (gui == null || gui.m_player == null) return;
        // A new screen object first undoes the old one's changes, then hides the new one's art.
        if (!ReferenceEquals(_gui, gui)) { Restore(); _gui = gui; ApplyNativeArt(gui); }
        // Tiles are hidden only while the screen is visible and the replacement layout is active.
        if (!InventoryGui.IsVisible()) return;
        if (!Layout3.Active) return;
        // Armor belongs in the interface; its native tile floats above the
        // window. Hiding it frees the top margin, so the window starts higher.
        Show(TileOf(gui.m_armor), false);
        // Weight tiles sit flush left above the window, where the chip belongs.
        Show(TileOf(gui.m_weight), false);
        Show(TileOf(gui.m_containerWeight), false);
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(InventoryGui), "Update"), HarmonyPostfix]
        private static void Update(InventoryGui __instance) => Tick(__instance);
    }
}

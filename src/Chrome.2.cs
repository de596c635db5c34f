using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Inventory
{
    /// <summary>Keeps native windows mechanically usable while hiding their artwork.</summary>
    internal static class Chrome
    {
        /// <summary>
        /// Remembers the original alpha and whether the group was added, so Restore can put back
        /// exactly what was changed.
        /// </summary>
        sealed class ArtState
        {
            public CanvasGroup Group;
            public float Alpha;
            public bool Added;
        }

        static InventoryGui _gui;

        static readonly Dictionary<Transform, ArtState> Art = new Dictionary<Transform, ArtState>();

        // Native artwork hidden on the windows; Bkg only on the info panel.
        static readonly string[] ReplacedArt = { "Darken", "sunken", "selected_frame", "Bkg" };

        static void ApplyNativeArt(InventoryGui gui)
        {
            // The as-cast turns an info panel that is not a RectTransform into null, and it is
            // then skipped.
            foreach (var parent in new[] { gui.m_player, gui.m_container, (object)gui.m_infoPanel as RectTransform })
            {
                if (parent == null) continue;
                foreach (var name in ReplacedArt)
                {
                    // Bkg is hidden only on the info panel, never on the player or container
                    // windows.
                    if (name == "Bkg" && parent != gui.m_infoPanel) continue;
                    var image = parent.Find(name);
                    // An image already recorded is skipped, so its saved alpha is never
                    // overwritten with the 0 set here.
                    if (image == null || Art.ContainsKey(image)) continue;
                    var group = image.GetComponent<CanvasGroup>();
                    var state = new ArtState { Group = group, Added = group == null };
                    // Alpha 0 on a CanvasGroup hides the drawing while leaving the object active
                    // in the window.
                    if (state.Added) state.Group = group = image.gameObject.AddComponent<CanvasGroup>();
                    // The alpha is saved before it is zeroed.
                    state.Alpha = group.alpha;
                    Art.Add(image, state);
                    group.alpha = 0f;
                }
            }
        }

        static GameObject TileOf(Component text)
        {
            // The tile is the text's parent.
            return text != null && text.transform.parent != null ? text.transform.parent.gameObject : null;
        }

        static void Show(GameObject tile, bool on)
        {
            // Checking activeSelf avoids calling SetActive every frame from Update.
            if (tile != null && tile.activeSelf != on) tile.SetActive(on);
        }

        static void Restore()
        {
            foreach (var state in Art.Values)
            {
                // A group destroyed with its window is skipped.
                if (state.Group == null) continue;
                // Only a group the patch added may be removed. One the scene already owned keeps its
                // component and only has its alpha borrowed.
                state.Group.alpha = state.Alpha;
                // Destroy takes effect at the end of the frame.
                if (state.Added) UnityEngine.Object.Destroy(state.Group);
            }
            Art.Clear();
            var gui = _gui;
            if (gui != null)
            {
                // The tiles are switched back on unconditionally, whatever Tick last did.
                Show(TileOf(gui.m_armor), true);
                Show(TileOf(gui.m_weight), true);
                Show(TileOf(gui.m_containerWeight), true);
            }
            _gui = null;
        }

        static void Tick(InventoryGui gui)
        {
            if (gui == null || gui.m_player == null) return;
            // A new window instance: hand the previous one's artwork back and hide this one's.
            if (!ReferenceEquals(_gui, gui))
            {
                // Restore sets _gui to null, so it is reassigned here.
                Restore();
                _gui = gui;
                ApplyNativeArt(gui);
            }
            if (!InventoryGui.IsVisible()) return;
            // The tiles are hidden only while the window is visible and Layout3 is active.
            if (!Layout3.Active) return;

            // The page's columns carry it, so those tiles are off there.
            Show(TileOf(gui.m_armor), false); Show(TileOf(gui.m_weight), false);
            Show(TileOf(gui.m_containerWeight), false);
        }

        public static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.inventory.chrome");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "inventory chrome");

            Ledger.Add("inventory chrome", Restore);
        }

        static class Patches
        {
            [HarmonyPatch(typeof(InventoryGui), "Update")]
            [HarmonyPostfix]
            static void Update(InventoryGui __instance) => Tick(__instance);
        }
    }
}

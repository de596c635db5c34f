/*
 * Drives this module's per-frame work from LateUpdate: worn-extras and backpack ticks need both a
 * local player and inventory-surface permission, the slot tick needs only that permission, and
 * door keys tick every frame.
 */
using UnityEngine;

namespace CyriBex.Inventory {
  // One shared host for this module's per-frame work. The runner component stays
  // small; the feature-specific loops live in their own idempotent objects.
  internal sealed class SlotRunner : MonoBehaviour {
    void LateUpdate() {
      bool ok = Core.PanelOwners.CanUse(Core.PanelSurface.Inventory);
      Player player = Player.m_localPlayer;
      if (player != null && ok) { WornExtras.Tick(player); Backpack.Tick(player); }
      if (ok) Slots.Tick();
      DoorKeys.Tick();
    }
  }
}

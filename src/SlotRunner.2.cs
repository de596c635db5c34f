namespace CyriBex.Inventory;

using CyriBex.Core;
using UnityEngine;

/// <summary>Runs the per-frame ticks for worn extras, the backpack, slots and door keys.</summary>
internal sealed class SlotRunner : MonoBehaviour
{
    void LateUpdate()
    {
        var player = Player.m_localPlayer;
        // Worn extras and the backpack need a local player; slots and door keys tick even without
        // one.
        if (player != null) { WornExtras.Tick(player); Backpack.Tick(player); }
        Slots.Tick();
        DoorKeys.Tick();
    }
}

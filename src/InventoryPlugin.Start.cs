using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using CyriBex.Core;

namespace CyriBex.Inventory;

/// <summary>
/// The rest of the inventory module's plugin (InventoryPlugin.cs holds its start).
/// </summary>
public partial class InventoryPlugin
{
    /// <summary>
    /// This only warns. Both mods keep running, and WarnOnce keys the message so it is logged once.
    /// </summary>
    private void Start()
    {
        // Both mods use hidden inventory rows and can move or drop each
        // other's items.
        if (Chainloader.PluginInfos.ContainsKey("modauthor.mods.equipmentandquickslots"))
            MwLog.WarnOnce("inventory:slot-conflict", "CyriBex Inventory conflicts with EquipmentAndQuickSlots: both use hidden inventory rows and can move or drop each other's items. Use one inventory slot mod at a time.");
    }
}

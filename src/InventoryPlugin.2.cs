using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using CyriBex.Core;

namespace CyriBex.Inventory;

/// <summary>
/// The inventory module's plugin: binds its settings page and initialises
/// each feature.
/// </summary>
[BepInPlugin(Guid, DisplayName, "1.0.1")]
[BepInDependency("miteren.cyribex.core")]
public class InventoryPlugin : BaseUnityPlugin
{
    /// <summary>
    /// The Guid also prefixes each feature's Harmony id, as ".fill" and ".death".
    /// </summary>
    public const string Guid = "miteren.cyribex.inventory", DisplayName = "Cyribex: Inventory";

    private void Awake()
    {
        // Init runs through ModuleLife under the name "inventory". OnDisable and OnDestroy report
        // under the same name.
        ModuleLife.Start("inventory", Init);
    }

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

    /// <summary>
    /// Leaving is reported on disable, End only on destroy.
    /// </summary>
    private void OnDisable()
    {
        ModuleLife.Leaving("inventory");
    }

    private void OnDestroy()
    {
        ModuleLife.End("inventory");
    }

    private void Init()
    {
        // Every feature below binds its settings onto this one page.
        var page = Settings.Page(Config, "inventory", "Inventory");
        // Container behaviour.
        ChestShare.Init(page);
        BiggerStacks.Init(page);                // BiggerStacks.cs
        DoorKeys.Init();                        // DoorKeys.cs
        PortalItems.Init(page);                 // PortalItems.cs
        DropGuard.Init(page);                   // DropGuard.cs
        Layout3.BindTrash(page);                // trash_bucket, ScreenLayout3.cs
        // Per-container storage features.
        ChestSorter.Init(page);                 // ChestSorter.cs
        ChestPreview.Init(page);                // ChestPreview.cs + ChestRegistry.cs entries
        ChestRegistry.Init(page);               // manual chest registry, ChestRegistry.cs
        ChestSize.Init(page, Config);           // ChestSize.cs
        NearbyStore.Init(page);                 // NearbyStore.cs
        PickupService.Init(page);               // service gestures, PickupService.cs
        ChestCollector.Init();                  // ChestCollector.cs
        ChestBusy.Init();                       // ChestBusy.cs
        ChestStackWait.Init();                  // ChestStackWait.cs
        // Player data and layout.
        KeepOnDeath.Init(page, Config);         // KeepOnDeath.cs
        EquipmentPanel.Init(page);              // EquipmentPanel.cs
        GridSize.Init(page, Config);            // GridSize.cs
        VanillaSaves.Init();                    // VanillaSaves.cs
        AutoEquip.Init(page);                   // AutoEquip.cs
        BaseCarry.Init(page);                   // BaseCarry.cs
        GraveRecovery.Init();
        GraveOwnership.Init();

        Layout3.Init();                         // backpacks as a pocket window, ScreenLayout3.cs
        Slots.Init(page);                       // worn shortcut rows, InventorySlots.cs
        SlotShortcuts.Init(page);               // assignment checkbox toolbar, ShortcutInventory.cs
        WornExtras.Init(page);                  // compatibility, WornExtras.cs
        Backpack.Init(page);                    // backpack row transfers, PlaceholderInventory.cs
        InventoryActions.Init();                // fill order, allocation, sort and stacking
        GridPresentation.Init();                // visual bay layout plus quick slot and shortcut numbers, InventoryGridLayout.cs
        Chrome.Init();                          // the inventory dialog mechanism, GridChrome.cs
        HeaderIcons.Init();                     // header order and icons, HudHeaderIcons.cs
        ChestPanel.Init();                      // the container panel position, ChestPanel.cs
        CraftingPlacement.Init();               // crafting placement, InventoryCrafting.cs
        // Each runner is added to the plugin's GameObject and tracked by the ledger under its
        // name.
        LedgerTrack.Object(gameObject.AddComponent<PickupRunner>(), "inventory pickup runner");
        LedgerTrack.Object(gameObject.AddComponent<ShareTicker>(), "inventory share ticker");
        LedgerTrack.Object(gameObject.AddComponent<SlotRunner>(), "inventory slot runner");
        LedgerTrack.Object(gameObject.AddComponent<AutoFood>(), "inventory food runner");
        // A failure here is logged and does not stop the retired-settings cleanup or the ready
        // message.
        try { EquipmentPanel.Apply(); } catch (System.Exception e) { MwLog.Error("equipment panel: " + e); }
        // Tidy settings left over from the module's earlier releases.
        Settings.DropRetired(Config, "pickup_speed", "pickup_effect", "pickup_message", "grid_height", "chest_auto_sort", "screen_layout");
        MwLog.Debug("inventory ready");
    }
}

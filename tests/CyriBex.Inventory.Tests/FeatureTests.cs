/*
 * Starts the inventory plug-in's features against a game world built in code, then checks each
 * feature both while it runs and after it ends. Helpers build the world, register item prefabs in
 * ObjectDB, start the plug-in, hand items to the player or a chest, and advance frames. Each test
 * ends the module in a finally block, through ModuleLife.End or Ledger.Undo, so that Harmony
 * patches and changed prefab values are reverted. The asserts after that block then check the
 * reversal itself.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using CyriBex.Core;
using CyriBex.Inventory;
using UnityEngine;
using Xunit;

// The plug-in's features started as InventoryPlugin.Init starts them, on one settings page, against
// the stand-in game; each test undoes its feature through the ledger. The game's state is static, so
// the classes that drive it share one collection and run one at a time.
[Collection("game")]
public class FeatureTests
{
    /// <summary>
    /// Holds the config of the last page made so tests can set entries on it. Start replaces it
    /// with the plug-in's own Config.
    /// </summary>
    static ConfigFile _config;

    static SettingsPage Page()
    {
        // Each call gets a fresh temp folder with a GUID in its name, so no test reads a config
        // file saved by another.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "cyribex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        _config = new ConfigFile(Path.Combine(Paths.ConfigPath, "inventory.cfg"), false);
        return Settings.Page(_config, "inventory", "Inventory");
    }

    static ItemDrop Prefab(string name, int stack, float weight)
    {
        var go = new GameObject(name);
        // The flag is raised only around this AddComponent, so the template's ZNetView skips its
        // init. It is lowered again so later views initialise normally.
        ZNetView.m_forceDisableInit = true;
        go.AddComponent<ZNetView>();
        ZNetView.m_forceDisableInit = false;
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        drop.m_itemData.m_shared.m_weight = weight;
        // The prefab names itself as its drop prefab. It is then deactivated and added to
        // ObjectDB's item list, so item lookups can find it.
        drop.m_itemData.m_dropPrefab = go;
        go.SetActive(false);
        ObjectDB.instance.m_items.Add(go);
        return drop;
    }

    [Fact]
    public void BiggerStacksScaleByTheFactorPinCoinsAndComeBackOnTeardown()
    {
        // Only BiggerStacks.Init runs here, so a bare ObjectDB is all this test builds.
        ObjectDB.instance = new GameObject("db").AddComponent<ObjectDB>();
        var wood = Prefab("Wood", 50, 2f);
        var coins = Prefab("Coins", 999, 0.01f);
        BiggerStacks.Init(Page());
        try
        {
            var bag = new Inventory("bag", null, 8, 4);
            var item = wood.m_itemData.Clone();
            item.m_stack = 90;
            Assert.True(bag.AddItem(item));
            // Wood's max stack goes from 50 to 100. The 90 pieces weigh 90 rather than 180, so
            // each piece's weight of 2 dropped to 1 as well.
            Assert.Equal(100, item.m_shared.m_maxStackSize);
            Assert.Equal(90, bag.GetItemAt(0, 0).m_stack);
            Assert.Equal(90f, bag.GetTotalWeight(), 3);
            var purse = coins.m_itemData.Clone();
            Assert.True(bag.AddItem(purse));
            // Coins keep their 999 max and are not scaled.
            Assert.Equal(999, purse.m_shared.m_maxStackSize);
        }
        finally { Ledger.Undo(); }
        // After Ledger.Undo both the max stack and the per-piece weight are back on the shared
        // prefab data.
        Assert.Equal(50, wood.m_itemData.m_shared.m_maxStackSize);
        Assert.Equal(2f, wood.m_itemData.m_shared.m_weight);
    }

    // The game's world and local player as the host makes them; Start then starts the plug-in as BepInEx does.
    static void World()
    {
        // Each test builds a new world, replacing the static instances left behind by the test
        // before it. The InventoryGui sits under a Canvas, giving the panel features a stock
        // window to take over.
        var world = new GameObject("world");
        ZNet.instance = world.AddComponent<ZNet>();
        ObjectDB.instance = world.AddComponent<ObjectDB>();
        new ZRoutedRpc();
        world.AddComponent<ZNetScene>();
        world.AddComponent<Game>();
        var canvas = new GameObject("GUI", typeof(RectTransform)).AddComponent<Canvas>();
        new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>().transform.SetParent(canvas.transform, false);
        PackRules.Register("Backpack", 2);
        var body = new GameObject("Player");
        body.AddComponent<VisEquipment>();
        Player.m_localPlayer = body.AddComponent<Player>();
        // Sets the profile's player id to the local player's, so both report the same id.
        Game.instance.m_playerProfile.m_playerID = Player.m_localPlayer.GetPlayerID();
    }

    static void Start()
    {
        Page();
        // Adding the component starts the plug-in, and its Config replaces _config so tests change
        // live settings. Page runs first for its fresh ConfigPath.
        _config = new GameObject(InventoryPlugin.Guid).AddComponent<InventoryPlugin>().Config;
    }

    static ItemDrop.ItemData Give(ItemDrop prefab, int stack, int x, int y)
    {
        var item = prefab.m_itemData.Clone();
        item.m_stack = stack;
        // Places the clone at the given cell of the local player's inventory. The returned item
        // lets tests read its stack after the add.
        Player.m_localPlayer.GetInventory().AddItem(item, new Vector2i(x, y));
        return item;
    }

    static void Put(Container chest, ItemDrop prefab, int stack)
    {
        var item = prefab.m_itemData.Clone();
        item.m_stack = stack;
        // No cell is given, so the chest's inventory chooses the slot.
        chest.GetInventory().AddItem(item);
    }

    // The Harmony ids that have a patch on some method now.
    static string[] PatchOwners() => Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct().ToArray();

    [Fact]
    public void TheStartRunsEveryFeatureAndItsEndUndoesThem()
    {
        World();
        var wood = Prefab("Wood", 50, 2f);
        Start();
        var owners = PatchOwners();
        try
        {
            // Every listed feature must own a Harmony patch under the plug-in's Guid, a dot and
            // the feature name. A feature that patches nothing, or patches under another id, fails
            // this check.
            foreach (var feature in "autoequip backpack basecarry busy chestpanel chests chestsize chrome death doorkeys dropguard equipment fill graveownership grid headericons pickup portalitems presentation share sheath shield slots sort stacks stackwait vanillasaves worn".Split(' '))
                Assert.Contains(InventoryPlugin.Guid + "." + feature, owners);
            // A stack of 90 Wood fits only because Start raised Wood's max from 50 to 100.
            Assert.Equal(90, Give(wood, 90, 0, 1).m_stack);
            Assert.Equal(100, wood.m_itemData.m_shared.m_maxStackSize);
        }
        finally { ModuleLife.End("inventory"); }
        // Once the module ends, no patch owner may start with the plug-in's Guid.
        Assert.DoesNotContain(PatchOwners(), o => o.StartsWith(InventoryPlugin.Guid));
        Assert.Equal(50, wood.m_itemData.m_shared.m_maxStackSize);
    }

    // A chest the local player placed two metres away, as the game's placement makes it.
    static Container Chest()
    {
        var go = new GameObject("piece_chest_wood");
        // The creator is set on both the Piece and the ZDO, as placement does, so a feature
        // reading either one sees the local player as owner.
        go.transform.position = new Vector3(2f, 0f, 0f);
        go.AddComponent<Piece>().m_creator = Player.m_localPlayer.GetPlayerID();
        go.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, Player.m_localPlayer.GetPlayerID());
        return go.AddComponent<Container>();
    }

    /// <summary>
    /// Each frame advances 0.02 s, so 50 frames make one second.
    /// </summary>
    static void Frames(int count) { for (int i = 0; i < count; i++) GameObject.RunFrame(0.02f); }

    [Fact]
    public void TheChestWindowBecomesThePlugInsPanelAndComesBackWhenItEnds()
    {
        World();
        Start();
        var gui = InventoryGui.instance;
        try
        {
            gui.Show(Chest());
            // Two frames give the plug-in time to swap its panel in for the stock chest window.
            Frames(2);
            Assert.False(gui.m_takeAllButton.gameObject.activeSelf);
            Assert.False(gui.m_containerName.gameObject.activeSelf);
            Assert.Contains(gui.m_container.GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text == "Put similar");
        }
        finally { ModuleLife.End("inventory"); }
        // All three stock widgets are active again once the module ends.
        Assert.True(gui.m_takeAllButton.gameObject.activeSelf && gui.m_stackAllButton.gameObject.activeSelf && gui.m_containerName.gameObject.activeSelf);
        Assert.DoesNotContain(gui.m_container.GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text == "Put similar");
        gui.Hide();
    }

    [Fact]
    public void TheBagPanelReplacesTheStockWindowAndTheWindowComesBackWhenThePlugInEnds()
    {
        World();
        Start();
        var gui = InventoryGui.instance;
        var darken = gui.m_player.Find("Darken");
        var armorTile = gui.m_armor.transform.parent.gameObject;
        try
        {
            gui.Show(null);
            Frames(2);
            // The darkening is hidden through an added CanvasGroup, and End removes that group
            // rather than only resetting its alpha.
            Assert.Equal(0f, darken.GetComponent<CanvasGroup>().alpha);
            Assert.False(armorTile.activeSelf);
            Assert.Contains(gui.m_player.GetComponentsInChildren<CyriBex.UI.KitPanel>(), p => p.Title?.text == "Inventory");
        }
        finally { ModuleLife.End("inventory"); }
        Assert.Null(darken.GetComponent<CanvasGroup>());
        Assert.True(armorTile.activeSelf);
        Assert.DoesNotContain(gui.m_player.GetComponentsInChildren<CyriBex.UI.KitPanel>(), p => p.gameObject.activeInHierarchy);
        gui.Hide();
    }

    [Fact]
    public void TheCarryLimitFollowsTheSliderAndComesBackWhenThePlugInEnds()
    {
        World();
        var player = Player.m_localPlayer;
        var own = player.m_maxCarryWeight;
        Start();
        try
        {
            // The entry is set through its serialized text, as an edited config file would be. The
            // carry limit then reads 450, not 437.
            _config.Entries.First(e => e.Definition.Key == "base_carry_weight").SetSerializedValue("437");
            Assert.Equal(450f, player.m_maxCarryWeight);
        }
        finally { ModuleLife.End("inventory"); }
        Assert.Equal(own, player.m_maxCarryWeight);
    }

    [Fact]
    public void ARefusedChestOpenIsAskedAgainUntilTheChestIsFree()
    {
        World();
        Start();
        try
        {
            var chest = Chest();
            chest.SetInUse(true);
            Player.m_localPlayer.m_hovering = chest.gameObject;
            // The open is refused while the chest is in use, and 60 frames pass with no container
            // shown. Once the chest is free, the open is asked again within 80 frames.
            chest.Interact(Player.m_localPlayer, false, false);
            Frames(60);
            Assert.Null(InventoryGui.instance.m_currentContainer);
            chest.SetInUse(false);
            Frames(80);
            Assert.Same(chest, InventoryGui.instance.m_currentContainer);
        }
        finally { InventoryGui.instance.Hide(); ModuleLife.End("inventory"); }
    }

    [Fact]
    public void TheStoreKeyPutsBagStacksIntoTheChestInReachThatHoldsThem()
    {
        World();
        var stone = Prefab("Stone", 50, 2f);
        var wood = Prefab("Wood", 50, 2f);
        Start();
        try
        {
            var chest = Chest();
            Put(chest, stone, 10);
            Give(stone, 20, 0, 1);
            Give(wood, 5, 1, 1);
            Give(stone, 7, 0, 0);
            // Only stone, which the chest already holds, moves, and Wood stays. The 7 stone at (0,
            // 0) also stays, so the chest count is 10 + 20 = 30.
            Assert.True(Keys.Press("Ctrl+Q"));
            Frames(50);
            Assert.Equal(30, chest.GetInventory().CountItems(stone.m_itemData.m_shared.m_name));
            var bag = Player.m_localPlayer.GetInventory();
            Assert.Equal(5, bag.CountItems(wood.m_itemData.m_shared.m_name));
            Assert.Equal(7, bag.CountItems(stone.m_itemData.m_shared.m_name));
        }
        finally { ModuleLife.End("inventory"); }
    }

    [Fact]
    public void ARefusedStackAllIsRetriedUntilTheChestIsFree()
    {
        World();
        var stone = Prefab("Stone", 50, 2f);
        Start();
        try
        {
            var chest = Chest();
            Put(chest, stone, 10);
            Give(stone, 5, 0, 1);
            chest.SetInUse(true);
            Player.m_localPlayer.m_hovering = chest.gameObject;
            // Interact with the second argument true asks for stack-all. While the chest is in
            // use, nothing moves for 50 frames.
            chest.Interact(Player.m_localPlayer, true, false);
            Frames(50);
            Assert.Equal(10, chest.GetInventory().CountItems(stone.m_itemData.m_shared.m_name));
            chest.SetInUse(false);
            Frames(50);
            Assert.Equal(15, chest.GetInventory().CountItems(stone.m_itemData.m_shared.m_name));
            // A wait that lapses before the chest is free moves nothing.
            Give(stone, 5, 0, 1);
            chest.SetInUse(true);
            chest.Interact(Player.m_localPlayer, true, false);
            // 200 frames (4 s) pass with the chest in use, so the wait lapses. Freeing the chest
            // afterwards leaves the count at 15.
            Frames(200);
            chest.SetInUse(false);
            Frames(50);
            Assert.Equal(15, chest.GetInventory().CountItems(stone.m_itemData.m_shared.m_name));
        }
        finally { ModuleLife.End("inventory"); }
    }

    /// <summary>
    /// Exists only so PanelOwners can name a second plug-in as owner of a surface.
    /// </summary>
    [BepInPlugin("tests.other.screen", "Other screen", "1.0.0")]
    sealed class OtherScreen : BaseUnityPlugin { }

    [Fact]
    public void WithAnotherPlugInOnTheScreenTheStartRestoresPacksInsteadOfDrawing()
    {
        World();
        new GameObject("other").AddComponent<OtherScreen>();
        // With another owner on the Presentation surface, Start adds the packrestore patch and
        // leaves chrome unpatched.
        PanelOwners.Others[PanelSurface.Presentation] = "tests.other.screen";
        try
        {
            Start();
            var owners = PatchOwners();
            Assert.Contains(InventoryPlugin.Guid + ".packrestore", owners);
            Assert.DoesNotContain(InventoryPlugin.Guid + ".chrome", owners);
        }
        finally { ModuleLife.End("inventory"); PanelOwners.Others.Clear(); }
    }
}

// The start: plays BepInEx (loads the plug-in by its [BepInPlugin] attribute and drives frames)
// and the game (a world, a local player and one command a line from standard input).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

static class Program
{
    static readonly System.Collections.Generic.List<BaseUnityPlugin> Loaded = new System.Collections.Generic.List<BaseUnityPlugin>();
    static readonly System.Collections.Generic.List<Container> Chests = new System.Collections.Generic.List<Container>();

    // The stand-in game's item prefabs: name, stack size, unit weight.
    static readonly (string Name, int Stack, float Weight)[] Prefabs =
    {
        ("Wood", 50, 2f), ("Stone", 50, 2f), ("Resin", 100, 0.3f), ("Coins", 999, 0.01f),
        ("Raspberry", 50, 0.1f), ("AxeStone", 1, 2f), ("ShieldWood", 1, 4f), ("ArmorLeatherChest", 1, 5f), ("Backpack", 1, 4f),
    };

    static void Main(string[] args)
    {
        var folder = args.FirstOrDefault(a => !a.StartsWith("--"));
        Paths.ConfigPath = Path.GetFullPath(folder ?? Path.Combine("BepInEx", "config"));
        Directory.CreateDirectory(Paths.ConfigPath);

        var world = new GameObject("_World");
        ZNet.instance = world.AddComponent<ZNet>();
        ZNet.instance.m_worldUID = 1;
        ObjectDB.instance = world.AddComponent<ObjectDB>();
        new ZRoutedRpc();
        world.AddComponent<ZNetScene>();
        world.AddComponent<Game>();
        world.AddComponent<MessageHud>();
        // The game's words for the messages it shows.
        Localization.instance.SetLanguage(new System.Collections.Generic.Dictionary<string, string> { ["msg_inuse"] = "is in use by another player", ["msg_stackall"] = "Stacked items" });
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        foreach (var p in Prefabs)
        {
            var prefab = new GameObject(p.Name);
            // The prefab's own view stays offline; each drop made from it gets its ZDO.
            ZNetView.m_forceDisableInit = true;
            prefab.AddComponent<ZNetView>();
            ZNetView.m_forceDisableInit = false;
            var drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = p.Name;
            drop.m_itemData.m_shared.m_maxStackSize = p.Stack;
            drop.m_itemData.m_shared.m_weight = p.Weight;
            drop.m_itemData.m_dropPrefab = prefab;
            prefab.SetActive(false);
            ObjectDB.instance.m_items.Add(prefab);
        }
        // The core plug-in's pack: the Backpack item adds two rows while worn.
        CyriBex.Core.PackRules.Register("Backpack", 2);
        // The player prefab (the equipment preview clones it) and the local player, each with its equipment look.
        var playerPrefab = new GameObject("Player");
        playerPrefab.AddComponent<VisEquipment>();
        playerPrefab.AddComponent<Player>();
        playerPrefab.SetActive(false);
        Game.instance.m_playerPrefab = playerPrefab;
        var playerObject = new GameObject("Player");
        playerObject.AddComponent<VisEquipment>();
        Player.m_localPlayer = playerObject.AddComponent<Player>();
        Game.instance.m_playerProfile.m_playerID = Player.m_localPlayer.GetPlayerID();

        // --other-screen: another plug-in, loaded first, owns the inventory screen's presentation.
        if (args.Contains("--other-screen"))
        {
            new GameObject(OtherScreen.Guid).AddComponent<OtherScreen>();
            CyriBex.Core.PanelOwners.Others[CyriBex.Core.PanelSurface.Presentation] = OtherScreen.Guid;
            System.Console.WriteLine("loading Other inventory screen (owns the presentation surface)");
        }
        LoadPlugins();
        GameObject.RunFrame(0.02f);

        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (words[0] == "quit") break;
            try { Run(words); ShowMessages(); }
            catch (Exception e) { var inner = e.GetBaseException(); System.Console.WriteLine("error: " + inner.Message + " " + inner.StackTrace?.Split('\n').FirstOrDefault(l => l.Contains(".cs:"))?.Trim()); }
        }
    }

    // As BepInEx does: every class with [BepInPlugin] in the core and plug-in assemblies, each on its own
    // GameObject, a plug-in only after the plug-ins it depends on.
    static void LoadPlugins()
    {
        var types = new[] { typeof(CyriBex.Core.CorePlugin).Assembly, typeof(CyriBex.Inventory.DropRules).Assembly }
            .SelectMany(a => a.GetTypes())
            .Where(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BaseUnityPlugin).IsAssignableFrom(t)).ToList();
        if (!types.Any(t => t.Assembly == typeof(CyriBex.Inventory.DropRules).Assembly)) System.Console.WriteLine("no plug-in found in CyriBex.Inventory");
        while (types.Count > 0)
        {
            var type = types.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>().All(d => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(d.DependencyGUID)));
            if (type == null) { System.Console.WriteLine("not loaded, a dependency is missing: " + string.Join(", ", types.Select(t => t.Name))); break; }
            types.Remove(type);
            var meta = type.GetCustomAttribute<BepInPlugin>();
            System.Console.WriteLine("loading " + meta.Name + " " + meta.Version);
            var plugin = (BaseUnityPlugin)new GameObject(meta.GUID).AddComponent(type);
            if (type.Assembly != typeof(CyriBex.Core.CorePlugin).Assembly) Loaded.Add(plugin);
        }
    }

    // A copy of the named item prefab's item, stack of it; null when no prefab has that name.
    static ItemDrop.ItemData Copy(string name, int stack)
    {
        var item = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>().m_itemData.Clone();
        if (item != null) item.m_stack = stack;
        return item;
    }

    // What the HUD shows the player: each new message once.
    static void ShowMessages()
    {
        foreach (var (type, text, amount) in MessageHud.instance.m_messages)
            System.Console.WriteLine($"[{(type == MessageHud.MessageType.Center ? "center" : "top left")}] {text}" + (amount > 0 ? " x" + amount : ""));
        MessageHud.instance.m_messages.Clear();
    }

    static void Run(string[] w)
    {
        switch (w[0])
        {
            case "help":
                System.Console.WriteLine("help | frames N | give ITEM COUNT | inv | settings | set KEY VALUE | chest | open N | stack N | tab | close | chestinv N | put N ITEM COUNT | key BINDING | move X Y X2 Y2 | drop N ITEM COUNT | drops | walk X Z | busy N | free N | click LABEL | debug [off] | quit");
                System.Console.WriteLine("items: " + string.Join(", ", Prefabs.Select(p => p.Name)));
                break;
            case "frames":
                var wasOpen = InventoryGui.instance.m_currentContainer;
                for (int i = 0, n = int.Parse(w[1]); i < n; i++)
                {
                    GameObject.RunFrame(0.02f);
                    ShowMessages();
                    var nowOpen = InventoryGui.instance.m_currentContainer;
                    if (nowOpen != wasOpen) System.Console.WriteLine($"time {Time.time:0.00}: " + (nowOpen != null ? "open: " + nowOpen.m_name : "closed: " + wasOpen.m_name));
                    wasOpen = nowOpen;
                }
                System.Console.WriteLine("time " + Time.time.ToString("0.00"));
                break;
            case "give":
                var itemName = w.Length > 1 ? w[1] : "";
                var item = Copy(itemName, w.Length > 2 ? int.Parse(w[2]) : 1);
                if (item == null) { System.Console.WriteLine("error: no item " + itemName); break; }
                bool all = Player.m_localPlayer.GetInventory().AddItem(item);
                System.Console.WriteLine(all ? $"gave {item.m_stack} {item.m_shared.m_name}" : "inventory full: not all of it fit");
                break;
            case "inv":
                var inv = Player.m_localPlayer.GetInventory();
                foreach (var i in inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                    System.Console.WriteLine($"{i.m_gridPos} {i.m_shared.m_name} x{i.m_stack}/{i.m_shared.m_maxStackSize} weight {i.GetWeight():0.##}");
                System.Console.WriteLine($"total weight {inv.GetTotalWeight():0.##}");
                break;
            case "settings":
                foreach (var plugin in Loaded)
                    foreach (var entry in plugin.Config.Entries.OrderBy(e => e.Definition.Section).ThenBy(e => e.Definition.Key))
                        System.Console.WriteLine($"{entry.Definition.Section}.{entry.Definition.Key} = {entry.GetSerializedValue()}");
                break;
            case "set":
                var found = Loaded.SelectMany(p => p.Config.Entries).FirstOrDefault(e => e.Definition.Key == (w.Length > 1 ? w[1] : "") || e.Definition.ToString() == w[1]);
                if (found == null || w.Length < 3) { System.Console.WriteLine("error: no setting " + (w.Length > 1 ? w[1] : "")); break; }
                found.SetSerializedValue(string.Join(" ", w.Skip(2)));
                System.Console.WriteLine($"{found.Definition} = {found.GetSerializedValue()}");
                break;
            case "chest":
                var go = new GameObject("piece_chest_wood");
                go.transform.position = new Vector3(2f * (Chests.Count + 1), 0f, 0f);
                // Placed by the local player, as the game's placement does: the piece and the ZDO name its creator.
                go.AddComponent<Piece>().m_creator = Player.m_localPlayer.GetPlayerID();
                go.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, Player.m_localPlayer.GetPlayerID());
                var chest = go.AddComponent<Container>();
                chest.m_name = "Chest " + Chests.Count;
                Chests.Add(chest);
                System.Console.WriteLine($"chest {Chests.Count - 1} at {go.transform.position.x:0} m, {chest.GetInventory().GetWidth()}x{chest.GetInventory().GetHeight()}");
                break;
            case "open":
                var toOpen = Chests[int.Parse(w[1])];
                Player.m_localPlayer.m_hovering = toOpen.gameObject;
                toOpen.Interact(Player.m_localPlayer, false, false);
                GameObject.RunFrame(0.02f);
                System.Console.WriteLine(InventoryGui.instance.m_currentContainer == toOpen ? "open: " + toOpen.m_name : "not open: " + toOpen.m_name);
                break;
            case "tab":
                // The inventory key: the screen opens on the player's bag alone.
                InventoryGui.instance.Show(null);
                GameObject.RunFrame(0.02f);
                System.Console.WriteLine(InventoryGui.IsVisible() ? "inventory shown" : "inventory not shown");
                break;
            case "stack":
                // The player looks at chest N and holds Use: the game asks to stack the carried piles into it.
                var toStack = Chests[int.Parse(w[1])];
                Player.m_localPlayer.m_hovering = toStack.gameObject;
                toStack.Interact(Player.m_localPlayer, true, false);
                GameObject.RunFrame(0.02f);
                System.Console.WriteLine($"asked to stack into {toStack.m_name}: it holds {toStack.GetInventory().GetAllItems().Sum(i => i.m_stack)} items");
                break;
            case "close":
                InventoryGui.instance.Hide();
                System.Console.WriteLine("closed");
                break;
            case "chestinv":
                var shown = Chests[int.Parse(w[1])].GetInventory();
                foreach (var i in shown.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                    System.Console.WriteLine($"{i.m_gridPos} {i.m_shared.m_name} x{i.m_stack}/{i.m_shared.m_maxStackSize}");
                System.Console.WriteLine($"{shown.GetAllItems().Count} stacks");
                break;
            case "put":
                var into = Chests[int.Parse(w[1])];
                var put = Copy(w[2], w.Length > 3 ? int.Parse(w[3]) : 1);
                if (put == null) { System.Console.WriteLine("error: no item " + w[2]); break; }
                System.Console.WriteLine(into.GetInventory().AddItem(put) ? $"put {put.m_stack} {w[2]} in {into.m_name}" : "chest full");
                break;
            case "move":
                // Dragging a stack to another cell of the bag, as the inventory grid does.
                var bag = Player.m_localPlayer.GetInventory();
                var moving = bag.GetItemAt(int.Parse(w[1]), int.Parse(w[2]));
                if (moving == null) { System.Console.WriteLine("error: nothing at " + w[1] + " " + w[2]); break; }
                System.Console.WriteLine(bag.MoveItemToThis(bag, moving, moving.m_stack, int.Parse(w[3]), int.Parse(w[4])) ? $"moved {moving.m_shared.m_name} to ({w[3]}, {w[4]})" : "cannot move there");
                break;
            case "drop":
                // An item dropped into the world a metre from chest N, as ItemDrop.DropItem makes it.
                var near = Chests[int.Parse(w[1])];
                var toDrop = Copy(w[2], w.Length > 3 ? int.Parse(w[3]) : 1);
                if (toDrop == null) { System.Console.WriteLine("error: no item " + w[2]); break; }
                var dropped = ItemDrop.DropItem(toDrop, toDrop.m_stack, near.transform.position + new Vector3(0f, 0f, 1f), Quaternion.identity);
                System.Console.WriteLine($"dropped {dropped.m_itemData.m_stack} {dropped.m_itemData.m_shared.m_name} 1 m from {near.m_name}");
                break;
            case "drops":
                foreach (var d in ItemDrop.s_instances.Where(d => d.m_nview != null && d.m_nview.IsValid()))
                    System.Console.WriteLine($"{d.m_itemData.m_shared.m_name} x{d.m_itemData.m_stack} at {d.transform.position.x:0.#} {d.transform.position.y:0.#} {d.transform.position.z:0.#}");
                System.Console.WriteLine(ItemDrop.s_instances.Count(d => d.m_nview != null && d.m_nview.IsValid()) + " drops");
                break;
            case "click":
                // A click on a button or switch of the shown screens, found by its label.
                var label = string.Join(" ", w.Skip(1));
                var target = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Selectable>()
                    .FirstOrDefault(s => s is UnityEngine.EventSystems.ISubmitHandler && s.gameObject.activeInHierarchy && s.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text == label));
                if (target == null) { System.Console.WriteLine("error: nothing shown labelled " + label); break; }
                ((UnityEngine.EventSystems.ISubmitHandler)target).OnSubmit(null);
                GameObject.RunFrame(0.02f);
                System.Console.WriteLine("clicked " + label);
                break;
            case "busy":
            case "free":
                // Another player opens chest N (it is in use) or closes it again.
                var used = Chests[int.Parse(w[1])];
                used.SetInUse(w[0] == "busy");
                System.Console.WriteLine(used.m_name + (used.IsInUse() ? " in use by another player" : " free"));
                break;
            case "walk":
                // The player walks to (X, 0, Z).
                Player.m_localPlayer.transform.position = new Vector3(float.Parse(w[1]), 0f, float.Parse(w[2]));
                GameObject.RunFrame(0.02f);
                System.Console.WriteLine($"at {w[1]} 0 {w[2]}");
                break;
            case "debug":
                CyriBex.Core.MwLog.ShowDebug = w.Length < 2 || w[1] != "off";
                System.Console.WriteLine("debug log " + (CyriBex.Core.MwLog.ShowDebug ? "on" : "off"));
                break;
            case "key":
                System.Console.WriteLine(CyriBex.Core.Keys.Press(string.Join(" ", w.Skip(1))) ? "pressed " + string.Join(" ", w.Skip(1)) : "nothing acts on " + string.Join(" ", w.Skip(1)) + (InventoryGui.IsVisible() ? "" : " here (keys of the inventory screen act once it is shown: tab)"));
                GameObject.RunFrame(0.02f);
                break;
            default:
                System.Console.WriteLine("error: unknown command " + w[0] + " (help lists them)");
                break;
        }
    }
}

// Another plug-in that draws the inventory screen itself (for --other-screen).
[BepInPlugin(Guid, "Other inventory screen", "1.0.0")]
class OtherScreen : BaseUnityPlugin
{
    public const string Guid = "host.other.inventory.screen";
}

// The start: plays BepInEx (loads the plug-in by its [BepInPlugin] attribute and drives frames)
// and the game (a world, a local player and one command a line from standard input).
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Loader;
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
        ("Mushroom", 50, 0.1f), ("MeadHealthMinor", 10, 1f), ("BeltStrength", 1, 1f), ("Wishbone", 1, 0.1f), ("TrinketBronze", 1, 0.5f), ("TrinketIron", 1, 0.5f),
        ("CopperOre", 50, 10f), ("CryptKey", 1, 0.1f),
        ("CookedMeat", 20, 0.5f), ("ArrowWood", 100, 0.1f),
    };

    // What the game's items are: their type, and what a food gives or a mead or worn item runs.
    static readonly Dictionary<string, Action<ItemDrop.ItemData.SharedData>> Kinds = new Dictionary<string, Action<ItemDrop.ItemData.SharedData>>
    {
        ["Raspberry"] = s => (s.m_itemType, s.m_food, s.m_foodStamina) = (ItemDrop.ItemData.ItemType.Consumable, 7f, 20f),
        ["Mushroom"] = s => (s.m_itemType, s.m_food, s.m_foodStamina) = (ItemDrop.ItemData.ItemType.Consumable, 15f, 15f),
        ["CookedMeat"] = s => (s.m_itemType, s.m_food, s.m_foodStamina) = (ItemDrop.ItemData.ItemType.Consumable, 30f, 10f),
        ["ArrowWood"] = s => (s.m_itemType, s.m_ammoType) = (ItemDrop.ItemData.ItemType.Ammo, "$ammo_arrows"),
        ["MeadHealthMinor"] = s => (s.m_itemType, s.m_consumeStatusEffect) = (ItemDrop.ItemData.ItemType.Consumable, Effect<StatusEffect>("Potion_health_minor", "healthpotion")),
        ["AxeStone"] = s => s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon,
        ["ShieldWood"] = s => (s.m_itemType, s.m_blockPower) = (ItemDrop.ItemData.ItemType.Shield, 10f),
        ["ArmorLeatherChest"] = s => (s.m_itemType, s.m_armor) = (ItemDrop.ItemData.ItemType.Chest, 2f),
        ["Backpack"] = s => s.m_itemType = ItemDrop.ItemData.ItemType.Utility,
        ["BeltStrength"] = s => (s.m_itemType, s.m_equipStatusEffect) = (ItemDrop.ItemData.ItemType.Utility, Effect<SE_Stats>("BeltStrength", "", e => e.m_addMaxCarryWeight = 150f)),
        ["Wishbone"] = s => (s.m_itemType, s.m_equipStatusEffect) = (ItemDrop.ItemData.ItemType.Utility, Effect<StatusEffect>("Wishbone", "")),
        ["TrinketBronze"] = s => (s.m_itemType, s.m_equipStatusEffect) = (ItemDrop.ItemData.ItemType.Trinket, Effect<StatusEffect>("TrinketBronze", "")),
        ["TrinketIron"] = s => (s.m_itemType, s.m_equipStatusEffect) = (ItemDrop.ItemData.ItemType.Trinket, Effect<StatusEffect>("TrinketIron", "")),
    };

    static T Effect<T>(string name, string category, Action<T> set = null) where T : StatusEffect, new()
    {
        var effect = new T { name = name, m_name = name, m_category = category };
        set?.Invoke(effect);
        return effect;
    }

    // The games of this process by player name, each with its command runner and its frame; a joined
    // player's game runs in its own load context (its own game, plug-ins and settings), so the table
    // holds framework types only.
    static Dictionary<string, (Action<string> Run, Action Frame)> Peers =>
        (Dictionary<string, (Action<string>, Action)>)(AppDomain.CurrentDomain.GetData("host peers")
        ?? SetData("host peers", new Dictionary<string, (Action<string>, Action)>()));

    // The characters saved by players who left, by name: a player who joins again comes back as saved.
    static Dictionary<string, byte[]> Characters =>
        (Dictionary<string, byte[]>)(AppDomain.CurrentDomain.GetData("host characters")
        ?? SetData("host characters", new Dictionary<string, byte[]>()));

    static object SetData(string key, object value) { AppDomain.CurrentDomain.SetData(key, value); return value; }

    static string Me = "";

    static void Main(string[] args)
    {
        var folder = args.FirstOrDefault(a => !a.StartsWith("--"));
        Paths.ConfigPath = Path.GetFullPath(folder ?? Path.Combine("BepInEx", "config"));
        World("", true, args.Contains("--other-screen"));

        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            if (line.Trim() == "quit") break;
            Peers[""].Run(line);
        }
    }

    // The world and local player of one game (the first is the server), the plug-ins loaded, and
    // the game in the table of peers.
    static void World(string name, bool server, bool otherScreen)
    {
        Me = name;
        Directory.CreateDirectory(Paths.ConfigPath);
        var world = new GameObject("_World");
        ZNet.instance = world.AddComponent<ZNet>();
        ZNet.instance.m_isServer = server;
        ZNet.instance.m_worldUID = 1;
        ObjectDB.instance = world.AddComponent<ObjectDB>();
        new ZRoutedRpc();
        world.AddComponent<ZNetScene>();
        world.AddComponent<Game>();
        world.AddComponent<MessageHud>();
        // The HUD's crosshair names what the player looks at.
        var hud = new GameObject("Hud").AddComponent<Hud>();
        hud.m_hoverName = new GameObject("HoverName").AddComponent<TMPro.TextMeshProUGUI>();
        hud.m_hoverName.transform.SetParent(hud.transform, false);
        hud.gameObject.AddComponent<HotkeyBar>();
        world.AddComponent<ZoneSystem>();
        // The game's words for the messages it shows.
        Localization.instance.SetLanguage(new Dictionary<string, string> { ["msg_inuse"] = "is in use by another player", ["msg_stackall"] = "Stacked items", ["KEY_Use"] = "E", ["piece_container_open"] = "Open" });
        // The game's screen-sized canvas, and the inventory screen on it.
        var canvas = new GameObject("GUI", typeof(RectTransform)).AddComponent<Canvas>();
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height);
        var gui = new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
        gui.transform.SetParent(canvas.transform, false);
        var screen = (RectTransform)gui.transform;
        (screen.anchorMin, screen.anchorMax, screen.sizeDelta) = (Vector2.zero, Vector2.one, Vector2.zero);
        // The core plug-in's strip of hosted tabs, over the crafting panel.
        var strip = (RectTransform)new GameObject("CyriBex.HostStrip", typeof(RectTransform)).AddComponent<CyriBex.UI.KitHostStrip>().transform;
        strip.SetParent(gui.m_crafting, false);
        (strip.anchorMin, strip.anchorMax, strip.sizeDelta) = (Vector2.zero, Vector2.one, Vector2.zero);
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
            if (Kinds.TryGetValue(p.Name, out var kind)) kind(drop.m_itemData.m_shared);
            // Ore may not go through a portal.
            drop.m_itemData.m_shared.m_teleportable = p.Name != "CopperOre";
            prefab.SetActive(false);
            ObjectDB.instance.m_items.Add(prefab);
        }
        // The chest pieces every game knows: the wooden chest and one of each size up to 8x8.
        ChestPrefab("piece_chest_wood", 3, 2);
        for (int w = 1; w <= 8; w++)
            for (int h = 1; h <= 8; h++) ChestPrefab($"chest_{w}x{h}", w, h);
        // The grave a player's death leaves: a public container that names its dead player.
        var gravePrefab = new GameObject("Player_tombstone");
        ZNetView.m_forceDisableInit = true;
        gravePrefab.AddComponent<ZNetView>();
        ZNetView.m_forceDisableInit = false;
        var graveContainer = gravePrefab.AddComponent<Container>();
        (graveContainer.m_name, graveContainer.m_width, graveContainer.m_height) = ("Grave", 8, 4);
        gravePrefab.AddComponent<TombStone>();
        gravePrefab.SetActive(false);
        ZNetScene.instance.m_prefabs.Add(gravePrefab);
        ZNetScene.instance.m_namedPrefabs["Player_tombstone".GetStableHashCode()] = gravePrefab;
        // The core plug-in's pack: the Backpack item adds two rows while worn.
        CyriBex.Core.PackRules.Register("Backpack", 2);
        // The player prefab (the equipment preview clones it) and the local player, each with its equipment look.
        // A prefab is active, as the game's are, and stands in no list of the world's characters.
        var playerPrefab = new GameObject("Player");
        playerPrefab.AddComponent<VisEquipment>();
        var prefabPlayer = playerPrefab.AddComponent<Player>();
        Player.s_players.Remove(prefabPlayer);
        Character.s_characters.Remove(prefabPlayer);
        Game.instance.m_playerPrefab = playerPrefab;
        var playerObject = new GameObject("Player");
        playerObject.AddComponent<ZNetView>();
        playerObject.AddComponent<VisEquipment>();
        Player.m_localPlayer = playerObject.AddComponent<Player>();
        if (name != "") Player.m_localPlayer.m_playerName = name;
        Game.instance.m_playerProfile.m_playerID = Player.m_localPlayer.GetPlayerID();

        // --other-screen: another plug-in, loaded first, owns the inventory screen's presentation.
        if (otherScreen)
        {
            new GameObject(OtherScreen.Guid).AddComponent<OtherScreen>();
            CyriBex.Core.PanelOwners.Others[CyriBex.Core.PanelSurface.Presentation] = OtherScreen.Guid;
            System.Console.WriteLine("loading Other inventory screen (owns the presentation surface)");
        }
        LoadPlugins();
        // A player who left earlier spawns with their saved character, as the game loads the profile at spawn.
        if (Characters.TryGetValue(name, out var saved))
        {
            Game.instance.m_playerProfile.m_savedData = saved;
            Game.instance.m_playerProfile.Load();
            Game.instance.m_playerProfile.LoadPlayerData(Player.m_localPlayer);
        }
        // Harmony is shared: names it looks up while this game runs are found in this game's context.
        var context = AssemblyLoadContext.GetLoadContext(typeof(Program).Assembly);
        Peers[name] = (line => { using (PeerContext.Enter(context)) Command(line); },
            () => { using (PeerContext.Enter(context)) { GameObject.RunFrame(0.02f); ShowMessages(); } });
        Frame();
    }

    static void ChestPrefab(string name, int width, int height)
    {
        var prefab = new GameObject(name);
        ZNetView.m_forceDisableInit = true;
        prefab.AddComponent<ZNetView>();
        ZNetView.m_forceDisableInit = false;
        // A built piece, as the game's chests are: it wears and breaks.
        prefab.AddComponent<Piece>();
        prefab.AddComponent<WearNTear>();
        var chest = prefab.AddComponent<Container>();
        (chest.m_name, chest.m_width, chest.m_height) = ("Chest", width, height);
        prefab.SetActive(false);
        ZNetScene.instance.m_prefabs.Add(prefab);
        ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = prefab;
    }

    // A second player's game: its own load context holds this program, the game, the plug-ins and
    // their settings (a folder of its own); it connects to the server on its first frame.
    static void Join(string name, bool otherScreen)
    {
        var context = new PeerContext(name);
        using var reflection = PeerContext.Enter(context);
        var host = context.LoadFromAssemblyName(typeof(Program).Assembly.GetName());
        host.GetType(nameof(Program)).GetMethod(nameof(Joined), BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { name, Paths.ConfigPath, otherScreen });
    }

    static void Joined(string name, string configPath, bool otherScreen)
    {
        Paths.ConfigPath = Path.Combine(configPath, name);
        World(name, false, otherScreen);
    }

    // Every game runs one frame.
    static void Frame()
    {
        foreach (var peer in Peers.Values.ToArray()) peer.Frame();
    }

    // One command line, for this game (or with "as NAME" for a joined player's).
    static void Command(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        try { Run(words); ShowMessages(); }
        catch (Exception e) { var inner = e.GetBaseException(); System.Console.WriteLine("error: " + inner.Message + " " + inner.StackTrace?.Split('\n').FirstOrDefault(l => l.Contains(".cs:"))?.Trim()); }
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

    // The ZDO value that names a chest for these commands on every peer.
    static readonly int HostName = "host chest name".GetStableHashCode();

    // A chest by its index here or by its name (a chest another player placed is found by its name).
    static Container Chest(string key)
    {
        Chests.RemoveAll(c => !c);
        if (int.TryParse(key, out int index) && index >= 0 && index < Chests.Count) return Chests[index];
        var found = Chests.Find(c => c.m_name == key)
            ?? UnityEngine.Object.FindObjectsOfType<Container>().FirstOrDefault(c => c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetString(HostName) == key);
        if (found == null) throw new ArgumentException("no chest " + key);
        if (!Chests.Contains(found)) { found.m_name = key; Chests.Add(found); }
        return found;
    }

    // A copy of the named item prefab's item, stack of it; null when no prefab has that name.
    static ItemDrop.ItemData Copy(string name, int stack)
    {
        var item = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>().m_itemData.Clone();
        if (item != null) item.m_stack = stack;
        return item;
    }

    // The inventory screen as laid out: each panel with its place, size and what it shows (texts, icons by
    // hover name, slot items), the bag grid's size, and the screen's own art that is hidden or faded out.
    static void Screen()
    {
        var screen = InventoryGui.instance;
        bool InPanel(Component c, CyriBex.UI.KitPanel panel) => c.gameObject.activeInHierarchy && c.GetComponentInParent<CyriBex.UI.KitPanel>() == panel && c.GetComponentInParent<InventoryGrid>() == null;
        foreach (var panel in screen.GetComponentsInChildren<CyriBex.UI.KitPanel>())
        {
            var shows = panel.GetComponentsInChildren<Component>().Where(c => InPanel(c, panel)).Select(c => c switch
            {
                TMPro.TMP_Text t when t.enabled && !string.IsNullOrWhiteSpace(t.text) && t != panel.Title => t.text,
                CyriBex.UI.KitButton b when !string.IsNullOrEmpty(b.HoverName) => "[" + b.HoverName + "]",
                CyriBex.UI.KitSlot slot when slot.Icon != null => "<" + slot.Icon.name + ">",
                UnityEngine.UI.RawImage view when view.texture != null => $"(view {view.texture.width}x{view.texture.height})",
                _ => null,
            }).Where(t => t != null);
            System.Console.WriteLine($"panel {panel.Title?.text} {Box(panel.transform)}: {string.Join(" | ", shows)}");
        }
        System.Console.WriteLine("crafting " + Box(screen.m_crafting));
        // The character model drawn in a view: the gear its body shows.
        foreach (var model in UnityEngine.Object.FindObjectsOfType<VisEquipment>().Where(v => v.name == "CyriBex.ModelClone"))
        {
            var shows = new[] { model.m_helmetItem, model.m_chestItem, model.m_legItem, model.m_shoulderItem, model.m_utilityItem, model.m_rightItem, model.m_leftItem };
            System.Console.WriteLine("model wears: " + string.Join(", ", ObjectDB.instance.m_items.Where(p => shows.Contains(p.name.GetStableHashCode())).Select(p => p.name)));
        }
        foreach (var stock in screen.GetComponentsInChildren<UnityEngine.UI.Button>().Where(b => b.gameObject.activeInHierarchy))
            System.Console.WriteLine($"button {stock.name} {Box(stock.transform)}");
        var bag = screen.m_playerGrid.GetInventory();
        if (bag != null) System.Console.WriteLine($"bag grid {bag.GetWidth()}x{bag.GetHeight()}");
        string Path(Transform t) => t.parent == null || t.parent == screen.transform ? t.name : Path(t.parent) + "/" + t.name;
        var hidden = screen.GetComponentsInChildren<Transform>(true).Select(t => (t, Path(t))).Where(p => !p.Item2.Contains("CyriBex") && p.Item1.GetComponentInParent<InventoryGrid>() == null
            && (!p.Item1.gameObject.activeSelf || p.Item1.GetComponent<CanvasGroup>() is CanvasGroup g && g.alpha == 0f)).Select(p => p.Item2);
        System.Console.WriteLine("hidden: " + string.Join(", ", hidden));
    }

    // Where a part is drawn on the screen: its top-left corner and its drawn size.
    static string Box(Transform part)
    {
        var corners = new Vector3[4];
        ((RectTransform)part).GetWorldCorners(corners);
        return $"at ({corners[1].x:0}, {corners[1].y:0}) size ({corners[2].x - corners[1].x:0}, {corners[1].y - corners[0].y:0})";
    }

    // What the HUD shows the player: each new message once (a joined player's with the name first).
    static void ShowMessages()
    {
        foreach (var (type, text, amount) in MessageHud.instance.m_messages)
            System.Console.WriteLine((Me == "" ? "" : Me + ": ") + $"[{(type == MessageHud.MessageType.Center ? "center" : "top left")}] {text}" + (amount > 0 ? " x" + amount : ""));
        MessageHud.instance.m_messages.Clear();
    }

    static void Run(string[] w)
    {
        switch (w[0])
        {
            case "help":
                System.Console.WriteLine("help | frames N | give ITEM COUNT | inv | settings | set KEY VALUE | chest | chest place NAME W H | open CHEST | stack CHEST | tab | close | window | chestinv CHEST | put CHEST ITEM COUNT | put X,Y | take X,Y | drag bag|chest X,Y bag|chest X2,Y2 | look [CHEST] | stackall | break CHEST | key BINDING | move X Y X2 Y2 | drop CHEST ITEM COUNT | drops | walk X Z | busy CHEST | free CHEST | click LABEL | type FIELD TEXT | grid | bar | hotbar N | choose LABEL OPTION | pickup ITEM [COUNT] | use X,Y | worn | station on|off | relog | throw X,Y | lift X,Y | slot CAPTION | hold BINDING [off] | portal | die | respawn | grave take [OWNER] | door place|use | debug [off] | join NAME [--other-screen] | as NAME COMMAND | leave | quit");
                System.Console.WriteLine("items: " + string.Join(", ", Prefabs.Select(p => p.Name)) + "; CHEST: a chest's index or name");
                break;
            case "frames":
                var wasOpen = InventoryGui.instance.m_currentContainer;
                for (int i = 0, n = int.Parse(w[1]); i < n; i++)
                {
                    Frame();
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
                var given = item.m_stack;
                bool all = Player.m_localPlayer.GetInventory().AddItem(item);
                System.Console.WriteLine(all ? $"gave {given} {item.m_shared.m_name}" : "inventory full: not all of it fit");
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
                // "chest" places a wooden chest, "chest place NAME W H" a named one of that size.
                bool named = w.Length > 1;
                if (named && (w.Length != 5 || w[1] != "place" || !int.TryParse(w[3], out int cw) || !int.TryParse(w[4], out int ch) || cw < 1 || cw > 8 || ch < 1 || ch > 8))
                { System.Console.WriteLine("error: chest place NAME W H (W and H from 1 to 8)"); break; }
                var piece = ZNetScene.instance.GetPrefab(named ? $"chest_{w[3]}x{w[4]}" : "piece_chest_wood");
                // Placed by the local player, as the game's placement does: the piece and its ZDO name its creator.
                var go = UnityEngine.Object.Instantiate(piece, Player.m_localPlayer.transform.position + new Vector3(2f * (Chests.Count + 1), 0f, 0f), Quaternion.identity, null);
                go.SetActive(true);
                go.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
                var chest = go.GetComponent<Container>();
                chest.m_name = named ? w[2] : "Chest " + Chests.Count;
                go.GetComponent<ZNetView>().GetZDO().Set(HostName, chest.m_name);
                Chests.Add(chest);
                System.Console.WriteLine($"chest {Chests.Count - 1} ({chest.m_name}) at {go.transform.position.x:0} m, {chest.GetInventory().GetWidth()}x{chest.GetInventory().GetHeight()}");
                break;
            case "join":
                if (w.Length != 2 && (w.Length != 3 || w[2] != "--other-screen") || Peers.ContainsKey(w[1])) { System.Console.WriteLine("error: join NAME [--other-screen] (a name not yet playing)"); break; }
                Join(w[1], w.Length == 3);
                Frame();
                System.Console.WriteLine($"{w[1]} joined: {ZNet.instance.GetPeers().Count} peers here");
                break;
            case "as":
                if (w.Length < 3 || !Peers.TryGetValue(w[1], out var other)) { System.Console.WriteLine("error: as NAME COMMAND (NAME joined first)"); break; }
                other.Run(string.Join(" ", w.Skip(2)));
                break;
            case "put":
            case "take":
                if (w.Length != 2 && w[0] == "put") goto case "putitem";
                // A move-click on a cell of the bag (put) or of the open chest (take): the stack goes to the other side.
                var gui = InventoryGui.instance;
                var cell = w[1].Split(',');
                if (gui.m_currentContainer == null || cell.Length != 2 || !int.TryParse(cell[0], out int cx) || !int.TryParse(cell[1], out int cy))
                { System.Console.WriteLine("error: " + w[0] + " X,Y needs an open chest and a cell"); break; }
                var grid = w[0] == "put" ? gui.m_playerGrid : gui.m_containerGrid;
                var clicked = grid.GetInventory().GetItemAt(cx, cy);
                if (clicked == null) { System.Console.WriteLine($"error: nothing at {cx},{cy}"); break; }
                // The click is this frame's; a holder's answer comes in later frames.
                gui.OnSelectedItem(grid, clicked, new Vector2i(cx, cy), InventoryGrid.Modifier.Move);
                System.Console.WriteLine($"{w[0]} {clicked.m_shared.m_name}: {gui.m_currentContainer?.m_name} holds {gui.m_currentContainer?.GetInventory().GetAllItems().Sum(i => i.m_stack)} items");
                break;
            case "look":
                // The player looks at a chest (or, with no chest, away): the HUD shows what the crosshair is on.
                Player.m_localPlayer.m_hovering = w.Length > 1 ? Chest(w[1]).gameObject : null;
                Frame();
                foreach (var text in UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>().Where(t => t.enabled && t.gameObject.activeInHierarchy && !string.IsNullOrEmpty(t.text) && !t.transform.IsChildOf(InventoryGui.instance.transform)))
                    foreach (var line in System.Text.RegularExpressions.Regex.Replace(text.text, "<[^>]*>", " ").Split('\n'))
                        System.Console.WriteLine(System.Text.RegularExpressions.Regex.Replace(line, " +", " ").Trim());
                break;
            case "drag":
                // A drag in the bag, or with a chest open between the bag and the chest: a click picks the stack
                // up from a cell of one grid, a click on a cell of either grid puts it down.
                var dragGui = InventoryGui.instance;
                var grids = new Dictionary<string, InventoryGrid> { ["bag"] = dragGui.m_playerGrid, ["chest"] = dragGui.m_containerGrid };
                var cells = new[] { w.ElementAtOrDefault(2), w.ElementAtOrDefault(4) }.Select(c => c?.Split(',')).ToArray();
                if (w.Length != 5 || dragGui.m_currentContainer == null && (w[1] != "bag" || w[3] != "bag") || !grids.ContainsKey(w[1]) || !grids.ContainsKey(w[3]) || cells.Any(c => c.Length != 2 || !c.All(n => int.TryParse(n, out _))))
                { System.Console.WriteLine("error: drag bag|chest X,Y bag|chest X2,Y2 (a chest cell needs an open chest)"); break; }
                var (from, to) = (new Vector2i(int.Parse(cells[0][0]), int.Parse(cells[0][1])), new Vector2i(int.Parse(cells[1][0]), int.Parse(cells[1][1])));
                var lifted = grids[w[1]].GetInventory().GetItemAt(from.x, from.y);
                if (lifted == null) { System.Console.WriteLine($"error: nothing at {from.x},{from.y}"); break; }
                dragGui.OnSelectedItem(grids[w[1]], lifted, from, InventoryGrid.Modifier.Select);
                dragGui.OnSelectedItem(grids[w[3]], grids[w[3]].GetInventory().GetItemAt(to.x, to.y), to, InventoryGrid.Modifier.Select);
                System.Console.WriteLine($"drag {lifted.m_shared.m_name} to {w[3]} ({to.x}, {to.y})");
                break;
            case "stackall":
                if (InventoryGui.instance.m_currentContainer == null) { System.Console.WriteLine("error: stackall needs an open chest"); break; }
                InventoryGui.instance.OnStackAll();
                Frame();
                System.Console.WriteLine($"stacked: {InventoryGui.instance.m_currentContainer?.m_name} holds {InventoryGui.instance.m_currentContainer?.GetInventory().GetAllItems().Sum(i => i.m_stack)} items");
                break;
            case "open":
                var toOpen = Chest(w[1]);
                Player.m_localPlayer.m_hovering = toOpen.gameObject;
                toOpen.Interact(Player.m_localPlayer, false, false);
                // The owner may be another peer: its answer comes back a few frames later.
                for (int i = 0; i < 5 && InventoryGui.instance.m_currentContainer != toOpen; i++) Frame();
                // The chest panel built on the first frame lays the chest grid out on the next two.
                Frame();
                Frame();
                System.Console.WriteLine(InventoryGui.instance.m_currentContainer == toOpen ? "open: " + toOpen.m_name : "not open: " + toOpen.m_name);
                break;
            case "tab":
                // The inventory key: the screen opens on the player's bag alone.
                InventoryGui.instance.Show(null);
                Frame();
                System.Console.WriteLine(InventoryGui.IsVisible() ? "inventory shown" : "inventory not shown");
                Screen();
                break;
            case "stack":
                // The player looks at chest N and holds Use: the game asks to stack the carried piles into it.
                var toStack = Chest(w[1]);
                Player.m_localPlayer.m_hovering = toStack.gameObject;
                toStack.Interact(Player.m_localPlayer, true, false);
                Frame();
                System.Console.WriteLine($"asked to stack into {toStack.m_name}: it holds {toStack.GetInventory().GetAllItems().Sum(i => i.m_stack)} items");
                break;
            case "close":
                var closing = InventoryGui.instance.m_currentContainer;
                InventoryGui.instance.Hide();
                System.Console.WriteLine("closed" + (closing != null ? " " + closing.m_name : ""));
                break;
            case "window":
                // The open chest's window as shown: its texts and controls outside the grid, in order, then its icons by hover name.
                var window = InventoryGui.instance;
                if (window.m_currentContainer == null) { System.Console.WriteLine("error: window needs an open chest"); break; }
                System.Console.WriteLine("window: " + string.Join(" | ", window.m_container.GetComponentsInChildren<TMPro.TMP_Text>()
                    .Where(t => t.enabled && !string.IsNullOrEmpty(t.text) && !t.transform.IsChildOf(window.m_containerGrid.transform)).Select(t => t.text)));
                System.Console.WriteLine("icons: " + string.Join(" | ", window.m_container.GetComponentsInChildren<CyriBex.UI.KitButton>().Where(b => !string.IsNullOrEmpty(b.HoverName)).Select(b => b.HoverName)));
                // The chest's stacks as the grid shows them: dimmed (faded out) or marked (ringed) by a search.
                System.Console.WriteLine("cells: " + string.Join(" | ", window.m_containerGrid.m_elements.Where(e => e.gameObject.activeSelf && e.m_used).Select(e => $"{e.m_pos} {window.m_currentContainer.GetInventory().GetItemAt(e.m_pos.x, e.m_pos.y)?.m_shared.m_name} {e.m_amount.text}"
                    + (e.GetComponent<CanvasGroup>() is CanvasGroup g && g.alpha < 1f ? " dimmed" : "") + (e.GetComponentsInChildren<Transform>().Any(t => t.name == "CyriBex.SearchHit") ? " marked" : ""))));
                break;
            case "chestinv":
                var shown = Chest(w[1]).GetInventory();
                foreach (var i in shown.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                    System.Console.WriteLine($"{i.m_gridPos} {i.m_shared.m_name} x{i.m_stack}/{i.m_shared.m_maxStackSize}");
                System.Console.WriteLine($"{shown.GetAllItems().Count} stacks");
                break;
            case "putitem":
                var into = Chest(w[1]);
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
                var near = Chest(w[1]);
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
                // A click on a button or switch of the shown screens, found by its label (an icon by the name it shows on hover).
                var label = string.Join(" ", w.Skip(1));
                var target = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Selectable>()
                    .FirstOrDefault(s => s is UnityEngine.EventSystems.ISubmitHandler && s.gameObject.activeInHierarchy && s.interactable
                        && (s.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text == label) || s is CyriBex.UI.KitButton icon && icon.HoverName == label));
                if (target == null) { System.Console.WriteLine("error: nothing shown labelled " + label); break; }
                var page = InventoryGui.instance.m_openedPage;
                ((UnityEngine.EventSystems.ISubmitHandler)target).OnSubmit(null);
                Frame();
                System.Console.WriteLine("clicked " + label + (InventoryGui.instance.m_openedPage != page ? ": the " + InventoryGui.instance.m_openedPage + " page opens" : ""));
                break;
            case "choose":
                // A pick from a shown dropdown, found by its caption, of the option showing OPTION.
                var dropdown = UnityEngine.Object.FindObjectsOfType<CyriBex.UI.KitDropdown>().FirstOrDefault(d => d.gameObject.activeInHierarchy && d.interactable && d.Caption == w.ElementAtOrDefault(1));
                var option = dropdown == null ? -1 : dropdown.Options.ToList().IndexOf(string.Join(" ", w.Skip(2)));
                if (option < 0) { System.Console.WriteLine("error: choose LABEL OPTION needs a shown dropdown with that caption and option"); break; }
                dropdown.Choose(option);
                Frame();
                System.Console.WriteLine($"chose {dropdown.Options[option]}");
                break;
            case "grid":
                // The bag grid as shown: each cell shown with its item and count text (and any marks drawn on it), then how many cells are hidden.
                var shownGrid = InventoryGui.instance.m_playerGrid;
                var shownBag = Player.m_localPlayer.GetInventory();
                foreach (var shownCell in shownGrid.m_elements.Where(e => e.gameObject.activeSelf && e.m_used))
                {
                    var at = ((RectTransform)shownCell.transform).anchoredPosition;
                    var marks = shownCell.GetComponentsInChildren<Transform>().Where(t => t != shownCell.transform && t.gameObject.activeSelf && t.name != "icon" && t.name != "amount" && t.GetComponent<UITooltip>() == null).Select(t => t.name);
                    System.Console.WriteLine($"{shownCell.m_pos} {shownBag.GetItemAt(shownCell.m_pos.x, shownCell.m_pos.y)?.m_shared.m_name} {shownCell.m_amount.text} shown at {at}" + (marks.Any() ? " marks " + string.Join(",", marks) : ""));
                }
                System.Console.WriteLine(shownGrid.m_elements.Count(e => !e.gameObject.activeSelf) + " cells hidden");
                // The rows whose cells lie wholly inside the grid's scrolled view.
                var view = shownGrid.GetComponentInChildren<UnityEngine.UI.ScrollRect>()?.viewport;
                if (view == null) break;
                var (viewCorners, cellCorners) = (new Vector3[4], new Vector3[4]);
                view.GetWorldCorners(viewCorners);
                var rowsShown = shownGrid.m_elements.Where(e => e.gameObject.activeInHierarchy).Where(e =>
                {
                    ((RectTransform)e.transform).GetWorldCorners(cellCorners);
                    return cellCorners[0].y >= viewCorners[0].y - 0.01f && cellCorners[1].y <= viewCorners[1].y + 0.01f;
                }).Select(e => e.m_pos.y).Distinct().ToList();
                System.Console.WriteLine(rowsShown.Count == 0 ? "no row in view" : $"rows {rowsShown.Min()} to {rowsShown.Max()} in view");
                break;
            case "bar":
                // The HUD's action bar: each key's item, faded where it stands in for gear kept in another cell, and whether it is worn.
                foreach (var (key, index) in Hud.instance.GetComponent<HotkeyBar>().m_elements.Select((e, i) => (e, i)).Where(p => p.Item1.m_item != null && p.Item2 < 8))
                    System.Console.WriteLine($"{index + 1} {key.m_item.m_shared.m_name}" + (key.m_icon.color.a < 1f ? " faded" : "") + (key.m_equiped.activeSelf ? " worn" : ""));
                break;
            case "hotbar":
                // A hotbar key (1 to 8): the game uses the item of that action-bar column.
                if (w.Length != 2 || !int.TryParse(w[1], out int barKey) || barKey < 1 || barKey > 8) { System.Console.WriteLine("error: hotbar N (1 to 8)"); break; }
                Player.m_localPlayer.UseHotbarItem(barKey);
                Frame();
                System.Console.WriteLine("pressed hotbar " + barKey);
                break;
            case "type":
                // Typing into a shown text field, found by the hint it shows while empty, and pressing Enter;
                // a search box filters as it is typed into.
                var search = UnityEngine.Object.FindObjectsOfType<CyriBex.UI.KitSearch>().FirstOrDefault(s => s.gameObject.activeInHierarchy && w.Length > 2
                    && s.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.name == "Placeholder" && t.text == w[1]));
                if (search != null) { search.Query = string.Join(" ", w.Skip(2)); Frame(); System.Console.WriteLine(w[1] + ": " + search.Query); break; }
                var field = UnityEngine.Object.FindObjectsOfType<CyriBex.UI.KitTextField>().FirstOrDefault(f => f.gameObject.activeInHierarchy && w.Length > 2 && f.Placeholder == w[1]);
                if (field == null) { System.Console.WriteLine("error: type FIELD TEXT needs a shown text field or search box with that hint"); break; }
                field.Type(string.Join(" ", w.Skip(2)));
                field.OnSubmit(null);
                Frame();
                System.Console.WriteLine(w[1] + ": " + field.Value);
                break;
            case "pickup":
                // An item lying at the player's feet, picked up as the game's Use on it does.
                var lying = Copy(w.ElementAtOrDefault(1) ?? "", w.Length > 2 && int.TryParse(w[2], out int pickCount) ? pickCount : 1);
                if (lying == null) { System.Console.WriteLine("error: no item " + w.ElementAtOrDefault(1)); break; }
                var lyingDrop = ItemDrop.DropItem(lying, lying.m_stack, Player.m_localPlayer.transform.position, Quaternion.identity);
                System.Console.WriteLine(Player.m_localPlayer.Pickup(lyingDrop.gameObject) ? $"picked up {lying.m_stack} {lying.m_shared.m_name}" : "cannot pick up " + lying.m_shared.m_name);
                break;
            case "use":
                // A right-click on a bag cell: the game eats, drinks, puts on or takes off the item there.
                var useGrid = InventoryGui.instance.m_playerGrid;
                var useCell = w.ElementAtOrDefault(1)?.Split(',');
                if (useCell == null || useCell.Length != 2 || !int.TryParse(useCell[0], out int ux) || !int.TryParse(useCell[1], out int uy) || useGrid.GetInventory()?.GetItemAt(ux, uy) == null)
                { System.Console.WriteLine("error: use X,Y needs an item at a bag cell (tab shows the bag)"); break; }
                var usedItem = useGrid.GetInventory().GetItemAt(ux, uy);
                InventoryGui.instance.OnRightClickItem(useGrid, usedItem, new Vector2i(ux, uy));
                System.Console.WriteLine($"used {usedItem.m_shared.m_name}: " + (usedItem.m_equipped ? "worn" : useGrid.GetInventory().ContainsItem(usedItem) ? usedItem.m_stack + " left" : "none left"));
                break;
            case "worn":
                // What the player wears and runs: hands, gear, foods, effects and the carry limit.
                var me = Player.m_localPlayer;
                foreach (var wornItem in me.GetInventory().GetAllItems().Where(i => i.m_equipped).OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                    System.Console.WriteLine($"worn {wornItem.m_shared.m_name} at {wornItem.m_gridPos}" + (me.m_rightItem == wornItem ? " (right hand)" : me.m_leftItem == wornItem ? " (left hand)" : ""));
                if (me.m_hiddenRightItem != null || me.m_hiddenLeftItem != null) System.Console.WriteLine($"put away: {me.m_hiddenRightItem?.m_shared.m_name} {me.m_hiddenLeftItem?.m_shared.m_name}".TrimEnd());
                System.Console.WriteLine("foods: " + string.Join(", ", me.GetFoods().Select(f => f.m_item.m_shared.m_name)));
                System.Console.WriteLine("effects: " + string.Join(", ", me.GetSEMan().GetStatusEffects().Select(e => e.name)));
                System.Console.WriteLine($"equipment weight {me.GetEquipmentWeight():0.##}, carry limit {me.GetMaxCarryWeight():0.##}, bag {me.GetInventory().GetWidth()}x{me.GetInventory().GetHeight()}");
                break;
            case "station":
                // The player walks up to a workbench (on) or away from it (off).
                if (w.Length != 2 || w[1] != "on" && w[1] != "off") { System.Console.WriteLine("error: station on|off"); break; }
                Player.m_localPlayer.SetCraftingStation(w[1] == "on" ? new GameObject("piece_workbench").AddComponent<CraftingStation>() : null);
                Frame();
                System.Console.WriteLine(w[1] == "on" ? "at the workbench" : "left the workbench");
                break;
            case "relog":
                // The player logs out (the character is saved) and comes back: the saved character is loaded again.
                Game.instance.SavePlayerProfile(true);
                Player.m_localPlayer.UnequipAllItems();
                Game.instance.m_playerProfile.Load();
                Game.instance.m_playerProfile.LoadPlayerData(Player.m_localPlayer);
                Frame();
                System.Console.WriteLine("logged in again");
                break;
            case "leave":
                // A joined player quits: their game shuts down and stops; the server sees the peer gone.
                if (Me == "") { System.Console.WriteLine("error: the server stays; a joined player leaves (as NAME leave)"); break; }
                // As the game logs out: the character is saved first.
                Game.instance.SavePlayerProfile(true);
                Characters[Me] = Game.instance.m_playerProfile.m_savedData;
                ZNet.instance.Shutdown();
                UnityEngine.Object.Destroy(ZNet.instance.gameObject);
                Peers.Remove(Me);
                Frame();
                System.Console.WriteLine(Me + " left");
                break;
            case "break":
                // The chest breaks, as a piece does when its holder's copy is worn down: it spills its items.
                var broken = Chest(w[1]);
                if (!broken.m_nview.IsOwner()) { System.Console.WriteLine("error: " + broken.m_name + " is held by another peer; break it there"); break; }
                broken.GetComponent<WearNTear>().Destroy();
                Frame();
                System.Console.WriteLine("broke " + w[1]);
                break;
            case "busy":
            case "free":
                // Another player opens chest N (it is in use) or closes it again.
                var used = Chest(w[1]);
                used.SetInUse(w[0] == "busy");
                System.Console.WriteLine(used.m_name + (used.IsInUse() ? " in use by another player" : " free"));
                break;
            case "walk":
                // The player walks to (X, 0, Z).
                Player.m_localPlayer.transform.position = new Vector3(float.Parse(w[1]), 0f, float.Parse(w[2]));
                Frame();
                System.Console.WriteLine($"at {w[1]} 0 {w[2]}");
                break;
            case "throw":
                // A bag stack picked up and let go outside the grid, as the inventory screen drops it.
                var throwCell = w.ElementAtOrDefault(1)?.Split(',');
                if (throwCell == null || throwCell.Length != 2 || !int.TryParse(throwCell[0], out int tx) || !int.TryParse(throwCell[1], out int ty))
                { System.Console.WriteLine("error: throw X,Y (a bag cell)"); break; }
                var throwGui = InventoryGui.instance;
                if (!InventoryGui.IsVisible()) { System.Console.WriteLine("error: throw needs the inventory shown (tab)"); break; }
                var thrown = throwGui.m_playerGrid.GetInventory().GetItemAt(tx, ty);
                if (thrown == null) { System.Console.WriteLine($"error: nothing at {tx},{ty}"); break; }
                throwGui.OnSelectedItem(throwGui.m_playerGrid, thrown, new Vector2i(tx, ty), InventoryGrid.Modifier.Select);
                if (throwGui.m_dragItem != null) throwGui.OnDropOutside();
                System.Console.WriteLine(Player.m_localPlayer.GetInventory().ContainsItem(thrown) ? $"kept {thrown.m_shared.m_name} x{thrown.m_stack}" : $"dropped {thrown.m_shared.m_name} x{thrown.m_stack}");
                break;
            case "hold":
                // A key binding held down (or let go with off) while the next commands run.
                if (w.Length < 2) { System.Console.WriteLine("error: hold BINDING [off]"); break; }
                CyriBex.Core.Keys.Hold(w[1], w.Length < 3 || w[2] != "off");
                System.Console.WriteLine((w.Length < 3 || w[2] != "off" ? "holding " : "let go of ") + w[1]);
                break;
            case "portal":
                // The player steps into a portal: it asks the carried inventory whether it may go through.
                System.Console.WriteLine(Player.m_localPlayer.GetInventory().IsTeleportable() ? "the portal takes you" : "the portal refuses: " + string.Join(", ", Player.m_localPlayer.GetInventory().GetAllItems().Where(i => !i.m_shared.m_teleportable).Select(i => i.m_shared.m_name)));
                break;
            case "die":
                // The player dies: the game's death leaves a grave with what is not kept.
                Player.m_localPlayer.OnDeath();
                Frame();
                var tomb = Player.m_localPlayer.m_tombstone;
                System.Console.WriteLine("died; grave: " + (tomb == null ? "none" : string.Join(", ", tomb.GetComponent<Container>().GetInventory().GetAllItems().Select(i => $"{i.m_shared.m_name} x{i.m_stack}")))
                    + "; kept: " + string.Join(", ", Player.m_localPlayer.GetInventory().GetAllItems().Select(i => $"{i.m_shared.m_name} x{i.m_stack}")));
                break;
            case "respawn":
                Player.m_localPlayer.m_health = Player.m_localPlayer.GetMaxHealth();
                Player.m_localPlayer.m_tombstone = null;
                System.Console.WriteLine("respawned");
                break;
            case "grave":
                // The player opens the nearest grave (or OWNER's) and takes all from its window.
                var grave = UnityEngine.Object.FindObjectsOfType<TombStone>().Where(t => w.Length < 3 || t.GetOwnerName() == w[2]).OrderBy(t => Vector3.Distance(t.transform.position, Player.m_localPlayer.transform.position)).FirstOrDefault();
                if (w.Length < 2 || w.Length > 3 || w[1] != "take" || grave == null) { System.Console.WriteLine("error: grave take [OWNER] (with a grave in the world)"); break; }
                var graveChest = grave.GetComponent<Container>();
                graveChest.Interact(Player.m_localPlayer, false, false);
                for (int i = 0; i < 5 && InventoryGui.instance.m_currentContainer != graveChest; i++) Frame();
                if (InventoryGui.instance.m_currentContainer != graveChest) { System.Console.WriteLine("the grave does not open"); break; }
                InventoryGui.instance.OnTakeAll();
                for (int i = 0; i < 5; i++) Frame();
                System.Console.WriteLine($"took from {grave.GetOwnerName()}'s grave; it holds {graveChest.GetInventory().GetAllItems().Sum(i => i.m_stack)} items");
                break;
            case "lift":
                // A click on a bag cell of the shown inventory: the stack hangs on the cursor for the next click.
                var liftCell = w.ElementAtOrDefault(1)?.Split(',');
                if (!InventoryGui.IsVisible() || liftCell == null || liftCell.Length != 2 || !int.TryParse(liftCell[0], out int lx) || !int.TryParse(liftCell[1], out int ly))
                { System.Console.WriteLine("error: lift X,Y (a bag cell, with the inventory shown)"); break; }
                var liftGui = InventoryGui.instance;
                var liftItem = liftGui.m_playerGrid.GetInventory().GetItemAt(lx, ly);
                if (liftItem == null) { System.Console.WriteLine($"error: nothing at {lx},{ly}"); break; }
                liftGui.OnSelectedItem(liftGui.m_playerGrid, liftItem, new Vector2i(lx, ly), InventoryGrid.Modifier.Select);
                System.Console.WriteLine(liftGui.m_dragItem != null ? $"holding {liftGui.m_dragItem.m_shared.m_name} x{liftGui.m_dragAmount}" : "nothing lifted");
                break;
            case "slot":
                // A click on a slot of the character panel, found by its caption (the key ring: slot KEY RING).
                var caption = string.Join(" ", w.Skip(1));
                var pressed = UnityEngine.Object.FindObjectsOfType<CyriBex.UI.KitSlot>()
                    .Where(s => s.gameObject.activeInHierarchy && s.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text == caption))
                    .Select(s => s.GetComponent<UnityEngine.EventSystems.ISubmitHandler>()).FirstOrDefault(h => h != null);
                if (pressed == null) { System.Console.WriteLine("error: no slot shown captioned " + caption + " (tab shows the panel)"); break; }
                pressed.OnSubmit(null);
                Frame();
                // The panels now shown, each with the item icons of its cells.
                foreach (var panel in UnityEngine.Object.FindObjectsOfType<CyriBex.UI.KitPanel>().Where(p => p.gameObject.activeInHierarchy && p.Title != null && p.Title.text == caption))
                    System.Console.WriteLine(caption + " panel: " + string.Join(", ", panel.Content.GetComponentsInChildren<CyriBex.UI.KitSlot>(true).Select(c => (c.Icon != null ? c.Icon.name : "empty") + (c.Number != "" ? " x" + c.Number : ""))));
                System.Console.WriteLine("clicked slot " + caption);
                break;
            case "door":
                // A door locked by the crypt key, placed by this game two metres ahead; opened by using it.
                if (w.Length > 1 && w[1] == "use")
                {
                    var doorNear = UnityEngine.Object.FindObjectsOfType<Door>().OrderBy(d => Vector3.Distance(d.transform.position, Player.m_localPlayer.transform.position)).FirstOrDefault();
                    if (doorNear == null) { System.Console.WriteLine("error: no door (door place)"); break; }
                    Player.m_localPlayer.m_hovering = doorNear.gameObject;
                    bool opened = doorNear.Interact(Player.m_localPlayer, false, false);
                    for (int i = 0; i < 5; i++) Frame();
                    System.Console.WriteLine((opened ? "used the door: " : "the door does not open: ") + (doorNear.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0 ? "shut" : "open"));
                    break;
                }
                if (w.Length != 2 || w[1] != "place") { System.Console.WriteLine("error: door place | door use"); break; }
                var doorGo = new GameObject("door");
                doorGo.transform.position = Player.m_localPlayer.transform.position + new Vector3(0f, 0f, 2f);
                doorGo.AddComponent<ZNetView>();
                doorGo.AddComponent<Door>().m_keyItem = ObjectDB.instance.GetItemPrefab("CryptKey").GetComponent<ItemDrop>();
                System.Console.WriteLine("a door locked by CryptKey 2 m ahead");
                break;
            case "debug":
                CyriBex.Core.MwLog.ShowDebug = w.Length < 2 || w[1] != "off";
                System.Console.WriteLine("debug log " + (CyriBex.Core.MwLog.ShowDebug ? "on" : "off"));
                break;
            case "key":
                System.Console.WriteLine(CyriBex.Core.Keys.Press(string.Join(" ", w.Skip(1))) ? "pressed " + string.Join(" ", w.Skip(1)) : "nothing acts on " + string.Join(" ", w.Skip(1)) + (InventoryGui.IsVisible() ? "" : " here (keys of the inventory screen act once it is shown: tab)"));
                Frame();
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

// A joined player's game: this program's own assemblies (game, plug-ins) load anew from its
// folder, each under a module id of its own; the framework's and Harmony (one patcher per
// process) are shared. Harmony finds the
// types a patch names by assembly name and keeps what it found: Enter forgets that and makes the
// names found in this game's context while it runs.
class PeerContext : AssemblyLoadContext
{
    public PeerContext(string name) : base(name) { }

    public static IDisposable Enter(AssemblyLoadContext context)
    {
        var helper = typeof(HarmonyLib.Harmony).Assembly.GetType("MonoMod.Utils.ReflectionHelper");
        foreach (var cache in new[] { "AssemblyCache", "AssembliesCache", "ResolveReflectionCache" })
            (helper?.GetField(cache, BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as System.Collections.IDictionary)?.Clear();
        return context.EnterContextualReflection();
    }

    protected override Assembly Load(AssemblyName name)
    {
        var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
        if (!File.Exists(path) || name.Name == "0Harmony") return null;
        // Harmony knows a patch method by its module's id and token: this game's copy gets an id of its own.
        var bytes = File.ReadAllBytes(path);
        using (var pe = new System.Reflection.PortableExecutable.PEReader(new MemoryStream(bytes)))
        {
            var metadata = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
            var mvid = metadata.GetGuid(metadata.GetModuleDefinition().Mvid).ToByteArray();
            var fresh = Guid.NewGuid().ToByteArray();
            for (int at; (at = bytes.AsSpan().IndexOf(mvid)) >= 0;) fresh.CopyTo(bytes, at);
        }
        return LoadFromStream(new MemoryStream(bytes));
    }
}

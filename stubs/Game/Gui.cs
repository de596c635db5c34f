// Stands in for the game's inventory screen: InventoryGui (shown or hidden, the open chest, the
// item being dragged) and InventoryGrid (one inventory laid out as cells; a click picks up or
// drops the dragged item), crafting with Recipe at a CraftingStation, the hotbar HotkeyBar, the
// trader StoreGui, and the small UI helpers UITooltip, UIInputHandler, UIGroupHandler and
// ScrollRectEnsureVisible, and the merchant Trader. No drawing: the state is held plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// What an item costs to make and where.
public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    // With this set, any one of the resources is enough.
    public bool m_requireOnlyOneIngredient;
    public List<(ItemDrop item, int amount)> m_resources = new List<(ItemDrop, int)>();

    // How many items a craft makes; need is the resources it takes, and with only one ingredient
    // required, the first one the local player holds enough of comes back as singleReqItem.
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        singleReqItem = null;
        need = m_resources.Sum(r => r.amount) * craftMultiplier;
        if (m_requireOnlyOneIngredient && Player.m_localPlayer != null)
            singleReqItem = Player.m_localPlayer.GetFirstRequiredItem(Player.m_localPlayer.GetInventory(), this, quality, out need, out _, craftMultiplier);
        return m_amount * craftMultiplier;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Skills.SkillType m_craftingSkill;
}

public class UITooltip : MonoBehaviour
{
    public static UITooltip m_current;
    public string m_text = "", m_topic = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;
    public GameObject m_tooltipPrefab;
    public Selectable m_selectable;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic; m_text = text; m_anchor = anchor; m_fixedPosition = fixedPosition;
    }

    public void OnHoverStart(GameObject go) => m_current = this;
}

public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftClick, m_onRightClick;
}

// A group of selectable UI that the gamepad moves between; one is active at a time.
public class UIGroupHandler : MonoBehaviour
{
    public bool IsActive { get; set; }
}

public class ScrollRectEnsureVisible : MonoBehaviour
{
    public RectTransform m_target;
    public void CenterOnItem(RectTransform target) => m_target = target;
}

// The bar of the first inventory row's items under the screen.
public class HotkeyBar : MonoBehaviour
{
    // One slot: its item, icon, and the marks for worn and waiting to be put on.
    public class ElementData { public ItemDrop.ItemData m_item; public GameObject m_go, m_equiped, m_queued; public Image m_icon; }
    public List<ElementData> m_elements = new List<ElementData>();
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    void Update() { if (Player.m_localPlayer != null) UpdateIcons(Player.m_localPlayer); }

    public void UpdateIcons(Player player)
    {
        m_items.Clear();
        player.GetInventory().GetBoundItems(m_items);
        while (m_elements.Count < player.GetInventory().GetWidth())
        {
            var go = new GameObject("hotkey");
            var e = new ElementData { m_go = go, m_equiped = new GameObject("equiped"), m_queued = new GameObject("queued"), m_icon = new GameObject("icon", typeof(Image)).GetComponent<Image>() };
            e.m_equiped.transform.SetParent(go.transform); e.m_queued.transform.SetParent(go.transform); e.m_icon.transform.SetParent(go.transform);
            m_elements.Add(e);
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            var e = m_elements[i];
            e.m_item = m_items.Find(it => it.m_gridPos.x == i);
            e.m_icon.enabled = e.m_item != null;
            e.m_equiped.SetActive(e.m_item != null && e.m_item.m_equipped);
            e.m_queued.SetActive(e.m_item != null && player.IsEquipActionQueued(e.m_item));
        }
    }
}

// A trader: selling gives coins for the chosen item.
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public ItemDrop.ItemData m_selectedItem;
    public ItemDrop m_coinPrefab;
    public int m_price = 1;
    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool m_visible;
    public ItemDrop.ItemData GetSellableItem() => m_selectedItem;

    public void SellItem()
    {
        var player = Player.m_localPlayer;
        var item = GetSellableItem();
        if (item == null || player == null || !player.GetInventory().ContainsItem(item)) return;
        player.GetInventory().RemoveItem(item);
        if (m_coinPrefab != null) { var coins = m_coinPrefab.m_itemData.Clone(); coins.m_stack = m_price; player.GetInventory().AddItem(coins); }
        m_selectedItem = null;
    }
}

// One cell of a grid: its icon, stack count text and tooltip.
// A merchant and the offers he makes; an offer with an increment key raises that named limit.
public class Trader : MonoBehaviour
{
    public class TradeItem { public string m_name = "", m_buyKey = "", m_incrementKey = ""; public int m_incrementAmount; }
    public List<TradeItem> m_items = new List<TradeItem>();
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public bool m_used, m_equiped, m_noteleport;
    public Image m_icon;
    public TMP_Text m_amount;
    public UITooltip m_tooltip;
    public Vector2i Position => m_pos;
    public RectTransform GetElementRectTransform() => transform as RectTransform;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public int m_width = 4;
    public RectTransform m_gridRoot, m_tooltipAnchor;
    public Scrollbar m_scrollbar;
    public ScrollRectEnsureVisible m_ensureVisible;
    public UIGroupHandler m_uiGroup;
    public Vector2i m_selected;
    public bool m_hasTouchSelected, m_showDropFocus;
    public int GridWidth => m_inventory != null ? m_inventory.GetWidth() : m_width;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;

    public Inventory GetInventory() => m_inventory;

    // The cell of the element that go is (or is in); (-1, -1) for none.
    public Vector2i GetButtonPos(GameObject go)
    {
        var element = go != null ? go.GetComponentInParent<InventoryElement>() : null;
        return element != null && m_elements.Contains(element) ? element.m_pos : new Vector2i(-1, -1);
    }

    public Vector2i GetElementPos(InventoryElement element) => element != null ? element.m_pos : new Vector2i(-1, -1);

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
        => tooltip.Set(item.m_shared.m_name, ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel), m_tooltipAnchor);

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    // The root grows to the rows; one element per cell, marked used where an item lies, framed
    // where it is equipped and where it may not pass a portal, with its count (or quality) text.
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        // A new width (or m_width reset to -1) lays the cells out again, row by row from the root's top left.
        bool layout = m_width != w || m_elements.Count != w * h;
        m_width = w;
        m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h * m_elementSpace);
        while (m_elements.Count < w * h) m_elements.Add(NewElement());
        if (m_elements.Count > w * h) m_elements.RemoveRange(w * h, m_elements.Count - w * h);
        bool teleportAll = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
        for (int i = 0; i < m_elements.Count; i++)
        {
            var item = m_inventory.GetItemAt(i % w, i / w);
            var element = m_elements[i];
            element.m_pos = new Vector2i(i % w, i / w);
            if (layout) ((RectTransform)element.transform).anchoredPosition = new Vector2(i % w * m_elementSpace, -(i / w) * m_elementSpace);
            element.m_used = item != null;
            element.m_equiped = item != null && item.m_equipped;
            element.m_noteleport = item != null && !item.m_shared.m_teleportable && !teleportAll;
            element.m_icon.enabled = item != null;
            if (item == null) element.m_amount.text = "";
            else if (item.m_shared.m_maxStackSize > 1) element.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            else element.m_amount.text = item.m_quality > 1 ? "q" + item.m_quality : "";
        }
    }

    // A cell under the grid root with its icon, count text and tooltip.
    InventoryElement NewElement()
    {
        var go = new GameObject("element", typeof(RectTransform));
        go.transform.SetParent(m_gridRoot != null ? m_gridRoot : transform, false);
        var cell = (RectTransform)go.transform;
        (cell.anchorMin, cell.anchorMax, cell.pivot) = (Vector2.up, Vector2.up, Vector2.up);
        var element = go.AddComponent<InventoryElement>();
        element.m_icon = new GameObject("icon", typeof(Image)).GetComponent<Image>();
        element.m_icon.transform.SetParent(go.transform, false);
        element.m_amount = new GameObject("amount", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        element.m_amount.transform.SetParent(go.transform, false);
        element.m_tooltip = go.AddComponent<UITooltip>();
        return element;
    }

    public void ResetView() { m_selected = new Vector2i(0, 0); }

    public InventoryElement GetElement(int x, int y, int width) => x >= 0 && y >= 0 && x < width && y * width + x < m_elements.Count ? m_elements[y * width + x] : null;
    public InventoryElement GetGamepadSelectedElement() => m_uiGroup != null && !m_uiGroup.IsActive ? null : GetElement(m_selected.x, m_selected.y, m_inventory.GetWidth());
    public ItemDrop.ItemData GetGamepadSelectedItem() => m_uiGroup != null && !m_uiGroup.IsActive ? null : m_inventory.GetItemAt(m_selected.x, m_selected.y);
    public InventoryElement m_hovered;
    public InventoryElement GetHoveredElement() => m_hovered;

    // The gamepad moves the selection one cell within the grid; Use picks the cell.
    public void UpdateGamepad()
    {
        if (m_uiGroup != null && !m_uiGroup.IsActive || m_inventory == null) return;
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (ZInput.GetButtonDown("JoyDPadRight")) m_selected.x = Math.Min(w - 1, m_selected.x + 1);
        if (ZInput.GetButtonDown("JoyDPadLeft")) m_selected.x = Math.Max(0, m_selected.x - 1);
        if (ZInput.GetButtonDown("JoyDPadDown")) m_selected.y = Math.Min(h - 1, m_selected.y + 1);
        if (ZInput.GetButtonDown("JoyDPadUp")) m_selected.y = Math.Max(0, m_selected.y - 1);
        if (ZInput.GetButtonDown("JoyButtonA")) m_onSelected?.Invoke(this, GetGamepadSelectedItem(), m_selected, Modifier.Select);
    }

    public void OnLeftClick(UIInputHandler clickHandler)
    {
        var element = clickHandler.GetComponent<InventoryElement>();
        if (element == null) return;
        var mod = ZInput.GetKey(KeyCode.LeftShift) ? Modifier.Split : ZInput.GetKey(KeyCode.LeftControl) ? Modifier.Move : Modifier.Select;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos, mod);
    }

    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
        => m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public Container m_currentContainer;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public GameObject m_dragGo;
    public Animator m_animator;
    public TMP_Text m_armor, m_weight, m_containerName, m_containerWeight;
    public RectTransform m_player, m_container;
    public InventoryGrid ContainerGrid => m_containerGrid;
    public string m_openedPage;
    public Button m_craftButton, m_takeAllButton, m_stackAllButton, m_dropButton;
    public RectTransform m_crafting;
    public Transform m_infoPanel;
    public EffectList m_moveItemEffects = new EffectList();
    public float m_autoCloseDistance = 4f;
    public bool m_showDropFocus, m_multiCrafting;
    public int m_multiCraftAmount = 1, m_craftBonusAmount;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem, m_splitItem;
    public UIGroupHandler m_activeGroup;

    public struct RecipeDataPair
    {
        public Recipe Recipe { get; set; }
        public ItemDrop.ItemData ItemData { get; set; }
    }
    public RecipeDataPair m_selectedRecipe;

    public void SetActiveGroup(UIGroupHandler group, bool playSound)
    {
        if (m_activeGroup != null) m_activeGroup.IsActive = false;
        m_activeGroup = group;
        if (group != null) group.IsActive = true;
    }

    // The window's stack-all button: the carried piles go to matching stacks in the chest.
    public void OnStackAll()
    {
        if (m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.StackAll();
    }

    // The window's take-all: the open container's items move into the player's bag, as far as they fit.
    public void OnTakeAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        SetupDragItem(null, null, 1);
        Player.m_localPlayer.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    // Right-clicking an item uses it (eat, equip).
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    public void HideSplitDialog() => m_splitItem = null;

    // The dragged item let go outside the grids is dropped into the world.
    public void OnDropOutside()
    {
        if (m_dragItem != null && Player.m_localPlayer != null && m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem))
            Player.m_localPlayer.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }

    // The header buttons open the other pages of the inventory screen.
    public void OnOpenTexts() => m_openedPage = "texts";
    public void OnOpenSkills() => m_openedPage = "skills";
    public void OnOpenTrophies() => m_openedPage = "trophies";
    public void OnOpenAchievements() => m_openedPage = "achievements";

    // The chosen recipe: craftable when the player carries its resources and has room.
    public void UpdateRecipe(Player player, float dt)
    {
        m_craftRecipe = m_selectedRecipe.Recipe;
        if (m_craftButton != null) m_craftButton.interactable = m_craftRecipe != null && HaveRequirements(player, m_craftRecipe) && player.GetInventory().HaveEmptySlot();
    }

    static bool Have(Player player, (ItemDrop item, int amount) r)
        => player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == r.item.m_itemData.m_shared.m_name).Sum(i => i.m_stack) >= r.amount;

    static bool HaveRequirements(Player player, Recipe recipe)
        => recipe.m_requireOnlyOneIngredient ? recipe.m_resources.Any(r => Have(player, r)) : recipe.m_resources.All(r => Have(player, r));

    // Takes the resources and gives the made item.
    public void DoCrafting(Player player)
    {
        var recipe = m_craftRecipe;
        if (recipe == null || recipe.m_item == null || !HaveRequirements(player, recipe)) return;
        var inv = player.GetInventory();
        foreach (var (item, amount) in recipe.m_requireOnlyOneIngredient ? recipe.m_resources.Where(r => Have(player, r)).Take(1) : recipe.m_resources)
        {
            int left = amount;
            foreach (var have in inv.GetAllItems().Where(i => i.m_shared.m_name == item.m_itemData.m_shared.m_name).ToList())
            {
                int n = Math.Min(left, have.m_stack);
                have.m_stack -= n; left -= n;
                if (have.m_stack == 0) inv.RemoveItem(have);
                if (left == 0) break;
            }
        }
        var made = recipe.m_item.m_itemData.Clone();
        made.m_dropPrefab = recipe.m_item.gameObject;
        made.m_stack = recipe.m_amount + m_craftBonusAmount;
        made.m_crafterID = player.GetPlayerID(); made.m_crafterName = player.GetPlayerName();
        inv.AddItem(made);
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Awake()
    {
        instance = this;
        // The player's and the chest's panels, each holding its grid.
        RectTransform Panel(string name)
        {
            var panel = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            panel.SetParent(transform, false);
            return panel;
        }
        InventoryGrid Grid(string name, RectTransform panel)
        {
            var grid = new GameObject(name, typeof(RectTransform)).AddComponent<InventoryGrid>();
            grid.transform.SetParent(panel, false);
            // The cells hang under the grid's root, a child of the grid.
            grid.m_gridRoot = (RectTransform)new GameObject("Root", typeof(RectTransform)).transform;
            grid.m_gridRoot.SetParent(grid.transform, false);
            (grid.m_gridRoot.anchorMin, grid.m_gridRoot.anchorMax, grid.m_gridRoot.pivot) = (Vector2.up, Vector2.up, Vector2.up);
            return grid;
        }
        m_player = Panel("Player");
        m_container = Panel("Container");
        m_infoPanel = Panel("Info");
        m_playerGrid = Grid("PlayerGrid", m_player);
        m_containerGrid = Grid("ContainerGrid", m_container);
        m_playerGrid.m_onSelected = m_containerGrid.m_onSelected = OnSelectedItem;
        // The chest window's own art: its background, the chest's name and the Take all and Stack all buttons.
        T Part<T>(string name, string text, Transform parent = null) where T : Component
        {
            var part = new GameObject(name, typeof(RectTransform)).AddComponent<T>();
            part.transform.SetParent(parent ?? m_container, false);
            if (text != null) { var label = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>(); label.transform.SetParent(part.transform, false); label.text = text; }
            return part;
        }
        Part<Image>("Bkg", null);
        m_containerName = Part<TextMeshProUGUI>("Name", null);
        m_takeAllButton = Part<Button>("TakeAll", "Take all");
        m_stackAllButton = Part<Button>("StackAll", "Stack all");
        // The windows' shading and frames, the info panel's background, and the armor and weight tiles with their texts.
        foreach (var window in new[] { m_player, m_container })
            foreach (var art in new[] { "Darken", "sunken", "selected_frame" }) Part<Image>(art, null, window);
        Part<Image>("Bkg", null, m_infoPanel);
        m_armor = Part<Image>("Armor", "0", m_player).GetComponentInChildren<TMP_Text>();
        m_weight = Part<Image>("Weight", "0/300", m_player).GetComponentInChildren<TMP_Text>();
        m_containerWeight = Part<Image>("Weight", "0", m_container).GetComponentInChildren<TMP_Text>();
        // The info card's header buttons open the screen's other pages.
        foreach (var (page, open) in new (string, Action)[] { ("Texts", OnOpenTexts), ("Skills", OnOpenSkills), ("Trophies", OnOpenTrophies), ("Achievements", OnOpenAchievements) })
        {
            var button = Part<Button>(page, page, m_infoPanel);
            button.onClick = open;
            ((RectTransform)button.transform).sizeDelta = new Vector2(40f, 40f);
        }
        // The crafting panel, beside the inventory.
        m_crafting = Panel("Crafting");
        m_crafting.sizeDelta = new Vector2(570f, 600f);
        // The screen's animator carries its "visible" flag.
        m_animator = gameObject.AddComponent<Animator>();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_animator.SetBool("visible", true);
        if (container != null) { CloseContainer(); m_currentContainer = container; container.m_inUse = true; m_containerName.text = container.GetHoverName(); }
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        m_animator.SetBool("visible", false);
        SetupDragItem(null, null, 1);
        CloseContainer();
    }

    public void CloseContainer()
    {
        if (m_currentContainer == null) return;
        if (m_dragInventory == m_currentContainer.GetInventory()) SetupDragItem(null, null, 1);
        m_currentContainer.m_inUse = false;
        m_currentContainer = null;
    }

    public void Update()
    {
        if (!m_visible || Player.m_localPlayer == null) return;
        m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, m_dragItem);
        UpdateContainer(Player.m_localPlayer);
    }

    // The open chest's grid follows its inventory; a chest that is gone closes.
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer != null && !m_currentContainer) m_currentContainer = null;
        // The chest window shows only while a chest is open.
        m_container.gameObject.SetActive(m_currentContainer != null);
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, m_dragItem);
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount;
        if (item != null) m_dragGo = new GameObject("DragItem");
    }

    // With an item in hand a click puts it down at pos; otherwise it picks up what lies there,
    // or with Move sends it to the other grid's inventory.
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move && m_currentContainer != null)
        {
            var to = grid == m_playerGrid ? m_currentContainer.GetInventory() : Player.m_localPlayer.GetInventory();
            var cell = to.FindEmptySlot(true);
            if (cell.x >= 0) to.MoveItemToThis(grid.GetInventory(), item, item.m_stack, cell.x, cell.y);
        }
        else SetupDragItem(item, grid.GetInventory(), mod == InventoryGrid.Modifier.Split ? Math.Max(1, item.m_stack / 2) : item.m_stack);
    }
}

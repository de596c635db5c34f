// Stands in for the game's inventory: a width by height grid of ItemDrop.ItemData. AddItem fills
// matching stacks first, then free cells; weight is stack times unit weight.
using System;
using System.Collections.Generic;
using System.Linq;

public class Inventory
{
    readonly string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    public UnityEngine.Sprite m_bkg;

    public Inventory(string name, UnityEngine.Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public int NrOfItems() => m_inventory.Count;
    public void SetHeight(int height) { m_height = height; Changed(); }
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();

    // How many of the named item lie here (of that quality unless quality is -1).
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality) && (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel)).Sum(i => i.m_stack);

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());

    // Stacks of the same item and quality combine.
    static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;
    bool Inside(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height;

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = topFirst ? 0 : m_height - 1; topFirst ? y < m_height : y >= 0; y += topFirst ? 1 : -1)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    // Tops up stacks of the same item and quality, then puts what is left in free cells; false when
    // not all of it fits (what fits stays added, as in the game). The item itself fills the last cell.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (var s in m_inventory.Where(i => Same(i, item)))
        {
            int n = Math.Min(left, s.m_shared.m_maxStackSize - s.m_stack);
            if (n > 0) { s.m_stack += n; left -= n; }
        }
        while (left > 0)
        {
            var cell = FindEmptySlot(true);
            if (cell.x < 0) break;
            int n = Math.Min(left, item.m_shared.m_maxStackSize);
            var part = n < left ? item.Clone() : item;
            part.m_stack = n;
            part.m_gridPos = cell;
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return left == 0;
    }

    // Puts item into a given cell: onto a matching stack there, or into the cell when free.
    // The item itself goes to an empty cell at pos; onto a matching stack there, its units move.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (GetItemAt(pos.x, pos.y) != null || !Inside(pos.x, pos.y)) return AddItem(item, item.m_stack, pos.x, pos.y);
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    // A new item made from the named prefab, put at position or, when that is taken, anywhere; when
    // it does not fit it is dropped at the local player's feet if dropIfFullInv, else lost.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool cheated = false, bool pickedUp = false, bool dropIfFullInv = false)
    {
        var drop = ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<ItemDrop>();
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = drop.gameObject;
        item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName;
        item.m_cheated = cheated; item.m_pickedUp = pickedUp;
        if (position.x >= 0 && AddItem(item, item.m_stack, position.x, position.y)) return GetItemAt(position.x, position.y);
        var cell = FindEmptySlot(true);
        if (cell.x >= 0 && AddItem(item, item.m_stack, cell.x, cell.y)) return GetItemAt(cell.x, cell.y);
        if (dropIfFullInv && Player.m_localPlayer != null) ItemDrop.DropItem(item, item.m_stack, Player.m_localPlayer.transform.position, UnityEngine.Quaternion.identity);
        return null;
    }

    // amount of the prefab's item, added as AddItem(ItemData) adds.
    public bool AddItem(UnityEngine.GameObject prefab, int amount)
    {
        var drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = amount;
        return AddItem(item);
    }

    // Puts amount of item into cell (x, y); with changed false the change is not announced.
    // Moves up to amount of item's stack to cell (x, y): a new stack in an empty cell, or onto a
    // matching stack as far as it has room. The units moved leave item's own stack; true when all
    // of amount moved.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool changed = true)
    {
        amount = Math.Min(amount, item.m_stack);
        var there = GetItemAt(x, y);
        int moved;
        if (there == null)
        {
            if (!Inside(x, y)) return false;
            var part = item.Clone();
            part.m_stack = moved = Math.Min(amount, item.m_shared.m_maxStackSize); part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
        }
        else if (!Same(there, item)) return false;
        else there.m_stack += moved = Math.Max(0, Math.Min(amount, there.m_shared.m_maxStackSize - there.m_stack));
        item.m_stack -= moved;
        if (changed) Changed();
        return moved == amount;
    }

    // Room for stack of item (all of it when stack is -1): free space on matching stacks and in
    // empty cells.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (var s in m_inventory)
            if (Same(s, item)) room += Math.Max(0, s.m_shared.m_maxStackSize - s.m_stack);
        return room >= stack;
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    public float m_totalWeight;
    public void UpdateTotalWeight() => m_totalWeight = GetTotalWeight();

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    // Moves amount of item from fromInventory into cell (x, y): onto a stack of the same item,
    // into a free cell, or swapping with what lies there when the whole stack moves.
    // Moves the whole item into the first free cell.
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!HaveEmptySlot() || !fromInventory.m_inventory.Remove(item)) return;
        item.m_gridPos = FindEmptySlot(true);
        m_inventory.Add(item);
        Changed(); fromInventory.Changed();
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!Inside(x, y) || amount <= 0) return false;
        amount = Math.Min(amount, item.m_stack);
        var there = GetItemAt(x, y);
        if (there == item) return true;
        bool same = there != null && Same(there, item);
        if (there != null && !same && amount != item.m_stack) return false;
        if (there != null && !same)
        {
            fromInventory.m_inventory.Remove(item);
            m_inventory.Remove(there); there.m_gridPos = item.m_gridPos; fromInventory.m_inventory.Add(there);
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        else
        {
            // Onto a matching stack or into a free cell through the positioned AddItem, as the game does.
            int before = item.m_stack;
            AddItem(item, amount, x, y, false);
            if (item.m_stack == before) return false;
            if (item.m_stack == 0) fromInventory.m_inventory.Remove(item);
        }
        fromInventory.Changed();
        if (fromInventory != this) Changed();
        return true;
    }

    // Moves every item of fromInventory here: into its own cell when free, else anywhere it fits.
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.m_inventory.ToList())
        {
            if (AddItem(item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y)) { fromInventory.m_inventory.Remove(item); continue; }
            if (CanAddItem(item) && AddItem(item)) fromInventory.m_inventory.Remove(item);
        }
        fromInventory.Changed();
        Changed();
    }

    // A dead player's items move into this grave, each to its own cell; worn ones stay behind.
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.m_width; m_height = original.m_height;
        foreach (var item in original.m_inventory)
            if (!item.m_equipped) m_inventory.Add(item);
        original.m_inventory.RemoveAll(i => !i.m_equipped);
        original.Changed();
        Changed();
    }

    // Items lying in the hotbar row.
    public void GetBoundItems(List<ItemDrop.ItemData> bound)
    {
        bound.Clear();
        bound.AddRange(m_inventory.Where(i => i.m_gridPos.y == 0));
    }

    public List<ItemDrop.ItemData> GetHotbar() => m_inventory.Where(i => i.m_gridPos.y == 0).ToList();

    // With the world's teleport-all key set everything may go through a portal.
    public bool IsTeleportable()
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll)) return true;
        return m_inventory.All(i => i.m_shared.m_teleportable);
    }

    // The first stack of the ammo type (or of the named prefab when given).
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
        => m_inventory.Where(i => (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                && i.m_shared.m_ammoType == ammoName && (matchPrefabName == null || i.m_dropPrefab != null && i.m_dropPrefab.name == matchPrefabName))
            .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).FirstOrDefault();

    // A stack of the named item and quality that still has room.
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
        => m_inventory.Find(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == (int)worldLevel && i.m_stack < i.m_shared.m_maxStackSize);

    // Takes amount off the item's stack, and the item away when none is left.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount <= 0) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) Changed();
        return removed;
    }

    // Moves unequipped items of fromInventory onto stacks of the same item and quality here, as far
    // as they have room; returns how many items moved.
    public int StackAll(Inventory fromInventory, bool message)
    {
        int moved = 0;
        foreach (var item in fromInventory.GetAllItems().Where(i => !i.m_equipped).ToList())
            foreach (var s in m_inventory.Where(i => Same(i, item)))
            {
                int n = Math.Min(item.m_stack, s.m_shared.m_maxStackSize - s.m_stack);
                if (n <= 0) continue;
                s.m_stack += n; item.m_stack -= n; moved += n;
                if (item.m_stack == 0) { fromInventory.m_inventory.Remove(item); break; }
            }
        if (moved > 0) { fromInventory.Changed(); Changed(); }
        if (message && moved > 0) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_stackall", moved);
        return moved;
    }

    // The save format: version 110, the item count as a ushort, then per item its prefab name,
    // stack, quality, cell, equipped flag and custom data.
    public void Save(ZPackage pkg)
    {
        pkg.Write(110);
        pkg.Write((ushort)m_inventory.Count);
        foreach (var item in m_inventory) item.Save(pkg);
    }

    // Replaces the items with those saved; items whose prefab ObjectDB does not know are dropped.
    // The flagged form announces the change only when asked (a plug-in patches both forms).
    public void Load(ZPackage pkg) => Read(pkg, true);
    public void Load(ZPackage pkg, bool changed) => Read(pkg, changed);

    void Read(ZPackage pkg, bool changed)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            var (prefab, saved) = ItemDrop.ItemData.Load(pkg, (Version.Item)version);
            var drop = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            if (drop == null) continue;
            // The record holds the item's own values; the prefab gives its shared data.
            saved.m_shared = drop.m_itemData.m_shared;
            saved.m_dropPrefab = drop.gameObject;
            m_inventory.Add(saved);
        }
        if (changed) Changed(); else UpdateTotalWeight();
    }

    // Announces a change to the inventory's owner; updateWeight also recounts the total weight
    // (resized only says whether the grid changed size; nothing here depends on it).
    public void Changed(bool updateWeight = true, bool resized = false)
    {
        if (updateWeight) UpdateTotalWeight();
        m_onChanged?.Invoke();
    }
}

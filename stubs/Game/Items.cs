// Stands in for the game's items: ItemDrop with its ItemData and SharedData, the item database
// ObjectDB, and the grid cell type Vector2i. Only what the plug-in and the host call.
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static Vector2i zero => new Vector2i(0, 0);
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && v == this;
    public override int GetHashCode() => System.HashCode.Combine(x, y);
    public override string ToString() => $"({x}, {y})";
}

// A dropped item in the world: it keeps its ItemData in its ZDO (stack, quality, custom data).
public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public bool m_autoPickup = true, m_inTar;
    public float m_spawnTime;

    // A drop this peer owns may be picked up; others are asked for first.
    public bool CanPickup() => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    public void RequestOwn() { if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership(); }
    public bool IsPiece() => GetComponent<Piece>() != null;
    public bool InTar() => m_inTar;

    // A drop the player let go of waits a moment before auto pickup takes it again.
    public void OnPlayerDrop() => m_spawnTime = Time.time + 1f;

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1, m_maxQuality = 1, m_variants;
            public float m_weight = 1f, m_food, m_foodStamina, m_foodEitr, m_foodBurnTime = 1200f, m_armor, m_blockPower, m_maxDurability = 100f, m_durabilityDrain, m_movementModifier, m_eitrRegenModifier;
            public bool m_questItem, m_useDurability, m_teleportable = true;
            public string m_setName = "", m_dlc = "", m_ammoType = "";
            public StatusEffect m_equipStatusEffect, m_setStatusEffect, m_consumeStatusEffect;
            public EffectList m_equipEffect = new EffectList(), m_unequipEffect = new EffectList();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant, m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped, m_cheated, m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        // Whether other is the same kind of item (prefab and quality), whatever the stack.
        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality;

        // One item record of a saved inventory: prefab name, counts, cell, wear and custom data.
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab != null ? m_dropPrefab.name : m_shared.m_name);
            pkg.Write(m_stack); pkg.Write(m_durability); pkg.Write(m_quality); pkg.Write(m_variant);
            pkg.Write(m_gridPos.x); pkg.Write(m_gridPos.y); pkg.Write(m_equipped); pkg.Write(m_pickedUp);
            pkg.Write(m_crafterID); pkg.Write(m_crafterName); pkg.Write(m_worldLevel);
            pkg.Write(m_customData.Count);
            foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }

        // Reads one record written by Save: the prefab name and the item's own values (no shared data).
        public static (string, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            var item = new ItemData();
            string prefab = pkg.ReadString();
            item.m_stack = pkg.ReadInt(); item.m_durability = pkg.ReadSingle(); item.m_quality = pkg.ReadInt(); item.m_variant = pkg.ReadInt();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt()); item.m_equipped = pkg.ReadBool(); item.m_pickedUp = pkg.ReadBool();
            item.m_crafterID = pkg.ReadLong(); item.m_crafterName = pkg.ReadString(); item.m_worldLevel = pkg.ReadInt();
            for (int n = pkg.ReadInt(); n > 0; n--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            return (prefab, item);
        }

        // The weight of stack items (of the whole stack when -1).
        public float GetWeight(int stack = -1) => m_shared.m_weight * (stack < 0 ? m_stack : stack);
        public float GetMaxDurability() => m_shared.m_maxDurability;
        public float GetDurabilityPercentage() => GetMaxDurability() > 0f ? Mathf.Clamp(m_durability / GetMaxDurability(), 0f, 1f) : 1f;
        public float GetBaseBlockPower() => m_shared.m_blockPower;
        // The block power grows with the blocking skill, up to double at full skill.
        public float GetBlockPower(float skillFactor) => m_shared.m_blockPower * (1f + skillFactor);
        public float GetArmor() => m_shared.m_armor;
        // The hover text: name, stack, weight, and a portal warning unless teleport-all is set.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showName = true)
        {
            var text = new System.Text.StringBuilder();
            if (showName) text.AppendLine(item.m_shared.m_name);
            text.AppendLine("Quality: " + qualityLevel);
            text.AppendLine("Stack: " + (stackOverride >= 0 ? stackOverride : item.m_stack) + "/" + item.m_shared.m_maxStackSize);
            text.AppendLine("Weight: " + item.GetWeight());
            bool teleportAll = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
            if (!item.m_shared.m_teleportable && !teleportAll) text.AppendLine("Not teleportable");
            return text.ToString();
        }

        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
    }

    public void Awake()
    {
        s_instances.Add(this);
        m_spawnTime = Time.time;
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    public void OnDestroy() => s_instances.Remove(this);

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize);
        Save();
    }

    public void Save()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public void Load()
    {
        var zdo = m_nview.GetZDO();
        if (zdo.GetInt("stack", 0) > 0) LoadFromZDO(m_itemData, zdo);
    }

    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        zdo.Set("stack", itemData.m_stack);
        zdo.Set("quality", itemData.m_quality);
        zdo.Set("variant", itemData.m_variant);
        zdo.Set("dataCount", itemData.m_customData.Count);
        int i = 0;
        foreach (var kv in itemData.m_customData) { zdo.Set("data_" + i, kv.Key); zdo.Set("data__" + i++, kv.Value); }
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_stack = zdo.GetInt("stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt("quality", 1);
        itemData.m_variant = zdo.GetInt("variant", 0);
        itemData.m_customData.Clear();
        for (int i = 0, n = zdo.GetInt("dataCount", 0); i < n; i++) itemData.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    // Makes a drop of amount of item at position from the item's prefab.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = item.m_dropPrefab != null ? Instantiate(item.m_dropPrefab, position, rotation, null) : new GameObject("item");
        go.SetActive(true);
        var drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

// The game's list of effects played on equip and unequip; here nothing is shown.
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID? triggerID = null)
        => new GameObject[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public void Awake() => instance = this;

    // Takes over the items of another database (the game copies the main menu's into the world's).
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p.name == name);
}

// A fish lying on land can be picked up; one in the water swims.
public class Fish : MonoBehaviour
{
    public bool m_outOfWater;
    public bool IsOutOfWater() => m_outOfWater;
}

// Stands in for the game's living beings: Character (every one alive in s_characters), Humanoid
// (inventory, hands and armour slots: equipping sets the slot field, unequipping clears it,
// picking up moves a drop into the inventory), Player (the local one; saves and loads its
// inventory to a ZPackage; on death leaves a TombStone holding its items), the status-effect
// manager SEMan with StatusEffect, and VisEquipment (what the body shows; nothing drawn).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public ZNetView m_nview;
    public float m_health = 25f;
    protected SEMan m_seman;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsDead() => m_health <= 0f;
    public bool m_swimming, m_inAttack, m_inDodge, m_attached, m_onGround = true;
    public bool IsSwimming() => m_swimming;
    public bool InAttack() => m_inAttack;
    public bool InDodge() => m_inDodge;
    public bool IsAttached() => m_attached;
    public bool IsOnGround() => m_onGround;
    public SEMan GetSEMan() => m_seman ??= new SEMan(this);
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
}

public class StatusEffect : UnityEngine.Object
{
    public string m_category = "";
    public int NameHash() => name.GetStableHashCode();
}

// The effects running on a character, by name hash.
public class SEMan
{
    readonly Character m_character;
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character) => m_character = character;

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (statusEffect == null) return null;
        if (!HaveStatusEffect(statusEffect.NameHash())) m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0;
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(s => s.NameHash() == nameHash);
    public bool HaveStatusEffectCategory(string cat) => cat.Length > 0 && m_statusEffects.Any(s => s.m_category == cat);
}

public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem;
    public ItemDrop.ItemData m_hiddenRightItem, m_hiddenLeftItem;
    public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    public VisEquipment m_visEquipment;

    public Inventory GetInventory() => m_inventory;

    IEnumerable<ItemDrop.ItemData> Worn() => new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null);

    // Moves the drop's item into the inventory and takes the drop away; false when it does not fit.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null || !m_inventory.CanAddItem(drop.m_itemData)) return false;
        var item = drop.m_itemData;
        if (!m_inventory.AddItem(item)) return false;
        Destroy(go);
        if (autoequip && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && m_ammoItem == null)
            EquipItem(m_inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name));
        return true;
    }

    // Puts the item in the slot its type wears; a two-handed weapon frees both hands.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false); if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false); if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (!IsItemEquiped(item)) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (var item in Worn().ToList()) UnequipItem(item, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && Worn().Contains(item);

    // Whether an item of the same type sits in its slot.
    public bool IsItemTypeEquiped(ItemDrop.ItemData item) => item != null && Worn().Any(i => i.m_shared.m_itemType == item.m_shared.m_itemType);

    // Drops amount of item out of inventory into the world before the humanoid.
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || item == null || !inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward, transform.rotation);
        if (amount == item.m_stack) inventory.RemoveItem(item);
        else { item.m_stack -= amount; inventory.Changed(); }
        return true;
    }

    // Consumables are eaten, equipment is put on or taken off.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) ConsumeItem(inventory, item);
        else if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_consumeStatusEffect) GetSEMan().AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        if (--item.m_stack <= 0) inventory.RemoveItem(item); else inventory.Changed();
        return true;
    }

    // Items in hands that are no longer in the inventory are let go.
    public void DropInvalidItems()
    {
        foreach (var item in Worn().Where(i => !m_inventory.ContainsItem(i)).ToList()) UnequipItem(item, false);
    }

    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null)) return;
        var right = m_rightItem; var left = m_leftItem;
        UnequipItem(right, false);
        m_hiddenRightItem = right;
        if (!onlyRightHand) { UnequipItem(left, false); m_hiddenLeftItem = left; }
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        var right = m_hiddenRightItem; var left = m_hiddenLeftItem;
        m_hiddenRightItem = null;
        if (right != null) EquipItem(right, false);
        if (!onlyRightHand) { m_hiddenLeftItem = null; if (left != null) EquipItem(left, false); }
    }

    public void UpdateEquipment(float dt) => DropInvalidItems();

    public void SetupEquipment() => UpdateEquipmentStatusEffects();

    // The running equipment effects follow what is worn: each item's own and the set bonuses.
    public void UpdateEquipmentStatusEffects()
    {
        var wanted = new HashSet<StatusEffect>();
        foreach (var item in Worn())
        {
            if (item.m_shared.m_equipStatusEffect) wanted.Add(item.m_shared.m_equipStatusEffect);
            if (HaveSetEffect(item)) wanted.Add(item.m_shared.m_setStatusEffect);
        }
        foreach (var old in m_equipmentStatusEffects.Where(e => !wanted.Contains(e))) GetSEMan().RemoveStatusEffect(old.NameHash());
        foreach (var add in wanted) GetSEMan().AddStatusEffect(add);
        m_equipmentStatusEffects = wanted;
    }

    public bool HaveSetEffect(ItemDrop.ItemData item)
        => item.m_shared.m_setStatusEffect && item.m_shared.m_setName.Length > 0 && GetSetCount(item.m_shared.m_setName) >= 2;

    public int GetSetCount(string setName) => Worn().Count(i => i.m_shared.m_setName == setName);

    public HitData.DamageModifiers m_damageModifiers;
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) => m_damageModifiers;

    public float GetEquipmentWeight() => Worn().Sum(i => i.m_shared.m_weight);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID = System.Random.Shared.NextInt64(1, long.MaxValue);
    public bool m_teleporting;
    public GameObject m_tombstone;
    public long GetPlayerID() => m_playerID;
    public bool IsTeleporting() => m_teleporting;

    public void SetLocalPlayer() => m_localPlayer = this;

    public float m_maxCarryWeight = 300f;
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    // Named marks kept with the player, some with a value.
    public Dictionary<string, string> m_uniques = new Dictionary<string, string>();
    public bool HaveUniqueKey(string name) => m_uniques.ContainsKey(name);
    public void AddUniqueKey(string name) => m_uniques.TryAdd(name, "");
    public void AddUniqueKeyValue(string key, string value) => m_uniques[key] = value;
    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniques.TryGetValue(key, out value);

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public float GetEquipmentEitrRegenModifier() => new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null).Sum(i => i.m_shared.m_eitrRegenModifier);

    // The hotbar is the first row: using slot index uses the item lying there.
    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_playerID);
        m_inventory.Save(pkg);
    }

    // Reads the inventory back and puts on again what was worn.
    public void Load(ZPackage pkg)
    {
        m_playerID = pkg.ReadLong();
        m_inventory.Load(pkg);
        foreach (var item in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList()) { item.m_equipped = false; EquipItem(item, false); }
    }

    public void OnDeath()
    {
        m_health = 0f;
        CreateTombStone();
    }

    // Everything carried moves into a new tombstone at the player's place.
    public void CreateTombStone()
    {
        if (m_inventory.GetAllItems().Count == 0) return;
        UnequipAllItems();
        var go = new GameObject("Player_tombstone");
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>();
        var container = go.AddComponent<Container>();
        container.m_inventory = new Inventory("Grave", m_inventory.GetWidth(), m_inventory.GetHeight()) { m_onChanged = container.OnContainerChanged };
        container.GetInventory().MoveAll(m_inventory);
        go.AddComponent<TombStone>().Setup(GetPlayerName(), m_playerID);
        m_tombstone = go;
    }

    public string m_playerName = "Player";
    public string GetPlayerName() => m_playerName;
}

// A dead player's grave: a container that remembers whose it is.
public class TombStone : MonoBehaviour
{
    public string m_ownerName = "";
    public long m_ownerID;
    public void Setup(string ownerName, long ownerUID) { m_ownerName = ownerName; m_ownerID = ownerUID; }
}

public class WeakSpot : MonoBehaviour { }

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }
}

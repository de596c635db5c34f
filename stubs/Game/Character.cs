// Stands in for the game's living beings: Character (every one alive in s_characters), Humanoid
// (inventory, hands and armour slots: equipping sets the slot field, unequipping clears it,
// picking up moves a drop into the inventory), Player (the local one; saves and loads its
// inventory to a ZPackage; eats up to three foods; on death leaves a TombStone holding its
// items), Skills, the status-effect manager SEMan with StatusEffect and SE_Stats, and
// VisEquipment (what the body shows, as prefab name hashes; nothing drawn).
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
    public bool m_swimming, m_inAttack, m_inDodge, m_attached, m_onGround = true, m_targeted, m_sensed;
    public bool IsTargeted() => m_targeted;
    public bool IsSensed() => m_sensed;
    public bool IsSwimming() => m_swimming;
    public bool InAttack() => m_inAttack;
    public bool InDodge() => m_inDodge;
    public bool IsAttached() => m_attached;
    public bool IsOnGround() => m_onGround;
    public SEMan GetSEMan() => m_seman ??= new SEMan(this);
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual bool IsPlayer() => false;

    // A message on screen for the local player only.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.m_messages.Add((type, localize ? Localization.instance.Localize(msg) : msg, amount));
    }
}

public class StatusEffect : UnityEngine.Object
{
    public string m_name = "", m_category = "";
    public int NameHash() => name.GetStableHashCode();
}

// An effect that changes the character's numbers while it runs.
public class SE_Stats : StatusEffect
{
    public float m_addMaxCarryWeight;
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
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffectCategory(string cat) => cat.Length > 0 && m_statusEffects.Any(s => s.m_category == cat);
}

// What the body shows: the model, colours and, per slot, the worn item's prefab name hash (with
// variant and quality where the slot has them).
public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;
    public int m_leftItem, m_leftItemVariant, m_leftItemQuality, m_rightItem, m_rightItemQuality;
    public int m_leftBackItem, m_leftBackItemVariant, m_leftBackItemQuality, m_rightBackItem, m_rightBackItemQuality;
    public int m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_shoulderItemVariant, m_shoulderItemQuality;
    public int m_beardItem, m_hairItem, m_utilityItem;
    public string m_trinketItem = "";
    public int m_visualsUpdated;

    public int GetModelIndex() => m_modelIndex;
    public void SetModel(int index) => m_modelIndex = index;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
    public void SetLeftItem(int hash, int variant, int quality) { m_leftItem = hash; m_leftItemVariant = variant; m_leftItemQuality = quality; }
    public void SetRightItem(int hash, int quality) { m_rightItem = hash; m_rightItemQuality = quality; }
    public void SetLeftBackItem(int hash, int variant, int quality) { m_leftBackItem = hash; m_leftBackItemVariant = variant; m_leftBackItemQuality = quality; }
    public void SetRightBackItem(int hash, int quality) { m_rightBackItem = hash; m_rightBackItemQuality = quality; }
    public void SetChestItem(int hash) => m_chestItem = hash;
    public void SetLegItem(int hash) => m_legItem = hash;
    public void SetHelmetItem(int hash) => m_helmetItem = hash;
    public void SetShoulderItem(int hash, int variant, int quality) { m_shoulderItem = hash; m_shoulderItemVariant = variant; m_shoulderItemQuality = quality; }
    public void SetBeardItem(int hash) => m_beardItem = hash;
    public void SetHairItem(int hash) => m_hairItem = hash;
    public void SetUtilityItem(int hash) => m_utilityItem = hash;
    public void SetTrinketItem(string name) => m_trinketItem = name;

    // Nothing is drawn; the count of updates stands for the rebuilt body.
    public void UpdateVisuals() => m_visualsUpdated++;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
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
        bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        if (food && this is Player player && !player.EatFood(item)) return false;
        if (item.m_shared.m_consumeStatusEffect) GetSEMan().AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        if (--item.m_stack <= 0) inventory.RemoveItem(item); else inventory.Changed();
        return true;
    }

    // Items sitting outside the inventory's grid are dropped before the humanoid (one scan of
    // GetAllItems, which a plug-in rewrites); items in hands that left the inventory are let go.
    public void DropInvalidItems()
    {
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        foreach (var item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
            if (item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || item.m_gridPos.x >= width || item.m_gridPos.y >= height)
                DropItem(m_inventory, item, item.m_stack);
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

    // Items in hands that left the inventory are let go; worn items that drain lose durability.
    public void UpdateEquipment(float dt)
    {
        DropInvalidItems();
        foreach (var item in Worn().Where(i => i.m_shared.m_useDurability && i.m_shared.m_durabilityDrain > 0f).ToList()) DrainEquipedItemDurability(item, dt);
    }

    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
        => item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt);

    // The body shows what is worn, and the equipment effects follow it.
    public void SetupEquipment()
    {
        if (m_visEquipment != null)
        {
            static int H(ItemDrop.ItemData i) => i?.m_dropPrefab != null ? i.m_dropPrefab.name.GetStableHashCode() : 0;
            m_visEquipment.SetLeftItem(H(m_leftItem), m_leftItem?.m_variant ?? 0, m_leftItem?.m_quality ?? 0);
            m_visEquipment.SetRightItem(H(m_rightItem), m_rightItem?.m_quality ?? 0);
            m_visEquipment.SetLeftBackItem(H(m_hiddenLeftItem), m_hiddenLeftItem?.m_variant ?? 0, m_hiddenLeftItem?.m_quality ?? 0);
            m_visEquipment.SetRightBackItem(H(m_hiddenRightItem), m_hiddenRightItem?.m_quality ?? 0);
            m_visEquipment.SetChestItem(H(m_chestItem));
            m_visEquipment.SetLegItem(H(m_legItem));
            m_visEquipment.SetHelmetItem(H(m_helmetItem));
            m_visEquipment.SetShoulderItem(H(m_shoulderItem), m_shoulderItem?.m_variant ?? 0, m_shoulderItem?.m_quality ?? 0);
            m_visEquipment.SetUtilityItem(H(m_utilityItem));
            m_visEquipment.SetTrinketItem(m_trinketItem?.m_dropPrefab != null ? m_trinketItem.m_dropPrefab.name : "");
        }
        UpdateEquipmentStatusEffects();
        if (this is Player player) player.UpdateModifiers();
    }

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
    public static readonly List<Player> s_players = new List<Player>();
    public static bool m_enableAutoPickup = true;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_baseHP = 25f, m_baseStamina = 50f, m_comfortLevel, m_maxInteractDistance = 5f, m_autoPickupRange = 2f;
    public Transform m_eye;
    public GameObject m_hovering;
    public CraftingStation m_currentStation;
    public List<ItemDrop.ItemData> m_equipQueue = new List<ItemDrop.ItemData>();
    public bool m_spawned;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_visEquipment = GetComponent<VisEquipment>();
        // The player's ZDO names the player, so other peers know whose character it is.
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_playerID, m_playerID);
    }

    public override bool IsPlayer() => true;
    public static List<Player> GetAllPlayers() => s_players;
    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position;
    public Skills m_skills;
    public Skills GetSkills() => m_skills != null ? m_skills : m_skills = GetComponent<Skills>();
    public float GetSkillFactor(Skills.SkillType skill) => GetSkills() != null ? m_skills.GetSkillFactor(skill) : 0f;

    // The base values plus what the foods eaten give.
    public float GetMaxHealth() => m_baseHP + m_foods.Sum(f => f.m_health);
    public float GetMaxStamina() => m_baseStamina + m_foods.Sum(f => f.m_stamina);
    public float GetMaxEitr() => m_foods.Sum(f => f.m_eitr);
    public float GetEquipmentMovementModifier() => m_equipmentModifierValues[0];

    // What blocks: the shield in the left hand, else the weapon in the right.
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : m_rightItem;
    public GameObject GetHoverObject() => m_hovering;
    public int GetComfortLevel() => (int)m_comfortLevel;
    public float GetBodyArmor() => new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }.Where(i => i != null).Sum(i => i.m_shared.m_armor);
    public void RemoveEquipAction(ItemDrop.ItemData item) => m_equipQueue.Remove(item);
    public bool IsEquipActionQueued(ItemDrop.ItemData item) => m_equipQueue.Contains(item);
    // Keys reach the player only while no text field or menu has them.
    public bool TakeInput() => !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen();
    public bool m_inCutscene;
    public bool InCutscene() => m_inCutscene;

    // A food may be eaten when there is room for it or it is one already eaten that may be again.
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        var eaten = m_foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        bool can = eaten != null ? eaten.CanEatAgain() : m_foods.Count < 3;
        if (!can && showMessages) Message(MessageHud.MessageType.Center, "$msg_nomore");
        return can;
    }

    // Food must be edible now; other consumables always may be used.
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && (!food || CanEat(item, true));
    }
    public void TriggerEquipEffect(ItemDrop.ItemData item) => item.m_shared.m_equipEffect.Create(transform.position, transform.rotation);
    // At a station the hands are put away; leaving it draws nothing.
    public void SetCraftingStation(CraftingStation station)
    {
        if (m_currentStation == station) return;
        if (station != null) HideHandItems();
        m_currentStation = station;
    }
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    // The first of the recipe's resources the inventory holds enough of, with the amount it takes.
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier = 1)
    {
        extraAmount = 0;
        foreach (var (item, need) in recipe.m_resources)
        {
            amount = need * craftMultiplier;
            var have = inventory.GetAllItems().Find(i => i.m_shared.m_name == item.m_itemData.m_shared.m_name);
            if (have != null && inventory.CountItems(have.m_shared.m_name, -1, false) >= amount) return have;
        }
        amount = 0;
        return null;
    }
    public void OnSpawned() => m_spawned = true;

    // The item fields whose values the worn items add up, and their sums.
    public static readonly System.Reflection.FieldInfo[] s_equipmentModifierSourceFields =
        { typeof(ItemDrop.ItemData.SharedData).GetField(nameof(ItemDrop.ItemData.SharedData.m_movementModifier)), typeof(ItemDrop.ItemData.SharedData).GetField(nameof(ItemDrop.ItemData.SharedData.m_eitrRegenModifier)) };
    public float[] m_equipmentModifierValues = new float[s_equipmentModifierSourceFields.Length];

    // The worn items' modifier sums, and the carry limit with every running effect's extra.
    public void UpdateModifiers()
    {
        var worn = new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null).ToList();
        for (int i = 0; i < m_equipmentModifierValues.Length; i++)
            m_equipmentModifierValues[i] = worn.Sum(item => (float)s_equipmentModifierSourceFields[i].GetValue(item.m_shared));
        m_maxCarryWeightBonus = GetSEMan().GetStatusEffects().OfType<SE_Stats>().Sum(s => s.m_addMaxCarryWeight);
    }
    public float m_maxCarryWeightBonus;

    // The inventory gets rows rows, keeping the items that still lie inside.
    public void SetInventorySize(int rows)
    {
        if (m_inventory.GetHeight() != rows) m_inventory.SetHeight(rows);
    }

    // Puts on again the items saved as worn.
    public void EquipInventoryItems()
    {
        foreach (var item in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList()) { item.m_equipped = false; EquipItem(item, false); }
    }

    // Each frame the local player picks up what lies near.
    void Update() { if (this == m_localPlayer) AutoPickup(Time.deltaTime); }

    // Drops near the player with auto pickup on move into the inventory.
    public void AutoPickup(float dt)
    {
        if (!m_enableAutoPickup) return;
        foreach (var drop in ItemDrop.s_instances.ToArray())
            if (drop && drop.gameObject.activeInHierarchy && drop.m_autoPickup && drop.CanPickup() && Vector3.Distance(drop.transform.position, transform.position) <= m_autoPickupRange) Pickup(drop.gameObject);
    }

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
        // A food may be eaten again once half its time has run out.
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public List<Food> m_foods = new List<Food>();
    public List<Food> GetFoods() => m_foods;

    // Up to three foods: one already eaten is refreshed when it may be eaten again.
    public bool EatFood(ItemDrop.ItemData item)
    {
        var eaten = m_foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (eaten != null) { if (!eaten.CanEatAgain()) return false; eaten.m_time = item.m_shared.m_foodBurnTime; return true; }
        if (m_foods.Count >= 3) return false;
        m_foods.Add(new Food { m_item = item, m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr });
        return true;
    }
    public long m_playerID = System.Random.Shared.NextInt64(1, long.MaxValue);
    public bool m_teleporting;
    public GameObject m_tombstone;
    public long GetPlayerID() => m_playerID;
    public bool IsTeleporting() => m_teleporting;

    public void SetLocalPlayer() => m_localPlayer = this;

    public float m_maxCarryWeight = 300f;
    public float GetMaxCarryWeight() => m_maxCarryWeight + m_maxCarryWeightBonus;

    // Named marks kept with the player, some with a value.
    public Dictionary<string, string> m_uniques = new Dictionary<string, string>();
    public bool HaveUniqueKey(string name) => m_uniques.ContainsKey(name);
    public void AddUniqueKey(string name) => m_uniques.TryAdd(name, "");
    public void AddUniqueKeyValue(string key, string value) => m_uniques[key] = value;
    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniques.TryGetValue(key, out value);

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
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
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }

    // Reads the player id, the inventory and the custom data back and puts on again what was worn.
    public void Load(ZPackage pkg)
    {
        m_playerID = pkg.ReadLong();
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_playerID, m_playerID);
        m_inventory.Load(pkg);
        m_customData.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--) m_customData[pkg.ReadString()] = pkg.ReadString();
        EquipInventoryItems();
    }

    public void OnDeath()
    {
        m_health = 0f;
        CreateTombStone();
    }

    // Everything carried moves into a new tombstone at the player's place, made from the world's
    // grave prefab (a bare one where the world has none).
    public void CreateTombStone()
    {
        if (m_inventory.GetAllItems().Count == 0) return;
        UnequipAllItems();
        var prefab = ZNetScene.instance?.GetPrefab("Player_tombstone");
        var go = prefab != null ? Instantiate(prefab, transform.position, Quaternion.identity, null) : new GameObject("Player_tombstone");
        go.transform.position = transform.position;
        if (prefab != null) go.SetActive(true);
        else { go.AddComponent<ZNetView>(); go.AddComponent<Container>(); }
        var container = go.GetComponent<Container>();
        container.m_inventory = new Inventory("Grave", null, m_inventory.GetWidth(), m_inventory.GetHeight()) { m_onChanged = container.OnContainerChanged };
        container.GetInventory().MoveInventoryToGrave(m_inventory);
        (go.GetComponent<TombStone>() ?? go.AddComponent<TombStone>()).Setup(GetPlayerName(), m_playerID);
        m_tombstone = go;
    }

    public string m_playerName = "Player";
    public string GetPlayerName() => m_playerName;
}

// The player's skills, each with a level from 0 to 100.
public class Skills : MonoBehaviour
{
    public enum SkillType { None, Blocking }

    public class SkillDef { public SkillType m_skill; public Sprite m_icon; }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level, m_accumulator;
        // The way to the next level, from 0 to 1.
        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp(m_accumulator / (m_level + 1f), 0f, 1f);
    }

    public List<Skill> m_skills = new List<Skill>();
    public List<Skill> GetSkillList() => m_skills;
    public float GetSkillFactor(SkillType type) => (m_skills.Find(s => s.m_info.m_skill == type)?.m_level ?? 0f) / 100f;
}

// A dead player's grave: a container that remembers whose it is, in its ZDO for every peer.
public class TombStone : MonoBehaviour
{
    public string m_text = "$piece_tombstone", m_ownerName = "";
    public long m_ownerID;
    public ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>();
    public string GetOwnerName() => m_nview?.GetZDO()?.GetString(ZDOVars.s_ownerName, m_ownerName) ?? m_ownerName;
    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName; m_ownerID = ownerUID;
        m_nview?.GetZDO()?.Set(ZDOVars.s_ownerName, ownerName);
        m_nview?.GetZDO()?.Set(ZDOVars.s_owner, ownerUID);
    }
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

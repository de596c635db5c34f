// Stands in for the game's chest: a Container keeps an Inventory whose items it saves into its
// ZDO (as bytes under ZDOVars.s_items) when they change, and loads them back when the ZDO's data
// revision moves on. Opening and taking all go as a request to the ZDO's owner, who grants it
// when the chest is free and the player may open it.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }

    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public ZNetView m_nview;
    public Inventory m_inventory;
    public bool m_loading;
    public bool m_inUse;
    public uint m_lastRevision = uint.MaxValue;
    public float m_lastTakeAllTime;
    public Action m_onTakeAllSuccess;
    public Vagon m_wagon;
    public ZNetView m_rootObjectOverride;
    public GameObject m_destroyedLootPrefab;
    public DropTable m_defaultItems = new DropTable();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid()) return;
        var wear = GetComponent<WearNTear>();
        if (wear != null) wear.m_onDestroyed += OnDestroyed;
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
        UpdateRows();
        Load();
    }

    void Update() => CheckForChanges();

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    // The grid grows to the rows the chest's size asks for, keeping what lies in it.
    public void UpdateRows()
    {
        if (m_inventory.GetHeight() == m_height && m_inventory.GetWidth() == m_width) return;
        var old = m_inventory;
        m_inventory = new Inventory(m_name, null, m_width, m_height) { m_onChanged = OnContainerChanged };
        m_inventory.m_inventory.AddRange(old.m_inventory);
    }

    // A player opens the chest by asking its owner; holding Use asks to stack the carried piles into it.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (!(character is Player player)) return false;
        if (hold) { StackAll(); return true; }
        m_nview.InvokeRPC("RPC_RequestOpen", player.GetPlayerID());
        return true;
    }

    // The owner grants a free chest the player may open, and hands the chest to the asking peer.
    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = !IsInUse() && CheckAccess(playerID);
        if (granted && uid != ZDOMan.GetSessionID())
        {
            ZDOMan.instance.ForceSendZDO(uid, m_nview.GetZDO().m_uid);
            m_nview.GetZDO().SetOwner(uid);
        }
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", granted);
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) InventoryGui.instance?.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, m_name + " $msg_inuse");
    }

    public void TakeAll(Humanoid character)
    {
        if (!(character is Player player)) return;
        m_nview.InvokeRPC("RPC_RequestTakeAll", player.GetPlayerID());
    }

    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = !IsInUse() && CheckAccess(playerID);
        if (granted) m_lastTakeAllTime = Time.time > 0f ? Time.time : 1f;
        m_nview.InvokeRPC(uid, "RPC_TakeAllResponse", granted);
    }

    // Granted: every item moves into the local player's inventory, as far as it fits.
    public void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (!granted || Player.m_localPlayer == null) return;
        Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
        m_onTakeAllSuccess?.Invoke();
    }

    public void StackAll()
    {
        if (Player.m_localPlayer == null) return;
        m_nview.InvokeRPC("RPC_RequestStack", Player.m_localPlayer.GetPlayerID());
    }

    // A broken chest spills its items on the ground.
    public void OnDestroyed()
    {
        if (!m_nview.IsOwner()) return;
        foreach (var item in m_inventory.GetAllItems().ToArray()) ItemDrop.DropItem(item, item.m_stack, transform.position, Quaternion.identity);
        m_inventory.m_inventory.Clear();
        m_inventory.Changed();
    }
    public bool IsOwner() => m_nview.IsOwner();
    public float m_hoverOffset;
    public float GetHoverOffset() => m_hoverOffset;
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_inventory.GetAllItems().Count == 0 ? m_name + " (empty)" : m_name;

    // Public chests open for everyone, private ones for their creator only.
    public bool CheckAccess(long playerID)
        => m_privacy == PrivacySetting.Public || m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) == playerID;

    // The owner grants stacking when the chest is free, or in use on the owner's own screen (its stack-all
    // button), and the player may open it.
    public void RPC_RequestStack(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool own = uid == ZDOMan.GetSessionID() && InventoryGui.instance?.m_currentContainer == this;
        m_nview.InvokeRPC(uid, "RPC_StackResponse", (!IsInUse() || own) && CheckAccess(playerID));
    }

    // Granted: the local player's piles top up the matching stacks in the chest.
    public void RPC_StackResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, m_name + " $msg_inuse");
    }

    public void CheckForChanges()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().DataRevision != m_lastRevision) Load();
    }

    public void OnContainerChanged()
    {
        if (m_loading || !IsOwner()) return;
        Save();
    }

    public void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    // True when the items were read again from the ZDO.
    public bool Load()
    {
        var zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] items = zdo.GetByteArray(ZDOVars.s_items);
        if (items == null) return false;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(items)); }
        finally { m_loading = false; }
        return true;
    }
}

// The items a container is filled with when first made.
public class DropTable
{
    public class DropData { public GameObject m_item; public int m_stackMin = 1, m_stackMax = 1; }
    public List<DropData> m_drops = new List<DropData>();
}

// A cart: a container on wheels.
public class Vagon : MonoBehaviour
{
    public Container m_container;
}

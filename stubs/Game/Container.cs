// Stands in for the game's chest: a Container keeps an Inventory whose items it saves into its
// ZDO (as bytes under ZDOVars.s_items) when they change, and loads them back when the ZDO's data
// revision moves on.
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

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        Load();
    }

    void Update() => CheckForChanges();

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public bool IsOwner() => m_nview.IsOwner();
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_inventory.GetAllItems().Count == 0 ? m_name + " (empty)" : m_name;

    // Public chests open for everyone, private ones for their creator only.
    public bool CheckAccess(long playerID)
        => m_privacy == PrivacySetting.Public || m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) == playerID;

    // The owner grants stacking when the chest is free and the player may open it.
    public void RPC_RequestStack(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.InvokeRPC(uid, "RPC_StackResponse", !IsInUse() && CheckAccess(playerID));
    }

    // Granted: the local player's piles top up the matching stacks in the chest.
    public void RPC_StackResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer != null) m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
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

// Stands in for the game's player and network pieces the host needs: the local Player with its
// Inventory, and ZNet with the world's id and this peer's ZDOMan.
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID;

    // Brings up this peer's ZDOMan with a random session id, so ZNetViews made later get ZDOs.
    void Awake() => new ZDOMan(System.Random.Shared.NextInt64(1, long.MaxValue));

    public long GetWorldUID() => m_worldUID;
}

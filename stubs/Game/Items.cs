// Stands in for the game's items: ItemDrop with its ItemData and SharedData, the item database
// ObjectDB, and the grid cell type Vector2i. Only what the plug-in and the host call.
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => $"({x}, {y})";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public float m_weight = 1f;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p.name == name);
}

// A fish lying on land can be picked up; one in the water swims.
public class Fish : MonoBehaviour
{
    public bool m_outOfWater;
    public bool IsOutOfWater() => m_outOfWater;
}

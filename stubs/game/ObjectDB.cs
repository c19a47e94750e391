// Stand-in for the game's ObjectDB (Valheim, not served by any registry): the registry of item
// prefabs (m_items, each with an ItemDrop) and recipes (m_recipes). Items are found by prefab name or
// by the name's stable hash. The host fills both lists when it starts the game.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (var item in m_items)
            if (item && item.name == name) return item;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (var item in m_items)
            if (item && item.name.GetStableHashCode() == hash) return item;
        return null;
    }
}

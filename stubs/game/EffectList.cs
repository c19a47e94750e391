// Stand-in for the game's EffectList (Valheim, not served by any registry): the prefabs an event
// (placing, hitting, destroying a piece) spawns. Create instantiates each one at the given spot.
using System.Collections.Generic;
using UnityEngine;

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 position, Quaternion rotation)
    {
        var made = new List<GameObject>();
        foreach (var prefab in m_effectPrefabs)
            if (prefab) made.Add(Object.Instantiate(prefab, position, rotation));
        return made.ToArray();
    }
}

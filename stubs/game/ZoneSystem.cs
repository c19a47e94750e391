// Stand-in for the game's ZoneSystem (Valheim, not served by any registry): the world's 64 m zone
// grid and its global keys. Host-only: SetGlobalKey (the game sets keys from world events and
// commands); keys are per process here, not replicated to clients.
using System.Collections.Generic;
using UnityEngine;

public enum GlobalKeys
{
    NoWorkbench
}

public class ZoneSystem : MonoBehaviour
{
    const float ZoneSize = 64f;

    public static ZoneSystem instance { get; private set; }

    readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The zone holding point; zone (0, 0) spans -32 to 32 m on x and z.</summary>
    public static Vector2i GetZone(Vector3 point)
        => new Vector2i((int)System.Math.Floor((point.x + ZoneSize / 2f) / ZoneSize), (int)System.Math.Floor((point.z + ZoneSize / 2f) / ZoneSize));

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);

    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
}

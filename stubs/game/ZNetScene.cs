// Stand-in for the game's ZNetScene (Valheim, not served by any registry): the network prefabs by
// name hash, and which object stands for which ZDO. Every frame it writes the position and rotation
// of objects this session owns into their ZDOs, moves objects owned elsewhere to their ZDO,
// destroys objects whose ZDO was destroyed (here or by a peer), and spawns an object for each
// persistent ZDO that has none yet and whose prefab it knows (a loaded world, another peer's
// pieces). Characters of other peers stay data only. Destroy(gameObject) removes an object and its
// ZDO from the world. AddPrefab registers a network prefab (used by the host for the game's own
// prefabs and by the Jotunn stand-in for custom pieces).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    bool m_shuttingDown;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) && prefab ? prefab : null;

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null) ZDOMan.instance?.DestroyZDO(view.GetZDO());
        Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out var known) && ReferenceEquals(known, view)) m_instances.Remove(zdo);
    }

    /// <summary>Destroys every network object, leaving the ZDOs (the world is being left).</summary>
    internal void Shutdown()
    {
        m_shuttingDown = true;
        foreach (var view in m_instances.Values.ToArray()) if (view) Object.Destroy(view.gameObject);
        m_instances.Clear();
    }

    void Update()
    {
        if (m_shuttingDown) return;
        foreach (var pair in m_instances.ToArray())
        {
            var zdo = pair.Key;
            var view = pair.Value;
            if (!view) { m_instances.Remove(zdo); continue; }
            if (!zdo.IsValid())
            {
                m_instances.Remove(zdo);
                Object.Destroy(view.gameObject);
            }
            else if (zdo.IsOwner())
            {
                zdo.SetPosition(view.transform.position);
                zdo.SetRotation(view.transform.rotation);
            }
            else
            {
                view.transform.position = zdo.m_position;
                view.transform.rotation = zdo.m_rotation;
            }
        }
        if (ZDOMan.instance == null) return;
        foreach (var zdo in ZDOMan.instance.Objects.ToArray())
            if (zdo.m_persistent && !m_instances.ContainsKey(zdo)) Spawn(zdo);
    }

    void Spawn(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.m_prefab);
        if (!prefab || !prefab.GetComponent<ZNetView>()) return;
        ZNetView.s_initZDO = zdo;
        GameObject go;
        try { go = Object.Instantiate(prefab, zdo.m_position, zdo.m_rotation); }
        finally { ZNetView.s_initZDO = null; }
        // A prefab that stays inactive when copied never wakes; its view still belongs to this ZDO.
        var view = go.GetComponent<ZNetView>();
        if (view.GetZDO() == null) view.Attach(zdo);
    }
}

// Stand-in for the game's KeyHints (Valheim, not served by any registry): the on-screen key hint
// groups; each frame exactly the group fitting the current screen is active (the inventory's, the
// inventory-with-container one, or none). Host-readable: instance.
using System.Runtime.CompilerServices;
using UnityEngine;

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance { get; private set; }
    public GameObject m_inventoryHints;
    public GameObject m_inventoryWithContainerHints;

    void Awake()
    {
        instance = this;
        if (!m_inventoryHints) m_inventoryHints = Group("InventoryHints");
        if (!m_inventoryWithContainerHints) m_inventoryWithContainerHints = Group("ContainerHints");
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    GameObject Group(string name)
    {
        var group = new GameObject(name);
        group.transform.SetParent(transform, false);
        group.SetActive(false);
        return group;
    }

    void Update()
    {
        var gui = InventoryGui.instance;
        if (!InventoryGui.IsVisible()) DisableAllExcept(null);
        else DisableAllExcept(gui.IsContainerOpen() ? m_inventoryWithContainerHints : m_inventoryHints);
    }

    /// <summary>Activates keepActive (when it is one of the groups) and deactivates every other group.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DisableAllExcept(GameObject keepActive)
    {
        foreach (var group in new[] { m_inventoryHints, m_inventoryWithContainerHints })
            if (group) group.SetActive(group == keepActive);
    }
}

// Stand-in for the game's CraftingStation (Valheim, not served by any registry): a workbench-like
// piece. Pieces naming it in Piece.m_craftingStation can be built within m_rangeBuild of it; using
// it makes it the player's current station and opens the inventory with its recipes. An upgrader
// station (m_upgrader) crafts no new items: it raises the quality of a carried item in place, paid
// with the requirements marked m_upgraderResource. Station extensions are not modelled: the level is 1.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public float m_rangeBuild = 20f;
    public float m_useDistance = 3f;
    public bool m_upgrader;
    static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    void Awake() => m_allStations.Add(this);
    void OnDestroy() => m_allStations.Remove(this);

    public int GetLevel() => 1;

    /// <summary>The nearest active station of that name whose build range reaches point, or null.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        CraftingStation best = null;
        float bestDistance = float.MaxValue;
        foreach (var station in m_allStations)
        {
            if (!station || !station.isActiveAndEnabled || station.m_name != name) continue;
            float distance = Vector3.Distance(station.transform.position, point);
            if (distance <= station.m_rangeBuild && distance < bestDistance)
            {
                best = station;
                bestDistance = distance;
            }
        }
        return best;
    }

    public bool InUseDistance(Humanoid human) =>
        human && Vector3.Distance(human.transform.position, transform.position) <= m_useDistance;

    /// <summary>Roof and fire needs are not modelled, so a station in use distance is usable.</summary>
    public bool CheckUsable(Player player, bool showMessage)
    {
        if (InUseDistance(player)) return true;
        if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_toofar");
        return false;
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var player = user as Player;
        if (hold || alt || !player || player != Player.m_localPlayer || !CheckUsable(player, true) || !InventoryGui.instance) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance.Show(null, 1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

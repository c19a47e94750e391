// Stand-in for the game's PrivateArea, the ward (Valheim, not served by any registry). Its state is in
// its ZDO: enabled (ZDOVars.s_enabled), the creator (through its Piece), and the permitted player ids
// (count ZDOVars.s_permitted, ids "pu_id0", "pu_id1", ...). Using the ward toggles it for its creator;
// anyone else adds or removes themselves while it is off. CheckAccess refuses a point inside an
// enabled ward that the local player neither created nor is permitted on.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_guardstone";
    public float m_radius = 32f;
    static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    Piece m_piece;
    ZNetView m_nview;

    void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    void OnDestroy() => m_allAreas.Remove(this);

    ZDO Data => m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public bool IsEnabled() => Data?.GetBool(ZDOVars.s_enabled, false) ?? false;

    bool IsPermitted(long playerID)
    {
        var data = Data;
        if (data == null) return false;
        int count = data.GetInt(ZDOVars.s_permitted, 0);
        for (int i = 0; i < count; i++)
            if (data.GetLong("pu_id" + i, 0L) == playerID) return true;
        return false;
    }

    bool Covers(Vector3 point, float radius)
    {
        var here = transform.position;
        float dx = here.x - point.x, dz = here.z - point.z;
        return Mathf.Sqrt(dx * dx + dz * dz) < m_radius + radius;
    }

    /// <summary>
    /// True when no enabled ward covering the point (widened by radius) refuses the local player;
    /// with flash a refusal tells the player so.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        var player = Player.m_localPlayer;
        long id = player ? player.GetPlayerID() : 0L;
        foreach (var area in m_allAreas)
        {
            if (!area || !area.IsEnabled() || !area.Covers(point, radius)) continue;
            if (area.m_piece && area.m_piece.GetCreator() == id || area.IsPermitted(id)) continue;
            if (flash && player) player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
        return true;
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public string GetHoverText() => Localization.instance.Localize(m_name + (IsEnabled() ? " ($piece_guardstone_active)" : " ($piece_guardstone_inactive)") +
        "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var player = user as Player;
        var data = Data;
        if (hold || !player || data == null) return false;
        if (!m_nview.IsOwner()) data.SetOwner(ZDOMan.GetSessionID());
        long id = player.GetPlayerID();
        if (m_piece && m_piece.GetCreator() == id)
        {
            data.Set(ZDOVars.s_enabled, !IsEnabled());
            return true;
        }
        if (IsEnabled())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
        var ids = new List<long>();
        for (int i = 0, count = data.GetInt(ZDOVars.s_permitted, 0); i < count; i++) ids.Add(data.GetLong("pu_id" + i, 0L));
        if (!ids.Remove(id)) ids.Add(id);
        for (int i = 0; i < ids.Count; i++) data.Set("pu_id" + i, ids[i]);
        data.Set(ZDOVars.s_permitted, ids.Count);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

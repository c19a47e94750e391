// Stand-in for the game's Game (Valheim, not served by any registry): the running game of this
// process. It loads the chosen character profile when it wakes (a new one is saved at once), saves
// it with SavePlayerProfile (the local player's data into the profile, the profile to its file; the
// autosave timer m_saveTimer restarts), autosaves character and world every 20 minutes, and leaves
// the world with Shutdown (save, then close the network and destroy the world's objects, the local
// player and the game objects holding ZNet, ZNetScene, ZoneSystem and Game).
// Host-only (the game's character menu and spawn logic do these): SetProfile(filename, source)
// before the Game component wakes; m_playerPrefab and SpawnPlayer(position), which places the local
// character, gives it the profile's id, name and saved data, and tells ZNet its ZDO.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    const float AutoSaveInterval = 1200f;

    static string s_profileFilename;
    static FileHelpers.FileSource s_profileFileSource;

    public static Game instance { get; private set; }
    public static int m_worldLevel;

    public GameObject m_playerPrefab;
    public float m_saveTimer;

    PlayerProfile m_playerProfile;
    bool m_shuttingDown;

    /// <summary>Host-only: the character the next Game loads.</summary>
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        s_profileFilename = filename;
        s_profileFileSource = fileSource;
    }

    void Awake()
    {
        instance = this;
        if (string.IsNullOrEmpty(s_profileFilename)) return;
        m_playerProfile = new PlayerProfile(s_profileFilename, s_profileFileSource);
        if (!m_playerProfile.Load()) m_playerProfile.Save();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        if (m_shuttingDown) return;
        m_saveTimer += Time.deltaTime;
        if (m_saveTimer < AutoSaveInterval) return;
        SavePlayerProfile(false, true);
        if (ZNet.instance) ZNet.instance.Save(false, false);
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>Host-only: spawns the local character at position from m_playerPrefab.</summary>
    public Player SpawnPlayer(Vector3 position)
    {
        var player = Instantiate(m_playerPrefab, position, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        if (m_playerProfile != null)
        {
            player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
            m_playerProfile.LoadPlayerData(player);
        }
        if (ZNet.instance) ZNet.instance.SetCharacterID(player.GetZDOID());
        return player;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint, bool sync)
    {
        m_saveTimer = 0f;
        if (m_playerProfile == null) return;
        if (Player.m_localPlayer) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (save)
        {
            SavePlayerProfile(true, true);
            if (ZNet.instance) ZNet.instance.Save(true, false);
        }
        if (Player.m_localPlayer) Destroy(Player.m_localPlayer.gameObject);
        if (ZNetScene.instance)
        {
            ZNetScene.instance.Shutdown();
            Destroy(ZNetScene.instance.gameObject);
        }
        if (ZNet.instance)
        {
            ZNet.instance.Shutdown();
            Destroy(ZNet.instance.gameObject);
        }
        if (ZoneSystem.instance) Destroy(ZoneSystem.instance.gameObject);
        Destroy(gameObject);
    }
}

// Stand-in for the game's PlayerProfile (Valheim, not served by any registry): one character's save
// file, characters/<filename>.fch under the save path of its file source. The file holds the player
// id, the name and m_playerData, the saved character: its custom data (name/value strings) followed
// by its inventory in the Inventory stand-in's native blob. SavePlayerData/LoadPlayerData move a
// Player to and from m_playerData; Save/Load move the profile to and from its file (written to a
// temporary file, then swapped in). A new profile gets a random player id and its filename as name.
using System;
using System.IO;

public class PlayerProfile
{
    const int FileFormat = 1;
    const int PlayerDataFormat = 1;

    public FileHelpers.FileSource m_fileSource;

    readonly string m_filename;
    long m_playerID = System.Random.Shared.NextInt64(1L, long.MaxValue);
    string m_playerName;
    byte[] m_playerData;

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource)
    {
        m_filename = filename;
        m_fileSource = fileSource;
        m_playerName = filename;
    }

    public string GetFilename() => m_filename;
    public string GetPath() => Path.Combine(Utils.GetSaveDataPath(m_fileSource), "characters", m_filename + ".fch");
    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;

    public bool Load()
    {
        try
        {
            var path = GetPath();
            if (!File.Exists(path)) return false;
            var pkg = new ZPackage(File.ReadAllBytes(path));
            if (pkg.ReadInt() != FileFormat) return false;
            long id = pkg.ReadLong();
            string name = pkg.ReadString();
            byte[] data = pkg.ReadBool() ? pkg.ReadByteArray() : null;
            if (pkg.GetPos() != pkg.Size() || id == 0L) return false;
            m_playerID = id;
            m_playerName = name;
            m_playerData = data;
            return true;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }
    }

    public bool Save()
    {
        var pkg = new ZPackage();
        pkg.Write(FileFormat);
        pkg.Write(m_playerID);
        pkg.Write(m_playerName);
        pkg.Write(m_playerData != null);
        if (m_playerData != null) pkg.Write(m_playerData);
        var path = GetPath();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path + ".new", pkg.GetArray());
            File.Move(path + ".new", path, true);
            return true;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            if (m_fileSource == FileHelpers.FileSource.Cloud) SaveSystem.SetSessionFlag(SaveSystemSessionFlags.CloudRelatedError, true);
            UnityEngine.Debug.LogError("Character save failed: " + e.Message);
            return false;
        }
    }

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        pkg.Write(PlayerDataFormat);
        pkg.Write(player.m_customData.Count);
        foreach (var pair in player.m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        player.GetInventory().Save(pkg);
        m_playerData = pkg.GetArray();
    }

    /// <summary>Puts the saved character into player; a profile never saved leaves it as it is.</summary>
    public void LoadPlayerData(Player player)
    {
        if (m_playerData == null) return;
        var pkg = new ZPackage(m_playerData);
        if (pkg.ReadInt() != PlayerDataFormat) throw new InvalidDataException("Unknown character data format.");
        player.m_customData.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            string key = pkg.ReadString();
            player.m_customData[key] = pkg.ReadString();
        }
        player.GetInventory().Load(pkg);
    }
}

// Stand-in for the game's World (Valheim, not served by any registry): the world a session plays, by
// name and uid, and where its save lives (m_fileSource). m_menu marks the main-menu backdrop world,
// which is never a real game world. Host-only: new World(name, fileSource) opens a world under the
// save path, reading its uid from worlds/<name>.fwl or creating one; a client's World comes from the
// server in the ZNet handshake.
using System;
using System.IO;

public class World
{
    public string m_name;
    public long m_uid;
    public bool m_menu;
    public FileHelpers.FileSource m_fileSource;

    public World(string name, FileHelpers.FileSource fileSource)
    {
        m_name = name;
        m_fileSource = fileSource;
        var path = GetMetaPath();
        if (File.Exists(path)) m_uid = BitConverter.ToInt64(File.ReadAllBytes(path), 0);
        if (m_uid != 0L) return;
        m_uid = System.Random.Shared.NextInt64(1L, long.MaxValue);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, BitConverter.GetBytes(m_uid));
    }

    internal World(string name, long uid)
    {
        m_name = name;
        m_uid = uid;
    }

    internal string GetMetaPath() => Path.Combine(Utils.GetSaveDataPath(m_fileSource), "worlds", m_name + ".fwl");
    internal string GetDBPath() => Path.Combine(Utils.GetSaveDataPath(m_fileSource), "worlds", m_name + ".db");
}

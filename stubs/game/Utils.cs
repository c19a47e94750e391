// Stand-in for the game's Utils (Valheim, not served by any registry): the save folder, a flat
// distance and the main camera. Host-only: SaveDataPath is the folder everything is saved under
// (the game uses the user's data folder; tests point it at a temp dir). Cloud saves go to its
// "cloud" subfolder.
using System.IO;
using UnityEngine;

public static class Utils
{
    public static string SaveDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "valheim-standin");

    public static string GetSaveDataPath(FileHelpers.FileSource fileSource)
        => fileSource == FileHelpers.FileSource.Cloud ? Path.Combine(SaveDataPath, "cloud") : SaveDataPath;

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return (float)System.Math.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() => Camera.main;
}

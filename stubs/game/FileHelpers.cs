// Stand-in for the game's FileHelpers (Valheim, not served by any registry): where a save lives
// (Local or the Cloud, here the "cloud" subfolder of the save path) and the cloud quota check.
// Host-only: CloudStorageSupportedAndEnabled is settable (the game asks the platform) and
// CloudCapacity is the quota in bytes that OperationExceedsCloudCapacity checks against.
using System.IO;
using System.Linq;

public static class FileHelpers
{
    public enum FileSource
    {
        Local,
        Cloud
    }

    public static bool CloudStorageSupportedAndEnabled { get; set; }

    public static ulong CloudCapacity { get; set; } = 1024ul * 1024ul * 1024ul;

    /// <summary>
    /// True when writing writeSize bytes (in fileCount files, in place of the files named by
    /// toBeReplaced) would take the cloud folder over its capacity. Local writes never exceed it.
    /// </summary>
    public static bool OperationExceedsCloudCapacity(FileSource fileSource, ulong writeSize, int fileCount, string[] toBeReplaced)
    {
        if (fileSource != FileSource.Cloud) return false;
        var folder = Utils.GetSaveDataPath(FileSource.Cloud);
        ulong used = Directory.Exists(folder)
            ? (ulong)Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : 0ul;
        ulong freed = (ulong)(toBeReplaced ?? new string[0]).Where(File.Exists).Sum(f => new FileInfo(f).Length);
        return used - System.Math.Min(used, freed) + writeSize > CloudCapacity;
    }
}

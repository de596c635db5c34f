/*
 * Keeps recovery blobs as files named from a chest user and an id, capping each file at 4 MiB and
 * the directory at 64 files. Every save first deletes leftover temporary files and files older
 * than 30 days, then evicts the oldest files. A new file is written under a .tmp name and moved
 * into place, and its write time is set from the caller's clock.
 */
namespace CyriBex.Inventory;

using System;
using System.IO;
using System.Linq;

public static class ChestRecoveryFiles
{
    public const int MaxBytes = 4 * 1024 * 1024;
    public const int MaxFiles = 64;
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);
    private const string Temp = ".tmp";

    public static string Name(long user, uint id)
    {
        // For example, user 255 and id 1 give 00000000000000ff-00000001.bin.
        return user.ToString("x16") + "-" + id.ToString("x8") + ".bin";
    }

    public static bool Keep(string directory, string name, byte[] bytes,
        DateTime utcNow)
    {
        if (bytes == null || bytes.Length == 0 || bytes.Length > MaxBytes)
            return false;
        Directory.CreateDirectory(directory);
        Prune(directory, utcNow);
        string path = Path.Combine(directory, name);
        // An existing file is left as it is, without comparing its bytes.
        if (File.Exists(path)) return true;
        FileInfo[] files = Files(directory);
        // Files are ordered oldest first; with 64 files only index 0 is deleted, so the new file
        // brings the count back to 64.
        for (int i = 0; i <= files.Length - MaxFiles; i++)
            files[i].Delete();
        string temporary = path + Temp;
        try {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path);
        } catch (Exception) {
            try { File.Delete(temporary); }
            catch (Exception) { }
            // Cleanup failures are ignored, but the original exception still reaches the caller.
            throw;
        }
        File.SetLastWriteTimeUtc(path, utcNow);
        return true;
    }

    public static int Prune(string directory, DateTime utcNow)
    {
        if (!Directory.Exists(directory)) return 0;
        int n = 0;
        foreach (FileInfo file in new DirectoryInfo(directory)
            .GetFiles("*.bin.tmp")) { file.Delete(); n++; }
        foreach (FileInfo file in Files(directory)) {
            if (utcNow - file.LastWriteTimeUtc > MaxAge) {
                file.Delete(); n++;
            }
        }
        return n;
    }

    public static int Count(string directory)
    {
        return Directory.Exists(directory) ?
            Files(directory).Length +
            new DirectoryInfo(directory).GetFiles("*.bin.tmp").Length : 0;
    }

    /// <summary>
    /// Ordered by write time, oldest first, with the name breaking ties.
    /// </summary>
    private static FileInfo[] Files(string directory)
    {
        return new DirectoryInfo(directory).GetFiles("*.bin").OrderBy(
            f => f.LastWriteTimeUtc).ThenBy(f => f.Name).ToArray();
    }
}

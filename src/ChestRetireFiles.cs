/*
 * Loads a file's bytes, or null if it is missing, and saves bytes through a .tmp file that then
 * takes the target's place.
 */
using System.IO;
namespace CyriBex.Inventory
{
    public static class ChestRetireFiles
    {
        public static byte[] Read(string path)
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public static void Write(string path, byte[] bytes)
        {
            string tmp = path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the data to disk before the temp file replaces or becomes the
                // target.
                fs.Flush(true);
            }
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}

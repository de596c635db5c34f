using System;
using System.IO;
using System.Linq;

/// The record's file lifecycle: recover-or-distrust on load, journal the write.

namespace CyriBex.Inventory {
  public static class ChestGoneFiles {
    /// The freshest decodable candidate wins; any corrupt one, an open write
    /// marker or an unconfirmed quarantined file makes the store uncertain.
    public static ChestGoneStore Load(string path) {
      ChestGoneStore best = new ChestGoneStore();
      // A leftover write marker or an unconfirmed quarantined file means an earlier save did not
      // finish.
      bool chosen = false, uncertain = File.Exists(path + ".dirty") ||
        UnconfirmedBadFiles(path).Any();
      // The temp file counts too, newest first by write time. A crash between writing it and
      // replacing leaves it as the freshest complete copy.
      string[] candidates = new[] { path + ".tmp", path }
          .Where(File.Exists)
          .OrderByDescending(File.GetLastWriteTimeUtc)
          .ToArray();
      foreach (string candidate in candidates) {
        ChestGoneStore store;
        // The size is checked before reading, so an oversized file is never loaded into memory.
        if (new FileInfo(candidate).Length <= ChestGoneStore.DefaultMaxFileBytes &&
          ChestGoneStore.TryDecode(File.ReadAllBytes(candidate), out store,
                                   ChestGoneStore.DefaultMaxFileBytes)) {
          if (!chosen) { best = store; chosen = true; }
        } else {
          uncertain = true;
          // A unique name keeps earlier quarantined files intact and stops this one from being
          // read again.
          File.Move(candidate, path + ".bad." + Guid.NewGuid().ToString("N"));
        }
      }
      best.Uncertain |= uncertain;
      // Loaded records are always treated as partial.
      best.DistrustRecords();
      return best;
    }
    /// Mark the write transaction open before anything is replaced, and flush
    /// the marker to disk.
    public static void Begin(string path) {
      using (FileStream f = new FileStream(path + ".dirty", FileMode.Create,
                                           FileAccess.Write, FileShare.Read)) {
        f.WriteByte(1);
        f.Flush(true);
      }
    }
    static string[] UnconfirmedBadFiles(string path) {
      return Directory.GetFiles(Path.GetDirectoryName(path),
                                Path.GetFileName(path) + ".bad.*")
                      .Where(f => !f.EndsWith(".confirmed", StringComparison.Ordinal))
                      .ToArray();
    }
    /// Temp + replace, in that order: write complete and synced, then replace.
    public static void Save(string path, ChestGoneStore store) {
      Begin(path);
      byte[] bytes = store.Encode();
      ChestGoneStore decoded;
      // Readback happens before anything is written. A throw here leaves the marker, so the next
      // Load is uncertain.
      if (!ChestGoneStore.TryDecode(bytes, out decoded,
                                    store.MaxFileBytes))
        throw new InvalidDataException("Chest record failed readback");
      string temp = path + ".tmp";
      using (FileStream f = new FileStream(temp, FileMode.Create, FileAccess.Write,
                                           FileShare.None)) {
        f.Write(bytes, 0, bytes.Length);
        f.Flush(true);
      }
      // File.Replace needs an existing destination.
      if (File.Exists(path))
        File.Replace(temp, path, null);
      else
        File.Move(temp, path);
      // Quarantined files are confirmed before the marker retires.
      foreach (string corrupt in UnconfirmedBadFiles(path))
        File.Move(corrupt, corrupt + ".confirmed");
      // This is the last step, so a crash anywhere earlier leaves the marker behind.
      File.Delete(path + ".dirty");
    }
  }
}

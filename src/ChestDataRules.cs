using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Inventory
{
  /// The loaded-area requirement for local chest data (live-release-088 and 108).
  public static class ChestDataRules
  {
    public const int MaxNear = 5;
    public const double ScanEvery = 1;
    private const int MaxPayload = 1048576;

    public static int VisitSectors(IEnumerable<Tuple<int, int>> peers, int near,
        Func<int, int, int, int, bool> active, Action<int, int> visit)
    {
      // Radius is clamped to 0..5, at most an 11 x 11 block of sectors per peer.
      near = Math.Max(0, Math.Min(MaxNear, near));
      var sectors = new HashSet<Tuple<int, int>>();
      foreach (var peer in peers)
        for (var x = peer.Item1 - near; x <= peer.Item1 + near; x++)
          for (var y = peer.Item2 - near; y <= peer.Item2 + near; y++)
            if (active(peer.Item1, peer.Item2, x, y) && sectors.Add(Tuple.Create(x, y))) visit(x, y);
      return sectors.Count;
    }

    /// Old data may short-circuit only after a readable local chest is confirmed unchanged (81).
    /// A change in the chest's edit revision reloads even when the item count is the same.
    public static bool Unchanged(bool owns, bool uncertain, bool checkedBefore, uint checkedRevision, uint revision,
        bool loaded, uint loadedRevision, bool resize)
    {
      // All must hold; one failed check or a resize forces a reload.
      return owns && !uncertain && checkedBefore && checkedRevision == revision &&
        loaded && loadedRevision == revision && !resize;
    }

    public static void UnloadOutside<TId, TLoad>(IDictionary<TId, TLoad> loaded, ISet<TId> active, Action<TId, TLoad> unload)
    {
      // Keys are copied first because removing from a dictionary while enumerating it throws.
      foreach (var id in loaded.Keys.Where(id => !active.Contains(id)).ToArray())
      {
        // Unload sees the value before the entry is removed.
        unload(id, loaded[id]);
        loaded.Remove(id);
      }
    }

    /// A changed shared item is accepted only if its exact bytes can be rebuilt (live-release-119).
    /// The caller supplies the game's Inventory.Load and Save functions, while this policy checks
    /// that a full save/load round trip cannot silently alter the bytes.
    public static bool TryLoad<T>(byte[] items, Func<byte[], T> load, Func<T, byte[]> save, out T inventory)
        where T : class
    {
      inventory = null;
      if (items == null || items.Length == 0 || items.Length > MaxPayload) return false;
      try
      {
        var candidate = load(items);
        // A save that differs by any byte, or an exception from load or save, refuses the item.
        if (!ChestPublicationRules.Same(items, save(candidate))) return false;
        inventory = candidate;
        return true;
      }
      catch (Exception) { return false; }
    }
  }
}

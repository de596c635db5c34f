using System.Collections.Generic;

namespace CyriBex.Inventory;

// The revision last loaded for each instance, so an unchanged one is not
// loaded again.
public sealed class LoadLedger
{
    private readonly Dictionary<int, uint> _revisions = new();

    public int Count => _revisions.Count;

    public bool NeedsLoad(int instanceId, uint revision)
    {
        // An unseen instance, or one with a different revision, needs loading.
        return !_revisions.TryGetValue(instanceId, out var saved) || saved != revision;
    }

    public void Save(int instanceId, uint revision)
    {
        _revisions[instanceId] = revision;
    }

    // Forgets every instance that is not in `live`.
    public void KeepOnly(IEnumerable<int> live)
    {
        var keep = new HashSet<int>(live);
        // Keys are copied first, since removing from the dictionary while enumerating it would
        // throw.
        foreach (var id in new List<int>(_revisions.Keys))
        {
            if (!keep.Contains(id))
                _revisions.Remove(id);
        }
    }

    public void Clear()
    {
        _revisions.Clear();
    }
}

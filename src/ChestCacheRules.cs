/*
 * Removes every dictionary entry whose key the predicate reports as gone and returns how many it
 * removed. Keys are gathered first and removed afterwards because a Dictionary cannot be changed
 * while its keys are enumerated.
 */
namespace CyriBex.Inventory;

using System;
using System.Collections.Generic;

public static class ChestCacheRules
{
    public static int Trim<TKey, TValue>(Dictionary<TKey, TValue> cache,
        Func<TKey, bool> gone)
    {
        if (cache.Count == 0) return 0;
        // The list is created only on the first match, so a pass with nothing stale allocates
        // nothing.
        List<TKey> stale = null;
        foreach (TKey key in cache.Keys)
        {
            if (!gone(key)) continue;
            if (stale == null) stale = new List<TKey>();
            stale.Add(key);
        }
        if (stale == null) return 0;
        foreach (TKey key in stale) cache.Remove(key);
        return stale.Count;
    }
}

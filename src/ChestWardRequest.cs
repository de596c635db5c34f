/*
 * Caches one ward verdict per player id for a single request: Begin clears the cache, and Check
 * runs read only the first time a player is seen.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.Inventory;

public sealed class ChestWardRequest
{
    private readonly Dictionary<long, bool> _verdicts = new();

    public void Begin() => _verdicts.Clear();

    public bool Check(long player, Func<bool> read)
    {
        if (!_verdicts.TryGetValue(player, out var verdict)) _verdicts[player] = verdict = read();
        return verdict;
    }
}

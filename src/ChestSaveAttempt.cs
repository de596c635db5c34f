/*
 * Records the stored bytes from before a save and keeps the joined bytes that Writing produces.
 * Finish reads back and classifies the outcome as Publish does; if Writing was never called,
 * Committed cannot be returned.
 */
namespace CyriBex.Inventory;

using System;
using System.Linq;

public sealed class ChestSaveAttempt
{
    private readonly byte[] _before;
    private byte[] _proposed;

    public ChestSaveAttempt(byte[] before) { _before = before; }

    public byte[] Writing(byte[] items, byte[] ledger)
    {
        _proposed = ChestPublicationRules.Join(items, ledger);
        return _proposed;
    }

    public ChestPublication Finish(Func<byte[]> read)
    {
        byte[] now;
        try { now = read(); }
        catch (Exception) { return ChestPublication.Uncertain; }
        if (_proposed != null && ChestPublicationRules.Same(now, _proposed))
            return ChestPublication.Committed;
        if (!ChestPublicationRules.Same(now, _before))
            return ChestPublication.Uncertain;
        return ChestPublication.Unchanged;
    }
}

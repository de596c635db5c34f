namespace CyriBex.Inventory;

using System.Collections.Generic;
using CyriBex.Core;

public sealed class ChestReconciliationRules
{
    public const int MaxFences = 8192;
    private readonly HashSet<string> _cancelled = new HashSet<string>();

    /// <summary>
    /// Only Picked and AcceptedOnly are re-evaluated. The order matters: an unreadable live ledger
    /// is Unknown before applied is checked, and a non-live one takes the retired state. A live
    /// ledger that lost the request's epoch gives Unknown, unless the chest loaded in this boot
    /// already covered that earlier epoch (coversEarlier), which corroborates its ledger.
    /// </summary>
    public ReceiptState Reconcile(string source, string token,
        ReceiptState loaded, bool live, bool readable, bool applied,
        ReceiptState retired = ReceiptState.AcceptedOnly,
        long lostThrough = 0, long requestEpoch = 0, bool coversEarlier = false)
    {
        if (loaded != ReceiptState.Picked &&
            loaded != ReceiptState.AcceptedOnly) return loaded;
        if (live && !readable) return ReceiptState.Unknown;
        if (applied) return ReceiptState.Applied;
        if (!live) return retired;
        if (!ChestAuthorityRules.LedgerCovers(requestEpoch, lostThrough) && !coversEarlier)
            return ReceiptState.Unknown;
        // The fence key joins source and token with ':'.
        string key = source + ":" + token;
        // The fence set stops growing at MaxFences. A new key beyond the cap gives Unknown, while
        // keys already fenced still give Picked.
        if (_cancelled.Count >= MaxFences && !_cancelled.Contains(key))
            return ReceiptState.Unknown;
        _cancelled.Add(key);
        return ReceiptState.Picked;
    }

    public bool Cancelled(string source, string token)
    {
        return _cancelled.Contains(source + ":" + token);
    }

    public static ReceiptState PickedUp(bool live, ReceiptState retired)
    {
        return live ? ReceiptState.Picked : retired;
    }

    public void Clear() { _cancelled.Clear(); }
}

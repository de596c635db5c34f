/*
 * Pure routing rules for what happens to a chest on close, plus a stable order by category and
 * then by ordinal name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Inventory;

public static class ChestSortRules
{
    public static CloseSortRoute OnClose(bool enabled, bool remoteView, bool owner, bool grave)
    {
        if (!enabled || grave)
        {
            return CloseSortRoute.None;
        }
        if (remoteView)
        {
            return CloseSortRoute.Request;
        }
        return owner ? CloseSortRoute.Direct : CloseSortRoute.None;
    }

    /// <summary>
    /// Tidy needs a plain chest kind, seen locally, that the player may edit; a remote view never
    /// tidies.
    /// </summary>
    public static bool TidyOnClose(ContainerKind kind, bool remoteView, bool canEdit)
        => kind == ContainerKind.Chest && !remoteView && canEdit;

    // Category, then name.
    public static IEnumerable<T> Order<T>(IEnumerable<T> items, Func<T, int> type, Func<T, string> name)
        => items.OrderBy(type).ThenBy(name, System.StringComparer.Ordinal);
}

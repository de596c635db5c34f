using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Inventory
{
    /// <summary>Decisions around chest sorting that do not touch the game.</summary>
    public static class ChestSortRules
    {
        /// <summary>
        /// What closing a chest should do about sorting it.
        /// A grave is never sorted: it is meant to be a burying place, and the player did not choose its order.
        /// </summary>
        public static CloseSortRoute OnClose(bool enabled, bool remoteView, bool owner, bool grave)
        {
            // Disabled or grave wins over everything, so a grave is not sorted even through a
            // request.
            if (!enabled || grave) return CloseSortRoute.None;
            // The owner flag is ignored here: a remote view always asks, whoever owns the chest.
            if (remoteView) return CloseSortRoute.Request;
            // A local view that does not own the chest cannot write it, so nothing happens.
            return owner ? CloseSortRoute.Direct : CloseSortRoute.None;
        }

        /// <summary>Tidies a local storage chest when its view closes; a remote owner tidies from its own close.</summary>
        public static bool TidyOnClose(ContainerKind kind, bool remoteView, bool canEdit) =>
            kind == ContainerKind.Chest && !remoteView && canEdit;

        /// <summary>Category, then the name.</summary>
        public static IEnumerable<T> Order<T>(IEnumerable<T> items, Func<T, int> type, Func<T, string> name) =>
            items.OrderBy(type).ThenBy(name, StringComparer.Ordinal);
    }
}

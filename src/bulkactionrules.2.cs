/*
 * Counts items moved and distinct chests for one store or restock batch, and builds the localized
 * toast text. Ask records a pending reply ticket, and Settle resolves it once through Add. Message
 * reports progress while any ticket is pending, then the totals.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    /// <summary>Counts unique chests and RPC callbacks before bulk-action feedback.</summary>
    public sealed class BulkActionRules
    {
        /// <summary>
        /// A set, so a chest counts once however many adds name it.
        /// </summary>
        private readonly HashSet<string> _chests = new HashSet<string>();
        private readonly Dictionary<long, string> _pending = new Dictionary<long, string>();
        public int Moved { get; private set; }
        public int Pending { get { return _pending.Count; } }

        /// <summary>
        /// Zero or negative amounts are ignored, so a chest that moved nothing does not raise the
        /// chest count.
        /// </summary>
        public void Add(string chest, int amount)
        {
            if (amount <= 0)
                return;
            Moved += amount;
            _chests.Add(chest);
        }

        /// <summary>
        /// Asking again with the same ticket replaces its chest.
        /// </summary>
        public void Ask(long ticket, string chest)
        {
            _pending[ticket] = chest;
        }

        /// <summary>
        /// Unknown or already settled tickets are ignored. Negative amounts become 0, which Add
        /// then drops.
        /// </summary>
        public void Settle(long ticket, int amount)
        {
            string chest;
            if (!_pending.TryGetValue(ticket, out chest))
                return;
            _pending.Remove(ticket);
            Add(chest, Math.Max(0, amount));
        }

        /// <summary>
        /// Any pending ticket wins over the totals.
        /// </summary>
        public string Message(bool restock)
        {
            if (Pending > 0)
                return restock ? Lang.T("inventory.restocking_items", "Restocking items...") : Lang.T("inventory.storing_items", "Storing items...");
            if (Moved != 0)
                return Done(restock, Moved, _chests.Count);
            return Lang.T(restock ? "inventory.nothing_to_restock" : "inventory.nothing_to_store",
                restock ? "Nothing to restock" : "Nothing to store");
        }

        /// <summary>
        /// Singular or plural key is picked from moved == 1 and chests == 1; 3 items from 1 chest
        /// gives "Restocked 3 items from 1 chest".
        /// </summary>
        private static string Done(bool restock, int moved, int chests)
        {
            if (restock)
            {
                if (moved == 1)
                    return chests == 1 ? Lang.T("inventory.restocked_item_chest", "Restocked {0} item from {1} chest", moved, chests) : Lang.T("inventory.restocked_item_chests", "Restocked {0} item from {1} chests", moved, chests);
                return chests == 1 ? Lang.T("inventory.restocked_items_chest", "Restocked {0} items from {1} chest", moved, chests) : Lang.T("inventory.restocked_items_chests", "Restocked {0} items from {1} chests", moved, chests);
            }
            if (moved == 1)
                return chests == 1 ? Lang.T("inventory.stored_item_chest", "Stored {0} item in {1} chest", moved, chests) : Lang.T("inventory.stored_item_chests", "Stored {0} item in {1} chests", moved, chests);
            return chests == 1 ? Lang.T("inventory.stored_items_chest", "Stored {0} items in {1} chest", moved, chests) : Lang.T("inventory.stored_items_chests", "Stored {0} items in {1} chests", moved, chests);
        }

        public static string Merged(int moved)
        {
            if (moved == 0)
                return Lang.T("inventory.nothing_to_merge", "Nothing to merge");
            return moved == 1 ? Lang.T("inventory.merged_item", "Merged {0} item in your bag", moved) : Lang.T("inventory.merged_items", "Merged {0} items in your bag", moved);
        }
    }
}

/*
 * Counts the items one store or restock batch moved, and builds its toast text. Amounts arrive
 * either at once through Add, or later through Ask followed by Settle, keyed by a ticket. The
 * message shows progress while any ticket is pending. Otherwise it gives a nothing-to-do line, or
 * the item count and distinct chest count with singular or plural wording.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    public sealed class BulkActionRules
    {
        public int Moved { get; private set; }
        public int Pending { get { return _pending.Count; } }
        /// <summary>
        /// Zero or negative amounts add neither items nor the chest, so chests that gave nothing
        /// are not counted. Example: 3 to A, 2 to A and 4 to B give Moved 9 from 2 chests.
        /// </summary>
        public void Add(string chest, int amount)
        {
            if (amount <= 0)
            {
                return;
            }
            Moved += amount;
            _chests.Add(chest);
        }

        /// <summary>
        /// Asking again with the same ticket replaces the earlier chest.
        /// </summary>
        public void Ask(long ticket, string chest)
        {
            _pending[ticket] = chest;
        }

        public void Settle(long ticket, int amount)
        {
            // Unknown or already settled tickets are ignored, so a duplicate reply counts once.
            if (!_pending.TryGetValue(ticket, out string chest))
            {
                return;
            }
            _pending.Remove(ticket);
            // A negative amount becomes 0, which Add then drops without counting the chest.
            Add(chest, Math.Max(0, amount));
        }

        public string Message(bool restock)
        {
            // Pending replies take priority, even when some items have already moved.
            if (Pending > 0)
            {
                return restock ? Lang.T("inventory.restocking_items", "Restocking items...") :
                    Lang.T("inventory.storing_items", "Storing items...");
            }
            if (Moved == 0)
            {
                return restock ? Lang.T("inventory.nothing_to_restock", "Nothing to restock") :
                    Lang.T("inventory.nothing_to_store", "Nothing to store");
            }
            // Example: Moved 1 from 3 chests with restock reads "Restocked 1 item from 3 chests".
            return Done(restock, Moved, _chests.Count);
        }

        private static string Done(bool restock, int moved, int chests)
        {
            if (restock)
            {
                if (moved == 1)
                {
                    return chests == 1 ? Lang.T("inventory.restocked_item_chest",
                        "Restocked {0} item from {1} chest", moved, chests) :
                        Lang.T("inventory.restocked_item_chests",
                        "Restocked {0} item from {1} chests", moved, chests);
                }
                return chests == 1 ? Lang.T("inventory.restocked_items_chest",
                    "Restocked {0} items from {1} chest", moved, chests) :
                    Lang.T("inventory.restocked_items_chests",
                    "Restocked {0} items from {1} chests", moved, chests);
            }
            if (moved == 1)
            {
                return chests == 1 ? Lang.T("inventory.stored_item_chest",
                    "Stored {0} item in {1} chest", moved, chests) :
                    Lang.T("inventory.stored_item_chests",
                    "Stored {0} item in {1} chests", moved, chests);
            }
            return chests == 1 ? Lang.T("inventory.stored_items_chest",
                "Stored {0} items in {1} chest", moved, chests) :
                Lang.T("inventory.stored_items_chests",
                "Stored {0} items in {1} chests", moved, chests);
        }

        private readonly HashSet<string> _chests = new HashSet<string>();
        private readonly Dictionary<long, string> _pending = new Dictionary<long, string>();
    }
}

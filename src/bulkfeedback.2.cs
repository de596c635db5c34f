/*
 * Ties one bulk store or restock action to its counts: creating it makes it the current batch,
 * Track links reply tickets to it, and Dispose shows the summary toast.
 */
using System;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    internal sealed class BulkFeedback : IDisposable
    {
        private static BulkFeedback _current;
        private readonly BulkActionRules _counts = new BulkActionRules();
        private readonly bool _restock;
        private bool _finished;

        internal BulkFeedback(bool restock) { _restock = restock; _current = this; }
        internal void Add(Container chest, int amount) { _counts.Add(chest.m_nview.GetZDO().m_uid.ToString(), amount); }
        internal static Action<int> Track(long ticket, ZDOID chest)
        {
            var batch = _current;
            if (batch == null) return null;
            batch._counts.Ask(ticket, chest.ToString());
            // If the last pending reply settles after Dispose, a final toast with the totals
            // follows.
            return amount => { var before = batch._counts.Pending; batch._counts.Settle(ticket, amount); if (batch._finished && before > 0 && batch._counts.Pending == 0) Layout3.Toast(batch._counts.Message(batch._restock)); };
        }
        /// <summary>
        /// Clears the current batch only if no newer batch has replaced it.
        /// </summary>
        public void Dispose() { if (_current == this) _current = null; _finished = true; Layout3.Toast(_counts.Message(_restock)); }
    }
}

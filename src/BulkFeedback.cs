/*
 * Collects the counts for one store or restock batch and shows a toast when it ends. Creating one
 * makes it the batch that Track attaches replies to. Dispose clears that, marks it finished and
 * shows the message, which reads as in progress while replies are pending; the reply that clears
 * the last ticket then shows the final toast.
 */
using System;

namespace CyriBex.Inventory
{
    internal sealed class BulkFeedback : IDisposable
    {
        private static BulkFeedback _current;

        private readonly bool _restock;
        private readonly BulkActionRules _counts = new BulkActionRules();
        private bool _finished;

        internal BulkFeedback(bool restock)
        {
            _restock = restock;
            // A newer batch replaces this one as current, but replies already tracked still reach
            // this batch through their closures.
            _current = this;
        }

        internal void Add(Container chest, int amount)
        {
            // The chest key is the ZDOID string, the same form Track uses, so a chest counted by
            // both paths counts once.
            _counts.Add(chest.m_nview.GetZDO().m_uid.ToString(), amount);
        }

        // Each reply settles the batch that asked for it, so a late reply never
        // counts toward a newer batch.
        internal static Action<int> Track(long ticket, ZDOID chest)
        {
            var batch = _current;
            if (batch == null)
            {
                // With no open batch there is nothing to count, so no callback is returned.
                return null;
            }
            batch._counts.Ask(ticket, chest.ToString());
            return amount =>
            {
                int pendingBefore = batch._counts.Pending;
                batch._counts.Settle(ticket, amount);
                // Replies before Dispose only count; the toast comes only from the reply that
                // clears the last pending ticket afterwards.
                if (batch._finished && pendingBefore > 0 && batch._counts.Pending == 0)
                {
                    Layout3.Toast(batch._counts.Message(batch._restock));
                }
            };
        }

        public void Dispose()
        {
            if (_current == this)
            {
                _current = null;
            }
            _finished = true;
            Layout3.Toast(_counts.Message(_restock));
        }
    }
}

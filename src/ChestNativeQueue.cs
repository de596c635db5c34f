/*
 * Holds values in FIFO order while capping their number and total bytes. Add turns away a (sender,
 * message) pair it has already seen. Only accepted pairs are remembered, because the duplicate
 * check runs last. Once more than RecentMessages pairs are kept, the oldest is forgotten and may
 * be accepted again. Drain runs queued values in order for as long as ready() holds.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Inventory
{
    /// native RPCs waiting out a chest's quiet period, bounded in count and bytes and
    /// deduplicated by sender and message id over a recent window.
    public sealed class ChestNativeQueue<T>
    {
        private readonly Queue<Tuple<T, int>> _pending = new Queue<Tuple<T, int>>();
        private readonly HashSet<Tuple<long, long>> _seen = new HashSet<Tuple<long, long>>();
        private readonly Queue<Tuple<long, long>> _recent = new Queue<Tuple<long, long>>();
        private int _bytes;

        public int Count { get { return _pending.Count; } }

        public bool Add(long sender, long message, int bytes, T value)
        {
            var key = Tuple.Create(sender, message);
            if (bytes < 0 || bytes > ChestNativeRules.MaxBytes || _pending.Count >= ChestNativeRules.MaxPending
                || _bytes + bytes > ChestNativeRules.MaxBytes || !_seen.Add(key)) return false;
            _recent.Enqueue(key);
            // On the 257th accepted pair, the first pair leaves both the set and the queue.
            if (_recent.Count > ChestNativeRules.RecentMessages) _seen.Remove(_recent.Dequeue());
            _bytes += bytes;
            _pending.Enqueue(Tuple.Create(value, bytes));
            return true;
        }

        public void Drain(Func<bool> ready, Action<T> execute)
        {
            while (_pending.Count > 0 && ready())
            {
                var front = _pending.Dequeue();
                // The bytes are released before execute runs, so a throwing execute still leaves
                // the count correct for the removed item.
                _bytes -= front.Item2;
                execute(front.Item1);
            }
        }
    }
}

using System;

namespace CyriBex.Inventory
{
    /// when a handback may be released: the start of its quiet period, moved on by each
    /// revision not seen before.
    public sealed class ChestNativeQuiet
    {
        private double _since;
        private uint _revision;
        private bool _seen;
        public double Since { get { return _since; } }

        public void Touch(double now)
        {
            // Unlike See, this moves the start whatever the revision.
            _since = now;
        }

        public void See(uint revision, double now)
        {
            // The first revision always starts the period, and seeing the same one again leaves
            // it.
            if (_seen && revision == _revision) return;
            _seen = true;
            _revision = revision;
            _since = now;
        }

        /// <summary>
        /// Never negative, even when now is earlier than the start; before any call the start is 0.
        /// </summary>
        public double For(double now) => Math.Max(0, now - _since);
    }
}

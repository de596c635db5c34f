/*
 * Remembers the last refusal logged per chest, so each cause is logged once while the chest stays
 * open. Opening the chest again forgets it, so the next refusal is logged anew.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Inventory
{
    public sealed class ChestRefusalLog
    {
        private readonly Dictionary<string, ChestRefusal> _last = new Dictionary<string, ChestRefusal>(StringComparer.Ordinal);

        public void Opened(string chest) => _last.Remove(chest);

        /// <summary>
        /// True when this cause is new for the chest; the cause is then remembered.
        /// </summary>
        public bool First(string chest, ChestRefusal cause)
        {
            if (_last.TryGetValue(chest, out var last) && last == cause) return false;
            _last[chest] = cause;
            return true;
        }

        public void Clear() => _last.Clear();
    }
}

// Stands in for the core plug-in's key actions: an action is registered under an id with a default
// binding such as "Ctrl+Q", a settings row may rebind it, and Press runs the action whose binding
// was pressed (the host calls it where the game would read the keyboard).
using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    public static class Keys
    {
        sealed class Entry
        {
            public string Default, Binding;
            public Action Pressed;
        }

        static readonly Dictionary<string, Entry> _actions = new Dictionary<string, Entry>();

        public static void Register(string id, string binding, Action pressed)
        {
            _actions[id] = new Entry { Default = binding, Binding = binding, Pressed = pressed };
            Ledger.Add("key " + id, delegate { _actions.Remove(id); });
        }

        internal static string Default(string id) => _actions.TryGetValue(id, out var entry) ? entry.Default : "";

        internal static void Bind(string id, string binding)
        {
            if (_actions.TryGetValue(id, out var entry)) entry.Binding = binding;
        }

        // Runs every action bound to the binding; false when none is.
        public static bool Press(string binding)
        {
            bool any = false;
            foreach (var entry in new List<Entry>(_actions.Values))
            {
                if (!string.Equals(entry.Binding, binding, StringComparison.OrdinalIgnoreCase) || entry.Pressed == null) continue;
                any = true;
                entry.Pressed();
            }
            return any;
        }
    }
}

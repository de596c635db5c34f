// Stands in for the core plug-in's key actions: an action is registered under an id with a default
// binding such as "Ctrl+Q", a settings row may rebind it, and Press runs the action whose binding
// was pressed (the host calls it where the game would read the keyboard). Hold tells which
// bindings the host keeps held down. A key scoped to the inventory or its panels acts only while it is open.
using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    // Where a key acts: anywhere, or only while the inventory (with its panels) is open.
    public enum KeyScope
    {
        Global,
        Inventory,
        Panels,
    }

    public static class Keys
    {
        sealed class Entry
        {
            public string Default, Binding;
            public Action Pressed;
            public KeyScope Scope;
        }

        static readonly Dictionary<string, Entry> _actions = new Dictionary<string, Entry>();
        static readonly HashSet<string> _held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Fires when an action's binding changes.
        public static event Action BindingsChanged;

        // True while a settings row waits for a key to bind; nothing rebinds by capture here.
        public static bool Capturing { get; internal set; }

        public static void Register(string id, string binding, Action pressed, KeyScope scope = KeyScope.Global)
        {
            _actions[id] = new Entry { Default = binding, Binding = binding, Pressed = pressed, Scope = scope };
            Ledger.Add("key " + id, delegate { _actions.Remove(id); });
        }

        // Registers an action that several modules may share: a later registration adds its handler.
        public static void RegisterShared(string id, string binding, Action pressed)
        {
            if (!_actions.TryGetValue(id, out var entry)) { Register(id, binding, pressed); return; }
            entry.Pressed += pressed;
            Ledger.Add("key " + id, delegate { entry.Pressed -= pressed; });
        }

        internal static string Default(string id) => _actions.TryGetValue(id, out var entry) ? entry.Default : "";

        internal static void Bind(string id, string binding)
        {
            if (!_actions.TryGetValue(id, out var entry) || entry.Binding == binding) return;
            entry.Binding = binding;
            BindingsChanged?.Invoke();
        }

        // The binding an action is bound to as shown to the player, or "" when it has none.
        public static string BindingText(string id) => _actions.TryGetValue(id, out var entry) ? entry.Binding ?? "" : "";

        // Whether the action's binding is held down; an action without a binding answers unbound.
        public static bool Held(string id, bool unbound)
        {
            if (!_actions.TryGetValue(id, out var entry) || string.IsNullOrEmpty(entry.Binding)) return unbound;
            return _held.Contains(entry.Binding);
        }

        // The host holds a binding down or lets it go.
        public static void Hold(string binding, bool down)
        {
            if (down) _held.Add(binding);
            else _held.Remove(binding);
        }

        // Runs every action bound to the binding; false when none is.
        public static bool Press(string binding)
        {
            bool any = false;
            foreach (var entry in new List<Entry>(_actions.Values))
            {
                if (!string.Equals(entry.Binding, binding, StringComparison.OrdinalIgnoreCase) || entry.Pressed == null) continue;
                if (entry.Scope != KeyScope.Global && !InventoryGui.IsVisible()) continue;
                any = true;
                entry.Pressed();
            }
            return any;
        }
    }
}

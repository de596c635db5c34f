// Stands in for the core plug-in's ledger of undo actions: each feature adds what undoes it,
// and Undo runs them newest first.
using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    public static class Ledger
    {
        static readonly List<KeyValuePair<string, Action>> _entries = new List<KeyValuePair<string, Action>>();

        public static int Count => _entries.Count;

        public static void Add(string name, Action undo) => _entries.Add(new KeyValuePair<string, Action>(name, undo));

        // Undo for state built while the game runs (caches, per-player data); undone as Add's are.
        public static void AddRuntime(string name, Action undo) => Add(name, undo);

        // Runs every undo action, newest first, and empties the ledger; one failing action does not stop the rest.
        public static void Undo()
        {
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                var entry = _entries[i];
                _entries.RemoveAt(i);
                try { entry.Value(); }
                catch (Exception e) { System.Console.WriteLine("[Error] undo " + entry.Key + ": " + e.Message); }
            }
        }
    }
}

// Stands in for the core plug-in's log, its module start and end, and its ledger helpers that
// undo a Harmony instance's patches or destroy an added component when the module ends.
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core
{
    public static class MwLog
    {
        static readonly HashSet<string> _warned = new HashSet<string>();

        public static bool ShowDebug { get; set; }

        public static void Debug(string message) { if (ShowDebug) Write("Debug", message); }
        public static void Info(string message) => Write("Info", message);
        public static void Warn(string message) => Write("Warning", message);
        public static void Error(string message) => Write("Error", message);

        // Warns once per key until the module ends.
        public static void WarnOnce(string key, string message)
        {
            if (_warned.Add(key)) Warn(message);
        }

        static void Write(string level, string message) => System.Console.WriteLine("[" + level + "] " + message);

        internal static void Forget() => _warned.Clear();
    }

    public static class LedgerTrack
    {
        public static void Patch(Harmony harmony, string name) => Ledger.Add(name, delegate { harmony.UnpatchAll(harmony.Id); });

        public static void Object(Component component, string name) => Ledger.Add(name, delegate { UnityEngine.Object.Destroy(component); });
    }

    // Starts a module's Init, and when the module ends undoes everything its ledger holds.
    public static class ModuleLife
    {
        static readonly HashSet<string> _running = new HashSet<string>();

        public static void Start(string module, Action init)
        {
            if (!_running.Add(module)) return;
            try { init(); }
            catch (Exception e) { MwLog.Error(module + " did not start: " + e); }
        }

        public static void Leaving(string module) => End(module);

        public static void End(string module)
        {
            if (!_running.Remove(module)) return;
            Ledger.Undo();
            MwLog.Forget();
        }
    }
}

// Stands in for the core plug-in's hook fallback: a feature whose start or code rewrite fails is
// left off with a warning, and the rest of the module starts as usual.
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CyriBex.Core
{
    public static class HookFallback
    {
        public static bool Install(SettingsPage page, string feature, Action init)
        {
            try { init(); return true; }
            catch (Exception e)
            {
                MwLog.Warn(feature + " is off: it could not start (" + e.GetType().Name + ": " + e.Message + ")");
                return false;
            }
        }

        // A transpiler that did not find its place hands back the method's code unchanged.
        public static IEnumerable<CodeInstruction> Unchanged(IEnumerable<CodeInstruction> codes, string feature, string method, string what)
        {
            MwLog.WarnOnce("hook:" + feature + ":" + method, feature + ": " + method + " did not match, so " + what + " is off");
            return codes;
        }
    }
}

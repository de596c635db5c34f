// Stands in for the core plug-in's module-set parity: which modules and protocol versions this
// machine runs, and what the server and each client run. Every peer here is this same process,
// so the server and clients run exactly the modules and protocols registered on this machine.
using System.Collections.Generic;

namespace CyriBex.Core
{
    public enum ModulePresence
    {
        Unknown,
        Present,
        Absent,
        On = Present,
        Unsupported = Absent,
    }

    // Whether the server anchors the core's shared state (it runs a module) or not.
    public enum ServerPresence
    {
        Unknown,
        Anchor,
        Absent,
        Required = Anchor,
        Unrequired = Absent,
    }

    public static class ModuleSetParity
    {
        static readonly Dictionary<string, Dictionary<string, string>> _modules = new Dictionary<string, Dictionary<string, string>>();

        public static ServerPresence Presence => ZNet.instance == null ? ServerPresence.Unknown : _modules.Count > 0 ? ServerPresence.Anchor : ServerPresence.Absent;

        public static void RegisterProtocol(string module, string name, string version)
        {
            if (!_modules.TryGetValue(module, out var protocols)) _modules[module] = protocols = new Dictionary<string, string>();
            protocols[name] = version;
        }

        public static void UnregisterProtocol(string module, string name)
        {
            if (!_modules.TryGetValue(module, out var protocols)) return;
            protocols.Remove(name);
            if (protocols.Count == 0) _modules.Remove(module);
        }

        static ModulePresence Local(string module) => _modules.ContainsKey(module) ? ModulePresence.Present : ModulePresence.Absent;

        static string LocalProtocol(string module, string name) => _modules.TryGetValue(module, out var p) && p.TryGetValue(name, out var v) ? v : null;

        public static ModulePresence ServerModule(string module) => ZNet.instance == null ? ModulePresence.Unknown : Local(module);

        public static string ServerProtocol(string module, string name) => ZNet.instance == null ? null : LocalProtocol(module, name);

        public static ModulePresence ClientModule(ZRpc rpc, string module) => rpc == null ? ModulePresence.Unknown : Local(module);

        public static string ClientProtocol(ZRpc rpc, string module, string name) => rpc == null ? null : LocalProtocol(module, name);
    }
}

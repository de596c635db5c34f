// Stands in for the core plug-in's routed-call guard: the routed methods a module names are
// taken only from the peer they arrived from (a claimed sender that is not the arrival peer is
// dropped).
using System.Collections.Generic;

namespace CyriBex.Core
{
    public static class RoutedRpcGuard
    {
        static readonly HashSet<int> _guarded = new HashSet<int>();

        public static void Register(params string[] methods)
        {
            foreach (var method in methods)
            {
                int hash = method.GetStableHashCode();
                if (_guarded.Add(hash)) Ledger.Add("routed guard " + method, delegate { _guarded.Remove(hash); });
            }
        }

        // Whether a routed package that came in on rpc may be handled.
        public static bool Admits(ZRoutedRpc routed, ZRpc rpc, ZPackage pkg) =>
            !RoutedSender.TryPeek(pkg, _guarded, out _, out long sender) || RoutedSenderRules.ArrivedFrom(sender, RoutedSender.ArrivalPeer(routed, rpc));
    }
}

// Stands in for the core plug-in's routed-sender reader: it peeks at a routed call's package for
// the method hash and the sender it claims (without moving the read position), and names the peer
// the package really arrived from.
using System.Collections.Generic;

namespace CyriBex.Core
{
    public static class RoutedSender
    {
        // A routed package starts with message id, sender, target, target object and method hash.
        public static bool TryPeek(ZPackage pkg, out int methodHash, out long sender)
        {
            methodHash = 0;
            sender = 0L;
            if (pkg == null) return false;
            int start = pkg.GetPos();
            try
            {
                pkg.ReadLong();
                sender = pkg.ReadLong();
                pkg.ReadLong();
                pkg.ReadZDOID();
                methodHash = pkg.ReadInt();
                return true;
            }
            catch (System.Exception) { methodHash = 0; sender = 0L; return false; }
            finally { pkg.SetPos(start); }
        }

        // As above, and only for calls whose method is one of the guarded ones.
        public static bool TryPeek(ZPackage pkg, ISet<int> guarded, out int methodHash, out long sender) =>
            TryPeek(pkg, out methodHash, out sender) && guarded != null && guarded.Contains(methodHash);

        // The peer on whose connection the call came in; a call made on this machine comes from here.
        public static long ArrivalPeer(ZRoutedRpc routed, ZRpc rpc)
        {
            if (rpc == null) return ZDOMan.GetSessionID();
            var peer = ZNet.instance?.GetPeers().Find(p => p.m_rpc == rpc);
            return peer?.m_uid ?? 0L;
        }
    }
}

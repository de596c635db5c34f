// Stands in for the core plug-in's routed-sender rules: versioned RPC names and the checks that a
// routed call came from the peer it claims, and that a peer speaks the same protocol.
namespace CyriBex.Core
{
    public static class RoutedSenderRules
    {
        // The protocol number is part of the name, so peers on another protocol never meet.
        public static string Name(string baseName, int protocol) => baseName + "_v" + protocol;

        // Unguarded calls are taken as they come; guarded ones only from the claimed sender.
        public static bool Authentic(bool guarded, long claimed, long actual) => !guarded || claimed == actual;

        // The server is always trusted; another peer only when it vouched for this protocol.
        public static bool Trusted(bool isServer, int vouched, int protocol) => isServer || vouched == protocol;

        // A call counts only when its claimed sender is a real peer and the one it arrived from.
        public static bool ArrivedFrom(long claimed, long arrival) => claimed != 0L && claimed == arrival;
    }
}

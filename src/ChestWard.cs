using System;
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    /// <summary>One answer per player for the length of a request.</summary>
    public sealed class ChestWardRequest
    {
        readonly Dictionary<long, bool> _verdicts = new Dictionary<long, bool>();
        /// <summary>
        /// Must be called at the start of each request, or verdicts carry over from the last one.
        /// </summary>
        public void Begin() => _verdicts.Clear();

        /// <summary>Reads each player's verdict at most once per request.</summary>
        public bool Check(long player, Func<bool> read)
        {
            // read runs once per player per request. Later checks reuse the cached verdict even if
            // it would now differ.
            if (!_verdicts.TryGetValue(player, out bool verdict)) _verdicts[player] = verdict = read();
            return verdict;
        }
    }

    /// <summary>Small decisions that matter for the wire contract.</summary>
    public static class ChestWordRules
    {
        /// <summary>Keeps the protocol; a matching one says hello when the gate allows, any other forgets the
        /// session and hides a shared view.</summary>
        public static void Vouch(int protocol, Func<bool> sharedOpen, Action<int> keep, Func<bool> gate, Action hello, Action forgetSession, Action hide)
        {
            // Whether a shared view is open is read before keep stores the new protocol.
            var shared = sharedOpen();
            keep(protocol);
            // The gate is read only after keep has stored the protocol.
            var supervised = gate();
            // Only protocol 12 keeps the session. A match says hello only when the gate allows.
            if (protocol == 12) { if (supervised) hello(); return; }

            forgetSession();
            if (shared) hide();
        }

        public static void Boot(long session, Func<bool> gate, Action<long> keep)
        { if (gate()) keep(session); }

        /// <summary>
        /// Version 0 is always kept. Any other needs the gate.
        /// </summary>
        public static void Operations(int version, Func<bool> gate, Action<int> keep)
        { if (version == 0 || gate()) keep(version); }

        public static void Hello(int protocol, bool ready, Func<bool> gate, Action capable, Action answer)
        {
            // Gate, matching protocol and readiness are all required. capable always precedes
            // answer.
            if (!gate() || protocol != 12 || !ready) return;
            capable();
            answer();
        }
    }
}

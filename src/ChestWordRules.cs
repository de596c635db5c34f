/*
 * Handshake steps keyed on the protocol value 12, each storing or acting only when its gate
 * allows. Vouch reads the shared-open state before storing the protocol. A value of 12 sends hello
 * through the gate; any other value forgets the session and hides a shared view that was open.
 */
using System;

namespace CyriBex.Inventory;

public static class ChestWordRules
{
    public static void Vouch(
        int protocol,
        Func<bool> sharedOpen,
        Action<int> keep,
        Func<bool> gate,
        Action hello,
        Action forgetSession,
        Action hide)
    {
        bool visible = sharedOpen();
        keep(protocol);
        bool open = gate();
        if (protocol == 12)
        {
            if (open) hello();
        }
        else
        {
            forgetSession();
            if (visible) hide();
        }
    }

    public static void Boot(long session, Func<bool> gate, Action<long> keep)
    {
        if (gate()) keep(session);
    }

    public static void Operations(int version, Func<bool> gate, Action<int> keep)
    {
        // Version 0 is always stored; any other version needs the gate.
        if (version == 0 || gate()) keep(version);
    }

    public static void Hello(
        int protocol,
        bool ready,
        Func<bool> gate,
        Action capable,
        Action answer)
    {
        if (!gate() || protocol != 12 || !ready) return;
        capable();
        answer();
    }
}

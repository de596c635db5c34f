// Stands in for the wire between the machines of a game. Every game running in this process (a
// joined player's game runs in its own load context, so only framework types cross) has a mailbox
// under its session id; a packet sent now waits there until the receiver's next frame. The server
// is the last game that listened as one.
using System;
using System.Collections.Generic;

public static class Wire
{
    static Dictionary<long, Queue<(long From, byte[] Data)>> Boxes
    {
        get
        {
            var boxes = AppDomain.CurrentDomain.GetData("stand-in wire") as Dictionary<long, Queue<(long, byte[])>>;
            if (boxes == null) AppDomain.CurrentDomain.SetData("stand-in wire", boxes = new Dictionary<long, Queue<(long, byte[])>>());
            return boxes;
        }
    }

    public static long Server
    {
        get => AppDomain.CurrentDomain.GetData("stand-in server") is long uid && Boxes.ContainsKey(uid) ? uid : 0L;
        set => AppDomain.CurrentDomain.SetData("stand-in server", value);
    }

    public static void Open(long uid) => Boxes.TryAdd(uid, new Queue<(long, byte[])>());
    public static void Close(long uid) => Boxes.Remove(uid);
    public static bool IsOpen(long uid) => Boxes.ContainsKey(uid);

    // A packet to a game that is gone is lost, as on a real wire.
    public static void Send(long to, long from, byte[] data)
    {
        if (Boxes.TryGetValue(to, out var box)) box.Enqueue((from, data));
    }

    public static bool Receive(long uid, out long from, out byte[] data)
    {
        (from, data) = (0L, null);
        if (!Boxes.TryGetValue(uid, out var box) || box.Count == 0) return false;
        (from, data) = box.Dequeue();
        return true;
    }
}

/*
 * Packs item bytes and a ledger into one stored array, followed by a trailer holding the ledger
 * length and a marker, and splits such arrays back apart. Join writes the layout that Split
 * expects, and Shown strips the ledger when a fence is set. Publish writes the proposed bytes,
 * reads them back and compares them with the proposed and the previous bytes.
 */
namespace CyriBex.Inventory;

using System;
using System.IO;
using System.Linq;

public static class ChestPublicationRules
{
    private const long Magic = 0x315854534548434DL; // MCHESTX1
    public const int MaxLedger = 524288;

    public static byte[] Join(byte[] items, byte[] ledger)
    {
        if (items == null || ledger == null || ledger.Length > MaxLedger)
            throw new ArgumentException("chest publication");
        using (var stream = new MemoryStream())
        using (var writer = new BinaryWriter(stream))
        {
            // BinaryWriter writes arrays raw with no length prefix, so the ledger length in the
            // trailer is the only boundary between the two parts.
            writer.Write(items);
            writer.Write(ledger);
            writer.Write(ledger.Length);
            writer.Write(Magic);
            return stream.ToArray();
        }
    }

    public static bool Split(byte[] stored, out byte[] items,
        out byte[] ledger)
    {
        items = stored; ledger = null;
        // An array without the 12-byte trailer or without the marker is treated as plain items
        // with no ledger.
        if (stored == null || stored.Length < 12 ||
            BitConverter.ToInt64(stored, stored.Length - 8) != Magic)
            return false;
        int length = BitConverter.ToInt32(stored, stored.Length - 12);
        if (length < 0 || length > MaxLedger ||
            length > stored.Length - 12) { items = null; return true; }
        // For example, 30 stored bytes with a length of 6 give 12 item bytes followed by 6 ledger
        // bytes.
        items = new byte[stored.Length - 12 - length];
        ledger = new byte[length];
        Buffer.BlockCopy(stored, 0, items, 0, items.Length);
        Buffer.BlockCopy(stored, items.Length, ledger, 0, length);
        return true;
    }

    public static byte[] Shown(byte[] stored, int fence)
    {
        // A zero fence, an unmarked array or a bad length all return the stored bytes unchanged.
        return stored != null && fence != 0 && Split(stored,
            out byte[] items, out byte[] ledger) && items != null ?
            items : stored;
    }

    public static bool Same(byte[] a, byte[] b)
    {
        return a == b || a != null && b != null && a.SequenceEqual(b);
    }

    public static ChestPublication Publish(byte[] before, byte[] proposed,
        Action<byte[]> write, Func<byte[]> read)
    {
        // A failed write is not reported here; the read-back decides. When proposed equals before,
        // Committed wins because it is checked first.
        try { write(proposed); }
        catch (Exception) { }
        byte[] now;
        try { now = read(); }
        catch (Exception) { return ChestPublication.Uncertain; }
        if (Same(now, proposed)) return ChestPublication.Committed;
        if (!Same(now, before)) return ChestPublication.Uncertain;
        return ChestPublication.Unchanged;
    }
}

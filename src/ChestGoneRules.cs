using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyriBex.Inventory {
  public static class ChestGoneRules {
    public const int MaxEntries = 4096;

    /// A marker count above the cap, or a byte estimate beyond the given
    /// limit, means the evidence may not fit: stay distrustful.
    public static bool CanScopeUncertainty(int markers, long bytes,
                                           long maxBytes) {
      return markers <= MaxEntries && bytes <= maxBytes;
    }
    /// Resolve the pending entries of one chest with what the ledger holds for
    /// this sender. When the ledger is complete, entries without a valid reply
    /// are resolved as late; otherwise they stay pending. Returns how many
    /// outcomes were settled.
    public static int Resolve<T>(ChestPending<T> pending,
        Func<ChestPending<T>.Entry,bool> ofChest, long sender,
        IEnumerable<ChestReply> ledger, bool complete = true) {
      // A null ledger counts as empty; null rows and other senders' rows are ignored.
      List<ChestReply> mine = (ledger ?? Enumerable.Empty<ChestReply>())
          .Where(r => r != null && r.Sender == sender).ToList();
      int resolved = 0;
      // The loop runs over a copy, so Entries may change during the pass.
      foreach (ChestPending<T>.Entry e in pending.Entries.ToList()) {
        if (e.Outcome != null || !ofChest(e)) continue;
        // With duplicate ids, the first row wins.
        ChestReply mark = mine.FirstOrDefault(r => r.Id == e.Id);
        if (mark == null || !ChestShareRules.ValidOutcome(e.Kind, e.Amount, mark)) {
          // Without a complete ledger, a missing reply may still arrive, so the entry stays
          // pending.
          if (!complete) continue;
          mark = new ChestReply { Id = e.Id, Kind = e.Kind, Sender = sender,
                                  Late = true };
        }
        if (pending.Receive(mark)) resolved++;
      }
      return resolved;
    }

    /// A claimed owner is trusted only when it matches the last seen owner.
    public static bool Trusted(long claimedOwner, long lastSeenOwner) {
      // Zero means no owner has been seen, and it is never trusted, not even for a claim of zero.
      return lastSeenOwner != 0 && claimedOwner == lastSeenOwner;
    }
    /// A request relayed by the server is accepted only as the server's own;
    /// a direct one must come from the trusted owner.
    public static bool Accepts(long sender, long serverPeer, bool viaServer,
                               long lastSeenOwner) {
      if (!viaServer) return Trusted(sender, lastSeenOwner);
      // An unknown server peer (zero) rejects every relayed request.
      return serverPeer != 0L && sender == serverPeer;
    }

    /// Fail closed: announce only a ledger that was read and where every row
    /// names a sender.
    public static bool CanAnnounce(bool ledgerRead, IEnumerable<ChestReply> ledger) {
      // An empty ledger that was read may still be announced.
      return ledgerRead && ledger != null && ledger.All(r => r != null && r.Sender != 0L);
    }

    /// The packet to send this player, holding only their own replies, or
    /// nothing when it would exceed the entry or size limit.
    public static byte[] PacketFor(IEnumerable<ChestReply> ledger, long sender) {
      List<ChestReply> mine = ForSender(ledger, sender);
      // The decoder refuses more than MaxEntries, so such a packet is never sent.
      if (mine.Count > MaxEntries) return null;
      byte[] packet = Encode(mine.ToArray());
      // The packet is kept under the 1048576-byte limit that TryDecode enforces.
      return packet.Length <= 1048512 ? packet : null;
    }

    /// This player's rows of the record store and of the closed book, the record's first; a book
    /// row is added only for an id not already present. A null list counts as empty.
    public static List<ChestReply> Merge(IEnumerable<ChestReply> record, IEnumerable<ChestReply> book, long sender) {
      List<ChestReply> merged = ForSender((record ?? Enumerable.Empty<ChestReply>()).Where(r => r != null), sender);
      HashSet<long> ids = new HashSet<long>(merged.Select(r => r.Id));
      foreach (ChestReply r in ForSender((book ?? Enumerable.Empty<ChestReply>()).Where(r => r != null), sender))
        if (ids.Add(r.Id)) merged.Add(r);
      return merged;
    }

    public static List<ChestReply> ForSender(IEnumerable<ChestReply> ledger, long sender) {
      return ledger.Where(r => r.Sender == sender).ToList();
    }
    public static byte[] Encode(ChestReply[] replies) {
      using (MemoryStream m = new MemoryStream())
      using (BinaryWriter w = new BinaryWriter(m)) {
        // Each reply is id 8, kind 4, amount 4, late 1 and length 4 bytes, then its data. Sender
        // is not written; TryDecode takes it from its caller.
        w.Write(replies.Length);
        foreach (ChestReply r in replies) {
          w.Write(r.Id); w.Write((int)r.Kind); w.Write(r.Amount);
          w.Write(r.Late);
          byte[] d = r.Data as byte[] ?? new byte[0];
          w.Write(d.Length); w.Write(d);
        }
        w.Flush();
        return m.ToArray();
      }
    }
    public static bool TryDecode(byte[] bytes, long sender, out List<ChestReply> replies) {
      replies = null;
      if (bytes == null || bytes.Length < 4 || bytes.Length > 1048576) return false;
      try {
        using (BinaryReader r = new BinaryReader(new MemoryStream(bytes))) {
          int count = r.ReadInt32();
          if (count < 0 || count > MaxEntries) return false;
          List<ChestReply> parsed = new List<ChestReply>();
          for (int i = 0; i < count; i++) {
            ChestReply c = new ChestReply {
              Id = r.ReadInt64(), Kind = (ReqKind)r.ReadInt32(),
              Amount = r.ReadInt32(), Sender = sender
            };
            byte late = r.ReadByte();
            if (late > 1) return false;
            c.Late = late == 1;
            int len = r.ReadInt32();
            // The length is checked against the bytes left before ReadBytes, so a bogus length
            // cannot force a large allocation.
            if (len < 0 || len > 1048576 || len > bytes.Length - r.BaseStream.Position)
              return false;
            c.Data = r.ReadBytes(len);
            if (c.Id <= 0 || c.Amount < 0 || !ChestOperationRules.Kind(c.Kind) ||
                (c.Late && c.Amount != 0)) return false;
            parsed.Add(c);
          }
          // Trailing bytes make the packet invalid.
          if (r.BaseStream.Position != bytes.Length) return false;
          replies = parsed;
          return true;
        }
      } catch (Exception e) when (e is IOException || e is InvalidDataException ||
        e is ArgumentException || e is OverflowException) {
        return false;
      }
    }
  }
}

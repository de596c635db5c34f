/*
 * Encodes and decodes receipt id lists. Decides when to save early, when a receipt is settled,
 * when to resend, and whether there is room for more requests. The request limits are AckLedger's
 * MaxOwed and MaxPending, less a reservation per purpose from ChestShareRules; room per chest is
 * capped separately by OwnerRoom.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    // Receipt encoding, early-save timing and send rules for the client's
    // settlement receipts. Deterministic rules so the behaviour is testable
    // without a process, message bus or filesystem.
    public static class ChestAckRules
    {
        /// <summary>
        /// At most 256 ids per message.
        /// </summary>
        public const int MaxIds = 256;
        public const int EarlySaveAt = 64; public const double EarlySaveEvery = 300.0;
        /// <summary>
        /// Seconds after sending before an unseen receipt counts as settled.
        /// </summary>
        public const double Lag = 10.0;
        // How long a settlement question waits before it is sent again.
        public const double Resend = 2.0;

        public static byte[] Encode(IEnumerable<long> ids)
        {
            // Ids beyond MaxIds are dropped without notice, and the count written matches what
            // follows.
            var list = ids.Take(MaxIds).ToList();
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // Layout: a 32-bit count, then each id as 64 bits, in BinaryWriter's little-endian
                // order. Two ids make 20 bytes.
                w.Write(list.Count);
                foreach (var id in list) w.Write(id);
                w.Flush(); return ms.ToArray();
            }
        }

        public static bool TryDecode(byte[] bytes, out List<long> ids)
        {
            ids = null;
            // Length checks before any reading bound the input to 4 through 2052 bytes.
            if (bytes == null || bytes.Length < 4 || bytes.Length > 4 + 8 * MaxIds) return false;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(bytes)))
                {
                    int count = r.ReadInt32();
                    // The count must account for every byte exactly, so trailing or missing data
                    // is refused.
                    if (count < 0 || count > MaxIds || bytes.Length != 4 + 8 * count) return false;
                    var list = new List<long>();
                    for (int i = 0; i < count; i++)
                    {
                        long id = r.ReadInt64();
                        // A zero or negative id rejects the whole message, and ids stays null.
                        if (id <= 0) return false;
                        list.Add(id);
                    }
                    ids = list; return true;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is EndOfStreamException) { return false; }
        }

        // Early save once enough unwritten answers wait, when it is due and
        // no inventory, world save or combat is in progress.
        public static bool EarlySaveDue(bool unwritten, int waiting, double now, double next, bool inventoryOpen, bool worldSaving, bool inCombat)
        {
            return unwritten && waiting >= EarlySaveAt && now >= next && !inventoryOpen && !worldSaving && !inCombat;
        }

        // The deepest count of one chest across the open and owed entries.
        public static int MostWaiting(IEnumerable<KeyValuePair<long, uint>> open, IEnumerable<KeyValuePair<long, uint>> owed)
        {
            // Entries are counted by the pair of chest user and chest object.
            var depth = new Dictionary<KeyValuePair<long, uint>, int>();
            int max = 0;
            foreach (var k in (open ?? Enumerable.Empty<KeyValuePair<long, uint>>())
                .Concat(owed ?? Enumerable.Empty<KeyValuePair<long, uint>>()))
            {
                // Example: open holding chest A twice and owed holding A once gives 3.
                depth.TryGetValue(k, out int c); depth[k] = c = c + 1;
                if (c > max) max = c;
            }
            return max;
        }

        // Bytewise suffix test: saved must end with playerData, preceded by
        // its length as a 32-bit integer.
        public static bool SavedHolds(byte[] saved, byte[] playerData)
        {
            if (saved == null || playerData == null || saved.Length < playerData.Length + 4) return false;
            // Example: 10 bytes of player data in a 30-byte save start at 20, so the four bytes at
            // 16 must read 10.
            int tail = saved.Length - playerData.Length;
            if (BitConverter.ToInt32(saved, tail - 4) != playerData.Length) return false;
            for (int i = 0; i < playerData.Length; i++) if (saved[tail + i] != playerData[i]) return false;
            return true;
        }

        // A reply is owed until it is closed.
        public static bool Owed(ChestReply outcome) { return outcome != null && !outcome.Closed; }
        // Pending is bounded at 512 and owed at 8192, each less what other
        // transfers reserve.
        public static bool MayRequest(int outstanding, int pending, int purpose = 0)
        {
            // Example with no reservation: outstanding 8000 and pending 200 is refused, because
            // 200 is not below 8192 - 8000 = 192.
            int reserved = ChestShareRules.ReservedForOtherTransfers(purpose);
            int ownerOutstanding = AckLedger.MaxOwed - reserved;
            return pending < AckLedger.MaxPending - reserved &&
                outstanding < ownerOutstanding && pending < ownerOutstanding - outstanding;
        }

        /// <summary>
        /// Prompt only before the first save, and only while the chest is still present.
        /// </summary>
        public static bool Prompt(bool everSaved, bool gone = false) { return !everSaved && !gone; }

        // A receipt no longer held is settled once seen, or once Lag has
        // passed since it was sent.
        public static bool Settled(bool held, bool seen, double sentAt, double now)
        {
            // A receipt never sent (sentAt 0) settles only when seen. Example: one sent at 5 and
            // no longer held settles from 15 on.
            return !held && (seen || sentAt > 0 && now - sentAt >= Lag);
        }

        // The first send is immediate; a dropped one resends no sooner than
        // 2 s.
        public static bool SendDue(double lastSent, double now)
        {
            // A lastSent of 0 means never sent.
            return lastSent <= 0 || now - lastSent >= Resend;
        }

        // Room while a chest's pending and owed entries stay below the limit.
        public static bool OwnerRoom(int pendingForChest, int owedForChest)
        {
            // Negative counts never get room.
            return pendingForChest >= 0 && owedForChest >= 0 && pendingForChest + owedForChest < 2944;
        }

        // The owed ids that this player's replies in the ledger still hold.
        public static List<long> StillHeld(IEnumerable<long> owed, IEnumerable<ChestReply> ledger, long player)
        {
            // Only replies from this player count. The result keeps owed's order and any
            // duplicates.
            var held = new HashSet<long>(ledger.Where(r => r.Sender == player).Select(r => r.Id));
            return owed.Where(held.Contains).ToList();
        }
    }
}

using System;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    /// a close that may fail between the chest file and its book, truthfully: only once the
    /// chest is confirmed to hold its proposed bytes is the close committed; otherwise
    /// the pre-close bytes are held as recovery and the close is marked inconclusive.
    public sealed class ChestNativeClose
    {
        public byte[] Before { get; private set; }
        public byte[] Items { get; private set; }
        public byte[] Ledger { get; private set; }
        public ChestLedger Book { get; private set; }
        public bool Confirmed { get; private set; }

        /// whether the hold actually landed; on a false the close is not marked uncertain.
        public bool Hold(Action<byte[]> writeRecovery, Func<byte[]> readRecovery, Action markUncertain)
        {
            try
            {
                // The recovery must read back equal before the close is marked uncertain, and a
                // failed or differing write leaves the mark untouched.
                writeRecovery(Before);
                if (!ChestPublicationRules.Same(Before, readRecovery())) return false;
                markUncertain();
                return true;
            }
            catch (Exception) { return false; }
        }

        public static ChestNativeClose Read(byte[] stored, bool uncertain)
        {
            // An uncertain close, empty items or an unreadable ledger body yields no close at all.
            if (uncertain
                || !ChestPublicationRules.Split(stored, out var before, out var body)
                || before == null || before.Length == 0 || body == null
                || !ChestLedgerRules.TryRead(body, out var book)) return null;
            // Before keeps the stored bytes whole, and Items and Ledger are the two parts they
            // split into.
            return new ChestNativeClose { Before = stored, Items = before, Ledger = body, Book = book };
        }

        public bool Publish(Func<bool> saveBook, Action<byte[]> write, Func<byte[]> read, Action finish, Func<bool> verify)
        {
            // Once confirmed, later calls return at once without writing again.
            if (Confirmed) return true;
            try
            {
                // The book is saved before any chest bytes are published, so a failed save writes
                // nothing.
                if (!saveBook()) return false;
                if (ChestPublicationRules.Publish(Before, Items, write, read) != ChestPublication.Committed) return false;
                finish();
                // Confirmed only when verify passes and a reread matches the items; an exception
                // leaves it as it was.
                Confirmed = verify() && ChestPublicationRules.Same(Items, read());
            }
            catch (Exception) { return false; }
            return Confirmed;
        }
    }
}

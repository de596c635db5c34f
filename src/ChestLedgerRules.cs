/*
 * Writes a chest's applied replies, spent entries and a stamp as one byte array in the format -3
 * layout. Reads back that layout and two older ones, told apart by the first int: a negative value
 * is the format, and anything else is the reply count of the unversioned layout. Every count and
 * size is checked against the bytes left before anything is read or allocated. Malformed input
 * makes TryRead return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    /// a chest's replay ledger, byte for byte; the kind round-trips through its own number.
    /// format -3 is tried before the older layouts -- -2 kept a sender, 0 kept nothing.
    public static class ChestLedgerRules
    {
        public const int Format = -3;
        private const int WithSender = -2;

        public static byte[] Write(IList<ChestReply> applied, IList<ChestSpent> spent, int stamp)
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(Format);
            writer.Write(applied.Count);
            foreach (var r in applied)
            {
                // A null Data, or one that is not a byte array, is written as a zero-length
                // payload, so it reads back as an empty array.
                var data = r.Data as byte[] ?? new byte[0];
                writer.Write(r.Sender);
                writer.Write(r.Id);
                writer.Write((int)r.Kind);
                writer.Write(r.Amount);
                writer.Write(r.Late);
                writer.Write(r.Deadline);
                writer.Write(data.Length);
                writer.Write(data);
            }
            writer.Write(spent.Count);
            foreach (var s in spent)
            {
                writer.Write(s.Sender);
                writer.Write(s.Id);
                writer.Write(s.Deadline);
            }
            writer.Write(stamp);
            writer.Flush();
            return stream.ToArray();
        }

        public static bool TryRead(byte[] bytes, out ChestLedger ledger)
        {
            ledger = new ChestLedger();
            if (bytes == null) return true; // no book at all; the owner has kept none
            try
            {
                using var reader = new BinaryReader(new MemoryStream(bytes));
                var ledger_ = new ChestLedger();
                var first = reader.ReadInt32();
                // If the stream starts with 5, the version is 0 and 5 is the reply count itself.
                // If it starts with -3, the count follows in the next int.
                var version = first < 0 ? first : 0;
                if (version != 0 && version != WithSender && version != Format) return false;
                var count = version == 0 ? first : reader.ReadInt32();
                // each reply's fixed part, so a count can not claim more than the bytes hold -- never a huge allocation.
                var fixedSize = version == Format ? 37 : version == WithSender ? 29 : 21;
                // Each reply is 8+8+4+4+1+8+4 = 37 bytes in format -3, 29 in -2 without the
                // deadline, and 21 in 0 without the sender. With 100 bytes left in format -3, at
                // most 2 replies are allowed.
                if (count < 0 || count > Left(reader) / fixedSize) return false;
                for (var n = 0; n < count; n++)
                {
                    var reply = new ChestReply();
                    if (version != 0) reply.Sender = reader.ReadInt64();
                    reply.Id = reader.ReadInt64();
                    reply.Kind = (ReqKind)reader.ReadInt32();
                    reply.Amount = reader.ReadInt32();
                    reply.Late = reader.ReadBoolean();
                    if (version == Format) reply.Deadline = reader.ReadDouble();
                    var size = reader.ReadInt32();
                    // A payload is rejected above 1 MiB or beyond the bytes that remain.
                    if (size < 0 || size > 1048576 || size > Left(reader)) return false;
                    reply.Data = reader.ReadBytes(size);
                    ledger_.Applied.Add(reply);
                }
                // formats -2 and 0 had no lapse list -- they read with none.
                if (version == Format)
                {
                    var stones = reader.ReadInt32();
                    // Each spent entry is three 8-byte fields, so at most one per 24 bytes left,
                    // and never more than 512.
                    if (stones < 0 || stones > 512 || stones > Left(reader) / 24) return false;
                    for (var n = 0; n < stones; n++)
                        ledger_.Spent.Add(new ChestSpent { Sender = reader.ReadInt64(), Id = reader.ReadInt64(), Deadline = reader.ReadDouble() });
                    ledger_.Stamp = reader.ReadInt32();
                }
                // The out ledger is replaced only here, so a false result leaves the empty ledger
                // made on entry.
                ledger = ledger_;
                return true;
            }
            catch (Exception e) when (e is EndOfStreamException || e is IOException || e is ArgumentException) { return false; }
        }

        /// <summary>
        /// Counts the bytes between the current position and the end of the stream.
        /// </summary>
        private static long Left(BinaryReader reader) => reader.BaseStream.Length - reader.BaseStream.Position;
    }
}

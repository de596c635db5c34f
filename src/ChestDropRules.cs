/*
 * Formats and parses drop source strings of the form user:chest or user:chest:sender:put, and
 * settles units picked up against recorded puts. Each parser accepts only the exact text its
 * formatter would produce. Collect and Offset spread units over records in Id order, each capped
 * by the record's room. PickUp and Less build pick-up records whose request and outcome bytes are
 * parsed back through ChestShareRules before return. Restorable selects one player's well-formed
 * pick-ups that are not already held.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Inventory
{
    public static class ChestDropRules
    {
        public const string QuestionSuffix = ":drop";
        public const int MaxRecords = 512;
        /// <summary>
        /// Token(0, 0) names no sender or put, and TryToken rejects it because sender must be
        /// non-zero.
        /// </summary>
        public static readonly string ChestToken = Token(0, 0);

        /// <summary>
        /// Invariant culture keeps the digits independent of locale; user 42 and chest 7 give
        /// "42:7".
        /// </summary>
        public static string Source(long user, uint chest)
        {
            return user.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                   chest.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string Source(long user, uint chest, long sender, long put)
        {
            return Source(user, chest) + ":" + Token(sender, put);
        }

        public static bool TrySource(string text, out long user, out uint chest)
        {
            long sender, put;
            return TrySource(text, out user, out chest, out sender, out put);
        }

        /// <summary>
        /// The text is re-formatted and must match exactly. "42:7:-3:9" parses, but "042:7" or
        /// "+42:7" fail. Chest allows no sign, and a zero user or chest is rejected.
        /// </summary>
        public static bool TrySource(string text, out long user, out uint chest, out long sender,
                                     out long put)
        {
            user = 0; chest = 0; sender = 0; put = 0;
            if (string.IsNullOrEmpty(text)) return false;
            string[] parts = text.Split(':');
            if (parts.Length != 2 && parts.Length != 4) return false;
            if (!long.TryParse(parts[0], System.Globalization.NumberStyles.AllowLeadingSign,
                               System.Globalization.CultureInfo.InvariantCulture, out user) ||
                !uint.TryParse(parts[1], System.Globalization.NumberStyles.None,
                               System.Globalization.CultureInfo.InvariantCulture, out chest) ||
                user == 0 || chest == 0) return false;
            if (parts.Length == 2) return Source(user, chest) == text;
            return TryToken(parts[2] + ":" + parts[3], out sender, out put) &&
                   Source(user, chest, sender, put) == text;
        }

        public static string Token(long sender, long put)
        {
            return sender.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                   put.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool IsChestToken(string token)
        {
            return token == ChestToken;
        }

        /// <summary>
        /// Sender may be negative but not zero, put must be positive, and the text must match its
        /// canonical form.
        /// </summary>
        public static bool TryToken(string token, out long sender, out long put)
        {
            sender = 0; put = 0;
            if (string.IsNullOrEmpty(token)) return false;
            string[] parts = token.Split(':');
            return parts.Length == 2 &&
                   long.TryParse(parts[0], System.Globalization.NumberStyles.AllowLeadingSign,
                                 System.Globalization.CultureInfo.InvariantCulture, out sender) &&
                   long.TryParse(parts[1], System.Globalization.NumberStyles.None,
                                 System.Globalization.CultureInfo.InvariantCulture, out put) &&
                   sender != 0 && put > 0 && Token(sender, put) == token;
        }

        public static bool Marks(bool read, IEnumerable<ChestReply> applied)
        {
            // When nothing was read this returns true. Otherwise it needs a non-late Put reply
            // with a positive amount.
            return !read || applied != null && applied.Any(r => r != null &&
                   r.Kind == ReqKind.Put && !r.Late && r.Amount > 0);
        }

        public static bool Reference(bool read, IEnumerable<ChestReply> applied,
                                     out long sender, out long put)
        {
            sender = 0; put = 0;
            // Picks the first reply that qualifies for Marks and also has a non-zero sender and a
            // positive id.
            ChestReply reply = !read || applied == null ? null : applied.FirstOrDefault(
                r => r != null && r.Kind == ReqKind.Put && !r.Late && r.Amount > 0 &&
                     r.Sender != 0 && r.Id > 0);
            if (reply == null) return false;
            sender = reply.Sender;
            put = reply.Id;
            return true;
        }

        /// <summary>
        /// Example: before 10, left 4 gives 6. Left 10 or -1 gives 0, and whole returns all 10.
        /// </summary>
        public static int Taken(bool whole, int before, int left)
        {
            if (before <= 0) return 0;
            if (whole) return before;
            return left >= 0 && left < before ? before - left : 0;
        }

        public static void Split(int picked, bool recordable, out int recorded, out int counted)
        {
            // Negative picked counts as 0. All units go to recorded when recordable, otherwise all
            // go to counted.
            int safe = Math.Max(0, picked);
            recorded = recordable ? safe : 0;
            counted = safe - recorded;
        }

        public static List<SavedTransfer> Collect(IEnumerable<SavedTransfer> puts,
                                                  Func<SavedTransfer, int> accepted, int picked)
        {
            int left;
            return Collect(puts, accepted, picked, out left);
        }

        private static int Room(SavedTransfer put, int accepted)
        {
            // Room is max(0, min(accepted, Amount-Delivered) - Collected) - Linked, floored at 0;
            // any negative counter gives 0. Example: Amount 10, Delivered 2, accepted 6, Collected
            // 1, Linked 2 gives 3.
            return put == null || put.Collected < 0 || put.Delivered < 0 || put.Linked < 0 ? 0 :
                Math.Max(0, Math.Max(0, Math.Min(accepted, put.Amount - put.Delivered) - put.Collected) -
                            put.Linked);
        }

        /// <summary>
        /// Collected is updated in place and each record that changed is returned. left holds the
        /// units no record had room for. Example: picked 5 with rooms 3 and 4 gives 3 then 2,
        /// leaving 0.
        /// </summary>
        public static List<SavedTransfer> Collect(IEnumerable<SavedTransfer> puts,
                                                  Func<SavedTransfer, int> accepted, int picked,
                                                  out int left)
        {
            var changed = new List<SavedTransfer>();
            left = Math.Max(0, picked);
            if (puts == null || accepted == null) return changed;
            foreach (SavedTransfer put in puts.Where(p => p != null).OrderBy(p => p.Id))
            {
                if (left <= 0) break;
                int take = Room(put, accepted(put));
                if (take <= 0) continue;
                take = Math.Min(left, take);
                put.Collected += take;
                left -= take;
                changed.Add(put);
            }
            return changed;
        }

        /// <summary>
        /// Only Kind 1 puts take part. Uncompensated pick-ups with delivered units are used in Id
        /// order: a fully used one goes to emptied, and a partly used one gets a reduced copy in
        /// replaced. Example: room 5 with pickups delivering 3 and 4 empties the first and replaces
        /// the second with 2 units.
        /// </summary>
        public static void Offset(SavedTransfer put, int accepted, IEnumerable<SavedTransfer> pickups,
                                  out List<SavedTransfer> replaced, out List<SavedTransfer> emptied)
        {
            replaced = new List<SavedTransfer>();
            emptied = new List<SavedTransfer>();
            if (put == null || put.Kind != 1 || pickups == null) return;
            int room = Room(put, accepted);
            foreach (SavedTransfer pickup in pickups
                         .Where(r => r != null && r.Kind == 0 && r.Compensation == 0 && r.Delivered > 0)
                         .OrderBy(r => r.Id))
            {
                if (room <= 0) return;
                int take = Math.Min(room, pickup.Delivered);
                if (take == pickup.Delivered)
                {
                    emptied.Add(pickup);
                }
                else
                {
                    SavedTransfer less = Less(pickup, take);
                    // When no reduced copy can be built, that pick-up is skipped and counts
                    // nothing toward the put.
                    if (less == null) continue;
                    replaced.Add(less);
                }
                put.Collected += take;
                room -= take;
            }
        }

        public static SavedTransfer Less(SavedTransfer pickup, int units)
        {
            ChestRequest request;
            ChestReply applied;
            // units must lie strictly between 0 and Delivered. The rebuilt record keeps the same
            // id and generation and holds Delivered - units.
            if (pickup == null || units <= 0 || units >= pickup.Delivered ||
                !ChestShareRules.TryRequest(pickup.Wire, out request, true) ||
                !ChestShareRules.TryReply(pickup.Outcome, out applied)) return null;
            return PickUp(pickup.Id, pickup.PlayerId, pickup.WorldId, pickup.ChestUser,
                          pickup.ChestObject, pickup.DropSender, pickup.DropPut, request.Key,
                          applied.Data as byte[], pickup.Delivered - units, pickup.Generation);
        }

        public static bool MayUndo(bool ownPutBlocksUndo) { return !ownPutBlocksUndo; }

        public static SavedTransfer PickUp(long id, long player, long world, long user, uint chest,
                                           long sender, long put, string key, byte[] item,
                                           int units, long generation = 0)
        {
            // sender and put must be both set or both zero.
            if (id <= 0 || player == 0 || user == 0 || chest == 0 || !Named(sender, put) ||
                units <= 0 || string.IsNullOrEmpty(key) || item == null || item.Length == 0)
                return null;
            byte[] wire = ChestShareRules.RequestWire(new ChestRequest
            {
                Id = id, Kind = ReqKind.Take, Key = key, X = -1, Y = -1, Amount = units,
                ChestUser = user, ChestObject = chest,
            }, null);
            byte[] outcome;
            using (var stream = new System.IO.MemoryStream())
            using (var writer = new System.IO.BinaryWriter(stream))
            {
                // The outcome is written field by field and then parsed back together with the
                // request wire. The record is returned only if both parse and ValidOutcome accepts
                // a Take of units.
                writer.Write(id); writer.Write(0); writer.Write(units);
                writer.Write(false); writer.Write(item.Length); writer.Write(item);
                writer.Write(false); writer.Flush(); outcome = stream.ToArray();
            }
            ChestRequest request;
            ChestReply applied;
            if (!ChestShareRules.TryRequest(wire, out request, true) ||
                !ChestShareRules.TryReply(outcome, out applied) ||
                !ChestShareRules.ValidOutcome(ReqKind.Take, units, applied)) return null;
            return new SavedTransfer {
                Id = id, PlayerId = player, WorldId = world, ChestUser = user,
                ChestObject = chest, Kind = 0, Amount = units, X = -1, Y = -1,
                Delivered = units, Wire = wire, Outcome = outcome, Proof = 1, Generation = generation,
                DropSender = sender, DropPut = put,
            };
        }

        private static bool Named(long sender, long put)
        {
            // A positive put with a non-zero sender, or both zero; mixed values are rejected.
            return sender != 0 && put > 0 || sender == 0 && put == 0;
        }

        public static bool MayRecord(int held) { return held < MaxRecords; }

        public static List<SavedTransfer> Restorable(IEnumerable<SavedTransfer> saved,
                                                     long player,
                                                     Func<SavedTransfer, bool> held,
                                                     out bool unread)
        {
            unread = false;
            var result = new List<SavedTransfer>();
            if (saved == null) return result;
            foreach (SavedTransfer record in saved)
            {
                // Records that belong to another player, fail receipt validation, are not pick-ups
                // or have mixed drop names set unread but are left out.
                if (record == null || record.PlayerId != player ||
                    !ChestReceiptRules.Valid(record) || record.Kind != 0 ||
                    !Named(record.DropSender, record.DropPut))
                {
                    unread = true;
                    continue;
                }
                // Records the callback reports as already held are excluded.
                if (!held(record)) result.Add(record);
            }
            return result;
        }

        public static string Question(string source) { return source + QuestionSuffix; }

        public static bool TryQuestion(string question, out string source)
        {
            source = null;
            // There must be at least one character before the ordinal suffix: "42:7:drop" yields
            // "42:7". The source itself is not validated.
            if (question == null || question.Length <= QuestionSuffix.Length ||
                !question.EndsWith(QuestionSuffix, StringComparison.Ordinal)) return false;
            source = question.Substring(0, question.Length - QuestionSuffix.Length);
            return true;
        }
    }
}

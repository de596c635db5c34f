/*
 * Shared-chest transfers are checked and serialized here, with no game engine types involved. The
 * reach helpers turn ownership, vouching, ward and distance facts into a maximum distance, or
 * Refused, which callers pass to Authorized as its reach. RequestWire and TryRequest are a matched
 * pair: the writer emits an identity header, a legacy body, and then either a purpose tail or an
 * operation tail, and the parser accepts exactly that layout. The parser also accepts two shorter
 * legacy headers. RetryWire re-parses a stored request and writes it again at operation version 6.
 * TryReply and ValidOutcome check a reply against the request that produced it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CyriBex.Inventory
{
    /// <summary>
    /// Pure shared-chest safety rules, kept away from Unity/Valheim.
    /// </summary>
    public static class ChestShareRules
    {
        /// <summary>
        /// Compared against the first eight bytes of a request. Both header values are negative and
        /// a valid Id must be positive, so neither can be mistaken for a headerless request's Id.
        /// </summary>
        private const long RequestHeader = -9223372036854775801L;
        private const long IdentityHeader = -9223372036854775800L;
        /// <summary>
        /// Read where an operation version would otherwise sit, so this value tells a purpose tail
        /// apart from an operation tail.
        /// </summary>
        private const int PurposeTag = -1;
        /// <summary>
        /// Caps both whole packets and every length-prefixed blob inside them.
        /// </summary>
        public const int MaxPacket = 1 * 1024 * 1024;
        public const int MaxKey = 16 * 1024;
        public const int ManualReserve = 96;
        public const int StationReturnReserve = 32;
        public const int LedgerEntries = 4096;
        public const int LedgerBytes = 256 * 1024;
        public const int LedgerSenders = 10;
        public const int SharedEntries = 2816;
        public const int LedgerPerSender = 2944;
        public const int ManualBytes = 8192;
        public const float MaxDistance = 5f;
        public const float AccessDistance = 70f;
        public const float CraftingRange = 100f;
        /// <summary>
        /// Evaluates to 106, the reach cap for Crafting and the reach granted by StationInputReach.
        /// </summary>
        public const float SessionDistance = 105 + 1;
        public const float AccessSlack = 4f;
        public const float StationSlack = 0.5f;
        public const int Nearby = 0;
        public const int Crafting = 1;
        public const int Station = 2;
        public const int StationInput = 3;
        public const int StationFill = 4;
        public const int Bulk = 5;
        public const int StationReturn = 6;
        public const int StationPress = 7;
        /// <summary>
        /// Authorized requires distance &gt;= 0 and distance &lt;= reach, so a reach of -1 can
        /// never pass.
        /// </summary>
        public const float Refused = -1f;
        public const int RoutingPriority = 900;
        public const float StationInputDistance = 9f;
        public const double LedgerPoll = 0.2;
        public const double LedgerLook = 5.0;
        public const double MaxDeadlineAhead = 2.5;
        public const int SpentPerSender = 256;
        public const int SpentEntries = 512;
        public const double RepublishEvery = 2.0;

        /// <summary>
        /// Returns true if any session is still open at now, where until == now still counts as
        /// open. A null or empty sequence gives false.
        /// </summary>
        public static bool Viewing(IEnumerable<double> sessionsUntil, double now)
        {
            if (sessionsUntil == null) return false;
            foreach (var until in sessionsUntil) if (now <= until) return true;
            return false;
        }

        internal static int ReservedForOtherTransfers(int purpose)
        {
            switch (purpose)
            {
                case StationReturn: return ManualReserve;
                case Station: return 128;
                default: return 0;
            }
        }

        /// <summary>
        /// A NaN distance fails because every comparison with NaN is false.
        /// </summary>
        public static bool Authorized(
            bool identified, bool alive, float distance,
            bool access, bool ward, bool session, float reach = MaxDistance)
        {
            return identified && alive && distance >= 0 && distance <= reach && access && ward && session;
        }

        /// <summary>
        /// The result is configured + AccessSlack, raised to at least MaxDistance and capped per
        /// purpose. For example, configured 10 gives 14 and configured 0 gives 5. Configured 80
        /// gives 84, which is capped to 70 for Nearby but kept at 84 for Crafting, whose cap is
        /// 106.
        /// </summary>
        public static float PlayerReach(bool known, float configured, int purpose = Nearby)
        {
            if (!known || float.IsNaN(configured)) return MaxDistance;
            float cap = purpose == Crafting ? SessionDistance : AccessDistance;
            return Math.Min(cap, Math.Max(MaxDistance, configured + AccessSlack));
        }

        // Provider resolution, ownership, vouching and ward authority are part of this value.
        public static float StationReach(bool known, bool exists, bool ownedBySender,
            bool vouched, bool wardLetsSenderIn, float stationToChest, float configured)
        {
            // The negated comparisons make a NaN stationToChest refuse. The station-to-chest limit
            // is configured + 0.5, so configured 20 allows 20.5.
            if (!known || !exists || !ownedBySender || !vouched || !wardLetsSenderIn
                || float.IsNaN(configured) || !(stationToChest >= 0)
                || !(stationToChest <= configured + StationSlack)) return Refused;
            return AccessDistance;
        }

        public static float StationReturnReach(bool known, bool exists,
            bool vouched, bool wardLetsSenderIn, float stationToChest, float configured)
        {
            // Passes true for ownership, so station returns skip the owned-by-sender check and
            // keep the other checks.
            return StationReach(known, exists, true, vouched, wardLetsSenderIn, stationToChest, configured);
        }

        public static bool StationFillReaches(float playerToStation, float configured)
        {
            // Uses the same 0.5 slack as StationReach, and a NaN distance returns false.
            return playerToStation >= 0 && playerToStation <= configured + StationSlack;
        }

        // Prefers the nearest valid switch distance over the station's origin distance.
        public static float StationInputDistanceTo(float origin, IEnumerable<float> switches)
        {
            // Keeps the smallest valid distance, ignoring NaN and negative switch values. For
            // example, origin 8 with switches {NaN, 3, -1, 6} gives 3. Because !(measured >=
            // nearest) is true when nearest is NaN, a NaN origin is replaced by the first valid
            // switch.
            float nearest = origin;
            if (switches != null) foreach (var measured in switches)
                if (!float.IsNaN(measured) && measured >= 0 && !(measured >= nearest)) nearest = measured;
            return nearest;
        }

        public static float StationInputReach(bool vouched, bool wardLetsSenderIn,
            float playerToStation, float stationToChest, float configured)
        {
            // The player must be within 9 of the station, and the chest within min(100,
            // configured) + 0.5 of it. Configured 150 therefore allows 100.5.
            if (!vouched || !wardLetsSenderIn || !(playerToStation >= 0)
                || !(playerToStation <= StationInputDistance) || !(stationToChest >= 0)
                || !(stationToChest <= Math.Min(CraftingRange, configured) + StationSlack)) return Refused;
            return SessionDistance;
        }

        public static bool PurposeAllowed(int purpose, bool usedForCrafting)
        {
            // Nearby and StationReturn transfers are allowed without the chest being used for
            // crafting.
            return ((purpose == Nearby || purpose == StationReturn) || usedForCrafting);
        }

        public static bool WholeOnly(ReqKind kind, int purpose)
        {
            return kind == ReqKind.Put && purpose == Station;
        }

        // A supplied station names a station transfer; without one the purpose is Nearby, Crafting or Bulk.
        public static bool ValidPurpose(int purpose, bool namesStation)
        {
            // Whether a station is named picks between two disjoint purpose sets, so a station
            // purpose sent without a station is invalid, and the reverse is too.
            if (!namesStation) return purpose == Nearby || purpose == Crafting || purpose == Bulk;
            return purpose == Station || purpose == StationInput || purpose == StationFill
                || purpose == StationReturn || purpose == StationPress;
        }

        public static bool Shows(uint loadedRevision, uint storedRevision)
        {
            return loadedRevision == storedRevision;
        }

        public static bool LoadHolds(bool threw, bool legacyLeft)
        {
            return !threw && !legacyLeft;
        }

        public static bool InterceptStackAll(bool remoteSource, bool remoteDestination)
        {
            return remoteSource || remoteDestination;
        }

        public static bool CanDeliver(long originPlayer, long originWorld,
            long player, long world, bool available)
        {
            return available && originPlayer == player && originWorld == world;
        }

        public static bool ValidOutcome(ReqKind kind, int sent, ChestReply reply)
        {
            // Checks the reply against what was sent: the same kind, and an amount between 0 and
            // the sent amount.
            if (reply == null || reply.Kind != kind || reply.Amount < 0 || reply.Amount > sent)
                return false;
            // A late reply may only report that nothing moved.
            if (reply.Late && reply.Amount != 0) return false;
            // A take that moved items must carry item bytes to hand over.
            if (kind == ReqKind.Take && reply.Amount > 0)
            {
                var data = reply.Data as byte[];
                return data != null && data.Length != 0;
            }
            return true;
        }

        public static byte[] RequestWire(ChestRequest request, byte[] item)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // Always writes the full identity form. TryRequest still accepts the shorter
                // headers.
                writer.Write(IdentityHeader);
                writer.Write(request.ChestUser);
                writer.Write(request.ChestObject);
                writer.Write(request.Epoch);
                writer.Write(request.Id);
                writer.Write((int)request.Kind);
                // BinaryWriter writes the string as a 7-bit variable-length byte count followed by
                // UTF-8 bytes. TryRequest decodes that prefix by hand.
                writer.Write(request.Key);
                writer.Write(request.X);
                writer.Write(request.Y);
                writer.Write(request.Amount);
                writer.Write(request.Deadline);
                byte[] data = item ?? new byte[0];
                writer.Write(data.Length);
                writer.Write(data);
                // The operation tail and the purpose tail are exclusive, so a request with a
                // nonzero OperationVersion carries no Purpose or station ids on the wire. The
                // version itself sits where PurposeTag would be read.
                if (request.OperationVersion != 0)
                {
                    writer.Write(request.OperationVersion);
                    writer.Write(request.Owner);
                    // Bit 1 holds FillOnly and bit 2 holds SimilarOnly, so the parser accepts mode
                    // values up to 3.
                    writer.Write((byte)((request.FillOnly ? 1 : 0) | (request.SimilarOnly ? 2 : 0)));
                    var bytes = Encoding.UTF8.GetBytes(request.LockStamp ?? "");
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                }
                else if (request.Purpose != Nearby)
                {
                    writer.Write(PurposeTag);
                    writer.Write((byte)request.Purpose);
                    writer.Write(request.StationUser);
                    writer.Write(request.StationObject);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static byte[] RetryWire(byte[] stored)
        {
            ChestRequest header;
            // Stored bytes are parsed leniently, accepting any version
            // ChestOperationRules.Readable allows. Resetting the version to 6 lets the rewritten
            // packet pass the strict live check, which accepts only 6. Null is returned when the
            // stored bytes do not parse.
            if (!TryRequest(stored, out header, true)) return null;
            if (header.OperationVersion != 0) header.OperationVersion = 6;
            return RequestWire(header, header.Item as byte[]);
        }

        public static bool TryRequest(byte[] bytes, out ChestRequest request, bool stored = false)
        {
            request = null;
            // 38 is the smallest legacy packet: an 8-byte Id, 4-byte Kind, a 1-byte key length, 1
            // key byte, three 4-byte ints, an 8-byte deadline and a 4-byte empty blob length.
            if (bytes == null || bytes.Length < 38 || bytes.Length > MaxPacket) return false;
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8))
                {
                    long first = reader.ReadInt64();
                    const long headerEpochNone = RequestHeader;
                    // There are three header forms. The full form carries the chest user, chest
                    // object, epoch and Id. The epochless form carries the epoch and Id. Otherwise
                    // the first value is the Id itself, and the epoch and chest ids stay 0.
                    bool full = first == IdentityHeader;
                    bool epochless = first == headerEpochNone;
                    long chestUser = full ? reader.ReadInt64() : 0L;
                    uint chestObject = full ? reader.ReadUInt32() : 0u;
                    bool headered = full || epochless;
                    long epoch = headered ? reader.ReadInt64() : 0L;
                    var result = new ChestRequest
                    {
                        Id = headered ? reader.ReadInt64() : first,
                        Epoch = epoch,
                        ChestUser = chestUser,
                        ChestObject = chestObject,
                        Kind = (ReqKind)reader.ReadInt32()
                    };
                    if (epoch < 0) return false;
                    int keyLength = 0;
                    // Decodes the 7-bit length prefix from at most three bytes. For example, 0xAC
                    // 0x02 gives 0x2C | (0x02 << 7) = 300.
                    for (int shift = 0; ; shift += 7)
                    {
                        if (shift >= 21) return false;
                        byte part = reader.ReadByte();
                        keyLength |= (part & 0x7F) << shift;
                        if ((part & 0x80) == 0) break;
                    }
                    // The length is checked against MaxKey and the remaining bytes before reading.
                    // Because the count is positive, the decoded Key has at least one character,
                    // which the Label check below relies on.
                    if (keyLength <= 0 || keyLength > MaxKey
                        || keyLength > reader.BaseStream.Length - reader.BaseStream.Position) return false;
                    // A strict UTF-8 decoder throws on invalid bytes. The exception is an
                    // ArgumentException, which the catch turns into false.
                    result.Key = new UTF8Encoding(false, true).GetString(reader.ReadBytes(keyLength));
                    result.X = reader.ReadInt32();
                    result.Y = reader.ReadInt32();
                    result.Amount = reader.ReadInt32();
                    result.Deadline = reader.ReadDouble();
                    var item = ReadBlob(reader);
                    // Bytes left after the item blob mean a purpose tail or an operation tail
                    // follows. A packet that ends here is a plain Nearby request.
                    bool extended = reader.BaseStream.Position < bytes.Length;
                    int marker = extended ? reader.ReadInt32() : 0;
                    if (extended && marker == PurposeTag)
                    {
                        result.Purpose = reader.ReadByte();
                        result.StationUser = reader.ReadInt64();
                        result.StationObject = reader.ReadUInt32();
                        // A station counts as named if either station id is nonzero.
                        if (result.Purpose == Nearby || !ValidPurpose(result.Purpose,
                            result.StationUser != 0L || result.StationObject != 0u)) return false;
                    }
                    else if (extended)
                    {
                        result.OperationVersion = marker;
                        result.Owner = reader.ReadInt64();
                        var mode = reader.ReadByte();
                        var stamp = ReadBlob(reader);
                        // The stamp may be at most 64 bytes, and the owner must be nonzero.
                        bool valid = stored ? ChestOperationRules.Readable(result.OperationVersion)
                            : result.OperationVersion == 6;
                        if (!valid || result.Owner == 0 || mode > 3 || stamp.Length > 64) return false;
                        result.FillOnly = (mode & 1) != 0;
                        result.SimilarOnly = (mode & 2) != 0;
                        result.LockStamp = new UTF8Encoding(false, true).GetString(stamp);
                    }
                    // The whole buffer must be consumed, so trailing bytes reject the packet. X
                    // and Y range from -1 to LedgerEntries. A Put must carry item bytes, and every
                    // other kind must carry none.
                    if (reader.BaseStream.Position != bytes.Length || result.Id <= 0
                        || !ChestOperationRules.Kind(result.Kind) || result.Amount <= 0 || result.X < -1 || result.Y < -1
                        || result.X > ChestShareRules.LedgerEntries || result.Y > ChestShareRules.LedgerEntries
                        || double.IsNaN(result.Deadline) || double.IsInfinity(result.Deadline)
                        || (result.Kind == ReqKind.Put ? item.Length == 0 : item.Length != 0)) return false;
                    // Non-Nearby purposes allow Take, or Put except for StationInput and
                    // StationFill, which leaves those two take-only.
                    if (result.Purpose != Nearby && result.Kind != ReqKind.Take
                        && (result.Kind != ReqKind.Put || result.Purpose == StationInput || result.Purpose == StationFill))
                        return false;
                    if (result.Purpose == StationReturn && result.Kind != ReqKind.Put) return false;
                    // A press takes exactly one item.
                    if (result.Purpose == StationPress && (result.Kind != ReqKind.Take || result.Amount != 1))
                        return false;
                    if (ChestOperationRules.Edit(result.Kind)
                        && (result.OperationVersion == 0 || result.Amount != 1)) return false;
                    // A label key must start with ':', be at most 41 characters, and have a
                    // remainder that ChestPanelRules.Label leaves unchanged.
                    if (result.Kind == ReqKind.Label && (result.Key[0] != ':' || result.Key.Length > 41
                        || ChestPanelRules.Label(result.Key.Substring(1)) != result.Key.Substring(1))) return false;
                    if (result.Kind == ReqKind.Crafting && result.Key != "0" && result.Key != "1") return false;
                    if (result.OperationVersion != 0)
                    {
                        // Operation requests need non-negative coordinates, and the fill and
                        // similar flags apply only to Put.
                        if (result.X < 0 || result.Y < 0 || (result.FillOnly && result.Kind != ReqKind.Put)
                            || (result.SimilarOnly && result.Kind != ReqKind.Put)) return false;
                    }
                    // Only a Put keeps its item bytes.
                    result.Item = result.Kind == ReqKind.Put ? item : null;
                    request = result;
                    return true;
                }
            }
            catch (Exception exception)
            when (exception is IOException || exception is InvalidDataException
                || exception is ArgumentException || exception is FormatException
                || exception is OverflowException) { return false; }
        }

        public static bool TryReply(byte[] bytes, out ChestReply reply)
        {
            reply = null;
            // 21 is the smallest reply: an 8-byte Id, 4-byte Kind, 4-byte Amount, 1-byte late
            // marker and a 4-byte empty data length.
            if (bytes == null || bytes.Length < 21 || bytes.Length > MaxPacket) return false;
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(bytes)))
                {
                    var result = new ChestReply
                    {
                        Id = reader.ReadInt64(),
                        Kind = (ReqKind)reader.ReadInt32(),
                        Amount = reader.ReadInt32()
                    };
                    byte marker = reader.ReadByte();
                    if (marker > 1) return false;
                    result.Late = marker == 1;
                    result.Data = ReadBlob(reader);
                    // An optional closed byte may follow the data, and a value of 1 is accepted
                    // only on a late reply.
                    if (reader.BaseStream.Position < bytes.Length)
                    {
                        byte closed = reader.ReadByte();
                        if (closed > 1 || (closed == 1 && !result.Late)) return false;
                        result.Closed = closed == 1;
                    }
                    // Applies the same outcome rules as ValidOutcome, except that no sent amount
                    // is available here. Edit kinds may also report at most one item.
                    if (reader.BaseStream.Position != bytes.Length || result.Id <= 0 || result.Amount < 0
                        || !ChestOperationRules.Kind(result.Kind)
                        || (ChestOperationRules.Edit(result.Kind) && result.Amount > 1)
                        || (result.Late && result.Amount != 0)
                        || (result.Kind == ReqKind.Take && result.Amount > 0 && ((byte[])result.Data).Length == 0)) return false;
                    reply = result;
                    return true;
                }
            }
            catch (Exception exception)
            when (exception is IOException || exception is InvalidDataException
                || exception is ArgumentException || exception is FormatException
                || exception is OverflowException) { return false; }
        }

        // Reads an explicit Int32 byte-count prefix followed by that many bytes.
        private static byte[] ReadBlob(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            // Throws instead of returning null, so any bad length reaches the caller's catch and
            // becomes a false parse.
            if (length < 0 || length > MaxPacket || length > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException();
            return reader.ReadBytes(length);
        }
    }
}

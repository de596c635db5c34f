/*
 * Stateless rules for shared chest access: distance and authorization checks for players and
 * crafting stations, purpose validation, and the binary wire format for requests and replies.
 * RequestWire encodes a request, TryRequest parses and validates one, and RetryWire rebuilds a
 * stored request through both; TryReply parses replies. Only constants live here, so every result
 * depends on the arguments alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    public static class ChestShareRules
    {
        /// <summary>
        /// True while any session's end time is at or after now; null or an empty sequence gives
        /// false.
        /// </summary>
        public static bool Viewing(IEnumerable<double> sessionsUntil, double now)
        {
            if (sessionsUntil == null) return false;
            foreach (double t in sessionsUntil) if (now <= t) return true;
            return false;
        }

        /// <summary>
        /// Every flag must hold and distance must lie in [0, reach]; a NaN distance fails both
        /// comparisons and is refused.
        /// </summary>
        public static bool Authorized(bool identified, bool alive, float distance,
            bool access, bool ward, bool session, float reach = ChestShareRules.MaxDistance)
            => identified && alive && distance >= 0f && distance <= reach && access && ward && session;

        /// <summary>
        /// Unknown or NaN settings fall back to MaxDistance (5); otherwise configured plus
        /// AccessSlack is clamped between 5 and a cap of 106 for Crafting or 70 for any other
        /// purpose. Example: configured 20 for Nearby gives min(70, max(5, 24)) = 24; configured 80
        /// gives 70.
        /// </summary>
        public static float PlayerReach(bool known, float configured, int purpose = ChestShareRules.Nearby)
        {
            if (!known || float.IsNaN(configured)) return ChestShareRules.MaxDistance;
            float maxiumum = purpose == ChestShareRules.Crafting
                ? ChestShareRules.SessionDistance : ChestShareRules.AccessDistance;
            return Math.Min(maxiumum, Math.Max(
                ChestShareRules.MaxDistance, configured + ChestShareRules.AccessSlack));
        }

        /// <summary>
        /// Returns AccessDistance (70) when every flag holds and the station sits within configured
        /// plus 0.5 of the chest, otherwise Refused (-1); the negated comparisons make a NaN
        /// distance refuse.
        /// </summary>
        public static float StationReach(bool known, bool exists, bool ownedBySender,
            bool vouched, bool wardLetsSenderIn, float stationToChest, float configured)
        {
            if (!(known && exists && ownedBySender && vouched && wardLetsSenderIn)
                || float.IsNaN(configured) || !(stationToChest >= 0f)
                || !(stationToChest <= configured + ChestShareRules.StationSlack)) return ChestShareRules.Refused;
            return ChestShareRules.AccessDistance;
        }

        /// <summary>
        /// The player must be within 5 of the station and the station within min(100, configured) +
        /// 0.5 of the chest, so configured 150 allows 100.5. Success yields SessionDistance (106),
        /// else Refused.
        /// </summary>
        public static float StationInputReach(bool vouched, bool wardLetsSenderIn,
            float playerToStation, float stationToChest, float configured)
        {
            if (!(vouched && wardLetsSenderIn) || !(playerToStation >= 0f)
                || !(playerToStation <= ChestShareRules.MaxDistance) || !(stationToChest >= 0f)
                || !(stationToChest <= Math.Min(
                ChestShareRules.CraftingRange, configured) + ChestShareRules.StationSlack))
                return ChestShareRules.Refused;
            return ChestShareRules.SessionDistance;
        }

        public static bool PurposeAllowed(int purpose, bool usedForCrafting)
            => purpose == ChestShareRules.Nearby || usedForCrafting;

        public static bool WholeOnly(ReqKind kind, int purpose)
            => kind == ReqKind.Put && purpose == ChestShareRules.Station;

        /// <summary>
        /// Nearby and Crafting must not name a station, Station and StationInput must; any other
        /// purpose value is invalid.
        /// </summary>
        public static bool ValidPurpose(int purpose, bool namesStation)
            => purpose == ChestShareRules.Nearby && !namesStation
                || purpose == ChestShareRules.Crafting && !namesStation
                || (purpose == ChestShareRules.Station || purpose == ChestShareRules.StationInput)
                    && namesStation;

        public static bool Shows(uint loadedRevision, uint storedRevision)
            => loadedRevision == storedRevision;

        public static bool LoadHolds(bool threw, bool legacyLeft) => !threw && !legacyLeft;

        public static bool InterceptStackAll(bool remoteSource, bool remoteDestination)
            => remoteSource || remoteDestination;

        public static bool CanDeliver(long originPlayer, long originWorld, long player, long world, bool available)
            => available && originPlayer == player && originWorld == world;

        /// <summary>
        /// A reply fits only if its kind matches, its amount lies between 0 and what was sent, a
        /// late reply moved nothing, and an Open reporting items carries a non-empty byte payload.
        /// </summary>
        public static bool ValidOutcome(ReqKind kind, int sent, ChestReply reply)
            => reply != null && reply.Kind == kind && reply.Amount >= 0 && reply.Amount <= sent
                && !(reply.Late && reply.Amount != 0)
                && !(kind == ReqKind.Open && reply.Amount != 0
                    && !(reply.Data is byte[] bytes && bytes.Length > 0));

        /// <summary>
        /// First-long markers: a request starting with neither is read as the legacy layout, where
        /// that long is the id itself.
        /// </summary>
        private const long RequestHeader = -9223372036854775801L;
        private const long IdentityHeader = -9223372036854775800L;
        private const int PurposeTag = -1;
        public const int MaxPacket = 1024 * 1024;
        public const int MaxKey = 16 * 1024;
        public const int LedgerPerSender = 96;
        public const int LedgerEntries = 192;
        public const int LedgerBytes = 256 * 1024;
        public const float MaxDistance = 5f;
        public const float AccessDistance = MaxDistance + 65f;
        public const float CraftingRange = 100f;
        public const float SessionDistance = CraftingRange + 6f;
        public const float AccessSlack = 4f;
        public const float StationSlack = 0.5f;
        /// <summary>
        /// Purpose codes travel as one byte, and Nearby is encoded by leaving out the purpose
        /// trailer.
        /// </summary>
        public const int Nearby = 0;
        public const int Crafting = 1;
        public const int Station = 2;
        public const int StationInput = 3;
        public const float Refused = -1f;
        public const int RoutingPriority = 900;
        public const double LedgerPoll = 0.2;
        public const double LedgerLook = 5;
        public const double MaxDeadlineAhead = 2.5;
        public const int SpentPerSender = 256;
        public const int SpentEntries = 512;
        public const double RepublishEvery = 2;

        /// <summary>
        /// Always writes the identity layout. The key goes through BinaryWriter's string form, a
        /// 7-bit length prefix then UTF-8 bytes, which TryRequest reads by hand; the item is an int
        /// length plus bytes. At most one trailer follows: the operation block when
        /// OperationVersion is nonzero, otherwise the purpose block for any purpose but Nearby.
        /// </summary>
        public static byte[] RequestWire(ChestRequest r, byte[] item)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(IdentityHeader);
                w.Write(r.ChestUser);
                w.Write(r.ChestObject);
                w.Write(r.Epoch);
                w.Write(r.Id);
                w.Write((int)r.Kind);
                w.Write(r.Key);
                w.Write(r.X);
                w.Write(r.Y);
                w.Write(r.Amount);
                w.Write(r.Deadline);
                byte[] raw = item ?? new byte[0];
                w.Write(raw.Length);
                w.Write(raw);
                if (r.OperationVersion != 0)
                {
                    w.Write(r.OperationVersion);
                    w.Write(r.Owner);
                    // Bit 1 is FillOnly and bit 2 SimilarOnly, so the byte ranges 0 to 3, as
                    // TryRequest requires.
                    w.Write((byte)((r.FillOnly ? 1 : 0) | (r.SimilarOnly ? 2 : 0)));
                    byte[] stamp = System.Text.Encoding.UTF8.GetBytes(r.LockStamp ?? "");
                    w.Write(stamp.Length);
                    w.Write(stamp);
                }
                else if (r.Purpose != Nearby)
                {
                    w.Write(PurposeTag);
                    w.Write((byte)r.Purpose);
                    w.Write(r.StationUser);
                    w.Write(r.StationObject);
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Parses with stored set, which accepts any readable operation version, then rewrites a
        /// versioned request as version 6, the only one a live parse accepts. Returns null when the
        /// bytes do not parse.
        /// </summary>
        public static byte[] RetryWire(byte[] stored)
        {
            if (!TryRequest(stored, out ChestRequest request, true)) return null;
            if (request.OperationVersion != 0)
                request.OperationVersion = 6;
            return RequestWire(request, request.Item as byte[]);
        }
        public static bool TryRequest(byte[] bytes, out ChestRequest request,
            bool stored = false)
        {
            request = null;
            // 38 bytes is the legacy minimum: id 8, kind 4, one length byte, one key byte, X, Y
            // and Amount 4 each, deadline 8 and item length 4.
            if (bytes == null || bytes.Length < 38 || bytes.Length > MaxPacket) return false;
            try
            {
                BinaryReader reader = new BinaryReader(new MemoryStream(bytes), System.Text.Encoding.UTF8);
                long first = reader.ReadInt64();
                long user = first == IdentityHeader ? reader.ReadInt64() : 0;
                uint targetObject = first == IdentityHeader ? reader.ReadUInt32() : 0;
                bool versioned = first == RequestHeader || first == IdentityHeader;
                long epoch = versioned ? reader.ReadInt64() : 0;
                ChestRequest value = new ChestRequest { Id = versioned ? reader.ReadInt64() : first, Epoch = epoch,
                    ChestUser = user, ChestObject = targetObject, Kind = (ReqKind)reader.ReadInt32() };
                if (epoch < 0) return false;
                int length = 0;
                // Decodes the 7-bit length prefix in at most three bytes; needing a fourth is
                // rejected. Example: 0x80 0x01 gives 0 | (1 << 7) = 128.
                for (int shift = 0; ; shift += 7)
                {
                    if (shift >= 21) return false;
                    byte next = reader.ReadByte();
                    length |= (next & 127) << shift;
                    if ((next & 128) == 0) break;
                }
                if (length <= 0 || length > MaxKey || length > reader.BaseStream.Length - reader.BaseStream.Position)
                    return false;
                // The throwing UTF-8 decoder turns malformed key bytes into an ArgumentException,
                // which the catch below maps to false.
                value.Key = new System.Text.UTF8Encoding(false, true).GetString(reader.ReadBytes(length));
                value.X = reader.ReadInt32();
                value.Y = reader.ReadInt32();
                value.Amount = reader.ReadInt32();
                value.Deadline = reader.ReadDouble();
                byte[] item = ReadBlob(reader);
                // Any bytes left after the item start a trailer, and its first int tells the
                // purpose block (-1) from an operation version.
                bool hasPurpose = reader.BaseStream.Position < bytes.Length;
                int purposeTag = hasPurpose ? reader.ReadInt32() : 0;
                if (hasPurpose && purposeTag == PurposeTag)
                {
                    value.Purpose = reader.ReadByte();
                    value.StationUser = reader.ReadInt64();
                    value.StationObject = reader.ReadUInt32();
                    // Nearby is rejected inside the trailer because it is encoded by the trailer's
                    // absence.
                    if (value.Purpose == Nearby
                        || !ValidPurpose(value.Purpose,
                            value.StationUser != 0 || value.StationObject != 0))
                        return false;
                }
                else if (hasPurpose)
                {
                    value.OperationVersion = purposeTag;
                    value.Owner = reader.ReadInt64();
                    byte mode = reader.ReadByte();
                    byte[] stamp = ReadBlob(reader);
                    // A live request must carry version 6, while a stored one may carry any
                    // version ChestOperationRules.Readable accepts; the owner must be nonzero,
                    // mode at most 3 and the stamp at most 64 bytes.
                    if (!(stored
                        ? ChestOperationRules.Readable(value.OperationVersion)
                        : value.OperationVersion == 6)
                        || value.Owner == 0 || mode > 3 || stamp.Length > 64)
                        return false;
                    value.FillOnly = (mode & 1) != 0;
                    value.SimilarOnly = (mode & 2) != 0;
                    value.LockStamp = new System.Text.UTF8Encoding(false, true).GetString(stamp);
                }
                // The buffer must be used up exactly, coordinates lie in -1 to 4096, the deadline
                // be finite, and only Put carry an item. Non-Nearby purposes allow Open, or Put
                // when not StationInput. Edit kinds need an operation version and Amount 1, and a
                // Label key is ':' plus at most 40 characters that ChestPanelRules.Label leaves
                // unchanged.
                if (reader.BaseStream.Position != bytes.Length || value.Id <= 0 || !ChestOperationRules.Kind(value.Kind) ||
                    value.Amount <= 0 || value.X < -1 || value.Y < -1 || value.X > 4096 || value.Y > 4096 ||
                    double.IsNaN(value.Deadline) || double.IsInfinity(value.Deadline) ||
                    (value.Kind == ReqKind.Put ? item.Length == 0 : item.Length != 0) ||
                    (value.Purpose != Nearby && value.Kind != ReqKind.Open && !(
                        value.Kind == ReqKind.Put
                        && value.Purpose != StationInput)) ||
                    (ChestOperationRules.Edit(value.Kind)
                        && (value.OperationVersion == 0 || value.Amount != 1)) ||
                    (value.Kind == ReqKind.Label && (value.Key[0] != ':' || value.Key.Length > 41 ||
                        ChestPanelRules.Label(value.Key.Substring(1)) != value.Key.Substring(1))))
                    return false;
                if (value.Kind == ReqKind.Crafting && value.Key != "0" && value.Key != "1") return false;
                // Versioned requests need coordinates of 0 or more, and the fill and similar modes
                // apply only to Put.
                if (value.OperationVersion != 0 && (value.X < 0 || value.Y < 0 ||
                    value.FillOnly && value.Kind != ReqKind.Put ||
                    value.SimilarOnly && value.Kind != ReqKind.Put)) return false;
                value.Item = value.Kind == ReqKind.Put ? item : null;
                request = value;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is ArgumentException ||
                ex is FormatException || ex is OverflowException) { return false; }
        }

        public static bool TryReply(byte[] bytes, out ChestReply reply)
        {
            reply = null;
            // 21 bytes is the smallest reply: id 8, kind 4, amount 4, late flag 1 and data length
            // 4.
            if (bytes == null || bytes.Length < 21 || bytes.Length > MaxPacket) return false;
            try
            {
                BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
                ChestReply value = new ChestReply
                    { Id = reader.ReadInt64(), Kind = (ReqKind)reader.ReadInt32(), Amount = reader.ReadInt32() };
                byte lateTag = reader.ReadByte();
                if (lateTag > 1) return false;
                value.Late = lateTag == 1;
                value.Data = ReadBlob(reader);
                // An optional trailing closed flag may be set only on a late reply.
                if (reader.BaseStream.Position < bytes.Length)
                {
                    byte closed = reader.ReadByte();
                    if (closed > 1 || closed == 1 && !value.Late) return false;
                    value.Closed = closed == 1;
                }
                if (reader.BaseStream.Position != bytes.Length || value.Id <= 0 || value.Amount < 0 ||
                    !ChestOperationRules.Kind(value.Kind) ||
                    (ChestOperationRules.Edit(value.Kind) && value.Amount > 1) ||
                    (value.Late && value.Amount != 0) ||
                    (value.Kind == ReqKind.Open && value.Amount > 0 && ((byte[])value.Data).Length == 0)) return false;
                reply = value;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is ArgumentException ||
                ex is FormatException || ex is OverflowException) { return false; }
        }

        /// <summary>
        /// Reads an int length and that many bytes; a negative length, one over MaxPacket or one
        /// past the end throws InvalidDataException, which the callers' catch turns into false.
        /// </summary>
        private static byte[] ReadBlob(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > MaxPacket || length > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException();
            return reader.ReadBytes(length);
        }
    }
}

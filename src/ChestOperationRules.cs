using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    /// the rules of operation ownership, kept free of the game so they can be
    /// tested on the desk.
    public static class ChestOperationRules
    {
        /// the operation format this build writes.
        public const int Version = 6;
        /// <summary>
        /// Versions 5 and 6 are read.
        /// </summary>
        public const int OldestReadable = 5;

        /// whether a record's version is one this build can read.
        public static bool Readable(int version) => version >= OldestReadable && version <= Version;

        /// whether a peer record's version is one this build gives any authority:
        /// the server always, others only on this build's own version.
        public static bool Trusted(bool server, int version) => server || version == Version;

        /// a joiner's operation offer: both the flag and the trust must hold.
        public static bool Advertises(bool enabled, bool operationsTrusted) => enabled && operationsTrusted;

        /// whether the stack a player asked for is the stack that was unpacked.
        public static bool RoundTrips(string sentKey, int sentStack, string unpackedKey, int unpackedStack)
            => sentKey != null && sentKey == unpackedKey && sentStack > 0 && sentStack == unpackedStack;

        /// whether a not-a-container notice is stale: the chest is gone, or its window has passed.
        public static bool CapabilityStale(bool chestGone, double now, double until) => chestGone || now > until;

        /// the only kinds a peer may put on the wire.
        public static bool Kind(ReqKind kind) => kind == ReqKind.Take || kind == ReqKind.Check || kind == ReqKind.Put
            || kind == ReqKind.Sort || kind == ReqKind.Label || kind == ReqKind.Crafting || kind == ReqKind.Fit;

        /// a put made by dragging onto a chest cell; what the cell does not hold goes elsewhere.
        public static bool DragPut(ChestRequest r) => r.Kind == ReqKind.Put && r.LockStamp == "drag";

        /// the kinds that edit a container.
        public static bool Edit(ReqKind kind) => kind == ReqKind.Sort || kind == ReqKind.Label || kind == ReqKind.Crafting || kind == ReqKind.Fit;

        /// whether the room hears of a remote operation's outcome; fit does not.
        public static bool Announced(ReqKind kind) => kind != ReqKind.Fit;

        /// whether a peer may act on "your chest opened": the owner it expected is the current one,
        /// and it is the owner and has access.
        public static bool Authorized(long expectedOwner, long currentOwner, bool owner, bool access)
            => expectedOwner != 0 && expectedOwner == currentOwner && owner && access;

        /// how much of a remote operation's transfer was not confirmed as delivered; -1 when the
        /// delivered count is out of range.
        public static int Remaining(int total, int delivered)
            => delivered < 0 || delivered > total ? -1 : total - delivered;

        /// how much may enter a slot: nothing when locked, incompatible, or empty under fill-only;
        /// otherwise up to the stack's room.
        public static int PutAmount(int amount, int count, int maximum, bool occupied, bool compatible,
            bool locked, bool fillOnly)
        {
            // An occupied slot needs a compatible item; an empty one is refused only under
            // fill-only.
            if (amount <= 0 || locked || (occupied ? !compatible : fillOnly)) return 0;
            // An amount of 30 into a stack of 45 of 50 gives 5, and a count above the maximum
            // gives 0, never a negative.
            return Math.Max(0, Math.Min(amount, maximum - count));
        }

        /// the rows a free-cell or bag-only insert scans: a player's bag rows 1 to rows - 1 first
        /// and its action-bar row 0 last, so a free bag cell wins over the bar; another
        /// inventory's rows 0 to rows - 1.
        public static IEnumerable<int> FreeCellRows(int rows, bool player)
            => player ? Enumerable.Range(1, Math.Max(0, rows - 1)).Concat(rows > 0 ? new[] { 0 } : Array.Empty<int>())
                : Enumerable.Range(0, Math.Max(0, rows));

        /// a stable identity for a slot's contents, hashed from its fields with the metadata in
        /// ordinal key order.
        public static string ItemKey(string name, int quality, int variant, long crafter, string crafterName,
            int world, float durability, IDictionary<string, string> metadata)
        {
            using var content = new MemoryStream();
            using (var writer = new BinaryWriter(content))
            using (var digest = SHA256.Create())
            {
                // A null name, metadata key or metadata value throws rather than hashing.
                writer.Write(name);
                writer.Write(quality);
                writer.Write(variant);
                writer.Write(crafter);
                // A null crafter name hashes the same as an empty one.
                writer.Write(crafterName ?? "");
                writer.Write(world);
                // Durability enters as its raw float bits, so any change in it gives a different
                // key.
                writer.Write(durability);
                writer.Write(metadata.Count);
                // Ordinal order keeps the key independent of the dictionary's enumeration order.
                foreach (var pair in metadata.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    writer.Write(pair.Key);
                    writer.Write(pair.Value);
                }
                // Flushed so the hash covers every written byte.
                writer.Flush();
                // The 32 hash bytes give a 44-character Base64 key.
                return Convert.ToBase64String(digest.ComputeHash(content.ToArray()));
            }
        }
    }
}

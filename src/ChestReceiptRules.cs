/*
 * Holds chest transfer receipts in memory, keyed by world, player, chest user, chest object and
 * id. It moves them between that list, saved SavedChestAck records and delivery queries grouped by
 * a source string. Receipts are copied on the way in and on the way out, so no caller shares an
 * entry with the list. Snapshot and Deliveries work from a chest ledger instead, taken from stored
 * bytes or from a separate copy, and build the same kind of grouped deliveries from its applied
 * entries.
 */
namespace CyriBex.Inventory;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyriBex.Core;
using Newtonsoft.Json.Linq;

/// <summary>
/// Restore accepts only IdentityVersion 1, and a zero PlayerId matches any player. Receipt is null
/// when only the acknowledgment exists.
/// </summary>
public sealed class SavedChestAck
{
    public long ChestUser;
    public long Id;
    public long World;
    public long PlayerId;
    public uint ChestObject;
    public int IdentityVersion;
    public SavedTransfer Receipt;
}

public sealed class ChestReceiptRules
{
    /// <summary>
    /// The prefix contains two colons, so a full source splits into six parts, which TrySource
    /// requires.
    /// </summary>
    public const string Prefix = "inventory:chest:";
    /// <summary>
    /// Holds at most one receipt per identity, because Retain, the only method that adds, first
    /// removes any entry with the same five fields.
    /// </summary>
    private readonly List<SavedTransfer> _items = new List<SavedTransfer>();

    public IEnumerable<SavedTransfer> Items { get {
        return _items.Select(Copy).ToArray(); } }
    internal int CountFor(long player)
    { return _items.Count(r => r.PlayerId == player); }

    public int Outstanding(IEnumerable<AckLedger.Item> acknowledgments,
        long player)
    {
        // An acknowledgment and a receipt with the same world, chest user, chest object and id
        // count once; a second receipt with another id brings the total to 2.
        HashSet<Tuple<long, long, uint, long>> ids =
            new HashSet<Tuple<long, long, uint, long>>(acknowledgments
                .Where(a => a.PlayerId == player)
                .Select(a => Tuple.Create(a.World, a.ChestUser,
                    a.ChestObject, a.Id)));
        foreach (SavedTransfer r in _items.Where(r => r.PlayerId == player))
            ids.Add(Tuple.Create(r.WorldId, r.ChestUser, r.ChestObject, r.Id));
        return ids.Count;
    }

    public IEnumerable<GraveCommitRules.Delivery> Queries(long world,
        long player)
    {
        // Produces one delivery per chest source, carrying the ids of that chest's receipts as
        // tokens.
        return _items.Where(r => r.WorldId == world && r.PlayerId == player)
            .GroupBy(r => Source(world, r.ChestUser, r.ChestObject, player))
            .Select(group => new GraveCommitRules.Delivery
            {
                Owner = player,
                Source = group.Key,
                Tokens = group.Select(r => Token(r.Id)).ToArray()
            }).ToArray();
    }

    public List<SavedChestAck> Save(
        IEnumerable<AckLedger.Item> acknowledgments, long player)
    {
        List<SavedChestAck> acks = acknowledgments.Where(a =>
                a.PlayerId == player)
            .Select(a => new SavedChestAck { PlayerId = a.PlayerId,
                ChestUser = a.ChestUser, ChestObject = a.ChestObject,
                Id = a.Id, World = a.World, IdentityVersion = 1 }).ToList();
        foreach (SavedTransfer receipt in Items.Where(r => r.PlayerId ==
            player))
        {
            // Each receipt copy attaches to the first acknowledgment with the same identity, or
            // gets a new record, so every receipt of the player appears in the result.
            SavedChestAck ack = acks.FirstOrDefault(a =>
                a.World == receipt.WorldId && a.Id == receipt.Id &&
                a.ChestUser == receipt.ChestUser &&
                a.ChestObject == receipt.ChestObject);
            if (ack == null)
            {
                ack = new SavedChestAck { PlayerId = receipt.PlayerId,
                    World = receipt.WorldId, Id = receipt.Id,
                    ChestUser = receipt.ChestUser,
                    ChestObject = receipt.ChestObject,
                    IdentityVersion = 1 };
                acks.Add(ack);
            }
            ack.Receipt = receipt;
        }
        return acks;
    }

    public static string Source(long world, long user, uint chest,
        long player)
    {
        // Invariant formatting keeps the string independent of the current culture. For example,
        // world 7, user 42, chest 9 and player 3 give inventory:chest:7:42:9:3.
        return Prefix + world.ToString(CultureInfo.InvariantCulture) + ":" +
            user.ToString(CultureInfo.InvariantCulture) + ":" +
            chest.ToString(CultureInfo.InvariantCulture) + ":" +
            player.ToString(CultureInfo.InvariantCulture);
    }

    public static bool TrySource(string source, long world, long owner,
        out long user, out uint chest)
    {
        user = 0; chest = 0;
        if (source == null || owner == 0) return false;
        string[] parts = source.Split(':');
        // The last comparison rebuilds the string from the parsed values. This rejects a different
        // world or owner, and spellings such as +42 or 042 that parse but do not match exactly.
        return parts.Length == 6 &&
            long.TryParse(parts[3], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out user) &&
            uint.TryParse(parts[4], NumberStyles.None,
                CultureInfo.InvariantCulture, out chest) &&
            user != 0 && chest != 0 &&
            Source(world, user, chest, owner) == source;
    }

    public bool Contains(long world, long player, long user, uint chest,
        long id)
    { return _items.Any(r => Matches(r, world, player, user, chest, id)); }

    public bool Restore(SavedChestAck ack, long player)
    {
        // A zero PlayerId in the acknowledgment is accepted for any player.
        if (ack == null || ack.IdentityVersion != 1 || ack.Id < 0 ||
            ack.PlayerId != 0 && ack.PlayerId != player) return false;
        // An acknowledgment without a receipt is valid but adds nothing to the list.
        if (ack.Receipt == null) return true;
        SavedTransfer r = ack.Receipt;
        // The receipt must be complete and must carry exactly the acknowledgment's identity under
        // the current player.
        if (!Valid(r) || !Matches(r, ack.World, player, ack.ChestUser,
                ack.ChestObject, ack.Id)) return false;
        Retain(r);
        return true;
    }

    public void Retain(SavedTransfer transfer)
    {
        if (!Valid(transfer)) throw new ArgumentException(
            "incomplete chest receipt");
        SavedTransfer copy = Copy(transfer);
        // A receipt with the same identity is replaced by the new copy rather than duplicated.
        _items.RemoveAll(r => Matches(r, copy.WorldId, copy.PlayerId,
            copy.ChestUser, copy.ChestObject, copy.Id));
        _items.Add(copy);
    }

    /// Delete only returned tokens for this one player and its exact
    /// current source.
    public int Confirm(long world, long player, string source,
        IEnumerable<string> tokens)
    {
        if (tokens == null) return 0;
        // Null tokens remove nothing. Tokens compare ordinally against the invariant id string, so
        // a token "5" removes only the receipt with id 5.
        var ids = new HashSet<string>(tokens, StringComparer.Ordinal);
        return _items.RemoveAll(r => r.WorldId == world &&
            r.PlayerId == player && Source(world, r.ChestUser,
                r.ChestObject, player) == source &&
            ids.Contains(Token(r.Id)));
    }

    /// <summary>
    /// Removes the player's receipts for the world that ChestEscrowRules.BeforeRestore selects
    /// (all of them, or those of other generations) and returns copies of the removed ones.
    /// </summary>
    public IEnumerable<SavedTransfer> CloseBeforeRestore(long world, long player, long generation,
        bool all)
    {
        SavedTransfer[] closed = _items.Where(r => ChestEscrowRules.BeforeRestore(r, world,
            player, generation, all)).ToArray();
        // The selected receipts leave the list, and the caller gets copies of them.
        _items.RemoveAll(closed.Contains);
        return closed.Select(Copy).ToArray();
    }

    public void Clear() { _items.Clear(); }

    public static bool Valid(SavedTransfer transfer)
    {
        // An id of zero or less, a zero player, or a missing wire or outcome makes a receipt
        // invalid, and Retain throws for it.
        return transfer != null && transfer.Id > 0 &&
            transfer.PlayerId != 0 && transfer.Wire != null &&
            transfer.Outcome != null && transfer.Delivered >= 0;
    }

    public static string Token(long id)
    { return id.ToString(CultureInfo.InvariantCulture); }

    public static System.Collections.Generic.IEnumerable<
        GraveCommitRules.Delivery> Snapshot(long world, long user,
        uint chest, byte[] stored, byte[] apart, byte[] trailer = null)
    {
        // Without a chest user and a chest object no source can be built, so no deliveries are
        // returned.
        if (user == 0 || chest == 0)
            return System.Array.Empty<GraveCommitRules.Delivery>();
        // The ledger carried in the stored bytes takes priority over apart, and apart over the
        // ledger in the saved trailer. A marker with a bad length yields no deliveries, and only
        // bytes without a marker fall back to apart or the trailer.
        if (apart == null && ChestPublicationRules.Split(trailer, out byte[] _,
                out byte[] saved)) apart = saved;
        apart = ChestPublicationRules.Split(stored, out byte[] _, out
                byte[] retained) && retained == null ? null :
            retained ?? apart;
        // A ledger that cannot be read also yields no deliveries.
        if (apart == null || !ChestLedgerRules.TryRead(apart,
            out ChestLedger retiring))
            return System.Array.Empty<GraveCommitRules.Delivery>();
        return Deliveries(world, user, chest, retiring);
    }

    public static System.Collections.Generic.IEnumerable<
        GraveCommitRules.Delivery> Deliveries(long world, long user,
        uint chest, ChestLedger ledger)
    {
        // Applied entries with a zero sender are skipped. The rest are grouped by sender, and each
        // sender becomes the player of its own source and the owner of its tokens.
        return ledger.Applied.Where(r => r.Sender != 0)
            .GroupBy(r => r.Sender)
            .Select(group => new GraveCommitRules.Delivery {
                Owner = group.Key, Source = Source(world, user, chest,
                    group.Key),
                Tokens = group.Select(r => Token(r.Id)).ToArray()
            }).ToArray();
    }

    private static bool Matches(SavedTransfer r, long world, long player,
        long user, uint chest, long id)
    {
        // All five identity fields must match; this is the identity on which Retain removes
        // duplicates.
        return r.WorldId == world && r.PlayerId == player &&
            r.ChestUser == user && r.ChestObject == chest && r.Id == id;
    }

    private static SavedTransfer Copy(SavedTransfer r)
    {
        // Arrays are cloned and unknown JSON fields are deep-cloned, so the copy shares none of
        // them with the original.
        return new SavedTransfer { Id = r.Id, PlayerId = r.PlayerId,
            WorldId = r.WorldId, ChestUser = r.ChestUser,
            ChestObject = r.ChestObject, Kind = r.Kind, Amount = r.Amount,
            X = r.X, Y = r.Y, Delivered = r.Delivered,
            Compensation = r.Compensation,
            Unrecoverable = r.Unrecoverable, Proof = r.Proof,
            Collected = r.Collected, DropSender = r.DropSender,
            DropPut = r.DropPut, Wire = (byte[])r.Wire?.Clone(),
            Item = (byte[])r.Item?.Clone(), Outcome = (byte[])r.Outcome?.Clone(),
            StationDrop = (float[])r.StationDrop?.Clone(),
            UnknownFields = r.UnknownFields?.ToDictionary(field => field.Key,
                field => field.Value.DeepClone()) };
    }
}

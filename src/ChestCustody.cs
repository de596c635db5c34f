/*
 * Lets a player ask about chest requests that are still pending and learn their outcome. Question
 * reads a request's wire bytes into a question, and Ask and TryAsk encode and decode batches of at
 * most MaxQuestions. Outcome answers one question from the replies already applied, and Answer and
 * TryAnswer carry those replies back. Accept settles a pending entry with a received reply, and
 * AskDue decides when the asking happens. Each decoder returns either the whole batch or false
 * with no list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace CyriBex.Inventory;

// A pending chest request as carried in a custody question.
public sealed class ChestCustodyQuestion
{
    public long ChestUser;
    public uint ChestObject;
    public long Id;
    public ReqKind Kind;
    public long Epoch;
    public double Deadline;
}

public static class ChestCustodyRules
{
    public const int MaxQuestions = 512;
    const int QuestionSize = 40; // 8 + 4 + 8 + 4 + 8 + 8
    public const double JoinWait = 10.0;
    public const double AnswerEvery = 5.0;

    // The reply this player already holds for the question, copied;
    // otherwise, when the question can be proven absent, a late closed
    // reply with nothing moved.  Null while neither is known.
    public static ChestReply Outcome(ChestCustodyQuestion q, long player,
        IEnumerable<ChestReply> applied, long epoch, long lostThrough,
        bool standing, double now)
    {
        // A null question, a null applied list or player 0 gives null.
        if (q == null || player == 0L || applied == null) return null;
        ChestReply held = null;
        bool closed = false;
        foreach (var reply in applied)
        {
            if (reply == null || reply.Id != q.Id) continue;
            // A later reply from this player replaces an earlier one; a reply with Sender 0 only
            // marks the question closed, and replies from other senders are ignored.
            if (reply.Sender == player) held = reply;
            else if (reply.Sender == 0L) closed = true;
        }
        if (held != null)
            return new ChestReply { Id = held.Id, Kind = held.Kind, Amount = held.Amount, Late = held.Late, Closed = held.Closed, Data = held.Data, Sender = player };
        // When not standing, the question's own deadline is replaced by infinity before the
        // absence check.
        double deadline = standing ? q.Deadline : double.PositiveInfinity;
        if (!ChestAuthorityRules.CanProveAbsent(q.Epoch, epoch, lostThrough, deadline, now, closed)) return null;
        // Nothing moved, so Amount stays 0 and Data stays null.
        return new ChestReply { Id = q.Id, Kind = q.Kind, Sender = player, Late = true, Closed = true };
    }

    // A request's wire bytes read strictly as a custody question; null
    // when unreadable or when it names no chest.
    public static ChestCustodyQuestion Question(byte[] wire)
    {
        // The request is read with the strict flag set; a request naming chest user 0 or object 0
        // yields null.
        if (!ChestShareRules.TryRequest(wire, out var request, true)
            || request.ChestUser == 0L || request.ChestObject == 0u) return null;
        return new ChestCustodyQuestion { ChestUser = request.ChestUser,
            ChestObject = request.ChestObject, Id = request.Id, Kind = request.Kind,
            Epoch = request.Epoch, Deadline = request.Deadline };
    }

    public static byte[] Ask(IEnumerable<ChestCustodyQuestion> questions)
    {
        // Null questions are dropped and any beyond 512 are left out without notice; an empty
        // batch encodes as null.
        var all = (questions ?? Enumerable.Empty<ChestCustodyQuestion>())
            .Where(q => q != null).Take(MaxQuestions).ToList();
        if (all.Count == 0) return null;
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            // Layout: an int count, then for each question the six fields in this order,
            // little-endian as BinaryWriter writes them, with the kind written as an int.
            w.Write(all.Count);
            foreach (var q in all)
            {
                w.Write(q.ChestUser);
                w.Write(q.ChestObject);
                w.Write(q.Id);
                w.Write((int)q.Kind);
                w.Write(q.Epoch);
                w.Write(q.Deadline);
            }
            w.Flush();
            return ms.ToArray();
        }
    }

    public static bool TryAsk(byte[] bytes, out List<ChestCustodyQuestion> questions)
    {
        questions = null;
        // The upper bound is 4 + 40 × 512 = 20,484 bytes, checked before anything is read.
        if (bytes == null || bytes.Length < 4 || bytes.Length > 4 + QuestionSize * MaxQuestions) return false;
        try
        {
            using var r = new BinaryReader(new MemoryStream(bytes));
            int count = r.ReadInt32();
            // Exact body length.
            if (count <= 0 || count > MaxQuestions || bytes.Length != 4 + QuestionSize * count) return false;
            var list = new List<ChestCustodyQuestion>();
            for (int i = 0; i < count; i++)
            {
                var question = new ChestCustodyQuestion{ ChestUser = r.ReadInt64(), ChestObject = r.ReadUInt32(), Id = r.ReadInt64(),
                    Kind = (ReqKind)r.ReadInt32(), Epoch = r.ReadInt64(), Deadline = r.ReadDouble() };
                // One bad question, such as id 0, a negative epoch, an unknown kind or a NaN or
                // infinite deadline, rejects the whole batch.
                if (question.ChestUser == 0L || question.ChestObject == 0u || question.Id <= 0L || question.Epoch < 0L
                    || !ChestOperationRules.Kind(question.Kind)
                    || double.IsNaN(question.Deadline) || double.IsInfinity(question.Deadline)) return false;
                list.Add(question);
            }
            questions = list;
            return true;
        }
        catch (Exception e) when (e is IOException || e is EndOfStreamException) { return false; }
    }

    // The count, then for each reply its id, kind, amount, late and
    // closed flags, data length and data.
    public static byte[] Answer(IEnumerable<ChestReply> outcomes)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            int count = 0;
            // A placeholder count is written first and overwritten once the number of written
            // replies is known.
            w.Write(0);
            foreach (var reply in outcomes ?? Enumerable.Empty<ChestReply>())
            {
                // Replies past 512 are skipped rather than treated as an error.
                if (reply == null || count >= MaxQuestions) continue;
                // Stay within the 1 MiB bound the reader enforces.
                var data = reply.Data as byte[] ?? new byte[0];
                // 22 is the fixed size of each reply (8 + 4 + 4 + 1 + 1 + 4), and 1,048,512 is 64
                // bytes under 1 MiB. A reply that would cross it is skipped, though later smaller
                // ones may still fit. Data that is not a byte array is sent as empty.
                if (ms.Length + 22 + data.Length > 1048512L) continue;
                w.Write(reply.Id);
                w.Write((int)reply.Kind);
                w.Write(reply.Amount);
                w.Write(reply.Late);
                w.Write(reply.Closed);
                w.Write(data.Length);
                w.Write(data);
                count++;
            }
            // With no reply written the result is null, not a zero-count message.
            if (count == 0) return null;
            w.Flush();
            // Seeking back to the start rewrites the placeholder with the real count.
            ms.Position = 0;
            w.Write(count);
            w.Flush();
            return ms.ToArray();
        }
    }

    public static bool TryAnswer(byte[] bytes, long player, out List<ChestReply> outcomes)
    {
        outcomes = null;
        // 1,048,576 bytes is the 1 MiB cap that Answer stays under.
        if (bytes == null || bytes.Length < 4 || bytes.Length > 1048576) return false;
        try
        {
            using var r = new BinaryReader(new MemoryStream(bytes));
            int count = r.ReadInt32();
            if (count <= 0 || count > MaxQuestions) return false;
            var list = new List<ChestReply>();
            for (int i = 0; i < count; i++)
            {
                // The sender is not carried on the wire; every decoded reply is stamped with the
                // given player.
                var reply = new ChestReply { Id = r.ReadInt64(), Kind = (ReqKind)r.ReadInt32(), Amount = r.ReadInt32(), Sender = player };
                byte late = r.ReadByte();
                byte closed = r.ReadByte();
                int length = r.ReadInt32();
                // Flags must be 0 or 1, and the data length may not exceed the bytes left, so
                // ReadBytes never comes up short.
                if (late > 1 || closed > 1 || length < 0 || length > bytes.Length - r.BaseStream.Position) return false;
                reply.Late = late == 1; reply.Closed = closed == 1; reply.Data = r.ReadBytes(length);
                // A late reply must carry amount 0, a closed reply must also be late, and a
                // repeated id rejects the whole batch.
                if (reply.Id <= 0L || reply.Amount < 0 || !ChestOperationRules.Kind(reply.Kind)
                    || reply.Late && reply.Amount != 0 || reply.Closed && !reply.Late
                    || list.Any(known => known.Id == reply.Id)) return false;
                list.Add(reply);
            }
            // Bytes left over after the last reply fail the read.
            if (r.BaseStream.Position != bytes.Length) return false;
            outcomes = list;
            return true;
        }
        catch (Exception e) when (e is IOException || e is EndOfStreamException) { return false; }
    }

    // An answer only settles a pending entry of this player that has
    // no outcome yet.
    public static bool Accept<T>(ChestPending<T> pending, ChestReply outcome,
        Func<ChestPending<T>.Entry, bool> mine)
    {
        // The mine callback decides whether the entry belongs to this player; the result is
        // whatever Receive reports.
        var entry = outcome != null ? pending.Find(outcome.Id) : null;
        return entry != null && entry.Outcome == null && mine(entry) && pending.Receive(outcome);
    }

    // Ask once, when the server runs the mod, the entry is still held
    // and its due time has come.
    public static bool AskDue(bool asked, bool serverRunsMod, bool holds,
        double now, double due)
    {
        // A due time of 0 or less never triggers. Otherwise, with due 12, the first check at or
        // after 12 returns true, and no check does once asked is set.
        return !asked && serverRunsMod && holds && due > 0.0 && now >= due;
    }
}

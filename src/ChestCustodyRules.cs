using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyriBex.Inventory
{
  /// Answers and proof that bound the wait for a missing chest controller (live-release-085).
  public static class ChestCustodyRules
  {
    /// Largest custody question list: 512 (chest,request) ids that no controller may resolve.
    public const int MaxQuestions = 512;
    /// Seconds a player waits for a spawning chest's liveness answer before its request fails.
    public const double JoinWait = 10d;
    /// Seconds between liveness questions for requests whose chest has no controller.
    public const double AnswerEvery = 5d;
    /// <summary>
    /// Fixed record of 40 bytes (ChestUser 8, ChestObject 4, Id 8, Kind 4, Epoch 8, Deadline 8), so
    /// a full ask is 4 + 40 * 512 = 20484 bytes.
    /// </summary>
    private const int QuestionSize = 8 + 4 + 8 + 4 + 8 + 8;
    private const int MaxPayload = 1048576;

    /// The answer for a question that no controller can resolve (live-release-085).  A reply
    /// the requester holds wins even over proof, so a Put it got applied survives a restart
    /// of this very part on a verifier.  Otherwise a Closed answer is valid only when this
    /// custodian holds a unit of the question's epoch that lost its owner and has passed that
    /// owner's request deadline, and only while this custodian is standing.
    public static ChestReply Outcome(ChestCustodyQuestion q, long player,
        IEnumerable<ChestReply> applied, long epoch, long lostThrough, bool standing, double now)
    {
      // A player of zero has no identity to answer for, so no reply is built.
      if (q == null || player == 0 || applied == null) return null; // nothing to verify
      ChestReply reply = null;
      bool authorised = false; // a release seen at the server (Sender 0 replies)
      foreach (var r in applied)
      {
        if (r == null || r.Id != q.Id) continue;
        // Only the requester's own reply is kept; a Sender 0 reply marks the release as seen at
        // the server and is never returned.
        if (r.Sender == player) reply = r;
        else if (r.Sender == 0) authorised = true;
      }
      // A fresh reply stamped with the requester, so the caller's applied reply is not changed.
      if (reply != null) return new ChestReply { Id = reply.Id, Kind = reply.Kind, Amount = reply.Amount,
        Late = reply.Late, Data = reply.Data, Sender = player };
      // While standing, the question's deadline bounds the proof; otherwise the bound is unlimited
      // and CanProveAbsent decides with it.
      double standing_until = standing ? q.Deadline : double.PositiveInfinity;
      if (!ChestAuthorityRules.CanProveAbsent(q.Epoch, epoch, lostThrough, standing_until, now, authorised)) return null;
      // Closed carries Late with no amount, the only form TryAnswer accepts for a Closed reply.
      return new ChestReply { Id = q.Id, Kind = q.Kind, Sender = player, Late = true, Closed = true };
    }

    /// One question of a peer's later ChestAskRpc (client side), validated.
    public static ChestCustodyQuestion Question(byte[] wire)
    {
      ChestRequest r;
      // A request without a chest identity names no chest to ask about.
      if (!ChestShareRules.TryRequest(wire, out r, true) || r.ChestUser == 0 || r.ChestObject == 0) return null;
      return new ChestCustodyQuestion { ChestUser = r.ChestUser, ChestObject = r.ChestObject, Id = r.Id, Kind = r.Kind,
        Epoch = r.Epoch, Deadline = r.Deadline };
    }

    /// The asked list as one rpc payload (server side).
    public static byte[] Ask(IEnumerable<ChestCustodyQuestion> questions)
    {
      // Null lists and entries are skipped, and anything past 512 is dropped silently.
      var list = (questions ?? Enumerable.Empty<ChestCustodyQuestion>())
        .Where(q => q != null).Take(MaxQuestions).ToList();
      // No zero-count payload is built, since TryAsk refuses a count of zero.
      if (list.Count == 0) return null;
      using (var ms = new MemoryStream())
      using (var bw = new BinaryWriter(ms))
      {
        // Field order and widths must match TryAsk's reads and QuestionSize.
        bw.Write(list.Count);
        foreach (var q in list)
        {
          bw.Write(q.ChestUser); bw.Write(q.ChestObject); bw.Write(q.Id);
          bw.Write((int)q.Kind); bw.Write(q.Epoch); bw.Write(q.Deadline);
        }
        bw.Flush();
        return ms.ToArray();
      }
    }

    /// The list from a peer's later ChestAskRpc; anything malformed is refused.
    public static bool TryAsk(byte[] bytes, out List<ChestCustodyQuestion> questions)
    {
      questions = null;
      // the count plus at most MaxQuestions fixed records
      if (bytes == null || bytes.Length < 4 || bytes.Length > 4 + QuestionSize * MaxQuestions) return false;
      try
      {
        using (var r = new BinaryReader(new MemoryStream(bytes)))
        {
          var n = r.ReadInt32();
          if (n <= 0 || n > MaxQuestions) return false;
          // With fixed records the length is exact: three questions need 4 + 120 = 124 bytes.
          if (bytes.Length != 4 + QuestionSize * n) return false; // fixed records, exact size
          var list = new List<ChestCustodyQuestion>();
          for (var i = 0; i < n; i++)
          {
            // Object initializers run in written order, so the reads follow the wire order.
            var q = new ChestCustodyQuestion { ChestUser = r.ReadInt64(), ChestObject = r.ReadUInt32(),
              Id = r.ReadInt64(), Kind = (ReqKind)r.ReadInt32(), Epoch = r.ReadInt64(), Deadline = r.ReadDouble() };
            // only a real chest may ask; negative epochs and unknown kinds are no questions
            if (q.ChestUser == 0 || q.ChestObject == 0 || q.Id <= 0 || q.Epoch < 0 ||
                !ChestOperationRules.Kind(q.Kind) || double.IsNaN(q.Deadline) || double.IsInfinity(q.Deadline)) return false;
            list.Add(q);
          }
          questions = list;
          return true;
        }
      }
      catch (IOException) { return false; }
    }

    /// The answers a holder sends for its proven-unanswerable questions (client side); null
    /// when there are none.  Bounded like every other custody payload.
    public static byte[] Answer(IEnumerable<ChestReply> outcomes)
    {
      using (var ms = new MemoryStream())
      using (var bw = new BinaryWriter(ms))
      {
        var wrote = 0;
        bw.Write(0); // number of replies, patched once the sendable ones are known
        foreach (var r in outcomes ?? Enumerable.Empty<ChestReply>())
        {
          // Continue rather than break, so a smaller later reply can still fit under the size
          // limit.
          if (r == null || wrote >= MaxQuestions) continue;
          var data = r.Data as byte[] ?? new byte[0];
          // Each record is 22 bytes plus its data; the 64-byte margin keeps the payload under the
          // limit TryAnswer enforces.
          if (ms.Length + 8 + 4 + 4 + 1 + 1 + 4 + data.Length > MaxPayload - 64) continue;
          bw.Write(r.Id); bw.Write((int)r.Kind); bw.Write(r.Amount);
          bw.Write(r.Late); bw.Write(r.Closed); bw.Write(data.Length); bw.Write(data);
          wrote++;
        }
        // TryAnswer refuses a count of zero, so an empty answer is not sent.
        if (wrote == 0) return null;
        bw.Flush();
        // Rewind to patch the count at offset zero; ToArray returns the whole buffer whatever the
        // position.
        ms.Position = 0;
        bw.Write(wrote);
        bw.Flush();
        return ms.ToArray();
      }
    }

    /// The replies from a peer's later ChestAnswerRpc, stamped with the answering peer;
    /// anything malformed is refused.  A Closed answer keeps the Late wire meaning: never shown.
    public static bool TryAnswer(byte[] bytes, long player, out List<ChestReply> outcomes)
    {
      outcomes = null;
      if (bytes == null || bytes.Length < 4 || bytes.Length > MaxPayload) return false;
      try
      {
        using (var r = new BinaryReader(new MemoryStream(bytes)))
        {
          var n = r.ReadInt32();
          if (n <= 0 || n > MaxQuestions) return false;
          var list = new List<ChestReply>();
          for (var i = 0; i < n; i++)
          {
            // The sender comes from the caller, never from the wire.
            var reply = new ChestReply { Id = r.ReadInt64(), Kind = (ReqKind)r.ReadInt32(), Amount = r.ReadInt32(), Sender = player };
            // Flags are read as bytes so a value other than 0 or 1 is refused instead of being
            // read as true.
            var late = r.ReadByte(); var closed = r.ReadByte();
            var size = r.ReadInt32();
            // The size is checked against the bytes left before ReadBytes allocates.
            if (late > 1 || closed > 1 || size < 0 || size > bytes.Length - r.BaseStream.Position) return false;
            reply.Late = late == 1; reply.Closed = closed == 1;
            reply.Data = r.ReadBytes(size);
            // Late replies carry no amount, Closed needs Late, and a repeated id refuses the whole
            // payload.
            if (reply.Id <= 0 || reply.Amount < 0 || !ChestOperationRules.Kind(reply.Kind) ||
                (reply.Late && reply.Amount != 0) || (reply.Closed && !reply.Late) ||
                list.Any(known => known.Id == reply.Id)) return false;
            list.Add(reply);
          }
          // Trailing bytes refuse the payload.
          if (r.BaseStream.Position != bytes.Length) return false;
          outcomes = list;
          return true;
        }
      }
      catch (IOException) { return false; }
    }

    /// One accepted answer: the eligible, still-open question it names is resolved exactly as
    /// a peer's own outcome would be.  The wire's Sender-0 mark is not trusted (live-004).
    public static bool Accept<T>(ChestPending<T> pending, ChestReply outcome, Func<ChestPending<T>.Entry, bool> mine)
    {
      var e = outcome != null ? pending.Find(outcome.Id) : null;
      // An entry that already has an outcome is never received again, and one that is not the
      // caller's is never received.
      return e != null && e.Outcome == null && mine(e) && pending.Receive(outcome);
    }

    /// Whether the next liveness question is due (client side; one per visit).
    public static bool AskDue(bool asked, bool serverRunsMod, bool holds, double now, double due)
    {
      // A due of zero or less means no question is scheduled.
      return !asked && serverRunsMod && holds && due > 0 && now >= due;
    }
  }
}

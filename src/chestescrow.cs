using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyriBex.Inventory
{
  /// Pure saved-transfer restoration policy.
  public static class ChestEscrowRules
  {
    /// A saved record whose wire cannot be read has epoch zero.
    public static long Epoch(SavedTransfer saved)
    {
      ChestRequest request;
      // A missing or unreadable wire gives epoch zero, the same as a real epoch of zero.
      if (saved == null || !ChestShareRules.TryRequest(saved.Wire, out request, true)) return 0;
      return request.Epoch;
    }

    /// Whether a saved record is closed before a restore: the owner's record for the world, and
    /// either every generation is restored or the record is of another generation.
    public static bool BeforeRestore(SavedTransfer saved, long world, long owner, long generation, bool all)
      => saved != null && saved.WorldId == world && saved.PlayerId == owner && (all || saved.Generation != generation);

    /// Whether a transfer holds units owed to the bag: its outcome credits more than was delivered
    /// (a Put the units coming back, a Take the units granted), and the rest waits for bag room:
    /// an ordered delivery never drops its rest, another waits once it found the bag full.
    public static bool WaitingForBag(ReqKind kind, int amount, ChestReply outcome, int delivered, bool ordered, bool waitToasted)
    {
      if (outcome == null || (kind != ReqKind.Put && kind != ReqKind.Take)) return false;
      int credit = kind == ReqKind.Put ? ChestSettle.PutBack(amount, outcome) : ChestSettle.TakeGrant(outcome);
      return ChestOperationRules.Remaining(credit, delivered) > 0 && (ordered || waitToasted);
    }

    /// Parses the saved-state list used by server and client components.
    public static List<SavedTransfer> Read(string json)
    {
      // Date-like strings stay strings and numbers are read as decimals, not doubles; JSON "null"
      // gives a null list.
      return JsonConvert.DeserializeObject<List<SavedTransfer>>(json,
          new JsonSerializerSettings { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal });
    }

    /// Parceled requests are already open in the player's existing wire table; only unknown
    /// saved records may be rebuilt there so the original chest identity and item remain intact.
    public static void Split(IEnumerable<SavedTransfer> saved, long player, Func<long, bool> known,
        List<KeyValuePair<SavedTransfer, ChestRequest>> resume, List<SavedTransfer> keep)
    {
      if (saved == null) return;
      foreach (var s in saved)
      {
        if (s == null || s.PlayerId != player) continue;
        ChestRequest request;
        // Resume only records with no unknown members whose wire agrees on Id, Kind and Amount.
        if ((s.UnknownFields == null || s.UnknownFields.Count == 0) &&
            ChestShareRules.TryRequest(s.Wire, out request, true) && request.Id == s.Id &&
            (int)request.Kind == s.Kind && request.Amount == s.Amount)
        {
          // An id already open in the wire table is left as it is.
          if (!known(s.Id)) resume.Add(new KeyValuePair<SavedTransfer, ChestRequest>(s, request));
        }
        else if (!known(s.Id) && !keep.Any(k => k.Id == s.Id && k.PlayerId == s.PlayerId)) keep.Add(s);
      }
    }

    /// All unknown own records must be encoded (live-release-060).
    public static List<SavedTransfer> Merge(IEnumerable<SavedTransfer> open, IEnumerable<SavedTransfer> kept, long player)
    {
      // Open records come first and win on a repeated id; kept records of other players are
      // dropped.
      var list = new List<SavedTransfer>(open);
      var ids = new HashSet<long>(list.Select(s => s.Id));
      foreach (var s in kept)
        if (s.PlayerId == player && ids.Add(s.Id)) list.Add(s);
      return list;
    }
  }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CyriBex.Inventory
{
  /// Pure choices for item movements routed through the chest-only replacement drop path.
  public static class ChestDropRules
  {
    /// ShowPickupMessage checks item.m_pickedUp before invoking the patched Inventory.AddItem.
    /// The game marker already prevents pickup recursion.  The mark is now appended to the full
    /// "dropper:chest" pair instead of the chest coordinate alone (live-release-122).
    public const string QuestionSuffix = ":drop";
    /// Mirrors the client's saved entries per world; both sides refuse past this bound.
    public const int MaxRecords = 512;
    /// <summary>
    /// Invariant culture keeps the text the same on every machine, for example user -5 and chest 12
    /// give "-5:12".
    /// </summary>
    public static string Source(long user, uint chest) { return user.ToString(CultureInfo.InvariantCulture) + ":" + chest.ToString(CultureInfo.InvariantCulture); }
    public static string Source(long user, uint chest, long sender, long put)
    {
      return Source(user, chest) + ":" + Token(sender, put);
    }
    public static bool TrySource(string text, out long user, out uint chest)
    {
      long sender, put; return TrySource(text, out user, out chest, out sender, out put);
    }
    public static bool TrySource(string text, out long user, out uint chest, out long sender, out long put)
    {
      user = 0; chest = 0; sender = 0; put = 0; if (string.IsNullOrEmpty(text)) return false;
      var parts = text.Split(':');
      if (parts.Length != 2 && parts.Length != 4) return false;
      // The user may be negative, the chest digits only; zero in either is refused.
      if (!long.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out user) ||
          !uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out chest) || user == 0 || chest == 0)
        return false;
      // the plain pair stays accepted: no token means no mark
      if (parts.Length == 2) return Source(user, chest) == text;
      // Re-formatting and comparing refuses non-canonical text: "05:3" parses but prints as "5:3",
      // so it fails.
      return TryToken(parts[2] + ":" + parts[3], out sender, out put) &&
        Source(user, chest, sender, put) == text;
    }
    public static string Token(long sender, long put)
    {
      return sender.ToString(CultureInfo.InvariantCulture) + ":" + put.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// "0:0" never passes TryToken, which needs a nonzero sender and a positive put, so this marker
    /// cannot be mistaken for a parsed token.
    /// </summary>
    public static readonly string ChestToken = Token(0, 0);
    public static bool IsChestToken(string token) { return token == ChestToken; }
    public static bool TryToken(string token, out long sender, out long put)
    {
      sender = 0; put = 0; if (string.IsNullOrEmpty(token)) return false;
      var parts = token.Split(':');
      return parts.Length == 2 && long.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out sender) &&
        long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out put) && sender != 0 && put > 0 &&
        Token(sender, put) == token;
    }

    /// A context may remove an item only when the drop path's accepted Put reply authorises it.
    public static bool Marks(bool read, IEnumerable<ChestReply> applied)
    {
      // Outside a read nothing is required; a read needs one applied Put that is not late and
      // moved at least one unit.
      return !read || applied != null && applied.Any(r => r != null && r.Kind == ReqKind.Put &&
        !r.Late && r.Amount > 0);
    }

    /// The applied, accepted Put that authorised the movement, as its player and request id
    /// (live-release-125); false for a read this scope never applied.
    public static bool Reference(bool read, IEnumerable<ChestReply> applied, out long sender, out long put)
    {
      sender = 0; put = 0;
      // First match by the server's apply order (live-release-166).
      var r = !read || applied == null ? null : applied.FirstOrDefault(
        x => x != null && x.Kind == ReqKind.Put && !x.Late && x.Amount > 0 && x.Sender != 0 && x.Id > 0);
      if (r == null) return false;
      sender = r.Sender; put = r.Id; return true;
    }

    /// How many units moved, from the full round trip (live-release-124).  Every later
    /// count is server-clamped to what the chest could spare, acceptance included, so the
    /// reply's own amount is not the movement's; only the walked loop's own counts are.
    public static int Taken(bool whole, int before, int left)
    {
      // Example: before 5 and left 2 gives 3; whole gives 5; a negative left or one of 5 or more
      // gives 0.
      return before <= 0 ? 0 : whole ? before : left >= 0 && left < before ? before - left : 0;
    }

    /// Splits the picked units into those recorded and those only counted (live-release-124).
    public static void Split(int picked, bool recordable, out int recorded, out int counted)
    {
      // A negative pick counts as zero, and units never recordable are all only counted.
      var p = Math.Max(0, picked);
      recorded = recordable ? p : 0;
      counted = p - recorded;
    }

    /// The open Puts units may be credited to, oldest first (live-release-145).
    /// `accepted(put)` is the validated outcome's amount at that Put, or zero when closed.
    public static List<SavedTransfer> Collect(IEnumerable<SavedTransfer> puts, Func<SavedTransfer, int> accepted, int picked)
    {
      int left;
      return Collect(puts, accepted, picked, out left);
    }

    private static int Room(SavedTransfer put, int accepted)
    {
      // A negative Delivered or Collected is a corrupt record, not a Put with room.
      return put == null || put.Collected < 0 || put.Delivered < 0
        ? 0 : Math.Max(0, Math.Min(accepted, put.Amount - put.Delivered) - put.Collected);
    }

    /// Credits `picked` of them to the outcome, and reports in `left` what nothing could take,
    /// so the caller can record those units as lost at the pickup.
    public static List<SavedTransfer> Collect(IEnumerable<SavedTransfer> puts,
        Func<SavedTransfer, int> accepted, int picked, out int left)
    {
      var touched = new List<SavedTransfer>();
      left = Math.Max(0, picked);
      if (puts == null || accepted == null) return touched;
      // Oldest Put first by id; Collected is raised on the caller's records in place.
      foreach (var p in puts.Where(p => p != null).OrderBy(p => p.Id))
      {
        if (left <= 0) break;
        var take = Math.Min(left, Room(p, accepted(p)));
        if (take <= 0) continue;
        p.Collected += take;
        left -= take;
        touched.Add(p);
      }
      return touched;
    }

    /// A Put whose acceptance grows a walk's earlier reply changes what that reply opened
    /// (live-release-149).  The pickups are credited to the Put oldest first;
    /// `replaced` are bundle records to swap in order, `emptied` to drop.
    public static void Offset(SavedTransfer put, int accepted, IEnumerable<SavedTransfer> pickups,
        out List<SavedTransfer> replaced, out List<SavedTransfer> emptied)
    {
      replaced = new List<SavedTransfer>(); emptied = new List<SavedTransfer>();
      if (put == null || put.Kind != (int)ReqKind.Put || pickups == null) return;
      var left = Room(put, accepted);
      // Only plain delivered Takes are offset; compensation records never are.
      foreach (var r in pickups.Where(r => r != null && r.Kind == (int)ReqKind.Take &&
          r.Compensation == 0 && r.Delivered > 0).OrderBy(r => r.Id))
      {
        if (left <= 0) break;
        var units = Math.Min(left, r.Delivered);
        // A fully consumed pickup is dropped whole; a partial one is rebuilt with fewer units.
        if (units == r.Delivered) emptied.Add(r);
        else
        {
          var less = Less(r, units);
          if (less == null) continue; // never credit to a content bundle that cannot be rebuilt
          replaced.Add(less);
        }
        // The Put's Collected grows by exactly the units moved off its pickups.
        put.Collected += units;
        left -= units;
      }
    }

    /// The same pickup record with `units` fewer delivered, rebuilt from its own wire and
    /// reply.  Null when nothing could be rebuilt soundly.
    public static SavedTransfer Less(SavedTransfer record, int units)
    {
      ChestRequest request;
      ChestReply reply;
      // At least one unit must stay delivered; removing them all is the emptied case.
      if (record == null || units <= 0 || units >= record.Delivered ||
          !ChestShareRules.TryRequest(record.Wire, out request, true) ||
          !ChestShareRules.TryReply(record.Outcome, out reply)) return null;
      return PickUp(record.Id, record.PlayerId, record.WorldId, record.ChestUser, record.ChestObject,
        record.DropSender, record.DropPut, request.Key, reply.Data as byte[], record.Delivered - units);
    }

    /// Whether a picked-up item may be put back (car-023, 014, live-release-146): not while
    /// its own Put is still unanswered.
    public static bool MayUndo(bool ownPutUnanswered) { return !ownPutUnanswered; }

    /// The durable pickup record of a satisfied drop-path move: one Take under the player's own
    /// number with the exact wire the verbatim drag protocol would have sent, and the exact item
    /// bytes both sides rebuild the ItemDrop from.  Null when the request could not be rebuilt
    /// soundly; callers then fall back to the ordinary pending rediscovery.
    public static SavedTransfer PickUp(long id, long player, long world, long user, uint chest,
        long sender, long put, string key, byte[] item, int units)
    {
      // The drop pair must be both named or both zero.
      if (id <= 0 || player == 0 || user == 0 || chest == 0 || !Named(sender, put) ||
          units <= 0 || string.IsNullOrEmpty(key) || item == null || item.Length == 0) return null;
      var wire = ChestShareRules.RequestWire(new ChestRequest { Id = id, Kind = ReqKind.Take,
        Key = key, X = -1, Y = -1, Amount = units, ChestUser = user, ChestObject = chest }, null);
      byte[] outcome;
      using (var ms = new MemoryStream())
      using (var bw = new BinaryWriter(ms))
      {
        // The outcome is written by hand, so below it is read back through the same parsers and
        // ValidOutcome before it is kept.
        bw.Write(id);            // number echo
        bw.Write((int)0);        // raw status
        bw.Write(units);         // accepted
        bw.Write(false);         // not late
        bw.Write(item.Length); bw.Write(item); // the shared picked-up item bytes
        bw.Write(false);
        bw.Flush();
        outcome = ms.ToArray();
      }
      ChestRequest back;
      ChestReply reply;
      if (!ChestShareRules.TryRequest(wire, out back, true) || !ChestShareRules.TryReply(outcome, out reply) ||
          !ChestShareRules.ValidOutcome(ReqKind.Take, units, reply)) return null;
      return new SavedTransfer { Id = id, PlayerId = player, WorldId = world, ChestUser = user,
        ChestObject = chest, Kind = (int)ReqKind.Take, Amount = units, X = -1, Y = -1,
        Delivered = units, Wire = wire, Outcome = outcome, Proof = 1, DropSender = sender, DropPut = put };
    }

    /// DropSender and DropPut name the pickup together or not at all (live-release-125).
    private static bool Named(long sender, long put) { return sender != 0 && put > 0 || sender == 0 && put == 0; }

    /// Whether another item-known pickup record may be kept for one world (live-release-168).
    public static bool MayRecord(int held) { return held < MaxRecords; }

    /// Restart restore: this player's own saved item-known takes that are not held, so they
    /// can be collected again (live-release-144).  `unread` is whether any entry was not a
    /// valid take of this player.
    public static List<SavedTransfer> Restorable(IEnumerable<SavedTransfer> saved, long player,
        Func<SavedTransfer, bool> held, out bool unread)
    {
      unread = false;
      var list = new List<SavedTransfer>();
      if (saved == null) return list;
      foreach (var s in saved)
      {
        // Only this player's valid kind-0 entries with a consistent drop pair count; anything else
        // marks unread and is skipped.
        if (s == null || s.PlayerId != player || !ChestReceiptRules.Valid(s) || s.Kind != 0 || !Named(s.DropSender, s.DropPut)) unread = true;
        else if (!held(s)) list.Add(s);
      }
      return list;
    }

    public static string Question(string source) { return source + QuestionSuffix; }
    public static bool TryQuestion(string question, out string source)
    {
      source = null;
      // The question must be longer than ":drop", so the source is never empty; it is not checked
      // as a source here.
      if (question == null || question.Length <= QuestionSuffix.Length ||
          !question.EndsWith(QuestionSuffix, StringComparison.Ordinal)) return false;
      source = question.Substring(0, question.Length - QuestionSuffix.Length);
      return true;
    }
  }
}

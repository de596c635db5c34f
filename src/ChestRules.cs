/*
 * Keeps per-chest bookkeeping for inventory views and grant packets. ChestNativeLoads
 * reference-counts how many open views hold each id, so that unloading one view releases an id
 * only when no other view still holds it. Ids recorded as grants stay native after their last view
 * goes. ChestGrantRules holds the checks that decide whether a grant reply is handed over, and
 * probes a packet for a grant without moving the reader. ChestAuthRules passes sender checks
 * through to RoutedSenderRules with this feature's protocol number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using CyriBex.Core;

namespace CyriBex.Inventory;

// Chest natives follow how many containers lawfully answer to each id: one open window can
// own several chests handed over as one, and closing a chest must not drop what the rest
// still rely on. Natives already owned here are in the grant too; Add is idempotent.
public sealed class ChestNativeLoads<TView, TId>
	where TView : class
{
	/// <summary>
	/// Which id each view last tracked; a view holds at most one id at a time.
	/// </summary>
	readonly Dictionary<TView, TId> _loaded = new();
	readonly HashSet<TId> _native = [];
	// Grants recorded here only: released natives leave _native only when this set has no
	// such entry.
	readonly HashSet<TId> _grants = [];
	/// <summary>
	/// Number of views currently tracking each id; an id with no entry here is not held by any
	/// view.
	/// </summary>
	readonly Dictionary<TId, int> _views = [];
	public int Count => _native.Count;
	public bool Contains(TId id) => _native.Contains(id);
	public void Add(TId id) => _native.Add(id);
	/// <summary>
	/// True only the first time an id is granted; a repeated grant still leaves it native but
	/// returns false.
	/// </summary>
	public bool RecordGrant(TId id)
	{
		_native.Add(id);
		return _grants.Add(id);
	}
	// Two chests can own one open window, and the old one's unload must not release
	// natives the live one still uses.
	public void Track(TView view, TId id)
	{
		// Re-tracking a view under its current id is a no-op, so the count is not raised twice;
		// switching ids releases the old one first.
		if (_loaded.TryGetValue(view, out var previous))
		{
			if (EqualityComparer<TId>.Default.Equals(previous, id)) return;
			Release(previous);
		}
		_loaded[view] = id;
		// A missing entry reads as 0, so the first view sets the count to 1.
		_views.TryGetValue(id, out var count);
		_views[id] = count + 1;
	}
	public void Unload(TView view)
	{
		if (!_loaded.TryGetValue(view, out var id)) return;
		_loaded.Remove(view);
		Release(id);
	}
	void Release(TId id)
	{
		// Ids that were only Added and never tracked have no count, so Release leaves them native
		// until Clear.
		if (!_views.TryGetValue(id, out var count)) return;
		if (count > 1)
		{
			_views[id] = count - 1;
			return;
		}
		_views.Remove(id);
		// A GRANT's id stays native: its loot can survive the view that requested it.
		if (!_grants.Contains(id)) _native.Remove(id);
	}
	public void Clear()
	{
		_loaded.Clear();
		_native.Clear();
		_grants.Clear();
		_views.Clear();
	}
}

public static class ChestGrantRules
{
	// Whether THIS chest's request produced the grant.
	public static bool GrantedHere(float lastTakeAll) => lastTakeAll > 0f;

	// The full receive gate: the requester owns the open view now, the revision matches,
	// nothing loads, and nothing was granted yet.
	public static bool MayHandOver(bool owner, bool revisionMatches, bool loading, bool granted) =>
		owner && revisionMatches && !loading && !granted;

	public static bool MayEnrol(bool grantedHere, bool grantPassedOn) => !grantedHere && !grantPassedOn;

	// Whether this chest's request produced the grant. Zero matches no request: there is none
	// to produce one.
	[SuppressMessage("SonarQube", "S3240:The simplest possible condition syntax should be used",
		Justification = "Nonzero and equal is the whole grant rule - keep it as one name.")]
	public static bool Counts(long arrival, long owner) => arrival != 0 && arrival == owner;

	// A grant's sender id and container id sit at a fixed depth (byte 24), followed at byte 36
	// by the method int, a count and a Bool marker. The reader rewinds the stream after
	// probing, so the packet can still be read as a whole.
	public static bool TryGrant(BinaryReader reader, int method, out long user, out uint id)
	{
		user = 0;
		id = 0;
		if (reader == null) return false;
		var stream = reader.BaseStream;
		var start = stream.Position;
		// The marker ends at byte 45 (36 + 4 + 4 + 1), so a shorter remainder cannot hold a grant;
		// with position 10 and length 50 only 40 bytes remain and the probe fails.
		if (stream.Length - start < 45) return false;
		try
		{
			stream.Position = start + 36;
			// Method must match, the count must be at least 1 and the marker byte exactly 1 before
			// the header is read.
			if (reader.ReadInt32() != method || reader.ReadInt32() < 1 || reader.ReadByte() != 1) return false;
			stream.Position = start + 24;
			user = reader.ReadInt64();
			id = reader.ReadUInt32();
			// A valid grant names a real player or a real container.
			return user != 0 || id != 0;
		}
		finally
		{
			// Runs on every exit, including the false returns, so callers always find the stream
			// where they left it.
			stream.Position = start;
		}
	}
}

public static class ChestAuthRules
{
	public const int Protocol = 12;
	public const int Revoked = 0;
	public static string Name(string baseName) => RoutedSenderRules.Name(baseName, Protocol);
	public static bool Authentic(bool guarded, long claimed, long actual) =>
		RoutedSenderRules.Authentic(guarded, claimed, actual);
	public static bool Trusted(bool isServer, int vouched) =>
		RoutedSenderRules.Trusted(isServer, vouched, Protocol);
}

/*
 * Stores, per chest, the replies that were applied when the chest closed, keyed by the chest's
 * user and object ids and ordered by epoch. The store drops books older than 90 days, evicts the
 * oldest books past the count and size limits, and writes to and reads from a strict binary
 * layout. ChestClosedFiles saves by writing a temp file, flushing it, checking it reads back, then
 * replacing the main file; Load prefers the temp file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyriBex.Inventory;

public sealed class ChestClosedStore
{
	public const int MaxBooks = 4096;
	public const int MaxEntriesPerBook = 4096;
	public const int MaxBookBytes = 512 * 1024;
	public const long DefaultMaxFileBytes = 32L * 1024 * 1024;
	/// <summary>
	/// 7,776,000 seconds, compared against the Closed times that callers pass in.
	/// </summary>
	public const long TtlSeconds = 90L * 24 * 60 * 60;
	const int Version = 1;
	public long MaxFileBytes = DefaultMaxFileBytes;
	readonly Dictionary<Tuple<long, uint>, Book> _books = [];

	public sealed class Book
	{
		public long ChestUser;
		public uint ChestObject;
		public long Epoch;
		public long Closed;
		public long LostThrough;
		public List<ChestReply> Applied = [];
	}

	public int Count => _books.Count;

	public Book Find(long user, uint obj) =>
		_books.TryGetValue(Tuple.Create(user, obj), out var book) ? book : null;

	public void Close(long user, uint obj, long epoch, long lostThrough,
		IEnumerable<ChestReply> applied, long now)
	{
		// Zero ids and non-positive epochs are never stored.
		if (user == 0 || obj == 0 || epoch <= 0) return;
		var key = Tuple.Create(user, obj);
		_books.TryGetValue(key, out var previous);
		// An older epoch never overwrites a newer book; an equal epoch replaces it.
		if (previous != null && previous.Epoch > epoch) return;
		// Null replies and replies that TryDecode would reject are dropped; a null list leaves copy null
		// and takes the oversize path below.
		var copy = applied?.Where(r => r != null && r.Id > 0 && r.Amount >= 0 &&
			ChestOperationRules.Kind(r.Kind) && !(r.Late && r.Amount != 0)).ToList();
		if (copy != null && (copy.Count > MaxEntriesPerBook ||
			copy.Sum(r => EntrySize(r)) > MaxBookBytes)) copy = null;
		var book = new Book
		{
			ChestUser = user, ChestObject = obj, Epoch = epoch, Closed = now,
			LostThrough = Math.Max(lostThrough, previous?.LostThrough ?? 0),
		};
		if (copy != null) book.Applied = copy;
		else
		{
			// Oversize: no result may answer for a later promise, but every earlier
			// epoch stays dead too.
			book.LostThrough = Math.Max(book.LostThrough, epoch - 1);
			// With no new list, the previous book's replies carry over.
			if (previous != null) book.Applied = previous.Applied;
		}
		_books[key] = book;
		// Every Close trims, so the store stays within its limits after each insertion.
		Trim(now);
	}

	public int Settle(long user, uint obj, long player, IEnumerable<long> ids)
	{
		var book = Find(user, obj);
		if (book == null || ids == null) return 0;
		var all = new HashSet<long>(ids);
		// Only replies from that player with a listed id are removed; the result is how many were
		// removed.
		return book.Applied.RemoveAll(r => r.Sender == player && all.Contains(r.Id));
	}

	public int Trim(long now)
	{
		var removed = 0;
		foreach (var key in _books.Where(b => now - b.Value.Closed > TtlSeconds).Select(b => b.Key).ToList())
		{
			_books.Remove(key); removed++;
		}
		// Evicts by earliest Closed, breaking ties by user and then object, and recomputes the
		// size after each removal until both limits hold.
		while (_books.Count > MaxBooks || (_books.Count > 0 && EncodedSize() > MaxFileBytes))
		{
			var old = _books.OrderBy(b => b.Value.Closed).ThenBy(b => b.Key.Item1).ThenBy(b => b.Key.Item2)
				.First().Key;
			_books.Remove(old); removed++;
		}
		return removed;
	}

	/// <summary>
	/// 29 bytes per entry match the fields TryDecode reads (8 + 8 + 4 + 4 + 1 + 4) plus the data.
	/// </summary>
	static long EntrySize(ChestReply r) => 24 + 4 + 1 + (r.Data is byte[] ? ((byte[])r.Data).Length : 0);

	/// <summary>
	/// Adds an 8-byte header and a 40-byte header per book to the entries.
	/// </summary>
	public long EncodedSize() => 8 + _books.Values.Sum(b => 32L + 8 + b.Applied.Sum(r => EntrySize(r)));

	public byte[] Encode()
	{
		using var stream = new MemoryStream();
		using (var writer = new BinaryWriter(stream))
		{
			writer.Write(Version); writer.Write(_books.Count);
			foreach (var book in _books.Values)
			{
				writer.Write(book.ChestUser); writer.Write(book.ChestObject); writer.Write(book.Epoch);
				writer.Write(book.LostThrough); writer.Write(book.Closed); writer.Write(book.Applied.Count);
				foreach (var entry in book.Applied)
				{
					// Non-byte-array data is written with length 0.
					var data = entry.Data as byte[] ?? [];
					writer.Write(entry.Sender); writer.Write(entry.Id); writer.Write((int)entry.Kind);
					writer.Write(entry.Amount); writer.Write(entry.Late); writer.Write(data.Length);
					writer.Write(data);
				}
			}
			writer.Flush();
			return stream.ToArray();
		}
	}

	public static bool TryDecode(byte[] bytes, out ChestClosedStore store,
		long maxFileBytes = DefaultMaxFileBytes)
	{
		store = null;
		// Fewer than 8 bytes cannot hold the version and book count.
		if (bytes == null || bytes.Length < 8 || bytes.Length > maxFileBytes) return false;
		try
		{
			using var reader = new BinaryReader(new MemoryStream(bytes));
			if (reader.ReadInt32() != Version) return false;
			var count = reader.ReadInt32();
			if (count < 0 || count > MaxBooks) return false;
			var decoded = new ChestClosedStore { MaxFileBytes = maxFileBytes };
			for (var i = 0; i < count; i++)
			{
				var book = new Book
				{
					ChestUser = reader.ReadInt64(), ChestObject = reader.ReadUInt32(),
					Epoch = reader.ReadInt64(), LostThrough = reader.ReadInt64(),
					Closed = reader.ReadInt64(),
				};
				var entries = reader.ReadInt32();
				if (book.ChestUser == 0 || book.ChestObject == 0 || book.Epoch <= 0 ||
					book.LostThrough < 0 || entries < 0 || entries > MaxEntriesPerBook) return false;
				for (var j = 0; j < entries; j++)
				{
					var result = new ChestReply
					{
						Sender = reader.ReadInt64(), Id = reader.ReadInt64(),
						Kind = (ReqKind)reader.ReadInt32(), Amount = reader.ReadInt32(),
					};
					var late = reader.ReadByte();
					var length = reader.ReadInt32();
					// The length is checked against the bytes left before ReadBytes allocates, and
					// a single entry is capped at 1 MiB.
					if (late > 1 || length < 0 || length > 1024 * 1024 ||
						length > bytes.Length - reader.BaseStream.Position) return false;
					result.Late = late == 1;
					result.Data = reader.ReadBytes(length);
					// A late reply must carry a zero amount, and the kind must pass
					// ChestOperationRules.Kind.
					if (result.Id <= 0 || result.Amount < 0 || !ChestOperationRules.Kind(result.Kind) ||
						result.Late && result.Amount != 0) return false;
					book.Applied.Add(result);
				}
				var key = Tuple.Create(book.ChestUser, book.ChestObject);
				// A duplicate chest key fails the decode instead of overwriting the earlier book.
				if (decoded._books.ContainsKey(key)) return false;
				decoded._books[key] = book;
			}
			// Trailing bytes after the last book also fail the decode.
			if (reader.BaseStream.Position != bytes.Length) return false;
			store = decoded;
			return true;
		}
		catch (Exception ex) when (ex is IOException || ex is EndOfStreamException) { return false; }
	}
}

public static class ChestClosedFiles
{
	public static ChestClosedStore Load(string path)
	{
		// A temp that survived a crash before its rename is the newest commit, so it is tried
		// before the main file.
		foreach (var candidate in new[] { path + ".tmp", path })
		{
			// Oversized or undecodable candidates fall through to the next candidate.
			if (File.Exists(candidate) && new FileInfo(candidate).Length <=
				ChestClosedStore.DefaultMaxFileBytes &&
				ChestClosedStore.TryDecode(File.ReadAllBytes(candidate), out var store))
				return store;
		}
		// If neither file decodes, the caller starts from an empty store.
		return new();
	}

	public static void Save(string path, ChestClosedStore store)
	{
		var bytes = store.Encode();
		// fail before replacing a readable file with an unreadable one
		if (!ChestClosedStore.TryDecode(bytes, out _, store.MaxFileBytes))
			throw new InvalidDataException("Chest closing books failed readback");
		var temp = path + ".tmp";
		try
		{
			using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				stream.Write(bytes, 0, bytes.Length);
				// Flush(true) pushes the bytes to disk before the rename points the main file at
				// them.
				stream.Flush(true);
			}
			// Replace passes no backup file name, so the old main file is overwritten in place.
			if (File.Exists(path)) File.Replace(temp, path, null);
			else File.Move(temp, path);
		}
		catch (Exception)
		{
			// Deletes a partial temp file so Load does not prefer it, then rethrows the original
			// error.
			try { File.Delete(temp); }
			catch (Exception) { }
			throw;
		}
	}
}

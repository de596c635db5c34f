/*
 * Decides whether one more stored reply from a sender fits. It totals the replies already applied,
 * per sender and overall, counting entries, bytes and two reserved quotas: manual entries with
 * their bytes, and return entries under purpose 6. The new reply must pass the hard caps, and then
 * either fit a reserved quota or still fit the shared remainder.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Inventory;

internal static class ChestCapacityRules
{
	const int ManualEntries = 960;
	const int ReturnEntries = 320;
	const int ManualBytes = 80 * 1024;

	internal static bool Admits(IEnumerable<ChestReply> applied, long sender, int purpose, long size = 0)
	{
		var usage = new Dictionary<long, Usage>();
		var count = 0;
		var manual = 0;
		var returns = 0;
		long bytes = 0;
		long manualBytes = 0;
		foreach (var result in applied)
		{
			if (!usage.TryGetValue(result.Sender, out var item)) usage.Add(result.Sender, item = new());
			item.Entries++;
			count++;
			// Replies whose data is not a byte array count as zero bytes.
			var length = (result.Data as byte[])?.Length ?? 0;
			bytes += length;
			// return records count against their own cap
			if (result.Purpose == 6)
			{
				// Only each sender's first 32 returns count toward the shared return quota of 320.
				if (item.Returns++ < 32) returns++;
				continue;
			}
			if (result.Purpose == 2) continue;
			// Only each sender's first 96 manual entries count toward the manual quota; purpose 2
			// and purpose 6 entries skip this part.
			if (item.Manual++ < 96) manual++;
			// each sender's manual bytes are debited up to 8192
			var debit = System.Math.Min(length, 8192L - item.ManualBytes);
			item.ManualBytes += debit;
			manualBytes += debit;
		}
		if (!usage.TryGetValue(sender, out var requested)) requested = new();
		// A negative size is refused outright; so is a total past 262144 bytes, 4096 entries
		// overall, or 2944 entries from this sender.
		if (size < 0 || bytes + size > 262144 ||
			count >= 4096 ||
			requested.Entries >= 2944) return false;
		var manualRequest = purpose != 2 && purpose != 6;
		var admitted = manualRequest ? requested.Manual < 96 && manual < ManualEntries : purpose == 6 && requested.Returns < 32 && returns < ReturnEntries;
		// 4096 - 960 - 320 leaves 2816 entries shared by everything outside the reserved quotas.
		var limit = 4096 - ManualEntries - ReturnEntries;
		var other = count - System.Math.Min(manual, ManualEntries) - System.Math.Min(returns, ReturnEntries);
		if (!admitted && other >= limit) return false;
		// Space left in this sender's manual byte budget, bounded by what remains of the
		// 81920-byte manual total.
		var ownManual = manualRequest ? System.Math.Min(8192L - requested.ManualBytes, System.Math.Max(0L, (long)ManualBytes - manualBytes)) : 0L;
		// For example, a 1000-byte manual request from a sender debited 7800 leaves ownManual at
		// 392 and change at 608. Those 608 bytes must then fit under 180224 together with all
		// bytes already past the manual budget.
		var change = size - System.Math.Min(ownManual, size);
		// The grown-state bound counts all bytes past the manual budget.
		return change == 0 || bytes - System.Math.Min(manualBytes, ManualBytes) + change <= (long)262144 - 80 * 1024;
	}

	sealed class Usage
	{
		internal int Entries, Manual, Returns;
		internal long ManualBytes;
	}
}

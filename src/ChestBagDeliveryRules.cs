/*
 * Decides whether a bag request is delivered in order, and places an amount by passing whatever
 * remains through the requested, matching, dedicated and free targets in that order.
 */
using System;

namespace CyriBex.Inventory;

public static class ChestBagDeliveryRules
{
	public static bool Ordered(ChestRequest request)
	{
		if (request.Kind != ReqKind.AddBag ||
			request.Purpose != 0 ||
			ChestFitRules.Automatic(request.LockStamp))
		{
			if (!ChestOperationRules.DragPut(request)) return ChestTrashRules.Return(request);
		}
		return true;
	}
	public static void Place(int amount, Action<int> record, Action<int, Action<int>> requested,
		Action<int, Action<int>> matching, Action<int, Action<int>> dedicated,
		Action<int, Action<int>> free)
	{
		int left = amount;
		// Each target reports what it placed through this callback, which lowers left and records
		// the count, so later targets see only the rest.
		void rx(int count)
		{
			left -= count;
			record(count);
		}
		if (left > 0 && requested != null) requested(left, rx);
		if (left > 0) matching(left, rx);
		if (left > 0) dedicated(left, rx);
		if (left > 0) free(left, rx);
	}
}

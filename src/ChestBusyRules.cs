/*
 * Timing constants and pure checks for retrying a refused chest open, kept free of game state so
 * the caller passes in every condition.
 */
using System;

namespace CyriBex.Inventory;

public static class ChestBusyRules
{
	public const float Wait = 10f, Interval = 1f, AnswerWait = 5f,
		HoldSeconds = 0.5f;
	public static bool Waiting(bool chestValid, bool alive, bool looking, bool access,
		bool otherUi, float now, float until) =>
		chestValid && alive && looking && access && !otherUi && now <= until;
	public static bool Ask(float now, float next) => now >= next;
	/// <summary>
	/// A reply answering our own repeats is dropped when it is a refusal, or a grant for a chest we
	/// are no longer waiting on.
	/// </summary>
	public static bool Swallow(bool granted, bool waitingOnThis, int repeatsUnanswered) =>
		repeatsUnanswered > 0 && (!granted || !waitingOnThis);
	public static int Outstanding(int count, float now, float until) => now <= until ? Math.Max(0, count) : 0;
	public static bool StillDown(bool down, bool useHeld) => down && useHeld;
	public static bool Hold(bool down, float now, float refusedAt) =>
		down && now - refusedAt >= HoldSeconds;
}

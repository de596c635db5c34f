/*
 * Pure timing and decision rules for waiting on a refused stack. The wait lasts Cap seconds after
 * the refusal, retries are spaced by Interval, each ask counts for AnswerWait seconds, and
 * ownership after a grant has OwnWait seconds to arrive.
 */
using System;

namespace CyriBex.Inventory;

public static class ChestStackRules
{
    public enum OwnStep
    {
        Wait,
        Ready,
        Gone
    }

    public const float Cap = 3f;
    public const float Interval = 0.5f;
    public const float AnswerWait = 3f;
    public const float OwnWait = 2f;

    public static bool Starts(bool chestValid, bool sequenced) => chestValid && !sequenced;
    /// <summary>
    /// A refusal at t=10 keeps the wait alive until t=13.
    /// </summary>
    public static float Until(float refusedAt) => refusedAt + Cap;

    /// <summary>
    /// Counts as a refusal only when a denial arrives for a chest that is not open here and has no
    /// ask of ours pending.
    /// </summary>
    public static bool Refused(bool granted, bool openHere, int unanswered)
        => !granted && !openHere && !(unanswered > 0);

    public static bool InReach(float distance, float useDistance) => distance <= useDistance;
    public static float UseDistance(float maxInteract, float hoverOffset) => maxInteract + hoverOffset;

    public static bool Waiting(
        bool chestValid,
        bool alive,
        bool inReach,
        bool access,
        bool otherUi,
        float now,
        float until)
        => chestValid && alive && inReach && access && !otherUi && now <= until;

    public static bool Due(float now, float next) => now >= next;

    public static OwnStep Owning(bool holds, bool owner, float now, float until)
    {
        if (!holds || now > until)
        {
            return OwnStep.Gone;
        }
        return owner ? OwnStep.Ready : OwnStep.Wait;
    }

    public static bool Ask(int unanswered, bool openElsewhere) => unanswered <= 0 && !openElsewhere;

    /// <summary>
    /// An ask past its deadline counts as zero, and a negative count is clamped to zero.
    /// </summary>
    public static int Outstanding(int count, float now, float until)
        => now <= until ? Math.Max(0, count) : 0;

    public static StackAnswer Answer(
        bool granted,
        bool openHere,
        int unanswered,
        bool waitingOnThis,
        bool holds,
        bool owner = true)
    {
        // When the chest is open here or we did not ask, the game handles the response. The
        // exception is a grant that arrives before local ownership, which is deferred:
        // granted=true with owner=false gives Defer.
        if (openHere || unanswered <= 0)
        {
            return granted && !owner ? StackAnswer.Defer : StackAnswer.Game;
        }
        // Otherwise the response stacks only if it is a grant for the chest being waited on and
        // the wait still holds; without ownership yet, it is deferred.
        if (!granted || !waitingOnThis || !holds)
        {
            return StackAnswer.Nothing;
        }
        return owner ? StackAnswer.Stack : StackAnswer.Defer;
    }
}

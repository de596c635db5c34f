using System;

namespace CyriBex.Inventory
{
    /// <summary>Decisions around handing a remote chest its stackables.</summary>
    public static class ChestStackRules
    {
        public const float Cap = 3f;

        /// <summary>
        /// Seconds between asks. Tick asks at most once per interval.
        /// </summary>
        public const float Interval = 0.5f;

        /// <summary>How long a refusal keeps the wait going, and how long an ask stays outstanding.</summary>
        public const float AnswerWait = 3f;

        /// <summary>How long the grantee waits for its ownership before giving up.</summary>
        public const float OwnWait = 2f;

        /// <summary>
        /// A chest sequenced by request never starts a wait, even after a refusal.
        /// </summary>
        public static bool Starts(bool chestValid, bool sequenced) => chestValid && !sequenced;
        /// <summary>
        /// Counted from the refusal. For example, refused at 10.0 means the wait gives up after
        /// 13.0.
        /// </summary>
        public static float Until(float refusedAt) => refusedAt + AnswerWait;

        /// <summary>A refusal for a chest not open here that no ask of ours is waiting on.</summary>
        public static bool Refused(bool granted, bool openHere, int unanswered) =>
            !granted && !openHere && unanswered <= 0;

        /// <summary>
        /// Inclusive: standing exactly at the use distance counts as in reach.
        /// </summary>
        public static bool InReach(float distance, float useDistance) => distance <= useDistance;

        /// <summary>How close counts as at the chest: what the interact prompt would accept.</summary>
        public static float UseDistance(float maxInteract, float hoverOffset) => maxInteract + hoverOffset;

        /// <summary>True while the chest is valid, the player alive, in reach and allowed, no other panel is up,
        /// and the wait has not run out.</summary>
        public static bool Waiting(bool chestValid, bool alive, bool inReach, bool access, bool otherUi,
                                   float now, float until) =>
            chestValid && alive && inReach && access && !otherUi && now <= until;

        /// <summary>
        /// Inclusive. A next of 0 makes the first tick due at once.
        /// </summary>
        public static bool Due(float now, float next) => now >= next;

        /// <summary>One tick of waiting for a chest whose grant has been accepted: keep going, carry out, or give up.</summary>
        public static OwnStep Owning(bool holds, bool owner, float now, float until)
        {
            // Losing the hold or passing the deadline beats ownership. Ownership that lands late
            // is still Gone.
            if (!holds || now > until) return OwnStep.Gone;
            return owner ? OwnStep.Ready : OwnStep.Wait;
        }

        /// <summary>Asks only when no answer is outstanding and the chest is not open elsewhere.</summary>
        public static bool Ask(int unanswered, bool openElsewhere) => unanswered <= 0 && !openElsewhere;

        /// <summary>What is still owed. A count whose wait has run out is owed nothing.</summary>
        public static int Outstanding(int count, float now, float until) => now > until ? 0 : Math.Max(0, count);

        /// <summary>What an answer becomes. One not asked for by the wait goes to the game, or is deferred
        /// when granted without ownership. One we asked for is carried out when it is granted, concerns the
        /// chest waited on and still holds, and is deferred while ownership has not arrived.</summary>
        public static StackAnswer Answer(bool granted, bool openHere, int unanswered, bool waitingOnThis,
                                         bool holds, bool owner = true)
        {
            // With the window open here, or no ask outstanding, the answer is not ours. It goes to
            // the game, unless it is a grant still waiting on ownership.
            if (openHere || unanswered <= 0)
                return granted && !owner ? StackAnswer.Defer : StackAnswer.Game;
            // A refusal of our ask is swallowed. Tick asks again on the next interval while the
            // wait holds.
            if (!granted || !waitingOnThis || !holds) return StackAnswer.Nothing;
            return owner ? StackAnswer.Stack : StackAnswer.Defer;
        }
        public enum OwnStep { Wait, Ready, Gone }
    }
}

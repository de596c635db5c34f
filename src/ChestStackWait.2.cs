using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    // Makes "stack into chests" work on chests that refused because they were in use.
    //
    // After a refusal the chest is asked again while the player stays at it, for up to three seconds.
    // The answer is matched to the request by the chest it is for, not by what the panel is showing
    // when it lands. A grant that needs ownership is carried out once ownership arrives.
    internal static class ChestStackWait
    {
        /// <summary>
        /// Only one chest is retried and only one grant awaits ownership at a time. A later Begin
        /// replaces the earlier wait.
        /// </summary>
        static Container _waiting;
        static Container _owning;
        static float _until;
        static float _next;
        static float _ownUntil;
        static float _grantedAt;
        /// <summary>
        /// Set only around the replayed call, so the prefix lets the game's own handler run.
        /// </summary>
        static bool _replay;
        static bool _ownAllowsWindow;

        sealed class Asked
        {
            public int Count;
            public float Until;
        }

        /// <summary>
        /// Keyed by chest, so an answer is matched to the chest it concerns rather than to whatever
        /// the panel shows.
        /// </summary>
        static readonly Dictionary<Container, Asked> Asks = new Dictionary<Container, Asked>();
        // Past this a fresher entry clears the whole record.
        const int AsksLimit = 8;

        static readonly MethodInfo StackHandler = AccessTools.Method(typeof(Container), "RPC_StackResponse");

        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.inventory.stackwait");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "inventory stack wait");

            // Teardown drops both pending chests and every outstanding ask.
            Ledger.Add("inventory stack wait state", () => { _waiting = null; _owning = null; _replay = false; Asks.Clear(); });
        }

        internal static void Begin(Container chest, float refusedAt)
        {
            var valid = chest != null && chest.m_nview != null && chest.m_nview.IsValid();
            var sequenced = valid && ChestShare.ByRequest(chest);
            if (!ChestStackRules.Starts(valid, sequenced))
            {
                MwLog.Debug(DateTime.Now.ToString("HH:mm:ss.fff") + " stackwait: Begin refused: t=" + Time.unscaledTime.ToString("F2")
                    + " valid=" + valid + " sequenced=" + sequenced);
                return;
            }
            MwLog.Debug(DateTime.Now.ToString("HH:mm:ss.fff") + " stackwait: Begin: t=" + Time.unscaledTime.ToString("F2")
                + " refusedAt=" + refusedAt.ToString("F2") + " until=" + ChestStackRules.Until(refusedAt).ToString("F2"));
            _waiting = chest;
            // The give-up clock starts when the refusal does, not on arrival at the chest.
            _until = ChestStackRules.Until(refusedAt);
            // Zero makes the next Tick due at once, so the first ask goes out without waiting an
            // interval.
            _next = 0f;
        }

        // bool CheckAccess, without the one message it would print when someone else owns the grounds.
        static bool Access(Container chest, long playerId) =>
            chest.CheckAccess(playerId) && (!chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position, 0f, false));

        /// <summary>
        /// An ask whose answer window has passed counts as zero. A silent owner therefore cannot
        /// block further asks.
        /// </summary>
        static int Unanswered(Container chest)
        {
            Asked asked;
            return Asks.TryGetValue(chest, out asked)
                ? ChestStackRules.Outstanding(asked.Count, Time.unscaledTime, asked.Until)
                : 0;
        }

        /// <summary>Nearest solid collider surface, not the root transform.</summary>
        static float EyeDistance(Player player, Container chest)
        {
            // Falls back to the root position when the player has no eye transform.
            var eye = player.m_eye != null ? player.m_eye.position : player.transform.position;
            var distance = Vector3.Distance(eye, chest.transform.position);
            // Disabled and trigger colliders are skipped. The start value is the root distance, so
            // the result is never farther than the root.
            foreach (var collider in chest.GetComponentsInChildren<Collider>())
                if (collider != null && collider.enabled && !collider.isTrigger)
                    distance = Mathf.Min(distance, Vector3.Distance(eye, collider.ClosestPoint(eye)));
            return distance;
        }

        /// While completing a grant, the chest's own window being open does not end the wait.
        static bool Holds(Container chest, float now, float until, bool completing = false)
        {
            var me = Player.m_localPlayer;
            var zdo = chest != null && chest.m_nview != null && chest.m_nview.IsValid();
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // Any visible inventory counts as another panel. The exception is that, while
            // completing a grant, this chest's own window does not end the wait.
            var inv = InventoryGui.IsVisible() && (!completing || InventoryGui.instance.m_currentContainer != chest);
            return ChestStackRules.Waiting(zdo, me != null && !me.IsDead(),
                zdo && me != null && ChestStackRules.InReach(EyeDistance(me, chest),
                    ChestStackRules.UseDistance(me.m_maxInteractDistance, chest.GetHoverOffset())),
                zdo && profile != null && Access(chest, profile.GetPlayerID()),
                inv || Menu.IsVisible() || TextInput.IsVisible() || Console.IsVisible(), now, until);
        }

        static string Why(Container chest, float now)
        {
            var me = Player.m_localPlayer;
            var zdo = chest != null && chest.m_nview != null && chest.m_nview.IsValid();
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            return "valid=" + zdo + " alive=" + (me != null && !me.IsDead())
                + " dist=" + (zdo && me != null ? EyeDistance(me, chest).ToString("F2")
                    + "/" + ChestStackRules.UseDistance(me.m_maxInteractDistance, chest.GetHoverOffset()).ToString("F2") : "-")
                + " access=" + (zdo && profile != null && Access(chest, profile.GetPlayerID()))
                + " inv=" + InventoryGui.IsVisible() + " menu=" + Menu.IsVisible() + " expired=" + (now > _until);
        }

        internal static void Tick()
        {
            // While a grant awaits ownership, no new asks go out.
            if (_owning != null)
            {
                Own();
                return;
            }
            if (_waiting == null) return;
            var now = Time.unscaledTime;
            if (!ChestStackRules.Due(now, _next)) return;
            // With Interval 0.5, asks are spaced at least half a second apart.
            _next = now + ChestStackRules.Interval;

            var chest = _waiting;
            if (!Holds(chest, now, _until))
            {
                _waiting = null;
                MwLog.Debug(DateTime.Now.ToString("HH:mm:ss.fff") + " stackwait: Tick ended the wait: t=" + now.ToString("F2") + " " + Why(chest, now));
                return;
            }
            var openElsewhere = ContainerAccess.OpenElsewhere(chest);
            var unanswered = Unanswered(chest);
            if (!ChestStackRules.Ask(unanswered, openElsewhere))
            {
                MwLog.Debug(DateTime.Now.ToString("HH:mm:ss.fff") + " stackwait: Tick holds, no ask: t=" + now.ToString("F2")
                    + " unanswered=" + unanswered + " openElsewhere=" + openElsewhere);
                return;
            }
            MwLog.Debug(DateTime.Now.ToString("HH:mm:ss.fff") + " stackwait: Tick asks: t=" + now.ToString("F2"));
            Asked asked;
            if (!Asks.TryGetValue(chest, out asked))
            {
                // Clearing drops the outstanding counts of every chest, not only the oldest.
                if (Asks.Count >= AsksLimit) Asks.Clear(); // a permanently silent owner must not leak an entry per chest it was asked about
                Asks[chest] = asked = new Asked();
            }
            // Set to 1, not incremented: one ask per chest is outstanding at a time, for
            // AnswerWait seconds.
            asked.Count = 1;
            asked.Until = now + ChestStackRules.AnswerWait;
            // The answer comes back through the RPC_StackResponse prefix below.
            chest.StackAll();
        }

        static string Snap(Container chest)
        {
            if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid()) return "invalid";
            return "owner=" + chest.m_nview.IsOwner() + " zdoOwner=" + chest.m_nview.GetZDO().GetOwner() + " me=" + ZDOMan.GetSessionID();
        }

        // Waits for the grant to be ready here, then replays the answer into the game's own handler.
        static void Own()
        {
            var chest = _owning;
            var now = Time.unscaledTime;
            var owner = ContainerAccess.GrantReady(chest);
            // _ownAllowsWindow decides whether the chest's own window may be open while ownership
            // arrives.
            var step = ChestStackRules.Owning(Holds(chest, now, _ownUntil, _ownAllowsWindow), owner, now, _ownUntil);
            if (step == ChestStackRules.OwnStep.Wait) return;
            // Cleared before the replay whether ready or gone, so the grant is carried out at most
            // once.
            _owning = null;
            MwLog.Debug(DateTime.Now.ToString("HH:mm:ss.fff") + " stackwait: ownership " + step + " after " + (now - _grantedAt).ToString("F2")
                + " s: " + Snap(chest));
            if (step != ChestStackRules.OwnStep.Ready) return;

            // The flag makes the prefix step aside. The finally resets it even if the handler
            // throws.
            _replay = true;
            // The replay passes granted as true into the game's own handler.
            try { StackHandler.Invoke(chest, new object[] { ZNet.GetUID(), true }); }
            finally { _replay = false; }
        }

        // A deferred grant is remembered and carried out once ownership arrives, within OwnWait. One that
        // answers our own ask is also bounded by the wait; an independent one is not, and may keep its window.
        static StackAnswer AcceptGrant(Container chest, StackAnswer answer, bool independent, float now)
        {
            if (answer == StackAnswer.Defer)
            {
                // Only one deferred grant is held. A grant for a second chest is dropped while
                // another is pending.
                if (_owning != null && _owning != chest) return StackAnswer.Nothing;
                _owning = chest;
                _grantedAt = now;
                // A grant answering our ask cannot outlive the wait. For example, with _until 13.0
                // and now 12.5, the limit is 13.0, not 14.5.
                _ownUntil = independent ? now + ChestStackRules.OwnWait : Mathf.Min(_until, now + ChestStackRules.OwnWait);
                _ownAllowsWindow = independent;
            }
            // Answering our ask ends the retry wait even when deferred. The ownership wait takes
            // over from there.
            if (!independent) _waiting = null;
            return answer;
        }

        static class Patches
        {
            /// <summary>Prefix, so an answer can be carried out, deferred or held back before the game handles it.</summary>
            [HarmonyPatch(typeof(Container), "RPC_StackResponse")]
            [HarmonyPrefix]
            static bool StackResponse(Container __instance, bool granted, bool __runOriginal = true)
            {
                // Another prefix already skipped the original, so this one stays out of it.
                if (!__runOriginal) return false;
                if (Player.m_localPlayer == null || _replay) return true;
                var unanswered = Unanswered(__instance);
                var waitingOnThis = ReferenceEquals(__instance, _waiting);
                var gui = InventoryGui.instance;
                var openHere = gui != null && InventoryGui.IsVisible() && ReferenceEquals(gui.m_currentContainer, __instance);
                var nview = __instance.m_nview;
                // Chests sequenced by request and invalid views go straight to the game untouched.
                if (nview == null || !nview.IsValid() || ChestShare.ByRequest(__instance)) return true;
                // Our own ask, or a chest that does not move, is only carried out once the grant is ready here.
                var needsGrant = (!openHere && unanswered > 0) || ContainerAccess.Stationary(__instance);
                var answer = ChestStackRules.Answer(granted, openHere, unanswered, waitingOnThis,
                    waitingOnThis && Holds(__instance, Time.unscaledTime, _until),
                    !needsGrant || ContainerAccess.GrantReady(__instance));
                MwLog.Debug(DateTime.Now.ToString("HH:mm:ss.fff") + " stackwait: StackResponse: t=" + Time.unscaledTime.ToString("F2")
                    + " granted=" + granted + " openHere=" + openHere + " unanswered=" + unanswered
                    + " waitingOnThis=" + waitingOnThis + " answer=" + answer
                    + " invVisible=" + InventoryGui.IsVisible()
                    + " " + Snap(__instance));
                if (answer == StackAnswer.Game)
                {
                    // A refusal nobody here asked for: wait at the chest and ask again.
                    if (!waitingOnThis && ChestStackRules.Refused(granted, openHere, unanswered))
                    {
                        ChestBusy.Cancel(__instance);
                        Begin(__instance, Time.unscaledTime);
                    }
                    return true;
                }
                // unanswered above zero implies an entry exists. One answer is now accounted for.
                if (!openHere && unanswered > 0) Asks[__instance].Count = unanswered - 1;

                // Returning false keeps the game's handler from acting on this answer.
                if (answer == StackAnswer.Nothing) return false;
                // Only Stack runs the game's handler now. Defer is held back and replayed from Own
                // once ownership arrives.
                var accepted = AcceptGrant(__instance, answer, openHere || unanswered <= 0, Time.unscaledTime) == StackAnswer.Stack;
                return accepted;
            }
        }
    }
}

/*
 * Retries stacking into a chest after the game refused it, until access is granted or the wait
 * lapses. The stack-response prefix calls Begin on a refusal. Tick, driven from outside, polls
 * every half second: it ends the wait when Holds fails, and otherwise issues a fresh StackAll when
 * no ask is pending. Asks tracks each ask so its response can be matched. A grant that arrives
 * before local ownership goes into _owning, and Own replays the original handler once ownership
 * lands. The ledger entry clears the shared static state.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

internal static class ChestStackWait
{
    /// <summary>
    /// Looked up once so Own can call the original response handler by reflection.
    /// </summary>
    private static readonly MethodInfo StackHandler
        = AccessTools.Method(typeof(Container), nameof(Container.RPC_StackResponse));
    /// <summary>
    /// _waiting is the chest being retried; _owning is a granted chest waiting for ownership, and
    /// while it is set Tick does nothing else.
    /// </summary>
    private static Container _waiting, _owning;
    /// <summary>
    /// All times are unscaled seconds: _until ends the retry window, _next is the next poll, and
    /// _ownUntil and _grantedAt bound and time the ownership wait.
    /// </summary>
    private static float _until, _next, _ownUntil, _grantedAt;
    /// <summary>
    /// _replay lets the prefix pass a replayed grant straight through; _ownAllowsWindow lets Holds
    /// accept the inventory screen showing this chest during ownership.
    /// </summary>
    private static bool _replay, _ownAllowsWindow;

    /// <summary>
    /// One pending ask per chest: Count is how many responses are still expected, and Until is when
    /// they stop counting.
    /// </summary>
    private sealed class Asked
    {
        public int Count;
        public float Until;
    }

    private const int AsksLimit = 8;
    /// <summary>
    /// Keyed by chest; when AsksLimit is reached and a new chest arrives, every entry is cleared
    /// rather than one being evicted.
    /// </summary>
    private static readonly Dictionary<Container, Asked> Asks = new();

    internal static void Init()
    {
        var harmony = new Harmony("miteren.cyribex.inventory.stackwait");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "inventory stack wait");
        Ledger.Add("inventory stack wait state", () =>
        {
            _waiting = null;
            _owning = null;
            _replay = false;
            Asks.Clear();
        });
    }

    /// <summary>
    /// Refuses to start on an invalid chest or on one handled by request through ChestShare.
    /// Otherwise it replaces any current wait and makes the first Tick due at once.
    /// </summary>
    internal static void Begin(Container chest, float refusedAt)
    {
        var valid = chest != null && chest.m_nview != null && chest.m_nview.IsValid();
        var sequenced = valid && ChestShare.ByRequest(chest);
        if (!ChestStackRules.Starts(valid, sequenced))
        {
            MwLog.Debug($"{System.DateTime.Now:HH:mm:ss.fff} stackwait: Begin refused: t={Time.unscaledTime:F2} "
                + $"valid={valid} sequenced={sequenced}");
            return;
        }
        MwLog.Debug($"{System.DateTime.Now:HH:mm:ss.fff} stackwait: Begin: t={Time.unscaledTime:F2} "
            + $"refusedAt={refusedAt:F2} until={ChestStackRules.Until(refusedAt):F2}");
        _waiting = chest;
        _until = ChestStackRules.Until(refusedAt);
        _next = 0f;
    }

    /// <summary>
    /// The ward check applies only to chests flagged to check guard stones.
    /// </summary>
    private static bool Access(Container chest, long playerId)
        => chest.CheckAccess(playerId)
            && (!chest.m_checkGuardStone
                || PrivateArea.CheckAccess(chest.transform.position, 0f, false, false));

    private static int Unanswered(Container chest)
        => Asks.TryGetValue(chest, out var asked)
            ? ChestStackRules.Outstanding(asked.Count, Time.unscaledTime, asked.Until)
            : 0;

    /// <summary>
    /// Takes the shortest of the eye-to-pivot distance and the distances to the closest point on
    /// each enabled solid collider, so a large chest is in reach from its edge.
    /// </summary>
    private static float EyeDistance(Player player, Container chest)
    {
        var point = player.m_eye != null ? player.m_eye.position : player.transform.position;
        var distance = Vector3.Distance(point, chest.transform.position);
        foreach (var collider in chest.GetComponentsInChildren<Collider>())
        {
            if (collider != null && collider.enabled && !collider.isTrigger)
            {
                distance = Mathf.Min(distance, Vector3.Distance(point, collider.ClosestPoint(point)));
            }
        }
        return distance;
    }

    // `completing` accepts the open the grant is about to make; success must
    // not cancel itself. Menu/TextInput/Console mean a real other UI is up.
    private static bool Holds(Container chest, float now, float until, bool completing = false)
    {
        // Any other open UI ends the wait; with completing set, the inventory screen showing this
        // same chest does not count.
        var player = Player.m_localPlayer;
        var valid = chest != null && chest.m_nview != null && chest.m_nview.IsValid();
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        var otherUi = (InventoryGui.IsVisible()
                && (!completing || InventoryGui.instance.m_currentContainer != chest))
            || Menu.IsVisible()
            || TextInput.IsVisible()
            || global::Console.IsVisible();
        return ChestStackRules.Waiting(
            valid,
            player != null && !player.IsDead(),
            valid && player != null &&
                ChestStackRules.InReach(
                    EyeDistance(player, chest),
                    ChestStackRules.UseDistance(player.m_maxInteractDistance, chest.GetHoverOffset())),
            valid && profile != null && Access(chest, profile.GetPlayerID()),
            otherUi,
            now,
            until);
    }

    /// <summary>
    /// Rebuilds each Holds input as text for the log when Tick ends a wait.
    /// </summary>
    private static string Why(Container chest, float now)
    {
        var player = Player.m_localPlayer;
        var valid = chest != null && chest.m_nview != null && chest.m_nview.IsValid();
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        var dist = valid && player != null
            ? EyeDistance(player, chest).ToString("F2") + "/"
                + ChestStackRules.UseDistance(
                    player.m_maxInteractDistance,
                    chest.GetHoverOffset()).ToString("F2")
            : "-";
        return $"valid={valid} alive={player != null && !player.IsDead()} "
            + $"dist={dist} "
            + $"access={valid && profile != null && Access(chest, profile.GetPlayerID())} "
            + $"inv={InventoryGui.IsVisible()} menu={Menu.IsVisible()} "
            + $"expired={now > _until}";
    }

    internal static void Tick()
    {
        if (_owning is not null)
        {
            Own();
            return;
        }
        if (_waiting is null)
        {
            return;
        }
        var now = Time.unscaledTime;
        // Polls at most every Interval seconds; because _next is set before the checks, a failed
        // or skipped poll does not repeat on the next frame.
        if (!ChestStackRules.Due(now, _next))
        {
            return;
        }
        _next = now + ChestStackRules.Interval;
        var chest = _waiting;
        if (!Holds(chest, now, _until))
        {
            _waiting = null;
            MwLog.Debug($"{System.DateTime.Now:HH:mm:ss.fff} stackwait: Tick ended the wait: "
                + $"t={now:F2} {Why(chest, now)}");
            return;
        }
        // No new ask is sent while a response is still expected or while the chest is open
        // somewhere else.
        var elsewhere = ContainerAccess.OpenElsewhere(chest);
        if (!ChestStackRules.Ask(Unanswered(chest), elsewhere))
        {
            MwLog.Debug($"{System.DateTime.Now:HH:mm:ss.fff} stackwait: Tick holds, no ask: t={now:F2} "
                + $"unanswered={Unanswered(chest)} openElsewhere={elsewhere}");
            return;
        }
        MwLog.Debug($"{System.DateTime.Now:HH:mm:ss.fff} stackwait: Tick asks: t={now:F2}");
        if (!Asks.TryGetValue(chest, out var asked))
        {
            if (Asks.Count >= AsksLimit) Asks.Clear();
            Asks[chest] = asked = new Asked();
        }
        // Count is reset to one rather than added to, so only the latest ask's response is
        // expected, within AnswerWait seconds.
        asked.Count = 1;
        asked.Until = now + ChestStackRules.AnswerWait;
        chest.StackAll();
    }

    private static string Snap(Container chest)
        => chest == null || chest.m_nview == null || !chest.m_nview.IsValid()
            ? "invalid"
            : $"owner={chest.m_nview.IsOwner()} zdoOwner={chest.m_nview.GetZDO().GetOwner()} me={ZDOMan.GetSessionID()}";

    /// <summary>
    /// Wait keeps polling; Gone drops the grant when Holds fails or the deadline passes; Ready
    /// replays the stored grant.
    /// </summary>
    private static void Own()
    {
        var chest = _owning;
        var now = Time.unscaledTime;
        var step = ChestStackRules.Owning(
            Holds(chest, now, _ownUntil, _ownAllowsWindow),
            ContainerAccess.GrantReady(chest),
            now,
            _ownUntil);
        if (step == ChestStackRules.OwnStep.Wait) return;
        _owning = null;
        MwLog.Debug($"{System.DateTime.Now:HH:mm:ss.fff} stackwait: ownership {step} after {now - _grantedAt:F2} s: {Snap(chest)}");
        if (step != ChestStackRules.OwnStep.Ready) return;
        // _replay makes the prefix return true at once so the replay reaches the game's handler,
        // and finally clears it even if the handler throws.
        _replay = true;
        try { StackHandler.Invoke(chest, new object[] { ZNet.GetUID(), true }); }
        finally { _replay = false; }
    }

    /// <summary>
    /// Defer takes the ownership slot unless another chest already holds it; in that case the grant
    /// is dropped.
    /// </summary>
    private static StackAnswer AcceptGrant(
        Container chest,
        StackAnswer answer,
        bool independent,
        float now)
    {
        if (answer == StackAnswer.Defer)
        {
            if (_owning is not null && _owning != chest) return StackAnswer.Nothing;
            _owning = chest;
            _grantedAt = now;
            // A dependent grant cannot outlive the retry window: granted at now=12 with _until=13,
            // _ownUntil is 13 rather than 14.
            _ownUntil = independent ? now + ChestStackRules.OwnWait
                : Mathf.Min(_until, now + ChestStackRules.OwnWait);
            _ownAllowsWindow = independent;
        }
        // A dependent grant ends the retry wait; an independent one leaves it running.
        if (!independent) _waiting = null;
        return answer;
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(Container), nameof(Container.RPC_StackResponse))]
        [HarmonyPrefix]
        private static bool StackResponse(Container __instance, bool granted, bool __runOriginal = true)
        {
            // Another prefix already skipped the original, so it stays skipped.
            if (!__runOriginal) return false;
            // logged out: run to the map-reset clear on the title screen
            if (Player.m_localPlayer == null || _replay) return true;
            var unanswered = Unanswered(__instance);
            var mine = ReferenceEquals(__instance, _waiting);
            var gui = InventoryGui.instance;
            var openHere = gui != null && InventoryGui.IsVisible()
                && ReferenceEquals(gui.m_currentContainer, __instance);
            var local = __instance.m_nview;
            // Invalid views and chests handled by request go straight to the game.
            if (local == null || !local.IsValid() || ChestShare.ByRequest(__instance)) return true;
            // The grant must be ready here before stacking when it answers our own ask (the chest is
            // not open here) or ContainerAccess marks the chest stationary.
            var needsGrant = !openHere && unanswered > 0
                || ContainerAccess.Stationary(__instance);
            var answer = ChestStackRules.Answer(
                granted,
                openHere,
                unanswered,
                mine,
                mine && Holds(__instance, Time.unscaledTime, _until),
                !needsGrant || ContainerAccess.GrantReady(__instance));
            MwLog.Debug($"{System.DateTime.Now:HH:mm:ss.fff} stackwait: StackResponse: t={Time.unscaledTime:F2} "
                + $"granted={granted} openHere={openHere} unanswered={unanswered} "
                + $"waitingOnThis={mine} answer={answer} invVisible={InventoryGui.IsVisible()} "
                + $"{Snap(__instance)}");
            if (answer == StackAnswer.Game)
            {
                // A refusal for a chest not already being retried cancels its busy state and
                // starts a wait from now; the game still handles the refusal itself.
                if (!mine && ChestStackRules.Refused(granted, openHere, unanswered))
                {
                    ChestBusy.Cancel(__instance);
                    Begin(__instance, Time.unscaledTime);
                }
                return true;
            }
            // The answer now counts only inside its wait, and only one chest
            // may own the wait at a time.
            if (!openHere && unanswered > 0) Asks[__instance].Count = unanswered - 1;
            // Nothing suppresses the game's handler.
            if (answer == StackAnswer.Nothing) return false;
            // Only Stack runs the original now; Defer returns false here, and Own replays the
            // grant later.
            return AcceptGrant(__instance, answer, openHere || unanswered <= 0, Time.unscaledTime)
                == StackAnswer.Stack;
        }
    }
}

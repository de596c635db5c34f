/*
 * Retries a refused chest open from the local player. When the open is refused, the
 * RPC_OpenResponse prefix records that chest in _waiting with a ten-second window. Tick then
 * re-sends RPC_RequestOpen on a one-second schedule for as long as ChestBusyRules.Waiting allows,
 * or hands the chest to ChestStackWait once ChestBusyRules.Hold reports a held press. Each resend
 * is counted per chest in Repeats, and the prefix counts those answers down and may stop
 * ChestBusyRules.Swallow answers from reaching the game. Init installs the patches and registers
 * with Ledger a reset that clears the wait and the counts.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

/// <summary>After a refused chest open, asks again once a second while the player keeps looking at the chest; a held press is handed to the stack wait.</summary>
internal static class ChestBusy
{
    /// <summary>
    /// Per chest, the repeated asks that may still get an answer; Until is set five seconds after
    /// the latest ask, and Outstanding is given it with the current time.
    /// </summary>
    static readonly Dictionary<Container, Asked> Repeats = new();
    /// <summary>
    /// Null means no wait is running, and Tick returns at once; OpenResponse sets it on a refusal
    /// and Cancel clears it only for the same chest.
    /// </summary>
    static Container _waiting;
    /// <summary>
    /// End of the retry window, set ten seconds after the refusal.
    /// </summary>
    static float _until;
    /// <summary>
    /// Earliest time of the next resend; for example, an ask at t=3.0 sets it to 4.0.
    /// </summary>
    static float _next;
    static bool _down;
    /// <summary>
    /// Time of the refusal, compared with now for a hold and passed on to ChestStackWait.
    /// </summary>
    static float _refused;
    /// <summary>
    /// When the table is full, a new chest clears every entry instead of evicting a single one.
    /// </summary>
    const int RepeatsLimit = 8;

    sealed class Asked
    {
        public int Count;
        public float Until;
    }

    internal static void Init()
    {
        Harmony harmony = new("miteren.cyribex.inventory.busy");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "inventory busy chest");
        Ledger.Add("inventory busy chest state", () =>
        {
            _waiting = null;
            _down = false;
            Repeats.Clear();
        });
    }

    /// <summary>
    /// The chest's own access check, plus the ward check at its position when the chest asks for
    /// one.
    /// </summary>
    static bool Access(Container chest, long playerId) =>
        chest.CheckAccess(playerId) && (!chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position, 0f, false, false));

    /// <summary>
    /// A chest never asked again has nothing outstanding, so its answers pass through untouched.
    /// </summary>
    static int Unanswered(Container chest) =>
        Repeats.TryGetValue(chest, out Asked asked)
            ? ChestBusyRules.Outstanding(asked.Count, Time.unscaledTime, asked.Until)
            : 0;

    static bool UseHeld() => ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
    internal static void Cancel(Container chest) { if (ReferenceEquals(_waiting, chest)) _waiting = null; }

    internal static void Tick()
    {
        if (ReferenceEquals(_waiting, null)) return;
        float now = Time.unscaledTime;
        _down = ChestBusyRules.StillDown(_down, UseHeld());
        if (ChestBusyRules.Hold(_down, now, _refused))
        {
            // The wait is cleared before the handover, so no further asks are sent for this
            // refusal.
            Container chest = _waiting; _waiting = null;
            MwLog.Debug($"{DateTime.Now:HH:mm:ss.fff} busy: refused press is a hold, handed to the stack wait: t={now:F2} since={now - _refused:F2} ui={Ui()}");
            ChestStackWait.Begin(chest, _refused);
            return;
        }
        if (!ChestBusyRules.Ask(now, _next)) return;  // at most one retry a second
        _next = now + 1f;
        Container waiting = _waiting;
        Player player = Player.m_localPlayer;
        // The later checks include valid first, so hover and access are never tested on a chest
        // whose network view is gone.
        bool valid = waiting != null && waiting.m_nview != null && waiting.m_nview.IsValid();
        GameObject hovered = player != null ? player.GetHoverObject() : null;
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        // Without a profile the id is 0, and access is reported as false.
        long id = profile != null ? profile.GetPlayerID() : 0L;
        if (!ChestBusyRules.Waiting(valid, player != null && !player.IsDead(), valid && hovered != null && hovered.GetComponentInParent<Container>() == waiting, valid && profile != null && Access(waiting, id), InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Console.IsVisible(), now, _until))
        {
            _waiting = null;
            MwLog.Debug($"{DateTime.Now:HH:mm:ss.fff} busy: wait ended without a grant: t={now:F2} valid={valid} alive={player != null && !player.IsDead()} looking={valid && hovered != null && hovered.GetComponentInParent<Container>() == waiting} access={valid && profile != null && Access(waiting, id)} ui={Ui()} expired={now > _until}");
            return;
        }
        if (!Repeats.TryGetValue(waiting, out Asked asked))
        {
            if (Repeats.Count >= RepeatsLimit) Repeats.Clear();
            Repeats[waiting] = asked = new Asked();
        }
        // Asks still outstanding carry over; for example, two unexpired asks make this one the
        // third.
        asked.Count = ChestBusyRules.Outstanding(asked.Count, now, asked.Until) + 1;
        asked.Until = now + 5f;
        MwLog.Debug($"{DateTime.Now:HH:mm:ss.fff} busy: repeated open ask sent: t={now:F2} outstanding={asked.Count}");
        waiting.m_nview.InvokeRPC("RPC_RequestOpen", id);
    }

    static string Ui() => $"inv={InventoryGui.IsVisible()} menu={Menu.IsVisible()} text={TextInput.IsVisible()} console={Console.IsVisible()}";

    static class Patches
    {
        [HarmonyPatch(typeof(Container), "RPC_OpenResponse"), HarmonyPrefix]
        static bool OpenResponse(Container __instance, bool granted, bool __runOriginal = true)
        {
            // When an earlier prefix has already skipped the original, this one skips it as well
            // and counts nothing.
            if (!__runOriginal) return false;
            if (Player.m_localPlayer == null) return true;  // only a local press has anything to wait for
            bool waited = ReferenceEquals(__instance, _waiting);
            int unanswered = Unanswered(__instance);
            MwLog.Debug($"{DateTime.Now:HH:mm:ss.fff} busy: OpenResponse: t={Time.unscaledTime:F2} granted={granted} waitingOnThis={waited} unanswered={unanswered} useHeld={UseHeld()} ui={Ui()}");
            // One answer dies for each repeated ask still unanswered, whatever it says and whether
            // or not this chest is the one being waited on.
            if (unanswered > 0) Repeats[__instance].Count = unanswered - 1;
            // Returning false keeps the game from handling this answer at all.
            if (ChestBusyRules.Swallow(granted, waited, unanswered)) return false;
            if (granted)
            {
                // A grant for another chest leaves the running wait alone.
                if (waited) _waiting = null;
                return true;
            }
            // A refusal starts the wait, or starts it over: ten seconds in total, with the first
            // resend one second later.
            _waiting = __instance;
            _until = Time.unscaledTime + 10f;
            _next = Time.unscaledTime + 1f;
            _down = UseHeld();  // a press that was already down does not count
            _refused = Time.unscaledTime;
            return true;
        }
    }
}

/*
 * Turns a refused chest open into a timed retry. The RPC_OpenResponse prefix starts the wait on a
 * refusal, recording the chest, a 10-second deadline and the refusal time. Tick then sends one
 * RPC_RequestOpen per second while the player stays alive, keeps looking at the chest, keeps
 * access and has no other UI open. Holding Use for half a second passes the wait to ChestStackWait
 * instead. Repeats counts the asks this code sent, so that their replies can be matched and
 * dropped instead of reaching vanilla as extra refusals or opens.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

internal static class ChestBusy
{
	/// <summary>
	/// The chest being retried; null means no wait is running, and Tick returns at once.
	/// </summary>
	static Container _waiting;
	/// <summary>
	/// _until ends the wait 10 seconds after the refusal; _next is the earliest time of the next
	/// ask.
	/// </summary>
	static float _until, _next;
	/// <summary>
	/// True only while Use has stayed held since the refusal; once released it cannot turn true
	/// again until the next refusal.
	/// </summary>
	static bool _down;
	static float _refused;
	// Outstanding asks per chest: a refusal count drains as replies arrive, is written off
	// when its window passes, and the dictionary is swept when it reaches its cap.
	static readonly Dictionary<Container, Asked> Repeats = [];
	sealed class Asked { public int Count; public float Until; }
	const int RepeatsLimit = 8;

	internal static void Init()
	{
		var harmony = new Harmony("miteren.cyribex.inventory.busy");
		harmony.PatchAll(typeof(Patches));
		LedgerTrack.Patch(harmony, "inventory busy chest");
		// The reset clears the wait and the ask counts; the timers need no reset because the next
		// refusal writes them again.
		Ledger.Add("inventory busy chest state", () => { _waiting = null; _down = false; Repeats.Clear(); });
	}

	static bool Access(Container chest, long playerId)
	{
		if (!chest.CheckAccess(playerId)) return false;
		// Ward areas are checked only for chests that opt into the guard-stone check.
		return !chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position,
			flash: false, wardCheck: false);
	}

	static int Unanswered(Container chest)
	{
		if (!Repeats.TryGetValue(chest, out var asked)) return 0;
		// Once an ask window has passed, its leftover count reads as zero.
		return ChestBusyRules.Outstanding(asked.Count, Time.unscaledTime, asked.Until);
	}

	static bool UseHeld() => ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");

	// A player who cancels their request or walks away must not be retried on their return
	internal static void Cancel(Container chest)
	{
		if (ReferenceEquals(_waiting, chest)) _waiting = null;
	}

	internal static void Tick()
	{
		if (_waiting == null) return;
		var now = Time.unscaledTime;
		_down = ChestBusyRules.StillDown(_down, UseHeld());
		// A held Use is handed over to the stack wait
		if (ChestBusyRules.Hold(_down, now, _refused))
		{
			var held = _waiting;
			_waiting = null;
			MwLog.Debug(DateTime.Now.ToString("HH:mm:ss.fff") +
				" busy: refused press is a hold, handed to the stack wait: t=" +
				now.ToString("F2") + " since=" + (now - _refused).ToString("F2") + " ui=" + Ui());
			ChestStackWait.Begin(held, _refused);
			return;
		}
		if (!ChestBusyRules.Ask(now, _next)) return;
		// Scheduling the next ask before the checks keeps a failing check from being retried every
		// tick.
		_next = now + ChestBusyRules.Interval;
		var chest = _waiting;
		var player = Player.m_localPlayer;
		// The looking and access checks below are guarded by valid, so a destroyed chest ends the
		// wait without touching its view.
		var valid = chest != null && chest.m_nview != null && chest.m_nview.IsValid();
		var hover = player != null ? player.GetHoverObject() : null;
		var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
		var playerId = profile != null ? profile.GetPlayerID() : 0L;
		// Any other open UI owns the user's attention (their inventory, a menu, a
		// text box): a chest that keeps opening underneath them is exactly the
		// spam this repeat exists to avoid, so an open UI ends the wait quietly
		var needed = ChestBusyRules.Waiting(
			valid,
			player != null && !player.IsDead(),
			valid && hover != null && hover.GetComponentInParent<Container>() == chest,
			valid && profile != null && Access(chest, playerId),
			InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Console.IsVisible(),
			now,
			_until);
		if (!needed)
		{
			_waiting = null;
			MwLog.Debug(DateTime.Now.ToString("HH:mm:ss.fff") +
				" busy: wait ended without a grant: t=" + now.ToString("F2") +
				" valid=" + valid + " alive=" + (player != null && !player.IsDead()) +
				" looking=" + (valid && hover != null && hover.GetComponentInParent<Container>() == chest) +
				" access=" + (valid && profile != null && Access(chest, playerId)) +
				" ui=" + Ui() + " expired=" + (now > _until));
			return;
		}
		// The repeat the wait exists for.
		if (!Repeats.TryGetValue(chest, out var asked))
		{
			// Even the capped dictionary must not grow without bound if clients keep
			// creating stale chests; clear before an insertion would exceed its cap.
			if (Repeats.Count >= RepeatsLimit) Repeats.Clear();
			Repeats[chest] = asked = new Asked();
		}
		// An open window adds to its count: 2 asks still in their window become 3. After the
		// window lapses the count restarts at 1. Each ask then extends the window by 5 seconds.
		asked.Count = ChestBusyRules.Outstanding(asked.Count, now, asked.Until) + 1;
		asked.Until = now + ChestBusyRules.AnswerWait;
		MwLog.Debug(DateTime.Now.ToString("HH:mm:ss.fff") +
			" busy: repeated open ask sent: t=" + now.ToString("F2") +
			" outstanding=" + asked.Count);
		chest.m_nview.InvokeRPC("RPC_RequestOpen", playerId);
	}

	static string Ui() => "inv=" + InventoryGui.IsVisible() +
		" menu=" + Menu.IsVisible() + " text=" + TextInput.IsVisible() +
		" console=" + Console.IsVisible();

	private static class Patches
	{
		// Vanilla's refusal is a Flash with "is busy" and no handle; this owns the answer
		// and lets the chest repeat until the holder closes.
		[HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse))]
		[HarmonyPrefix]
		static bool OpenResponse(Container __instance, bool granted, bool __runOriginal = true)
		{
			try
			{
				// If another prefix has already skipped the original, keep skipping it.
				if (!__runOriginal) return false;
				// Without a local player there is no wait to run, so vanilla handles the reply.
				if (Player.m_localPlayer == null) return true;
				var waitingOnThis = ReferenceEquals(__instance, _waiting);
				var unanswered = Unanswered(__instance);
				MwLog.Debug(DateTime.Now.ToString("HH:mm:ss.fff") +
					" busy: OpenResponse: t=" + Time.unscaledTime.ToString("F2") +
					" granted=" + granted + " waitingOnThis=" + waitingOnThis +
					" unanswered=" + unanswered + " useHeld=" + UseHeld() + " ui=" + Ui());
				// replies pair with our outstanding asks; when grants already spent every
				// remembered ""busy"" entry, the surplus must not swallow a user's own
				// on-demand open (their double press of Use)
				if (unanswered > 0) Repeats[__instance].Count = unanswered - 1;
				// With 1 unanswered ask, a refusal lowers the count to 0 and is dropped here, so
				// vanilla never shows a busy message for a repeat.
				if (ChestBusyRules.Swallow(granted, waitingOnThis, unanswered)) return false;
				if (granted)
				{
					// A grant ends the wait only when it is for the chest being waited on; vanilla
					// then opens the chest.
					if (waitingOnThis) _waiting = null;
					return true; // the chest speaks for itself; the repeat just stops
				}
				// A refusal starts the wait, or restarts it on a chest already waited on, taking
				// the current Use state as the hold baseline.
				_waiting = __instance;
				_until = Time.unscaledTime + ChestBusyRules.Wait;
				_next = Time.unscaledTime + ChestBusyRules.Interval;
				_down = UseHeld();
				_refused = Time.unscaledTime;
				return true;
			}
			catch (Exception e)
			{
				MwLog.WarnOnce("inventory-chest-open-response",
					"Inventory: chest wait response failed: " + e.GetType().Name);
				// On any error the original runs unless something else skipped it.
				return __runOriginal;
			}
		}
	}
}

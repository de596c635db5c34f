/*
 * Once a second the local player eats from the dedicated food slots while fewer than three food
 * timers run. Active food names are gathered, and the countdown state must agree with them. Then
 * each available food slot yields an item and a Candidate in SlotRules.All order, kept
 * index-aligned in two lists. AutoFoodRules.Choose returns the first eligible slot. An eat that
 * fails marks that candidate refused and Choose runs again, so each slot is tried at most once per
 * check.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    // Keeps three food timers topped up: when there is room for more, go eat
	// something from the food slots.
	// The native eat checks are repeated here so this never forces an eat that
	// would have been refused.
    internal sealed class AutoFood : MonoBehaviour
    {
        private static Setting<bool> _on;
        /// <summary>
        /// Time.time before which LateUpdate does nothing; starting at zero lets the first frame
        /// check.
        /// </summary>
        private float _next;
        private readonly List<string> _active = new List<string>(3);
        /// <summary>
        /// Reused on every check to avoid allocating; index i of _items and of _candidates describe
        /// the same slot.
        /// </summary>
        private readonly List<AutoFoodRules.Candidate> _candidates = new List<AutoFoodRules.Candidate>(3);
        private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>(3);
        internal static void Init(SettingsPage page)
        {
            _on = page.Toggle("auto_eat", "Auto eat", true, true);
            // Reads Slots.Active to know which slots exist, so the setting
			// depends on the dedicated slots.
            page.Depends(_on, Settings.Find("inventory.dedicated_slots"));
            Ledger.Add("inventory auto eat setting", delegate
            {
                _on = null;
            });
        }
        private void LateUpdate()
        {
            if (_on == null || !_on.Value) return;
            if (Time.time < _next) return;
            // The next time is set before the other checks, so a check that stops early still
            // waits a full second.
            _next = Time.time + 1f;
            Player p = Player.m_localPlayer;
            if (p == null || !AutoFoodRules.CanRun(Slots.Active, p.IsDead(), p.IsTeleporting(), p.InCutscene())) return;
            // Three live timers means nowhere for a new food to go, so there
			// is no reason to search the inventory every second.
            List<Player.Food> foods = p.GetFoods();
            if (foods.Count >= 3) return;
            _active.Clear();
            foreach (Player.Food f in foods) _active.Add(f.m_item.m_shared.m_name);
            // A countdown state that disagrees with the live food names skips this check.
            if (!FoodCountdown.Read(p).State.MatchesActive(_active)) return;
            _candidates.Clear();
            _items.Clear();
            InventoryGui gui = InventoryGui.instance;
            foreach (SlotRules.Def d in SlotRules.All)
            {
                if (d.Kind != SlotKind.Food || !Slots.Available(d))
                {
                    continue;
                }
                ItemDrop.ItemData item = Slots.ItemAt(d.Key);
                bool allowed = item != null && (gui == null || gui.m_dragItem != item)
                    && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && item.m_shared.m_food > 0f && p.CanEat(item, false);
                // Empty slots are added too, keeping the indexes aligned; their Candidate has a
                // null name and stack 0, which Choose rejects.
                _items.Add(item);
                _candidates.Add(new AutoFoodRules.Candidate { Name = item == null ? null : item.m_shared.m_name, Stack = item == null ? 0 : item.m_stack, Food = item != null && item.m_shared.m_food > 0f, NativeAllowed = allowed });
            }
            int i = AutoFoodRules.Choose(_active, _candidates);
            // Example: with Bread active and slots [Bread, Honey], Choose returns 1; if Eat fails,
            // Honey is marked refused and Choose returns -1, ending the loop.
            for (; i >= 0; i = AutoFoodRules.Choose(_active, _candidates))
            {
                if (Eat(p, _items[i])) return;
                // Candidate is a struct, so the list entry is copied out, changed and written
                // back; changing the copy the indexer returns would not reach the list.
                AutoFoodRules.Candidate refused = _candidates[i]; refused.NativeAllowed = false; _candidates[i] = refused;
            }
        }

        private static bool Eat(Player p, ItemDrop.ItemData item)
        {
            // A CanConsumeItem refusal returns false so the caller tries the next slot; otherwise
            // the result is true as soon as UseItem has been called.
            if (!p.CanConsumeItem(item, true)) return false;
            p.UseItem(p.GetInventory(), item, true);
            return true;
        }
    }
    public static class AutoFoodRules
    {
        public struct Candidate { public string Name; public int Stack; public bool Food, NativeAllowed; }
        public static bool CanRun(bool slots, bool dead, bool teleporting, bool cutscene) { return slots && !dead && !teleporting && !cutscene; }
        public static int Choose(IList<string> active, IList<Candidate> slots)
        {
            if (active.Count >= 3) { return -1; }
            for (int i = 0; i < slots.Count; i++)
            {
                Candidate c = slots[i];
                // Example: Bread active and slots [Bread stack 2, Honey stack 0, Jam stack 1]
                // skips Bread as active and Honey as empty, returning 2.
                if (c.Food && c.NativeAllowed && c.Stack > 0 && !string.IsNullOrEmpty(c.Name) && !active.Contains(c.Name)) { return i; }
            }
            return -1;
        }
    }
}

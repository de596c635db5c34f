/*
 * Once a second, tops up active food for the local player by eating the first suitable item from
 * the food slots. LateUpdate collects the names of active foods and stops if three are active or
 * the countdown state disagrees with them. It then builds two index-aligned lists, items and
 * candidate descriptions, in slot order. AutoFoodRules.Choose picks an index and Eat tries it.
 * After a refusal, that candidate is marked not allowed and Choose runs again, until something is
 * eaten or nothing is left. The three lists are reused each tick.
 */
namespace CyriBex.Inventory;

using System.Collections.Generic;
using UnityEngine;
using CyriBex.Core;

internal sealed class AutoFood : MonoBehaviour {
    float _next;
    readonly List<string> _active = new(3);
    readonly List<AutoFoodRules.Candidate> _candidates = new(3);
    readonly List<ItemDrop.ItemData> _items = new(3);

    void LateUpdate() {
        if (Time.time < _next) return;
        // _next is set before any other check, so a tick that stops early still waits a full
        // second.
        _next = Time.time + 1;
        var p = Player.m_localPlayer;
        if (p == null || !AutoFoodRules.CanRun(Slots.Active, p.IsDead(), p.IsTeleporting(), p.InCutscene())) return;
        var foods = p.GetFoods();
        // Three active foods is the cap, and Choose applies the same limit.
        if (foods.Count >= 3) return;
        _active.Clear();
        foreach (var f in foods) _active.Add(f.m_item.m_shared.m_name);
        var fg = FoodCountdown.Read(p);
        // The tick is skipped while the countdown's recorded state does not match the foods now
        // active.
        if (!fg.State.MatchesActive(_active)) return;
        _candidates.Clear();
        _items.Clear();
        var gui = InventoryGui.instance;
        // An empty or unusable slot still adds one entry to both lists, so an index from Choose
        // always points at the matching _items entry.
        foreach (var slot in SlotRules.All) {
            if (slot.Kind != SlotKind.Food || !Slots.Available(slot)) continue;
            var item = Slots.ItemAt(slot.Key);
            // The item the inventory GUI is dragging is never eaten.
            var allowed = item != null && (gui == null || gui.m_dragItem != item)
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && item.m_shared.m_food > 0 && p.CanEat(item, false);
            _items.Add(item);
            // An empty slot yields a null name, zero stack and Food false, so Choose never picks
            // it.
            _candidates.Add(new AutoFoodRules.Candidate { Name = item?.m_shared.m_name, Stack = item?.m_stack ?? 0, Food = item != null && item.m_shared.m_food > 0, NativeAllowed = allowed });
        }
        // Candidate is a struct, so it is copied, changed and written back. Each failed Eat turns
        // one candidate off, so the loop ends.
        for (var i = AutoFoodRules.Choose(_active, _candidates); i >= 0; i = AutoFoodRules.Choose(_active, _candidates))
            if (Eat(p, _items[i])) return;
            else { var c = _candidates[i]; c.NativeAllowed = false; _candidates[i] = c; }
    }

    /// <summary>
    /// Returns false without consuming when the native consume check refuses the item.
    /// </summary>
    static bool Eat(Player p, ItemDrop.ItemData item) {
        if (!p.CanConsumeItem(item, true)) return false;
        p.UseItem(p.GetInventory(), item, true);
        return true;
    }
}

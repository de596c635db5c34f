/*
 * Eats from the food quick slots and drinks from the mead quick slots for the local player. Cells
 * loads the usable slot keys of one kind into a shared list, and Item reads a consumable from a
 * slot. ConsumeRules decides what to take, and Used reports whether a use actually consumed
 * something. A toast tells the player when nothing was taken.
 */
using System.Collections.Generic;

namespace CyriBex.Inventory
{
    internal static class QuickConsume
    {
        /// <summary>
        /// Shared by Cells, EatAll and Drink, and each Cells call overwrites it.
        /// </summary>
        private static readonly List<string> Keys = new List<string>(5);
        private static readonly List<ConsumeRules.Eaten> Eaten = new List<ConsumeRules.Eaten>(3);
        private static readonly List<ConsumeRules.Mead> Meads = new List<ConsumeRules.Mead>(5);

        private static bool Ready(Player p) =>
            p != null && AutoFoodRules.CanRun(Slots.Active, p.IsDead(), p.IsTeleporting(), p.InCutscene());

        private static void Cells(SlotKind kind)
        {
            Keys.Clear();
            foreach (SlotRules.Def def in SlotRules.All)
                if (def.Kind == kind && Slots.Available(def)) Keys.Add(def.Key);
        }

        private static ItemDrop.ItemData Item(string key)
        {
            ItemDrop.ItemData data = Slots.ItemAt(key);
            // an item held on the cursor counts as empty
            InventoryGui gui = InventoryGui.instance;
            if (data == null || (gui != null && gui.m_dragItem == data)) return null;
            // Returns null for anything that is not a consumable, so other item types are never
            // used from these slots.
            if (data.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return null;
            return data;
        }

        private static bool LevelAllowed(ItemDrop.ItemData item)
        {
            // A world level of 0 or below allows any item. Otherwise the item must be at least
            // that level.
            return Game.m_worldLevel <= 0 || item.m_worldLevel >= Game.m_worldLevel;
        }

        internal static void EatAll()
        {
            Player p = Player.m_localPlayer;
            if (!Ready(p)) return;
            Cells(SlotKind.Food);
            int ate = 0;
            foreach (string key in Keys)
            {
                ItemDrop.ItemData item = Item(key);
                if (item == null) continue;
                // The list of foods already eaten is rebuilt for each slot, because eating from an
                // earlier slot changes it.
                Eaten.Clear();
                foreach (Player.Food food in p.GetFoods())
                    Eaten.Add(new ConsumeRules.Eaten { Name = food.m_item.m_shared.m_name, Again = food.CanEatAgain() });
                if (!ConsumeRules.EatNow(Eaten, item.m_shared.m_name, item.m_shared.m_food > 0f, item.m_stack, LevelAllowed(item)))
                    continue;
                if (!p.CanEat(item, false)) continue;
                if (Used(p, key, item)) ate++;
            }
            if (ate == 0) Layout3.Toast(CyriBex.Core.Lang.T("inventory.nothing_to_eat_now", "Nothing to eat right now"));
        }

        internal static void Drink()
        {
            Player p = Player.m_localPlayer;
            if (!Ready(p)) return;
            Cells(SlotKind.Mead);
            Meads.Clear();
            SEMan se = p.GetSEMan();
            // One entry is added per key, even for empty slots, so the index NextMead returns also
            // indexes Keys.
            foreach (string key in Keys)
            {
                ItemDrop.ItemData item = Item(key);
                StatusEffect status = item == null ? null : item.m_shared.m_consumeStatusEffect;
                // Stack is 0 for an empty slot or for an item with food value. Running is true
                // when the same effect, or one in its category, is already active.
                Meads.Add(new ConsumeRules.Mead
                {
                    Stack = item == null || item.m_shared.m_food > 0f ? 0 : item.m_stack,
                    LevelAllowed = item != null && LevelAllowed(item),
                    Running = status != null && (se.HaveStatusEffect(status.NameHash()) || se.HaveStatusEffectCategory(status.m_category))
                });
            }
            int pick = ConsumeRules.NextMead(Meads);
            if (pick < 0 || !Used(p, Keys[pick], Item(Keys[pick])))
                Layout3.Toast(CyriBex.Core.Lang.T("inventory.no_mead_ready", "No mead ready"));
        }

        private static bool Used(Player p, string key, ItemDrop.ItemData item)
        {
            if (item == null) return false;
            int before = item.m_stack;
            Slots.Use(key);
            // A use counts when the stack shrank, or when the item left the inventory, as happens
            // when the last one is consumed.
            return item.m_stack < before || !p.GetInventory().ContainsItem(item);
        }
    }
}

/*
 * Eats and drinks for the local player from the pack's food and mead slots. EatAll and Drink both
 * check Ready, let Cells fill the shared Keys list with the available slots of one kind, and read
 * each slot's consumable through Item. ConsumeRules makes the decision, and Used then uses the
 * slot and reports whether it took. Keys, Eaten and Meads are static buffers that are cleared and
 * refilled on each call rather than allocated.
 */
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    /// <summary>Eats and drinks from the pack's food and mead slots.</summary>
    internal static class QuickConsume
    {
        private static readonly List<string> Keys = new List<string>(5);
        private static readonly List<ConsumeRules.Eaten> Eaten = new List<ConsumeRules.Eaten>(3);
        private static readonly List<ConsumeRules.Mead> Meads = new List<ConsumeRules.Mead>(5);

        private static bool Ready(Player p)
        {
            return p != null && AutoFoodRules.CanRun(Slots.Active, p.IsDead(), p.IsTeleporting(), p.InCutscene());
        }

        private static void Cells(SlotKind kind)
        {
            Keys.Clear();
            foreach (SlotRules.Def d in SlotRules.All)
                if (d.Kind == kind && Slots.Available(d)) Keys.Add(d.Key);
        }

        private static ItemDrop.ItemData Item(string key)
        {
            ItemDrop.ItemData item = Slots.ItemAt(key);
            InventoryGui gui = InventoryGui.instance;
            // An item being dragged in the inventory GUI counts as empty, so it is not used
            // mid-drag. Anything that is not a consumable also gives null.
            if (item == null || (gui != null && ReferenceEquals(gui.m_dragItem, item))) return null;
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable ? item : null;
        }

        private static bool LevelAllowed(ItemDrop.ItemData item)
        {
            // A world level of zero or below allows any item. Otherwise the item's level must
            // reach the world's: at world level 2, a level 2 item passes and a level 1 item does
            // not.
            return Game.m_worldLevel <= 0 || item.m_worldLevel >= Game.m_worldLevel;
        }

        /// <summary>Every slot carrying food, in slot order, one bite per slot; a toast when nothing was eaten.</summary>
        internal static void EatAll()
        {
            Player p = Player.m_localPlayer;
            if (!Ready(p)) return;
            Cells(SlotKind.Food);
            int bites = 0;
            foreach (string key in Keys)
            {
                ItemDrop.ItemData item = Item(key);
                if (item == null) continue;
                // The current foods are read again for each slot, since a bite from an earlier
                // slot changes what is eaten.
                Eaten.Clear();
                foreach (Player.Food f in p.GetFoods()) Eaten.Add(new ConsumeRules.Eaten { Name = f.m_item.m_shared.m_name, Again = f.CanEatAgain() });
                if (ConsumeRules.EatNow(Eaten, item.m_shared.m_name, item.m_shared.m_food > 0f, item.m_stack, LevelAllowed(item))
                    && p.CanEat(item, false) && Used(p, key, item)) bites++;
            }
            if (bites == 0) Layout3.Toast(Lang.T("inventory.nothing_to_eat_now", "Nothing to eat right now"));
        }

        /// <summary>One gulp: the first ready mead in slot order, a toast when none is.</summary>
        internal static void Drink()
        {
            Player p = Player.m_localPlayer;
            if (!Ready(p)) return;
            Cells(SlotKind.Mead);
            Meads.Clear();
            SEMan sem = p.GetSEMan();
            int i;
            foreach (string key in Keys)
            {
                ItemDrop.ItemData item = Item(key);
                StatusEffect effect = item == null ? null : item.m_shared.m_consumeStatusEffect;
                // Every key gets an entry, even an empty one, so the index NextMead returns still
                // points into Keys. An item with food value gets stack 0, so food is never drunk
                // as mead.
                Meads.Add(new ConsumeRules.Mead {
                    Stack = item != null && item.m_shared.m_food > 0f ? 0 : (item == null ? 0 : item.m_stack),
                    LevelAllowed = item != null && LevelAllowed(item),
                    Running = effect != null && (sem.HaveStatusEffect(effect.NameHash()) || sem.HaveStatusEffectCategory(effect.m_category))
                });
            }
            i = ConsumeRules.NextMead(Meads);
            // The slot is read again here. A use that does not take also ends in the toast.
            if (i < 0 || !Used(p, Keys[i], Item(Keys[i]))) Layout3.Toast(Lang.T("inventory.no_mead_ready", "No mead ready"));
        }

        /// <summary>The real use: the stack falls or the item leaves the pack.</summary>
        private static bool Used(Player p, string key, ItemDrop.ItemData item)
        {
            if (item == null) return false;
            int before = item.m_stack;
            Slots.Use(key);
            // A smaller stack means one was used; if the last one was used, the item is no longer
            // in the inventory.
            return item.m_stack < before || !p.GetInventory().ContainsItem(item);
        }
    }
}

// Stands in for the core plug-in's item icons and tooltips: the sprite an item shows (one made per
// item name and variant; no art here), and a tooltip bound to an item, its text the game's item
// tooltip with the core's hooks applied (no portal warning while all items may travel).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CyriBex.Core
{
    public static class ItemIcons
    {
        public static Sprite Get(ItemDrop.ItemData item) =>
            item == null ? null : CyriBex.UI.Glyphs.Get("item:" + item.m_shared.m_name + "#" + item.m_variant);

        // The icon of a prefab's own item, at its first variant.
        public static Sprite Default(ItemDrop drop) =>
            drop == null ? null : CyriBex.UI.Glyphs.Get("item:" + drop.m_itemData.m_shared.m_name + "#0");
    }

    public static class ItemTips
    {
        static readonly ConditionalWeakTable<UITooltip, ItemDrop.ItemData> _bound = new ConditionalWeakTable<UITooltip, ItemDrop.ItemData>();

        // Whether every item may go through portals; null: the game's rule.
        public static Func<bool> AllItemsTeleport;
        // The item a hotbar column is held for while it lies empty; null: none.
        public static Func<int, ItemDrop.ItemData> ReservedHotbarItem;

        // Shows the item in the tooltip (quality 0: the item's own); null clears it.
        public static void Bind(UITooltip tip, ItemDrop.ItemData item, bool crafting = false, int quality = 0)
        {
            if (tip == null) return;
            _bound.Remove(tip);
            if (item == null) { tip.m_topic = ""; tip.m_text = ""; return; }
            _bound.Add(tip, item);
            tip.m_topic = item.m_shared.m_name;
            var text = ItemDrop.ItemData.GetTooltip(item, quality > 0 ? quality : item.m_quality, crafting, Game.m_worldLevel);
            if (AllItemsTeleport != null && AllItemsTeleport()) text = text.Replace("Not teleportable" + Environment.NewLine, "");
            tip.m_text = text;
        }

        public static bool TryGet(UITooltip tip, out ItemDrop.ItemData item)
        {
            item = null;
            return tip != null && _bound.TryGetValue(tip, out item);
        }
    }
}

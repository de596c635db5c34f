// Stands in for the core plug-in's trader skin and its own sell step: a chosen amount of the
// store's selected item leaves the local player's inventory for the store's coins (the store's
// price is for the whole stack, a part pays its share).
using System;

namespace CyriBex.Core
{
    public static class TraderSkin
    {
        public static void Sell(StoreGui store, ItemDrop.ItemData item, int amount)
        {
            var inventory = Player.m_localPlayer?.GetInventory();
            if (store == null || item == null || inventory == null || amount <= 0 || !inventory.ContainsItem(item)) return;
            amount = Math.Min(amount, item.m_stack);
            int coins = store.m_price * amount / item.m_stack;
            inventory.RemoveItem(item, amount);
            if (store.m_coinPrefab != null && coins > 0)
            {
                var pay = store.m_coinPrefab.m_itemData.Clone();
                pay.m_stack = coins;
                inventory.AddItem(pay);
            }
            if (!inventory.ContainsItem(item)) store.m_selectedItem = null;
        }
    }
}

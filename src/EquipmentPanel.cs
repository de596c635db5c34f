/*
 * Owns the character column in the three-column inventory layout and the slot logic behind it.
 * Rebuild destroys any existing column and builds a new one when the inventory GUI has a player
 * and Layout3 offers character content. It runs after InventoryGui.Awake, on each change of the
 * panel setting and from Apply. The remaining static members map panel slot names to worn items
 * and turn clicks and drops on a slot into unequip or equip calls. Hand slots, coins, the key ring
 * and the pack are handed to other helpers.
 */
using HarmonyLib;
using CyriBex.Core;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Inventory {
    public static class EquipmentPanel {
        /// <summary>
        /// _root is the built column object or null. _showing is set from outside and only counts
        /// while a column exists.
        /// </summary>
        private static Setting<bool> _on; private static GameObject _root; private static bool _showing;
        public static bool Enabled { get { return _on != null && _on.Value; } }
        public static bool Showing { get { return _root != null && _showing; } }
        internal static void SetShowing(bool on) { _showing = on; }

        public static void Init(SettingsPage page) {
            _on = page.Toggle("equipment_panel", "Equipment panel", true);
            // Every toggle rebuilds the column, which is still built with the setting off when
            // Slots.Active holds.
            _on.Changed += Rebuild;
            var h = new Harmony("miteren.cyribex.inventory.equipment");
            h.PatchAll(typeof(Patches)); LedgerTrack.Patch(h, "inventory equipment");
            // Ledger cleanup destroys the column and drops the setting, so Enabled reads false
            // afterward.
            Ledger.Add("inventory equipment panel", delegate { if (_root != null) Object.Destroy(_root); _root = null; _on = null; });
        }
        public static void Apply() { Rebuild(); }

        private static void Rebuild() {
            // The model preview is closed before its column is destroyed.
            ModelPreview.Close();
            if (_root != null) Object.Destroy(_root); _root = null;
            var g = InventoryGui.instance;
            if (g == null || g.m_player == null) return;
            // With Layout3 inactive or without character content, _root stays null and every query
            // below answers as if there were no panel.
            if (Layout3.Active && Layout3.CharacterContent != null) _root = CharacterColumn.Build(g, Layout3.CharacterContent, Enabled || Slots.Active);
        }

        /// <summary>
        /// Null when no column exists or the column has no model.
        /// </summary>
        internal static RectTransform Model {
            get { var c = _root != null ? _root.GetComponent<CharacterColumn>() : null; return c != null ? c.Model : null; }
        }

        internal static bool HasColumn {
            get { return _root != null && _root.GetComponent<CharacterColumn>() != null; }
        }

        internal static bool OpenTab(string name) {
            var c = _root != null ? _root.GetComponent<CharacterColumn>() : null;
            return c != null && c.Open(name);
        }

        internal static bool RightClick(string slot) {
            if (_root == null) return false;
            var c = _root.GetComponent<CharacterColumn>();
            return c != null && c.Unequip(slot);
        }

        internal static string Dump() {
            if (_root == null) return "no panel";
            var c = _root.GetComponent<CharacterColumn>(); return c != null ? c.Dump() : "no column";
        }

        /// <summary>
        /// Returns the item a slot shows, taken from the equipped list. dim marks an off-hand slot
        /// filled by a two-handed item. Unlisted slots, including KEY RING, give null.
        /// </summary>
        internal static ItemDrop.ItemData Worn(Player p, List<ItemDrop.ItemData> worn, string slot, out bool dim) {
            dim = false;
            switch (slot) {
                case "HEAD": return Find(worn, ItemDrop.ItemData.ItemType.Helmet);
                case "CAPE": return Find(worn, ItemDrop.ItemData.ItemType.Shoulder);
                case "CHEST": return Find(worn, ItemDrop.ItemData.ItemType.Chest);
                case "LEGS": return Find(worn, ItemDrop.ItemData.ItemType.Legs);
                case "UTILITY": return p.m_utilityItem;
                case "UTILITY 2": return WornExtras.Beside(0);
                case "PACK": case "BACKPACK": return WornExtras.Pack;
                case "TRINKET": return p.m_trinketItem;
                case "TRINKET 2": return TrinketPair.Current;
                case "AMMO": return Find(worn, ItemDrop.ItemData.ItemType.Ammo);
                case "COINS": return Slots.ItemAt("PURSE");
                // The right-hand item wins. A two-hander held only in the left hand also fills the
                // main hand slot: for example, with a bow in LeftItem and nothing in RightItem,
                // MAIN HAND returns the bow and OFF HAND returns it with dim true.
                case "MAIN HAND":
                    var mainHand = p.RightItem;
                    if (mainHand == null)
                        return TwoHanded(p.LeftItem) ? p.LeftItem : null;
                    return mainHand;
                case "OFF HAND":
                    if (TwoHanded(p.RightItem)) {
                        // A two-hander fills both hands: shown dimmed here.
                        dim = true; return p.RightItem;
                    }
                    if (TwoHanded(p.LeftItem)) { dim = true; return p.LeftItem; }
                    return p.LeftItem;
            }
            return null;
        }

        private static bool TwoHanded(ItemDrop.ItemData i) {
            return i != null && i.IsTwoHanded();
        }

        /// <summary>
        /// First equipped item of that type, or null.
        /// </summary>
        private static ItemDrop.ItemData Find(List<ItemDrop.ItemData> worn, ItemDrop.ItemData.ItemType type) {
            return worn.Find(i => i.m_shared.m_itemType == type);
        }

        /// <summary>
        /// EquipDropRules gives eligibility by the enum's name. HandEquipment.Current makes the
        /// final call from the slot's hand role, the current right-hand item and the dragged item.
        /// </summary>
        internal static bool Fits(string slot, ItemDrop.ItemData.ItemType t) {
            bool eligible = EquipDropRules.Fits(slot, t.ToString());
            return HandEquipment.Current.Fits(
                HandPanelRules.Role(slot),
                Player.m_localPlayer?.RightItem,
                InventoryGui.instance?.m_dragItem, HandFitUse.Equipment,
                eligible);
        }

        // Unequips what the slot shows; the key ring and coin slots open
        // their own views instead. false = nothing done.
        internal static bool Unequip(Player p, string slot) {
            bool dim;
            // Worn runs before the key ring and coin checks, and a null player gives a null item.
            // The ring press below does not depend on p.
            ItemDrop.ItemData item = p == null ? null :
                Worn(p, p.GetInventory().GetEquippedItems(), slot, out dim);
            if (SlotRules.Canonical(slot) == "KEY RING") return Slots.RingPress();
            if (slot == "COINS") return Slots.Press(slot, InventoryGrid.Modifier.Select);
            if (item == null) return false;
            // Success is what the hand equipment's unequip reports.
            return HandEquipment.Current.Unequip(
                p, item, true).Succeeded;
        }

        // Equips the dragged item into the slot it was dropped on.
        // false = the drop was refused.
        internal static bool EquipDragged(Player p, string slot) {
            var g = InventoryGui.instance;
            var item = g == null ? null : g.m_dragItem;
            // Both a player and a dragged item are needed.
            if (p == null || item == null) return false;
            // Hand slots are decided by the hand bridge.
            if (HandEquipBridge.TryPanel(p, slot, out bool handled))
                return handled;
            // Slots decides whether a drag from the action bar onto this slot is refused.
            if (Slots.RefuseActionBarDrag(p, g, slot))
                return false;
            // Coin and key ring slots take no drop; they open their views.
            if (slot == "COINS" || slot == "KEY RING") return Slots.Press(slot, InventoryGrid.Modifier.Select);
            // No utility equip while dead or teleporting, and the second
            // utility slot needs a second worn utility place.
            if (UtilityRules.IsSlot(slot) &&
                (p.IsDead() || p.IsTeleporting() ||
                 (slot == "UTILITY 2" && WornExtras.Count < 2))) return false;
            // Backpacks are matched as Pack whatever their item type is.
            bool fits = EquipDropRules.Fits(slot,
                Backpack.Is(item) ? "Pack" : item.m_shared.m_itemType.ToString());
            // An item dragged from another inventory is first placed into an
            // empty slot of the player's own inventory.
            var inv = p.GetInventory();
            // Only a fitting item from a foreign inventory is moved. With no free cell, shown by
            // an x below 0, the drop is refused.
            if (fits && !inv.ContainsItem(item) && g.m_dragInventory != inv) {
                Vector2i at = inv.FindEmptySlot(false);
                if (at.x < 0) return false;
                // A simulated select click on the free cell places the dragged item there.
                g.OnSelectedItem(g.m_playerGrid, null, at, InventoryGrid.Modifier.Select);
                var filed = inv.GetItemAt(at.x, at.y);
                // If the cell is empty or holds an item with another name, the transfer counts as
                // failed.
                if (filed == null || filed.m_shared.m_name != item.m_shared.m_name) return false;
                // The item now in the player's inventory replaces the dragged reference for the
                // equip.
                item = filed;
            }
            // The item is equipped only when it fits and is in the bag. For the pack slot the drag
            // is cleared even on refusal; other slots keep the drag.
            return EquipDropRules.Drop(fits, inv.ContainsItem(item),
                delegate {
                    return Slots.EquipPanel(p, slot, item);
                },
                delegate { g.SetupDragItem(null, null, 0); },
                SlotRules.Canonical(slot) == "PACK");
        }

        private static class Patches {
            /// <summary>
            /// Builds the column as soon as a new inventory GUI exists.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "Awake")]
            private static void Awake() { Rebuild(); }
        }
    }
}

/*
 * Holds the grave ownership and claim rules, and records each carried item's grid layout and worn
 * role so a grave can later put items back where they were. Init points the two
 * InventoryPersistence hooks at PrepareHeld and TakeAll, and registers a Ledger cleanup that
 * clears each hook only if it still refers to these methods. Remember writes an "owner:ROLE" mark
 * and a GraveLayout record for each item it does not skip. TakeAll hands GraveLayout.TakeAll
 * callbacks for placement, coin limits, equipping and moving, and Equip re-equips an item only
 * when its recorded slot is free. GraveRecoveryRules parses those marks, ranks roles and tests
 * hand room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    /// <summary>Pure grave ownership rules.</summary>
    public static class GraveOwnershipRules
    {
        /// <summary>Whether a nearby player can enter this grave identity.</summary>
        public static bool MayAssignNearby(long gravePlayer, long nearbyPlayer, bool nearbyManaged = true)
        {
            // An unmanaged nearby player is always allowed, and a grave whose player id is 0
            // accepts anyone; for example, a grave with 0 and a nearby player 42 gives true, while
            // 7 and 42 gives false.
            return !nearbyManaged || gravePlayer == 0L || gravePlayer == nearbyPlayer;
        }

        /// <summary>Whether one existing owner must leave the grave first.</summary>
        public static bool NeedsRelease(
            long holder,
            long requester,
            bool holderConnected,
            bool holderManaged = true)
        {
            // Release is needed only when someone else holds the grave and is connected and
            // managed; a holder of 0 means nobody holds it.
            return holder != 0L && holder != requester && holderConnected && holderManaged;
        }

        /// <summary>Whether swapping these managed containers would bypass ownership.</summary>
        public static bool UsesNativeExchange(bool senderManaged, bool targetManaged)
        {
            // Either side being unmanaged is enough to use the native exchange.
            return !senderManaged || !targetManaged;
        }

        /// <summary>Whether a timed protocol wait has expired.</summary>
        public static bool Expired(float now, float deadline)
        {
            // The deadline is inclusive, so now equal to deadline already counts as expired.
            return now >= deadline;
        }

        /// <summary>Whether a release reply belongs to the waiting request.</summary>
        public static bool MatchesRelease(long holder, long sender, int attempt, int reply)
        {
            // Both the holder and the attempt number must match, so a reply to an older attempt
            // from the same holder is rejected.
            return holder == sender && attempt == reply;
        }

        /// <summary>Whether a pending yield should close, move, or refuse.</summary>
        public static GraveYield YieldDisposition(
            float now,
            float deadline,
            bool hasSnapshot,
            bool owner,
            ushort actualRevision,
            ushort requestedRevision,
            bool destroying)
        {
            // Expiry or destruction refuses even when a matching snapshot has already arrived.
            if (Expired(now, deadline) || destroying) return GraveYield.Refuse;
            // The revisions are compared with wraparound, because ushort subtraction gives an int
            // that the short cast folds back. With actual 65535 and requested 1, the difference
            // 65534 becomes -2, so the code waits. With actual 1 and requested 65535, the
            // difference -65534 becomes 2, so the snapshot counts as newer.
            if (!hasSnapshot || (short)(actualRevision - requestedRevision) < 0) return GraveYield.Wait;
            // Once the snapshot has reached the request, only the owner at the exact requested
            // revision releases; a newer revision refuses.
            return !owner || actualRevision != requestedRevision ? GraveYield.Refuse : GraveYield.Release;
        }

        /// <summary>Whether actual removal may close or open this origin.</summary>
        public static bool MayRelease(
            bool leavingRange,
            bool inUse,
            bool takeOnCooldown,
            GraveClaim action)
        {
            // Leaving range always releases. Otherwise the origin must not be in use, and a
            // TakeAll is also blocked while on cooldown.
            return leavingRange || (!inUse && (action != GraveClaim.TakeAll || !takeOnCooldown));
        }

        /// <summary>Whether one caller may use the secret recovery bypass.</summary>
        public static bool MayRecover(long gravePlayer, long requester, bool inUse)
        {
            // A grave player id of 0 never qualifies, even if the requester is also 0.
            return gravePlayer != 0L && requester == gravePlayer && !inUse;
        }

        /// <summary>Whether a pending request excludes a new claim.</summary>
        public static bool BlocksClaim(GraveClaim pending, GraveClaim requested)
        {
            // Only a pending Recover lets other requests through. A pending Recover still blocks
            // another Recover, and any other pending claim blocks everything.
            return pending != GraveClaim.Recover || requested == GraveClaim.Recover;
        }

        /// <summary>Whether a new request may enter the original gate.</summary>
        public static bool CanClaim(bool pending, GraveClaim action, bool alreadyHolder)
        {
            // Stack is accepted only for the current holder, and enum values not listed here are
            // rejected.
            return !pending && (action == GraveClaim.Open || action == GraveClaim.TakeAll ||
                action == GraveClaim.Recover || (action == GraveClaim.Stack && alreadyHolder));
        }

        /// <summary>Whether an authenticated grant still matches local state.</summary>
        public static bool CanApply(
            int request,
            int grantedRequest,
            long holder,
            long localPeer,
            ushort ownerRevision,
            int grantedRevision,
            uint dataRevision,
            uint grantedData)
        {
            // The local data revision may be newer than the granted one, but the request, holder
            // and owner revision must match exactly.
            return request == grantedRequest && holder == localPeer &&
                ownerRevision == grantedRevision && dataRevision >= grantedData;
        }
    }

    internal static class GraveRecovery
    {
        /// <summary>
        /// Set to null by the Ledger cleanup, which is why readers use null-safe access and treat
        /// null as off.
        /// </summary>
        private static Setting<bool> _equip;

        internal static void Init(SettingsPage page)
        {
            _equip = page.Toggle("equip_from_grave", "Equip recovered gear", true);
            InventoryPersistence.TakeGraveLayout = TakeAll;
            InventoryPersistence.PrepareGraveItem = PrepareHeld;
            // The delegate comparisons keep this cleanup from clearing a hook that was later
            // replaced with another method.
            Ledger.Add("inventory grave recovery state", () =>
            {
                _equip = null;
                if (InventoryPersistence.TakeGraveLayout == TakeAll) InventoryPersistence.TakeGraveLayout = null;
                if (InventoryPersistence.PrepareGraveItem == PrepareHeld)
                    InventoryPersistence.PrepareGraveItem = null;
            });
        }

        private static bool PrepareHeld(Player player, ItemDrop.ItemData item)
        {
            // Items kept on death, whether always kept or kept under the current mode given their
            // equipped state and row, return false without any layout being recorded.
            if (DeathItemRetention.AlwaysKeeps(item) || KeepOnDeathRules.Keep(KeepOnDeath.Mode, item.m_equipped, item.m_gridPos.y)) return false;
            // Records the layout with no worn role and no hand, unlike Remember.
            GraveLayout.Remember(item, player.GetPlayerID(), GridSize.Rows, Slots.Rows(player.GetInventory()), Slots.Banded(player.GetInventory()), null, HandRole.None, KeepOnDeath.Mode);
            return true;
        }

        internal static void Remember(Player player)
        {
            foreach (var item in player.GetInventory().GetAllItems())
            {
                if (DeathItemRetention.AlwaysKeeps(item)) continue;
                // A backpack is marked "PACK" only when it is the one worn. Other items take
                // whatever role Slots.WornKey reports, or null.
                string worn = Backpack.Is(item) && Backpack.Worn(player) == item ? "PACK" :
                    Slots.WornKey(player, item);
                // Ammunition has its own native equipment slot.
                if (worn == null && item == player.m_ammoItem) worn = "AMMO";
                // The mark reads as the player id, a colon and the role, for example "42:HEAD".
                // When the item is not worn the mark is removed, so a mark written earlier does
                // not stay on the item.
                if (worn != null)
                    item.m_customData[GraveRecoveryRules.WornKey] = player.GetPlayerID().ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + worn;
                else
                    item.m_customData.Remove(GraveRecoveryRules.WornKey);
                GraveLayout.Remember(item, player.GetPlayerID(), GridSize.Rows, Slots.Rows(player.GetInventory()),
                    Slots.Banded(player.GetInventory()), worn, HandEquipment.Current.Read(player, item).Hand, KeepOnDeath.Mode);
            }
        }

        private static bool TakeAll(Player player, global::Inventory grave)
        {
            // Returning false means this path took nothing. That happens when the grave panel is
            // unavailable, or when no grave item has a layout for this player.
            if (!PanelOwners.CanUse(PanelSurface.Grave)) return false;
            if (!grave.GetAllItems().Any(item => GraveLayout.Read(item, player.GetPlayerID()) != null)) return false;
            var inv = player.GetInventory();
            try
            {
                // The Restoring scope covers the whole take, so the equip callbacks run inside it
                // and it is disposed even if the take throws.
                using (HandEquipment.Current.Restoring(player)) {
                // Slot admission is offered only when the inventory is banded. When the setting
                // has been cleared, equipping is passed as false.
                return GraveLayout.TakeAll(player.GetPlayerID(), inv, grave, GridSize.Rows,
                    () => Backpack.PlaceRows(inv),
                    (item, x, y) => Slots.Banded(inv) && Slots.Admits(inv, item, x, y),
                    (item, x, y) => Slots.CoinMaximum(inv, item, x, y),
                    (item, layout) => Equip(player, item, layout),
                    item => inv.MoveItemToThis(grave, item),
                    _equip?.Value ?? false);
                }
            }
            finally { inv.Changed(); grave.Changed(); }
        }

        private static void Equip(Player player, ItemDrop.ItemData item, GraveLayout.Record layout)
        {
            // Nothing is equipped while the setting is off or has been cleared.
            if (_equip?.Value != true) return;
            // Two-hand compatibility is deliberately outside this test.
            bool roomyWorn = layout.Worn != null && Slots.FitsGear(layout.Worn, item) && Empty(player, item, layout.Worn);
            if (!GraveLayout.RestoreEquipment(layout, roomyWorn, item.IsTwoHanded(), () =>
            {
                // The recorded hand is written onto the item as "main" or "off" before equipping;
                // HandRole.None leaves the item unchanged.
                if (layout.Hand != HandRole.None) item.m_customData["mw.equipment.hand"] =
                    layout.Hand == HandRole.Main ? "main" : "off";
                var outcome = HandEquipment.Current.Equip(player, item, layout.Hand, false);
                // Only the error's type name is logged, under one fixed key.
                if (outcome.Error != null) MwLog.WarnOnce("inventory:grave-equip",
                    "Grave equipment recovery refused: " + outcome.Error.GetType().Name);
                return outcome;
            }, () => HandEquipment.Current.Unequip(player, item, false))) return;
            // A restored pack also claims its rows in the inventory, and then the grid size is
            // reapplied.
            if (layout.Worn == "PACK")
            {
                Slots.ClaimPickedPack(player.GetInventory(), item);
                GridSize.Apply(player, true);
            }
        }

        private static bool Empty(Player p, ItemDrop.ItemData item, string role)
        {
            // Any role not listed returns false, so its item is never re-equipped.
            switch (role)
            {
                case "PACK": return Backpack.Worn(p) == null;
                case "HEAD": return p.m_helmetItem == null;
                case "CHEST": return p.m_chestItem == null;
                case "LEGS": return p.m_legItem == null;
                case "CAPE": return p.m_shoulderItem == null;
                case "TRINKET": return p.m_trinketItem == null;
                case "TRINKET 2": return TrinketPair.Current == null;
                case "AMMO": return p.m_ammoItem == null;
                case "MAIN HAND":
                {
                    // Hidden hand items count as occupying a hand, the same as visible ones.
                    var main = p.m_rightItem ?? p.m_hiddenRightItem;
                    var off = p.m_leftItem ?? p.m_hiddenLeftItem;
                    // The off hand is compatible when it is empty, or when the incoming item is
                    // one-handed, is not a tool and fits beside the off item. Whether the off item
                    // is a shield or torch is passed to that fit test.
                    bool offCompatible = off == null || (!item.IsTwoHanded() &&
                        item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool &&
                        HandEquipment.Current.Fits(HandRole.Off, item, off, HandFitUse.Attack,
                            off.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ||
                            off.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch));
                    return GraveRecoveryRules.HandsFree(role, main == null, off == null, true, offCompatible);
                }
                case "OFF HAND":
                {
                    var main = p.m_rightItem ?? p.m_hiddenRightItem;
                    // For the off hand, both the visible and the hidden left item must be empty.
                    // The main item must be absent or one-handed and not a tool, and the incoming
                    // item must also pass the fit test beside it.
                    return GraveRecoveryRules.HandsFree(role, main == null,
                            p.m_leftItem == null && p.m_hiddenLeftItem == null,
                            main == null || (!main.IsTwoHanded() &&
                                main.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool), true) &&
                        HandEquipment.Current.Fits(HandRole.Off, main, item, HandFitUse.Attack,
                            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ||
                            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch);
                }
                case "UTILITY": return p.m_utilityItem == null;
                case "UTILITY 2":
                    // The second utility slot needs the first one filled, more than one extra
                    // slot, and an empty slot beside index 0.
                    return p.m_utilityItem != null && WornExtras.Count > 1 &&
                        WornExtras.Beside(0) == null;
                default: return false;
            }
        }
    }

    /// <summary>Pure placement choices for recorded gear-only grave items.</summary>
    public static class GraveRecoveryRules
    {
        /// <summary>Custom item mark storing owner:role for a grave item.</summary>
        public const string WornKey = "mw.inventory.grave_worn";

        /// <summary>Extracts a recorded role for one exact owner, or null.</summary>
        public static string Role(string mark, long owner)
        {
            // The trailing colon stops a shorter id from matching a longer one. For example,
            // Role("42:HEAD", 42) returns "HEAD", but Role("42:HEAD", 4) returns null because "4:"
            // is not a prefix of that mark.
            string owned = owner.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":";
            return mark != null && mark.StartsWith(owned, StringComparison.Ordinal)
                ? mark.Substring(owned.Length) : null;
        }

        /// <summary>Restores worn companions before equipping their actors.</summary>
        public static int Order(string role)
        {
            // Ranks are 0 for PACK, 2 for the second utility or trinket, 3 for the main hand and 4
            // for the off hand; every other role gets 1.
            if (role == "PACK") return 0;
            if (role == "UTILITY 2" || role == "TRINKET 2") return 2;
            return role == "MAIN HAND" ? 3 : role == "OFF HAND" ? 4 : 1;
        }

        /// <summary>Whether an actual hand may receive a recorded item.</summary>
        public static bool HandsFree(string role, bool mainFree, bool offFree,
            bool mainCompatible, bool offCompatible)
        {
            // The main hand needs a free main slot and a compatible off hand, and the off hand
            // needs the reverse. Any other role returns false.
            return role == "MAIN HAND" ? mainFree && offCompatible :
                role == "OFF HAND" && offFree && mainCompatible;
        }
    }
}

/*
 * Restores a player's items from a grave container. GraveOwnershipRules holds pure predicates that
 * decide who may hold, release, claim or apply a grave. GraveRecovery.Init installs two handlers
 * into InventoryPersistence and registers a ledger cleanup for them. Remember stamps each
 * inventory item with an owner id and worn role and records its layout. TakeAll reads those
 * records back, moves the marked items into the player's inventory and re-equips them through
 * Equip, which uses Empty to check slots. GraveRecoveryRules parses the stamped role and ranks
 * roles.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.Inventory
{
public static class GraveOwnershipRules
{
    /// <summary>
    /// The grave may go to a nearby player when that player is unmanaged, when the grave has no
    /// player (0), or when the ids match. Grave 5 with a managed nearby player 7 gives false.
    /// </summary>
    public static bool MayAssignNearby(long gravePlayer, long nearbyPlayer, bool nearbyManaged = true) { return !nearbyManaged || gravePlayer == 0L || gravePlayer == nearbyPlayer; }
    /// <summary>
    /// A holder of 0 means nobody holds the grave. A release is needed only when a different peer
    /// holds it and that peer is both connected and managed.
    /// </summary>
    public static bool NeedsRelease(long holder, long requester, bool holderConnected, bool holderManaged = true) { return holder != 0L && holder != requester && holderConnected && holderManaged; }
    public static bool UsesNativeExchange(bool senderManaged, bool targetManaged) { return !senderManaged || !targetManaged; }
    public static bool Expired(float now, float deadline) { return now >= deadline; }
    public static bool MatchesRelease(long holder, long sender, int attempt, int reply) { return holder == sender && attempt == reply; }
    /// <summary>
    /// The checks run in order: expiry or destruction refuses, then a missing snapshot or an older
    /// revision waits, and only an exact match by the owner releases. The short cast compares
    /// 16-bit revisions across wraparound. For actual 1 and requested 65535, 1-65535 is -65534,
    /// which casts to 2, so 1 counts as newer and does not wait.
    /// </summary>
    public static GraveYield YieldDisposition(float now, float deadline, bool hasSnapshot, bool owner, ushort actualRevision, ushort requestedRevision, bool destroying)
    {
        if (Expired(now, deadline) || destroying) return GraveYield.Refuse;
        if (!hasSnapshot || (short)(actualRevision - requestedRevision) < 0) return GraveYield.Wait;
        return !owner || actualRevision != requestedRevision ? GraveYield.Refuse : GraveYield.Release;
    }
    public static bool MayRelease(bool leavingRange, bool inUse, bool takeOnCooldown, GraveClaim action)
    {
        // Leaving range always allows a release. Otherwise the grave must not be in use, and a
        // TakeAll claim must also be off cooldown.
        return leavingRange || (!inUse && (action != GraveClaim.TakeAll || !takeOnCooldown));
    }
    public static bool MayRecover(long gravePlayer, long requester, bool inUse)
    {
        return gravePlayer != 0L && requester == gravePlayer && !inUse;
    }
    /// <summary>
    /// A pending non-Recover claim blocks every request, while a pending Recover blocks only
    /// another Recover.
    /// </summary>
    public static bool BlocksClaim(GraveClaim pending, GraveClaim requested) { return pending != GraveClaim.Recover || requested == GraveClaim.Recover; }
    /// <summary>
    /// Stack is the only action limited to the player who already holds the grave.
    /// </summary>
    public static bool CanClaim(bool pending, GraveClaim action, bool alreadyHolder) { return !pending && (action == GraveClaim.Open || action == GraveClaim.TakeAll || action == GraveClaim.Recover || action == GraveClaim.Stack && alreadyHolder); }
    /// <summary>
    /// Request, holder and owner revision must equal the granted values exactly, while the data
    /// revision may be newer than the grant but never older.
    /// </summary>
    public static bool CanApply(int request, int grantedRequest, long holder, long localPeer, ushort ownerRevision, int grantedRevision, uint dataRevision, uint grantedData) { return request == grantedRequest && holder == localPeer && ownerRevision == grantedRevision && dataRevision >= grantedData; }
}

internal static class GraveRecovery
{
    internal static void Init()
    {
        CyriBex.Core.InventoryPersistence.TakeGraveLayout = TakeAll;
        CyriBex.Core.InventoryPersistence.PrepareGraveItem = PrepareHeld;
        // Each handler is cleared only if it still equals this class's method, so a handler
        // installed later by other code is left in place.
        CyriBex.Core.Ledger.Add("inventory grave recovery state", delegate { if (CyriBex.Core.InventoryPersistence.TakeGraveLayout == (Func<Player, global::Inventory, bool>)TakeAll) CyriBex.Core.InventoryPersistence.TakeGraveLayout = null; if (CyriBex.Core.InventoryPersistence.PrepareGraveItem == (Func<Player, ItemDrop.ItemData, bool>)PrepareHeld) CyriBex.Core.InventoryPersistence.PrepareGraveItem = null; });
    }
    private static bool PrepareHeld(Player player, ItemDrop.ItemData item)
    {
        // Items the keep-on-death mode retains return false and get no layout record. Other items
        // are recorded with no worn role and no hand.
        if (KeepOnDeathRules.Keep(KeepOnDeath.Mode, item.m_equipped, item.m_gridPos.y)) return false;
        GraveLayout.Remember(item, player.GetPlayerID(), GridSize.Height, Slots.Rows(player.GetInventory()), Slots.Banded(player.GetInventory()), null, HandRole.None, KeepOnDeath.Mode);
        return true;
    }
    internal static void Remember(Player player)
    {
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            // A worn backpack takes "PACK" first, then the slot key, then "AMMO" for the ammo
            // item.
            string role = Backpack.Is(item) && Backpack.Worn(player) == item ? "PACK" : Slots.WornKey(player, item);
            if (role == null && item == player.m_ammoItem) role = "AMMO";
            // The mark has the form "<playerId>:<role>" in invariant culture, matching
            // GraveRecoveryRules.Role. Unworn items lose any old mark.
            if (role != null) item.m_customData["mw.inventory.grave_worn"] = player.GetPlayerID().ToString(CultureInfo.InvariantCulture) + ":" + role;
            else item.m_customData.Remove("mw.inventory.grave_worn");
            GraveLayout.Remember(item, player.GetPlayerID(), GridSize.Height, Slots.Rows(player.GetInventory()), Slots.Banded(player.GetInventory()), role, HandEquipment.Current.Read(player, item).Hand, KeepOnDeath.Mode);
        }
    }
    private static bool TakeAll(Player player, global::Inventory grave)
    {
        // If no grave item has a layout record for this player, it returns false and leaves both
        // inventories untouched.
        if (!grave.GetAllItems().Any(item => GraveLayout.Read(item, player.GetPlayerID()) != null)) return false;
        global::Inventory inv = player.GetInventory();
        // Re-equipping runs inside the Restoring scope. The finally block marks both inventories
        // changed whether TakeAll returns or throws.
        try
        {
            using (HandEquipment.Current.Restoring(player))
                return GraveLayout.TakeAll(player.GetPlayerID(), inv, grave, GridSize.Height, () => Backpack.PlaceRows(inv),
                    (item, x, y) => Slots.Banded(inv) && Slots.Admits(inv, item, x, y), (item, x, y) => Slots.CoinMaximum(inv, item, x, y),
                    (item, layout) => Equip(player, item, layout), item => inv.MoveItemToThis(grave, item));
        }
        finally { inv.Changed(false, false); grave.Changed(false, false); }
    }
    private static void Equip(Player player, ItemDrop.ItemData item, GraveLayout.Record layout)
    {
        // An item goes back to its worn slot only if a role was recorded, the item fits that gear
        // slot and the slot is currently empty.
        bool worn = layout.Worn != null && Slots.FitsGear(layout.Worn, item) && Empty(player, item, layout.Worn);
        if (GraveLayout.RestoreEquipment(layout, worn, item.IsTwoHanded(), () =>
        {
            // The recorded hand is written into custom data before Equip is called.
            if (layout.Hand != HandRole.None) item.m_customData["mw.equipment.hand"] = layout.Hand == HandRole.Main ? "main" : "off";
            EquipResult result = HandEquipment.Current.Equip(player, item, layout.Hand, false);
            if (result.Error != null) MwLog.WarnOnce("inventory:grave-equip", "Grave equipment recovery refused: " + result.Error.GetType().Name);
            return result;
        }, () => HandEquipment.Current.Unequip(player, item, false))
            && layout.Worn == "PACK")
        { Slots.ClaimPickedPack(player.GetInventory(), item); GridSize.Apply(player, true); }
    }
    private static bool Empty(Player p, ItemDrop.ItemData item, string role)
    {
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
            // The main hand counts as free only when both the visible and hidden main items are
            // absent. Any current off-hand item must be accepted beside a one-handed, non-tool new
            // item.
            case "MAIN HAND": { ItemDrop.ItemData hand = p.m_rightItem ?? p.m_hiddenRightItem, off = p.m_leftItem ?? p.m_hiddenLeftItem; bool followerFree = off == null || !item.IsTwoHanded() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool && HandEquipment.Current.Fits(HandRole.Off, item, off, HandFitUse.Equip, off.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield || off.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch); return GraveRecoveryRules.HandsFree(role, hand == null, off == null, true, followerFree); }
            // The off hand needs both off slots empty and the main item absent or one-handed
            // non-tool, and the Fits check must also pass.
            case "OFF HAND": { ItemDrop.ItemData hand = p.m_rightItem ?? p.m_hiddenRightItem; return GraveRecoveryRules.HandsFree(role, hand == null, p.m_leftItem == null && p.m_hiddenLeftItem == null, hand == null || !hand.IsTwoHanded() && hand.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool, true) && HandEquipment.Current.Fits(HandRole.Off, hand, item, HandFitUse.Equip, item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch); }
            // "UTILITY 2" requires the first utility slot to be filled, more than one extra slot,
            // and Beside(0) to be empty.
            default: return role == "UTILITY" ? p.m_utilityItem == null : role == "UTILITY 2" && p.m_utilityItem != null && WornExtras.Count > 1 && WornExtras.Beside(0) == null;
        }
    }
}

public static class GraveRecoveryRules
{
    public const string WornKey = "mw.inventory.grave_worn";
    /// <summary>
    /// For owner 42, "42:HEAD" gives "HEAD", while "420:HEAD" or null gives null, because the colon
    /// is part of the prefix.
    /// </summary>
    public static string Role(string mark, long owner)
    {
        string prefix = owner.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":";
        return mark != null && mark.StartsWith(prefix, System.StringComparison.Ordinal) ? mark.Substring(prefix.Length) : null;
    }
    /// <summary>
    /// PACK ranks 0, plain worn slots 1, second utility or trinket 2, main hand 3 and off hand 4.
    /// </summary>
    public static int Order(string role) { return role == "PACK" ? 0 : role == "UTILITY 2" || role == "TRINKET 2" ? 2 : role == "MAIN HAND" ? 3 : role == "OFF HAND" ? 4 : 1; }
    /// <summary>
    /// Any role other than the two hand roles returns false.
    /// </summary>
    public static bool HandsFree(string role, bool mainFree, bool offFree, bool mainCompatible, bool offCompatible) { return role == "MAIN HAND" ? mainFree && offCompatible : role == "OFF HAND" && offFree && mainCompatible; }
}
}

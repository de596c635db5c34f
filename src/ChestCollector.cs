/*
 * Each call to Tick runs at most one sweep per Interval of unscaled time. A sweep sorts the loaded
 * chests into Collecting (gathering chests) and Awaiting (chests that may only ask while the
 * player is near), takes a snapshot of the drops, and passes each drop with its chosen chest to
 * Collect until the budget is spent. Collect filters the drop and asks for ownership when the drop
 * is not owned here. It then checks that the whole stack fits, adds the stack and destroys the
 * drop. The four static lists and _next are shared across sweeps, and Init registers a reset that
 * clears them between worlds.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;
namespace CyriBex.Inventory;
// Chests set to collect take loose item drops lying within four
// metres of them. One sweep runs a second and makes at most four
// pickups. Each drop goes to the nearest eligible chest, and chests
// that gather come before chests that may only ask. Drops in tar and
// swimming fish are left alone, and a stack is only taken whole.
static class ChestCollector
{
    /// <summary>
    /// Scratch lists that every sweep reuses; each sweep empties them once it has finished with
    /// them, so no chests or drops carry over into the next call.
    /// </summary>
    static readonly List<Container> Loaded = new List<Container>();
    static readonly List<Container> Collecting = new List<Container>();
    static readonly List<Container> Awaiting = new List<Container>();
    static readonly List<ItemDrop> Drops = new List<ItemDrop>();

    // Reset between worlds.
    internal static void Init()
    {
        Ledger.Add("inventory chest collector state", () =>
        {
            // Clearing _next as well lets the first Tick in the next world sweep at once, because
            // the current unscaled time is never below zero.
            Loaded.Clear();
            Collecting.Clear();
            Awaiting.Clear();
            Drops.Clear();
            _next = 0f;
        });
    }

    static float _next;
    internal static void Tick()
    {
        float now = Time.unscaledTime;
        // A _next more than one period ahead (a clock jump) is reset
        // rather than waited out.
        if (now < _next && _next - now <= ChestCollectRules.Interval) return;
        // _next moves forward before the player checks, so a sweep skipped because the player is
        // missing, dead or teleporting still waits a full period.
        _next = now + ChestCollectRules.Interval;
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting()
            || ZNetScene.instance == null) return;
        // ChestRegistry.Loaded supplies the loaded chests in Loaded; the loop below splits them,
        // and the list is emptied straight after.
        ChestRegistry.Loaded(Loaded);
        Collecting.Clear();
        Awaiting.Clear();
        foreach (var c in Loaded)
        {
            // Gathering chests collect wherever they are loaded; any
            // other chest may only ask, and only when the player is in
            // range and it was not refused with nothing changed since.
            if (!ChestPreferences.Collects(c) || !Eligible(c, player)) continue;
            if (ChestAccess.Mode(c) == ChestAccess.Direct)
                Collecting.Add(c);
            else if (ChestAccess.CanAsk(c)
                     && !ContainerAccess.RefusedUnchanged(c)
                     && ChestRangeRules.Within(
                         (player.transform.position
                          - c.transform.position).sqrMagnitude,
                         ChestRegistry.Range))
                Awaiting.Add(c);
        }
        Loaded.Clear();
        if (Collecting.Count == 0 && Awaiting.Count == 0) return;
        Drops.Clear();
        // The loop walks this copy of ItemDrop.s_instances, so destroying drops during pickups
        // does not change the list being enumerated.
        Drops.AddRange(ItemDrop.s_instances);
        // At most Budget pickups per sweep.
        int left = ChestCollectRules.Budget;
        foreach (ItemDrop drop in Drops)
        {
            // Only successful pickups use up the budget. A drop that is skipped, not yet owned or
            // too large costs nothing, so later drops in the same sweep can still be taken.
            if (left <= 0) break;
            if (drop == null || drop.m_itemData == null
                || drop.m_itemData.m_shared == null) continue;
            Vector3 at = drop.transform.position;
            // A gathering chest in range beats a nearer asking chest: a drop 1 m from an asking
            // chest and 3 m from a gathering chest goes to the gathering one.
            Container chest = Nearest(at, Collecting) ?? Nearest(at, Awaiting);
            if (chest != null && Collect(chest, drop)) left--;
        }
        Collecting.Clear();
        Awaiting.Clear();
        Drops.Clear();
    }

    // A chest a player built, not on a ship or cart, not a tombstone,
    // and open to this player, ward included.
    static bool Eligible(Container chest, Player player)
    {
        // The fixed on and direct arguments leave built, vehicle, grave and access to decide the
        // result; the ward check runs only for chests with m_checkGuardStone set.
        var piece = chest.GetComponentInParent<Piece>();
        return ChestCollectRules.Chest(
            on: true,
            built: piece != null && piece.IsPlacedByPlayer(),
            vehicle: chest.GetComponentInParent<Ship>() != null
                     || chest.GetComponentInParent<Vagon>() != null,
            grave: chest.GetComponent<TombStone>() != null,
            access: chest.CheckAccess(player.GetPlayerID())
                    && (!chest.m_checkGuardStone
                        || PrivateArea.CheckAccess(
                            chest.transform.position, 0f, false, false)),
            direct: true);
    }

    static Container Nearest(Vector3 at, List<Container> chests)
    {
        Container best = null;
        float bestDistance = float.PositiveInfinity;
        foreach (var c in chests)
        {
            // Distances stay squared and are compared against Radius squared (16). The strict
            // comparison keeps the first of several equally near chests, and null comes back when
            // no chest is in range.
            float d = (c.transform.position - at).sqrMagnitude;
            if (!ChestCollectRules.Within(d) || d >= bestDistance) continue;
            bestDistance = d;
            best = c;
        }
        return best;
    }

    static bool Collect(Container chest, ItemDrop drop)
    {
        var nview = drop.m_nview;
        if (nview == null || !nview.IsValid()) return false;
        // The lying time uses game time since the drop spawned, unlike the unscaled clock that
        // paces sweeps.
        if (!ChestCollectRules.Loose(
                drop.m_autoPickup, drop.IsPiece(),
                drop.InTar(), drop.m_itemData.m_shared.m_questItem,
                Time.time - drop.m_spawnTime)
            || PickupRules.SwimmingFish(drop)) return false;
        // Only the owner may take the drop; ask for it and try again
        // on a later sweep.
        if (!nview.IsOwner())
        {
            // Returning false leaves the budget untouched, so the drop is tried again on a later
            // sweep once ownership arrives.
            drop.RequestOwn();
            return false;
        }
        // Load runs before the item data and its stack are read, so before holds the count that
        // Load leaves.
        drop.Load();
        var item = drop.m_itemData;
        var target = chest.GetInventory();
        int before = item.m_stack;
        // The whole stack must fit, checked again after the put guard
        // and the access checks, or nothing moves.
        if (!Viable(target, item, before)
            || ContainerPutGuard.Refuses(target, item, before)
            || ContainerAccess.RefusedUnchanged(chest)
            || !ChestAccess.Ready(chest, false, false)
            || !Viable(target, item, before)) return false;
        // A failed add leaves the drop in place; save it if its stack
        // changed.
        if (!target.AddItem(item))
        {
            if (item.m_stack != before) drop.Save();
            return false;
        }
        // The drop is destroyed only after AddItem reports success; on every earlier false return
        // it stays in the world.
        ZNetScene.instance.Destroy(drop.gameObject);
        return true;
    }

    static bool Viable(global::Inventory target, ItemDrop.ItemData item,
        int stack)
    {
        // ChestAccessRules.Fits reports how many units fit, given free stack space, empty slots
        // and cell size, and Whole then needs all of them. A 20-unit stack with 15 fitting is
        // refused, and so is a null inventory or an empty stack.
        return target != null && ChestCollectRules.Whole(
            stack,
            ChestAccessRules.Fits(
                stack, ContainerPutGuard.FreeStackSpace(target, item),
                target.GetEmptySlots(),
                ContainerPutGuard.CellSize(target, item)));
    }
}

public static class ChestCollectRules
{
    public const float Radius = 4f;
    public const float Delay = 5f;
    public const float Interval = 1f;
    public const int Budget = 4;

    /// <summary>
    /// The bound is inclusive: a drop exactly 4 m away (16 squared) counts as within.
    /// </summary>
    public static bool Within(float distanceSquared)
    {
        return distanceSquared <= Radius * Radius;
    }

    // Left for auto-pickup, not part of a piece, not in tar, not a
    // quest item, and lying for at least Delay seconds.
    public static bool Loose(bool autoPickup, bool piece,
        bool inTar, bool quest, float lyingSeconds)
    {
        return autoPickup && !piece && !inTar && !quest
               && lyingSeconds >= Delay;
    }

    public static bool Chest(bool on, bool built, bool vehicle,
        bool grave, bool access, bool direct)
    {
        // Every flag must favour the chest; a single false flag, or a true vehicle or grave flag,
        // rejects it.
        return on && built && !vehicle && !grave && access && direct;
    }

    // A whole stack: every unit finds a home or the name stays put.
    public static bool Whole(int stack, int fits)
    {
        // A stack of 10 with fits 10 passes and with fits 9 fails; a stack of 0 always fails.
        return stack > 0 && fits >= stack;
    }
}

using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

/// <summary>
/// Moves loose items lying near a player-built chest the local player may open into that chest.
/// </summary>
internal static class ChestCollector
{
    static float _next;
    // Reused refresh buffers, emptied after each refresh.
    private static readonly List<Container> Loaded = new List<Container>(), Collecting = new List<Container>(), Awaiting = new List<Container>();
    private static readonly List<ItemDrop> Drops = new List<ItemDrop>();

    internal static void Init()
    {
        Ledger.Add("inventory chest collector state", () => { Loaded.Clear(); Collecting.Clear(); Awaiting.Clear(); Drops.Clear(); _next = 0f; });
    }

    internal static void Tick()
    {
        // One refresh a second; a schedule more than a second ahead is not waited out.
        float now = Time.unscaledTime;
        if (now < _next && _next - now <= 1f) return;
        _next = now + 1f;
        Player player = Player.m_localPlayer;
        // No collecting while dead, teleporting or without a scene.
        if (player == null || player.IsDead() || player.IsTeleporting() || ZNetScene.instance == null) return;
        ChestRegistry.Loaded(Loaded);
        Collecting.Clear(); Awaiting.Clear();
        foreach (Container chest in Loaded)
        {
            if (!ChestPreferences.Collects(chest) || !Eligible(chest, player)) continue;
            // Mode 1 chests collect at once. Others must be able to ask, must not have an
            // unchanged refusal, and must be in registry range.
            if (ChestAccess.Mode(chest) == 1) Collecting.Add(chest);
            else if (ChestAccess.CanAsk(chest) && !ContainerAccess.RefusedUnchanged(chest) &&
                     ChestRangeRules.Within((player.transform.position - chest.transform.position).sqrMagnitude, ChestRegistry.Range))
                Awaiting.Add(chest);
        }
        // Loaded is emptied right away; only the two filtered lists are used below.
        Loaded.Clear();
        // With no host chest, the drop list is not even copied.
        if (Collecting.Count == 0 && Awaiting.Count == 0) return;
        Drops.Clear(); Drops.AddRange(ItemDrop.s_instances);  // a private buffer: a player pickup mutates the registry
        int taken = 0;
        foreach (ItemDrop drop in Drops)
        {
            // At most 4 stacks move per refresh.
            if (taken >= ChestCollectRules.Budget) break;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
            Vector3 at = drop.transform.position;
            // A chest already collecting is preferred over one still waiting.
            Container host = Nearest(at, Collecting) ?? Nearest(at, Awaiting);
            if (host != null && Collect(host, drop)) { taken++; }
        }
        Collecting.Clear(); Awaiting.Clear(); Drops.Clear();
    }

    /// <summary>A player-built, stationary chest that is no grave and that the player may open.</summary>
    private static bool Eligible(Container chest, Player player)
    {
        Piece piece = chest.GetComponentInParent<Piece>();
        return ChestCollectRules.Chest(
            true, piece != null && piece.IsPlacedByPlayer(),
            chest.GetComponentInParent<Ship>() != null || chest.GetComponentInParent<Vagon>() != null,
            chest.GetComponent<TombStone>() != null,
            chest.CheckAccess(player.GetPlayerID()) && (!chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position, 0f, false, false)),
            true);
    }

    private static Container Nearest(Vector3 at, List<Container> chests)
    {
        Container host = null; float best = float.MaxValue;
        foreach (Container chest in chests)
        {
            float d = (chest.transform.position - at).sqrMagnitude;
            if (ChestCollectRules.Within(d) && d < best) { best = d; host = chest; }
        }
        return host;
    }

    /// <summary>Moves a whole loose stack into the chest, or nothing.</summary>
    private static bool Collect(Container chest, ItemDrop drop)
    {
        ZNetView view = drop.m_nview;
        if (view == null || !view.IsValid()) return false;
        if (!ChestCollectRules.Loose(
            drop.m_autoPickup, drop.IsPiece(), drop.InTar(), drop.m_itemData.m_shared.m_questItem,
            Time.time - drop.m_spawnTime) || PickupRules.SwimmingFish(drop)) return false;  // fish are left for the user
        // Ownership is requested now and the drop is tried again on a later refresh.
        if (!view.IsOwner()) { drop.RequestOwn(); return false; }
        drop.Load();
        ItemDrop.ItemData item = drop.m_itemData;
        global::Inventory inv = chest.GetInventory();
        int stack = item.m_stack;
        // Fit is checked both before and after the access checks. Any failure leaves the drop
        // lying untouched.
        if (!Whole(inv, item, stack) || ContainerAccess.RefusedUnchanged(chest) || !ChestAccess.Ready(chest, false, false) || !Whole(inv, item, stack)) return false;
        // A refused add that still changed the stack saves the drop's new count.
        if (!inv.AddItem(item)) { if (item.m_stack != stack) drop.Save(); return false; }
        // The drop is destroyed only after the add succeeded, so the stack is never lost.
        ZNetScene.instance.Destroy(drop.gameObject);
        return true;
    }

    /// <summary>
    /// The whole stack must fit, counting free space on matching stacks, empty slots and the max
    /// stack size.
    /// </summary>
    private static bool Whole(global::Inventory inv, ItemDrop.ItemData item, int stack) =>
        inv != null && ChestCollectRules.Whole(stack, ChestAccessRules.Fits(
            stack, InventoryStackRules.FreeStackSpace(inv, item), inv.GetEmptySlots(), item.m_shared.m_maxStackSize));
}

/// <summary>Checks for collecting loose items into nearby chests.</summary>
public static class ChestCollectRules
{
    public const float Radius = 4f;
    public const float Delay = 5f;
    public const float Interval = 1f;
    public const int Budget = 4;

    /// <summary>
    /// Compared squared: 4 m gives 16 and passes, 4.1 m gives 16.81 and fails.
    /// </summary>
    public static bool Within(float distanceSquared) => distanceSquared <= Radius * Radius;
    public static bool Loose(bool autoPickup, bool piece, bool inTar, bool quest, float lyingSeconds) =>
        autoPickup && !piece && !inTar && !quest && lyingSeconds >= Delay;
    /// <summary>Switched on, player-built, not on a vehicle, no grave, accessible and direct.</summary>
    public static bool Chest(bool on, bool built, bool vehicle, bool grave, bool access, bool direct) =>
        on && built && !vehicle && !grave && access && direct;

    /// <summary>Nothing whole fits: leave it lying.</summary>
    public static bool Whole(int stack, int fits) => stack > 0 && fits >= stack;
}

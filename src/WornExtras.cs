/*
 * Keeps the local player's extra worn items in static state: a list of utility items beside the
 * game's own utility slot, one pack and a second trinket held through TrinketPair. It patches the
 * game's equip, unequip, equipped checks, status effects, set counts, modifiers, eitr
 * regeneration, weight, durability, load and save so these items count as worn. An equip passes
 * through a prefix that either places a utility or pack here or lets the game handle it, and an
 * unequip first tries to remove the item here. Tick reconciles the places every frame and sweeps
 * them against the inventory once a second. A Version counter is bumped on each change so All
 * rebuilds its cached item list only when something moved, and Local wipes the state when the
 * local player differs from its recorded owner.
 */
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CyriBex.Inventory
{
    // Worn items beyond the game's own equipment slots: extra utility items, a backpack
    // and a second trinket.
    public static class WornExtras
    {
        /// <summary>
        /// Copy of the worn places that Restore puts back; Capture fills it and ReadTrinket
        /// refreshes only its trinket part.
        /// </summary>
        internal sealed class Snapshot
        {
            internal ItemDrop.ItemData Pack;
            /// <summary>
            /// An array copy, so later changes to the live list do not alter the snapshot.
            /// </summary>
            internal ItemDrop.ItemData[] Utilities;
            internal ItemDrop.ItemData ExplicitSecond;
            internal ItemDrop.ItemData SecondTrinket;
            internal string TrinketDrop;
        }

        /// <summary>
        /// Extra utilities in slot order; index 0 is what Beside(0) hands out as the second utility
        /// and what Tick may promote into the game's own utility slot.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Utilities = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Effects this class added for extra items at the last refresh; EffectsAfter and Forget
        /// replace the set rather than clearing it.
        /// </summary>
        private static HashSet<StatusEffect> _effects = new HashSet<StatusEffect>();
        private static HashSet<StatusEffect> _native = new HashSet<StatusEffect>();
        /// <summary>
        /// Bumped on each change to the extra places; All compares it with _cached, and Touch lets
        /// other code force a rebuild.
        /// </summary>
        internal static int Version { get; private set; }
        internal static void Touch() { Version++; }
        private static Core.Setting<float> _count;
        /// <summary>
        /// Before Init binds the setting this reports one slot; afterwards UtilityRules derives the
        /// count from the slider value.
        /// </summary>
        public static int Count { get { return _count != null ? UtilityRules.Count(_count.Value) : 1; } }
        /// <summary>
        /// The player the stored places belong to; Local compares the local player against it by
        /// reference.
        /// </summary>
        private static Player _owner;
        private static ItemDrop.ItemData _pack;
        /// <summary>
        /// A utility explicitly placed in the second utility slot; Tick passes whether it heads the
        /// list to Promote, and it is cleared once it leaves the list.
        /// </summary>
        private static ItemDrop.ItemData _explicitSecond;
        /// <summary>
        /// Per thread, and set only for the duration of EquipUtilityDrop, which restores the
        /// previous value in finally so a nested call leaves the outer drop intact.
        /// </summary>
        [ThreadStatic] private static (ItemDrop.ItemData Item, Wear Where) _utilityDrop;

        // Counts equips currently routed through this class.
        private static int _equipping;
        // Set while the game unequips every item at once, or while a replaced stack is taken off.
        private static int _bulk;

        /// <summary>
        /// While true, Tick does nothing and the unequip prefix skips its check for packs that
        /// cannot come off.
        /// </summary>
        internal static bool Busy { get { return _equipping > 0 || _bulk > 0; } }

        /// <summary>
        /// The slider runs from 1 to 2 in steps of 1 with a default of 2, and is synced. A one-time
        /// migration follows: when an existing entry is found and the marker is still false, a
        /// stored value of 1 becomes 2, and the marker is then set whatever the value was. A player
        /// who chooses 1 afterwards keeps it.
        /// </summary>
        internal static Core.Setting<float> BindCount(SettingsPage page, ConfigFile config)
        {
            Core.Setting<float> setting = page.Slider("utility_slots", "Utility slots", 2f, 1f, 2f, 1f, SettingPolicy.Synced);
            ConfigEntry<float> old;
            if (!config.TryGetEntry("Settings", "utility_slots", out old)) return setting;
            ConfigEntry<bool> marker = config.Bind("Migrations", "utility_slots_2", false,
                "Done once: Utility slots still at the old default of 1 moved to 2.");
            if (marker.Value) return setting;
            if (old.Value == 1f) old.Value = 2f;
            marker.Value = true;
            return setting;
        }

        /// <summary>
        /// The setting is bound first so Count works before any patch runs; the ledger entry added
        /// last undoes everything registered here.
        /// </summary>
        public static void Init(SettingsPage page, ConfigFile config)
        {
            _count = BindCount(page, config);
            _count.Changed += Layout3.Reapply;
            // Both delegates answer only for the local player and give null for anyone else.
            ExtraEquipment.SecondUtility = delegate(Player player) { return Local(player) ? Beside(0) : null; };
            ExtraEquipment.SecondTrinket = delegate(Player player) { return Local(player) ? TrinketPair.Current : null; };
            Harmony harmony = new Harmony("miteren.cyribex.inventory.worn");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "inventory worn extras");
            // Teardown removes extra-item effects from the owner unless the game's own equipment
            // also holds them, then drops all state and zeroes both counters so a later Init
            // starts from nothing.
            Ledger.Add("inventory worn extras state", delegate
            {
                if (_count != null) _count.Changed -= Layout3.Reapply;
                _count = null;
                ExtraEquipment.SecondUtility = null;
                ExtraEquipment.SecondTrinket = null;
                Player p = Player.m_localPlayer;
                if (p != null && (object)p == (object)_owner)
                    foreach (StatusEffect stale in _effects)
                        if (!_native.Contains(stale))
                        {
                            p.m_equipmentStatusEffects.Remove(stale);
                            p.GetSEMan().RemoveStatusEffect(stale.NameHash(), true);
                        }
                Forget();
                _owner = null;
                _equipping = _bulk = 0;
            });
        }

        /// <summary>
        /// Drops references without touching the items' m_equipped flags; the Version bump
        /// invalidates All's cache.
        /// </summary>
        private static void Forget()
        {
            Backpack.ForgetRows();
            _pack = null;
            Utilities.Clear();
            _explicitSecond = null;
            TrinketPair.Forget();
            _effects = new HashSet<StatusEffect>();
            _native = new HashSet<StatusEffect>();
            Version++;
        }

        /// <summary>
        /// True only for the local player. A different local player object than the recorded owner
        /// wipes the stored places first, so stale items from an earlier player never leak to a new
        /// one.
        /// </summary>
        private static bool Local(Humanoid h)
        {
            Player m = Player.m_localPlayer;
            if (m == null || (object)h != m) return false;
            if ((object)m != (object)_owner)
            {
                Forget();
                _owner = m;
            }
            return true;
        }

        /// <summary>
        /// These readers return null, -1 or false for anyone but the local player, and each call
        /// can trigger the owner check in Local.
        /// </summary>
        internal static ItemDrop.ItemData Pack { get { return Local(Player.m_localPlayer) ? _pack : null; } }
        internal static ItemDrop.ItemData Beside(int index)
        {
            return Local(Player.m_localPlayer) && index >= 0 && index < Utilities.Count ? Utilities[index] : null;
        }
        internal static bool UtilitySlotFree(Player player)
        {
            // AutoEquipRules decides from whether the game's utility slot is empty, how many
            // extras are worn, and the allowed count.
            return Local(player) && AutoEquipRules.UtilitySlotFree(player.m_utilityItem == null, Utilities.Count, Count);
        }
        internal static int IndexOf(ItemDrop.ItemData item) { return item != null && Local(Player.m_localPlayer) ? Utilities.IndexOf(item) : -1; }
        internal static bool Has(ItemDrop.ItemData item)
        {
            return item != null && Local(Player.m_localPlayer) && (item == _pack || Utilities.Contains(item));
        }

        /// <summary>
        /// Shared cache returned by All; callers only read it. _drain holds the same items as an
        /// array for Drain.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Cache = new List<ItemDrop.ItemData>();
        private static ItemDrop.ItemData[] _drain = Array.Empty<ItemDrop.ItemData>();
        private static int _cached = -1;
        /// <summary>
        /// Rebuilds only when Version has moved since the last build. Order is extra utilities,
        /// then pack, then second trinket; with two utilities, a pack and no trinket the list holds
        /// three items.
        /// </summary>
        private static List<ItemDrop.ItemData> All()
        {
            if (_cached == Version) return Cache;
            Cache.Clear();
            Cache.AddRange(Utilities);
            if (_pack != null) Cache.Add(_pack);
            if (TrinketPair.Current != null) Cache.Add(TrinketPair.Current);
            _drain = Cache.ToArray();
            _cached = Version;
            return Cache;
        }

        internal static Snapshot Capture()
        {
            // Pack goes through the property, so a snapshot taken while not local records no pack.
            Snapshot snapshot = new Snapshot { Pack = Pack, Utilities = Utilities.ToArray(), ExplicitSecond = _explicitSecond };
            ReadTrinket(snapshot);
            return snapshot;
        }
        /// <summary>
        /// Separate from Capture so the trinket part can be refreshed on an existing snapshot.
        /// </summary>
        internal static void ReadTrinket(Snapshot snapshot)
        {
            snapshot.SecondTrinket = TrinketPair.Current;
            snapshot.TrinketDrop = TrinketPair.DropSlot;
        }
        internal static void ApplyTrinket(Snapshot snapshot)
        {
            // A null snapshot is ignored.
            if (snapshot != null) TrinketPair.RestoreHeld(snapshot.SecondTrinket, snapshot.TrinketDrop);
        }

        // Equipping an item dropped onto a belt slot goes through hand equipment, with the
        // dropped item and its slot remembered for the routing below.
        internal static EquipResult EquipUtilityDrop(Player player, ItemDrop.ItemData item, Wear wear)
        {
            (ItemDrop.ItemData Item, Wear Where) previous = _utilityDrop;
            // The drop is visible to the equip prefix through _utilityDrop while hand equipment
            // performs the equip.
            _utilityDrop = (item, wear);
            try { return HandEquipment.Current.Equip(player, item, HandRole.Use); }
            finally { _utilityDrop = previous; }
        }
        // Takes off a replaced stack through the game's own unequip while marked as busy.
        internal static void UnequipCompensation(Player player, ItemDrop.ItemData item)
        {
            // Raising _bulk makes Busy true, so the unequip prefix does not refuse the stack
            // because of its pack check.
            _bulk++;
            try { player.UnequipItem(item, false); }
            finally { _bulk--; }
        }

        internal static void Restore(Snapshot snapshot)
        {
            if (snapshot == null) return;
            // For a non-local player only the trinket part is reapplied; the other places are left
            // as they are.
            if (!Local(Player.m_localPlayer)) { ApplyTrinket(snapshot); return; }
            _pack = snapshot.Pack;
            Utilities.Clear();
            Utilities.AddRange(snapshot.Utilities);
            _explicitSecond = snapshot.ExplicitSecond;
            ApplyTrinket(snapshot);
            Version++;
        }

        private static bool Utility(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility;
        }

        /// <summary>
        /// Replacing _pack does not take the previous pack off; Route calls TakeOff before this.
        /// SetupEquipment runs after the Version bump so the game's refresh already sees the new
        /// item.
        /// </summary>
        private static void Add(Player p, ItemDrop.ItemData item, bool pack)
        {
            if (pack) _pack = item;
            else Utilities.Add(item);
            item.m_equipped = true;
            Version++;
            p.SetupEquipment();
        }

        /// <summary>
        /// The second trinket is tried first. False means the item is in no extra place, so the
        /// caller lets the game handle it; passing setup false lets a caller run SetupEquipment
        /// once after several changes.
        /// </summary>
        private static bool Remove(Player p, ItemDrop.ItemData item, bool setup = true)
        {
            if (TrinketPair.Release(p, item, setup)) return true;
            if (item != _pack && !Utilities.Contains(item)) return false;
            if (item == _pack) _pack = null;
            Utilities.Remove(item);
            if (item == _explicitSecond) _explicitSecond = null;
            item.m_equipped = false;
            Version++;
            if (setup) p.SetupEquipment();
            return true;
        }

        /// <summary>
        /// Removes without setup; a pack found in neither extra place but held in the game's
        /// utility slot is cleared from there directly.
        /// </summary>
        private static void TakeOff(Player p, ItemDrop.ItemData pack)
        {
            if (Remove(p, pack, false)) return;
            // A pack still held in the game's utility slot is cleared there, without setup.
            if (p.m_utilityItem != pack) return;
            p.m_utilityItem = null;
            pack.m_equipped = false;
            Version++;
        }

        // Takes every pack in the inventory off, wherever it is worn.
        internal static void DisablePacks(Player p)
        {
            // Setup runs only when some pack was actually worn somewhere; with no pack worn the
            // pass changes nothing.
            bool changed = false;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                if (Backpack.Is(item))
                {
                    changed |= item.m_equipped || _pack == item || p.m_utilityItem == item;
                    if (_pack == item) _pack = null;
                    if (p.m_utilityItem == item) p.m_utilityItem = null;
                    Utilities.Remove(item);
                    item.m_equipped = false;
                }
            if (!changed) return;
            Version++;
            p.SetupEquipment();
        }

        private static bool CanWear(Player p, ItemDrop.ItemData item)
        {
            // The item must still be in the inventory and pass the slot rules in Slots.
            return p.GetInventory().ContainsItem(item) && Slots.CanWear(p, item);
        }

        internal static void Tick(Player p)
        {
            // Skipped for other players, the dead, and while an equip or bulk unequip is in
            // progress, so it never rearranges places mid-operation.
            if (!Local(p) || p.IsDead() || Busy) return;
            bool changed = false;
            if (Time.unscaledTime >= _next)
            {
                // Uses unscaled time so pausing or changing time scale does not stop the
                // once-a-second sweep.
                _next = Time.unscaledTime + 1f;
                // Once a second: packs come off while unavailable, and the worn lists are swept.
                if (!PackAvailability.Enabled) DisablePacks(p);
                changed = Sweep(p);
            }
            // A pack that reached a utility place by any route moves to the pack slot.
            ItemDrop.ItemData pack = Backpack.Is(p.m_utilityItem) ? p.m_utilityItem : Utilities.Find(Backpack.Is);
            // A pack found in the game's utility slot or in the extra list leaves it. If another
            // pack already fills the pack slot, the found one only loses its equipped flag and is
            // worn nowhere.
            if (pack != null)
            {
                if (pack == p.m_utilityItem) p.m_utilityItem = null;
                else Utilities.Remove(pack);
                if (_pack == null) _pack = pack;
                else if (_pack != pack) pack.m_equipped = false;
                changed = true;
            }
            // The first extra utility may move into a free native utility slot.
            if (UtilityRules.Promote(p.m_utilityItem == null, Utilities.Count,
                Utilities.Count > 0 && Utilities[0] == _explicitSecond))
            {
                // Promotion moves the first extra into the empty game slot and shifts the rest
                // down one place.
                p.m_utilityItem = Utilities[0];
                Utilities.RemoveAt(0);
                changed = true;
            }
            // Utilities beyond the allowed count are taken off.
            int keep = UtilityRules.Keep(Utilities.Count, Count);
            // Removes from the end, so the earliest placed utilities are kept.
            while (Utilities.Count > keep)
            {
                ItemDrop.ItemData overflow = Utilities[Utilities.Count - 1];
                Utilities.RemoveAt(Utilities.Count - 1);
                overflow.m_equipped = false;
                changed = true;
            }
            // Keeps the explicit second slot from pointing at an item no longer worn here.
            if (_explicitSecond != null && !Utilities.Contains(_explicitSecond)) _explicitSecond = null;
            // SetupEquipment runs only when a step changed something, so a stable Tick costs no
            // equipment refresh.
            if (!changed) return;
            Version++;
            p.SetupEquipment();
        }

        // Drops worn items that left the inventory and places worn utilities that no slot holds.
        private static bool Sweep(Player p)
        {
            global::Inventory inventory = p.GetInventory();
            bool changed = false;
            if (p.m_utilityItem != null && !inventory.ContainsItem(p.m_utilityItem))
            {
                p.m_utilityItem.m_equipped = false;
                p.m_utilityItem = null;
                changed = true;
            }
            if (_pack != null && !inventory.ContainsItem(_pack))
            {
                _pack.m_equipped = false;
                _pack = null;
                changed = true;
            }
            // PackSlotRules picks the pack from the inventory's packs and their equipped flags;
            // when the pick differs from the current one it takes over the slot.
            ItemDrop.ItemData pack = PackSlotRules.Restore(_pack, inventory.GetAllItems(), Backpack.Is, item => item.m_equipped);
            if (pack != _pack) { _pack = pack; changed = true; }
            // The pack in the slot is always flagged equipped after this point.
            if (_pack != null && !_pack.m_equipped)
            {
                _pack.m_equipped = true;
                changed = true;
            }
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = Utilities.Count - 1; i >= 0; i--)
                if (!inventory.ContainsItem(Utilities[i]))
                {
                    Utilities[i].m_equipped = false;
                    Utilities.RemoveAt(i);
                    changed = true;
                }
            if (TrinketPair.Sweep(p)) changed = true;
            // A utility that is worn but claimed by no slot is placed again or taken off.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Only worn utilities that none of the game's utility slot, the pack slot or the
                // extra list claims are handled.
                if (!item.m_equipped || !Utility(item) || item == p.m_utilityItem || item == _pack
                    || Utilities.Contains(item)) continue;
                changed = true;
                bool isPack = Backpack.Is(item);
                // A second pack comes off while another one is worn.
                if (isPack && Backpack.Worn(p) != null) { item.m_equipped = false; continue; }
                if (isPack) { _pack = item; continue; }
                // Example: with the game slot full, no extras and a count of 2, UtilityRules picks
                // Extra and the item joins the list; a result that is neither Native nor Extra
                // takes it off.
                switch (UtilityRules.Equip(p.m_utilityItem == null, Utilities.Count, Count))
                {
                    case Wear.Native: p.m_utilityItem = item; break;
                    case Wear.Extra: Utilities.Add(item); break;
                    default: item.m_equipped = false; break;
                }
            }
            return changed;
        }

        /// <summary>
        /// Starts at zero, so the first Tick after loading sweeps immediately.
        /// </summary>
        private static float _next;

        // Only routes the cases the extra slots add; everything else reaches the game untouched.
        private static class Patches
        {
            /// <summary>
            /// Carries from prefix to finalizer whether _equipping was raised and the bag equip
            /// that was begun.
            /// </summary>
            private struct EquipState
            {
                internal bool Entered;
                internal Slots.BagEquip Bag;
            }

            /// <summary>
            /// When another prefix has already skipped the original, this one also skips and leaves
            /// __result alone. _equipping is raised before routing and lowered only by the
            /// finalizer, so it stays balanced even when routing throws.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyPrefix]
            private static bool Equipping(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result, out EquipState __state, bool __runOriginal = true)
            {
                __state = new EquipState();
                if (!__runOriginal) return false;
                if (!Local(__instance)) return true;
                __state.Entered = true;
                _equipping++;
                try
                {
                    Player p = (Player)__instance;
                    // A bag equip is begun only when equip effects are requested and Layout3 is
                    // active; the finalizer finishes it after a successful equip.
                    if (triggerEquipEffects && Layout3.Active) __state.Bag = Slots.BagEquip.Begin(p, item);
                    return Route(p, item, triggerEquipEffects, ref __result);
                }
                catch (Exception e)
                {
                    // A dropped belt item or a pack is refused when routing fails;
                    // anything else falls to the game.
                    if (item == _utilityDrop.Item || Backpack.Is(item)) { __result = false; return false; }
                    // Warned once per exception type.
                    MwLog.WarnOnce("worn:equip:" + e.GetType().Name, "Worn slot choice skipped; the game wears the item its own way (" + e.GetType().Name + ")");
                    return true;
                }
            }

            /// <summary>
            /// Returns true to let the game's EquipItem run, or false with __result set when the
            /// item was handled or refused here.
            /// </summary>
            private static bool Route(Player p, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
            {
                // A worn utility whose slot equip is deferred while storage is active is reported
                // as equipped without changes.
                if (Slots.StorageActive && Utility(item) && !Backpack.Is(item) && item.m_equipped
                    && PlayerInventoryPersistence.DefersSlotEquip(p))
                { __result = true; return false; }
                if (TrinketPair.Handle(p, item, triggerEquipEffects, ref __result)) return false;
                // Packs are refused while they are unavailable.
                if (Backpack.Is(item) && !PackAvailability.Enabled) { item.m_equipped = false; __result = false; return false; }
                // A pack worn again returns to the pack slot.
                if (Backpack.Is(item) && PackSlotRules.Rewear(_pack, p.m_utilityItem, item, pack =>
                {
                    // A pack sitting in the game's utility slot leaves it before Add puts it in
                    // the pack slot.
                    if (p.m_utilityItem == pack) p.m_utilityItem = null;
                    Add(p, pack, true);
                })) { __result = true; return false; }
                // Only utilities that are not equipped yet are routed.
                if (!Utility(item) || p.IsItemEquiped(item)) return true;
                // Only packs get a currently worn pack looked up; for other utilities wornPack
                // stays null.
                bool isPack = Backpack.Is(item);
                // An item dropped onto a belt slot brings the slot it was dropped on.
                bool vanishing = item == _utilityDrop.Item;
                // A worn utility saved in the second utility slot is routed back there.
                bool rerouted = !isPack && !vanishing && item.m_equipped
                    && item.m_customData.TryGetValue("mw.inventory.slot", out string kept) && kept == UtilityRules.SlotKey(1);
                ItemDrop.ItemData wornPack = isPack ? Backpack.Worn(p) : null;
                ItemDrop.ItemData displaced = null;
                bool explicitSecond = false;
                Wear where;
                // The pack can go only where no pack is worn yet or the new pack's rows fit, as
                // reported by Backpack.Fits.
                if (isPack) where = UtilityRules.EquipPack(Slots.Active, wornPack == null || Backpack.Fits(p, Backpack.RowsOf(item), wornPack), true, 0, Count);
                else
                {
                    (Wear Wear, ItemDrop.ItemData Displaced, bool explicitSecondSlot) routed = UtilityRules.Route<ItemDrop.ItemData>(
                        vanishing ? (Wear?)_utilityDrop.Where : (Wear?)null, rerouted, p.m_utilityItem, Utilities, Count);
                    where = routed.Wear;
                    // Set when the route chose the second utility slot by name; the new item then
                    // becomes _explicitSecond.
                    explicitSecond = routed.explicitSecondSlot;
                    // A swap is refused when the displaced utility is blocked from coming off by
                    // Backpack.Blocked.
                    if (where == Wear.Swap && Backpack.Blocked(p, routed.Displaced, false)) where = Wear.Refuse;
                    // The displaced item is only kept when the new item goes to an extra slot;
                    // otherwise the game handles its own slot.
                    if (where == Wear.Extra) displaced = routed.Displaced;
                }
                // Refusal shows the full message and clears the drag so the dragged item returns.
                if (where == Wear.Refuse)
                {
                    Backpack.Full(p);
                    Backpack.ClearDrag();
                    __result = false;
                    return false;
                }
                // For extra slots this class owns the refusal; in any other case the game performs
                // its own checks.
                if (!CanWear(p, item))
                {
                    if (where == Wear.Extra) { __result = false; return false; }
                    return true;
                }
                // Equip checks may refuse before anything is taken off.
                if (where == Wear.Extra)
                {
                    // Checked against the displaced utility, or for a pack against the worn pack,
                    // before anything comes off.
                    string refusal = EquipChecks.Current.Refusal(item, displaced ?? wornPack);
                    if (refusal != null)
                    {
                        p.Message(MessageHud.MessageType.Center, refusal);
                        __result = false;
                        return false;
                    }
                }
                // The worn pack comes off first when it is outside the game's utility slot
                // or the new item goes to an extra slot.
                if (wornPack != null && wornPack != p.m_utilityItem) TakeOff(p, wornPack);
                else if (wornPack != null && where == Wear.Extra) TakeOff(p, wornPack);
                // Native and swap equips continue in the game once any worn pack is off.
                if (where != Wear.Extra) return true;
                // The displaced utility leaves its extra slot before the new item is added.
                if (displaced != null) Remove(p, displaced, false);
                // Set before Add so the later SetupEquipment already sees the explicit second
                // slot.
                if (explicitSecond) _explicitSecond = item;
                Add(p, item, isPack);
                // Equip effects play only for a player in the world, not in the start menu.
                if (p.m_visEquipment && p.m_visEquipment.m_isPlayer
                    && FejdStartup.instance == null)
                    item.m_shared.m_equipEffect.Create(p.transform.position + Vector3.up,
                        p.transform.rotation, null, 1f, -1, p.GetZDOID());
                // Equip effects play here because returning false skips the game's own equip.
                if (triggerEquipEffects) p.TriggerEquipEffect(item);
                __result = true;
                return false;
            }

            /// <summary>
            /// After each equipment refresh the worn pack's prefab name, or null, is passed to
            /// PackWorn with the flag false.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupEquipment)), HarmonyPostfix]
            private static void Publish(Humanoid __instance)
            {
                if (!Local(__instance)) return;
                PackWorn.Set((Player)__instance, Backpack.Worn((Player)__instance)?.m_dropPrefab?.name, false);
            }

            /// <summary>
            /// Runs after other load postfixes; it publishes the pack with the flag true and lets
            /// TrinketPair sweep its state.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.Load)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Loaded(Player __instance)
            {
                if (!Local(__instance)) return;
                PackWorn.Set(__instance, Backpack.Worn(__instance)?.m_dropPrefab?.name, true);
                TrinketPair.Sweep(__instance);
            }

            /// <summary>
            /// Runs even when the equip threw, so the counter raised by the prefix always comes
            /// back down.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyFinalizer]
            private static void Equipped(Humanoid __instance, ItemDrop.ItemData item, bool __result, EquipState __state, Exception __exception)
            {
                if (!__state.Entered) return;
                if (_equipping > 0) _equipping--;
                if (!__result || __exception != null) return;
                // The bag equip is finished only for an equip that succeeded without an exception.
                __state.Bag.Finish((Player)__instance, item);
            }

            /// <summary>
            /// The pack check is skipped while Busy, so bulk unequips and compensation can take
            /// packs off.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem)), HarmonyPrefix]
            private static bool Unequipping(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (item == null || !Local(__instance)) return true;
                Player p = (Player)__instance;
                try
                {
                    if (!Busy && Backpack.Blocked(p, item, false))
                    {
                        if (!Backpack.Quiet) Backpack.Full(p);
                        Backpack.ClearDrag();
                        return false;
                    }
                    // Items in no extra place fall through to the game's own unequip.
                    if (!Remove(p, item)) return true;
                    // Removal skips the game's method, so the unequip effect and trigger are
                    // played here.
                    item.m_shared.m_unequipEffect.Create(p.transform.position, Quaternion.identity, null, 1f, -1, p.GetZDOID());
                    if (triggerEquipEffects) p.TriggerEquipEffect(item);
                    return false;
                }
                catch (Exception e)
                {
                    // A pack stays on when taking it off failed; anything else falls to the game.
                    if (Backpack.Is(item)) return false;
                    MwLog.WarnOnce("worn:unequip:" + e.GetType().Name, "Worn slot unequip skipped; the game takes the item off its own way (" + e.GetType().Name + ")");
                    return true;
                }
            }

            /// <summary>
            /// Only turns false into true, for the pack, an extra utility or the second trinket.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped), new Type[] { typeof(ItemDrop.ItemData) }), HarmonyPostfix]
            private static void IsEquipped(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (__result || item == null || !Local(__instance)) return;
                if (item == _pack || Utilities.Contains(item) || item == TrinketPair.Current) __result = true;
            }

            /// <summary>
            /// Matches by shared item name, so another copy of any item worn in an extra place
            /// counts as that type being equipped.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemTypeEquiped)), HarmonyPostfix]
            private static void IsTypeEquipped(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (__result || item == null || !Local(__instance)) return;
                foreach (ItemDrop.ItemData other in All())
                    if (other.m_shared.m_name == item.m_shared.m_name) { __result = true; return; }
            }

            /// <summary>
            /// __state records whether _bulk was raised, so the finalizer lowers it only then.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems)), HarmonyPrefix]
            private static void AllOff(Humanoid __instance, out bool __state)
            {
                __state = Local(__instance);
                if (__state) _bulk++;
            }
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems)), HarmonyPostfix]
            private static void AllOffDone(Humanoid __instance)
            {
                // After the game clears its own slots, the extra places are cleared too and setup
                // runs once; with nothing worn here it returns early.
                if (!Local(__instance) || _pack == null && Utilities.Count == 0 && TrinketPair.Current == null) return;
                foreach (ItemDrop.ItemData item in Utilities) item.m_equipped = false;
                if (_pack != null) _pack.m_equipped = false;
                if (TrinketPair.Current != null) TrinketPair.Current.m_equipped = false;
                TrinketPair.Forget();
                _pack = null;
                Utilities.Clear();
                _explicitSecond = null;
                Version++;
                ((Player)__instance).SetupEquipment();
            }
            /// <summary>
            /// A finalizer, so _bulk comes back down even if the unequip throws.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems)), HarmonyFinalizer]
            private static void AllOffEnd(bool __state) { if (__state && _bulk > 0) _bulk--; }

            // Extra slot items only: the vanilla slots keep the game's own effect handling.
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects)), HarmonyPrefix]
            private static void EffectsBefore(Humanoid __instance)
            {
                if (!Local(__instance)) return;
                foreach (StatusEffect se in _effects) __instance.m_equipmentStatusEffects.Remove(se);
            }
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects)), HarmonyPostfix]
            private static void EffectsAfter(Humanoid __instance)
            {
                if (!Local(__instance)) return;
                // Effects the extra items want now: each item's equip effect plus its set effect
                // when the set is complete.
                HashSet<StatusEffect> wanted = new HashSet<StatusEffect>();
                // A throw here must not break the game's own equipment update.
                try
                {
                    foreach (ItemDrop.ItemData item in All())
                    {
                        if (item.m_shared.m_equipStatusEffect) wanted.Add(item.m_shared.m_equipStatusEffect);
                        if (__instance.HaveSetEffect(item)) wanted.Add(item.m_shared.m_setStatusEffect);
                    }
                    SEMan se = __instance.GetSEMan();
                    // An old effect is removed only when no extra item still wants it and the
                    // game's own equipment does not hold it too.
                    foreach (StatusEffect old in _effects)
                        if (old && !wanted.Contains(old) && !__instance.m_equipmentStatusEffects.Contains(old))
                            se.RemoveStatusEffect(old.NameHash(), false);
                    foreach (StatusEffect add in wanted)
                        if (!se.HaveStatusEffect(add.NameHash())) se.AddStatusEffect(add, false, 0, 0f, -1);
                }
                catch (Exception e)
                {
                    MwLog.WarnOnce("worn:effects:" + e.GetType().Name, "Status effects of items worn beside the game's slots were not refreshed (" + e.GetType().Name + ")");
                }
                // Assigned even after an exception, so _effects then holds only what was gathered
                // before the throw.
                _effects = wanted;
                _native = new HashSet<StatusEffect>(__instance.m_equipmentStatusEffects);
                // The union keeps the game's set including extra effects until the next refresh
                // strips them again.
                __instance.m_equipmentStatusEffects.UnionWith(wanted);
            }

            /// <summary>
            /// Example: two set pieces in the game's slots give 2, and a second trinket from the
            /// same set raises it to 3.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetSetCount)), HarmonyPostfix]
            private static void SetCount(Humanoid __instance, string setName, ref int __result)
            {
                if (!Local(__instance)) return;
                foreach (ItemDrop.ItemData item in All()) if (item.m_shared.m_setName == setName) __result++;
            }

            /// <summary>
            /// Returns early when nothing is worn here. WornModifierRules gives one reader per
            /// modifier field, and each extra item's values are added on top of the game's totals;
            /// the loop stops at the shorter of values and readers.
            /// </summary>
            [HarmonyPatch(typeof(Player), "UpdateModifiers"), HarmonyPostfix]
            private static void Modifiers(Player __instance)
            {
                if (!Local(__instance) || _pack == null && Utilities.Count == 0 && TrinketPair.Current == null) return;
                FieldInfo[] fields = Player.s_equipmentModifierSourceFields;
                float[] values = __instance.m_equipmentModifierValues;
                if (fields == null || values == null) return;
                // Readers for the game's modifier fields add each extra item's values.
                Func<ItemDrop.ItemData.SharedData, float>[] readers = WornModifierRules.Readers(fields);
                foreach (ItemDrop.ItemData item in All())
                    for (int i = 0; i < values.Length && i < readers.Length; i++)
                        values[i] += readers[i](item.m_shared);
            }

            /// <summary>
            /// Adds each extra item's eitr regeneration modifier to the game's total.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentEitrRegenModifier)), HarmonyPostfix]
            private static void EitrRegen(Player __instance, ref float __result)
            {
                if (!Local(__instance)) return;
                foreach (ItemDrop.ItemData item in All()) __result += item.m_shared.m_eitrRegenModifier;
            }

            /// <summary>
            /// Extra items weigh the same as in the game's slots, so carry weight includes them.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetEquipmentWeight)), HarmonyPostfix]
            private static void Weight(Humanoid __instance, ref float __result)
            {
                if (!Local(__instance)) return;
                foreach (ItemDrop.ItemData item in All()) __result += item.m_shared.m_weight;
            }

            // Items worn in the extra places lose durability like the game's own equipment.
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipment)), HarmonyPostfix]
            private static void Drain(Humanoid __instance, float dt)
            {
                // Returns early when nothing is worn here. All is called only to rebuild _drain
                // when Version changed, and the loop walks that array.
                if (!Local(__instance) || _pack == null && Utilities.Count == 0 && TrinketPair.Current == null) return;
                All();
                foreach (ItemDrop.ItemData item in _drain)
                    if (item.m_shared.m_useDurability) __instance.DrainEquipedItemDurability(item, dt);
            }

            /// <summary>
            /// Runs near the start of Save and its finalizer last, so the second trinket reads as
            /// not equipped throughout the save. __state is true only when the flag was actually
            /// cleared.
            /// </summary>
            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.Save)), HarmonyPrefix, HarmonyPriority(Priority.First + 1)]
            private static void HideSecondTrinket(global::Inventory __instance, out bool __state)
            {
                __state = false;
                Player p = Player.m_localPlayer;
                ItemDrop.ItemData second = TrinketPair.Current;
                if (p == null || second == null || p.GetInventory() != __instance || !second.m_equipped) return;
                // The second trinket is saved as not equipped; it is marked equipped again after saving.
                second.m_equipped = false;
                __state = true;
            }
            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.Save)), HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static Exception ShowSecondTrinket(bool __state, Exception __exception)
            {
                // The exception is returned unchanged, so a failed save still throws after the
                // flag is restored.
                if (__state && TrinketPair.Current != null) TrinketPair.Current.m_equipped = true;
                return __exception;
            }
        }
    }
}

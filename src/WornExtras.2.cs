/*
 * Keeps extra worn items for the local player beside the game's own slots: a list of additional
 * utility items, one worn pack, and the second trinket held by TrinketPair. Harmony patches on
 * Humanoid and Player route equip and unequip calls into this state. They then add those items to
 * equipped checks, set counts, status effects, modifiers, eitr regen, weight, durability drain and
 * saving. Tick runs a once-per-second Sweep against the inventory and normalises the slots on
 * every call it does not skip. All state belongs to one Player instance, and Version invalidates
 * the cached combined list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static class WornExtras
    {
        /// <summary>
        /// Extra utility items worn beyond the native m_utilityItem slot, in order. Index 0 is the
        /// one Tick may move into the native slot.
        /// </summary>
        static readonly List<ItemDrop.ItemData> Utilities = new List<ItemDrop.ItemData>();
        static Setting<float> _count;
        static Player _owner;
        /// <summary>
        /// _effects holds the status effects this class last added for its items. _native holds the
        /// game's own equipment effects recorded at the same moment, so cleanup spares an effect
        /// both hold.
        /// </summary>
        static HashSet<StatusEffect> _effects = new HashSet<StatusEffect>();
        static HashSet<StatusEffect> _native = new HashSet<StatusEffect>();
        static ItemDrop.ItemData _pack;
        /// <summary>
        /// The extra placed by a drop. Tick tells UtilityRules.Promote whether it sits at index 0,
        /// and clears it once it leaves the list.
        /// </summary>
        static ItemDrop.ItemData _explicitSecond;
        static readonly List<ItemDrop.ItemData> Cache = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Array copy of Cache made with each rebuild, so Drain iterates a fixed snapshot rather
        /// than the list.
        /// </summary>
        static ItemDrop.ItemData[] _drain = Array.Empty<ItemDrop.ItemData>();
        /// <summary>
        /// The Version the cache was built for. Because -1 never equals the starting Version of 0,
        /// the first All() call always builds.
        /// </summary>
        static int _cached = -1;
        /// <summary>
        /// Item and chosen wear of a utility drop in progress, read by the EquipItem prefix. It is
        /// ThreadStatic, so a drop on one thread is not seen by an equip on another.
        /// </summary>
        [ThreadStatic] static (ItemDrop.ItemData Item, Wear Wear) _utilityDrop;
        /// <summary>
        /// _equipping counts open local EquipItem calls. _bulk counts UnequipAllItems runs and
        /// compensation unequips.
        /// </summary>
        static int _equipping;
        static int _bulk;
        static float _next;
        /// <summary>
        /// Bumped on every change to the tracked slots. Touch lets other code force All() to
        /// rebuild.
        /// </summary>
        internal static int Version { get; private set; }
        internal static void Touch() => Version++;

        /// <summary>Utility slots the setting allows; one while it is unset.</summary>
        public static int Count
            => _count == null ? 1 : UtilityRules.Count(_count.Value);

        /// <summary>
        /// While Busy, Tick returns early and Unequipping skips its pack block check.
        /// </summary>
        internal static bool Busy => _equipping > 0 || _bulk > 0;

        public static void Init(SettingsPage page)
        {
            // Registers the utility-slot slider. Its changes relayout the panels through
            // Layout3.Reapply.
            _count = page.Slider("utility_slots", "Utility slots", 1, 1, 2, 1, SettingPolicy.Required);
            _count.Changed += Layout3.Reapply;
            var harmony = new Harmony("miteren.cyribex.inventory.worn");
            // PatchAll on the nested Patches class applies each Harmony hook below.
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "inventory worn extras");
            // Cleanup registered with Ledger: it unhooks the slider and strips the status effects
            // this class added, leaving any the game also held in _native. It then forgets every
            // tracked item and zeroes both counters.
            Ledger.Add("inventory worn extras state", () =>
            {
                if (_count != null) _count.Changed -= Layout3.Reapply;
                _count = null;
                var player = Player.m_localPlayer;
                // Effects are stripped only when the local player is still the owner of this
                // state.
                if (player != null && player == _owner)
                    foreach (var effect in _effects)
                        if (!_native.Contains(effect))
                        {
                            player.m_equipmentStatusEffects.Remove(effect);
                            player.GetSEMan().RemoveStatusEffect(effect.NameHash(), true);
                        }
                Forget();
                _owner = null;
                _equipping = _bulk = 0;
            });
        }

        /// <summary>
        /// Clears every tracked slot and both effect sets, and bumps Version. It leaves m_equipped
        /// flags alone and calls no SetupEquipment.
        /// </summary>
        static void Forget()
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
        /// Every entry point checks this first: it is true only for the current local player. A new
        /// player instance first has the old owner's state forgotten and is then adopted as owner,
        /// so items never carry across instances.
        /// </summary>
        static bool Local(Humanoid h)
        {
            var player = Player.m_localPlayer;
            if (player == null || (Humanoid)player != h) return false;
            if (player != _owner) { Forget(); _owner = player; }
            return true;
        }

        /// <summary>
        /// Pack, Beside, IndexOf and Has all go through Local, so for anyone else they return null,
        /// -1 or false. Calling them may also reset state after a player change.
        /// </summary>
        internal static ItemDrop.ItemData Pack => Local(Player.m_localPlayer) ? _pack : null;
        internal static ItemDrop.ItemData Beside(int index)
            => Local(Player.m_localPlayer) && index >= 0 && index < Utilities.Count ? Utilities[index] : null;
        /// <summary>
        /// Hands AutoEquipRules whether the native slot is empty, how many extras are in use and
        /// how many are allowed.
        /// </summary>
        internal static bool UtilitySlotFree(Player player)
            => Local(player) && AutoEquipRules.UtilitySlotFree(player.m_utilityItem == null, Utilities.Count, Count);
        internal static int IndexOf(ItemDrop.ItemData item)
            => item != null && Local(Player.m_localPlayer) ? Utilities.IndexOf(item) : -1;
        internal static bool Has(ItemDrop.ItemData item)
            => item != null && Local(Player.m_localPlayer) && (item == _pack || Utilities.Contains(item));

        /// <summary>
        /// Combined view of the extra utilities, then the pack, then the second trinket. It is
        /// rebuilt only when Version moved since the last build. Callers get the shared Cache
        /// instance, so it must not be kept across changes.
        /// </summary>
        static List<ItemDrop.ItemData> All()
        {
            if (_cached == Version) return Cache;
            Cache.Clear();
            Cache.AddRange(Utilities);
            if (_pack != null) Cache.Add(_pack);
            if (TrinketPair.Current != null) Cache.Add(TrinketPair.Current);
            _drain = Cache.ToArray(); _cached = Version;
            return Cache;
        }

        /// <summary>
        /// Copy of the slot state that Capture takes and Restore puts back; the trinket pair is not
        /// part of it.
        /// </summary>
        internal sealed class Snapshot
        {
            internal ItemDrop.ItemData Pack;
            internal ItemDrop.ItemData[] Utilities;
            internal ItemDrop.ItemData ExplicitSecond;
        }

        /// <summary>
        /// Copies the utilities into a fresh array, so later list changes leave the snapshot
        /// intact. Pack is read through Local.
        /// </summary>
        internal static Snapshot Capture() => new Snapshot
        {
            Pack = Pack,
            Utilities = Utilities.ToArray(),
            ExplicitSecond = _explicitSecond
        };

        /// <summary>
        /// Equips a dropped utility item with a wear already chosen: the EquipItem prefix reads
        /// _utilityDrop instead of choosing its own. The previous value comes back in finally, so
        /// nested calls and exceptions leave an outer drop as it was.
        /// </summary>
        internal static EquipResult EquipUtilityDrop(Player player, ItemDrop.ItemData item, Wear wear)
        {
            var previous = _utilityDrop;
            _utilityDrop = (item, wear);
            try { return HandEquipment.Current.Equip(player, item, HandRole.Automatic, true); }
            finally { _utilityDrop = previous; }
        }

        /// <summary>
        /// Unequips while _bulk is raised. Busy then stops Unequipping from refusing a blocked pack
        /// and keeps Tick out for the duration.
        /// </summary>
        internal static void UnequipCompensation(Player player, ItemDrop.ItemData item)
        {
            _bulk++;
            try { player.UnequipItem(item, false); }
            finally { _bulk--; }
        }

        /// <summary>
        /// Puts back a Capture result for the local player only. Just the slot pointers change;
        /// m_equipped flags and SetupEquipment are left to the caller. Version is bumped so All()
        /// rebuilds.
        /// </summary>
        internal static void Restore(Snapshot snapshot)
        {
            if (snapshot == null || !Local(Player.m_localPlayer)) return;
            _pack = snapshot.Pack;
            Utilities.Clear();
            Utilities.AddRange(snapshot.Utilities);
            _explicitSecond = snapshot.ExplicitSecond;
            Version++;
        }

        static bool Utility(ItemDrop.ItemData item)
            => item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility;

        /// <summary>
        /// Records item as the pack or as one more extra, marks it equipped and rebuilds equipment.
        /// The caller picks pack or extra.
        /// </summary>
        static void Add(Player p, ItemDrop.ItemData item, bool pack)
        {
            if (pack) _pack = item; else Utilities.Add(item);
            item.m_equipped = true; Version++;
            p.SetupEquipment();
        }

        /// <summary>
        /// Takes item out of whichever slot this class tracks. It returns false when neither holds
        /// it, so the caller can hand the item to the game. Passing setup false lets a caller defer
        /// SetupEquipment to a later call of its own.
        /// </summary>
        static bool Remove(Player p, ItemDrop.ItemData item, bool setup = true)
        {
            // A second trinket is handled entirely by TrinketPair; true here means it was released
            // there.
            if (TrinketPair.Release(p, item, setup)) return true;
            if (item != _pack && !Utilities.Contains(item)) return false;
            if (item == _pack) _pack = null;
            Utilities.Remove(item);
            if (item == _explicitSecond) _explicitSecond = null;
            item.m_equipped = false; Version++;
            if (setup) p.SetupEquipment();
            return true;
        }

        /// <summary>
        /// Takes a displaced pack off without calling UnequipItem, so the Unequipping patch and its
        /// pack block do not run. A pack in the native utility slot is cleared directly, and
        /// SetupEquipment is left to the rest of the equip.
        /// </summary>
        static void TakeOff(Player p, ItemDrop.ItemData pack)
        {
            if (Remove(p, pack, false)) return;
            if (p.m_utilityItem != pack) return;
            p.m_utilityItem = null; pack.m_equipped = false; Version++;
        }

        /// <summary>
        /// Runs while packs are switched off: every backpack in the inventory loses its pack,
        /// native or extra slot and its equipped flag. Version and SetupEquipment run only if one
        /// of them was worn.
        /// </summary>
        internal static void DisablePacks(Player p)
        {
            bool gone = false;
            foreach (var item in p.GetInventory().GetAllItems())
            {
                if (!Backpack.Is(item)) continue;
                gone |= item.m_equipped || _pack == item || p.m_utilityItem == item;
                if (_pack == item) _pack = null;
                if (p.m_utilityItem == item) p.m_utilityItem = null;
                Utilities.Remove(item);
                item.m_equipped = false;
            }
            if (!gone) return;
            Version++;
            p.SetupEquipment();
        }

        /// <summary>
        /// Needs the item in the player's own inventory and Slots.CanWear to agree.
        /// </summary>
        static bool CanWear(Player p, ItemDrop.ItemData item)
            => p.GetInventory().ContainsItem(item) && Slots.CanWear(p, item);

        internal static void Tick(Player p)
        {
            // Skips other players, the dead, and any equip or bulk unequip in flight.
            if (!Local(p) || p.IsDead() || Busy) return;
            var changed = false;
            // Sweep and the pack-availability check run at most once per second of unscaled time,
            // which still advances while the game is paused.
            if (Time.unscaledTime >= _next)
            {
                _next = Time.unscaledTime + 1f;
                if (!PackAvailability.Enabled) DisablePacks(p);
                changed = Sweep(p);
            }
            // A backpack in the native utility slot, or failing that among the extras, moves to
            // the pack slot. If a different pack already fills that slot, the found one is only
            // unequipped.
            var utility = Backpack.Is(p.m_utilityItem) ? p.m_utilityItem : Utilities.Find(Backpack.Is);
            if (utility != null)
            {
                if (utility == p.m_utilityItem) p.m_utilityItem = null; else Utilities.Remove(utility);
                if (_pack == null) _pack = utility; else if (_pack != utility) utility.m_equipped = false;
                changed = true;
            }
            // The first extra moves into the native slot when UtilityRules.Promote agrees. It is
            // told whether the native slot is empty, the extras count, and whether index 0 is the
            // dropped second.
            if (UtilityRules.Promote(p.m_utilityItem == null, Utilities.Count, Utilities.Count > 0 && Utilities[0] == _explicitSecond))
            {
                p.m_utilityItem = Utilities[0]; Utilities.RemoveAt(0); changed = true;
            }
            // Extras beyond UtilityRules.Keep for the current Count are dropped from the end. For
            // example, with three extras and a keep of 1, the last two are unequipped and index 0
            // stays.
            int keep = UtilityRules.Keep(Utilities.Count, Count);
            while (Utilities.Count > keep)
            {
                var extra = Utilities[Utilities.Count - 1];
                Utilities.RemoveAt(Utilities.Count - 1);
                extra.m_equipped = false; changed = true;
            }
            // _explicitSecond has meaning only while it is still an extra.
            if (_explicitSecond != null && !Utilities.Contains(_explicitSecond)) _explicitSecond = null;
            // All changes of this tick share one Version bump and one SetupEquipment.
            if (!changed) return;
            Version++; p.SetupEquipment();
        }

        /// <summary>Drops pointers the inventory stopped backing. Returns
        /// true when the sweep itself moved a slot, so equipment code runs.</summary>
        static bool Sweep(Player p)
        {
            var inventory = p.GetInventory();
            var changed = false;
            if (p.m_utilityItem != null && !inventory.ContainsItem(p.m_utilityItem))
            {
                p.m_utilityItem.m_equipped = false; p.m_utilityItem = null; changed = true;
            }
            if (_pack != null && !inventory.ContainsItem(_pack))
            {
                _pack.m_equipped = false; _pack = null; changed = true;
            }
            // Restore's choice replaces _pack when it differs, and whatever pack results is kept
            // flagged equipped.
            var pack = PackSlotRules.Restore(_pack, inventory.GetAllItems(), Backpack.Is, item => item.m_equipped);
            if (pack != _pack) { _pack = pack; changed = true; }
            if (_pack != null && !_pack.m_equipped) { _pack.m_equipped = true; changed = true; }
            // Walks backwards so RemoveAt does not shift entries still to be checked.
            for (int i = Utilities.Count - 1; i >= 0; i--)
                if (!inventory.ContainsItem(Utilities[i]))
                {
                    Utilities[i].m_equipped = false; Utilities.RemoveAt(i); changed = true;
                }
            if (TrinketPair.Sweep(p)) changed = true;
            // Adopts items flagged equipped that no slot holds. A pack takes the pack slot unless
            // Backpack.Worn already finds one, in which case it is unequipped. Other utility items
            // go where UtilityRules.Equip places them, and are unequipped on Swap or Refuse.
            foreach (var item in inventory.GetAllItems())
            {
                if (!item.m_equipped || !Utility(item) || item == p.m_utilityItem
                    || item == _pack || Utilities.Contains(item)) continue;
                changed = true;
                bool isPack = Backpack.Is(item);
                if (isPack && Backpack.Worn(p) != null) { item.m_equipped = false; continue; }
                if (isPack) { _pack = item; continue; }
                switch (UtilityRules.Equip(p.m_utilityItem == null, Utilities.Count, Count))
                {
                    case Wear.Native: p.m_utilityItem = item; break;
                    case Wear.Extra: Utilities.Add(item); break;
                    default: item.m_equipped = false; break;
                }
            }
            return changed;
        }

        static class Patches
        {
            /// <summary>
            /// Prefix on each equip: false skips the game's EquipItem with __result set, true lets
            /// it run. __state records that _equipping was raised, so the finalizer lowers it only
            /// for calls that raised it.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), "EquipItem"), HarmonyPrefix]
            static bool Equipping(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects,
                ref bool __result, out bool __state, bool __runOriginal = true)
            {
                __state = false;
                // Another prefix already skipped the original, so it stays skipped.
                if (!__runOriginal) return false;
                if (!Local(__instance)) return true;
                __state = true;
                _equipping++;
                try { return Route((Player)__instance, item, triggerEquipEffects, ref __result); }
                catch (Exception exception)
                {
                    // On an error, a dropped utility or a pack is refused outright. Other items
                    // fall back to the game's own equip, with a warning logged once per exception
                    // type.
                    if (item == _utilityDrop.Item || Backpack.Is(item)) { __result = false; return false; }
                    MwLog.WarnOnce("worn:equip:" + exception.GetType().Name,
                        "Worn slot choice skipped; the game wears the item its own way (" + exception.GetType().Name + ")");
                    return true;
                }
            }

            /// <summary>
            /// Chooses where item goes. Returning true leaves the equip to the game; returning
            /// false means this method finished it and set __result.
            /// </summary>
            static bool Route(Player p, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
            {
                if (TrinketPair.Handle(p, item, triggerEquipEffects, ref __result)) return false;
                if (Backpack.Is(item) && !PackAvailability.Enabled)
                {
                    item.m_equipped = false; __result = false; return false;
                }
                // Rewear's callback moves a worn pack out of the native slot into the pack slot.
                // When Rewear returns true, the equip counts as done.
                if (Backpack.Is(item) && PackSlotRules.Rewear(_pack, p.m_utilityItem, item, worn =>
                {
                    if (p.m_utilityItem == worn) p.m_utilityItem = null;
                    Add(p, worn, true);
                })) { __result = true; return false; }
                // Items that are not utilities, or are already equipped, are left to the game.
                if (!Utility(item) || p.IsItemEquiped(item)) return true;
                bool pack = Backpack.Is(item);
                bool dropped = item == _utilityDrop.Item;
                var displaced = pack ? Backpack.Worn(p) : null;
                Wear wear;
                // A pack's wear comes from UtilityRules.EquipPack, told whether no pack is worn
                // now or the new pack's rows pass Backpack.Fits.
                if (pack)
                {
                    wear = UtilityRules.EquipPack(Slots.Active,
                        displaced == null || Backpack.Fits(p, Backpack.RowsOf(item)), true, 0, Count);
                }
                else
                {
                    // A drop uses the wear picked for it; otherwise UtilityRules.Equip decides
                    // from the native slot and the extras count. A swap is refused when
                    // Backpack.Blocked holds the item now in the native slot.
                    wear = dropped ? _utilityDrop.Wear
                        : UtilityRules.Equip(p.m_utilityItem == null, Utilities.Count, Count);
                    if (wear == Wear.Swap && Backpack.Blocked(p, p.m_utilityItem)) wear = Wear.Refuse;
                }
                // A refusal shows the full message, clears the drag and fails the equip.
                if (wear == Wear.Refuse) { Backpack.Full(p); Backpack.ClearDrag(); __result = false; return false; }
                // If the player cannot wear the item, an extra placement fails here, while a
                // native or swap placement is left to the game.
                if (!CanWear(p, item)) { if (wear != Wear.Extra) return true; __result = false; return false; }
                // A displaced pack outside the native slot is always taken off. One inside the
                // native slot is taken off only when the new item goes to an extra slot.
                if (displaced != null && displaced != p.m_utilityItem) TakeOff(p, displaced);
                else if (displaced != null && wear == Wear.Extra) TakeOff(p, displaced);
                if (wear != Wear.Extra) return true;
                // An extra placed by a drop replaces the first extra, which is removed without its
                // own setup, and becomes the explicit second.
                if (dropped)
                {
                    if (Utilities.Count > 0) Remove(p, Utilities[0], false);
                    _explicitSecond = item;
                }
                Add(p, item, pack);
                // The equip effect spawns just above the player, and only for a player visual
                // outside the start screen.
                if (p.m_visEquipment && p.m_visEquipment.m_isPlayer && FejdStartup.instance == null)
                    item.m_shared.m_equipEffect.Create(p.transform.position + Vector3.up,
                        p.transform.rotation, null, 1f, -1, p.GetZDOID());
                if (triggerEquipEffects) p.TriggerEquipEffect(item);
                // The item now sits in a tracked slot, so the game's EquipItem is skipped.
                __result = true; return false;
            }

            /// <summary>Mirror the worn pack after the native setup rebuilt attachments.</summary>
            [HarmonyPatch(typeof(Humanoid), "SetupEquipment"), HarmonyPostfix]
            static void Publish(Humanoid __instance)
            {
                // PackWorn receives null when no pack is worn or the pack has no drop prefab.
                if (Local(__instance)) PackWorn.Set((Player)__instance, Backpack.Worn((Player)__instance)?.m_dropPrefab?.name);
            }

            [HarmonyPatch(typeof(Player), nameof(Player.Load)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void Loaded(Player __instance)
            {
                // Runs after other Load postfixes, then publishes the worn pack and has
                // TrinketPair recheck its item.
                if (!Local(__instance)) return;
                PackWorn.Set(__instance, Backpack.Worn(__instance)?.m_dropPrefab?.name, true);
                TrinketPair.Sweep(__instance);
            }

            [HarmonyPatch(typeof(Humanoid), "EquipItem"), HarmonyFinalizer]
            static void Equipped(bool __state) { if (__state && _equipping > 0) _equipping--; }

            [HarmonyPatch(typeof(Humanoid), "UnequipItem"), HarmonyPrefix]
            static bool Unequipping(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, bool __runOriginal = true)
            {
                // Returning false skips the game's UnequipItem, either because this class took the
                // item off or because a pack block refused it.
                if (!__runOriginal) return false;
                if (item == null || !Local(__instance)) return true;
                var p = (Player)__instance;
                try
                {
                    // Outside equips and bulk unequips, a pack that Backpack.Blocked reports stays
                    // on. The message is skipped while Backpack.Quiet holds.
                    if (!Busy && Backpack.Blocked(p, item))
                    {
                        if (!Backpack.Quiet) Backpack.Full(p);
                        Backpack.ClearDrag(); return false;
                    }
                    // Items this class does not track are left to the game.
                    if (!Remove(p, item)) return true;
                    item.m_shared.m_unequipEffect.Create(p.transform.position, Quaternion.identity, null, 1f, -1, p.GetZDOID());
                    if (triggerEquipEffects) p.TriggerEquipEffect(item);
                    return false;
                }
                catch (Exception exception)
                {
                    // On an error a pack stays on; anything else falls back to the game, with a
                    // warning logged once per exception type.
                    if (Backpack.Is(item)) return false;
                    MwLog.WarnOnce("worn:unequip:" + exception.GetType().Name,
                        "Worn slot unequip skipped; the game takes the item off its own way (" + exception.GetType().Name + ")");
                    return true;
                }
            }

            [HarmonyPatch(typeof(Humanoid), "IsItemEquiped"), HarmonyPostfix]
            static void IsEquipped(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Tracked extras, the pack and the second trinket count as equipped when the game
                // says no.
                if (!__result && item != null && Local(__instance) && (item == _pack || Utilities.Contains(item) || item == TrinketPair.Current)) __result = true;
            }

            [HarmonyPatch(typeof(Humanoid), "IsItemTypeEquiped"), HarmonyPostfix]
            static void IsTypeEquipped(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (__result || item == null || !Local(__instance)) return;
                // Matches by shared item name, so any tracked item with that name makes the type
                // count as equipped.
                foreach (var equipped in All())
                    if (equipped.m_shared.m_name == item.m_shared.m_name) { __result = true; return; }
            }

            [HarmonyPatch(typeof(Humanoid), "UnequipAllItems"), HarmonyPrefix]
            static void AllOff(Humanoid __instance, out bool __state)
            {
                // Raises _bulk only for the local player; __state tells the finalizer whether to
                // lower it.
                __state = Local(__instance);
                if (__state) _bulk++;
            }

            [HarmonyPatch(typeof(Humanoid), "UnequipAllItems"), HarmonyPostfix]
            static void AllOffDone(Humanoid __instance)
            {
                // After the game takes everything off, tracked items are cleared too, with their
                // flags reset and one SetupEquipment. Nothing happens when none are tracked.
                if (!Local(__instance) || (_pack == null && Utilities.Count == 0
                    && TrinketPair.Current == null)) return;
                foreach (var item in Utilities) item.m_equipped = false;
                if (_pack != null) _pack.m_equipped = false;
                if (TrinketPair.Current != null) TrinketPair.Current.m_equipped = false;
                TrinketPair.Forget(); _pack = null; Utilities.Clear(); _explicitSecond = null; Version++;
                ((Player)__instance).SetupEquipment();
            }

            /// <summary>
            /// Lowers _bulk even if UnequipAllItems throws.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), "UnequipAllItems"), HarmonyFinalizer]
            static void AllOffEnd(bool __state) { if (__state && _bulk > 0) _bulk--; }

            [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects"), HarmonyPrefix]
            static void EffectsBefore(Humanoid __instance)
            {
                if (!Local(__instance)) return;
                // Takes this class's effects out of the game's set before its own update, so that
                // update works only from the game's effects. EffectsAfter merges them back.
                foreach (var effect in _effects) __instance.m_equipmentStatusEffects.Remove(effect);
            }

            [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects"), HarmonyPostfix]
            static void EffectsAfter(Humanoid __instance)
            {
                if (!Local(__instance)) return;
                // Collects each tracked item's equip effect, plus its set effect when
                // HaveSetEffect says the set is complete.
                var active = new HashSet<StatusEffect>();
                try
                {
                    foreach (var item in All())
                    {
                        if (item.m_shared.m_equipStatusEffect) active.Add(item.m_shared.m_equipStatusEffect);
                        if (__instance.HaveSetEffect(item)) active.Add(item.m_shared.m_setStatusEffect);
                    }
                    var manager = __instance.GetSEMan();
                    // An earlier effect leaves the status manager only when no tracked item still
                    // gives it and the game's own set does not hold it.
                    foreach (var effect in _effects)
                        if (effect && !active.Contains(effect) && !__instance.m_equipmentStatusEffects.Contains(effect))
                            manager.RemoveStatusEffect(effect.NameHash(), false);
                    // Missing effects are added; ones already running are left as they are.
                    foreach (var effect in active)
                        if (!manager.HaveStatusEffect(effect.NameHash()))
                            manager.AddStatusEffect(effect, false, 0, 0f, -1);
                }
                catch (Exception exception)
                {
                    MwLog.WarnOnce("worn:effects:" + exception.GetType().Name,
                        "Status effects of items worn beside the game's slots were not refreshed (" + exception.GetType().Name + ")");
                }
                // These lines run even after an error, so the next prefix removes exactly what
                // this postfix merged in.
                _effects = active;
                // _native is copied before the union, so it holds only the game's effects, which
                // Init's cleanup leaves in place.
                _native = new HashSet<StatusEffect>(__instance.m_equipmentStatusEffects);
                __instance.m_equipmentStatusEffects.UnionWith(active);
            }

            [HarmonyPatch(typeof(Humanoid), "GetSetCount"), HarmonyPostfix]
            static void SetCount(Humanoid __instance, string setName, ref int __result)
            {
                if (!Local(__instance)) return;
                // Each tracked item carrying the same set name adds one to the game's count.
                foreach (var item in All())
                    if (item.m_shared.m_setName == setName) __result++;
            }

            [HarmonyPatch(typeof(Player), "UpdateModifiers"), HarmonyPostfix]
            static void Modifiers(Player __instance)
            {
                if (!Local(__instance) || (_pack == null && Utilities.Count == 0 && TrinketPair.Current == null)) return;
                var fields = Player.s_equipmentModifierSourceFields;
                var values = __instance.m_equipmentModifierValues;
                if (fields == null || values == null) return;
                // Each tracked item's modifier fields are added onto the game's totals, index by
                // index. Readers are compiled once per field array, and the loop stops at the
                // shorter of the two arrays.
                var reads = WornModifierRules.Readers(fields);
                foreach (var item in All())
                    for (int i = 0; i < values.Length && i < reads.Length; i++)
                        values[i] += reads[i](item.m_shared);
            }

            [HarmonyPatch(typeof(Player), "GetEquipmentEitrRegenModifier"), HarmonyPostfix]
            static void EitrRegen(Player __instance, ref float __result)
            {
                if (!Local(__instance)) return;
                // Eitr regen modifiers of tracked items add to the game's sum.
                foreach (var item in All()) __result += item.m_shared.m_eitrRegenModifier;
            }

            [HarmonyPatch(typeof(Humanoid), "GetEquipmentWeight"), HarmonyPostfix]
            static void Weight(Humanoid __instance, ref float __result)
            {
                if (!Local(__instance)) return;
                // Tracked items add their weight to the game's equipment weight.
                foreach (var item in All()) __result += item.m_shared.m_weight;
            }

            [HarmonyPatch(typeof(Humanoid), "UpdateEquipment"), HarmonyPostfix]
            static void Drain(Humanoid __instance, float dt)
            {
                if (!Local(__instance) || (_pack == null && Utilities.Count == 0
                    && TrinketPair.Current == null)) return;
                // Called for its side effect: it refreshes _drain when Version moved, and the loop
                // reads that array rather than the shared list.
                All();
                foreach (var item in _drain)
                    if (item.m_shared.m_useDurability) __instance.DrainEquipedItemDurability(item, dt);
            }

            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.Save)), HarmonyPrefix, HarmonyPriority(Priority.First + 1)]
            static void HideSecondTrinket(global::Inventory __instance, out bool __state)
            {
                __state = false;
                var player = Player.m_localPlayer;
                var second = TrinketPair.Current;
                // Before the local player's inventory is saved, an equipped second trinket is
                // marked unequipped so the save records it off. __state tells the finalizer to
                // restore the flag.
                if (player == null || second == null || player.GetInventory() != __instance || !second.m_equipped) return;
                second.m_equipped = false;
                __state = true;
            }

            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.Save)), HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            static Exception ShowSecondTrinket(bool __state, Exception __exception)
            {
                // Runs last and even when Save throws; the exception passes on unchanged after the
                // flag is put back.
                if (__state && TrinketPair.Current != null) TrinketPair.Current.m_equipped = true;
                return __exception;
            }
        }
    }
}

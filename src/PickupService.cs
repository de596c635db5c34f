/*
 * Replaces the game's own pickup loop with one that, while the setting is on, gathers dropped
 * items near the local player, glides them toward a point one unit above the player and takes
 * those that arrive, with a cap per frame. Tick scans the world's drop list at most every tenth of
 * a second into a shared list, then walks a copy of it, and Consider either moves or takes each
 * drop. A Harmony prefix skips the game's loop while the setting is on, and otherwise lets it run
 * with the bag-lock pickup pass set. PickupRunner's Update calls Tick once per frame.
 */
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static class PickupService
    {
        /// <summary>
        /// Settings from Init. They are null before Init and after the ledger cleanup, and while
        /// null Toggle and Tick do nothing.
        /// </summary>
        private static Setting<bool> _on;
        private static Setting<float> _radius;
        private static Setting<float> _budget;
        private static Harmony _harmony;

        private const float ScanInterval = 0.1f;
        private static readonly List<ItemDrop> Buffer = new List<ItemDrop>();
        private static readonly HashSet<int> Reported = new HashSet<int>();
        private static float _lastScan = -1f;
        private static readonly List<ItemDrop> Near = new List<ItemDrop>();
        private static readonly HashSet<int> NearIds = new HashSet<int>();
        /// <summary>
        /// Remembers, for each drop, the data revision last loaded, so item data is reloaded only
        /// when the drop's network data changes.
        /// </summary>
        private static readonly LoadLedger Loaded = new LoadLedger();

        /// <summary>
        /// Mirrors the game's own auto-pickup flag, which Toggle flips. The setting held in _on is
        /// a separate gate that Tick also checks.
        /// </summary>
        public static bool On { get { return Player.m_enableAutoPickup; } }
        /// <summary>
        /// The slider value times the gear multiplier for the local player, or times 1 when no
        /// multiplier is set, and 0 before Init. For example, a slider of 4 with a multiplier
        /// returning 1.5 gives 6.
        /// </summary>
        public static float Radius { get { return _radius == null ? 0f : _radius.Value * (WorldGearEffects.PickupRangeMultiplier == null ? 1f : WorldGearEffects.PickupRangeMultiplier(Player.m_localPlayer)); } }
        public static int Budget { get { return _budget == null ? 0 : (int)_budget.Value; } }
        public static float GlideSpeed { get { return 15f; } }
        public static bool Effect { get { return true; } }
        public static bool Message { get { return true; } }

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("pickup", "Auto pickup", true);
            _radius = page.Slider("pickup_radius", "Pickup radius", 4f, 1f, 10f, 0.5f, SettingPolicy.HostSync);
            _budget = page.Slider("pickup_budget", "Pickups per frame", 8f, 1f, 20f, 1f, SettingPolicy.HostSync);
            Keys.Register("inventory.pickup", "Shift+V", ToggleKey);
            page.Key("pickup_key", "inventory.pickup", "Pickup key");
            _harmony = new Harmony("miteren.cyribex.inventory.pickup");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "inventory pickup");
            HudPickup.StateSource = () => PickupRules.ShouldRun(On, Player.m_enableAutoPickup);
            HudPickup.RadiusSource = () => Radius;
            Ledger.Add("inventory pickup state", () =>
            {
                _on = null;
                _radius = null;
                _budget = null;
                Loaded.Clear();
                HudPickup.StateSource = null;
                HudPickup.RadiusSource = null;
            });
        }

        public static void Toggle()
        {
            // Ignores a second toggle in the same frame, so two input paths firing together do not
            // flip the flag back.
            if (_on == null || _toggledFrame == Time.frameCount) return;
            _toggledFrame = Time.frameCount;
            Player.m_enableAutoPickup = !Player.m_enableAutoPickup;
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, "$hud_autopickup:" + (On ? "$hud_on" : "$hud_off"), 0, null);
        }

        private static int _toggledFrame = -1;

        private static void ToggleKey()
        {
            if (Player.m_localPlayer == null) return;
            if ((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()) return;
            // Fires on the keyboard pickup button, or on the pad pickup button while the alt-keys
            // button is held.
            if (PickupRules.HandleShortcut(ZInput.GetButtonDown("AutoPickup") || (ZInput.GetButtonDown("JoyAutoPickup") && ZInput.GetButton("JoyAltKeys"))))
                Toggle();
        }

        public static void Tick(float dt)
        {
            if (_on == null || !_on.Value || !PickupRules.ShouldRun(On, Player.m_enableAutoPickup)) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || p.IsTeleporting()) return;
            float now = Time.unscaledTime;
            Vector3 eye = p.transform.position + Vector3.up;
            float r = Radius;
            // Scans the whole world's drop list at most once per ScanInterval. Between scans the
            // last Near list is reused and its range is checked again below.
            if (_lastScan < 0 || now - _lastScan >= ScanInterval)
            {
                _lastScan = now;
                Near.Clear();
                foreach (ItemDrop d in ItemDrop.s_instances)
                    if (d != null && PickupRules.Within((d.transform.position - eye).sqrMagnitude, r)) Near.Add(d);
                NearIds.Clear();
                foreach (ItemDrop d in Near) NearIds.Add(d.GetInstanceID());
                Loaded.KeepOnly(NearIds);
            }
            int budget = Budget;
            float speed = GlideSpeed;
            int taken = 0;
            // pickup mutates the list it walks (destroyed pile), so snapshot once
            Buffer.Clear();
            Buffer.AddRange(Near);
            foreach (ItemDrop d in Buffer)
            {
                // Checks range again every frame, because the drop or the player may have moved
                // since the scan. Destroyed drops compare equal to null.
                if (d == null || !PickupRules.Within((d.transform.position - eye).sqrMagnitude, r)) continue;
                bool saved = BagLocks.AutoPickup;
                BagLocks.AutoPickup = true; // they're inside the reach we just checked
                try { Consider(p, d, eye, dt, speed, ref taken, budget); }
                finally { BagLocks.AutoPickup = saved; }
            }
        }

        /// <summary>
        /// Pickups are counted in taken and compared with budget. Drops that have not yet arrived
        /// only move, and do not use up the budget.
        /// </summary>
        private static void Consider(Player p, ItemDrop d, Vector3 origin, float dt, float speed, ref int taken, int budget)
        {
            if (!d.m_autoPickup || d.IsPiece() || p.HaveUniqueKey(d.m_itemData.m_shared.m_name))
                return;
            ZNetView nv = d.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            // A drop owned by another peer cannot be taken yet. Asking for ownership lets a later
            // frame take it.
            if (!d.CanPickup())
            {
                d.RequestOwn();
                return;
            }
            if (d.InTar() || PickupRules.SwimmingFish(d)) return;
            int pno = d.GetInstanceID();
            uint rev = nv.GetZDO().DataRevision;
            // Reloads the item data from the network object only when its data revision differs
            // from the one last loaded for this drop.
            if (Loaded.NeedsLoad(pno, rev)) { d.Load(); Loaded.Save(pno, rev); }
            ItemDrop.ItemData item = d.m_itemData;
            global::Inventory inv = p.GetInventory();
            if (!PickupRules.CanTake(inv.CanAddItem(item), Slots.PocketRoom(inv, item), inv.GetTotalWeight(), item.GetWeight(), PickupWeight.For(p)))
                return;
            Vector3 to = origin - d.transform.position;
            float dist = to.magnitude;
            if (PickupRules.Arrived(dist))
            {
                // Once the per-frame budget is spent, drops that have arrived wait for a later
                // frame.
                if (!PickupRules.AllowPickup(taken, budget)) return;
                taken++;
                Take(p, d);
                return;
            }
            d.transform.position += to / dist * PickupRules.Step(dist, dt, speed);
        }

        private static bool Take(Player p, ItemDrop d)
        {
            return p.Pickup(d.gameObject, true);
        }

        // our own prefix, so we own the restore too
        [HarmonyPatch(typeof(Player), "AutoPickup")]
        private static class Patches
        {
            /// <summary>
            /// Runs before the game's loop. If another prefix already cancelled the loop, or the
            /// setting is on, the loop is skipped and state stays null, so the finalizer restores
            /// nothing.
            /// </summary>
            [HarmonyPrefix]
            private static bool VanillaOff(Player __instance, out bool? __state, bool __runOriginal = true)
            {
                if (!__runOriginal || (_on != null && _on.Value)) { __state = null; return false; }
                __state = BagLocks.AutoPickup;
                // only the local player's loop gets the pass; any other instance passes through
                if (__instance == Player.m_localPlayer) BagLocks.AutoPickup = true;
                return true;
            }

            // finalizer: a throw escaping the vanilla loop must not leave the pass stuck on
            [HarmonyFinalizer]
            private static void RestorePickupScope(bool? __state) { if (__state.HasValue) BagLocks.AutoPickup = __state.Value; }
        }
    }

    /// <summary>
    /// Drives the per-frame work in this order: pickup first, then the chest helpers.
    /// </summary>
    public class PickupRunner : MonoBehaviour
    {
        private void Update()
        {
            PickupService.Tick(Time.deltaTime);
            ChestCollector.Tick();
            ChestBusy.Tick();
            ChestStackWait.Tick();
        }
    }
}

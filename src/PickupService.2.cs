using CyriBex.Core;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Inventory
{
    /// <summary>The walk toward what you stopped beside. Nothing is taken from the ground but what you could
    /// have picked up yourself; the only difference is how close you have to get first.</summary>
    public static class PickupService
    {
        /// <summary>
        /// Read only by Tick and the Harmony prefix; Toggle flips the game's own flag, not this
        /// setting.
        /// </summary>
        private static Setting<bool> _on;
        private static Setting<float> _radius;
        private static Setting<float> _budget;
        private static HarmonyLib.Harmony _harmony;

        /// <summary>
        /// Scratch copy of Near for the per-frame walk, cleared and refilled each tick so no list
        /// is allocated per frame.
        /// </summary>
        private static readonly List<ItemDrop> Buffer = new List<ItemDrop>();
        private static readonly HashSet<int> Reported = new HashSet<int>();

        // The whole table is walked no more than this often; a person cannot walk far between looks.
        private const float ScanInterval = 0.1f;
        /// <summary>
        /// Below zero means never scanned, so the first tick always walks the table.
        /// </summary>
        private static float _lastScan = -1f;
        private static readonly List<ItemDrop> Near = new List<ItemDrop>();
        private static readonly HashSet<int> NearIds = new HashSet<int>();
        /// <summary>
        /// Per drop instance id, the ZDO data revision its item data was last loaded at.
        /// </summary>
        private static readonly LoadLedger Loaded = new LoadLedger();

        /// <summary>
        /// The game's own auto-pickup flag. The game's key and this service's key both flip the
        /// same state.
        /// </summary>
        public static bool On { get { return Player.m_enableAutoPickup; } }
        public static float Radius { get { return _radius == null ? 0f : _radius.Value; } }
        /// <summary>
        /// The slider steps by 1 from 1 to 20, so the cast only drops a zero fraction.
        /// </summary>
        public static int Budget { get { return _budget == null ? 0 : (int)_budget.Value; } }
        public static float GlideSpeed { get { return 15f; } }
        public static bool Effect { get { return true; } }
        public static bool Message { get { return true; } }

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("pickup", "Auto pickup", true);
            _radius = page.Slider("pickup_radius", "Pickup radius", 4f, 1f, 10f, 0.5f, SettingPolicy.SharedBySpace, false);
            _budget = page.Slider("pickup_budget", "Pickups per frame", 8f, 1f, 20f, 1f, SettingPolicy.SharedBySpace, true);
            Keys.Register("inventory.pickup", "Shift+V", ToggleKey);
            page.Key("pickup_key", "inventory.pickup", "Pickup key", true);
            _harmony = new HarmonyLib.Harmony("miteren.cyribex.inventory.pickup");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "inventory pickup");
            HudPickup.StateSource = () => PickupRules.ShouldRun(On, Player.m_enableAutoPickup);
            HudPickup.RadiusSource = () => Radius;
            // After this cleanup _on is null, so Tick and Toggle return at once and the prefix
            // lets the game's AutoPickup run again.
            Ledger.Add("inventory pickup state", () =>
            {
                _on = null; _radius = null; _budget = null;
                Loaded.Clear(); HudPickup.StateSource = null; HudPickup.RadiusSource = null;
            });
        }

        private static int _toggledFrame = -1;

        public static void Toggle()
        {
            if (_on == null) return;     // patched but the service never ran
            // Guarded per frame, not with a latch: two handlers by design (the button and the configurable
            // key), and a latch could never fire again.
            if (_toggledFrame == Time.frameCount) return;
            _toggledFrame = Time.frameCount;
            Player.m_enableAutoPickup = !Player.m_enableAutoPickup;
            Player local = Player.m_localPlayer;
            if (local != null) local.Message(MessageHud.MessageType.TopLeft, "$hud_autopickup:" + (On ? "$hud_on" : "$hud_off"));
        }

        /// <summary>The configurable key's work, its own button's half excepted.</summary>
        private static void ToggleKey()
        {
            if (Player.m_localPlayer == null) return;
            // No toggle while typing into chat, the console, a menu or a text field.
            if ((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()) return;
            // On a gamepad the button only counts while the alt-keys button is held.
            bool pressed = ZInput.GetButtonDown("AutoPickup") || (ZInput.GetButtonDown("JoyAutoPickup") && ZInput.GetButton("JoyAltKeys"));
            if (PickupRules.HandleShortcut(pressed)) Toggle();
        }

        public static void Tick(float dt)
        {
            // With the setting off this returns here, and the prefix below lets the game's own
            // AutoPickup run.
            if (_on == null || !_on.Value) return;
            if (!PickupRules.ShouldRun(On, Player.m_enableAutoPickup)) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || p.IsTeleporting()) return;
            // Unscaled time, so the scan interval still holds when the time scale is slowed or
            // zero.
            float now = Time.unscaledTime;

            // Distances are measured from one unit above the player's feet.
            Vector3 origin = p.transform.position + Vector3.up;
            float radius = Radius;

            // The whole ground-item table is walked no more than ten times a second; the candidates are kept and
            // the per-item work below still runs in full.
            if (_lastScan < 0f || now - _lastScan >= ScanInterval)
            {
                _lastScan = now;
                Near.Clear();
                foreach (ItemDrop d in ItemDrop.s_instances)
                    if (d != null && PickupRules.Within((d.transform.position - origin).sqrMagnitude, radius)) Near.Add(d);
                NearIds.Clear();
                foreach (ItemDrop d in Near) NearIds.Add(d.GetInstanceID());
                // Drops that left the radius are forgotten, so the ledger never grows past the
                // current candidates.
                Loaded.KeepOnly(NearIds);
            }

            // left caps the pickups per tick; taken counts them across every drop in this tick.
            int left = Budget;
            float speed = GlideSpeed;
            int taken = 0;
            Buffer.Clear();
            Buffer.AddRange(Near);
            foreach (ItemDrop d in Buffer)
            {
                // A drop destroyed since the last scan stays in the list until the next one, and the player
                // may have moved since: both are checked again here.
                if (d == null) continue;
                if (!PickupRules.Within((d.transform.position - origin).sqrMagnitude, radius)) continue;
                Consider(p, d, origin, dt, speed, ref taken, left);
            }
        }

        /// <summary>Nothing gets to move that could not be picked up: no auto pickup, a piece, a unique key
        /// already held, owned by someone else, stuck in tar, a swimming fish, or no room in the pack.</summary>
        private static void Consider(Player p, ItemDrop d, Vector3 origin, float dt, float speed, ref int taken, int budget)
        {
            if (!d.m_autoPickup || d.IsPiece()) return;
            if (p.HaveUniqueKey(d.m_itemData.m_shared.m_name)) return;
            ZNetView view = d.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            if (!d.CanPickup()) { d.RequestOwn(); return; }      // someone else owns it; ask for it and leave it where it is
            if (d.InTar() || PickupRules.SwimmingFish(d)) return;

            // The item's data is loaded again only when its ZDO revision has changed.
            int id = d.GetInstanceID();
            uint revision = view.GetZDO().DataRevision;
            // Load re-reads the item from its ZDO, so it runs only when the revision moved since
            // the last load.
            if (Loaded.NeedsLoad(id, revision))
            {
                d.Load();
                Loaded.Save(id, revision);
            }

            ItemDrop.ItemData item = d.m_itemData;
            global::Inventory inv = p.GetInventory();
            // Both the pack's free room and the pocket slots' room are offered to the rule, along
            // with the weight check.
            if (!PickupRules.CanTake(inv.CanAddItem(item), Slots.PocketRoom(inv, item), inv.GetTotalWeight(), item.GetWeight(), p.GetMaxCarryWeight())) return;
            Vector3 d0 = origin - d.transform.position;
            float dist = d0.magnitude;
            if (PickupRules.Arrived(dist))
            {
                // Over budget the drop stays where it arrived and is taken on a later frame.
                if (!PickupRules.AllowPickup(taken, budget)) return;
                // The budget counts pickup attempts; Take's result is not read.
                taken++;
                Take(p, d);

                return;
            }

            // Move the drop toward the player rather than teleporting it.
            d.transform.position += (d0 / dist) * PickupRules.Step(dist, dt, speed);
        }
        /// <summary>Picks the drop up through the game's own pickup.</summary>
        private static bool Take(Player p, ItemDrop d)
        {
            return p.Pickup(d.gameObject);
        }

        /// <summary>The game's own AutoPickup is skipped while the service's setting is on.</summary>
        private static class Patches
        {
            [HarmonyLib.HarmonyPatch(typeof(Player), "AutoPickup")]
            [HarmonyLib.HarmonyPrefix]
            private static bool VanillaOff(bool __runOriginal = true)
            {
                // Another prefix already cancelled the original; keep it cancelled.
                if (!__runOriginal) return false;
                return _on == null || !_on.Value;
            }
        }
    }

    public class PickupRunner : MonoBehaviour
    {
        /// <summary>
        /// One Update drives the pickup tick first, then the three chest ticks, in this order.
        /// </summary>
        private void Update() { PickupService.Tick(Time.deltaTime); ChestCollector.Tick(); ChestBusy.Tick(); ChestStackWait.Tick(); }
    }
}

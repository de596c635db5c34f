/*
 * Starts the inventory module. Awake hands Init to ModuleLife, and Init builds one settings page
 * and passes it to each feature's setup in a fixed order, then attaches runner components to this
 * plugin's GameObject. The features that draw the inventory screen start only when PanelOwners
 * grants the presentation surface. Otherwise a pack-restore feature starts, unless ForeignSlots
 * reports itself present. KeepOnDeath decides at death which of the local player's items stay out
 * of the grave. Harmony patches on Player.OnDeath raise a shared in-death flag, and the grave
 * routine's unequip call and equipped-flag reads are redirected to its own methods. Under the
 * Everything mode the grave is skipped entirely.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    [BepInPlugin(Guid, DisplayName, "1.5.1")]
    [BepInDependency("miteren.cyribex.core", BepInDependency.DependencyFlags.HardDependency)]
    public partial class InventoryPlugin : BaseUnityPlugin
    {
        public const string Guid = "miteren.cyribex.inventory";
        public const string DisplayName = "Cyribex: Inventory";

        /// <summary>
        /// Init is passed to ModuleLife.Start rather than called here, under the same module name
        /// that OnDisable and OnDestroy report to ModuleLife.
        /// </summary>
        private void Awake()
        {
            ModuleLife.Start("inventory", Init);
        }

        private void OnDisable()
        {
            ModuleLife.Leaving("inventory");
        }

        private void OnDestroy()
        {
            ModuleLife.End("inventory");
        }

        private void Init()
        {
            // Every feature below gets this one page, so all of the module's settings are bound on
            // the inventory page.
            var page = Settings.Page(Config, "inventory", "Inventory");

            ChestShare.Init(page);
            BiggerStacks.Init(page);
            DoorKeys.Init();
            // Portal items, keep on death and grid presentation are each started through
            // HookFallback.Install with a label, rather than by a direct Init call.
            HookFallback.Install(page, "Portal items",
                delegate { PortalItems.Init(page); });
            DropGuard.Init(page);
            ChestSorter.Init(page);
            ChestPreview.Init(page);
            ChestRegistry.Init(page);
            ChestSize.Init(page, Config);
            NearbyStore.Init(page);
            PickupService.Init(page);
            ChestCollector.Init();
            ChestBusy.Init();
            ChestStackWait.Init();

            HookFallback.Install(page, "Keep on death", delegate { KeepOnDeath.Init(page, Config); });
            VanillaSaves.Init();
            AutoEquip.Init(page);
            BaseCarry.Init(page);
            GraveRecovery.Init(page);
            GraveOwnership.Init();

            // The screen features are gated as one group. Without the presentation surface, none
            // of them starts, and neither do the food runner or the equipment panel apply.
            if (PanelOwners.CanUse(PanelSurface.Presentation))
            {
                Layout3.BindActionKeys(page);
                ChestCycle.Init(page);
                Layout3.BindTrash(page);
                EquipmentPanel.Init(page);
                GridSize.Init(page, Config);
                Layout3.Init();
                Slots.Init(page);
                AutoFood.Init(page);
                SlotShortcuts.Init(page);
                WornExtras.Init(page, Config);
                Backpack.Init(page, Config);
                InventoryActions.Init();
                HookFallback.Install(page, "Inventory grid presentation", GridPresentation.Init);
                Chrome.Init();
                HeaderIcons.Init();
                ChestPanel.Init();
                // Crafting placement needs the crafting surface in addition to presentation.
                if (PanelOwners.CanUse(PanelSurface.Crafting)) CraftingPlacement.Init();

                // Each component is added to this plugin's own GameObject and handed to
                // LedgerTrack with a label.
                LedgerTrack.Object(gameObject.AddComponent<AutoFood>(), "inventory food runner");
                // Apply is wrapped so that a failure is only logged, and Init still goes on to add
                // the runners and pass the setting names below.
                try { EquipmentPanel.Apply(); }
                catch (Exception ex) { MwLog.Error("equipment panel: " + ex); }
            }
            else if (!ForeignSlots.Present)
            {
                // Reached only when presentation is unavailable and ForeignSlots.Present is false.
                ForeignPackRestore.Init();
            }

            // These three runners are added whatever the presentation check decided.
            LedgerTrack.Object(gameObject.AddComponent<PickupRunner>(), "inventory pickup runner");
            LedgerTrack.Object(gameObject.AddComponent<ShareTicker>(), "inventory share ticker");
            LedgerTrack.Object(gameObject.AddComponent<SlotRunner>(), "inventory slot runner");

            // These key names are handed to Settings.DropRetired after all of the Init calls
            // above.
            Settings.DropRetired(Config, new string[]
            {
                "pickup_speed", "pickup_effect", "pickup_message",
                "grid_height", "chest_auto_sort", "screen_layout"
            });
            MwLog.Debug("inventory ready");
        }
    }

    /// <summary>
    /// Keeps the player's items out of the grave on death. Off by default since it
    /// changes a core rule.
    /// </summary>
    public static class KeepOnDeath
    {
        /// <summary>
        /// Null until Init binds it. Mode reads null as Nothing, and Enabled reads it as false.
        /// </summary>
        static Setting<string> _mode;
        /// <summary>
        /// True only between the OnDeath prefix and finalizer for the local player. KeptInGrave and
        /// UnequipForDeath change their behaviour only while it is set.
        /// </summary>
        static bool _inDeath;

        /// <summary>
        /// True only for Everything. Under Worn it stays false, so the tombstone is still created
        /// and only the item filter differs.
        /// </summary>
        public static bool Enabled { get { return _mode != null && _mode.Value == "Everything"; } }
        internal static string Mode { get { return _mode == null ? "Nothing" : _mode.Value; } }

        /// <summary>
        /// Binds the setting, registers a reset, applies both patch classes, then points DeathCard
        /// and InventoryPersistence at this class.
        /// </summary>
        public static void Init(SettingsPage page, ConfigFile config)
        {
            _mode = Bind(page, config);
            var harmony = new Harmony("miteren.cyribex.inventory.death");
            LedgerTrack.Patch(harmony, "inventory death");
            // The registered reset clears the persistence hook, the setting and the death flag
            // together, which undoes what Init set.
            Ledger.Add("inventory death state", delegate
            {
                InventoryPersistence.KeepPhysicalOnDeath = null;
                _mode = null;
                _inDeath = false;
            });
            harmony.PatchAll(typeof(Patches));
            harmony.PatchAll(typeof(GraveFilter));
            DeathCard.Kept = () => KeepOnDeathRules.Kept(Mode);
            InventoryPersistence.KeepPhysicalOnDeath = KeptInGrave;
        }

        /// <summary>
        /// Reads the old keep_on_death entry from the Settings section and rewrites it through
        /// Migrate before the synced choice, with default Nothing, is created under the same key.
        /// For example, a stored True becomes Everything.
        /// </summary>
        internal static Setting<string> Bind(SettingsPage page, ConfigFile config)
        {
            var legacy = config.Bind("Settings", "keep_on_death", KeepOnDeathRules.Nothing);
            legacy.Value = KeepOnDeathRules.Migrate(legacy.Value);
            return page.Choice("keep_on_death", "Keep on death",
                KeepOnDeathRules.Nothing, KeepOnDeathRules.Options, SettingPolicy.Synced);
        }

        // Stands in for UnequipAllItems in the grave routine: under Worn the local
        // player keeps what is worn equipped during death; everyone else is unequipped
        // as usual.
        static void UnequipForDeath(Player player)
        {
            // The transpiler below passes the object the original call would have used as the
            // player argument. Skipping the unequip leaves worn items equipped, so KeptInGrave
            // keeps them through its first check.
            if (!_inDeath || Mode != KeepOnDeathRules.Worn || player != Player.m_localPlayer)
                player.UnequipAllItems();
        }

        /// <summary>
        /// Replaces every read of m_equipped in the grave filters, and a true result keeps the item
        /// out of the grave. Outside the local player's death, or for an item not in the local
        /// inventory, it returns what the plain field read would.
        /// </summary>
        static bool KeptInGrave(ItemDrop.ItemData item)
        {
            // An equipped item is always kept out of the grave, regardless of mode.
            if (item.m_equipped) return true;
            var player = Player.m_localPlayer;
            // This false matches the plain flag read, because equipped items have already returned
            // true above.
            if (!_inDeath || player == null || !player.GetInventory().ContainsItem(item)) return false;
            // Items that DeathItemRetention.AlwaysKeeps accepts are kept in every mode.
            if (DeathItemRetention.AlwaysKeeps(item)) return true;
            // Items stamped as worn by this player before death count as worn.
            string stored;
            bool wasWorn = item.m_customData.TryGetValue("mw.inventory.grave_worn", out stored) &&
                GraveRecoveryRules.Role(stored, player.GetPlayerID()) != null;
            // Example under Worn: an unequipped, unstamped item in row 0 is kept, while the same
            // item in row 2 goes to the grave. Under Nothing, both go.
            return KeepOnDeathRules.Keep(Mode, wasWorn, item.m_gridPos.y);
        }

        static class Patches
        {
            /// <summary>
            /// Only the local player's death is tracked. GraveRecovery.Remember runs before the
            /// flag is raised and before the original OnDeath body.
            /// </summary>
            [HarmonyPatch(typeof(Player), "OnDeath")]
            [HarmonyPrefix]
            static void DeathPre(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                GraveRecovery.Remember(__instance);
                _inDeath = true;
            }

            /// <summary>
            /// A finalizer runs even when OnDeath throws, so the flag is always lowered instead of
            /// carrying into later grave moves.
            /// </summary>
            [HarmonyPatch(typeof(Player), "OnDeath")]
            [HarmonyFinalizer]
            static void DeathPost(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                _inDeath = false;
                var player = Player.m_localPlayer;
                if (player == null) return;
                // A stamp that survived would mislabel a later, ordinary death.
                foreach (var item in player.GetInventory().GetAllItems())
                    item.m_customData.Remove("mw.inventory.grave_worn");
            }

            /// <summary>
            /// Returning false skips CreateTombStone. That happens only under Everything, for the
            /// local player during death, and only if no earlier prefix has already cancelled the
            /// call.
            /// </summary>
            [HarmonyPatch(typeof(Player), "CreateTombStone")]
            [HarmonyPrefix]
            static bool NoTombstone(Player __instance, bool __runOriginal = true)
            {
                return __runOriginal && (!Enabled || !_inDeath || __instance != Player.m_localPlayer);
            }

            // Only the unequip call in the grave routine is swapped; the rest still runs.
            [HarmonyPatch(typeof(Player), "CreateTombStone")]
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> KeepWorn(IEnumerable<CodeInstruction> instructions)
            {
                var unequip = AccessTools.Method(typeof(Humanoid), "UnequipAllItems");
                int replaced = 0;
                foreach (var instruction in instructions)
                {
                    if (instruction.Calls(unequip))
                    {
                        // The opcode becomes a plain call because UnequipForDeath is static. The
                        // instance the virtual call would have used stays on the stack as its
                        // argument.
                        instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(KeepOnDeath), "UnequipForDeath");
                        replaced++;
                    }
                    yield return instruction;
                }
                // With no match the transpiler throws, which makes PatchAll fail instead of
                // leaving the unequip call in place unnoticed.
                if (replaced == 0) throw new InvalidOperationException("Keep worn: no unequip call found in the grave routine");
            }
        }

        /// <summary>
        /// The answer for each item tells the game where it belongs:
        /// kept items do not reach the grave.
        /// </summary>
        static class GraveFilter
        {
            // The grave move and the compiler-generated predicates it may use are all
            // patched; the count in Retain keeps a rearrangement from passing unnoticed.
            static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                // The grave move itself is patched along with every matching nested-type method.
                yield return AccessTools.Method(typeof(global::Inventory), "MoveInventoryToGrave");
                foreach (var m in Predicates()) yield return m;
            }

            static IEnumerable<System.Reflection.MethodBase> Predicates()
            {
                const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Static;
                // Nested types of Inventory are scanned for methods whose names start with the
                // grave move's or RemoveUnequipped's name in angle brackets.
                foreach (var owner in typeof(global::Inventory).GetNestedTypes(System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic))
                {
                    foreach (var m in owner.GetMethods(all))
                        if (m.Name.StartsWith("<MoveInventoryToGrave>") || m.Name.StartsWith("<RemoveUnequipped>"))
                            yield return m;
                }
            }

            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Retain(IEnumerable<CodeInstruction> instructions)
            {
                var equipped = AccessTools.Field(typeof(ItemDrop.ItemData), "m_equipped");
                // Harmony runs this transpiler once per target method, so the count is per method,
                // and MoveInventoryToGrave itself must also contain exactly one read.
                int replaced = 0;
                foreach (var instruction in instructions)
                {
                    if (instruction.LoadsField(equipped))
                    {
                        // The item reference already loaded for the field read becomes
                        // KeptInGrave's argument. The stack keeps the same shape, and a bool is
                        // left where the flag was.
                        instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(KeepOnDeath), "KeptInGrave");
                        replaced++;
                    }
                    yield return instruction;
                }
                // Each predicate reads the flag exactly once - a second read would mean
                // either the branch was copied or an unrelated method got a patch.
                if (replaced != 1) throw new System.InvalidOperationException(
                    "Keep worn: expected one equipped read in each grave filter, found " + replaced);
            }
        }
    }
}

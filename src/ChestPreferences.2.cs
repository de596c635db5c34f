/*
 * Keeps a per-container label, a crafting flag and an auto-collect flag in the container's ZDO,
 * and decides who may change them. Reads need a valid network view and fall back to defaults
 * otherwise. Writes first pass CanEdit. When the chest is viewed locally they write the ZDO
 * directly; when it is viewed remotely they send a request through ChestShare. SaveLabel uses
 * ChestPanelRules.RouteLabel to choose between a direct write for a chest that isn't open, the
 * panel path, or refusal. Init installs Harmony postfixes that show the label in place of the
 * container's hover name.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Inventory
{
    /// <summary>World-name override and crafting opt-in. Stored in ZDO, so it's per world and synced.</summary>
    public static class ChestPreferences
    {
        public const string LabelKey = "mw.inventory.label";
        public const string CraftingKey = "mw.inventory.crafting";
        public const string CollectKey = "mw.inventory.collect";

        /// <summary>
        /// The weak table does not keep a container alive, and an entry goes away with its
        /// container. It remembers each container's parent Piece and whether it sits on a cart or
        /// ship.
        /// </summary>
        static readonly ConditionalWeakTable<Container, Origin> Origins = new ConditionalWeakTable<Container, Origin>();

        /// <summary>A container without a valid ZDO, and a tombstone, reads as unlabelled.</summary>
        public static string Label(Container chest) =>
            ChestPanelRules.Label(chest != null && chest.GetComponent<TombStone>() == null && chest.m_nview != null && chest.m_nview.IsValid()
                ? chest.m_nview.GetZDO().GetString(LabelKey, "") : "");

        /// <summary>World-placed containers never count as crafting storage.</summary>
        public static bool UsedForCrafting(Container chest)
        {
            // Crafting is on by default when the key has never been set. World containers are
            // excluded whatever the key holds.
            return chest != null && chest.m_nview != null && chest.m_nview.IsValid() && !World(chest) &&
                chest.m_nview.GetZDO().GetBool(CraftingKey, true);
        }

        public static bool World(Container chest)
        {
            if (chest == null) return false;
            Origin origin;
            // The origin is computed once per container and never refreshed afterwards.
            if (!Origins.TryGetValue(chest, out origin))
                Origins.Add(chest, origin = new Origin
                {
                    Piece = chest.GetComponentInParent<Piece>(),
                    Vehicle = chest.GetComponentInParent<Vagon>() != null || chest.GetComponentInParent<Ship>() != null
                });
            // The tombstone check is made fresh on each call. A container with no Piece counts as
            // world, and a container whose Piece was placed by a player does not.
            return ChestPanelRules.IsWorld(chest.GetComponent<TombStone>() != null, origin.Vehicle,
                origin.Piece != null, origin.Piece != null && origin.Piece.IsPlacedByPlayer());
        }

        /// <summary>TombStone localizes both the phrase and dynamic owner name. Keep both pieces.</summary>
        public static string Name(Container chest)
        {
            var grave = chest.GetComponent<TombStone>();
            // A grave's name is its localized phrase followed by the owner name, and any stored
            // label is ignored.
            if (grave != null) return Localization.instance.Localize(grave.m_text) + " " + grave.GetOwnerName();
            var label = Label(chest);
            // An empty label falls back to the localized base name.
            return label.Length > 0 ? label : Localization.instance.Localize(chest.m_name);
        }

        sealed class Origin
        {
            public Piece Piece;
            public bool Vehicle;
        }

        internal static bool CanEdit(Container chest)
        {
            var player = Player.m_localPlayer;
            // Only a chest that ChestShare reports as viewed can be edited.
            if (player == null || chest == null || chest.m_nview == null || !chest.m_nview.IsValid() || !ChestShare.IsViewed(chest)) return false;
            // Access needs the container's own check and, when it is guarded, the private-area
            // check. Reach is 5 for a remote view and 10 otherwise.
            return ChestPanelRules.CanAct(chest.m_nview.IsOwner(), ChestShare.IsRemoteView(chest),
                chest.CheckAccess(player.GetPlayerID()) && (!chest.m_checkGuardStone ||
                    PrivateArea.CheckAccess(chest.transform.position, 0f, false, false)),
                !player.IsDead(), Vector3.Distance(player.transform.position, chest.transform.position) <= (ChestShare.IsRemoteView(chest) ? 5f : 10f));
        }

        internal static bool SetLabel(Container chest, string label)
        {
            if (!CanEdit(chest) || chest.GetComponent<TombStone>() != null) return false;
            if (ChestShare.IsRemoteView(chest))
                return ChestShare.RequestEdit(chest, ReqKind.Label, ":" + ChestPanelRules.Label(label));
            // The local path writes the cleaned label straight into the ZDO.
            chest.m_nview.GetZDO().Set(LabelKey, ChestPanelRules.Label(label));
            return true;
        }
        /// <summary>
        /// This is the same access test CanEdit builds inline, used by SaveLabel.
        /// </summary>
        static bool Access(Container chest, Player p)
            => chest.CheckAccess(p.GetPlayerID()) && (!chest.m_checkGuardStone ||
                PrivateArea.CheckAccess(chest.transform.position, 0f, false, false));
        internal static string SaveLabel(Container chest, string label)
        {
            var p = Player.m_localPlayer;
            if (p == null || chest == null || chest.m_nview == null || !chest.m_nview.IsValid() || chest.GetComponent<TombStone>() != null)
                return Lang.T("inventory.label_not_saved_chest_closed", "Label not saved: chest closed");
            // Reach is always 10 here, because RouteLabel only uses it for chests that are not
            // open in the panel.
            switch (ChestPanelRules.RouteLabel(ChestShare.IsViewed(chest), chest.m_nview.IsOwner(), Access(chest, p),
                !p.IsDead(), Vector3.Distance(p.transform.position, chest.transform.position) <= 10f))
            {
                case LabelRoute.Direct:
                    chest.m_nview.GetZDO().Set(LabelKey, ChestPanelRules.Label(label));
                    return Lang.T("inventory.label_saved", "Label saved");
                case LabelRoute.Panel:
                    // For a remote view a successful request returns null instead of a saved
                    // message. A failed SetLabel returns the generic not-saved message.
                    return SetLabel(chest, label) ? (!ChestShare.IsRemoteView(chest) ? Lang.T("inventory.label_saved", "Label saved") : null)
                        : Lang.T("inventory.label_not_saved", "Label not saved");
                default: return Lang.T("inventory.label_not_saved_chest_closed", "Label not saved: chest closed");
            }
        }
        internal static void SaveIfOwner(Container chest)
        {
            // Only the network owner saves, and only while the view is valid.
            if (chest != null && chest.m_nview != null && chest.m_nview.IsValid() && chest.m_nview.IsOwner())
                chest.Save();
        }
        internal static bool SetCrafting(Container chest, bool value)
        {
            if (!CanEdit(chest) || chest.GetComponent<TombStone>() != null) return false;
            if (ChestShare.IsRemoteView(chest))
                return ChestShare.RequestEdit(chest, ReqKind.Crafting, value ? "1" : "0");
            chest.m_nview.GetZDO().Set(CraftingKey, value);
            return true;
        }

        /// <summary>Explicit opt-in from the chest panel; never applies to a world structure.</summary>
        public static bool Collects(Container chest) => chest != null && chest.m_nview != null && chest.m_nview.IsValid()
            && !World(chest) && chest.m_nview.GetZDO().GetBool(CollectKey, false);
        internal static bool SetCollect(Container chest, bool value)
        {
            // Collect can't be set from a remote view at all, nor for a kind whose panel shows no
            // collect toggle.
            if (!CanEdit(chest) || ChestShare.IsRemoteView(chest) || !ChestPanelRules.Collects(ChestPanel.Kind(chest))) return false;
            chest.m_nview.GetZDO().Set(CollectKey, value);
            return true;
        }

        internal static void Init()
        {
            var harmony = new Harmony("fjordcraft.cyribex.inventory.chestlabels");
            harmony.PatchAll(typeof(Patches));
            // The patch instance is also passed to LedgerTrack under a descriptive name.
            LedgerTrack.Patch(harmony, "inventory chest labels");
        }

        static class Patches
        {
            [HarmonyPatch(typeof(Container), "GetHoverName")]
            [HarmonyPostfix]
            static void HoverName(Container __instance, ref string __result)
            {
                string label = Label(__instance);
                // Any non-empty label replaces the hover name.
                if (label.Length > 0) __result = label;
            }

            [HarmonyPatch(typeof(Container), "GetHoverText")]
            [HarmonyPostfix]
            static void HoverText(Container __instance, ref string __result)
            {
                string label = Label(__instance);
                if (label.Length == 0) return;
                string baseName = Localization.instance.Localize(__instance.m_name);
                // Only a hover text that starts with the exact localized base name gets its prefix
                // swapped for the label. Any other text is left untouched.
                if (__result.StartsWith(baseName, StringComparison.Ordinal))
                    __result = label + __result.Substring(baseName.Length);
            }
        }
    }
}

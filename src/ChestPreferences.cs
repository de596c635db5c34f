/*
 * Stores and reads per-chest name, crafting and collect flags on the chest's networked ZDO and
 * swaps the stored name into the chest's hover text through Harmony postfixes. Reads normalize
 * through `ChestPanelRules.Label` and fall back to defaults when the network view is missing or
 * invalid. Edits pass through `CanEdit`, then either write the ZDO locally or send a `ChestShare`
 * request when the chest is a remote view. `World` caches each chest's piece and vehicle lookup in
 * a weak table so per-frame calls avoid repeated component searches. `Init` must run to install
 * the hover patches.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Inventory {
  /// <summary>
  /// Per-chest panel state stored on the ZDO: a label, the crafting switch (see <see cref="ChestPanel"/>)
  /// and the collect-nearby switch. A tombstone's text is its engravings, and a world pile neither
  /// crafts nor collects.
  /// </summary>
  public static class ChestPreferences {
    /// <summary>Wire keys are the compatibility boundary.</summary>
    public const string LabelKey = "mw.inventory.label";

    /// <summary>Whether the chest's items count for crafting — defaults on, so a fresh chest crafts as it did.</summary>
    public const string CraftingKey = "mw.inventory.crafting";
    /// <summary>Collection flag; absent means a plain chest waits for an inside-panel Collect tap.</summary>
    public const string CollectKey = "mw.inventory.collect";

    /// <summary>
    /// Tombstones and chests without a valid network view read as empty; stored text is normalized
    /// again on read.
    /// </summary>
    public static string Label(Container chest) {
      bool obj = chest != null && chest.GetComponent<TombStone>() == null && chest.m_nview != null && chest.m_nview.IsValid();
      return ChestPanelRules.Label(obj ? chest.m_nview.GetZDO().GetString(LabelKey, "") : "");
    }

    /// <summary>Whether the chest counts for crafting — on by default, never for the world pile.</summary>
    public static bool UsedForCrafting(Container chest) {
      // An unset key reads as true, so only an explicit false turns crafting off.
      return chest != null && chest.m_nview != null && chest.m_nview.IsValid() && !World(chest) && chest.m_nview.GetZDO().GetBool(CraftingKey, true);
    }


    /// <summary>
    /// The world's pile — see <see cref="ChestPanelRules.IsWorld(bool, bool, bool, bool)"/>. The Piece
    /// is resolved once and cached on the chest: labels refresh every frame while a panel is open, and
    /// pieces never reparent or change ownership.
    /// </summary>
    static readonly ConditionalWeakTable<Container, Origin> Origins = new ConditionalWeakTable<Container, Origin>();

    /// <summary>
    /// Holds the first lookup's results for one chest: its parent `Piece`, if any, and whether a
    /// cart or ship is above it.
    /// </summary>
    private sealed class Origin { public Piece Piece; public bool Vehicle; }

    public static bool World(Container chest) {
      if (chest == null) return false;
      Origin o;
      // The weak table drops entries with their chest, and the first call for each chest fills its
      // entry.
      if (!Origins.TryGetValue(chest, out o)) {
        // the vehicle answer (boat, or the personal cart) is as stable as the piece: neither
        // component ever moves onto or off its own chest object
        Origins.Add(chest, o = new Origin { Piece = chest.GetComponentInParent<Piece>(), Vehicle = chest.GetComponentInParent<Vagon>() != null || chest.GetComponentInParent<Ship>() != null });
      }
      // The tombstone check runs on every call, while piece and vehicle come from the cached
      // entry.
      return ChestPanelRules.IsWorld(chest.GetComponent<TombStone>() != null, o.Vehicle, o.Piece != null, o.Piece != null && o.Piece.IsPlacedByPlayer());
    }

    /// <summary>The name a chest shows: its label, else the prefab's name.</summary>
    public static string Name(Container chest) {
      // Graves show their localized engraving followed by the owner name; other chests show the
      // label, else the localized prefab name.
      TombStone grave = chest.GetComponent<TombStone>();
      if (grave != null) return Localization.instance.Localize(grave.m_text) + " " + grave.GetOwnerName();
      var label = Label(chest);
      return label.Length > 0 ? label : Localization.instance.Localize(chest.m_name);
    }

    /// <summary>Namer, or a remote viewer with access — the authority both edits and the host share.</summary>
    internal static bool CanEdit(Container chest) {
      // Requires the chest to be viewed; reach is the registry range for ranged chests, half of
      // `Range` (5) for a remote view, and `Range` (10) otherwise.
      var player = Player.m_localPlayer;
      return player != null && chest != null && chest.m_nview != null && chest.m_nview.IsValid() && ChestShare.IsViewed(chest)
        && ChestPanelRules.CanAct(chest.m_nview.IsOwner(), ChestShare.IsRemoteView(chest), chest.CheckAccess(player.GetPlayerID()) && (!chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position, 0f, false, false)), !player.IsDead(), Vector3.Distance(player.transform.position, chest.transform.position) <= (ChestCycle.IsRanged(chest) ? ChestRegistry.Range : ChestShare.IsRemoteView(chest) ? Range / 2f : Range));
    }

    /// <summary>An editor's label edit — bounds-checked mirror of the host's guard, for display consistency.</summary>
    internal static bool SetLabel(Container chest, string label) {
      // Tombstones are refused here as well as by the label read, so their engraving is never
      // overwritten.
      if (!CanEdit(chest) || chest.GetComponent<TombStone>() != null) return false;
      // A remote view cannot write the ZDO, so the normalized label goes to `ChestShare` prefixed
      // with a colon.
      if (ChestShare.IsRemoteView(chest)) return ChestShare.RequestEdit(chest, ReqKind.Label, ":" + ChestPanelRules.Label(label), false, null);
      chest.m_nview.GetZDO().Set(LabelKey, ChestPanelRules.Label(label));
      return true;
    }

    /// <summary>
    /// Same access test `CanEdit` applies inline: the chest's own access check plus, when it checks
    /// guard stones, access at its position.
    /// </summary>
    private static bool Access(Container chest, Player p) {
      return chest.CheckAccess(p.GetPlayerID()) && (!chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position, 0f, false, false));
    }

    /// <summary>Saves a label the way the panel sees it: the viewer's ZDO when it holds the chest,
    /// otherwise a request the host answers — a viewer never writes a copy Valheim discards.</summary>
    internal static string SaveLabel(Container chest, string label) {
      var player = Player.m_localPlayer;
      if (player == null || chest == null || chest.m_nview == null || !chest.m_nview.IsValid() || chest.GetComponent<TombStone>() != null) {
        return Core.Lang.T("inventory.label_not_saved_chest_closed", "Label not saved: chest closed");
      }
      // Reach here is always `Range`; the route then decides between panel editing, a direct write
      // or refusal.
      var route = ChestPanelRules.RouteLabel(ChestShare.IsViewed(chest), chest.m_nview.IsOwner(), Access(chest, player), !player.IsDead(), Vector3.Distance(player.transform.position, chest.transform.position) <= Range);
      // A remote-view request returns null, giving no confirmation message; a local panel edit
      // reports saved or not saved.
      if (route == LabelRoute.Panel) return SetLabel(chest, label)
        ? (ChestShare.IsRemoteView(chest) ? null : Core.Lang.T("inventory.label_saved", "Label saved"))
        : Core.Lang.T("inventory.label_not_saved", "Label not saved");
      if (route == LabelRoute.Refused) return Core.Lang.T("inventory.label_not_saved_chest_closed", "Label not saved: chest closed");
      // The Direct route writes the normalized label without going through `CanEdit`, which
      // requires a viewed chest.
      chest.m_nview.GetZDO().Set(LabelKey, ChestPanelRules.Label(label));
      return Core.Lang.T("inventory.label_saved", "Label saved");
    }

    internal static void SaveIfOwner(Container chest) {
      // Only the owning peer calls `Save`, and only with a valid view.
      if (chest != null && chest.m_nview != null && chest.m_nview.IsValid() && chest.m_nview.IsOwner()) chest.Save();
    }

    internal static bool SetCrafting(Container chest, bool value) {
      if (!CanEdit(chest) || chest.GetComponent<TombStone>() != null) return false;
      if (ChestShare.IsRemoteView(chest)) return ChestShare.RequestEdit(chest, ReqKind.Crafting, value ? "1" : "0", false, null);
      var zdo = chest.m_nview.GetZDO();
      // The revision before the write lets the check below tell whether only this flag changed the
      // ZDO.
      uint before = zdo.DataRevision;
      zdo.Set(CraftingKey, value);
      // When `OnlyOpenFlagChanged` allows it, the chest's recorded revision is moved to the new
      // one so the flag write alone does not leave it behind.
      if (Core.ContainerAccessRules.OnlyOpenFlagChanged(chest.m_lastRevision, before, zdo.DataRevision)) chest.m_lastRevision = zdo.DataRevision;
      return true;
    }

    /// <summary>Whether this chest collects from nearby spills. The unset default is off: a fresh box waits for a tap.</summary>
    public static bool Collects(Container chest) {
      // An unset key reads as false, and world piles never collect.
      return chest != null && chest.m_nview != null && chest.m_nview.IsValid() && !World(chest) && chest.m_nview.GetZDO().GetBool(CollectKey, false);
    }

    /// <summary>An editor's switch flip. Local edits on collecting kinds only — a remote view is refused.</summary>
    internal static bool SetCollect(Container chest, bool value) {
      // Beyond `CanEdit`, a remote view or any kind other than Chest and Personal returns false
      // without writing.
      if (!CanEdit(chest) || ChestShare.IsRemoteView(chest) || !ChestPanelRules.Collects(ChestPanel.Kind(chest))) return false;
      chest.m_nview.GetZDO().Set(CollectKey, value);
      return true;
    }

    /// <summary>
    /// Reach limit in world units used by `CanEdit` and `SaveLabel`.
    /// </summary>
    const int Range = 10;
    internal static void Init() {
      var harmony = new Harmony("examplemodder.cyribex.inventory.chestlabels");
      // Applies the hover postfixes in the nested `Patches` class; without this call hover text
      // keeps the prefab name.
      harmony.PatchAll(typeof(Patches));
      Core.LedgerTrack.Patch(harmony, "inventory chest labels");
    }

    private static class Patches {
      [HarmonyPatch(typeof(Container), nameof(Container.GetHoverName))]
      [HarmonyPostfix]
      static void HoverName(Container __instance, ref string __result) {
        var label = Label(__instance);
        // An empty label leaves the game's hover name untouched.
        if (label.Length > 0) __result = label;
      }

      // The interact hover line is "Name + use hint" — keep the hint; swap only the name it was built around.
      [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
      [HarmonyPostfix]
      static void HoverText(Container __instance, ref string __result) {
        var label = Label(__instance);
        if (label.Length <= 0) return;
        var name = Localization.instance.Localize(__instance.m_name);
        // Replaces only a leading localized prefab name and keeps the rest of the line; if the
        // text does not start with it, the hover text is left as it was.
        if (__result.StartsWith(name, System.StringComparison.Ordinal)) __result = label + __result.Substring(name.Length);
      }
    }
  }
}

/*
 * Turns container facts into panel layout numbers, the controls each container kind shows,
 * normalized chest names, search matches and move permissions, all as pure calculations with no
 * scene access. `Kind` and `IsWorld` choose a `ContainerKind`, and from it `Actions`, `Labelled`,
 * `Collects` and `TakeOnly` decide the toolbar. The layout methods then stack their offsets:
 * `ButtonRows` feeds `SearchTop`, then `LabelTop`, `SwitchTop`, `CollectTop` and `ControlsHeight`
 * each build on the one before. `ChestPrefabCache` keeps read templates by hash until its scene,
 * registry or count changes.
 */
using System;
using System.Linq;

namespace CyriBex.Inventory {
  /// <summary>The panel's pure law: toolbar visibility and chest naming are scene-free.</summary>
  public static class ChestPanelRules {
    /// <summary>The widest name the panel accepts.</summary>
    public const int LabelLimit = 40;

    /// <summary>Default panel columns.</summary>
    public const int Columns = 8;

    /// <summary>
    /// The sort/filter rail is fixed; the action grid beside it uses native buttons.
    /// </summary>
    public const float ControlsWidth = 286f;
    public const float ButtonHeight = 28f;
    public const float FieldHeight = 30f;
    public const float SwitchHeight = 32f;
    public const float ControlGap = 6f;
    public const int MaxButtonRows = 2;
    public const float LabelWait = 5f;

    /// <summary>Action buttons per row: three in the narrow layout, six in the wide one.</summary>
    public static int ButtonsPerRow(bool wide) {
      // Six per row when wide, three when narrow; every row and offset method below divides by
      // this.
      return wide ? 6 : 3;
    }

    /// <summary>Rows of action buttons — second row when the last action would not fit its row.</summary>
    public static int ButtonRows(ContainerKind kind, bool wide) {
      // Ceiling division of the action count by the row width: a count of five gives (5+2)/3 = 2
      // rows narrow and (5+5)/6 = 1 row wide, while the single Take all of a grave or the world
      // gives one row.
      return (Actions(kind).Length + ButtonsPerRow(wide) - 1) / ButtonsPerRow(wide);
    }

    /// <summary>Grid row of actions[index].</summary>
    public static int ButtonRow(int index, bool wide) {
      // Negative indices are clamped to row 0; in the narrow layout index 4 gives row 4/3 = 1.
      return Math.Max(0, index) / ButtonsPerRow(wide);
    }

    /// <summary>Top offset of one grid row inside the panel body.</summary>
    public static float ButtonRowTop(int row) {
      // The 34 step is numerically ButtonHeight plus ControlGap, so row 1 starts at 34 and row 2
      // at 68.
      return row * 34f;
    }

    /// <summary>Top of the search knot below every grid row.</summary>
    public static float SearchTop(ContainerKind kind, bool wide) {
      // The search sits one row step below the last button row, at 68 for two rows.
      return ButtonRows(kind, wide) * 34f;
    }

    /// <summary>No naming or boundaries: the world is a step-in pile that vanishes with its last stack.</summary>
    public static bool TakeOnly(ContainerKind kind) {
      // Only the World kind counts as take-only; graves are restricted separately in `Labelled`
      // and `Actions`.
      return kind == ContainerKind.World;
    }

    /// <summary>Nothing to store beside the world — no search, label, or crafting switch.</summary>
    public static bool Searchable(ContainerKind kind) {
      return !TakeOnly(kind);
    }

    /// <summary>
    /// Everyone who can open a chest may name it and choose whether its items count for crafting,
    /// so the panel keeps both fields beside Valheim's crafting cells — except graves, which have
    /// no label to keep, and the world, whose step-in pile has nothing to name.
    /// </summary>
    public static bool Labelled(ContainerKind kind) {
      // True for Chest, Personal, Cart and Ship; graves and the world show no label or crafting
      // switch.
      return kind != ContainerKind.Grave && !TakeOnly(kind);
    }

    /// <summary>Widest measurement allowed for capacity after reserving its actions and portrait gaps.</summary>
    public static float CapacityMaxWidth(float width, bool trash, int arrows = 0) {
      // Subtracts a fixed 65 plus two compact gaps, one button-and-gap for the trash button when
      // present, and one more per arrow from the body width, and clamps the result at zero so a
      // narrow panel never gives a negative width.
      return Math.Max(0f, CyriBex.UI.PanelMath.BodyWidth(width) - (65f + 2f * CyriBex.UI.PanelMath.CompactGap + (trash ? ButtonHeight + CyriBex.UI.PanelMath.CompactGap : 0f) + arrows * (ButtonHeight + CyriBex.UI.PanelMath.CompactGap)));
    }

    /// <summary>The compact panel halves only its labelled controls; a world pile never splits.</summary>
    static bool Halves(ContainerKind kind, bool wide) { return wide && Labelled(kind); }

    /// <summary>Compact search width, stopping short of the label and grouped actions to its right.</summary>
    public static float SearchWidth(ContainerKind kind, bool wide, float width) {
      // Wide labelled kinds split the row with the label: at width 286 the search gets (286-6)/2 =
      // 140, and `LabelLeft` starts at (286+6)/2 = 146, so 146+140 fills the row exactly with one
      // gap between.
      return Halves(kind, wide) ? (width - ControlGap) / 2f : width;
    }

    /// <summary>Left of the label field; half the width in the compact panel, zero otherwise.</summary>
    public static float LabelLeft(bool wide, float width) { return wide ? (width + ControlGap) / 2f : 0f; }

    /// <summary>Width of the label field.</summary>
    public static float LabelWidth(bool wide, float width) { return wide ? (width - ControlGap) / 2f : width; }

    /// <summary>Top of the label field. Below the search rows it is a knot of its own; beside the
    /// search in the compact panel, where the crafting switch then fills the freed knot.</summary>
    public static float LabelTop(ContainerKind kind, bool wide) { return SearchTop(kind, wide) + (wide ? 0f : FieldHeight + ControlGap); }

    /// <summary>Top of the crafting switch, one knot below the label field.</summary>
    public static float SwitchTop(ContainerKind kind, bool wide = false) { return LabelTop(kind, wide) + FieldHeight + ControlGap; }

    /// <summary>Kinds with a collect switch — the step-in World pile has no gathering mode.</summary>
    public static bool Collects(ContainerKind kind) { return kind == ContainerKind.Chest || kind == ContainerKind.Personal; }

    /// <summary>Top of the collect-nearby switch, one knot below crafting.</summary>
    public static float CollectTop(ContainerKind kind, bool wide = false) { return SwitchTop(kind, wide) + SwitchHeight + ControlGap; }

    /// <summary>Height the search-side controls occupy — a single button row for the world pile.</summary>
    public static float ControlsHeight(ContainerKind kind, bool wide, bool collectVisible = true) {
      // A world pile shows only its button row, 28 high.
      if (TakeOnly(kind)) return ButtonHeight;
      // Graves end after the search field, 30 below the search top.
      if (!Labelled(kind)) return SearchTop(kind, wide) + FieldHeight;
      // Narrow chest with two button rows: search 68, label 104, switch 140, collect 178, plus 32
      // gives 210; with the collect switch hidden or not allowed, the height ends at the crafting
      // switch instead.
      return (collectVisible && Collects(kind) ? CollectTop(kind, wide) : SwitchTop(kind, wide)) + SwitchHeight;
    }

    /// <summary>
    /// Columns the item grid displays: Valheim's own chest grid keeps its native width.
    /// </summary>
    public static int ViewColumns(bool gamepad, int nativeColumns) {
      // Only the native column count decides the result, raised to at least one; the gamepad flag
      // does not change it.
      return Math.Max(1, nativeColumns);
    }

    /// <summary>Grid rows for a slot count, at least one even when empty.</summary>
    public static int Rows(int slots, int columns = Columns) {
      // Ceiling division with slots clamped to zero and columns to at least one: 17 slots in 8
      // columns give (17+7)/8 = 3 rows, and 0 slots still give 1.
      return Math.Max(1, (Math.Max(0, slots) + Math.Max(1, columns) - 1) / Math.Max(1, columns));
    }

    /// <summary>The capacity readout under the title.</summary>
    public static string Capacity(int used, int slots) {
      return Core.Lang.T("inventory.capacity", "{0} of {1} slots", used, slots);
    }

    /// <summary>The storage kind in play, from the questions the panel already knows answers to.</summary>
    public static ContainerKind Kind(bool grave, bool cart, bool ship, bool personal, bool world = false) {
      // Checked in priority order, so a grave wins over cart, ship and world, and a flag lower
      // down only counts when every earlier one is false.
      if (grave) return ContainerKind.Grave;
      if (cart) return ContainerKind.Cart;
      if (ship) return ContainerKind.Ship;
      if (world) return ContainerKind.World;
      return personal ? ContainerKind.Personal : ContainerKind.Chest;
    }

    /// <summary>
    /// Whether an unsecured vanilla pile reads as the world rather than a chest. A grave or a chest
    /// aboard a boat or cart never does; otherwise a chest without a player-placed piece does.
    /// </summary>
    public static bool IsWorld(bool grave, bool vehicle, bool hasPiece, bool placedByPlayer) {
      // A grave or vehicle is never the world; otherwise a missing piece, or a piece not placed by
      // a player, makes it the world.
      return !grave && !vehicle && (!hasPiece || !placedByPlayer);
    }

    /// <summary>The actions in visible panel order; graves and the world offer only "Take all".</summary>
    public static ChestAction[] Actions(ContainerKind kind) {
      // Graves and the world get a fresh one-element array; every other kind gets every
      // `ChestAction` value in enum order, which sets the button order and count.
      return kind == ContainerKind.Grave || TakeOnly(kind)
        ? new[] { ChestAction.TakeAll }
        : (ChestAction[])Enum.GetValues(typeof(ChestAction));
    }

    /// <summary>
    /// Keeps a chest name in bounds and visible: control characters break the hover line and the RPC
    /// frame, and Valheim's richtext markup would render <c>&lt;color</c> as a live tag — so both are
    /// dropped. Characters are dropped before the limit bites, so a cut can never leave a lone high
    /// surrogate behind (a broken UTF-8 frame would disconnect the peer).
    /// </summary>
    public static string Label(string text) {
      // Filters control characters and angle brackets first, then keeps at most 40 characters,
      // then trims; "  <b>Ore\n" becomes "bOre". Leading spaces count toward the 40 before the
      // trim removes them.
      string kept = new string((text ?? "").Where(c => !char.IsControl(c) && c != '<' && c != '>').Take(LabelLimit).ToArray()).Trim();
      // the Length guard covers a name that trims to nothing
      return kept.Length > 0 && char.IsHighSurrogate(kept[kept.Length - 1]) ? kept.Substring(0, kept.Length - 1) : kept;
    }

    /// <summary>Whether typed text is a different name than the stored one — the guard against clearing.</summary>
    public static bool LabelChanged(string typed, string stored) { return Label(typed) != Label(stored); }

    /// <summary>What the name reads until the owner confirms it: a sent name is shown at once, so the
    /// popup vanishing after a mistyped one cannot make the edit silently evaporate.</summary>
    public static string ShownLabel(string stored, string sent, float now, float until) {
      // The sent text wins only while it is non-null, differs from the stored name and `now` has
      // not passed `until`; after that the stored name shows again.
      return sent != null && sent != stored && now <= until ? sent : stored;
    }

    /// <summary>Whether an item name belongs to a search — case-insensitive, and an empty search matches all.</summary>
    public static bool Matches(string query, string name) {
      // A null name is compared as empty, so it only matches a blank query; the query is trimmed
      // before the case-insensitive ordinal search.
      return string.IsNullOrWhiteSpace(query) || (name ?? "").IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>A search that actually narrowed the grid — a click on a non-empty search must keep its
    /// filtered transfer, while a click with nothing typed falls through to the player's own grid.</summary>
    public static bool Hit(string query, string name) {
      // Unlike `Matches`, a blank query returns false here, so only a typed search can count as a
      // hit.
      return !string.IsNullOrWhiteSpace(query) && Matches(query, name);
    }

    /// <summary>Whether one drag or click may move a slot.</summary>
    public static bool Transfer(bool player, int row, bool equipped, bool quest, bool similar, bool alreadyPresent, bool dedicated = false, bool locked = false) {
      // A locked player slot is refused outright; the dedicated flag only reaches `Movable` for
      // player slots; and a "similar" transfer also needs the item already present on the other
      // side.
      return !(player && locked) && InventoryActionRules.Movable(equipped, quest, player && dedicated, row, player) && (!similar || alreadyPresent);
    }

    /// <summary>Whether Valheim's native transfer action may handle an unlocked panel.</summary>
    public static bool NativeTakeAll(ContainerKind kind, ChestAction action) {
      // True only for Take all on a grave or world pile; every other kind and action returns
      // false.
      return (kind == ContainerKind.Grave || TakeOnly(kind)) && action == ChestAction.TakeAll;
    }

    /// <summary>How a label edit reaches the ZDO: the host router only trusts labels sent through the
    /// chest panel, so a viewed owner edits locally and a remote view rides the RPC — a refused open
    /// must not turn into a forged wire label.</summary>
    public static LabelRoute RouteLabel(bool viewed, bool owner, bool access, bool alive, bool inReach) {
      // A viewed chest always routes through the panel whatever the other flags; otherwise owner,
      // access, life and reach must all hold for a direct write, and any failure refuses.
      return viewed ? LabelRoute.Panel : owner && access && alive && inReach ? LabelRoute.Direct : LabelRoute.Refused;
    }

    /// <summary>Who may edit a chest's label and crafting flag: an owner, or a remote viewer with access.</summary>
    public static bool CanAct(bool owner, bool remote, bool access, bool alive, bool inReach) {
      // Either ownership or a remote view is enough for the first part, but access, being alive
      // and being in reach are each still required.
      return (owner || remote) && access && alive && inReach;
    }

    /// <summary>One action's accessible and button label.</summary>
    public static string ActionLabel(ChestAction action) {
      // Any action not listed here, including Sort, falls through to the Sort label below.
      switch (action) {
        case ChestAction.TakeAll: return Core.Lang.T("inventory.take_all", "Take all");
        case ChestAction.PutAll: return Core.Lang.T("inventory.put_all", "Put all");
        case ChestAction.PutSimilar: return Core.Lang.T("inventory.put_similar", "Put similar");
        case ChestAction.FillStacks: return Core.Lang.T("inventory.fill_stacks", "Fill stacks");
      }
      return Core.Lang.T("inventory.sort", "Sort");
    }
  }

  /// <summary>A cache of prefab templates; Reset clears it when the scene, registry or count changes.</summary>
  public sealed class ChestPrefabCache<T> where T : class {
    /// <summary>
    /// Templates keyed by prefab hash; a null read result is stored too and returned on later
    /// lookups.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<int, T> _prefabs = new System.Collections.Generic.Dictionary<int, T>();
    /// <summary>
    /// The starting count of -1 together with null scene and registry is also the state `Clear`
    /// resets to.
    /// </summary>
    object _scene, _registry; int _count = -1;

    /// <summary>
    /// Scene and registry are compared by reference; any difference in the three keys empties the
    /// cache before the new keys are stored.
    /// </summary>
    public void Reset(object scene, object registry, int count) {
      if (scene == _scene && registry == _registry && count == _count) return;
      Clear();
      _scene = scene; _registry = registry; _count = count;
    }

    /// <summary>
    /// On a miss, calls `read` once and stores its result, so later calls with the same hash skip
    /// the delegate.
    /// </summary>
    public T Get(int hash, Func<int, T> read) {
      T value;
      return _prefabs.TryGetValue(hash, out value) ? value : _prefabs[hash] = read(hash);
    }

    public void Clear() { _prefabs.Clear(); _scene = null; _registry = null; _count = -1; }
  }
}

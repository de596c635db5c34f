/*
 * Holds the chest panel's rules as pure functions of their arguments: the layout, which controls
 * and actions each container kind gets, label cleanup and the checks for transfers and
 * permissions. A small cache for prefab lookups sits alongside them. The layout methods build on
 * each other. Button rows give the search field's top, which gives the label field's top, then the
 * switch's top and then the collect toggle's top. ControlsHeight picks the lowest control the kind
 * shows. Actions decides the button count, which feeds ButtonRows and so every top below it.
 * ChestPrefabCache keeps its lookups until Reset sees a different scene, registry or count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Inventory
{
    /// <summary>Pure chest-panel rules.</summary>
    public static class ChestPanelRules
    {
        public const int LabelLimit = 40;
        public const int Columns = 8;
        public const float ControlsWidth = 286f;
        public const float ButtonHeight = 28f;
        public const float FieldHeight = 30f;
        public const float SwitchHeight = 32f;
        public const float ControlGap = 6f;
        public const int MaxButtonRows = 2;
        public const float LabelWait = 5f;

        /// <summary>
        /// A wide panel fits six buttons on one row and a narrow panel fits three.
        /// </summary>
        public static int ButtonsPerRow(bool wide) => wide ? 6 : 3;
        /// <summary>
        /// This is ceiling division of the action count by buttons per row. With five actions,
        /// narrow gives (5+3-1)/3 = 2 rows and wide gives (5+6-1)/6 = 1 row. A take-only kind has
        /// one action, so it always gets one row.
        /// </summary>
        public static int ButtonRows(ContainerKind kind, bool wide) =>
            (Actions(kind).Length + ButtonsPerRow(wide) - 1) / ButtonsPerRow(wide);
        /// <summary>
        /// A negative index is clamped to row 0.
        /// </summary>
        public static int ButtonRow(int index, bool wide) => Math.Max(0, index) / ButtonsPerRow(wide);
        /// <summary>
        /// Rows are 34 apart, which is ButtonHeight 28 plus ControlGap 6.
        /// </summary>
        public static float ButtonRowTop(int row) => row * 34f;
        /// <summary>
        /// The search field starts right under the last button row, at the same 34 pitch.
        /// </summary>
        public static float SearchTop(ContainerKind kind, bool wide) => ButtonRows(kind, wide) * 34f;
        public static bool TakeOnly(ContainerKind kind) => kind == ContainerKind.World;
        public static bool Searchable(ContainerKind kind) => !TakeOnly(kind);
        public static bool Labelled(ContainerKind kind) => kind != ContainerKind.Grave && !TakeOnly(kind);
        /// <summary>
        /// The search field shares its row with the label field only when the panel is wide and the
        /// kind shows a label.
        /// </summary>
        static bool Halves(ContainerKind kind, bool wide) => wide && Labelled(kind);
        /// <summary>
        /// With the default width of 286, a halved search field is (286-6)/2 = 140 wide.
        /// </summary>
        public static float SearchWidth(ContainerKind kind, bool wide, float width)
            => Halves(kind, wide) ? (width - ControlGap) / 2f : width;
        /// <summary>
        /// For width 286 the label starts at (286+6)/2 = 146, which is the 140-wide search field
        /// plus the 6 gap.
        /// </summary>
        public static float LabelLeft(bool wide, float width) => wide ? (width + ControlGap) / 2f : 0f;
        public static float LabelWidth(bool wide, float width) => wide ? (width - ControlGap) / 2f : width;
        /// <summary>
        /// A wide panel puts the label on the search row. A narrow panel stacks it one field plus
        /// one gap (36) lower.
        /// </summary>
        public static float LabelTop(ContainerKind kind, bool wide) =>
            SearchTop(kind, wide) + (wide ? 0f : FieldHeight + ControlGap);
        public static float SwitchTop(ContainerKind kind, bool wide = false) => LabelTop(kind, wide) + FieldHeight + ControlGap;
        public static bool Collects(ContainerKind kind) => kind == ContainerKind.Chest || kind == ContainerKind.Personal;
        public static float CollectTop(ContainerKind kind, bool wide = false) => SwitchTop(kind, wide) + SwitchHeight + ControlGap;
        /// <summary>
        /// A take-only kind shows only its button row, so its height is ButtonHeight. An unlabelled
        /// kind (grave) ends after the search field. A labelled kind ends after the collect toggle
        /// if it collects, otherwise after the switch. For a narrow chest with two button rows:
        /// search 68, label 104, switch 140, collect 178, height 178+32 = 210.
        /// </summary>
        public static float ControlsHeight(ContainerKind kind, bool wide)
            => !TakeOnly(kind) ? (Labelled(kind) ? (Collects(kind) ? CollectTop(kind, wide) : SwitchTop(kind, wide)) + SwitchHeight
                : SearchTop(kind, wide) + FieldHeight) : ButtonHeight;
        /// <summary>
        /// The gamepad flag does not change the result. The native column count is clamped to at
        /// least 1.
        /// </summary>
        public static int ViewColumns(bool gamepad, int nativeColumns) => Math.Max(1, nativeColumns);
        /// <summary>
        /// This is ceiling division with at least one row. Zero or negative slots still give 1 row,
        /// and 20 slots over 8 columns give 3.
        /// </summary>
        public static int Rows(int slots, int columns = Columns)
            => Math.Max(1, (Math.Max(0, slots) + Math.Max(1, columns) - 1) / Math.Max(1, columns));
        public static string Capacity(int used, int slots) => Lang.T("inventory.capacity", "{0} of {1} slots", used, slots);

        /// <summary>A physical container has exactly one human-facing material kind. A tombstone is also
        /// a Container, so its character marker is classified before chest or vehicle inventories.</summary>
        public static ContainerKind Kind(bool grave, bool cart, bool ship, bool personal, bool world = false) =>
            grave ? ContainerKind.Grave : cart ? ContainerKind.Cart : ship ? ContainerKind.Ship :
                world ? ContainerKind.World : personal ? ContainerKind.Personal : ContainerKind.Chest;

        /// <summary>A container that is neither a grave nor a vehicle and was not placed by a player
        /// counts as found in the world.</summary>
        public static bool IsWorld(bool grave, bool vehicle, bool hasPiece, bool placedByPlayer)
            => !grave && !vehicle && (!hasPiece || !placedByPlayer);

        /// <summary>
        /// Graves and world containers offer only TakeAll. Every other kind offers every
        /// ChestAction value.
        /// </summary>
        public static ChestAction[] Actions(ContainerKind kind) =>
            kind == ContainerKind.Grave || TakeOnly(kind) ? new[]
            { ChestAction.TakeAll } : (ChestAction[])Enum.GetValues(typeof(ChestAction));

        public static string Label(string text)
        {
            // Control characters and angle brackets are removed so no rich-text tag can form. The
            // text is cut to LabelLimit characters before trimming, so the result can be shorter
            // than 40.
            var clean = new string((text ?? "").Where(c => !char.IsControl(c) && c != '<' && c != '>').Take(LabelLimit).ToArray()).Trim();
            // If the cut split a surrogate pair, the dangling high surrogate is dropped so the
            // label stays valid UTF-16.
            return clean.Length > 0 && char.IsHighSurrogate(clean[clean.Length - 1]) ? clean.Substring(0, clean.Length - 1) : clean;
        }
        /// <summary>
        /// Both sides are compared after cleanup, so stripped markup or extra edge whitespace does
        /// not count as a change.
        /// </summary>
        public static bool LabelChanged(string typed, string stored) => Label(typed) != Label(stored);
        /// <summary>
        /// The sent text is shown only while it differs from the stored value and the time has not
        /// passed until. After that, or once the stored value matches, the stored label wins.
        /// </summary>
        public static string ShownLabel(string stored, string sent, float now, float until) =>
            sent != null && sent != stored && now <= until ? sent : stored;
        /// <summary>
        /// A null, empty or whitespace query matches everything. The trimmed query matches anywhere
        /// in the name, ignoring case, and a null name is treated as empty.
        /// </summary>
        public static bool Matches(string query, string name) =>
            string.IsNullOrWhiteSpace(query) || (name ?? "").IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// The dedicated flag only counts on the player side. When similar is set, the item also
        /// has to be already present on the other side.
        /// </summary>
        public static bool Transfer(bool player, int row, bool equipped, bool quest, bool similar, bool alreadyPresent,
            bool dedicated = false) =>
            InventoryActionRules.Movable(equipped, quest, player && dedicated, row, player) && (!similar || alreadyPresent);
        /// <summary>
        /// Take-all on a grave or a world container is left to the game's own handling.
        /// </summary>
        public static bool NativeTakeAll(ContainerKind kind, ChestAction action) =>
            (kind == ContainerKind.Grave || TakeOnly(kind)) && action == ChestAction.TakeAll;
        /// <summary>
        /// A chest not open in the panel is written directly only if every check passes; otherwise
        /// the write is refused. A viewed chest always goes through the panel path.
        /// </summary>
        public static LabelRoute RouteLabel(bool viewed, bool owner, bool access, bool alive, bool inReach)
            => !viewed ? (owner && access && alive && inReach ? LabelRoute.Direct : LabelRoute.Refused) : LabelRoute.Panel;
        /// <summary>
        /// A remote view can act without being the network owner, but access, being alive and being
        /// in reach are still needed.
        /// </summary>
        public static bool CanAct(bool owner, bool remote, bool access, bool alive, bool inReach)
            => (owner || remote) && access && alive && inReach;
        /// <summary>
        /// Any action not matched earlier, including Sort itself, gets the Sort label.
        /// </summary>
        public static string ActionLabel(ChestAction action) => action == ChestAction.TakeAll ? Lang.T("inventory.take_all", "Take all") :
            action == ChestAction.PutAll ? Lang.T("inventory.put_all", "Put all") :
            action == ChestAction.PutSimilar ? Lang.T("inventory.put_similar", "Put similar") :
            action == ChestAction.FillStacks ? Lang.T("inventory.fill_stacks", "Fill stacks") :
            Lang.T("inventory.sort", "Sort");
    }

    /// <summary>Prefab lookup cache, cleared when the scene, registry or prefab count changes.</summary>
    public sealed class ChestPrefabCache<T> where T : class
    {
        /// <summary>
        /// Entries are keyed by the caller's hash. A null returned by the reader is stored like any
        /// other value.
        /// </summary>
        readonly Dictionary<int, T> _prefabs = new Dictionary<int, T>();
        object _scene, _registry;
        int _count = -1;

        public void Reset(object scene, object registry, int count)
        {
            // Scene and registry are compared by reference. The cache is kept only when all three
            // match what the last Reset stored.
            if (scene == _scene && registry == _registry && count == _count) return;
            Clear();
            _scene = scene;
            _registry = registry;
            _count = count;
        }
        public T Get(int hash, Func<int, T> read)
        {
            T value;
            // TryGetValue succeeds for a stored null too, so each hash calls read at most once
            // until the next Clear.
            if (!_prefabs.TryGetValue(hash, out value)) _prefabs[hash] = value = read(hash);
            return value;
        }
        public void Clear()
        {
            _prefabs.Clear();
            _scene = null;
            _registry = null;
            _count = -1;
        }
    }
}

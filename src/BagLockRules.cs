/*
 * Keeps a set of locked bag cells, stored as one string in a bag's data dictionary, and fits
 * native inventory grids into a scrolling viewport. BagLockRules parses and writes that string.
 * BagLocks holds the one bound bag, its dictionary and the parsed set as shared static state, so
 * Bind must run before Flip or the count queries report anything for that bag. BagPanelRules holds
 * pure heading, visibility, wheel and reveal math. BagViewport's per-grid View applies that math
 * after reparenting the grid root into its own scroll list, and Clear puts the root back.
 */
using System.Globalization;
using System.Linq;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

internal static class BagLockRules
{
    /// <summary>
    /// The value under this key lists locked cells as "x,y" pairs joined by ';'.
    /// </summary>
    internal const string Key = "mw.inventory.locked_cells";

    /// <summary>
    /// Parsing is lenient: an entry without exactly two parts, or a part with a sign, spaces or
    /// non-digits (NumberStyles.None), is skipped rather than failing, and repeats collapse in the
    /// set. For example, "1,2;-1,0;3;1,2" yields only (1,2). Null or empty input gives an empty
    /// set.
    /// </summary>
    internal static System.Collections.Generic.HashSet<Vector2i> Read(string value)
    {
        System.Collections.Generic.HashSet<Vector2i> cells = new();
        if(string.IsNullOrEmpty(value))
            return cells;

        string[] entries = value.Split(';');
        for(int index = 0; index < entries.Length; index++)
        {
            string[] pair = entries[index].Split(',');
            if(pair.Length == 2 &&
                int.TryParse(pair[0], NumberStyles.None, CultureInfo.InvariantCulture, out int x) &&
                int.TryParse(pair[1], NumberStyles.None, CultureInfo.InvariantCulture, out int y))
                cells.Add(new Vector2i(x, y));
        }
        return cells;
    }

    internal static string Write(System.Collections.Generic.IEnumerable<Vector2i> cells)
    {
        // Sorting by row, then column, makes the same set always write the same string:
        // {(2,1),(0,1),(3,0)} becomes "3,0;0,1;2,1", which Read turns back into the same set.
        return string.Join(";", cells.OrderBy(cell => cell.y).ThenBy(cell => cell.x)
            .Select(cell => cell.x.ToString(CultureInfo.InvariantCulture) + "," + cell.y.ToString(CultureInfo.InvariantCulture)));
    }

    internal static bool InBag(Vector2i cell, int width, int rows)
    {
        // Half-open bounds: with width 8 and 4 rows, (7,3) is inside, while (8,0) and (0,4) are
        // not.
        return cell.x >= 0 && cell.x < width && cell.y >= 0 && cell.y < rows;
    }

    // Blocks automatic routing only; it never obstructs direct rearrangement.
    internal static bool BlocksPickup(bool automatic, bool locked, bool occupied)
    {
        // An occupied locked cell does not block, so automatic routing skips only empty locked
        // cells.
        return automatic && locked && !occupied;
    }
}

/// <summary>
/// Tracks locks for one bag at a time. Each query compares the passed inventory by reference with
/// the bound one, and any other inventory is treated as having no locks.
/// </summary>
internal static class BagLocks
{
    private static global::Inventory? _bag;
    private static System.Collections.Generic.IDictionary<string, string>? _data;
    private static System.Collections.Generic.HashSet<Vector2i> _cells = new();

    /// <summary>
    /// Only HasPickupLocks reads this gate; Flip and the count queries ignore it.
    /// </summary>
    internal static bool AutoPickup { get; set; }
    /// <summary>
    /// Bumped on every Bind and every successful Flip, so a caller holding an older value can tell
    /// the lock set may have changed.
    /// </summary>
    internal static int Revision { get; private set; }
    internal static bool HasLocks => _cells.Count > 0;

    internal static void Bind(global::Inventory? bag, System.Collections.Generic.IDictionary<string, string>? data)
    {
        _bag = bag;
        _data = data;
        Revision++;
        // The set is rebuilt from the stored value, or left empty when data is null or lacks the
        // key. The dictionary itself is kept by reference, so later Flip calls write into it.
        _cells = BagLockRules.Read(data != null && data.TryGetValue(BagLockRules.Key, out string value)
            ? value
            : null);
    }

    internal static void Unbind(global::Inventory bag)
    {
        // Clears only when this bag is the bound one, so unbinding a bag that was already replaced
        // leaves the newer binding alone.
        if(ReferenceEquals(_bag, bag))
            Bind(null, null);
    }

    internal static bool Locked(Vector2i cell)
    {
        return _cells.Contains(cell);
    }

    internal static int BagCount(global::Inventory inventory, int rows)
    {
        if(!ReferenceEquals(inventory, _bag))
            return 0;
        int width = inventory.GetWidth();
        int count = 0;
        // Counts locks below row 0 that fit the given width and row count; row-0 locks and stored
        // cells beyond a smaller grid are left out. With width 8, 4 rows and locks (1,0), (2,1)
        // and (9,2), the result is 1.
        foreach(Vector2i cell in _cells)
            if(cell.y > 0 && BagLockRules.InBag(cell, width, rows))
                count++;
        return count;
    }

    internal static bool HasBagLocks(global::Inventory inventory)
    {
        return HasLocks && ReferenceEquals(inventory, _bag);
    }

    internal static bool HasPickupLocks(global::Inventory inventory)
    {
        return AutoPickup && HasLocks && ReferenceEquals(inventory, _bag);
    }

    internal static bool Flip(global::Inventory inventory, Vector2i cell)
    {
        // Refuses when no dictionary is bound, for any other inventory, or for a cell outside the
        // grid as Slots.Rows sizes it. In those cases the set and Revision stay untouched.
        if(_data == null || !ReferenceEquals(inventory, _bag) ||
            !BagLockRules.InBag(cell, inventory.GetWidth(), Slots.Rows(inventory)))
            return false;
        // Remove returns false when the cell was not locked, so one call toggles the cell either
        // way.
        if(!_cells.Remove(cell))
            _cells.Add(cell);
        Revision++;
        // An empty set deletes the key instead of storing an empty string.
        if(_cells.Count == 0)
            _data.Remove(BagLockRules.Key);
        else
            _data[BagLockRules.Key] = BagLockRules.Write(_cells);
        // Both notifications run only after the set and the dictionary are updated.
        MaterialGuard.BagLocksChanged();
        inventory.m_onChanged?.Invoke();
        return true;
    }
}

public static class BagPanelRules
{
    public static string Held(bool available, int stacks)
    {
        // Yields the localized "+N held" text only when available and at least one stack is held;
        // otherwise it yields an empty string, which Heading checks by length.
        return available && stacks > 0
            ? Lang.T("inventory.held", "+{0} held", stacks.ToString(CultureInfo.InvariantCulture))
            : "";
    }

    public static string Heading(string title, bool available, int stacks)
    {
        string held = Held(available, stacks);
        // With title "Bag" and 3 stacks the fallback wording gives "Bag · +3 held"; with 0 stacks
        // it gives just "Bag".
        return held.Length == 0 ? title : title + " · " + held;
    }

    public static bool CellVisible(float width, float height, float left, float top, float right, float bottom)
    {
        // Edges are offsets from the viewport's top-left, with y growing downward. A 0.01
        // tolerance absorbs float error at the borders, and a zero-sized viewport never shows a
        // cell. With width 100, a cell spanning left -0.005 to right 99.995 still passes.
        return width > 0 && height > 0 && left >= -0.01f && top >= -0.01f &&
            right <= width + 0.01f && bottom <= height + 0.01f;
    }

    public static float HorizontalWheel(float x, float y, bool shift, bool verticalOverflow)
    {
        // Native horizontal wheel input wins, negated. Otherwise vertical wheel input moves
        // sideways only with shift held or when nothing overflows vertically. For example, x 0, y
        // 1, no shift and vertical overflow give 0, leaving the wheel to the vertical axis.
        return x != 0 ? -x : shift || !verticalOverflow ? -y : 0f;
    }

    public static float RevealOffset(float viewMin, float viewMax, float itemMin, float itemMax)
    {
        // An item at least as large as the view along this axis already fills it, so it gets no
        // offset rather than a snap to one of its edges.
        bool covers = itemMin <= viewMin && itemMax >= viewMax;
        return covers ? 0f : UI.ScrollRevealRules.Offset(viewMin, viewMax, itemMin, itemMax);
    }
}

// Gives native bags one kit viewport while leaving native rows, sort, and use paths intact.
internal static class BagViewport
{
    /// <summary>
    /// Per-grid takeover state. The fields saved on the first Place (root layout, parent, sibling
    /// index, native scroll enablement, ensure-visible helper and scrollbar activity) are what
    /// Clear restores.
    /// </summary>
    private sealed class View
    {
        private readonly Vector3[] _corners = new Vector3[4];
        private InventoryGrid? _grid;
        private UI.KitList? _list;
        private float _scale = 1f;
        private UnityEngine.Transform? _parent;
        private int _sibling;
        private Layout3.RectState _root;
        private UnityEngine.UI.ScrollRect? _native;
        private UnityEngine.UI.ScrollRect? _scroll;
        private bool _nativeEnabled;
        private bool _barActive;
        private ScrollRectEnsureVisible? _ensure;
        private float _contentHeight;
        /// <summary>
        /// The root is scaled by _scale, so its unscaled height is the content height divided by
        /// the scale: 600 at scale 1.5 gives 400, which draws as 600.
        /// </summary>
        internal float RootHeight => _contentHeight / _scale;
        internal bool OwnsRoot(RectTransform root) => _grid != null && _grid.m_gridRoot == root;

        internal bool Owns(InventoryGrid grid)
        {
            return ReferenceEquals(_grid, grid) && _list != null;
        }

        internal void Place(InventoryGrid grid, float height, float contentHeight, float contentWidth, float scale)
        {
            // The floor keeps RootHeight from dividing by zero.
            _scale = Mathf.Max(0.01f, scale);
            // The first placement for a grid saves the native state and builds the list; later
            // calls only update sizes.
            if(!Owns(grid))
            {
                _grid = grid;
                _root = new Layout3.RectState(grid.m_gridRoot);
                _parent = grid.m_gridRoot.parent;
                _sibling = grid.m_gridRoot.GetSiblingIndex();
                _native = grid.m_gridRoot.GetComponentInParent<UnityEngine.UI.ScrollRect>();
                if(_native != null)
                {
                    _nativeEnabled = _native.enabled;
                    // The native ScrollRect is disabled so it does not move the root alongside the
                    // list's own ScrollRect.
                    _native.enabled = false;
                }
                _ensure = grid.m_ensureVisible;
                // The grid's ensure-visible helper is detached so it cannot move the content;
                // Reveal does that job instead.
                grid.m_ensureVisible = null;
                if(grid.m_scrollbar != null)
                {
                    _barActive = grid.m_scrollbar.gameObject.activeSelf;
                    grid.m_scrollbar.gameObject.SetActive(false);
                }

                _list = UI.Kit.List(grid.transform, height);
                _list.Bare = true;
                _list.EveryPass = true;
                _list.GetComponent<UnityEngine.UI.LayoutElement>().ignoreLayout = true;
                // The layout group and fitter are disabled so layout does not overwrite the
                // content size set below.
                _list.Content.GetComponent<UnityEngine.UI.VerticalLayoutGroup>().enabled = false;
                _list.Content.GetComponent<UnityEngine.UI.ContentSizeFitter>().enabled = false;
                grid.m_gridRoot.SetParent(_list.Content, false);
                RectTransform root = grid.m_gridRoot;
                root.anchorMin = new Vector2(0f, 1f); root.anchorMax = new Vector2(1f, 1f);
                root.pivot = new Vector2(0f, 1f); root.anchoredPosition = Vector2.zero;
                root.sizeDelta = new Vector2(0f, contentHeight / _scale);
            }

            // Here and below, properties are written only when they differ, so repeated Place
            // calls leave unchanged layouts alone.
            if(_list!.Height != height)
                _list.Height = height;
            _contentHeight = contentHeight; RefreshRoot();
            RectTransform fixedRect = (RectTransform)_list.transform;
            Vector2 left = new(0f, 1f), top = new(1f, 1f);
            if(fixedRect.anchorMin != left) fixedRect.anchorMin = left;
            if(fixedRect.anchorMax != top) fixedRect.anchorMax = top;
            if(fixedRect.pivot != left) fixedRect.pivot = left;
            if(fixedRect.anchoredPosition != Vector2.zero) fixedRect.anchoredPosition = Vector2.zero;
            // Anchored across the top with a 12-unit sizeDelta, the list spans the parent width
            // plus 12 at the requested height.
            Vector2 fixedSize = new(12f, height);
            if(fixedRect.sizeDelta != fixedSize) fixedRect.sizeDelta = fixedSize;

            if(_scroll == null) _scroll = _list.GetComponent<UnityEngine.UI.ScrollRect>();
            // Horizontal scrolling turns on only when the content is wider than the grid's rect by
            // more than 0.01.
            bool wide = contentWidth > ((RectTransform)grid.transform).rect.width + 0.01f;
            if(_scroll.horizontal != wide)
                _scroll.horizontal = wide;
            // When wide, the content anchors at the top-left corner and takes contentWidth;
            // otherwise it stretches across the viewport with no extra width.
            Vector2 fit = wide ? left : top;
            Vector2 size = new(wide ? contentWidth : 0f, contentHeight);
            if(_list.Content.anchorMin != left) _list.Content.anchorMin = left;
            if(_list.Content.anchorMax != fit) _list.Content.anchorMax = fit;
            if(_list.Content.pivot != left) _list.Content.pivot = left;
            if(_list.Content.sizeDelta != size) _list.Content.sizeDelta = size;
        }

        internal void Touch()
        {
            if(_list != null) _list.Touch();
        }

        internal void ShowFromTop()
        {
            if(_list == null) return;
            // Inertia is stopped first so it cannot carry the content away again after the reset.
            if(_scroll != null) _scroll.StopMovement();
            if(_list.Content.anchoredPosition != Vector2.zero)
                _list.Content.anchoredPosition = Vector2.zero;
            _list.Touch();
        }

        internal void RefreshRoot()
        {
            RectTransform root = _grid!.m_gridRoot;
            if(root.anchorMin != new Vector2(0f, 1f)) root.anchorMin = new Vector2(0f, 1f);
            if(root.anchorMax != new Vector2(1f, 1f)) root.anchorMax = new Vector2(1f, 1f);
            if(root.pivot != new Vector2(0f, 1f)) root.pivot = new Vector2(0f, 1f);
            if(root.anchoredPosition != Vector2.zero) root.anchoredPosition = Vector2.zero;
            if(root.sizeDelta.x != 0f) root.sizeDelta = new Vector2(0f, root.sizeDelta.y);
            if(root.rect.height != RootHeight) root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, RootHeight);
            Vector3 scale = new(_scale, _scale, 1f);
            if(root.localScale != scale) root.localScale = scale;
        }

        internal void RevealSelection(InventoryGrid grid)
        {
            // The view follows the selection only under exclusive gamepad input, and only while
            // the grid's UI group, if it has one, is active.
            if(!Owns(grid) || !ZInput.IsExclusiveGamepadActive() || grid.m_uiGroup != null && !grid.m_uiGroup.IsActive)
                return;
            // The index is row-major: width 8 with (3,2) selected gives 19.
            Reveal(grid, grid.m_selected.y * grid.m_width + grid.m_selected.x);
        }

        internal void Reveal(InventoryGrid grid, int index)
        {
            if(!Owns(grid) || index < 0 || index >= grid.m_elements.Count) return;
            InventoryElement cell = grid.m_elements[index];
            if(cell == null || !cell.gameObject.activeInHierarchy) return;

            ((RectTransform)cell.transform).GetWorldCorners(_corners);
            RectTransform viewport = _scroll!.viewport;
            Vector3 min = viewport.InverseTransformPoint(_corners[0]);
            Vector3 max = viewport.InverseTransformPoint(_corners[2]);
            Rect area = viewport.rect;
            if(min.x >= area.xMin && max.x <= area.xMax && min.y >= area.yMin && max.y <= area.yMax)
                return;

            _scroll.content.GetWorldCorners(_corners);
            Vector3 contentMin = viewport.InverseTransformPoint(_corners[0]);
            Vector3 contentMax = viewport.InverseTransformPoint(_corners[2]);
            // Each axis moves only if the ScrollRect allows it, and ScrollRevealRules.Clamp limits
            // the offset using the viewport and content edges.
            Vector3 delta = new(
                _scroll.horizontal ? UI.ScrollRevealRules.Clamp(
                    BagPanelRules.RevealOffset(area.xMin, area.xMax, min.x, max.x),
                    area.xMin, area.xMax, contentMin.x, contentMax.x) : 0f,
                _scroll.vertical ? UI.ScrollRevealRules.Clamp(
                    BagPanelRules.RevealOffset(area.yMin, area.yMax, min.y, max.y),
                    area.yMin, area.yMax, contentMin.y, contentMax.y) : 0f, 0f);
            // Negligible moves are skipped so float noise does not nudge the content.
            if(delta.sqrMagnitude < 0.000001f) return;
            _scroll.StopMovement();
            RectTransform content = _scroll.content;
            // The delta is in viewport space, so it becomes a world vector before it is added to
            // the world position.
            content.position = content.position + viewport.TransformVector(delta);
        }

        internal bool Contains(InventoryGrid grid, Vector3 screen)
        {
            // A grid without a list accepts every point.
            if(!Owns(grid)) return true;
            RectTransform viewport = _scroll!.viewport;
            return viewport.rect.Contains(viewport.InverseTransformPoint(screen));
        }

        internal bool ContainsCell(InventoryElement cell)
        {
            if(cell == null || !cell.gameObject.activeInHierarchy) return false;
            RectTransform viewport = _scroll!.viewport;
            cell.GetElementRectTransform().GetWorldCorners(_corners);
            Vector3 min = viewport.InverseTransformPoint(_corners[0]);
            Vector3 max = viewport.InverseTransformPoint(_corners[2]);
            Rect area = viewport.rect;
            // Corners become offsets from the viewport's top-left, with y measured downward, to
            // match CellVisible.
            return BagPanelRules.CellVisible(area.width, area.height,
                min.x - area.xMin, area.yMax - max.y, max.x - area.xMin, area.yMax - min.y);
        }

        internal bool Scroll(UnityEngine.UI.ScrollRect scroll, UnityEngine.EventSystems.PointerEventData data)
        {
            // Returns false only for a ScrollRect that is not this list's, so the caller can try
            // other views. An inactive list or zero input still counts as handled.
            if(scroll == null || !ReferenceEquals(scroll, _scroll)) return false;
            if(!scroll.isActiveAndEnabled) return true;
            RectTransform content = scroll.content;
            Rect area = scroll.viewport.rect;
            Vector2 position = content.anchoredPosition;
            bool vertical = content.rect.height > area.height + 0.01f;
            bool shift = ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true);
            float x = scroll.horizontal ? BagPanelRules.HorizontalWheel(
                data.scrollDelta.x, data.scrollDelta.y, shift, vertical) : 0f;
            // Vertical input is dropped once it has become horizontal motion, or when shift is
            // held on a horizontal list.
            float y = x != 0f || (scroll.horizontal && shift) ? 0f : data.scrollDelta.y;
            if(x == 0f && y == 0f) return true;
            scroll.StopMovement();
            // Each step is one element spacing times _scale. Negating x gives both axes an offset
            // that grows as the content scrolls away from the top-left.
            content.anchoredPosition = new Vector2(
                -UI.ScrollRevealRules.Moved(-position.x,
                    -UI.ScrollRevealRules.Wheel(x, _grid!.m_elementSpace * _scale), content.rect.width, area.width),
                UI.ScrollRevealRules.Moved(position.y,
                    UI.ScrollRevealRules.Wheel(y, _grid!.m_elementSpace * _scale), content.rect.height, area.height));
            return true;
        }

        internal void Clear()
        {
            if(_grid != null)
            {
                if(_grid.m_gridRoot != null && _parent != null)
                {
                    _grid.m_gridRoot.SetParent(_parent, false);
                    _grid.m_gridRoot.SetSiblingIndex(_sibling);
                    _root.Restore();
                }
                _grid.m_ensureVisible = _ensure;
                if(_grid.m_scrollbar != null) _grid.m_scrollbar.gameObject.SetActive(_barActive);
            }
            if(_native != null) _native.enabled = _nativeEnabled;
            if(_list != null)
            {
                // The list is hidden at once because Destroy only takes effect at the end of the
                // frame.
                _list.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_list.gameObject);
            }
            // Nulling _list makes Owns false, so a later Place starts the takeover from scratch.
            _grid = null; _list = null; _native = null; _parent = null; _ensure = null; _scroll = null;
        }
    }

    /// <summary>
    /// Holds one View per grid until Clear removes it.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<InventoryGrid, View> Views = new();

    internal static bool Owns(InventoryGrid grid) => grid != null && Views.ContainsKey(grid);

    internal static void Place(
        InventoryGrid grid, float height, float contentHeight, float contentWidth = 0f, float scale = 1f)
    {
        if(!Views.TryGetValue(grid, out View? view)) Views.Add(grid, view = new View());
        view.Place(grid, height, contentHeight, contentWidth, scale);
    }

    internal static void RevealSelection(InventoryGrid grid)
    {
        if(Views.TryGetValue(grid, out View? view)) view.RevealSelection(grid);
    }

    internal static void Reveal(InventoryGrid grid, int index)
    {
        if(Views.TryGetValue(grid, out View? view)) view.Reveal(grid, index);
    }

    internal static void RefreshRoot(InventoryGrid grid)
    {
        if(Views.TryGetValue(grid, out View? view)) view.RefreshRoot();
    }

    internal static void ShowFromTop(InventoryGrid grid)
    {
        if(!Views.TryGetValue(grid, out View? view)) return;
        grid.m_selected = new Vector2i(0, 0);
        view.ShowFromTop();
    }

    internal static void Touch(InventoryGrid grid)
    {
        if(Views.TryGetValue(grid, out View? view)) view.Touch();
    }

    internal static void SizeRoot(RectTransform root, RectTransform.Axis axis, float size)
    {
        if(axis == RectTransform.Axis.Vertical)
        {
            foreach(View view in Views.Values)
            {
                // Vertical sizes for roots owned by a view are replaced with that view's
                // RootHeight, so outside size requests cannot undo the viewport layout; nothing is
                // written when the size already matches.
                if(view.OwnsRoot(root)) { size = view.RootHeight; break; }
            }
        }
        if((axis == RectTransform.Axis.Vertical ? root.rect.height : root.rect.width) != size)
            root.SetSizeWithCurrentAnchors(axis, size);
    }

    internal static bool Contains(InventoryGrid grid, Vector3 screen)
    {
        // A grid without a view reports every point as inside.
        return !Views.TryGetValue(grid, out View? view) || view.Contains(grid, screen);
    }

    internal static bool ContainsCell(InventoryGrid grid, InventoryElement cell)
    {
        return !Views.TryGetValue(grid, out View? view) || view.ContainsCell(cell);
    }

    internal static bool CanAct(InventoryGrid grid, Vector2i pos)
    {
        // Only the container grid is restricted. For it, the selection is scrolled into view
        // first, and the target cell must then be on screen.
        if(!ReferenceEquals(grid, InventoryGui.instance?.ContainerGrid)) return true;
        if(!Views.TryGetValue(grid, out View? view)) return true;
        view.RevealSelection(grid);
        // Negative or too-wide positions are refused; rows past the end fail the element count
        // check below.
        if(pos.x < 0 || pos.x >= grid.m_width || pos.y < 0) return false;
        int index = pos.y * grid.m_width + pos.x;
        return index < grid.m_elements.Count && view.ContainsCell(grid.m_elements[index]);
    }

    internal static bool Scroll(UnityEngine.UI.ScrollRect scroll, UnityEngine.EventSystems.PointerEventData data)
    {
        // The first view that claims the ScrollRect ends the search.
        foreach(View view in Views.Values) if(view.Scroll(scroll, data)) return true;
        return false;
    }

    internal static void Clear(InventoryGrid? grid = null)
    {
        if(grid != null)
        {
            if(Views.TryGetValue(grid, out View? view)) { view.Clear(); Views.Remove(grid); }
        }
        else
        {
            foreach(View view in Views.Values) view.Clear();
            Views.Clear();
        }
    }
}

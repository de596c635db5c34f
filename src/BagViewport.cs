/*
 * Moves an inventory grid's root under a scroll list built for it, and answers scroll, hit and
 * visibility questions against that list's viewport, with one View per grid held in a static
 * dictionary. Place must run first for a grid. Its first call records the root's parent, sibling
 * index and rect state, the enclosing ScrollRect's enabled flag, the ensure-visible helper and the
 * scrollbar's active flag, then disables or detaches them and reparents the root. Later calls only
 * re-apply height, scale and content size. Clear puts the recorded state back and destroys the
 * list, and grids without a View get true from the containment queries.
 */
using System.Collections.Generic;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Inventory;

/// <summary>
/// Rehosts an inventory grid under its own scroll list, so the viewport clips and scrolls the grid.
///
/// The native scroll is switched off and the grid root is moved under a bare CyriBex.UI.KitList,
/// so every cell, drag and click lands where it renders.
/// </summary>
internal static class BagViewport {
 /// <summary>
 /// Per-grid state, created by the static Place. _corners is a reused buffer for GetWorldCorners,
 /// which fills it bottom-left, top-left, top-right, bottom-right, so index 0 and 2 are the low and
 /// high corners used below.
 /// </summary>
 private sealed class View {
  private readonly Vector3[] _corners = new Vector3[4];
  private InventoryGrid _grid;
  private KitList _list;
  private Transform _parent;
  private int _sibling;
  private Layout3.RectState _root;
  private ScrollRect _native;
  private ScrollRect _scroll;
  private bool _nativeEnabled;
  private bool _barActive;
  private ScrollRectEnsureVisible _ensure;
  private float _scale = 1f, _contentHeight;
  /// <summary>
  /// _contentHeight is in list units, while the root is scaled by _scale, so the root's own height
  /// is the quotient: 600 at scale 1.5 gives 400.
  /// </summary>
  internal float RootHeight => _contentHeight / _scale;

  internal bool OwnsRoot(RectTransform root) => _grid != null && _grid.m_gridRoot == root;

  internal bool Owns(InventoryGrid grid) => _grid == grid && _list != null;

  internal void Place(InventoryGrid grid, float height, float contentHeight, float contentWidth = 0f, float scale = 1f) {
   // Clamped to at least .01 so RootHeight and the root's initial size never divide by zero or
   // turn negative.
   _scale = Mathf.Max(.01f, scale);
   // First placement for this grid, or the list is gone: capture everything Clear needs before
   // changing it.
   if (!Owns(grid)) {
    _grid = grid;
    _root = new Layout3.RectState(grid.m_gridRoot);
    _parent = grid.m_gridRoot.parent;
    _sibling = grid.m_gridRoot.GetSiblingIndex();
    _native = grid.m_gridRoot.GetComponentInParent<ScrollRect>();
    if (_native != null) {
     _nativeEnabled = _native.enabled;
     _native.enabled = false;
    }
    // The grid's ensure-visible helper is detached and kept for Clear; RevealSelection does the
    // scrolling to the selection instead.
    _ensure = grid.m_ensureVisible;
    grid.m_ensureVisible = null;
    if (grid.m_scrollbar != null) {
     _barActive = grid.m_scrollbar.gameObject.activeSelf;
     grid.m_scrollbar.gameObject.SetActive(false);
    }
    _list = Kit.List(grid.transform, height);
    _list.Bare = true;
    _list.EveryPass = true;
    // Place positions the list by hand, and the content's layout group and size fitter are
    // disabled so only Place sets the content size.
    _list.GetComponent<LayoutElement>().ignoreLayout = true;
    _list.Content.GetComponent<VerticalLayoutGroup>().enabled = false;
    _list.Content.GetComponent<ContentSizeFitter>().enabled = false;
    // worldPositionStays is false, and the local values are then overwritten to pin the root to
    // the content's top edge, stretched across its width.
    grid.m_gridRoot.SetParent(_list.Content, false);
    RectTransform rt = grid.m_gridRoot;
    rt.anchorMin = new Vector2(0f, 1f);
    rt.anchorMax = new Vector2(1f, 1f);
    rt.pivot = new Vector2(0f, 1f);
    rt.anchoredPosition = Vector2.zero;
    rt.sizeDelta = new Vector2(0f, contentHeight / _scale);
   }

   // This part runs on every call, and each assignment is skipped when the value already matches.
   if (_list.Height != height)
    _list.Height = height;
   _contentHeight = contentHeight;
   RefreshRoot();
   RectTransform list = (RectTransform)_list.transform;
   Vector2 top = new Vector2(0f, 1f), full = new Vector2(1f, 1f);
   if (list.anchorMin != top)
    list.anchorMin = top;
   if (list.anchorMax != full)
    list.anchorMax = full;
   if (list.pivot != top)
    list.pivot = top;
   if (list.anchoredPosition != Vector2.zero)
    list.anchoredPosition = Vector2.zero;
   // The list is stretched across the top of the grid with a sizeDelta width of 12, making it 12
   // units wider than the grid, and its height set directly.
   Vector2 size = new Vector2(12f, height);
   if (list.sizeDelta != size)
    list.sizeDelta = size;
   if (_scroll == null)
    _scroll = _list.GetComponent<ScrollRect>();
   // Horizontal scrolling turns on only when content is wider than the grid by more than .01, e.g.
   // 820 against 800. The content is then top-left anchored with that explicit width; otherwise it
   // stretches with sizeDelta.x 0.
   bool wide = contentWidth > ((RectTransform)grid.transform).rect.width + .01f;
   if (_scroll.horizontal != wide)
    _scroll.horizontal = wide;
   Vector2 anchor = wide ? top : full;
   Vector2 side = new Vector2(wide ? contentWidth : 0f, contentHeight);
   if (_list.Content.anchorMin != top)
    _list.Content.anchorMin = top;
   if (_list.Content.anchorMax != anchor)
    _list.Content.anchorMax = anchor;
   if (_list.Content.pivot != top)
    _list.Content.pivot = top;
   if (_list.Content.sizeDelta != side)
    _list.Content.sizeDelta = side;
  }

  internal void Touch() {
   if (_list != null)
    _list.Touch();
  }

  /// <summary>
  /// Re-pins the root to the content's top, stretched across its width, at RootHeight and uniform
  /// _scale. Needs _grid set by Place.
  /// </summary>
  internal void RefreshRoot() {
   RectTransform rt = _grid.m_gridRoot;
   if (rt.anchorMin != new Vector2(0f, 1f))
    rt.anchorMin = new Vector2(0f, 1f);
   if (rt.anchorMax != new Vector2(1f, 1f))
    rt.anchorMax = new Vector2(1f, 1f);
   if (rt.pivot != new Vector2(0f, 1f))
    rt.pivot = new Vector2(0f, 1f);
   if (rt.anchoredPosition != Vector2.zero)
    rt.anchoredPosition = Vector2.zero;
   if (rt.sizeDelta.x != 0f)
    rt.sizeDelta = new Vector2(0f, rt.sizeDelta.y);
   if (rt.rect.height != RootHeight)
    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, RootHeight);
   Vector3 scale = new Vector3(_scale, _scale, 1f);
   if (rt.localScale != scale)
    rt.localScale = scale;
  }

  /// <summary>
  /// Acts only under exclusive gamepad input. The selected index is row times width plus column, so
  /// (x 2, y 3) in a width-8 grid is 26; out-of-range or inactive cells are skipped.
  /// </summary>
  internal void RevealSelection(InventoryGrid grid) {
   if (!Owns(grid) || !ZInput.IsExclusiveGamepadActive())
    return;
   int i = grid.m_selected.y * grid.m_width + grid.m_selected.x;
   if (i < 0 || i >= grid.m_elements.Count)
    return;
   InventoryElement cell = grid.m_elements[i];
   if (!cell.gameObject.activeInHierarchy)
    return;
   RectTransform rect = (RectTransform)cell.transform;
   rect.GetWorldCorners(_corners);
   RectTransform view = _scroll.viewport;
   Vector3 low = view.InverseTransformPoint(_corners[0]), high = view.InverseTransformPoint(_corners[2]);
   Rect area = view.rect;
   // Done when both corners of the cell already lie inside the viewport rect.
   if (low.x >= area.xMin && high.x <= area.xMax && low.y >= area.yMin && high.y <= area.yMax)
    return;

   // The content's own corners bound how far it can move, so each RevealOffset is clamped against
   // them, only on axes the ScrollRect scrolls.
   _scroll.content.GetWorldCorners(_corners);
   Vector3 lowReach = view.InverseTransformPoint(_corners[0]), highReach = view.InverseTransformPoint(_corners[2]);
   Vector3 delta = new Vector3(
    _scroll.horizontal ? ScrollRevealRules.Clamp(BagPanelRules.RevealOffset(area.xMin, area.xMax, low.x, high.x), area.xMin, area.xMax, lowReach.x, highReach.x) : 0f,
    _scroll.vertical ? ScrollRevealRules.Clamp(BagPanelRules.RevealOffset(area.yMin, area.yMax, low.y, high.y), area.yMin, area.yMax, lowReach.y, highReach.y) : 0f, 0f);
   // Near-zero offsets are ignored; otherwise velocity is stopped first and the viewport-space
   // delta is turned into a world vector before moving the content.
   if (delta.sqrMagnitude < .000001f)
    return;
   _scroll.StopMovement();
   RectTransform content = _scroll.content;
   content.position += view.TransformVector(delta);
  }

  internal bool Contains(InventoryGrid grid, Vector3 screen) {
   // Unowned grids count every point as inside.
   if (!Owns(grid))
    return true;
   RectTransform view = _scroll.viewport;
   return view.rect.Contains(view.InverseTransformPoint(screen));
  }

  internal bool ContainsCell(InventoryElement cell) {
   if (cell == null || !cell.gameObject.activeInHierarchy)
    return false;
   RectTransform view = _scroll.viewport;
   cell.GetElementRectTransform().GetWorldCorners(_corners);
   Vector3 low = view.InverseTransformPoint(_corners[0]), high = view.InverseTransformPoint(_corners[2]);
   Rect area = view.rect;
   // Edges are measured from the viewport's left and top, so CellVisible gets the cell's left,
   // top, right and bottom in a top-down frame.
   return BagPanelRules.CellVisible(area.width, area.height, low.x - area.xMin, area.yMax - high.y, high.x - area.xMin, area.yMax - low.y);
  }

  /// <summary>
  /// False only for another ScrollRect, letting the static Scroll try the next View; for its own
  /// ScrollRect it reports true even when nothing moves.
  /// </summary>
  internal bool Scroll(ScrollRect scroll, PointerEventData data) {
   if (scroll == null || scroll != _scroll)
    return false;
   if (!scroll.isActiveAndEnabled)
    return true;
   RectTransform rt = scroll.content;
   Rect view = scroll.viewport.rect;
   Vector2 position = rt.anchoredPosition;
   bool overflow = rt.rect.height > view.height + .01f;
   // Shift and sideways wheel input go through HorizontalWheel; the wheel's y scrolls vertically
   // only when no horizontal step came out and shift is not held on a horizontal list.
   bool shift = ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true);
   float horizontal = scroll.horizontal ? BagPanelRules.HorizontalWheel(data.scrollDelta.x, data.scrollDelta.y, shift, overflow) : 0f;
   float vertical = horizontal == 0f && !(scroll.horizontal && shift) ? data.scrollDelta.y : 0f;
   if (horizontal == 0f && vertical == 0f)
    return true;
   scroll.StopMovement();
   // One step is one cell spacing times the scale. The x position is negated so both axes reach
   // Moved as positive scroll distances, and negated back when written.
   float x = ScrollRevealRules.Moved(-position.x, -ScrollRevealRules.Wheel(horizontal, _grid.m_elementSpace * _scale, 1f), rt.rect.width, view.width);
   float y = ScrollRevealRules.Moved(position.y, ScrollRevealRules.Wheel(vertical, _grid.m_elementSpace * _scale, 1f), rt.rect.height, view.height);
   rt.anchoredPosition = new Vector2(-x, y);
   return true;
  }

  /// <summary>
  /// Undoes Place in reverse: root back to its parent and sibling slot with its rect restored,
  /// helper and scrollbar and native scroll restored, then the list deactivated before Destroy,
  /// which only takes effect at frame end.
  /// </summary>
  internal void Clear() {
   if (_grid != null) {
    if (_grid.m_gridRoot != null && _parent != null) {
     _grid.m_gridRoot.SetParent(_parent, false);
     _grid.m_gridRoot.SetSiblingIndex(_sibling);
     _root.Restore();
    }
    _grid.m_ensureVisible = _ensure;
    if (_grid.m_scrollbar != null)
     _grid.m_scrollbar.gameObject.SetActive(_barActive);
   }
   if (_native != null)
    _native.enabled = _nativeEnabled;
   if (_list != null) {
    _list.gameObject.SetActive(false);
    Object.Destroy(_list.gameObject);
   }
   _grid = null;
   _list = null;
   _native = null;
   _parent = null;
   _ensure = null;
   _scroll = null;
  }
 }

 /// <summary>
 /// Entries are added by Place and removed only by Clear.
 /// </summary>
 private static readonly Dictionary<InventoryGrid, View> Views = new Dictionary<InventoryGrid, View>();
 internal static bool Owns(InventoryGrid grid) => grid != null && Views.ContainsKey(grid);
 internal static void Place(InventoryGrid grid, float height, float contentHeight, float contentWidth = 0f, float scale = 1f) {
  if (!Views.TryGetValue(grid, out View view))
   Views.Add(grid, view = new View());
  view.Place(grid, height, contentHeight, contentWidth, scale);
 }
 internal static void RevealSelection(InventoryGrid grid) {
  if (Views.TryGetValue(grid, out View view))
   view.RevealSelection(grid);
 }
 internal static void RefreshRoot(InventoryGrid grid) {
  if (Views.TryGetValue(grid, out View view))
   view.RefreshRoot();
 }
 internal static void Touch(InventoryGrid grid) {
  if (Views.TryGetValue(grid, out View view))
   view.Touch();
 }
 /// <summary>
 /// A vertical resize of a root owned by a View is replaced by that View's RootHeight, so outside
 /// sizing keeps the scrolled height. Any size is written only when it differs.
 /// </summary>
 internal static void SizeRoot(RectTransform root, RectTransform.Axis axis, float size) {
  if (axis == RectTransform.Axis.Vertical) {
   foreach (View view in Views.Values)
    if (view.OwnsRoot(root)) {
     size = view.RootHeight;
     break;
    }
  }
  if ((axis == RectTransform.Axis.Vertical ? root.rect.height : root.rect.width) != size)
   root.SetSizeWithCurrentAnchors(axis, size);
 }
 internal static bool Contains(InventoryGrid grid, Vector3 screen) => !Views.TryGetValue(grid, out View view) || view.Contains(grid, screen);
 internal static bool ContainsCell(InventoryGrid grid, InventoryElement cell) => !Views.TryGetValue(grid, out View view) || view.ContainsCell(cell);
 /// <summary>
 /// Only the container grid is gated; other or unplaced grids may always act. The selection is
 /// revealed first so the visibility test sees the scrolled position, and positions outside the
 /// width, negative rows or past the element list are refused.
 /// </summary>
 internal static bool CanAct(InventoryGrid grid, Vector2i pos) {
  if (grid != InventoryGui.instance?.ContainerGrid)
   return true;
  if (!Views.TryGetValue(grid, out View view))
   return true;
  view.RevealSelection(grid);
  if (pos.x < 0 || pos.x >= grid.m_width || pos.y < 0)
   return false;
  int index = pos.y * grid.m_width + pos.x;
  return index < grid.m_elements.Count && view.ContainsCell(grid.m_elements[index]);
 }
 /// <summary>
 /// The first View that owns this ScrollRect handles the event.
 /// </summary>
 internal static bool Scroll(ScrollRect scroll, PointerEventData data) {
  foreach (View view in Views.Values)
   if (view.Scroll(scroll, data))
    return true;
  return false;
 }
 /// <summary>
 /// With a grid, clears and removes only its View; with none, clears every View and empties the
 /// dictionary.
 /// </summary>
 internal static void Clear(InventoryGrid grid = null) {
  if (grid != null) {
   if (Views.TryGetValue(grid, out View view)) {
    view.Clear();
    Views.Remove(grid);
   }
   return;
  }
  foreach (View view in Views.Values)
   view.Clear();
  Views.Clear();
 }
}

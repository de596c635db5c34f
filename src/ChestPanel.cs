/*
 * Replaces the game's chest window with a rebuilt panel whenever the inventory screen shows a
 * container. A Harmony postfix on InventoryGui.Update calls Tick each frame, and Tick builds the
 * panel whenever the gui or chest differs from the last one (Clear, then Build). Build saves the
 * original layout of the container window, grid and grid root in static fields and hides the
 * native background, name and buttons; Clear restores all of these and destroys what was added.
 * Place, Reseat and PlaceCells position everything from Layout3.Fit. Act, Transfer,
 * TryMoveMatching and Trash move items, and for a remote shared view they work through ChestShare
 * requests and cloned planning inventories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Inventory
{
    internal static class ChestPanel
    {
        /// <summary>
        /// Holds the last (item count, slot count) pair so the meter is set only when either
        /// changes. Build calls Forget so the first refresh after a rebuild always writes the
        /// meter.
        /// </summary>
        static readonly Seen<(int, int)> CapacitySeen = new Seen<(int, int)>();
        /// <summary>
        /// Action buttons in creation order; ArrangeButtons uses each button's index here to pick
        /// its row.
        /// </summary>
        static readonly List<KitButton> ActionOrder = new List<KitButton>();
        /// <summary>
        /// Reused buffer for GetWorldCorners in Seat; Unity fills it bottom-left, top-left,
        /// top-right, bottom-right, so index 1 is the top-left corner.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];
        static InventoryGui _gui;
        static Container _chest;
        static KitPanel _panel;
        static KitSearch _search;
        static KitMeter _capacity;
        static KitButton _trash;
        static KitButton _previous;
        static KitButton _following;
        /// <summary>
        /// Counter bumped by Clear and Suspend; a trash callback compares it with the value
        /// captured when the trash started, to tell whether the same panel view is still open.
        /// </summary>
        static int _trashView;
        static KitToggle _crafting;
        static KitToggle _collect;
        static KitTextField _label;
        static RectTransform[] _actionRows;
        /// <summary>
        /// Null means the buttons have not been arranged for this panel, so the next Place always
        /// runs ArrangeButtons; after that it reruns only when the wide/narrow mode flips.
        /// </summary>
        static bool? _wide;
        /// <summary>
        /// Label most recently saved from this panel, together with a deadline five unscaled
        /// seconds later; ChestPanelRules.ShownLabel picks between it and the stored label so the
        /// field keeps showing what was typed.
        /// </summary>
        static string _sentLabel;
        static float _sentLabelUntil;
        static RectTransform _grid;
        /// <summary>
        /// Original grid RectTransform values, captured in Build before any resizing and written
        /// back in Clear.
        /// </summary>
        static Vector2 _min, _max, _pivot, _pos, _size;
        static Vector3 _scale;
        static Vector2 _rootMin, _rootMax, _rootPivot, _rootPos, _rootSize;
        /// <summary>
        /// Base cell spacing for the panel: Clear writes it back to the grid, Place restores it if
        /// the grid changed it, and PlaceCells divides the current spacing by it to get each cell's
        /// scale.
        /// </summary>
        static float _pitch;
        static Vector2 _winMin, _winMax, _winPivot, _winPos, _winSize;
        static Vector3 _winScale;
        /// <summary>
        /// Child count the cached crafting host was found with; -1 forces a fresh lookup.
        /// </summary>
        static int _craftChildren = -1;
        /// <summary>
        /// Earliest unscaled time for the next throttled refresh in Tick; 0 makes the next Tick
        /// refresh at once.
        /// </summary>
        static float _next;
        static readonly Dictionary<ChestAction, KitButton> Buttons = new Dictionary<ChestAction, KitButton>();
        /// <summary>
        /// Original activeSelf of each object hidden by Hide; only the first call records a value,
        /// so hiding again does not overwrite the real original with false.
        /// </summary>
        static readonly Dictionary<GameObject, bool> Hidden = new Dictionary<GameObject, bool>();
        /// <summary>
        /// Original alpha of each cell's CanvasGroup; search dimming multiplies this value, and
        /// Clear writes it back.
        /// </summary>
        static readonly Dictionary<CanvasGroup, float> Alphas = new Dictionary<CanvasGroup, float>();
        /// <summary>
        /// CanvasGroups this code added to cells; Clear destroys these instead of leaving them
        /// behind.
        /// </summary>
        static readonly List<CanvasGroup> OwnGroups = new List<CanvasGroup>();
        /// <summary>
        /// Search highlight object per cell, created on the first hit and then only toggled.
        /// </summary>
        static readonly Dictionary<InventoryElement, GameObject> HitMarks = new Dictionary<InventoryElement, GameObject>();
        /// <summary>
        /// Gui instance the crafting-host cache belongs to; a different instance clears the cache.
        /// </summary>
        static InventoryGui _widthGui;
        static KitHostStrip _craftHost;

        /// <summary>
        /// True only while the panel object is active and the gui is still showing the same chest
        /// the panel was built for.
        /// </summary>
        internal static bool Shown => _panel != null && _panel.gameObject.activeSelf && _gui != null && _chest != null && _gui.m_currentContainer == _chest;

        /// <summary>
        /// Returns the rect of the crafting area for the given gui, or null when there is no gui or
        /// the crafting area is inactive, resetting the cached host when called with a different
        /// gui.
        /// </summary>
        internal static RectTransform CraftingWindow(InventoryGui gui)
        {
            if (gui == null) return null;
            if (_widthGui != gui)
            {
                _widthGui = gui;
                _craftChildren = -1;
                _craftHost = null;
            }

            return Crafting(gui);
        }

        /// <summary>
        /// Searches for a KitHostStrip under m_crafting again only when its child count changes;
        /// otherwise it reuses the cached result. If no active strip is found, it returns
        /// m_crafting itself.
        /// </summary>
        static RectTransform Crafting(InventoryGui gui)
        {
            if (gui.m_crafting == null || !gui.m_crafting.gameObject.activeInHierarchy) return null;
            if (_craftChildren != gui.m_crafting.childCount)
            {
                _craftChildren = gui.m_crafting.childCount;
                _craftHost = gui.m_crafting.GetComponentInChildren<KitHostStrip>(true);
            }

            return _craftHost != null && _craftHost.isActiveAndEnabled ? (RectTransform)_craftHost.transform : gui.m_crafting;
        }

        /// <summary>
        /// Must run before the patches can drive the panel; it also registers Clear with Ledger
        /// under the same name passed to LedgerTrack.Patch.
        /// </summary>
        internal static void Init()
        {
            ChestPreferences.Init();
            var harmony = new Harmony("miteren.cyribex.inventory.chestpanel");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "inventory chest panel");
            Ledger.Add("inventory chest panel", Clear);
        }

        /// <summary>
        /// Collects facts about the container (a TombStone on it, a Vagon or Ship above it, private
        /// setting, the world flag from ChestPreferences) and lets ChestPanelRules choose the kind.
        /// </summary>
        internal static ContainerKind Kind(Container c) => ChestPanelRules.Kind(
            c.GetComponent<TombStone>() != null,
            c.GetComponentInParent<Vagon>() != null,
            c.GetComponentInParent<Ship>() != null,
            c.m_privacy == Container.PrivacySetting.Private,
            ChestPreferences.World(c));

        /// <summary>
        /// Records the object's state before deactivating it, so Clear can restore it; a null
        /// object is ignored.
        /// </summary>
        private static void Hide(GameObject go)
        {
            if (go == null) return;
            if (!Hidden.ContainsKey(go)) Hidden.Add(go, go.activeSelf);
            go.SetActive(false);
        }

        /// <summary>
        /// Creates the panel for gui.m_currentContainer. The snapshot of the window, grid and root
        /// comes before ItemSlotSizing.Grid, so Clear restores the values from before any resizing.
        /// </summary>
        static void Build(InventoryGui gui)
        {
            Layout3.InvalidatePlacement();
            _gui = gui;
            _chest = gui.m_currentContainer;
            var box = gui.m_container;
            _winMin = box.anchorMin; _winMax = box.anchorMax; _winPivot = box.pivot; _winPos = box.anchoredPosition; _winSize = box.sizeDelta; _winScale = box.localScale;
            _grid = (RectTransform)gui.ContainerGrid.transform;
            _min = _grid.anchorMin; _max = _grid.anchorMax; _pivot = _grid.pivot; _pos = _grid.anchoredPosition; _size = _grid.sizeDelta; _scale = _grid.localScale;
            var root = gui.ContainerGrid.m_gridRoot;
            _rootMin = root.anchorMin; _rootMax = root.anchorMax; _rootPivot = root.pivot;
            _rootPos = root.anchoredPosition; _rootSize = root.sizeDelta;
            ItemSlotSizing.Grid(gui.ContainerGrid);
            // Fixed base spacing used by Place, PlaceCells and Clear.
            _pitch = 62f;

            _panel = Kit.Panel(gui.m_container, ChestPreferences.Name(_chest), 528);
            _panel.Title.richText = false;
            Layout3.FixedPanel(_panel);
            // As the first sibling inside the container window, the panel is drawn behind the
            // native grid and other children.
            _panel.transform.SetAsFirstSibling();
            var head = _panel.HeadEnd;
            _capacity = Kit.Meter(head, null, true);
            CapacitySeen.Forget();
            _capacity.TrackWidth = 64f;
            ContainerKind kind = Kind(_chest);
            // Only labelled kinds get the trash icon, which works both as a click target and as a
            // drop target for dragged items.
            if (ChestPanelRules.Labelled(kind))
            {
                _trash = Layout3.HeaderIcon(head, "ChestTrash", "trash", Lang.T("inventory.destroy_item", "Destroy item"), TrashDragged);
                _trash.gameObject.AddComponent<Layout3.TrashDrop>().Drop = TrashDragged;
            }

            _previous = Layout3.HeaderIcon(head, "PreviousChest", "left", Lang.T("inventory.previous_chest", "Previous chest"), () => ChestCycle.Move(-1));
            _following = Layout3.HeaderIcon(head, "NextChest", "right", Lang.T("inventory.next_chest", "Next chest"), () => ChestCycle.Move(1));
            // The neighbour list is refreshed for the current chest before RefreshArrows asks it
            // for neighbours.
            ChestCycle.Refresh(_chest);
            RefreshArrows();

            // Two rows are created and every button starts in row 0; ArrangeButtons later moves
            // buttons between rows.
            _actionRows = new RectTransform[2];
            for (int i = 0; i < _actionRows.Length; i++)
            {
                RectTransform row = Layout3.Space(_panel.Content, "Actions", 0, 0, 286, 28);
                var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
                layout.spacing = 6f;
                layout.childForceExpandWidth = layout.childForceExpandHeight = false;
                _actionRows[i] = row;
            }
            ActionOrder.Clear();
            _wide = null;
            foreach (ChestAction a in ChestPanelRules.Actions(kind))
            {
                ChestAction captured = a;
                // Each button's callback calls Act with its own action from the captured local.
                KitButton b = Kit.Button(_actionRows[0], ChestPanelRules.ActionLabel(a), () => Act(captured));
                b.Compact = true;
                Buttons[a] = b;
                ActionOrder.Add(b);
            }
            if (ChestPanelRules.Searchable(kind))
            {
                // Typing runs RefreshSearch with reveal set, which scrolls to the first hit;
                // HitCount counts the chest items whose localized name matches the query.
                _search = Kit.Search(_panel.Content, Lang.T("inventory.search", "Search"), _ => RefreshSearch(true));
                _search.HitCount = q => _chest == null ? 0 : _chest.GetInventory().GetAllItems().Count(i => ChestPanelRules.Matches(q, Localization.instance.Localize(i.m_shared.m_name)));
            }

            if (ChestPanelRules.Labelled(kind))
            {
                // The callback uses the chest that was open when the field was built; if another
                // chest is shown by the time the save returns, the sent label is not recorded for
                // it.
                Container chest = _chest;
                _label = Kit.TextField(_panel.Content, ChestPreferences.Label(_chest), value =>
                {
                    if (!ChestPanelRules.LabelChanged(value, ChestPreferences.Label(chest))) return;
                    // A non-null return is a message to show, and nothing else is changed.
                    string problem = ChestPreferences.SaveLabel(chest, value);
                    if (problem != null)
                    {
                        Toast(problem);
                        return;
                    }
                    if (chest == _chest)
                    {
                        _sentLabel = ChestPanelRules.Label(value);
                        _sentLabelUntil = Time.unscaledTime + 5f;
                    }
                });
                _label.Placeholder = Lang.T("inventory.label", "Label");
                _label.MaxLength = 40;
                // If the preference cannot be set, the toggle is returned to the stored value
                // without firing this callback again; the confirmation toast is skipped for remote
                // shared views.
                _crafting = Kit.Toggle(_panel.Content, Lang.T("inventory.used_for_crafting", "Used for crafting"), ChestPreferences.UsedForCrafting(_chest), value =>
                {
                    if (!ChestPreferences.SetCrafting(_chest, value))
                        _crafting.SetValueWithoutNotify(ChestPreferences.UsedForCrafting(_chest));
                    else if (!ChestShare.IsRemoteView(_chest)) Toast(value ? Lang.T("inventory.used_for_crafting_on", "Used for crafting on") : Lang.T("inventory.used_for_crafting_off", "Used for crafting off"));
                });
                if (ChestPanelRules.Collects(kind))
                {
                    // Same revert-on-failure pattern as the crafting toggle, but the toast is
                    // shown for every successful change.
                    _collect = Kit.Toggle(_panel.Content, Lang.T("inventory.collects_drops", "Collects drops"), ChestPreferences.Collects(_chest), value =>
                    {
                        if (!ChestPreferences.SetCollect(_chest, value))
                            _collect.SetValueWithoutNotify(ChestPreferences.Collects(_chest));
                        else Toast(value ? Lang.T("inventory.collects_drops_on", "Collects drops on") : Lang.T("inventory.collects_drops_off", "Collects drops off"));
                    });
                }
            }

            // Registered so the screen layout knows about the panel; Clear removes it.
            ScreenWindows.Add((RectTransform)_panel.transform);
            Hide(gui.m_container.Find("Bkg")?.gameObject);
            Hide(gui.m_containerName?.gameObject);
            Hide(gui.m_takeAllButton != null ? gui.m_takeAllButton.gameObject : null);
            Hide(gui.m_stackAllButton != null ? gui.m_stackAllButton.gameObject : null);
            _next = 0;
        }

        /// <summary>
        /// Tears down the panel and restores everything Build and the refresh steps changed. Each
        /// step checks for null, so it can run when nothing was built. _trashView is bumped first
        /// so trash callbacks that are still pending see a different view.
        /// </summary>
        internal static void Clear()
        {
            _trashView++;
            _trash = null;
            _following = null;
            _previous = null;
            GridPresentation.ClearContainerWatch();
            if (_panel != null) ScreenWindows.Remove((RectTransform)_panel.transform);
            Layout3.InvalidatePlacement();
            if (_grid != null && _gui != null && _gui.ContainerGrid != null) BagViewport.Clear(_gui.ContainerGrid);
            // Alphas holds both native and added groups, so their alpha is restored before the
            // added groups in OwnGroups are destroyed.
            foreach (var pair in Alphas) if (pair.Key != null) pair.Key.alpha = pair.Value;
            foreach (CanvasGroup group in OwnGroups) if (group != null) UnityEngine.Object.Destroy(group);
            Alphas.Clear();
            OwnGroups.Clear();
            foreach (GameObject mark in HitMarks.Values) if (mark != null) UnityEngine.Object.Destroy(mark);
            HitMarks.Clear();
            _sentLabel = null;
            if (_gui != null && _gui.m_container != null)
            {
                RectTransform box = _gui.m_container;
                box.anchorMin = _winMin;
                box.anchorMax = _winMax;
                box.pivot = _winPivot;
                box.anchoredPosition = _winPos;
                box.sizeDelta = _winSize;
                box.localScale = _winScale;
            }
            if (_grid != null)
            {
                _grid.anchorMin = _min;
                _grid.anchorMax = _max;
                _grid.pivot = _pivot;
                _grid.anchoredPosition = _pos;
                _grid.sizeDelta = _size;
                _grid.localScale = _scale;
                if (_gui != null && _gui.ContainerGrid != null)
                {
                    // Puts the base spacing back and sets m_width to -1, the same value Place
                    // writes when it changes the spacing.
                    _gui.ContainerGrid.m_elementSpace = _pitch;
                    RectTransform gridRoot = _gui.ContainerGrid.m_gridRoot;
                    gridRoot.anchorMin = _rootMin;
                    gridRoot.anchorMax = _rootMax;
                    gridRoot.pivot = _rootPivot;
                    gridRoot.anchoredPosition = _rootPos;
                    gridRoot.sizeDelta = _rootSize;
                    _gui.ContainerGrid.m_width = -1;
                    // Resets the per-cell scale that PlaceCells applied.
                    foreach (InventoryElement element in _gui.ContainerGrid.m_elements)
                        element.transform.localScale = Vector3.one;
                }
            }
            // Puts each hidden native object back to the active state it had before Hide.
            foreach (var pair in Hidden) if (pair.Key != null) pair.Key.SetActive(pair.Value);
            Hidden.Clear();
            if (_panel != null) UnityEngine.Object.Destroy(_panel.gameObject);
            _gui = null; _chest = null; _panel = null; _grid = null; _search = null;
            _crafting = null; _collect = null; _label = null; _capacity = null; Buttons.Clear(); ActionOrder.Clear(); _actionRows = null; _wide = null;
        }

        /// <summary>
        /// Moves each button to the row chosen from its index and the width mode. SetAsLastSibling
        /// in ActionOrder order keeps the same button order inside each row. Only the first
        /// ButtonRows rows stay active; if that is 1, row 1 is hidden.
        /// </summary>
        static void ArrangeButtons(ContainerKind kind, bool wide)
        {
            for (int i = 0; i < ActionOrder.Count; i++)
            {
                RectTransform row = _actionRows[ChestPanelRules.ButtonRow(i, wide)];
                Transform tile = ActionOrder[i].transform;
                // SetParent with false keeps local layout values instead of world position, so the
                // row's layout group places the tile.
                if (tile.parent != row) tile.SetParent(row, false);
                tile.SetAsLastSibling();
            }

            int rows = ChestPanelRules.ButtonRows(kind, wide);
            for (int i = 0; i < _actionRows.Length; i++)
                if (_actionRows[i].gameObject.activeSelf != i < rows) _actionRows[i].gameObject.SetActive(i < rows);
        }

        internal static bool CollectVisible(Container chest, ContainerKind kind) => ChestPanelRules.Collects(kind) && !ChestShare.IsRemoteView(chest);

        /// <summary>
        /// Hides each arrow that has no neighbour in that direction and asks for a new placement,
        /// because Place uses the number of visible arrows to size the capacity meter.
        /// </summary>
        internal static void RefreshArrows()
        {
            if (_previous == null || _following == null) return;
            bool haveLast = ChestCycle.Neighbor(_chest, -1) != null;
            bool haveNext = ChestCycle.Neighbor(_chest, 1) != null;
            _previous.gameObject.SetActive(haveLast);
            _following.gameObject.SetActive(haveNext);
            Layout3.InvalidatePlacement();
        }

        /// <summary>
        /// Runs after every InventoryGui.Update. It suspends when the layout is inactive, no
        /// container is open or the screen is hidden, and rebuilds when the gui, the chest or the
        /// panel changed.
        /// </summary>
        static void Tick(InventoryGui gui)
        {
            if (!Layout3.Active || gui.m_currentContainer == null || !InventoryGui.IsVisible()) { Suspend(); return; }
            if (_gui != gui || _chest != gui.m_currentContainer || _panel == null) { Clear(); Build(gui); }
            // After a suspend, the panel is shown again and the native background, name and
            // buttons are hidden again; Hide keeps the first recorded states.
            if (!_panel.gameObject.activeSelf)
            {
                _panel.gameObject.SetActive(true);
                Hide(gui.m_container.Find("Bkg")?.gameObject);
                Hide(gui.m_containerName?.gameObject);
                Hide(gui.m_takeAllButton != null ? gui.m_takeAllButton.gameObject : null);
                Hide(gui.m_stackAllButton != null ? gui.m_stackAllButton.gameObject : null);
                Layout3.InvalidatePlacement();
                _next = 0;
            }
            // Everything below runs at most every 0.2 unscaled seconds.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.2f;
            var inv = _chest.GetInventory();
            string name = ChestPreferences.Name(_chest);
            if (_panel.Title.text != name) _panel.Title.text = name;
            // Slot count is width times height. For example, 12 items in an 8x4 chest give 12/32 =
            // 0.375. A capacity of 0 shows 0 instead of dividing.
            int capacity = inv.GetWidth() * inv.GetHeight();
            int count = inv.GetAllItems().Count;
            if (CapacitySeen.Changed((count, capacity))) _capacity.Set(capacity > 0 ? (float)count / capacity : 0, ChestPanelRules.Capacity(count, capacity));
            bool canEdit = ChestPreferences.CanEdit(_chest);
            if (_trash != null) _trash.Interactable = canEdit;
            ContainerKind kind = Kind(_chest);
            bool takeOnly = ChestPanelRules.TakeOnly(kind);
            // Action buttons stay usable without edit rights when the kind is take-only.
            foreach (var pair in Buttons) pair.Value.Interactable = canEdit || takeOnly;
            if (_collect != null)
            {
                bool visible = CollectVisible(_chest, kind);
                if (_collect.gameObject.activeSelf != visible)
                {
                    _collect.gameObject.SetActive(visible);
                    Layout3.InvalidatePlacement();
                }
                if (visible)
                {
                    _collect.Interactable = canEdit;
                    _collect.SetValueWithoutNotify(ChestPreferences.Collects(_chest));
                }
            }
            if (_label != null)
            {
                _label.Interactable = canEdit;
                // Skipped while any text field is being typed in, so a refresh does not overwrite
                // unfinished input.
                if (!KitTextField.Typing)
                {
                    string saved = ChestPreferences.Label(_chest);
                    string shown = ChestPanelRules.ShownLabel(saved, _sentLabel, Time.unscaledTime, _sentLabelUntil);
                    // Once the stored label matches what is shown, the sent label is dropped.
                    if (shown == saved) _sentLabel = null;
                    if (_label.Value != shown) _label.Value = shown;
                }
            }
            if (_crafting != null) { _crafting.Interactable = canEdit; _crafting.SetValueWithoutNotify(ChestPreferences.UsedForCrafting(_chest)); }
            // Recount and RefreshSearch run on every throttled refresh, so counts, dimming and hit
            // marks follow changes to the chest contents.
            if (_search != null) _search.Recount();
            RefreshSearch();
        }

        /// <summary>
        /// Lays out the panel, window, grid, buttons and fields from Layout3.Fit. It returns early
        /// unless a chest fit exists and the panel is shown for the current chest. All control
        /// positions are measured up from a 12-pixel bottom margin.
        /// </summary>
        internal static void Place()
        {
            ColumnFitRules.Windows fit = Layout3.Fit;
            if (!fit.HasChest || _gui == null || _gui.m_currentContainer != _chest) return;
            if (!Shown) return;
            Layout3.TitleMarkFirst(_panel);
            InventoryGrid grid = _gui.ContainerGrid;
            // If the grid spacing has moved away from the base pitch, the base value is put back
            // and m_width is set to -1.
            if (Mathf.Abs(grid.m_elementSpace - _pitch) > 0.001f)
            {
                grid.m_elementSpace = _pitch;
                grid.m_width = -1;
            }
            float w = fit.Chest.Width, h = fit.Chest.Height;
            // Counts visible arrows (0 to 2) so the capacity meter leaves room for them and for
            // the trash icon.
            int arrows = (_previous.gameObject.activeSelf ? 1 : 0) + (_following.gameObject.activeSelf ? 1 : 0);
            _capacity.MaxWidth = ChestPanelRules.CapacityMaxWidth(w, _trash != null, arrows);
            Layout3.Position((RectTransform)_panel.transform, 0, 0, w, h);
            Seat(fit, new Vector2(w, h), 1f);
            Layout3.Position(_grid, ColumnFitRules.ChestGridLeft(fit), fit.ChestGridTop, fit.ChestViewportWidth, fit.ChestViewport);
            // The cell scale is fit.Pitch over the base pitch, with Max keeping the divisor at
            // least 1; for example, a fit pitch of 52 gives 52/62, about 0.84.
            BagViewport.Place(grid, fit.ChestViewport, fit.ChestContent, fit.ChestContentWidth, fit.Pitch / Mathf.Max(1f, _pitch));
            ContainerKind kind = Kind(_chest);
            bool wide = fit.ControlsWide;
            // Buttons are rearranged only when the wide flag differs from the last arrangement.
            if (_wide != wide) { _wide = wide; ArrangeButtons(kind, wide); }
            float left = fit.ChestPad, bottom = 12f, width = fit.ControlsWidth;
            for (int i = 0; i < _actionRows.Length; i++) Layout3.Position(_actionRows[i], left, bottom + ChestPanelRules.ButtonRowTop(i), width, 28);
            if (_search != null) Layout3.Position((RectTransform)_search.transform, left, bottom + ChestPanelRules.SearchTop(kind, wide), ChestPanelRules.SearchWidth(kind, wide, width), 30);
            if (_label != null) Layout3.Position((RectTransform)_label.transform, left + ChestPanelRules.LabelLeft(wide, width), bottom + ChestPanelRules.LabelTop(kind, wide), ChestPanelRules.LabelWidth(wide, width), 30);
            if (_crafting != null) Layout3.Position((RectTransform)_crafting.transform, left, bottom + ChestPanelRules.SwitchTop(kind, wide), width, 32);
            if (_collect != null && _collect.gameObject.activeSelf) Layout3.Position((RectTransform)_collect.transform, left, bottom + ChestPanelRules.CollectTop(kind, wide), width, 32);
            // Runs last, after the grid and viewport have their new size.
            PlaceCells(grid);
        }

        /// <summary>
        /// Moves and sizes the window only, without laying out the controls again.
        /// </summary>
        internal static void Reseat()
        {
            ColumnFitRules.Windows fit = Layout3.Fit;
            if (!fit.HasChest || _gui == null || _gui.m_currentContainer != _chest) return;
            if (Shown) Seat(fit, new Vector2(fit.Chest.Width, fit.Chest.Height), 1f);
        }

        /// <summary>
        /// Puts the window's top-left corner at the player grid's top-left corner, offset by the
        /// chest position minus the bag position in the fit. The offset is multiplied by the player
        /// grid's lossy scale and y is negated, so fit y increases downward. For example, with a
        /// lossy scale of 2, a chest 400 units right of the bag lands 800 world units right.
        /// </summary>
        static void Seat(ColumnFitRules.Windows fit, Vector2 size, float scale)
        {
            _gui.m_player.GetWorldCorners(Corners);
            Vector3 ls = _gui.m_player.lossyScale;
            Vector3 pos = Corners[1] + new Vector3((fit.Chest.X - fit.Bag.X) * ls.x, -(fit.Chest.Y - fit.Bag.Y) * ls.y, 0f);
            RectTransform box = _gui.m_container;
            Vector2 pivot = new Vector2(0f, 1f);
            if (box.anchorMin != pivot) box.anchorMin = pivot;
            if (box.anchorMax != pivot) box.anchorMax = pivot;
            if (box.pivot != pivot) box.pivot = pivot;
            if (box.sizeDelta != size) box.sizeDelta = size;
            // Divides by the parent's lossy scale so the window's world scale equals the player
            // grid's scale times the requested scale; for example, player 2, parent 1 and scale 1
            // give a local scale of 2. The Max keeps the divisor away from zero.
            Vector3 so = Vector3.one * (scale * ls.x / Mathf.Max(0.001f, box.parent.lossyScale.x));
            // Each property is written only when it differs, so an unchanged frame leaves the
            // transforms alone.
            if (box.localScale != so) box.localScale = so;
            if (box.position != pos) box.position = pos;
        }

        /// <summary>
        /// Places cells row by row with ViewColumns columns; for example, with 8 columns, cell 10
        /// is column 2, row 1, at (2*gap, -gap). Each cell is scaled by spacing over base pitch.
        /// The viewport is touched whenever a cell moves or rescales. Only the container grid of
        /// the current panel is handled.
        /// </summary>
        internal static void PlaceCells(InventoryGrid grid)
        {
            if (_panel == null || _gui == null || grid != _gui.ContainerGrid || _chest == null) return;
            int cols = ChestPanelRules.ViewColumns(ZInput.IsGamepadActive(), _chest.GetInventory().GetWidth());
            float gap = grid.m_elementSpace;
            float scaleValue = gap / _pitch;
            for (int i = 0; i < grid.m_elements.Count; i++)
            {
                InventoryElement element = grid.m_elements[i];
                RectTransform t = (RectTransform)element.transform;
                Vector2 pos = new Vector2((i % cols) * gap, -(i / cols) * gap);
                if (t.anchoredPosition != pos)
                {
                    t.anchoredPosition = pos;
                    BagViewport.Touch(grid);
                }
                Vector3 scale = new Vector3(scaleValue, scaleValue, 1f);
                if (element.transform.localScale != scale)
                {
                    element.transform.localScale = scale;
                    BagViewport.Touch(grid);
                }
            }
            BagViewport.RevealSelection(grid);
        }

        /// <summary>
        /// For each cell, makes sure it has a CanvasGroup, records its original alpha once, finds
        /// the item at the cell's grid position and localizes its name only when the query is not
        /// blank. Non-matching items are dimmed through SearchAlpha, and hits get a ring.
        /// </summary>
        static void RefreshSearch(bool reveal = false)
        {
            if (_gui == null || _gui.ContainerGrid == null) return;
            var inv = _chest != null ? _chest.GetInventory() : null;
            var grid = _gui.ContainerGrid;
            string q = _search != null ? _search.Query : null;
            for (int i = 0; i < grid.m_elements.Count; i++)
            {
                InventoryElement el = grid.m_elements[i];
                var group = el.GetComponent<CanvasGroup>();
                if (group == null) { group = el.gameObject.AddComponent<CanvasGroup>(); OwnGroups.Add(group); }
                if (!Alphas.ContainsKey(group)) Alphas.Add(group, group.alpha);
                ItemDrop.ItemData item = inv != null ? inv.GetItemAt(el.Position.x, el.Position.y) : null;
                // A null name (empty cell or blank query) means the cell is neither dimmed nor
                // marked.
                string n = item != null && !string.IsNullOrWhiteSpace(q) ? Localization.instance.Localize(item.m_shared.m_name) : null;
                float target = Alphas[group] * SlotMath.SearchAlpha(n != null && !ChestPanelRules.Matches(q, n));
                if (group.alpha != target) group.alpha = target;
                bool hit = n != null && ChestPanelRules.Hit(q, n);
                MarkHit(grid, el, hit);
                // Reveal is turned off after the first hit, so only that one is scrolled into
                // view.
                if (hit && reveal) { reveal = false; BagViewport.Reveal(grid, i); }
            }
        }

        /// <summary>
        /// Creates the highlight ring on the first hit for a cell and only toggles it afterwards.
        /// It returns without work when there is no ring and no hit, or when the ring already
        /// matches the state. The viewport is touched only when the ring changes.
        /// </summary>
        private static void MarkHit(InventoryGrid grid, InventoryElement el, bool hit)
        {
            HitMarks.TryGetValue(el, out GameObject mark);
            if (mark == null)
            {
                if (!hit) return;
                mark = new GameObject("CyriBex.SearchHit", typeof(RectTransform));
                mark.transform.SetParent(el.transform, false);
                // The ring takes the icon's sibling index, pushing the icon after it, so the ring
                // draws behind the icon.
                if (el.m_icon != null && el.m_icon.transform.parent == el.transform) mark.transform.SetSiblingIndex(el.m_icon.transform.GetSiblingIndex());
                RoundedBox.Inset((RectTransform)mark.transform, 1.75f);
                var ring = RoundedBox.Attach(mark);
                ring.Fill.raycastTarget = false;
                ring.RadiusOverride = Theme.RadiusSmall;
                ring.BorderOverride = 3f;
                ring.Fill.color = Theme.Soft(Theme.Heading, 0.18f);
                ring.Border.color = Theme.Heading;
                ring.Refresh();
                HitMarks[el] = mark;
            }
            else if (mark.activeSelf == hit) return;
            mark.SetActive(hit);
            BagViewport.Touch(grid);
        }

        /// <summary>
        /// Trashes only a drag that came from this chest's inventory, using the dragged amount.
        /// </summary>
        internal static void TrashDragged()
        {
            InventoryGui gui = InventoryGui.instance;
            if (Shown && gui != null && gui.m_dragItem != null && gui.m_dragInventory == _chest.GetInventory()) Trash(gui.m_dragItem, gui.m_dragAmount);
        }

        /// <summary>
        /// Captures the view counter, gui, chest and player before any check, so the destroyed
        /// callback can later tell whether the same view is still open. It returns without effect
        /// unless every condition holds, including an amount that ChestTrashRules.Exact accepts for
        /// the stack.
        /// </summary>
        internal static void Trash(ItemDrop.ItemData item, int amount)
        {
            int view = _trashView;
            InventoryGui gui = _gui;
            Container chest = _chest;
            Player player = Player.m_localPlayer;
            if (!Shown || !InventoryGui.IsVisible() || player == null || player.IsTeleporting() || Layout3.TrashPromptOpen ||
                !ChestPanelRules.Labelled(Kind(chest)) || !ChestPreferences.CanEdit(chest) ||
                !InventoryActions.Movable(item, false) || !chest.GetInventory().ContainsItem(item) ||
                !ChestTrashRules.Exact(amount, item.m_stack)) return;
            global::Inventory bag = player.GetInventory();
            // Nothing is taken when ChestShare.TrashFits rejects the bag and item; the item stays
            // in the chest and a toast says so.
            if (!ChestShare.TrashFits(bag, item, amount)) { Toast(Lang.T("inventory.chest_trash_bag_full", "Bag full: item kept in chest")); return; }

            // Checked later by Layout3.TrashTaken: true only if no Clear or Suspend has happened,
            // the same gui and chest are shown, and the same local player is alive and not
            // teleporting.
            bool sameView() => view == _trashView && Shown && gui == InventoryGui.instance && chest == _chest && InventoryGui.IsVisible() && player == Player.m_localPlayer && !player.IsDead() && !player.IsTeleporting();
            void destroyed(IReadOnlyList<ChestShare.TrashPortion> portions) => Layout3.TrashTaken(gui, bag, item, amount, portions, sameView);
            if (ChestShare.IsRemoteView(chest))
            {
                // For a remote view, a refused request returns here, before the drag is cleared.
                if (!ChestShare.TakeSharedForTrash(chest, item, amount, destroyed)) return;
            }
            else ChestShare.TakeDirectForTrash(chest, bag, item, amount, destroyed);
            // Clears the drag only if this item is still the one being dragged.
            if (gui.m_dragItem == item) gui.SetupDragItem(null, null, 0);
        }

        /// <summary>
        /// Runs the action through the button's OnSubmit, the same entry point a click uses, and
        /// only when action keys are available and the panel is shown.
        /// </summary>
        internal static void Press(ChestAction action)
        {
            if (Layout3.ActionKeysAvailable && Shown && Buttons.TryGetValue(action, out KitButton b)) b.OnSubmit(null);
        }

        private static void Act(ChestAction action)
        {
            ContainerKind kind = Kind(_chest);
            // Without edit rights, only take-only kinds may continue; any action that is not
            // listed for the kind is ignored.
            if (!ChestPanelRules.TakeOnly(kind) && !ChestPreferences.CanEdit(_chest) || !ChestPanelRules.Actions(kind).Contains(action)) return;
            global::Inventory bag = Player.m_localPlayer.GetInventory();
            global::Inventory chest = _chest.GetInventory();
            bool shared = ChestShare.IsRemoteView(_chest);
            // Only Sort uses the player's manual order; other actions pass ItemId.
            InventorySortMode picks = action == ChestAction.Sort ? InventoryActions.ManualOrder(Player.m_localPlayer.m_customData) : InventorySortMode.ItemId;
            // A shared sort is sent as a request and nothing is changed locally.
            if (shared && action == ChestAction.Sort)
            {
                ChestShare.RequestSort(_chest, picks);
                return;
            }
            long moved = 0;
            bool sorted = true;
            // For the native take-all, the moved amount is the drop in the chest's total stack
            // count; for example, stacks of 20, 5 and 1 fully taken give 26.
            if (ChestPanelRules.NativeTakeAll(Kind(_chest), action))
            {
                long before = chest.GetAllItems().Sum(i => (long)i.m_stack);
                _gui.OnTakeAll();
                moved = before - chest.GetAllItems().Sum(i => (long)i.m_stack);
            }
            else if (action == ChestAction.Sort) sorted = InventoryActions.Sort(chest, false, picks);
            else
            {
                bool take = action == ChestAction.TakeAll;
                global::Inventory from = take ? chest : bag, to = take ? bag : chest;
                // A shared put plans into a cloned inventory, so granted amounts are added to
                // clones rather than to the chest inventory shown.
                if (shared && !take) to = TransferPlan(to, false);
                bool fill = action == ChestAction.FillStacks;
                Container viewedChest = _chest;
                // Runs the merge on cloned items only, to learn whether stacks inside the shared
                // chest could be combined, without touching the chest inventory.
                bool consolidate = shared && fill && InventoryActions.MergeItemsWithin(chest.GetAllItems().Select(item => item.Clone()).ToList(), false, item => InventoryActions.StackLimit(chest, item)) > 0;
                // Starts at 1 for the loop itself. Each started put adds 1, each settle subtracts
                // 1, and the finish call after the loop removes the initial 1. For example, two
                // pending puts give 3, the loop end makes 2, and the two settles reach 0, which
                // sends the merge request or the report.
                int pending = 1;
                void finish()
                {
                    if (--pending != 0) return;
                    if (consolidate && ChestShare.RequestEdit(viewedChest, ReqKind.Sort, "merge")) return;
                    ChestShare.ReportStackResult("Fill stacks", viewedChest, true);
                }
                void holdGrant() => pending++;
                Action started = shared && fill ? holdGrant : null;
                Action settled = shared && fill ? finish : null;
                long beforeTransfer = from.GetAllItems().Sum(i => (long)i.m_stack);
                // Iterates over a copy because transfers remove items from the source list.
                foreach (ItemDrop.ItemData item in from.GetAllItems().ToArray())
                {
                    // Stops as soon as edit rights are lost partway through.
                    if (!ChestPreferences.CanEdit(_chest)) break;
                    if (!ChestPanelRules.Transfer(!take, item.m_gridPos.y, item.m_equipped, item.m_shared.m_questItem, action == ChestAction.PutSimilar, action == ChestAction.PutSimilar && InventoryActions.HasSimilar(to, item), !take && Slots.Assigned(item), !take && BagLocks.Locked(item.m_gridPos))) continue;
                    // A shared take is sent per item as a bulk-take request with a null amount.
                    if (shared && take) ChestShare.RequestBulkTake(_chest, item, null);
                    else Transfer(to, from, item, fill, take, action == ChestAction.PutSimilar, shared ? viewedChest : null, started, settled);
                }
                moved = beforeTransfer - from.GetAllItems().Sum(i => (long)i.m_stack);
                // A shared fill releases the loop's hold; a local fill also merges chest stacks
                // and adds the merged amount to the count.
                if (fill && shared) finish();
                else if (fill) moved += InventoryActions.Merge(chest, false);
            }
            // Shared views and take-only kinds skip the save, the stack report and the toast.
            if (shared || ChestPanelRules.TakeOnly(kind)) return;
            ChestPreferences.SaveIfOwner(_chest);
            if (action == ChestAction.Sort) ChestShare.ReportStackResult("Sort", _chest, false);
            else if (action == ChestAction.FillStacks) ChestShare.ReportStackResult("Fill stacks", _chest, false);
            Toast(action == ChestAction.Sort
                ? (sorted ? Lang.T("inventory.sorted", "Sorted") : Lang.T("inventory.not_sorted_more_items_than_slots", "Not sorted: more items than slots"))
                : ChestPanelRules.ActionLabel(action) + ": " + moved);
            RefreshSearch();
        }

        /// <summary>
        /// Moves one item from one inventory to another in two passes: first it tops up compatible
        /// stacks, then it uses empty cells unless fillOnly is set. When remoteChest is given, each
        /// move is a ChestShare.RequestPut, and granted amounts are applied to the plan inventory
        /// in to.
        /// </summary>
        internal static void Transfer(global::Inventory to, global::Inventory from, ItemDrop.ItemData item,
            bool fillOnly, bool playerDestination, bool similarOnly = false,
            Container remoteChest = null, Action started = null, Action settled = null)
        {
            bool remote = remoteChest != null;
            // Null when the player is the destination; stack limits then come from the item's max
            // stack size instead of the container's limit.
            global::Inventory destination = playerDestination ? null : remote ? remoteChest.GetInventory() : to;
            if (destination != null && ContainerPutGuard.Refuses(destination, item, 0)) return;
            if (playerDestination && !remote)
            {
                Player player = Player.m_localPlayer;
                // Locally, a key goes straight into the player's inventory through AddItem, and a
                // coin first fills the room reported by Slots.CoinRoom.
                if (player != null && Slots.IsKey(item) && to == player.GetInventory() && to.AddItem(item)) { from.RemoveItem(item); return; }
                int coins = Slots.CoinRoom(to, item, out Vector2i coinSlot);
                if (coins > 0) to.MoveItemToThis(from, item, Math.Min(item.m_stack, coins), coinSlot.x, coinSlot.y);
                if (!from.ContainsItem(item) || item.m_stack <= 0) return;
            }
            // Iterates over a copy because moves can change the destination list.
            foreach (ItemDrop.ItemData slot in to.GetAllItems().ToArray())
            {
                if (!InventoryActions.Movable(slot, playerDestination) || !InventoryActions.Compatible(item, slot)) continue;
                int n = InventoryActionRules.MergeAmount(item.m_stack, slot.m_stack,
                    destination == null ? slot.m_shared.m_maxStackSize : InventoryActions.StackLimit(destination, slot), true);
                if (n > 0)
                {
                    if (remote)
                    {
                        started?.Invoke();
                        // A granted amount is added to the plan slot at once. If nothing is
                        // granted, settled runs here so the caller's pending count stays balanced;
                        // otherwise settled goes to RequestPut.
                        int granted = ChestShare.RequestPut(remoteChest, from, item, n, slot.m_gridPos.x, slot.m_gridPos.y, fillOnly, similarOnly, settled);
                        if (granted > 0) { slot.m_stack += granted; to.Changed(); }
                        else settled?.Invoke();
                    }
                    else to.MoveItemToThis(from, item, n, slot.m_gridPos.x, slot.m_gridPos.y);
                }
                if (!from.ContainsItem(item) || item.m_stack <= 0) return;
            }
            // Fill-only stops after topping up stacks; the guard is checked again with the full
            // remaining stack before empty cells are used.
            if (fillOnly || destination != null && ContainerPutGuard.Refuses(destination, item, item.m_stack)) return;
            // For a player destination, the empty-cell search starts at row 1, so row 0 is never
            // filled here.
            for (int y = playerDestination ? 1 : 0; y < Slots.Rows(to); y++)
            {
                for (int x = 0; x < to.GetWidth(); x++)
                {
                    if (to.GetItemAt(x, y) != null) continue;
                    if (remote)
                    {
                        // A clone holding the granted amount is placed in the plan at the chosen
                        // cell.
                        ItemDrop.ItemData child = item.Clone();
                        int granted = ChestShare.RequestPut(remoteChest, from, item, item.m_stack, x, y, false, similarOnly);
                        if (granted > 0) { child.m_stack = granted; child.m_gridPos = new Vector2i(x, y); to.m_inventory.Add(child); to.Changed(); }
                    }
                    else to.MoveItemToThis(from, item, item.m_stack, x, y);
                    // Non-coin items stop after the first empty cell is used; coins go on to
                    // further empty cells while some remains in the source.
                    if (!Slots.IsCoin(item) || !from.ContainsItem(item) || item.m_stack <= 0) return;
                }
            }
        }

        /// <summary>
        /// Alt plus left mouse on a bag or chest cell moves every matching stack across. A false
        /// return leaves the click to the game; true means the click is consumed, even when nothing
        /// moved.
        /// </summary>
        internal static bool TryMoveMatching(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item)
        {
            Container chest = gui.m_currentContainer;
            if (chest == null || item == null || gui.m_dragGo != null || !ZInput.GetKey(KeyCode.Mouse0, false) || (!ZInput.GetKey(KeyCode.LeftAlt, false) && !ZInput.GetKey(KeyCode.RightAlt, false)) || Keys.Capturing) return false;
            // True when the clicked grid is the chest grid, which makes the player's bag the
            // destination.
            bool player = grid == gui.ContainerGrid;
            if (!player && grid != gui.m_playerGrid) return false;
            ContainerKind kind = Kind(chest);
            if (kind == ContainerKind.Grave || ChestPanelRules.TakeOnly(kind)) return false;
            Player viewer = Player.m_localPlayer;
            if (viewer == null || viewer.IsTeleporting() || !ChestPreferences.CanEdit(chest)) return true;
            global::Inventory bag = viewer.GetInventory();
            global::Inventory box = chest.GetInventory();
            var from = player ? box : bag;
            var to = player ? bag : box;
            if (grid.GetInventory() != from || !from.ContainsItem(item) || !InventoryActions.Movable(item, !player)) return true;
            gui.SetActiveGroup(grid.m_uiGroup, false);
            bool shared = ChestShare.IsRemoteView(chest);
            // While an earlier shared bag take is still pending, the click is consumed without a
            // new request.
            if (shared && player && ChestShare.HasBagTakePending) return true;
            if (shared) to = TransferPlan(to, player);
            foreach (ItemDrop.ItemData extra in MatchingStacks(from, item, !player))
            {
                if (!ChestPreferences.CanEdit(chest)) break;
                if (shared && player)
                {
                    // Reserves room in the plan first: a stack with no room is skipped, and a
                    // refused bulk take stops the loop.
                    int granted = ReserveBagRoom(to, extra);
                    if (granted <= 0 || ChestShare.RequestBulkTake(chest, extra, granted)) continue;
                    break;
                }
                Transfer(to, from, extra, false, player, false, shared ? chest : null);
            }
            if (!shared)
            {
                ChestPreferences.SaveIfOwner(chest);
                RefreshSearch();
            }
            return true;
        }

        /// <summary>
        /// Matches stacks with the same shared name whose drop prefabs are equal, missing on either
        /// side, or share a prefab name. OrderByDescending puts the selected stack first, because
        /// true sorts above false.
        /// </summary>
        internal static ItemDrop.ItemData[] MatchingStacks(global::Inventory from, ItemDrop.ItemData selected, bool player, Func<Vector2i, bool> locked = null) =>
            from.GetAllItems().Where(item => InventoryActions.BulkMovable(item, player, locked) && item.m_shared.m_name == selected.m_shared.m_name &&
                (item.m_dropPrefab == selected.m_dropPrefab || item.m_dropPrefab == null || selected.m_dropPrefab == null || Utils.GetPrefabName(item.m_dropPrefab) == Utils.GetPrefabName(selected.m_dropPrefab))).OrderByDescending(item => item == selected).ToArray();

        /// <summary>
        /// Detached inventory holding clones of the destination's items, sized like it; for the
        /// player, the height is limited to InventoryActions.PlaceRows.
        /// </summary>
        internal static global::Inventory TransferPlan(global::Inventory to, bool player)
        {
            var plan = new global::Inventory("transfer plan", null, to.GetWidth(), player ? InventoryActions.PlaceRows(to) : to.GetHeight());
            plan.m_inventory.AddRange(to.GetAllItems().Select(item => item.Clone()));
            return plan;
        }

        /// <summary>
        /// Simulates adding the item to the plan and returns how much fits. It first tops up
        /// compatible in-range stacks, then fills empty cells, treating row 0 as occupied, and caps
        /// coin cells at 999. For example, 50 with max 20 and an existing 15 gives 5, then cells of
        /// 20, 20 and 5: 50 if three cells are free.
        /// </summary>
        internal static int ReserveBagRoom(global::Inventory plan, ItemDrop.ItemData item)
        {
            int pending = item.m_stack;
            foreach (ItemDrop.ItemData slot in plan.GetAllItems())
            {
                Vector2i pos = slot.m_gridPos;
                // The unsigned cast also rejects a negative x.
                if ((uint)pos.x >= (uint)plan.GetWidth() || pos.y >= plan.GetHeight() || !InventoryActions.Movable(slot, true) || !InventoryActions.Compatible(item, slot)) continue;
                int set = InventoryActionRules.MergeAmount(pending, slot.m_stack, slot.m_shared.m_maxStackSize, true);
                slot.m_stack += set;
                pending -= set;
                if (pending == 0) return item.m_stack;
            }
            int maxStack = item.m_shared.m_maxStackSize;
            if (Slots.IsCoin(item)) maxStack = Math.Min(maxStack, CoinRules.NativeMaximum);
            while (pending > 0 &&
                InventoryActionRules.FirstEmpty(plan.GetWidth(), plan.GetHeight(),
                    (x, y) => y == 0 || plan.GetItemAt(x, y) != null, out int cellX, out int cellY))
            {
                int set = Math.Min(pending, maxStack);
                // Stops filling cells when InventoryStackRules.CanMove refuses the amount; the
                // return value then covers only what was placed.
                if (set <= 0 || !CyriBex.Core.InventoryStackRules.CanMove(CyriBex.Core.InventoryStackRules.MayStack(item), true, false, item.m_stack, set)) break;
                ItemDrop.ItemData child = item.Clone();
                child.m_stack = set;
                child.m_gridPos = new Vector2i(cellX, cellY);
                plan.GetAllItems().Add(child);
                pending -= set;
            }
            return item.m_stack - pending;
        }

        internal static void Toast(string text) => Layout3.Toast(text);

        /// <summary>
        /// Hides the panel without clearing it, so Tick can show it again unless the gui or chest
        /// changed. It bumps the view counter so trash callbacks already in progress see a changed
        /// view.
        /// </summary>
        static void Suspend()
        {
            if (_panel == null || !_panel.gameObject.activeSelf) return;
            _trashView++;
            _panel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs Tick after the game's own InventoryGui.Update each frame, so the panel's changes
        /// apply on top of the native update; the Hide postfix suspends the panel.
        /// </summary>
        static class Patches
        {
            [HarmonyPatch(typeof(InventoryGui), "Update")]
            [HarmonyPostfix]
            static void Update(InventoryGui __instance) => ChestPanel.Tick(__instance);

            [HarmonyPatch(typeof(InventoryGui), "Hide")]
            [HarmonyPostfix]
            static void Hide() => ChestPanel.Suspend();
        }
    }
}

/*
 * Replaces the game's chest window with a custom panel that shows a title, a capacity meter,
 * action buttons and, depending on the container kind, a search box, a label field and toggles. A
 * Harmony postfix on InventoryGui.Update drives Tick. Tick tears down and rebuilds the panel
 * whenever the gui or the open container changes, then refreshes its contents at most every 0.2
 * seconds. Build snapshots the game's container window, grid and grid-root rects, and Clear writes
 * them back, along with deactivated objects and the cell alphas that search changed. Place, Reseat
 * and PlaceCells position the window and cells from Layout3.Fit. Act runs the button actions,
 * sending requests through ChestShare when the chest is a remote view, and Transfer moves one item
 * into existing stacks and then into empty slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using TMPro;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Inventory
{
    internal static class ChestPanel
    {
        /// <summary>
        /// The gui and container the panel was built for; Tick rebuilds when either no longer
        /// matches the gui's current container.
        /// </summary>
        private static InventoryGui _gui;
        private static Container _chest;
        private static KitPanel _panel;
        private static KitSearch _search;
        private static KitMeter _capacity;
        private static KitToggle _crafting;
        private static KitToggle _collect;
        private static KitTextField _label;
        private static RectTransform[] _actionRows;
        /// <summary>
        /// Null means the buttons have not been arranged yet, so the first Place always calls
        /// ArrangeButtons.
        /// </summary>
        private static bool? _wide;
        /// <summary>
        /// Label this client last saved, and the unscaled time until which it may be shown before
        /// the committed label catches up (5 seconds after saving).
        /// </summary>
        private static string _sentLabel;
        private static float _sentLabelUntil;
        /// <summary>
        /// Tick sets the meter only when Changed reports a new (used, total) pair; Build calls
        /// Forget so a freshly built meter gets its first value.
        /// </summary>
        private static readonly Seen<(int Occupied, int Limit)> CapacitySeen = new Seen<(int Occupied, int Limit)>();
        private static readonly List<KitButton> ActionOrder = new List<KitButton>();
        /// <summary>
        /// Reused buffer for GetWorldCorners; Seat reads index 1, the top-left corner.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private static RectTransform _grid;
        /// <summary>
        /// Grid rect state snapshotted in Build and restored in Clear; the window and grid-root
        /// fields below follow the same pattern.
        /// </summary>
        private static Vector2 _min, _max, _pivot, _pos, _size;
        private static Vector3 _scale;
        private static Vector2 _rootMin, _rootMax, _rootPivot, _rootPos, _rootSize;
        /// <summary>
        /// Grid element spacing held while the panel is up; fixed to 62 in Build, re-asserted in
        /// Place and written back in Clear.
        /// </summary>
        private static float _pitch;
        private static Vector2 _winMin, _winMax, _winPivot, _winPos, _winSize;
        private static Vector3 _winScale;
        /// <summary>
        /// Earliest unscaled time for the next throttled refresh; zero forces one on the next Tick.
        /// </summary>
        private static float _next;
        private static InventoryGui _widthGui;
        private static KitHostStrip _craftHost;
        /// <summary>
        /// Cache for Crafting; -1 never equals a real child count, so the next call looks the host
        /// up again.
        /// </summary>
        private static int _craftChildren = -1;
        private static readonly Dictionary<ChestAction, KitButton> Buttons = new Dictionary<ChestAction, KitButton>();
        /// <summary>
        /// Deactivated objects mapped to their active state before the first Hide, so repeated
        /// hides keep the original state for Clear.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> Hidden = new Dictionary<GameObject, bool>();
        /// <summary>
        /// Original alpha per cell canvas group, so search dimming always multiplies the undimmed
        /// value instead of compounding.
        /// </summary>
        private static readonly Dictionary<CanvasGroup, float> Alphas = new Dictionary<CanvasGroup, float>();
        /// <summary>
        /// Canvas groups that RefreshSearch added itself; Clear destroys them, while groups the
        /// cells already had are only restored.
        /// </summary>
        private static readonly List<CanvasGroup> OwnGroups = new List<CanvasGroup>();

        /// <summary>
        /// True only while the panel is active and the gui still shows the same container it was
        /// built for.
        /// </summary>
        internal static bool Shown => _panel != null && _panel.gameObject.activeSelf && _gui != null && _chest != null && _gui.m_currentContainer == _chest;

        /// <summary>
        /// Drops the cached host whenever a different gui asks, then resolves through Crafting.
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

        // The element the game positions: the embedded host once it exists, else
        // the wooden box.
        private static RectTransform Crafting(InventoryGui gui)
        {
            if (gui.m_crafting == null || !gui.m_crafting.gameObject.activeInHierarchy) return null;
            // The child count serves as a cheap change test, so the search for a KitHostStrip runs
            // only when children are added or removed.
            if (_craftChildren != gui.m_crafting.childCount)
            {
                _craftChildren = gui.m_crafting.childCount;
                _craftHost = gui.m_crafting.GetComponentInChildren<KitHostStrip>(true);
            }
            // Falls back to m_crafting when no host exists or the host is inactive or disabled.
            return _craftHost != null && _craftHost.isActiveAndEnabled ? (RectTransform)_craftHost.transform : gui.m_crafting;
        }

        /// <summary>
        /// Loads preferences before patching, applies every patch in Patches, and registers Clear
        /// with Ledger under the same name used for LedgerTrack.
        /// </summary>
        internal static void Init()
        {
            ChestPreferences.Init();
            var harmony = new Harmony("miteren.cyribex.inventory.chestpanel");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "inventory chest panel");
            Ledger.Add("inventory chest panel", Clear);
        }

        private static class Patches
        {
            /// <summary>
            /// Runs Tick after every InventoryGui update, so the panel follows the gui frame by
            /// frame.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "Update")]
            [HarmonyPostfix]
            private static void Update(InventoryGui __instance) => Tick(__instance);

            /// <summary>
            /// On hide, the panel is only deactivated; its state is kept, so reopening the same
            /// chest reuses it without a rebuild.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "Hide")]
            [HarmonyPostfix]
            private static void Hide() => Suspend();
        }

        /// <summary>
        /// Collects the facts that decide the kind (tombstone component, cart or ship parent,
        /// private setting, world preference) and lets ChestPanelRules choose.
        /// </summary>
        internal static ContainerKind Kind(Container c)
        {
            bool dead = c.GetComponent<TombStone>() != null;
            bool cart = c.GetComponentInParent<Vagon>() != null;
            bool ship = c.GetComponentInParent<Ship>() != null;
            return ChestPanelRules.Kind(dead, cart, ship, c.m_privacy == Container.PrivacySetting.Private,
                ChestPreferences.World(c));
        }

        /// <summary>
        /// Records the active state only the first time an object is seen, then deactivates it;
        /// null is ignored.
        /// </summary>
        private static void Hide(GameObject go)
        {
            if (go == null) return;
            if (!Hidden.ContainsKey(go)) Hidden.Add(go, go.activeSelf);
            go.SetActive(false);
        }

        /// <summary>
        /// Snapshots every rect it will change before creating any UI, so Clear can restore the
        /// game's own layout.
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            Layout3.InvalidatePlacement();
            _gui = gui;
            _chest = gui.m_currentContainer;
            var container = gui.m_container;
            _winMin = container.anchorMin; _winMax = container.anchorMax; _winPivot = container.pivot;
            _winPos = container.anchoredPosition; _winSize = container.sizeDelta; _winScale = container.localScale;
            _grid = gui.ContainerGrid.transform as RectTransform;
            _min = _grid.anchorMin; _max = _grid.anchorMax; _pivot = _grid.pivot;
            _pos = _grid.anchoredPosition; _size = _grid.sizeDelta; _scale = _grid.localScale;
            var root = gui.ContainerGrid.m_gridRoot;
            _rootMin = root.anchorMin; _rootMax = root.anchorMax; _rootPivot = root.pivot;
            _rootPos = root.anchoredPosition; _rootSize = root.sizeDelta;
            // Fixed grid pitch; Place compares the game's m_elementSpace against this value and
            // PlaceCells scales cells by the ratio.
            _pitch = 62f;

            // 528 is only the initial width; Place resizes the panel to the fitted chest width.
            _panel = Kit.Panel(gui.m_container, ChestPreferences.Name(_chest), 528f);
            // A box stores and retrieves any name its maker types, so the title must be plain
            // text at every length and never grows the column.
            _panel.Title.richText = false;
            _panel.Title.textWrappingMode = TextWrappingModes.NoWrap;
            _panel.Title.overflowMode = TextOverflowModes.Ellipsis;
            Layout3.FixedPanel(_panel, 528f, 44f);
            // As first sibling the panel renders before the other children of the container
            // window, so the grid draws on top of it.
            _panel.transform.SetAsFirstSibling();
            _capacity = Kit.Meter(_panel.HeadEnd);
            // Resets change tracking so the new meter receives a value on the first refresh.
            CapacitySeen.Forget();
            _capacity.TrackWidth = 64f;

            var kind = Kind(_chest);
            // Two rows are always created and every button starts in row 0; ArrangeButtons later
            // moves them and hides unused rows.
            _actionRows = new RectTransform[2];
            for (int r = 0; r < _actionRows.Length; r++)
            {
                var actions = Layout3.Space(_panel.Content, "Actions", 0f, 0f, 286f, 28f);
                var layout = actions.gameObject.AddComponent<UnityEngine.UI.HorizontalLayoutGroup>();
                layout.spacing = 6f;
                layout.childForceExpandWidth = layout.childForceExpandHeight = false;
                _actionRows[r] = actions;
            }
            ActionOrder.Clear();
            // Forces ArrangeButtons on the next Place for the new set of buttons.
            _wide = null;
            foreach (var action in ChestPanelRules.Actions(kind))
            {
                // Copies the loop variable so each button's callback keeps its own action.
                var captured = action;
                var button = Kit.Button(_actionRows[0], ChestPanelRules.ActionLabel(action),
                    () => Act(captured));
                button.Compact = true;
                Buttons[action] = button;
                ActionOrder.Add(button);
            }
            if (ChestPanelRules.Searchable(kind))
            {
                _search = Kit.Search(_panel.Content, Lang.T("inventory.search", "Search"), _ => RefreshSearch());
                // Counts inventory entries whose localized name matches the query; a null chest
                // counts as zero hits.
                _search.HitCount = query => _chest == null ? 0
                    : _chest.GetInventory().GetAllItems().Count(i => ChestPanelRules.Matches(query, Localization.instance.Localize(i.m_shared.m_name)));
            }
            if (ChestPanelRules.Labelled(kind))
            {
                // Captures the box being edited, so a late commit still saves against it, while
                // _sentLabel is set only if that box is still the one shown.
                var chest = _chest;
                _label = Kit.TextField(_panel.Content, ChestPreferences.Label(_chest), value =>
                {
                    // Skips saving when ChestPanelRules reports no change against the stored
                    // label.
                    if (!ChestPanelRules.LabelChanged(value, ChestPreferences.Label(chest))) return;
                    string refusal = ChestPreferences.SaveLabel(chest, value);
                    if (refusal != null) Toast(refusal);
                    else if (chest == _chest) { _sentLabel = ChestPanelRules.Label(value); _sentLabelUntil = Time.unscaledTime + 5f; }
                });
                _label.Placeholder = Lang.T("inventory.label", "Label");
                _label.MaxLength = 40;
                _crafting = Kit.Toggle(_panel.Content, Lang.T("inventory.used_for_crafting", "Used for crafting"),
                    ChestPreferences.UsedForCrafting(_chest), value =>
                {
                    // When the preference refuses the change, the toggle is reset to the stored
                    // value without firing this callback again.
                    if (!ChestPreferences.SetCrafting(_chest, value))
                    {
                        _crafting.SetValueWithoutNotify(ChestPreferences.UsedForCrafting(_chest));
                        return;
                    }
                    // No toast for remote views.
                    if (!ChestShare.IsRemoteView(_chest))
                        Toast(value ? Lang.T("inventory.used_for_crafting_on", "Used for crafting on")
                            : Lang.T("inventory.used_for_crafting_off", "Used for crafting off"));
                });
                if (ChestPanelRules.Collects(kind))
                {
                    _collect = Kit.Toggle(_panel.Content, Lang.T("inventory.collects_drops", "Collects drops"),
                        ChestPreferences.Collects(_chest), value =>
                    {
                        // Same refusal handling as the crafting toggle: revert silently and skip
                        // the toast.
                        if (!ChestPreferences.SetCollect(_chest, value)) { _collect.SetValueWithoutNotify(ChestPreferences.Collects(_chest)); return; }
                        Toast(value ? Lang.T("inventory.collects_drops_on", "Collects drops on") : Lang.T("inventory.collects_drops_off", "Collects drops off"));
                    });
                }
            }

            // Registers the panel as a screen window and hides the game's background, name and
            // take-all/stack-all buttons, which the panel replaces.
            ScreenWindows.Add((RectTransform)_panel.transform);
            Hide(container.Find("Bkg")?.gameObject);
            Hide(gui.m_containerName?.gameObject);
            Hide(gui.m_takeAllButton != null ? gui.m_takeAllButton.gameObject : null);
            Hide(gui.m_stackAllButton != null ? gui.m_stackAllButton.gameObject : null);
            // Forces an immediate refresh on the next Tick.
            _next = 0f;
        }

        /// <summary>
        /// Undoes Build; every restore step checks its own references, so calling it when nothing
        /// was built only clears the collections.
        /// </summary>
        internal static void Clear()
        {
            GridPresentation.ClearContainerWatch();
            if (_panel != null) ScreenWindows.Remove((RectTransform)_panel.transform);
            Layout3.InvalidatePlacement();
            if (_grid != null && _gui != null && _gui.ContainerGrid != null) BagViewport.Clear(_gui.ContainerGrid);
            // Restores original alphas before destroying the groups this code added.
            foreach (var entry in Alphas) if (entry.Key != null) entry.Key.alpha = entry.Value;
            foreach (var group in OwnGroups) if (group != null) UnityEngine.Object.Destroy(group);
            Alphas.Clear();
            OwnGroups.Clear();
            _sentLabel = null;
            if (_gui != null && _gui.m_container != null)
            {
                var container = _gui.m_container;
                container.anchorMin = _winMin; container.anchorMax = _winMax; container.pivot = _winPivot;
                container.anchoredPosition = _winPos; container.sizeDelta = _winSize; container.localScale = _winScale;
            }
            if (_grid != null)
            {
                _grid.anchorMin = _min; _grid.anchorMax = _max; _grid.pivot = _pivot;
                _grid.anchoredPosition = _pos; _grid.sizeDelta = _size; _grid.localScale = _scale;
                if (_gui != null && _gui.ContainerGrid != null)
                {
                    _gui.ContainerGrid.m_elementSpace = _pitch;
                    var root = _gui.ContainerGrid.m_gridRoot;
                    root.anchorMin = _rootMin; root.anchorMax = _rootMax; root.pivot = _rootPivot;
                    root.anchoredPosition = _rootPos; root.sizeDelta = _rootSize;
                    _gui.ContainerGrid.m_width = -1; // force the grid to re-lay out its cells
                    foreach (var cell in _gui.ContainerGrid.m_elements) cell.transform.localScale = Vector3.one;
                }
            }
            // Puts each hidden object back to the active state it had before the first Hide.
            foreach (var entry in Hidden) if (entry.Key != null) entry.Key.SetActive(entry.Value);
            Hidden.Clear();
            if (_panel != null) UnityEngine.Object.Destroy(_panel.gameObject);
            // Nulling _panel makes the next Tick rebuild.
            _gui = null; _chest = null; _panel = null; _grid = null; _search = null;
            _crafting = null; _collect = null; _label = null; _capacity = null; Buttons.Clear(); ActionOrder.Clear(); _actionRows = null; _wide = null;
        }

        /// <summary>
        /// Walks buttons in their creation order; ButtonRow picks a row for each index and
        /// SetAsLastSibling keeps that order within the row.
        /// </summary>
        private static void ArrangeButtons(ContainerKind kind, bool wide)
        {
            for (int i = 0; i < ActionOrder.Count; i++)
            {
                var row = _actionRows[ChestPanelRules.ButtonRow(i, wide)];
                var t = ActionOrder[i].transform;
                if (t.parent != row) t.SetParent(row, false);
                t.SetAsLastSibling();
            }
            int used = ChestPanelRules.ButtonRows(kind, wide);
            for (int r = 0; r < _actionRows.Length; r++)
                if (_actionRows[r].gameObject.activeSelf != r < used) _actionRows[r].gameObject.SetActive(r < used);
        }

        /// <summary>
        /// Per-frame entry point: suspend, rebuild or reactivate as needed, then a throttled
        /// refresh of title, meter, controls and search dimming.
        /// </summary>
        private static void Tick(InventoryGui gui)
        {
            // Hides the panel when the layout is inactive, no container is open or the inventory
            // is hidden.
            if (!Layout3.Active || gui.m_currentContainer == null || !InventoryGui.IsVisible()) { Suspend(); return; }
            if (_gui != gui || _chest != gui.m_currentContainer || _panel == null) { Clear(); Build(gui); }
            // Reactivating after Suspend hides the game's own elements again and forces placement
            // and an immediate refresh; Hide keeps the states recorded earlier.
            if (!_panel.gameObject.activeSelf)
            {
                _panel.gameObject.SetActive(true);
                Hide(gui.m_container.Find("Bkg")?.gameObject);
                Hide(gui.m_containerName?.gameObject);
                Hide(gui.m_takeAllButton != null ? gui.m_takeAllButton.gameObject : null);
                Hide(gui.m_stackAllButton != null ? gui.m_stackAllButton.gameObject : null);
                Layout3.InvalidatePlacement();
                _next = 0f;
            }
            // Refresh runs at most every 0.2 seconds of unscaled time.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.2f;
            var inv = _chest.GetInventory();
            string name = ChestPreferences.Name(_chest);
            if (_panel.Title.text != name) _panel.Title.text = name;
            // Capacity counts item entries against grid slots, not stack sizes: an 8x4 chest
            // holding 10 entries gives 10/32 = 0.3125.
            int total = inv.GetWidth() * inv.GetHeight();
            int used = inv.GetAllItems().Count;
            if (CapacitySeen.Changed((used, total)))
                _capacity.Set(total > 0 ? (float)used / total : 0f, ChestPanelRules.Capacity(used, total));
            _panel.FitTitle();
            bool editable = ChestPreferences.CanEdit(_chest);
            // The collect toggle needs edit rights on a chest that is not a remote view.
            bool intendedOwner = editable && !ChestShare.IsRemoteView(_chest);
            var kind = Kind(_chest);
            bool pickupOnly = ChestPanelRules.TakeOnly(kind);
            // Buttons stay usable without edit rights for take-only kinds.
            foreach (var entry in Buttons) entry.Value.Interactable = editable || pickupOnly;
            if (_collect != null) { _collect.Interactable = intendedOwner; _collect.SetValueWithoutNotify(ChestPreferences.Collects(_chest)); }
            if (_label != null)
            {
                _label.Interactable = editable;
                // Never write the Input under the player's mouse or caret.
                if (!KitTextField.Typing)
                {
                    string committed = ChestPreferences.Label(_chest);
                    // ShownLabel picks between the committed and the recently sent label; once
                    // they agree, the pending label is cleared.
                    string shown = ChestPanelRules.ShownLabel(committed, _sentLabel, Time.unscaledTime, _sentLabelUntil);
                    if (shown == committed) _sentLabel = null;
                    if (_label.Value != shown) _label.Value = shown;
                }
            }
            if (_crafting != null) { _crafting.Interactable = editable; _crafting.SetValueWithoutNotify(ChestPreferences.UsedForCrafting(_chest)); }
            if (_search != null) _search.Recount();
            // Runs every refresh so newly created cells are dimmed too.
            RefreshSearch();
        }

        /// <summary>
        /// Lays out the window, grid viewport, buttons and fields from Layout3.Fit; it does nothing
        /// unless the fit includes a chest and the panel is shown for the current container.
        /// </summary>
        internal static void Place()
        {
            var fit = Layout3.Fit;
            if (!fit.HasChest || _gui == null || _gui.m_currentContainer != _chest) return;
            if (!Shown) return;
            Layout3.TitleMarkFirst(_panel);
            // Re-assert the kept grid pitch on each placement so a later game pitch edit can't undo it.
            var cgrid = _gui.ContainerGrid;
            if (Mathf.Abs(cgrid.m_elementSpace - _pitch) > 0.001f) { cgrid.m_elementSpace = _pitch; cgrid.m_width = -1; }
            float width = fit.Chest.Width, height = fit.Chest.Height;
            Layout3.FixedPanel(_panel, width, 44f);
            _panel.FitTitle();
            // The panel fills the whole fitted chest window.
            Layout3.Position(_panel.transform as RectTransform, 0f, 0f, width, height);
            Seat(fit, new Vector2(width, height), 1f);
            Layout3.Position(_grid, ColumnFitRules.ChestGridLeft(fit), fit.ChestGridTop,
                fit.ChestViewportWidth, fit.ChestViewport);
            // Cell scale passed to the viewport is the fitted pitch over the kept pitch, e.g. 48 /
            // 62 ≈ 0.774; Max guards against a zero pitch.
            BagViewport.Place(cgrid, fit.ChestViewport, fit.ChestContent, fit.ChestContentWidth,
                fit.Pitch / Mathf.Max(1f, _pitch));
            var kind = Kind(_chest);
            bool wide = fit.ControlsWide;
            // Buttons move between rows only when the wide/narrow mode flips.
            if (_wide != wide) { _wide = wide; ArrangeButtons(kind, wide); }
            // All controls sit 12 units below the content top, offset per row or field by
            // ChestPanelRules.
            float pad = fit.ChestPad, top = 12f, controls = fit.ControlsWidth;
            for (int r = 0; r < _actionRows.Length; r++)
                Layout3.Position(_actionRows[r], pad, top + ChestPanelRules.ButtonRowTop(r), controls, 28f);
            if (_search != null) Layout3.Position(_search.transform as RectTransform, pad,
                top + ChestPanelRules.SearchTop(kind, wide), ChestPanelRules.SearchWidth(kind, wide, controls), 30f);
            if (_label != null) Layout3.Position(_label.transform as RectTransform, pad + ChestPanelRules.LabelLeft(wide, controls), top + ChestPanelRules.LabelTop(kind, wide), ChestPanelRules.LabelWidth(wide, controls), 30f);
            if (_crafting != null) Layout3.Position(_crafting.transform as RectTransform, pad, top + ChestPanelRules.SwitchTop(kind, wide), controls, 32f);
            if (_collect != null) Layout3.Position(_collect.transform as RectTransform, pad, top + ChestPanelRules.CollectTop(kind, wide), controls, 32f);
            PlaceCells(cgrid);
        }

        /// <summary>
        /// Lighter than Place: only re-seats the window, leaving child positions untouched.
        /// </summary>
        internal static void Reseat()
        {
            var fit = Layout3.Fit;
            if (!fit.HasChest || _gui == null || _gui.m_currentContainer != _chest) return;
            if (Shown) Seat(fit, new Vector2(fit.Chest.Width, fit.Chest.Height), 1f);
        }

        /// <summary>
        /// Puts the container window's top-left at the player grid's top-left corner, shifted by
        /// the chest's offset from the bag in the fit, scaled by the player grid's lossy scale. The
        /// y offset is negated because fit y grows downward while world y grows upward. For
        /// example, Chest.X - Bag.X = 500 with ls.x = 0.5 moves 250 world units right.
        /// </summary>
        private static void Seat(ColumnFitRules.Windows fit, Vector2 size, float scale)
        {
            _gui.m_player.GetWorldCorners(Corners);
            var ls = _gui.m_player.lossyScale;
            var topLeft = Corners[1] + new Vector3(
                (fit.Chest.X - fit.Bag.X) * ls.x,
                -(fit.Chest.Y - fit.Bag.Y) * ls.y, 0f);
            var c = _gui.m_container;
            var top = new Vector2(0f, 1f);
            // Each property is written only when it differs, avoiding needless layout rebuilds.
            if (c.anchorMin != top) c.anchorMin = top;
            if (c.anchorMax != top) c.anchorMax = top;
            if (c.pivot != top) c.pivot = top;
            if (c.sizeDelta != size) c.sizeDelta = size;
            // Divides out the parent's lossy scale so the chest matches the player grid's world
            // scale; with ls.x 0.8, parent 0.8 and scale 1 the result is 1.
            var localScale = Vector3.one * (scale * ls.x / Mathf.Max(0.001f, c.parent.lossyScale.x));
            if (c.localScale != localScale) c.localScale = localScale;
            if (c.position != topLeft) c.position = topLeft;
        }

        /// <summary>
        /// Lays cells out row-major with a stride from ViewColumns, which considers gamepad input
        /// and inventory width.
        /// </summary>
        internal static void PlaceCells(InventoryGrid grid)
        {
            if (_panel == null || _gui == null || grid != _gui.ContainerGrid || _chest == null) return;
            int stride = ChestPanelRules.ViewColumns(ZInput.IsGamepadActive(), _chest.GetInventory().GetWidth());
            float gameScale = grid.m_elementSpace, localScale = gameScale / _pitch;
            for (int i = 0; i < grid.m_elements.Count; i++)
            {
                var cell = grid.m_elements[i];
                var rt = (RectTransform)cell.transform;
                // With stride 8 and spacing 62, cell 10 lands at (124, -62): column 2, row 1.
                var position = new Vector2(i % stride * gameScale, -(i / stride) * gameScale);
                if (rt.anchoredPosition != position)
                {
                    rt.anchoredPosition = position;
                    // Touch fires only when a position or scale actually changed.
                    BagViewport.Touch(grid);
                }
                var scale = new Vector3(localScale, localScale, 1f);
                if (cell.transform.localScale != scale)
                {
                    cell.transform.localScale = scale;
                    BagViewport.Touch(grid);
                }
            }
            BagViewport.RevealSelection(grid);
        }

        /// <summary>
        /// Gives every cell a canvas group and sets its alpha to the original alpha times
        /// ContentAlpha(miss); empty cells, or no search box, never count as misses.
        /// </summary>
        private static void RefreshSearch()
        {
            if (_gui == null || _gui.ContainerGrid == null) return;
            var inv = _chest != null ? _chest.GetInventory() : null;
            foreach (var cell in _gui.ContainerGrid.m_elements)
            {
                var cg = cell.GetComponent<CanvasGroup>();
                if (cg == null) { cg = cell.gameObject.AddComponent<CanvasGroup>(); OwnGroups.Add(cg); }
                if (!Alphas.ContainsKey(cg)) Alphas.Add(cg, cg.alpha);
                var item = inv != null ? inv.GetItemAt(cell.Position.x, cell.Position.y) : null;
                bool miss = item != null && _search != null
                    && !ChestPanelRules.Matches(_search.Query, Localization.instance.Localize(item.m_shared.m_name));
                float alpha = Alphas[cg] * SlotMath.ContentAlpha(miss);
                if (cg.alpha != alpha) cg.alpha = alpha;
            }
        }

        private static void Act(ChestAction action)
        {
            var kind = Kind(_chest);
            // Take-only kinds act without edit rights; other kinds need them, and actions the kind
            // does not offer are ignored.
            if (!ChestPanelRules.TakeOnly(kind) && !ChestPreferences.CanEdit(_chest)) return;
            if (!ChestPanelRules.Actions(kind).Contains(action)) return;
            var player = Player.m_localPlayer.GetInventory();
            var chest = _chest.GetInventory();
            bool remote = ChestShare.IsRemoteView(_chest);
            // A remote sort becomes a request and nothing is sorted locally.
            if (remote && action == ChestAction.Sort)
            {
                ChestShare.RequestEdit(_chest, ReqKind.Sort, "sort", false, null);
                return;
            }

            long moved = 0;
            bool sorted = true;
            // The native take-all path measures moved items as the drop in summed stack sizes: 45
            // before and 5 after reports 40.
            if (ChestPanelRules.NativeTakeAll(Kind(_chest), action))
            {
                long before = chest.GetAllItems().Sum(i => (long)i.m_stack);
                _gui.OnTakeAll();
                moved = before - chest.GetAllItems().Sum(i => (long)i.m_stack);
            }
            else if (action == ChestAction.Sort) sorted = InventoryActions.Sort(chest, false, InventorySortMode.Category);
            else
            {
                bool take = action == ChestAction.TakeAll;
                var from = take ? chest : player;
                var to = take ? player : chest;
                // For a remote put, transfers land in a cloned plan of the destination, so the
                // real items change only through ChestShare requests while later items still see
                // slots as filled.
                if (remote && !take)
                {
                    var plan = new global::Inventory("chest plan", null, to.GetWidth(), to.GetHeight());
                    plan.m_inventory.AddRange(to.GetAllItems().Select(i => i.Clone()));
                    to = plan;
                }
                bool fillStacks = action == ChestAction.FillStacks;
                var viewedChest = _chest;
                // Consolidate is decided on clones of the chest items, so testing whether anything
                // would merge leaves the chest untouched.
                bool consolidate = remote && fillStacks && InventoryActions.MergeItems(
                    chest.GetAllItems().Select(item => item.Clone()).ToList(), false) > 0;
                // Pending starts at 1 for Act's own hold; each remote put adds one and each
                // settlement subtracts one, so Release reaches zero only after Act's final Release
                // and all requests settle. At zero, it either requests a merge sort or reports the
                // fill result.
                int pending = 1;
                Action holdStack = remote && fillStacks ? (Action)(() => pending++) : null,
                    releaseStack = remote && fillStacks ? (Action)Release : null;
                long before = from.GetAllItems().Sum(i => (long)i.m_stack);
                // Iterates a snapshot because transfers remove items from the source list.
                foreach (var item in from.GetAllItems().ToArray())
                {
                    // Stops mid-loop if edit rights are lost.
                    if (!ChestPreferences.CanEdit(_chest)) break;
                    if (!ChestPanelRules.Transfer(!take, item.m_gridPos.y, item.m_equipped,
                        item.m_shared.m_questItem, action == ChestAction.PutSimilar,
                        action == ChestAction.PutSimilar && InventoryActions.HasSimilar(to, item), !take && Slots.Assigned(item))) continue;
                    // A remote take sends one bulk-take request per qualifying item.
                    if (remote && take) ChestShare.RequestBulkTake(_chest, item);
                    else Transfer(to, from, item, fillStacks, take, action == ChestAction.PutSimilar,
                        remote ? viewedChest : null, holdStack, releaseStack);
                }
                moved = before - from.GetAllItems().Sum(i => (long)i.m_stack);
                if (fillStacks && remote) Release();
                else if (fillStacks) moved += InventoryActions.Merge(chest, false);

                void Release()
                {
                    if (--pending != 0) return;
                    if (consolidate && ChestShare.RequestEdit(viewedChest, ReqKind.Sort, "merge", false, null)) return;
                    ChestShare.ReportStackResult("Fill stacks", viewedChest, true);
                }
            }
            // Remote views and take-only kinds neither save nor toast.
            if (remote || ChestPanelRules.TakeOnly(kind)) return;
            ChestPreferences.SaveIfOwner(_chest);
            if (action == ChestAction.Sort) ChestShare.ReportStackResult("Sort", _chest, false);
            else if (action == ChestAction.FillStacks) ChestShare.ReportStackResult("Fill stacks", _chest, false);
            Toast(action == ChestAction.Sort
                ? (sorted ? Lang.T("inventory.sorted", "Sorted") : Lang.T("inventory.not_sorted_more_items_than_slots", "Not sorted: more items than slots"))
                : ChestPanelRules.ActionLabel(action) + ": " + moved);
            RefreshSearch();
        }

        /// <summary>
        /// Moves one item: for a local player destination it first handles keys and coin piles,
        /// then tops up compatible existing stacks, then, unless fillOnly, uses empty slots. It
        /// returns as soon as the item has left the source.
        /// </summary>
        internal static void Transfer(global::Inventory to, global::Inventory from, ItemDrop.ItemData item, bool fillOnly,
            bool playerDestination, bool similarOnly = false, Container remoteChest = null,
            Action started = null, Action settled = null)
        {
            bool remote = remoteChest != null;
            if (playerDestination && !remote)
            {
                var player = Player.m_localPlayer;
                // A key going into the player's inventory is added whole and then removed from the
                // source.
                if (player != null && Slots.IsKey(item) && to == player.GetInventory() && to.AddItem(item))
                {
                    from.RemoveItem(item);
                    return;
                }
                // Coins are first poured into the pile Slots reports, up to its room.
                int room = Slots.CoinRoom(to, item, out var pile);
                if (room > 0) to.MoveItemToThis(from, item, Math.Min(item.m_stack, room), pile.x, pile.y);
                if (!from.ContainsItem(item) || item.m_stack <= 0) return;
            }
            foreach (var target in to.GetAllItems().ToArray())
            {
                if (!InventoryActions.Movable(target, playerDestination) || !InventoryActions.Compatible(item, target)) continue;
                // MergeAmount decides how much of the stack fits onto this target.
                int amount = InventoryActionRules.MergeAmount(item.m_stack, target.m_stack,
                    target.m_shared.m_maxStackSize, true);
                if (amount > 0)
                {
                    if (remote)
                    {
                        // Started is invoked before the request so the caller's pending count
                        // covers it; if nothing is put, settled balances it at once, otherwise
                        // RequestPut receives settled.
                        started?.Invoke();
                        int put = ChestShare.RequestPut(remoteChest, from, item, amount, target.m_gridPos.x,
                            target.m_gridPos.y, fillOnly, similarOnly, settled);
                        if (put > 0)
                        {
                            // The plan's stack grows by the amount sent, so later items treat it
                            // as fuller.
                            target.m_stack += put;
                            to.Changed(false, false);
                        }
                        else settled?.Invoke();
                    }
                    else to.MoveItemToThis(from, item, amount, target.m_gridPos.x, target.m_gridPos.y);
                }
                if (!from.ContainsItem(item) || item.m_stack <= 0) return;
            }
            if (fillOnly) return;
            // Player destinations skip row 0 for empty-slot placement.
            int firstRow = playerDestination ? 1 : 0;
            for (int y = firstRow; y < Slots.Rows(to); y++)
                for (int x = 0; x < to.GetWidth(); x++)
                    if (to.GetItemAt(x, y) == null)
                    {
                        if (remote)
                        {
                            // For a remote destination, a clone is placed in the plan at the slot,
                            // so the next item will not pick it again.
                            var moved = item.Clone();
                            int put = ChestShare.RequestPut(remoteChest, from, item, item.m_stack, x, y,
                                false, similarOnly);
                            if (put > 0)
                            {
                                moved.m_stack = put;
                                moved.m_gridPos = new Vector2i(x, y);
                                to.m_inventory.Add(moved);
                                to.Changed(false, false);
                            }
                        }
                        else to.MoveItemToThis(from, item, item.m_stack, x, y);
                        // Non-coin items stop after the first empty slot, whether or not the whole
                        // stack moved; coins keep going while any remain.
                        if (!Slots.IsCoin(item) || !from.ContainsItem(item) || item.m_stack <= 0) return;
                    }
        }

        internal static void Toast(string text)
        {
            Layout3.Toast(text);
        }

        /// <summary>
        /// Only deactivates the panel; snapshots, hidden objects and alphas stay until Clear.
        /// </summary>
        private static void Suspend()
        {
            if (_panel != null && _panel.gameObject.activeSelf) _panel.gameObject.SetActive(false);
        }
    }
}

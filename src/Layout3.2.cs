/*
 * Replaces the game's inventory window with a fixed-size panel that holds an action-bar section, a
 * scrolled bag grid, a header of bulk actions with a trash button, and a separate equipment window
 * with character space and food, mead and ammo slots. Rebuild saves the game transforms it moves
 * and the objects it hides, and Teardown restores them, so the two must stay paired; Init calls
 * Rebuild and registers Teardown with Ledger. Place sizes everything through ColumnFitRules from
 * the canvas, the inventory and any open container, and it skips the work while its cached inputs
 * stay the same. A Placer component calls Place from LateUpdate, and Tick, driven by the
 * InventoryGui.Update patch, refreshes labels, slots and countdowns on throttled intervals. Every
 * destroy path goes through a single confirmation prompt and checks the item again before removing
 * it.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Inventory
{
    public static class Layout3
    {
        /// <summary>
        /// Set by Init and cleared by the Ledger undo; Rebuild and the Show patch do nothing while
        /// it is false.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// The InventoryGui that the current build was made for; the Show patch rebuilds when
        /// InventoryGui.instance is a different object.
        /// </summary>
        private static InventoryGui _gui;
        private static RectTransform _canvas;
        /// <summary>
        /// True once Place has applied a fit for the inputs held in _placement; clearing it forces
        /// the next Place to run in full.
        /// </summary>
        private static bool _placed;
        /// <summary>
        /// Inputs of the last full placement. The final three fields are read back after placing
        /// (bag position, bag size and container position), so a later Place can tell when only
        /// those moved.
        /// </summary>
        private static (Vector2 canvas, Vector3 lossy, float zoom, int rows, float barWidth, Container container,
                        Vector2 containerCells, float space, float scaler, bool foodTop, bool gamepad,
                        Vector2 bag, Vector2 bagSize, Vector2 stock) _placement;
        /// <summary>
        /// Unscaled time of the last full placement, passed to Layout3Rules.PutBackOnly.
        /// </summary>
        private static float _placedAt;
        /// <summary>
        /// Snapshot of a RectTransform's anchors, pivot, position, size and scale, taken before
        /// Rebuild changes it so Teardown can put it back.
        /// </summary>
        internal struct RectState
        {
            internal RectTransform Rect;
            internal Vector2 Min, Max, Pivot, Pos, Size;
            internal Vector3 Scale;
            internal RectState(RectTransform rt)
            {
                Rect = rt; Min = rt.anchorMin; Max = rt.anchorMax; Pivot = rt.pivot;
                Pos = rt.anchoredPosition; Size = rt.sizeDelta; Scale = rt.localScale;
            }
            /// <summary>
            /// Skips the restore when the transform has been destroyed since the snapshot; Unity's
            /// overloaded null check reports a destroyed object as null.
            /// </summary>
            internal void Restore()
            {
                if (Rect == null) return;
                Rect.anchorMin = Min; Rect.anchorMax = Max; Rect.pivot = Pivot;
                Rect.anchoredPosition = Pos; Rect.sizeDelta = Size; Rect.localScale = Scale;
            }
        }

        /// <summary>
        /// Added to the inventory panel, so it runs only while that panel is active; it keeps the
        /// layout current each frame and is removed together with the panel.
        /// </summary>
        private sealed class Placer : MonoBehaviour
        {
            /// <summary>
            /// Enabling or disabling forces a full placement on the next visible frame instead of
            /// trusting the cached inputs.
            /// </summary>
            private void OnEnable() { _placed = false; }
            private void OnDisable() { _placed = false; }
            private void LateUpdate()
            {
                if (InventoryGui.IsVisible()) Place();
                else _placed = false;            // next open must place once
            }
        }
        private static CyriBex.UI.KitPanel _panel;
        private static CyriBex.UI.KitPanel _equipment;
        private static UnityEngine.RectTransform _actions;
        private static UnityEngine.RectTransform _slotBlock;
        /// <summary>
        /// Snapshots taken by Save, restored in order by Teardown.
        /// </summary>
        private static readonly List<RectState> Rects = new List<RectState>();
        /// <summary>
        /// Maps each hidden object to its activeSelf before the first Hide, so Teardown can restore
        /// the game's own state.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> Hidden = new Dictionary<GameObject, bool>();
        private static UnityEngine.RectTransform[] _actionRows;
        private static KitMeter _weight;
        /// <summary>
        /// NaN compares unequal to every float, so the first CarryLimit postfix always pushes a
        /// weight update.
        /// </summary>
        private static float _weightLimit = float.NaN;
        private static global::Inventory _weightInventory;
        /// <summary>
        /// Each Seen cache remembers the last value written to a label or meta text; Changed is the
        /// gate that skips a write when nothing differs. BuildActions clears them all so a rebuilt
        /// panel is painted fresh.
        /// </summary>
        private static readonly Seen<(float, float)> WeightSeen = new Seen<(float, float)>();
        private static readonly Seen<string> BarSeen = new Seen<string>();
        private static readonly Seen<string> BagSeen = new Seen<string>();
        private static readonly Seen<(int, int, int)> BagNumbers = new Seen<(int, int, int)>();
        private static readonly Seen<int> BarColumns = new Seen<int>();
        private static readonly Seen<(bool, int)> HeldSeen = new Seen<(bool, int)>();
        /// <summary>
        /// The trash button in the panel header. It accepts drops through TrashDrop and clicks
        /// through DestroyDragged.
        /// </summary>
        private static UnityEngine.RectTransform _trash;               // drag anywhere onto it to destroy
        private static KitSection _bag, _bar;
        private static KitButton _store, _restock;
        private static KitDropdown _sort;
        private static KitToast _toast;
        /// <summary>
        /// Unscaled time before which Tick skips its 0.2-second refresh.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Scaled game time before which UpdateConsumableTimers skips its one-second refresh.
        /// </summary>
        private static float _nextConsumableTimers;
        private static KitPanel _destroyPrompt;
        private static CanvasGroup _dropFade;
        /// <summary>
        /// The drop button's CanvasGroup alpha before Rebuild set it to zero; Teardown writes it
        /// back.
        /// </summary>
        private static float _dropAlpha;
        /// <summary>
        /// True when the CanvasGroup was added here, so Teardown destroys only a group it created
        /// and leaves the game's own.
        /// </summary>
        private static bool _ownDropFade;
        private static OutsideDrop _outsideDrop;
        /// <summary>
        /// Original sibling index of the drop button, restored by Teardown after Rebuild moves the
        /// button to the first sibling.
        /// </summary>
        private static int _dropIndex;
        /// <summary>
        /// Result of the last ColumnFitRules.Arrange. Reseat reuses it, and Teardown resets it to
        /// default.
        /// </summary>
        internal static ColumnFitRules.Windows Fit;
        /// <summary>
        /// Whether the slot rows were built in keyed slot mode (Slots.Active at build time) or as
        /// carried rows; the Show patch rebuilds when Slots.Active changes.
        /// </summary>
        private static bool _slotRows;
        internal const string TrashKey = "inventory.trash";
        private static bool _marksWatched;
        // key == null: carried row.
        private sealed class Cell
        {
            /// <summary>
            /// The slot widget; Amount is its child text named "Count" and Timer is a countdown
            /// badge added on top of it.
            /// </summary>
            public KitSlot Slot;
            public TMP_Text Amount;
            public KitCountdownBadge Timer;
            /// <summary>
            /// Name of the food last shown or matched to a countdown entry. SetSlot uses it to draw
            /// a dimmed icon while that food is still active but no longer carried.
            /// </summary>
            public string FoodName;
            public ItemDrop.ItemData Item;
            public string Key;
            /// <summary>
            /// Row 0, 1 and 2 hold food, mead and ammo, as BuildCarried assigns them. SetSlot,
            /// SetCount and the timers branch on this value.
            /// </summary>
            public int Row;
            /// <summary>
            /// Position within the row, used by PlaceSlot for layout and by UpdateConsumableTimers
            /// to index food entries.
            /// </summary>
            public int Index;
            /// <summary>
            /// Click action bound by SlotInput for keyed slots. Carried cells get a fresh action on
            /// every refresh in FillCarried instead.
            /// </summary>
            public System.Action Click;
        }
        /// <summary>
        /// Carried-mode cells for each row, filled by BuildCarried; SlotCells holds the keyed-mode
        /// cells from BuildSlots. Only one of the two sets is filled for a build.
        /// </summary>
        private static readonly List<Cell> Food = new List<Cell>();
        private static readonly List<Cell> Mead = new List<Cell>();
        private static readonly List<Cell> Ammo = new List<Cell>();
        private static readonly List<Cell> SlotCells = new List<Cell>();
        /// <summary>
        /// Cache of each panel's "CyriBex.TitleMark" child, or null when the panel has none.
        /// TitleMarkFirst clears it once it holds more than eight entries.
        /// </summary>
        private static readonly Dictionary<KitPanel, Transform> TitleMarks = new Dictionary<KitPanel, Transform>();

        /// <summary>
        /// A hover handler that does nothing with its argument; BuildSlots and SetSlot assign it as
        /// the slot OnHover instead of null.
        /// </summary>
        private static readonly System.Action<bool> Focusable = on => { };

        /// <summary>
        /// Forces the next Place to run the full fit even if its inputs look unchanged.
        /// </summary>
        internal static void InvalidatePlacement() { _placed = false; }
        /// <summary>
        /// Reads the last fit, so it is zero after Teardown resets Fit to default.
        /// </summary>
        internal static float DockedChestHeight { get { return Fit.Chest.Height; } }
        private static InventorySortMode _sortMode = InventorySortMode.Category;
        public static bool Active { get { return _initialized; } }
        /// <summary>
        /// Space inside the equipment window for the character view. It is null when no layout is
        /// built, and Place resizes its height to Fit.EquipmentPageHeight.
        /// </summary>
        public static RectTransform CharacterContent { get; private set; }

        /// <summary>
        /// Builds the carry-weight meter under the given parent and subscribes it to the local
        /// player's inventory changes. It clears WeightSeen so the first WeightChanged writes even
        /// if the values match the last meter's.
        /// </summary>
        internal static void BuildWeight(Transform parent)
        {
            // Repaint once here rather than waiting on the first change.
            _weight = Kit.Meter(parent, "weight");
            // The meter is placed with its top-left corner 124 units right of and 356.5 units
            // below the parent's top-left corner, at 130 by 20.
            _weight.TrackWidth = 64f; _weight.MaxWidth = 130f;
            Position((RectTransform)_weight.transform, 124f, 356.5f, 130f, 20f);
            WeightSeen.Forget();
            WatchWeight(Player.m_localPlayer?.GetInventory());
            WeightChanged();
        }

        /// <summary>
        /// Moves the m_onChanged subscription to the given inventory. Returning early when the
        /// inventory is unchanged keeps WeightChanged from being added twice to the same event.
        /// </summary>
        private static void WatchWeight(global::Inventory inventory)
        {
            if (_weightInventory == inventory) return;
            if (_weightInventory != null) _weightInventory.m_onChanged -= WeightChanged;
            _weightInventory = inventory;
            if (_weightInventory != null) _weightInventory.m_onChanged += WeightChanged;
        }

        /// <summary>
        /// Handler for inventory changes. It re-checks which inventory to watch because the local
        /// player or its inventory can be replaced.
        /// </summary>
        private static void WeightChanged()
        {
            var p = Player.m_localPlayer;
            if (_weight == null || p == null) return;
            WatchWeight(p.GetInventory());
            SetWeight(p.GetInventory().GetTotalWeight(), p.GetMaxCarryWeight());
        }

        // Writes only when there is something to say.
        private static void SetWeight(float carried, float limit)
        {
            // Stored before the gate so the CarryLimit postfix compares against the latest limit
            // even when the meter text was not rewritten.
            _weightLimit = limit;
            // The fill is carried divided by the limit, with the divisor floored at 1: 150 of 300
            // gives 0.5, and a limit of 0 divides by 1.
            if (_weight != null && WeightSeen.Changed((carried, limit)))
                _weight.Set(carried / Mathf.Max(1f, limit), Layout3Rules.WeightLabel(carried, limit));
        }

        /// <summary>
        /// Entry point. It sets Active before Rebuild because Rebuild falls back to the plain game
        /// layout while Active is false.
        /// </summary>
        public static void Init()
        {
            _initialized = true;
            var harmony = new Harmony("miteren.cyribex.inventory.layout3");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "inventory layout3");
            // The Ledger undo clears Active first, so the Teardown and EquipmentPanel.Apply that
            // follow leave the game's own layout in place.
            Ledger.Add("inventory layout3", delegate { _initialized = false; Teardown(); EquipmentPanel.Apply(); });
            ModelPreview.Register();
            Rebuild();
        }

        /// <summary>
        /// Null transforms are skipped, so Rebuild can save optional game parts without checking
        /// them first.
        /// </summary>
        private static void Save(RectTransform rt) { if (rt != null) Rects.Add(new RectState(rt)); }
        /// <summary>
        /// Only the first Hide of an object records its state; a second call would otherwise record
        /// false and Teardown would leave it hidden.
        /// </summary>
        private static void Hide(GameObject go) { if (go == null) return; if (!Hidden.ContainsKey(go)) Hidden.Add(go, go.activeSelf); go.SetActive(false); }

        /// <summary>
        /// Places rt by its top-left corner relative to the parent's top-left, with y measured
        /// downward: y 44 becomes anchoredPosition.y -44. Each property is written only when it
        /// differs, because Place runs every frame and unchanged writes would dirty the layout
        /// anyway.
        /// </summary>
        internal static void Position(RectTransform rt, float x, float y, float width, float height)
        {
            var pivot = new Vector2(0f, 1f);
            var online = new Vector2(x, -y);
            var size = new Vector2(width, height);
            if (rt.anchorMin != pivot) rt.anchorMin = pivot;
            if (rt.anchorMax != pivot) rt.anchorMax = pivot;
            if (rt.pivot != pivot) rt.pivot = pivot;
            if (rt.anchoredPosition != online) rt.anchoredPosition = online;
            if (rt.sizeDelta != size) rt.sizeDelta = size;
        }

        /// <summary>
        /// Creates an empty RectTransform placed with Position.
        /// </summary>
        internal static RectTransform Space(Transform parent, string name, float x, float y, float width, float height)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            Position(rt, x, y, width, height);
            // Children of a HorizontalLayoutGroup are re-sized unless told not to; `ignoreLayout`
            // makes this plain space rather than a panel that has to be shown to exist.
            rt.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            return rt;
        }

        // Game windows size to their content.  These panels are allocated space; clipping controls.
        internal static void FixedPanel(KitPanel panel, float width) { FixedPanel(panel, width, 68f); }
        /// <summary>
        /// Turns a self-sizing KitPanel into a fixed one: the fitter and layout groups are disabled
        /// so Position sizes stick. The header is set to the given height, and the content fills
        /// the rest below it. With the default 68, the content starts 68 down and the "HeadLine"
        /// divider sits at 67, one unit tall.
        /// </summary>
        internal static void FixedPanel(KitPanel panel, float width, float header)
        {
            panel.GetComponent<ContentSizeFitter>().enabled = false;
            panel.GetComponent<VerticalLayoutGroup>().enabled = false;
            panel.Content.GetComponent<VerticalLayoutGroup>().enabled = false;
            Position(panel.Head, 0f, 0f, width, header);
            panel.Content.anchorMin = Vector2.zero; panel.Content.anchorMax = Vector2.one;
            panel.Content.offsetMin = Vector2.zero; panel.Content.offsetMax = new Vector2(0f, -header);
            foreach (Transform t in panel.transform)
                if (t.name == "HeadLine") Position((RectTransform)t, 0f, header - 1f, width, 1f);
        }

        /// <summary>
        /// Same as FixedPanel but without a header: the content stretches over the whole panel.
        /// </summary>
        internal static void Headless(KitPanel panel)
        {
            panel.GetComponent<ContentSizeFitter>().enabled = false;
            panel.GetComponent<VerticalLayoutGroup>().enabled = false;
            panel.Content.GetComponent<VerticalLayoutGroup>().enabled = false;
            panel.Content.anchorMin = Vector2.zero; panel.Content.anchorMax = Vector2.one;
            panel.Content.offsetMin = panel.Content.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Builds the layout from scratch. It calls Teardown first so a second call never stacks
        /// duplicate objects or saves already-moved transforms as originals.
        /// </summary>
        private static void Rebuild()
        {
            Teardown();
            GridSize.RestorePresentation();
            var gui = InventoryGui.instance;
            // Without an active layout or a player grid, only the plain equipment panel and grid
            // size are applied, and no objects are built.
            if (!Active || gui == null || gui.m_playerGrid == null)
            {
                EquipmentPanel.Apply();
                if (gui != null && Player.m_localPlayer != null) GridSize.Apply(Player.m_localPlayer, false);
                return;
            }
            _gui = gui;
            _canvas = gui.GetComponentInParent<Canvas>()?.transform as RectTransform;

            // These are snapshotted before the panel is parented under gui.m_player and Place
            // starts moving them.
            Save(gui.m_player);
            Save(gui.m_playerGrid.transform as RectTransform);
            Save(gui.m_playerGrid.m_gridRoot);
            _panel = Kit.Panel(gui.m_player, Lang.T("inventory.inventory", "Inventory"), 528f);
            FixedPanel(_panel, 528f);
            _panel.name = "CyriBex.InventorySurface";
            ScreenWindows.Add((RectTransform)_panel.transform);
            // Kept as the first child so it draws under the other children of gui.m_player.
            _panel.transform.SetAsFirstSibling();    // under the drag layer, docks draw over it
            MapHide.CoverInventoryWindow("inventory.layout3", _panel.gameObject, HudRegion.Inventory);
            BuildActions(_panel.HeadSlot); FitHeader();
            Theme.Changed += FitHeader;
            _bar = Kit.Section(_panel.Content, Lang.T("inventory.action_bar", "Action bar"), null, false);
            _bag = Kit.Section(_panel.Content, Lang.T("inventory.inventory", "Inventory"), null, false);
            _equipment = Kit.Panel(_panel.transform, null, 270f);
            _equipment.name = "CyriBex.EquipmentWindow";
            Headless(_equipment);
            ScreenWindows.Add((RectTransform)_equipment.transform);
            CharacterContent = Space(_equipment.Content, "Character", 8f, 12f, 254f, 379f);
            _slotBlock = Space(_equipment.Content, "Slots", 8f, 401f, 254f, 180f);
            // The build mode is fixed here. If Slots.Active changes later, the Show patch rebuilds
            // rather than mixing the two modes.
            _slotRows = Slots.Active;
            // Rows that have no action button get a caption instead. Row 2 gets a centered "Ammo"
            // label at the action position, and the other rows get a section heading at their
            // label position.
            for (int r = 0; r < Layout3Rules.SlotRowNames.Length; r++)
                if (!ConsumeRules.RowHasAction(r, _slotRows))
                {
                    var name = Layout3Rules.SlotRowNames[r];
                    if (r == 2)
                    {
                        var ammo = Kit.Label(_slotBlock, "CyriBex.AmmoLabel", Kit.Word("mw_hud_ammo", "Ammo"));
                        Theme.StyleText(ammo, TextRole.Row);
                        ammo.color = Theme.TextDim;
                        ammo.alignment = TextAlignmentOptions.Center;
                        Position(ammo.rectTransform, 0f, Layout3Rules.SlotRowActionTop(r), 68f, 28f);
                    }
                    else
                        Position(Kit.Section(_slotBlock, name, null, false).Rect, 0f, Layout3Rules.SlotRowLabelTop(r), 68f, 18f);
                }
            // In keyed mode, rows 0 and 1 get "Eat all" and "Drink" buttons; in carried mode, each
            // row is filled with plain cells.
            if (_slotRows)
            {
                BuildSlots();
                SlotAction(0, "EatAll", Lang.T("inventory.eat_all", "Eat all"), QuickConsume.EatAll);
                SlotAction(1, "Drink", Lang.T("inventory.drink", "Drink"), QuickConsume.Drink);
            }
            else
            {
                BuildCarried(Food, 0);
                BuildCarried(Mead, 1);
                BuildCarried(Ammo, 2);
            }
            Hide(gui.m_player.Find("Bkg")?.gameObject);
            Hide(gui.m_infoPanel != null ? gui.m_infoPanel.gameObject : null);
            KitInventoryGroup.Attach(gui, 2, _panel, true);
            // The game's drop button is stretched over the whole of gui.m_player, moved behind
            // everything and made invisible. OutsideDrop then catches drops on any empty part of
            // the window and passes them to OnDropOutside.
            if (gui.m_dropButton != null)
            {
                var drop = gui.m_dropButton;
                Save((RectTransform)drop.transform);
                _dropIndex = drop.transform.GetSiblingIndex();
                drop.transform.SetAsFirstSibling();
                var dropRt = (RectTransform)drop.transform;
                dropRt.anchorMin = Vector2.zero; dropRt.anchorMax = Vector2.one;
                dropRt.offsetMin = dropRt.offsetMax = Vector2.zero;
                _dropFade = drop.GetComponent<CanvasGroup>();
                _ownDropFade = _dropFade == null;
                if (_ownDropFade) _dropFade = drop.gameObject.AddComponent<CanvasGroup>();
                _dropAlpha = _dropFade.alpha;
                _dropFade.alpha = 0f;
                _outsideDrop = drop.gameObject.AddComponent<OutsideDrop>();
            }
            Hide(gui.m_stackAllButton != null ? gui.m_stackAllButton.gameObject : null);
            // Adding Placer after the build keeps LateUpdate from placing a half-built layout.
            _panel.gameObject.AddComponent<Placer>();
            EquipmentPanel.Apply();
            if (Player.m_localPlayer != null) GridSize.Apply(Player.m_localPlayer, false);
            // Place and Tick run once here so the first visible frame is already laid out and
            // filled.
            Place();
            Tick();
        }

        /// <summary>
        /// Fills the panel header with the trash button and creates the action rows inside the
        /// content; the array has one row, so all buttons go into row 0.
        /// </summary>
        private static void BuildActions(RectTransform parent)
        {
            _actions = parent;
            _actions.GetComponent<HorizontalLayoutGroup>().spacing = 6f;
            _actionRows = new RectTransform[1];
            for (int row = 0; row < _actionRows.Length; row++)
            {
                // The row is placed at a fixed 16 and 496 here, and Place moves it to Fit.BagPad
                // and the fitted width.
                _actionRows[row] = Space(_panel.Content, "Actions", 16f, ColumnFitRules.BagActionRowTop(row), 496f, 28f);
                var actionRow = _actionRows[row].gameObject.AddComponent<HorizontalLayoutGroup>();
                actionRow.spacing = 6f; actionRow.childForceExpandWidth = actionRow.childForceExpandHeight = false;
            }
            _store = Header(_actionRows[0], Lang.T("inventory.to_chests", "To chests"), NearbyStore.Store);
            _restock = Header(_actionRows[0], "Restock", NearbyStore.Restock);
            Header(_actionRows[0], "Merge", delegate
            {
                Toast(BulkActionRules.Merged(InventoryActions.Merge(
                    Player.m_localPlayer.GetInventory(), true, null)));
            });
            _sort = Kit.Dropdown(_actionRows[0],
                Layout3Rules.SortModes.Select(m => Localize(Layout3Rules.SortName(m))).ToArray(),
                System.Array.IndexOf(Layout3Rules.SortModes, _sortMode),
                i =>
                {
                    if (Player.m_localPlayer != null) Sort(Layout3Rules.SortModes[i]);
                });
            _sort.Caption = Localize(Lang.T("inventory.sort", "Sort")); _sort.MenuMinWidth = 160f; _sort.name = "CyriBex.Sort";
            // layoutPriority 2 makes the sort dropdown's fixed 74 by 28 size override sizes from
            // lower-priority layout components on the same object.
            var sortSize = _sort.gameObject.AddComponent<LayoutElement>();
            sortSize.layoutPriority = 2; sortSize.minWidth = sortSize.preferredWidth = 74f;
            sortSize.minHeight = sortSize.preferredHeight = 28f;
            WeightSeen.Forget(); BarSeen.Forget(); BagSeen.Forget(); BagNumbers.Forget(); BarColumns.Forget(); HeldSeen.Forget();
            var bin = Kit.Button(_actions, "", () => DestroyDragged(), false);
            bin.Compact = true; bin.Square = true; bin.FixedHeight = 28f;
            bin.Glyph = "trash"; bin.GlyphSize = 20f; bin.GlyphUsesTextColor = true;
            bin.HoverName = Lang.T("inventory.destroy_item", "Destroy item");
            bin.gameObject.AddComponent<TrashDrop>();
            bin.name = "CyriBex.Trash";
            // Sliced images get a pixels-per-unit multiplier that matches their border size to the
            // canvas. For example, a canvas reference of 100 and a sprite of 200 give 0.5.
            foreach (var image in bin.GetComponentsInChildren<Image>(true))
                if (image.type == Image.Type.Sliced && image.sprite != null && image.canvas != null)
                    image.pixelsPerUnitMultiplier = image.canvas.referencePixelsPerUnit / image.sprite.pixelsPerUnit;
            _trash = (RectTransform)bin.transform;
        }

        /// <summary>
        /// Called from Tick, so button availability follows nearby chests within 0.2 seconds.
        /// </summary>
        private static void UpdateActions()
        {
            if (_store != null) _store.Interactable = NearbyStore.Available;
            if (_restock != null) _restock.Interactable = NearbyStore.RestockAvailable;
        }

        /// <summary>
        /// Places a button at a slot row's action position. The player check inside the click means
        /// the action never runs without a local player.
        /// </summary>
        private static void SlotAction(int row, string name, string label, System.Action action)
        {
            var b = Kit.Button(_slotBlock, label, () =>
            {
                if (Player.m_localPlayer != null) action();
            }, false);
            b.Compact = true;
            b.name = "CyriBex." + name;
            Position((RectTransform)b.transform, 0f, Layout3Rules.SlotRowActionTop(row), 68f, 28f);
        }

        private static KitButton Header(RectTransform row, string label, System.Action action)
        {
            var b = Kit.Button(row, label, () =>
            {
                if (Player.m_localPlayer != null) action();
            }, false);
            b.Compact = true; b.name = "CyriBex." + label;
            return b;
        }

        // One place that applies the title width, so Rebuild and the theme event cannot miss each other.
        private static void FitHeader()
        {
            if (_panel != null) _panel.FitTitle();
        }

        private static string Localize(string text) { return Localization.instance == null ? text : Localization.instance.Localize(text); }

        /// <summary>
        /// Places a slot by its index and its row's configured count, scaling the 56 by 56 slot
        /// with CountScale so a longer row still fits the 254-wide block.
        /// </summary>
        private static void PlaceSlot(Cell cell)
        {
            var count = Slots.Counts.Count((HudGroup)cell.Row);
            Position((RectTransform)cell.Slot.transform, Layout3Rules.CountLeft(cell.Index, count),
                     Layout3Rules.SlotRowTop(cell.Row), 56f, 56f);
            cell.Slot.transform.localScale = Vector3.one * Layout3Rules.CountScale(count);
        }

        /// <summary>
        /// Creates one empty cell per configured slot in the row; Tick fills them from the carried
        /// items.
        /// </summary>
        private static void BuildCarried(List<Cell> slots, int row)
        {
            for (int i = 0; i < Slots.Counts.Count((HudGroup)row); i++)
            {
                var cell = NewCell(_slotBlock, SlotSize.Small);
                cell.Row = row; cell.Index = i;
                PlaceSlot(cell);
                slots.Add(cell);
            }
        }

        private static Cell NewCell(Transform parent, SlotSize size)
        {
            var cell = new Cell { Slot = Kit.Slot(parent, size) };
            cell.Amount = cell.Slot.transform.Find("Count").GetComponent<TMP_Text>();
            cell.Timer = Kit.CountdownBadge(cell.Slot.transform);
            return cell;
        }

        /// <summary>
        /// Creates one cell for each available food, mead or ammo slot in SlotRules.All order. A
        /// per-kind counter gives each cell its index within its row: the third food slot gets
        /// Index 2.
        /// </summary>
        private static void BuildSlots()
        {
            var next = new Dictionary<SlotKind, int>();
            foreach (var obj in SlotRules.All)
            {
                if (obj.Kind != SlotKind.Food && obj.Kind != SlotKind.Mead && obj.Kind != SlotKind.Ammo) continue;
                if (!Slots.Available(obj)) continue;
                int n; next.TryGetValue(obj.Kind, out n); next[obj.Kind] = n + 1;
                var entry = obj.Key;
                var cell = NewCell(_slotBlock, SlotSize.Small);
                cell.Key = entry; cell.Index = n; cell.Row = Layout3Rules.SlotRow(obj.Kind);
                cell.Slot.gameObject.name = "Slot " + entry;
                cell.Slot.SetEmpty(obj.Glyph, Layout3Rules.SlotText(obj.Label));
                cell.Slot.OnHover = Focusable;
                var icon = cell.Slot.transform.Find("Icon") as RectTransform;
                if (icon != null) icon.sizeDelta = new Vector2(40f, 40f);
                // SlotInput.Bind returns the click action, which is stored so every SetSlot call
                // in Tick can reattach it after Clear.
                cell.Click = SlotInput.Bind(cell.Slot, entry, null);
                PlaceSlot(cell);
                SlotCells.Add(cell);
            }
        }

        /// <summary>
        /// Moves a panel's title mark to the first sibling in its header. The first call subscribes
        /// to PanelLook.Changed and registers a Ledger undo for that subscription, and the
        /// _marksWatched flag keeps that from happening again.
        /// </summary>
        internal static void TitleMarkFirst(KitPanel panel)
        {
            if (panel == null) return;
            if (!_marksWatched)
            {
                _marksWatched = true;
                PanelLook.Changed += ForgetTitleMarks;
                Ledger.Add("inventory title marks", delegate
                {
                    PanelLook.Changed -= ForgetTitleMarks;
                    _marksWatched = false;
                    TitleMarks.Clear();
                });
            }
            Transform mark;
            if (!TitleMarks.TryGetValue(panel, out mark))
            {
                // Clearing the whole cache once it holds more than eight entries keeps entries for
                // panels no longer in use from piling up.
                if (TitleMarks.Count > 8) TitleMarks.Clear();
                mark = panel.Head.Find("CyriBex.TitleMark");
                // Store misses too, so a missing mark is not searched for again.
                TitleMarks[panel] = mark;
            }
            if (mark != null && mark.GetSiblingIndex() != 0) mark.SetAsFirstSibling();
        }

        /// <summary>
        /// A panel look change can replace the marks, so the cache is dropped and the next Place
        /// runs in full.
        /// </summary>
        private static void ForgetTitleMarks()
        {
            TitleMarks.Clear();
            InvalidatePlacement();
        }

        /// <summary>
        /// Lays out the bag, the equipment window, the docked chest and crafting from the current
        /// canvas and inventory. It returns early when the gathered inputs equal the last ones.
        /// </summary>
        internal static void Place()
        {
            if (_gui == null || _panel == null || _canvas == null) return;
            var player = Player.m_localPlayer;
            // Without a player, it assumes 4 rows and 8 columns so the layout still has a size.
            int rows = player != null ? Slots.DrawRows(player.GetInventory()) : 4;
            int width = player != null ? player.GetInventory().GetWidth() : 8;
            var playerGrid = _gui.m_playerGrid;
            var container = _gui.m_currentContainer;
            var containerInventory = container != null ? container.GetInventory() : null;
            (Vector2 canvas, Vector3 lossy, float zoom, int rows, float barWidth, Container container,
             Vector2 containerCells, float space, float scaler, bool foodTop, bool gamepad,
             Vector2 bag, Vector2 bagSize, Vector2 stock) inputs =
                (_canvas.rect.size, _canvas.lossyScale, GridSize.FoodTop(out _), rows, playerGrid.m_elementSpace * width,
                 container, containerInventory == null ? Vector2.zero :
                 new Vector2(containerInventory.GetWidth(), containerInventory.GetHeight()),
                 _gui.ContainerGrid.m_elementSpace, CraftingPlacement.Width(_gui, _canvas), true,
                 ZInput.IsGamepadActive(), _gui.m_player.anchoredPosition,
                 _gui.m_player.sizeDelta, _gui.m_container.anchoredPosition);
            // Tuple equality compares every field, so any change in canvas size, scale, rows,
            // container, gamepad state or read-back positions forces work.
            if (_placed && _placement == inputs) return;
            // The settled copy swaps in the previous read-back positions. If it then equals
            // _placement, only the window positions drifted, and PutBackOnly may choose to snap
            // them back with Reseat instead of running Arrange.
            var settled = inputs;
            settled.bag = _placement.bag;
            settled.bagSize = _placement.bagSize;
            settled.stock = _placement.stock;
            if (Layout3Rules.PutBackOnly(_placed, _placement == settled, Time.unscaledTime, _placedAt)) { Reseat(); return; }
            TitleMarkFirst(_panel);

            // Floored above zero because the zoom passed to Arrange divides by it.
            float thickness = Mathf.Max(0.001f, inputs.lossy.y);
            int docked = 0;
            int dockColumns = 0;
            ContainerKind dockedKind = ContainerKind.Chest;
            // A docked container adds rows to the fit. Its column count depends on gamepad mode,
            // and its row count comes from its total cell count over those columns.
            if (containerInventory != null)
            {
                dockColumns = ChestPanelRules.ViewColumns(ZInput.IsGamepadActive(), containerInventory.GetWidth());
                docked = ChestPanelRules.Rows(containerInventory.GetWidth() * containerInventory.GetHeight(), dockColumns);
                dockedKind = ChestPanel.Kind(container);
            }
            Fit = ColumnFitRules.Arrange(new ColumnFitRules.Room(
                inputs.canvas.x, inputs.canvas.y, inputs.zoom / thickness, thickness, rows, docked,
                dockColumns, ChestPanelRules.ControlsHeight(dockedKind, true),
                ChestPanelRules.ControlsHeight(dockedKind, false), inputs.foodTop, width, inputs.scaler));
            float scale = Fit.Scale;
            float zoom = Fit.Zoom;
            // Bag coordinates are multiplied by zoom because gui.m_player is scaled by zoom
            // itself, while its width and height stay unscaled.
            Position(_gui.m_player, Fit.Bag.X * zoom, Fit.Bag.Y * zoom, Fit.Bag.Width, Fit.Bag.Height);
            if (_gui.m_player.localScale != Vector3.one * zoom) _gui.m_player.localScale = Vector3.one * zoom;
            Position((RectTransform)_panel.transform, 0f, 0f, Fit.Bag.Width, Fit.Bag.Height);
            // The grid starts 136 units below the panel top, inset by BagPad on both sides.
            Position((RectTransform)playerGrid.transform, Fit.BagPad, 136f, Fit.Bag.Width - 2f * Fit.BagPad, Fit.BagViewport);
            float gridScale = scale;
            BagViewport.Place(playerGrid, Fit.BagViewport,
                gridScale * (rows * playerGrid.m_elementSpace + 20f), width * playerGrid.m_elementSpace * gridScale, gridScale);
            Position(_bar.Rect, Fit.BagPad, 44f, 496f * scale, 18f);
            for (int row = 0; _actionRows != null && row < _actionRows.Length; row++)
            {
                Position(_actionRows[row], Fit.BagPad, ColumnFitRules.BagActionRowTop(row),
                    Fit.Bag.Width - 2f * Fit.BagPad, 28f);
            }
            // The bag heading is parented to the grid root so it sits with the grid; this is why
            // Teardown destroys _bag on its own.
            _bag.Rect.SetParent(playerGrid.m_gridRoot, false);
            Position(_bag.Rect, 0f, 63f, 496f, 18f);
            if (!_equipment.gameObject.activeSelf) _equipment.gameObject.SetActive(true);
            ScreenWindows.Add((RectTransform)_equipment.transform);
            // The equipment window is a child of the inventory panel, so its fitted position is
            // converted to an offset from the bag.
            Position((RectTransform)_equipment.transform, Fit.Equipment.X - Fit.Bag.X, Fit.Equipment.Y - Fit.Bag.Y, Fit.Equipment.Width, Fit.Equipment.Height);
            if (CharacterContent != null)
                Position(CharacterContent, 8f, 12f, 254f, Fit.EquipmentPageHeight);
            Position(_slotBlock, 8f, Fit.SlotBlockTop, 254f, 180f);
            ChestPanel.Place();
            CraftingPlacement.Apply(_gui);
            // The floor is the world y of a line (40 + Budget) times zoom below the canvas top;
            // with Budget 600 and zoom 1, it lies 640 units down.
            ScreenWindows.SetFloor(_canvas.TransformPoint(new Vector3(0f,
                _canvas.rect.yMax - (40f + Fit.Budget) * zoom, 0f)).y);

            // Read back after all placement calls, so the next frame's comparison includes any
            // position changes they made.
            inputs.bag = _gui.m_player.anchoredPosition;
            inputs.bagSize = _gui.m_player.sizeDelta;
            inputs.stock = _gui.m_container.anchoredPosition;
            _placement = inputs;
            _placedAt = Time.unscaledTime;
            _placed = true;
            ScreenWindows.Invalidate();
        }

        /// <summary>
        /// Reapplies the last fit's position and scale to the bag window and asks the chest panel
        /// to reseat, without running Arrange again.
        /// </summary>
        private static void Reseat()
        {
            var f = Fit;
            float z = f.Zoom;
            Position(_gui.m_player, f.Bag.X * z, f.Bag.Y * z, f.Bag.Width, f.Bag.Height);
            if (_gui.m_player.localScale != Vector3.one * z) _gui.m_player.localScale = Vector3.one * z;
            ChestPanel.Reseat();
        }

        /// <summary>
        /// Undoes Rebuild: it destroys created objects, unsubscribes handlers, clears caches,
        /// restores saved transforms and hidden objects, and returns the drop button to its index
        /// and alpha. Every reference is nulled, so calling it twice is harmless.
        /// </summary>
        private static void Teardown()
        {
            if (_destroyPrompt != null) Object.Destroy(_destroyPrompt.gameObject);
            _destroyPrompt = null;
            KitInventoryGroup.Detach(_panel);
            if (_panel != null) _panel.gameObject.SetActive(false);
            Theme.Changed -= FitHeader;
            if (_weightInventory != null) _weightInventory.m_onChanged -= WeightChanged;
            _weightInventory = null;
            _weightLimit = float.NaN;
            // The bag heading lives under the game's grid root after Place, so destroying the
            // panel would not remove it; it is deactivated and destroyed here.
            if (_bag != null) { _bag.gameObject.SetActive(false); Object.Destroy(_bag.gameObject); }
            _bag = null;
            BagViewport.Clear(_gui != null ? _gui.m_playerGrid : null);
            MapHide.CoverInventoryWindow("inventory.layout3", null, HudRegion.Nothing);
            ChestPanel.Clear();
            Fit = default(ColumnFitRules.Windows);
            CraftingPlacement.Clear();
            ScreenWindows.SetFloor(float.NaN);
            if (_equipment != null) ScreenWindows.Remove((RectTransform)_equipment.transform);
            if (_panel != null) ScreenWindows.Remove((RectTransform)_panel.transform);
            ModelPreview.Close();
            if (_toast != null) Object.Destroy(_toast.gameObject);
            _toast = null;
            if (_dropFade != null)
            {
                _dropFade.alpha = _dropAlpha;
                if (_ownDropFade) Object.Destroy(_dropFade);
            }
            if (_outsideDrop != null) Object.Destroy(_outsideDrop);
            if (_gui != null && _gui.m_dropButton != null)
                _gui.m_dropButton.transform.SetSiblingIndex(_dropIndex);
            _dropFade = null;
            _outsideDrop = null;
            // Transforms are restored after the added components are gone and before the panel is
            // destroyed, while the game objects still exist.
            foreach (var state in Rects) state.Restore();
            Rects.Clear();
            foreach (var pair in Hidden)
                if (pair.Key != null) pair.Key.SetActive(pair.Value);
            Hidden.Clear();
            CharacterContent = null;
            if (_panel != null) Object.Destroy(_panel.gameObject);
            _panel = null; _equipment = null;
            _actions = null;
            _actionRows = null;
            _slotBlock = null;
            _gui = null;
            _weight = null;
            _canvas = null; _trash = null; _placed = false;
            Food.Clear(); Mead.Clear(); Ammo.Clear(); SlotCells.Clear(); _slotRows = false;
            _next = _nextConsumableTimers = 0f;
        }

        /// <summary>
        /// Per-frame refresh. The model preview is kept every frame, and the slower work runs at
        /// most every 0.2 seconds of unscaled time.
        /// </summary>
        private static void Tick()
        {
            if (_panel == null || !InventoryGui.IsVisible()) { ModelPreview.Suspend(); return; }
            var player = Player.m_localPlayer;
            if (player == null) return;
            ModelPreview.Ensure(EquipmentPanel.Model);
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.2f;
            var inv = player.GetInventory();
            // Bar meta text is recomputed only when the inventory width changes.
            if (BarColumns.Changed(inv.GetWidth()))
            {
                var bar = Layout3Rules.BarMeta(inv.GetWidth());
                if (BarSeen.Changed(bar)) _bar.SetMeta(bar);
            }
            int rows = Slots.Rows(inv);
            int active = 0;
            // Items on row 0 are not counted, which matches a capacity of width × (rows − 1): 8
            // columns and 4 rows give 24 cells.
            foreach (var i in inv.GetAllItems()) if (i.m_gridPos.y > 0 && i.m_gridPos.y < rows) active++;
            int waiting = Slots.Waiting();
            if (BagNumbers.Changed((inv.GetWidth() * (rows - 1), active, waiting)))
            {
                var bag = SlotRules.Waiting(InventoryActionRules.Counts(inv.GetWidth() * (rows - 1), active), waiting);
                if (BagSeen.Changed(bag)) _bag.SetMeta(bag);
            }
            int heldCount;
            bool held = InventoryPersistence.TryGetCharacterHeldStackCount(player, out heldCount);
            // The bag heading is rewritten only when the held-stack state or count changes.
            if (HeldSeen.Changed((held, heldCount)))
                _bag.Label = BagPanelRules.Heading(Lang.T("inventory.inventory", "Inventory"), held, heldCount);
            UpdateActions();
            if (_slotRows)
                foreach (var cell in SlotCells)
                {
                    var item = Slots.ItemAt(cell.Key);
                    SetSlot(cell, item, cell.Click);
                    if (item != null)
                    {
                        // Unstackable items in the ammo row show no count.
                        if (cell.Row == 2 && item.m_shared.m_maxStackSize <= 1) cell.Slot.Count = 0;
                        cell.Slot.Quality = SlotMath.ShownQuality(item.m_quality, item.m_shared.m_maxQuality);
                        if (item.m_shared.m_useDurability) cell.Slot.Durability = item.GetDurabilityPercentage();
                    }
                }
            else
            {
                // Carried food cell i shows countdown entry i while that entry is active, with the
                // count of all matching stacks in the inventory.
                var food = FoodCountdown.Read(player);
                for (int i = 0; i < Food.Count; i++)
                {
                    var item = food.State.Entries[i].Active ? food.Item(i) : null;
                    SetSlot(Food[i], item, null);
                    SetCount(Food[i], item != null ? inv.CountItems(item.m_shared.m_name, -1, false) : 0);
                }
                FillCarried(Mead, inv.GetAllItems().Where(item => MeadCountdown.IsMead(item.m_shared)));
                FillCarried(Ammo, inv.GetAllItems().Where(item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo));
            }
            UpdateConsumableTimers(player);
        }

        /// <summary>
        /// Shows one item per distinct name, in first-seen order, up to the number of cells. The
        /// count is the sum over all stacks of that name: stacks of 50 and 30 show as 80. A click
        /// uses the group's first item.
        /// </summary>
        private static void FillCarried(List<Cell> slots, IEnumerable<ItemDrop.ItemData> items)
        {
            var groups = items.GroupBy(i => i.m_shared.m_name).Take(slots.Count).ToArray();
            for (int i = 0; i < slots.Count; i++)
            {
                var item = i < groups.Length ? groups[i].First() : null;
                SetSlot(slots[i], item, item == null ? (System.Action)null : () =>
                    ((Humanoid)Player.m_localPlayer).UseItem(null, item, false));
                if (item != null) SetCount(slots[i], groups[i].Sum(x => x.m_stack));
            }
        }

        /// <summary>
        /// Resets the slot and shows the item, or an empty slot. Clear runs first, so icon, count
        /// and click state from the previous item never carry over.
        /// </summary>
        private static void SetSlot(Cell cell, ItemDrop.ItemData item, System.Action click)
        {
            var slot = cell.Slot;
            slot.Clear(); slot.OnClick = click;
            // A mead cell clears its badge when its item type changes, so an old countdown does
            // not stay up until the next one-second timer refresh.
            if (cell.Row == 1 && cell.Item?.m_shared != item?.m_shared) cell.Timer.Set("", false);
            cell.Item = item;
            if (cell.Key == null)
                slot.OnHover = Layout3Rules.CarriedFocus(item != null) ? Focusable : null;
            Kit.ItemTooltip(slot, item, 0);
            if (cell.Key != null) ItemTips.Bind(slot.GetComponent<UITooltip>(), item, false, 0);
            // The food name is remembered so the empty branch below can find the food's countdown
            // after the last one is eaten.
            if (cell.Row == 0 && item != null) cell.FoodName = item.m_shared.m_name;
            ItemSlots.Refresh(slot, item);
            if (item == null)
            {
                var player = Player.m_localPlayer;
                // An empty food cell whose remembered food still has a countdown entry shows that
                // food's icon dimmed.
                if (cell.Row == 0 && player != null)
                {
                    var food = FoodCountdown.Read(player);
                    int row = food.State.Find(cell.FoodName);
                    if (row >= 0)
                    {
                        slot.Icon = ItemIcons.Get(food.Item(row));
                        slot.Dimmed = true;
                    }
                }
                return;
            }
            slot.Icon = ItemIcons.Get(item);
            SetCount(cell, item.m_stack);
            slot.Worn = item.m_equipped;
        }

        /// <summary>
        /// Ammo cells use the slot's own count; food and mead write the "Count" text through
        /// StackLabel.
        /// </summary>
        private static void SetCount(Cell cell, int count)
        {
            if (cell.Row == 2) cell.Slot.Count = count;
            else cell.Amount.text = FoodCountdownRules.StackLabel(count);
        }

        /// <summary>
        /// Updates food and mead badges once a second of scaled game time. In keyed mode, food slot
        /// names are mapped to countdown rows through SlotMap; in carried mode, cell i reads entry
        /// i directly.
        /// </summary>
        private static void UpdateConsumableTimers(Player player)
        {
            if (Time.time < _nextConsumableTimers) return;
            _nextConsumableTimers = Time.time + 1f;
            var food = FoodCountdown.Read(player);
            var cells = _slotRows ? SlotCells : Food;
            // Sized by the configured food count; each food cell writes its item name at its own
            // index.
            var names = new string[Slots.Counts.Food];
            if (_slotRows)
                foreach (var cell in cells)
                    if (cell.Row == 0) names[cell.Index] = cell.Item?.m_shared.m_name;
            var saved = _slotRows ? food.State.SlotMap(names) : Enumerable.Range(0, names.Length).ToArray();
            foreach (var cell in cells)
                if (cell.Row == 0)
                {
                    // A negative row means no countdown entry for this cell: the name is cleared
                    // and the badge gets the label for a null entry.
                    int row = saved[cell.Index];
                    var entry = row < 0 ? null : food.State.Entries[row];
                    cell.FoodName = entry?.Name;
                    bool increment;
                    string label = FoodCountdown.Label(entry, out increment);
                    cell.Timer.Set(label, increment);
                }
            foreach (var cell in _slotRows ? SlotCells : Mead)
                if (cell.Row == 1)
                    cell.Timer.Set(MeadCountdown.Label(player, cell.Item), false);
        }

        /// <summary>
        /// Rebuilds only while the layout is active.
        /// </summary>
        internal static void Reapply()
        {
            if (Active) Rebuild();
        }

        /// <summary>
        /// Remembers the mode for the dropdown's next build. It shows a toast for the result, and
        /// when the inventory has more items than slots, the failure message instead.
        /// </summary>
        private static void Sort(InventorySortMode mode)
        {
            _sortMode = mode;
            var inventory = Player.m_localPlayer.GetInventory();
            if (!InventoryActions.Sort(inventory, true, mode, null)) Toast(Lang.T("inventory.not_sorted_more_items_than_slots", "Not sorted: more items than slots"));
            else Toast(Localize(Layout3Rules.SortLabel(mode)));
            StackMergeDiagnostics.Report("Sort", inventory, true);
        }

        /// <summary>
        /// Falls back to the game's top-left message when the panel is missing or hidden. Otherwise
        /// it reuses one toast, placed 36 units above the top edge of the bag window and drawn last
        /// so it sits over its siblings.
        /// </summary>
        internal static void Toast(string text)
        {
            if (_gui == null || _panel == null || !InventoryGui.IsVisible()) { if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text); return; }
            if (_toast != null) _toast.Show(text); else _toast = Kit.Toast(_gui.m_player, text, "check");
            Position(_toast.Rect, 16f, -36f, 250f, 32f);
            _toast.transform.SetAsLastSibling();
        }
        // -------- drag anywhere onto the trash area to destroy (no Del required) ---------
        private static bool TrashAnything
        {
            get
            {
                // Combines the "cheats.trash_anything" setting, which counts as false when missing
                // or not boolean, with admin rights.
                return InventoryActionRules.TrashAnything(
                    Settings.Find("cheats.trash_anything") is Setting<bool> setting && setting.Value,
                    Settings.CanAdmin);
            }
        }
        /// <summary>
        /// An equipped item counts as worn unless it is the current drag source, so items dragged
        /// out of a slot can still be trashed.
        /// </summary>
        private static bool Destroyable(ItemDrop.ItemData item)
        {
            return item != null && InventoryActionRules.Destroyable(
                item.m_equipped && !Slots.DragSource(item), item.m_shared.m_questItem, TrashAnything);
        }

        /// <summary>
        /// While the settings page has not bound it, this stays null, and Destroy then always asks
        /// for confirmation.
        /// </summary>
        private static Setting<bool> _confirmTrash;
        internal static void BindTrash(SettingsPage page)
        {
            _confirmTrash = page.Toggle("trash_confirm", "Confirm trash", true);
            Keys.Register(TrashKey, "Delete", TrashHovered);
            page.Key("trash_key", TrashKey, "Trash key");
            Ledger.Add("inventory trash setting", delegate { _confirmTrash = null; });
        }

        // What the key targets: the dragged item, or else whatever sits under the pointer.
        private static void TrashHovered()
        {
            var gui = InventoryGui.instance;
            var inv = Player.m_localPlayer?.GetInventory();
            if (gui == null || inv == null || !InventoryGui.IsVisible() || _destroyPrompt != null) return;
            if (gui.m_dragItem != null) { DestroyDragged(); return; }
            var grid = gui.m_playerGrid;
            if (grid == null || grid.m_inventory != inv) return;
            var pos = grid.GetElementPos(grid.GetHoveredElement());
            var item = pos.x < 0 || pos.y < 0 ? null : inv.GetItemAt(pos.x, pos.y);
            if (item != null) Destroy(gui, inv, item, item.m_stack);
        }

        /// <summary>
        /// Called by the trash button's click and drop. Drags from a container inventory are
        /// ignored.
        /// </summary>
        private static void DestroyDragged()
        {
            var gui = InventoryGui.instance;
            // Only our own inventory.
            var item = gui == null ? null : gui.m_dragItem;
            if (item == null || gui.m_dragInventory != Player.m_localPlayer?.GetInventory()) return;
            Destroy(gui, gui.m_dragInventory, item, gui.m_dragAmount);
        }

        /// <summary>
        /// Entry for every destroy. It refuses backpack-blocked and kept items, destroys at once
        /// when confirmation is turned off, and otherwise opens a single prompt whose Destroy
        /// button clears the prompt field and trashes the captured item and amount.
        /// </summary>
        private static void Destroy(InventoryGui gui, global::Inventory inv, ItemDrop.ItemData item, int amount)
        {
            if (_destroyPrompt != null) return;         // one at a time
            if (Backpack.Refuse(Player.m_localPlayer, item, true)) return;
            if (!Destroyable(item))
            {
                Toast(Lang.T("inventory.worn_and_quest_items_are_kept", "Worn and quest items are kept"));
                return;
            }
            if (_confirmTrash != null && !_confirmTrash.Value)
            {
                TrashItem(gui, inv, item, amount);
                return;
            }
            var question = Localization.instance.Localize(item.m_shared.m_name);
            _destroyPrompt = Kit.Confirm(Lang.T("inventory.destroy_item", "Destroy item"), question,
                Lang.T("inventory.destroy", "Destroy"), Lang.T("inventory.cancel", "Cancel"),
                () =>
                {
                    _destroyPrompt = null;
                    TrashItem(gui, inv, item, amount);
                });
        }

        /// <summary>
        /// Checks the item again because the inventory can change while the prompt is open: it must
        /// still be present, hold at least the amount, be destroyable and not be blocked.
        /// </summary>
        private static void TrashItem(InventoryGui gui, global::Inventory inv, ItemDrop.ItemData item, int amount)
        {
            if (!inv.ContainsItem(item) || item.m_stack < amount || !Destroyable(item) ||
                Backpack.Blocked(Player.m_localPlayer, item, true))
            {
                Toast(Lang.T("inventory.item_kept", "Item kept"));
                return;
            }
            // An equipped or dragged-from-slot item is unequipped first; if it stays equipped, it
            // is kept and nothing is removed.
            if (item.m_equipped || Slots.DragSource(item))
            {
                Player.m_localPlayer.RemoveEquipAction(item);
                Player.m_localPlayer.UnequipItem(item);
                if (item.m_equipped) { Toast(Lang.T("inventory.item_kept", "Item kept")); return; }
            }
            inv.RemoveItem(item, amount);
            // Ends the drag when the trashed item was the one being dragged, so the cursor does
            // not keep holding it.
            if (gui != null && gui.m_dragItem == item) gui.SetupDragItem(null, null, 0);
        }

        public static string Dump()
        {
            return Layout3Rules.Dump(Active, _panel != null, CharacterContent != null, DockedChestHeight > 0f);
        }
        /// <summary>
        /// Forces a placement pass before reporting, for debugging.
        /// </summary>
        public static string DebugPlace() { Place(); return Dump(); }

        // ---------------------------------------------------------- Patches
        private static class Patches
        {
            /// <summary>
            /// Postfix with the lowest priority, so it sees the final carry limit after other
            /// patches. It updates the meter only when the inventory or the limit changed, since
            /// weight changes arrive through m_onChanged.
            /// </summary>
            [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void CarryLimit(Player __instance, float __result)
            {
                if (_weight == null || __instance != Player.m_localPlayer) return;
                var inv = __instance.GetInventory();
                if (inv != _weightInventory || __result != _weightLimit)
                {
                    WatchWeight(inv);
                    SetWeight(inv.GetTotalWeight(), __result);
                }
            }

            /// <summary>
            /// A new InventoryGui gets a fresh build.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "Awake")]
            [HarmonyPostfix]
            private static void Awake() { Rebuild(); }

            /// <summary>
            /// On open, it rebuilds when the gui instance changed, the panel is gone or the slot
            /// mode switched; otherwise it forces a full placement and an immediate Tick. In either
            /// case, the weight is refreshed.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "Show")]
            [HarmonyPostfix]
            private static void Show()
            {
                if (!Active) return;
                if (_gui != InventoryGui.instance || _panel == null || _slotRows != Slots.Active)
                    Rebuild();
                else { _placed = false; _next = 0f; }
                WeightChanged();
            }

            /// <summary>
            /// On close, it pauses the model preview and drops the crafting placement and window
            /// floor that Place set.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "Hide")]
            [HarmonyPostfix]
            private static void Hide()
            {
                ModelPreview.Suspend();
                CraftingPlacement.Clear();
                ScreenWindows.SetFloor(float.NaN);
            }

            /// <summary>
            /// Runs Tick after the game's own update each frame.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "Update")]
            [HarmonyPostfix]
            private static void Update() { Tick(); }
        }

        /// <summary>
        /// Drop handler on the trash button, for drags released over it.
        /// </summary>
        private sealed class TrashDrop : MonoBehaviour, IDropHandler
        {
            public void OnDrop(PointerEventData e) { DestroyDragged(); }
        }

        /// <summary>
        /// Drop handler on the invisible stretched drop button, so a drop on empty window space
        /// acts like the game's drop-outside.
        /// </summary>
        private sealed class OutsideDrop : MonoBehaviour, IDropHandler
        {
            public void OnDrop(PointerEventData e) { if (_gui != null) _gui.OnDropOutside(); }
        }
    }
}

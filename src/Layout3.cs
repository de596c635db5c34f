/*
 * Replaces the inventory screen's stock window with a fixed bag panel, plus an equipment panel
 * parented to it, and restores the stock pieces when it is removed. Init patches the game and
 * calls Rebuild, which tears down any earlier build, snapshots every stock rect it will move,
 * builds the panels, and hides the stock background and info panel. While the screen is visible, a
 * Placer component calls Place every frame; Place returns at once unless something its layout
 * depends on has changed. The Update postfix calls Tick, which refreshes counts and slot contents
 * every 0.2 seconds and countdowns every second. Trash requests from the key, the button or a drop
 * all pass through Destroy or TrashTaken, then ConfirmTrash, then TrashItem, which re-checks the
 * item before removing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

namespace CyriBex.Inventory
{
    /// <summary>Inventory layout: a bag page with its action bar and an equipment page side by side, placed inside one shared screen.</summary>
    public static class Layout3
    {
        /// <summary>
        /// Set by Init and cleared by the Init undo delegate; Rebuild builds nothing while it is
        /// false.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// The InventoryGui the current build was made on; the Show patch rebuilds when
        /// InventoryGui.instance is a different object.
        /// </summary>
        private static InventoryGui _gui;
        /// <summary>
        /// Transform of the canvas above the inventory screen; Place reads its size and scale and
        /// does nothing while it is null.
        /// </summary>
        private static RectTransform _canvas;
        /// <summary>
        /// True once Place has written a full layout; InvalidatePlacement clears it so the next
        /// Place lays everything out again even if no input changed.
        /// </summary>
        private static bool _placed;
        /// <summary>
        /// Every input the last full Place used. The last three fields hold the window positions
        /// Place itself left behind, so a difference there means something else moved the windows.
        /// </summary>
        private static (Vector2 Canvas, Vector3 Scale, float Distance, int Rows, float CellWidth, Container Chest, Vector2 ChestSlots, float ChestSpacing, float CraftingWidth, bool Yielding, bool Gamepad, Vector2 PlayerPosition, Vector2 PlayerSize, Vector2 ChestPosition) _placement;
        /// <summary>
        /// Unscaled time of the last full placement, passed to PutBackOnly.
        /// </summary>
        private static float _placedAt;
        private static KitPanel _panel;
        private static KitPanel _equipment;
        private static KitSection _bag;
        private static RectTransform _actions;
        private static RectTransform _slotBlock;
        /// <summary>
        /// BuildActions creates one row; Place and SetLockMode loop over or index into this array.
        /// </summary>
        private static RectTransform[] _actionRows;
        private static KitMeter _weight;
        /// <summary>
        /// NaN means no limit has been recorded; NaN never equals a float, so the CarryLimit patch
        /// always pushes a value after Teardown.
        /// </summary>
        private static float _weightLimit = float.NaN;
        /// <summary>
        /// The inventory whose m_onChanged currently has WeightChanged attached; WatchWeight keeps
        /// at most one such subscription.
        /// </summary>
        private static global::Inventory _weightInventory;
        private static KitButton _slotLock;
        private static RectTransform _lockStrip;
        private static KitSection _bar;
        private static KitButton _store;
        private static KitButton _restock;
        private static KitDropdown _sort;
        private static KitToast _toast;
        /// <summary>
        /// Unscaled time before which Tick skips its throttled refresh; the Show patch sets it to 0
        /// to force an immediate refresh.
        /// </summary>
        private static float _next;
        /// <summary>
        /// CanvasGroup used to make the stock drop button invisible. _dropAlpha keeps its original
        /// alpha, and _ownDropFade records whether the group was added here, so Teardown destroys
        /// only a group it created.
        /// </summary>
        private static CanvasGroup _dropFade;
        private static float _dropAlpha;
        private static bool _ownDropFade;
        private static OutsideDrop _outsideDrop;
        /// <summary>
        /// Original sibling index of the drop button, put back by Teardown.
        /// </summary>
        private static int _dropIndex;
        /// <summary>
        /// Key id registered in BindTrash and shown on the settings page.
        /// </summary>
        internal const string TrashKey = "inventory.trash";
        /// <summary>
        /// Change filters: a UI update is pushed only when Changed reports a new value. Forget is
        /// called whenever the widgets are rebuilt, so the first value after a rebuild is pushed
        /// again.
        /// </summary>
        private static readonly Seen<(float, float)> WeightSeen = new Seen<(float, float)>();
        private static readonly Seen<string> BarSeen = new Seen<string>();
        private static readonly Seen<string> BagSeen = new Seen<string>();
        private static readonly Seen<(int, int, int, int)> BagNumbers = new Seen<(int, int, int, int)>();
        private static readonly Seen<int> BarColumns = new Seen<int>();
        private static readonly Seen<(bool, int)> HeldSeen = new Seen<(bool, int)>();
        /// <summary>
        /// Snapshot of a RectTransform's layout values, taken before the layout moves it. Teardown
        /// calls Restore to put them back.
        /// </summary>
        internal struct RectState
        {
            internal RectTransform Rect;
            internal Vector2 Min;
            internal Vector2 Max;
            internal Vector2 Pivot;
            internal Vector2 Pos;
            internal Vector2 Size;
            internal Vector3 Scale;

            internal RectState(RectTransform rt)
            {
                Rect = rt;
                Min = rt.anchorMin;
                Max = rt.anchorMax;
                Pivot = rt.pivot;
                Pos = rt.anchoredPosition;
                Size = rt.sizeDelta;
                Scale = rt.localScale;
            }

            internal void Restore()
            {
                // A destroyed Unity object compares equal to null, so a rect destroyed since the
                // snapshot is skipped.
                if (Rect == null) return;
                Rect.anchorMin = Min; Rect.anchorMax = Max; Rect.pivot = Pivot;
                Rect.anchoredPosition = Pos; Rect.sizeDelta = Size; Rect.localScale = Scale;
            }
        }
        /// <summary>
        /// Each stock rect saved during a build. Teardown restores them and clears the list, so
        /// each build starts empty.
        /// </summary>
        private static readonly List<RectState> Rects = new List<RectState>();
        /// <summary>
        /// Original activeSelf of each object passed to Hide. Only the first value is kept, so
        /// hiding an object twice still restores its real state.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> Hidden = new Dictionary<GameObject, bool>();

        /// <summary>
        /// One quick-slot widget together with the item it currently shows. Key is set only for
        /// cells built by BuildSlots. Row 0 holds food, 1 mead and 2 ammo. Index is the cell's
        /// position within its row.
        /// </summary>
        private sealed class Cell
        {
            public KitSlot Slot;
            public TMP_Text Amount;
            public KitCountdownBadge Timer;
            public KitCountdownBadge KeyBadge;
            public string FoodName;
            public ItemDrop.ItemData Item;
            public string Key;
            public int Row;
            public int Index;
            public Action Click;
        }

        /// <summary>
        /// The carried-item cells, used when slot rows are off; SlotCells is used when they are on.
        /// Teardown clears all four lists.
        /// </summary>
        private static readonly List<Cell> Food = new List<Cell>();
        private static readonly List<Cell> Mead = new List<Cell>();
        private static readonly List<Cell> Ammo = new List<Cell>();
        private static readonly List<Cell> SlotCells = new List<Cell>();
        /// <summary>
        /// An empty but non-null hover handler; SetSlot switches carried cells between this handler
        /// and null according to CarriedFocus.
        /// </summary>
        private static readonly Action<bool> Focusable = delegate { };
        /// <summary>
        /// Cached lookup of each panel's title-mark child, including null results, so Place does
        /// not search the header every time.
        /// </summary>
        private static readonly Dictionary<KitPanel, Transform> TitleMarks = new Dictionary<KitPanel, Transform>();
        /// <summary>
        /// Forces the next Place call to run a full layout.
        /// </summary>
        internal static void InvalidatePlacement() { _placed = false; }


        /// <summary>Slot-lock mode covers the action row underneath, so it must blank out and stop taking clicks while active.</summary>
        internal static bool LockMode { get; private set; }

        /// <summary>
        /// Reads zero after Teardown resets Fit to default; Dump treats a value above zero as a
        /// docked chest.
        /// </summary>
        internal static float DockedChestHeight => Fit.Chest.Height;

        /// <summary>
        /// Arrangement from the last full Place; Reseat reuses it to move the windows back without
        /// recomputing.
        /// </summary>
        internal static ColumnFitRules.Windows Fit;
        /// <summary>
        /// Whether the current build used Slots.Active. The Show patch rebuilds when Slots.Active
        /// no longer matches.
        /// </summary>
        private static bool _slotRows;

        public static bool Active => _initialized;
        /// <summary>The content area of the equipment page.</summary>
        public static RectTransform CharacterContent { get; private set; }
        internal static RectTransform CharacterHeader => _equipment == null ? null : _equipment.HeadSlot;
        /// <summary>
        /// Forget makes sure the first value is drawn even if it equals what the previous meter
        /// showed. The meter is then subscribed to the inventory and drawn at once, not on the next
        /// change.
        /// </summary>
        internal static void BuildWeight(Transform parent)
        {
            _weight = Kit.Meter(parent, "weight");
            _weight.TrackWidth = 64f;
            _weight.MaxWidth = 130f;
            Position(_weight.transform as RectTransform, 124f, 316.5f, 130f, 20f);
            WeightSeen.Forget();
            WatchWeight(Player.m_localPlayer?.GetInventory());
            WeightChanged();
        }

        private static void WatchWeight(global::Inventory inventory)
        {
            // ReferenceEquals stops the same inventory from gaining a second subscription; the old
            // one is removed before the new one is added.
            if (ReferenceEquals(_weightInventory, inventory)) return;
            if (_weightInventory != null) _weightInventory.m_onChanged -= WeightChanged;
            _weightInventory = inventory;
            if (_weightInventory != null) _weightInventory.m_onChanged += WeightChanged;
        }

        private static void WeightChanged()
        {
            Player player = Player.m_localPlayer;
            if (_weight == null || player == null) return;
            // Re-points the subscription at the local player's current inventory before reading
            // it, in case that object has changed.
            WatchWeight(player.GetInventory());
            SetWeight(player.GetInventory().GetTotalWeight(), player.GetMaxCarryWeight());
        }

        private static void SetWeight(float carried, float limit)
        {
            // The limit is stored before the change check, so the CarryLimit patch compares
            // against the latest limit even when the meter is not redrawn.
            _weightLimit = limit;
            if (_weight == null || !WeightSeen.Changed((carried, limit))) return;
            // Fill is carried / max(1, limit): 150 carried against a 300 limit gives 0.5, and a
            // limit of 0 divides by 1 instead.
            _weight.Set(carried / Mathf.Max(1f, limit), Layout3Rules.WeightLabel(carried, limit));
        }

        /// <summary>Patches the inventory screen and builds the layout.</summary>
        public static void Init()
        {
            // Must be set before Rebuild, which builds nothing while Active is false.
            _initialized = true;
            Harmony harmony = new Harmony("miteren.cyribex.inventory.layout3");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "inventory layout3");
            ItemSlotSizing.UseKitGrids(true);
            // The delegate undoes Init in order: it switches the grids back, marks the layout
            // inactive, tears it down, then re-applies the stock equipment panel.
            Ledger.Add("inventory layout3", delegate
            {
                ItemSlotSizing.UseKitGrids(false);
                _initialized = false;
                Teardown();
                EquipmentPanel.Apply();
            });
            ModelPreview.Register();
            // Builds now if the inventory screen already exists; otherwise the Awake patch builds
            // it later.
            Rebuild();
        }

        private static void Save(RectTransform rt) { if (rt != null) Rects.Add(new RectState(rt)); }

        /// <summary>
        /// Stores the original active state only on the first Hide, then deactivates the object.
        /// </summary>
        private static void Hide(GameObject go)
        {
            if (go == null) return;
            if (!Hidden.ContainsKey(go)) Hidden.Add(go, go.activeSelf);
            go.SetActive(false);
        }

        /// <summary>
        /// Anchors and pivot go to the top-left corner, and y counts downward, so it is stored
        /// negated. Position(rt, 124, 316.5, 130, 20) places the top-left corner 124 right of and
        /// 316.5 below the parent's top-left.
        /// </summary>
        internal static void Position(RectTransform rt, float x, float y, float width, float height)
        {
            Vector2 topLeft = new Vector2(0f, 1f);
            // Only write what changed, so unchanged values cost no relayout.
            Vector2 position = new Vector2(x, -y);
            Vector2 size = new Vector2(width, height);
            if (rt.anchorMin != topLeft) rt.anchorMin = topLeft;
            if (rt.anchorMax != topLeft) rt.anchorMax = topLeft;
            if (rt.pivot != topLeft) rt.pivot = topLeft;
            if (rt.anchoredPosition != position) rt.anchoredPosition = position;
            if (rt.sizeDelta != size) rt.sizeDelta = size;
        }

        /// <summary>
        /// ignoreLayout stops the parent's layout groups from moving the new rect, so its manual
        /// position holds.
        /// </summary>
        internal static RectTransform Space(Transform parent, string name, float x, float y, float width, float height)
        {
            RectTransform rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            Position(rt, x, y, width, height);
            rt.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            return rt;
        }

        /// <summary>
        /// Turns off the panel's auto-sizing, so sizes set by Place stick. The header is pinned to
        /// the top 52 units and the content fills the rest; Place subtracts the same 52 when it
        /// converts window coordinates into content coordinates.
        /// </summary>
        internal static void FixedPanel(KitPanel panel)
        {
            panel.UseCompactHeader();
            panel.GetComponent<ContentSizeFitter>().enabled = false;
            panel.GetComponent<VerticalLayoutGroup>().enabled = false;
            panel.Content.GetComponent<VerticalLayoutGroup>().enabled = false;
            RectTransform head = panel.Head;
            head.anchorMin = Vector2.up; head.anchorMax = Vector2.one;
            head.offsetMin = new Vector2(0f, -52f); head.offsetMax = Vector2.zero;
            panel.Content.anchorMin = Vector2.zero; panel.Content.anchorMax = Vector2.one;
            panel.Content.offsetMin = Vector2.zero; panel.Content.offsetMax = new Vector2(0f, -52f);
        }

        /// <summary>
        /// Always tears down first. If the layout is inactive or the screen has no player grid, it
        /// only re-applies the stock equipment panel and grid size.
        /// </summary>
        private static void Rebuild()
        {
            Teardown();
            GridSize.RestorePresentation();
            InventoryGui g = InventoryGui.instance;
            if (!Active || g == null || g.m_playerGrid == null)
            {
                EquipmentPanel.Apply();
                if (g != null && Player.m_localPlayer != null) GridSize.Apply(Player.m_localPlayer, false);
                return;
            }
            _gui = g;
            _canvas = g.GetComponentInParent<Canvas>()?.transform as RectTransform;
            // Snapshots of the window, the grid and the grid root, taken before anything moves
            // them; Teardown restores all three.
            Save(g.m_player);
            Save(g.m_playerGrid.transform as RectTransform);
            Save(g.m_playerGrid.m_gridRoot);

            // The bag panel is a child of the stock player window, 528 wide; moving it to first
            // sibling draws it behind the stock children.
            _panel = Kit.Panel(g.m_player, Lang.T("inventory.inventory", "Inventory"), 528f);
            FixedPanel(_panel);
            _panel.name = "CyriBex.InventorySurface";
            ScreenWindows.Add(_panel.transform as RectTransform);
            _panel.transform.SetAsFirstSibling();
            MapHide.CoverInventoryWindow("inventory.layout3", _panel.gameObject, HudRegion.Inventory);
            BuildActions(_panel.HeadEnd);
            _bar = Kit.Section(_panel.Content, Lang.T("inventory.action_bar", "Action bar"));
            _bag = Kit.Section(_panel.Content, Lang.T("inventory.inventory", "Inventory"));

            // The equipment panel is a child of the bag panel, so Place positions it relative to
            // the bag by subtracting Bag.X and Bag.Y.
            _equipment = Kit.Panel(_panel.transform, null, 270f);
            _equipment.name = "CyriBex.EquipmentWindow";
            FixedPanel(_equipment);
            _equipment.HeadEnd.gameObject.SetActive(false);
            ScreenWindows.Add(_equipment.transform as RectTransform);
            // The character area gets a starting height of 339; Place later sets it to the
            // arranged page height.
            CharacterContent = Space(_equipment.Content, "Character", 8f, 0f, 254f, 339f);
            _slotBlock = Space(_equipment.Content, "Slots", 8f, 349f, 254f, 180f);
            _slotRows = Slots.Active;
            // Rows with an action button are skipped. Row 2 gets a centered ammo label where a
            // button would go; the other rows get a section header.
            for (int row = 0; row < Layout3Rules.SlotRowNames.Length; row++)
            {
                // Rows with their own action button get no label.
                if (ConsumeRules.RowHasAction(row, _slotRows)) continue;
                string rowName = Layout3Rules.SlotRowNames[row];
                if (row == 2)
                {
                    TextMeshProUGUI ammoLabel = Kit.Label(_slotBlock.transform, "CyriBex.AmmoLabel", Kit.Word("mw_hud_ammo", "Ammo"));
                    Theme.StyleText(ammoLabel, TextRole.Glance);
                    ammoLabel.color = Theme.TextDim;
                    ammoLabel.alignment = TextAlignmentOptions.Center;
                    Position(ammoLabel.rectTransform, 0f, Layout3Rules.SlotRowActionTop(row), 68f, 28f);
                }
                else
                {
                    Position(Kit.Section(_slotBlock, rowName).Rect, 0f, Layout3Rules.SlotRowLabelTop(row), 68f, 18f);
                }
            }
            // With slot rows on, rows 0 and 1 get Eat all and Drink buttons. Without them, each
            // row shows carried items in Slots.Counts cells.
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

            // Hide the stock background and info panel.
            Hide(g.m_player.Find("Bkg")?.gameObject);
            Hide(g.m_infoPanel != null ? g.m_infoPanel.gameObject : null);

            KitInventoryGroup.Attach(g, 2, _panel, true);

            // The stock drop button is moved behind everything and stretched over the whole
            // window. Alpha 0 hides it, but a CanvasGroup's alpha does not stop raycasts, so drops
            // still reach OutsideDrop.
            if (g.m_dropButton != null)
            {
                RectTransform dropRt = g.m_dropButton.transform as RectTransform;
                Save(dropRt);
                // The index is read before SetAsFirstSibling changes it, so Teardown can put the
                // button back.
                _dropIndex = g.m_dropButton.transform.GetSiblingIndex();
                g.m_dropButton.transform.SetAsFirstSibling();
                // The drop area covers the whole window, invisibly.
                dropRt.anchorMin = Vector2.zero; dropRt.anchorMax = Vector2.one; dropRt.offsetMin = dropRt.offsetMax = Vector2.zero;
                _dropFade = g.m_dropButton.GetComponent<CanvasGroup>();
                _ownDropFade = _dropFade == null;
                if (_ownDropFade) _dropFade = g.m_dropButton.gameObject.AddComponent<CanvasGroup>();
                _dropAlpha = _dropFade.alpha;
                _dropFade.alpha = 0f;
                _outsideDrop = g.m_dropButton.gameObject.AddComponent<OutsideDrop>();
            }
            Hide(g.m_stackAllButton != null ? g.m_stackAllButton.gameObject : null);

            // The Placer's LateUpdate drives Place each frame from here on.
            _panel.gameObject.AddComponent<Placer>();
            EquipmentPanel.Apply();
            if (Player.m_localPlayer != null) GridSize.Apply(Player.m_localPlayer, false);
            // Places and refreshes at once, so the first frame shows the finished layout.
            Place();
            Tick();
        }

        private static void BuildActions(RectTransform parent)
        {
            _actions = parent;
            _actionRows = new RectTransform[1];
            for (int actionRow = 0; actionRow < _actionRows.Length; actionRow++)
            {
                // Each action row is a fixed-position strip, 496 wide and 28 tall, whose buttons
                // are packed left to right by a horizontal layout group.
                _actionRows[actionRow] = Space(_panel.Content, "Actions", 16f, ColumnFitRules.BagActionRowTop(actionRow), 496f, 28f);
                HorizontalLayoutGroup row = _actionRows[actionRow].gameObject.AddComponent<HorizontalLayoutGroup>();
                row.spacing = 6f;
                row.childForceExpandWidth = row.childForceExpandHeight = false;
            }
            _store = Header(_actionRows[0], Lang.T("inventory.to_chests", "To chests"), NearbyStore.Store);
            _restock = Header(_actionRows[0], "Restock", NearbyStore.Restock);
            // Options follow Layout3Rules.SortModes in order, so a chosen index i maps straight
            // back to SortModes[i]. SortIndex preselects the remembered mode.
            _sort = Kit.Dropdown(_actionRows[0], Layout3Rules.SortModes.Select(m => Localize(Layout3Rules.SortName(m))).ToArray(), SortIndex(),
                i => { if (Player.m_localPlayer != null) Sort(Layout3Rules.SortModes[i]); }, true);
            _sort.Caption = Localize(Lang.T("inventory.sort", "Sort"));
            _sort.MenuMinWidth = 160f;
            _sort.name = "CyriBex.Sort";
            LayoutElement sortLayout = _sort.gameObject.AddComponent<LayoutElement>();
            sortLayout.layoutPriority = 2;
            sortLayout.minWidth = sortLayout.preferredWidth = 74f;
            sortLayout.minHeight = sortLayout.preferredHeight = 28f;
            // All change filters are reset, because the labels they guard were just rebuilt and
            // must be drawn again.
            WeightSeen.Forget();
            BarSeen.Forget();
            BagSeen.Forget();
            BagNumbers.Forget();
            BarColumns.Forget();
            HeldSeen.Forget();
            // The lock and trash icons sit in the panel header, not in the action row, so lock
            // mode hiding the row does not hide them.
            _slotLock = HeaderIcon(_actions, "LockSlots", "lock", Lang.T("inventory.lock_slots", "Lock slots"), ToggleLockMode);
            KitButton trash = HeaderIcon(_actions, "Trash", "trash", Lang.T("inventory.destroy_item", "Destroy item"), DestroyDragged);
            // Dropping an item on the trash icon does the same as clicking it while dragging.
            trash.gameObject.AddComponent<TrashDrop>().Drop = DestroyDragged;
            // The instruction strip stays hidden until lock mode turns it on.
            _lockStrip = Kit.AccentStrip(_panel.Content, "lock", Lang.T("inventory.lock_slots_instruction", "Click a slot to lock or unlock it"));
            _lockStrip.gameObject.SetActive(false);
        }

        // Square icon button for a panel header.
        internal static KitButton HeaderIcon(Transform parent, string name, string glyph, string hover, Action click)
        {
            // Builds a compact square icon-only button whose glyph follows the text color.
            KitButton button = Kit.Button(parent, "", click);
            button.Compact = true;
            button.Square = true;
            button.Glyph = glyph;
            button.GlyphSize = 18f;
            button.GlyphUsesTextColor = true;
            button.HoverName = hover;
            button.name = "CyriBex." + name;
            // Sets each sliced image's multiplier to the canvas reference density over the
            // sprite's density, so borders keep a steady thickness: 100 over 200 gives 0.5.
            foreach (Image image in button.GetComponentsInChildren<Image>(true))
            {
                if (image.type == Image.Type.Sliced && image.sprite != null && image.canvas != null)
                    image.pixelsPerUnitMultiplier = image.canvas.referencePixelsPerUnit / image.sprite.pixelsPerUnit;
            }
            return button;
        }

        private static void ToggleLockMode() { SetLockMode(!LockMode); }

        private static void SetLockMode(bool active)
        {
            // Tick calls SetLockMode(false) every frame while the screen is hidden, so repeated
            // calls return here at no cost.
            if (LockMode == active) return;
            LockMode = active;
            if (_slotLock != null) { _slotLock.GlyphUsesTextColor = !active; _slotLock.On = active; }
            // Moving the strip to last sibling draws it above the action row it covers.
            if (_lockStrip != null) { _lockStrip.gameObject.SetActive(active); _lockStrip.SetAsLastSibling(); }
            // Blank rather than deactivate the row.
            if (_actionRows != null && _actionRows.Length > 0 && _actionRows[0] != null)
            {
                // The row's CanvasGroup is created on first use and reused afterwards.
                CanvasGroup group = _actionRows[0].GetComponent<CanvasGroup>();
                if (group == null) group = _actionRows[0].gameObject.AddComponent<CanvasGroup>();
                // Alpha 0 together with blocksRaycasts false blanks the row and stops it taking
                // clicks while keeping it active.
                group.alpha = active ? 0f : 1f;
                group.blocksRaycasts = !active;
            }
            UpdateActions();
            // Place positions the lock strip only while lock mode is on, so a full layout is
            // forced here.
            InvalidatePlacement();
        }

        private static void UpdateActions()
        {
            // Store and Restock depend on nearby chests as well as lock mode; Tick calls this on
            // every throttled refresh to keep them current.
            if (_store != null) _store.Interactable = !LockMode && NearbyStore.Available;
            if (_restock != null) _restock.Interactable = !LockMode && NearbyStore.RestockAvailable;
            // Interactable is written only when it has to flip, that is, when it equals LockMode.
            if (_sort != null && _sort.Interactable == LockMode) _sort.Interactable = !LockMode;
        }

        private static void SlotAction(int row, string name, string label, Action action)
        {
            // Clicks do nothing while no local player exists.
            KitButton button = Kit.Button(_slotBlock, label, () => { if (Player.m_localPlayer != null) action(); });
            button.Compact = true;
            button.name = "CyriBex." + name;
            Position(button.transform as RectTransform, 0f, Layout3Rules.SlotRowActionTop(row), 68f, 28f);
        }

        private static KitButton Header(RectTransform row, string label, Action action)
        {
            KitButton button = Kit.Button(row, label, () => { if (Player.m_localPlayer != null) action(); });
            button.Compact = true;
            button.name = "CyriBex." + label;
            return button;
        }

        /// <summary>
        /// Falls back to the raw text when localization is not loaded yet.
        /// </summary>
        private static string Localize(string text) => Localization.instance == null ? text : Localization.instance.Localize(text);

        private static void PlaceSlot(Cell cell)
        {
            // Left offset and scale both depend on how many cells the row has, so one row with
            // many slots is packed tighter and drawn smaller.
            int count = Slots.Counts.Count((HudGroup)cell.Row);
            Position(cell.Slot.transform as RectTransform, Layout3Rules.CountLeft(cell.Index, count), Layout3Rules.SlotRowTop(cell.Row), 56f, 56f);
            cell.Slot.transform.localScale = Vector3.one * Layout3Rules.CountScale(count);
        }

        private static void BuildCarried(List<Cell> slots, int row)
        {
            for (int i = 0; i < Slots.Counts.Count((HudGroup)row); i++)
            {
                Cell cell = NewCell(_slotBlock, SlotSize.Action);
                cell.Row = row;
                cell.Index = i;
                PlaceSlot(cell);
                slots.Add(cell);
            }
        }

        private static Cell NewCell(Transform parent, SlotSize size)
        {
            Cell cell = new Cell { Slot = Kit.InventorySlot(parent, size) };
            cell.Amount = cell.Slot.transform.Find("Count").GetComponent<TMP_Text>();
            cell.Timer = Kit.CountdownBadge(cell.Slot.transform);
            return cell;
        }

        private static void BuildSlots()
        {
            // Counts cells per kind, so each cell gets its position within its own row. With
            // definitions Food, Food, Mead, the food cells get indexes 0 and 1 and the mead cell
            // gets 0.
            Dictionary<SlotKind, int> index = new Dictionary<SlotKind, int>();
            foreach (SlotRules.Def def in SlotRules.All)
            {
                // Only the food, mead and ammo definitions have cells here, and only those
                // Slots.Available reports.
                if (def.Kind != SlotKind.Food && def.Kind != SlotKind.Mead && def.Kind != SlotKind.Ammo) continue;
                if (!Slots.Available(def)) continue;
                // TryGetValue leaves position at 0 for the first cell of a kind.
                index.TryGetValue(def.Kind, out int position);
                index[def.Kind] = position + 1;
                Cell cell = NewCell(_slotBlock, SlotSize.Action);
                cell.Key = def.Key;
                cell.Index = position;
                cell.Row = Layout3Rules.SlotRow(def.Kind);
                cell.Slot.name = "Slot " + def.Key;
                cell.Slot.SetEmpty(def.Glyph, Layout3Rules.SlotText(def.Label));
                cell.Slot.OnHover = Focusable;
                RectTransform icon = cell.Slot.transform.Find("Icon") as RectTransform;
                if (icon != null) icon.sizeDelta = new Vector2(40f, 40f);
                // The bound click is kept on the cell because Tick's SetSlot clears the slot and
                // must put it back.
                cell.Click = SlotInput.Bind(cell.Slot, def.Key);
                cell.KeyBadge = Kit.SlotKeyBadge(cell.Slot.transform);
                PlaceSlot(cell);
                SlotCells.Add(cell);
            }
            RefreshSlotKeys();
        }

        /// <summary>
        /// Updates each slot's key badge with the current binding text for its row and index;
        /// BuildSlots calls it after creating the cells.
        /// </summary>
        internal static void RefreshSlotKeys()
        {
            foreach (Cell cell in SlotCells)
            {
                if (cell.KeyBadge != null) cell.KeyBadge.Set(VitalsMath.SlotShortcut((HudGroup)cell.Row, cell.Index, Keys.BindingText), false);
            }
        }

        private static void ForgetTitleMarks()
        {
            TitleMarks.Clear();
            InvalidatePlacement();
        }

        internal static void TitleMarkFirst(KitPanel panel)
        {
            if (panel == null) return;
            // Subscribes once to panel-look changes, which clear the cache, and registers the
            // removal of that subscription.
            if (!_marksWatched)
            {
                _marksWatched = true;
                PanelLook.Changed += ForgetTitleMarks;
                Ledger.Add("inventory title marks", delegate { PanelLook.Changed -= ForgetTitleMarks; _marksWatched = false; TitleMarks.Clear(); });
            }
            // Null lookups are cached too, so a panel without a mark is not searched again.
            if (!TitleMarks.TryGetValue(panel, out Transform mark))
            {
                // Keep the map small.
                if (TitleMarks.Count > 8) TitleMarks.Clear();
                mark = panel.Head.Find("CyriBex.TitleMark");
                TitleMarks[panel] = mark;
            }
            // The mark is moved only when it is not already first, so repeat calls change nothing.
            if (mark != null && mark.GetSiblingIndex() != 0) mark.SetAsFirstSibling();
        }

        internal static void Place()
        {
            if (_gui == null || _panel == null || _canvas == null) return;
            Player player = Player.m_localPlayer;
            // Without a player, the layout uses 4 rows and a width of 8.
            int drawRows = player != null ? Slots.DrawRows(player.GetInventory()) : 4;
            int width = player != null ? player.GetInventory().GetWidth() : 8;
            InventoryGrid grid = _gui.m_playerGrid;
            Container chest = _gui.m_currentContainer;
            global::Inventory chestInventory = chest != null ? chest.GetInventory() : null;
            (Vector2 Canvas, Vector3 Scale, float Distance, int Rows, float CellWidth, Container Chest, Vector2 ChestSlots, float ChestSpacing, float CraftingWidth, bool Yielding, bool Gamepad, Vector2 PlayerPosition, Vector2 PlayerSize, Vector2 ChestPosition) next = (
                _canvas.rect.size, _canvas.lossyScale, GridSize.FoodTop(out bool _), drawRows,
                grid.m_elementSpace * width, chest, chestInventory != null ? new Vector2(chestInventory.GetWidth(), chestInventory.GetHeight()) : Vector2.zero,
                _gui.ContainerGrid.m_elementSpace, CraftingPlacement.Width(_gui, _canvas), true, ZInput.IsGamepadActive(), _gui.m_player.anchoredPosition, _gui.m_player.sizeDelta, _gui.m_container.anchoredPosition);
            // The tuple built above collects every input of the layout. When it matches the last
            // full placement, nothing needs to move.
            if (_placed && _placement == next) return;
            // kept is the new tuple with the positions Place last wrote. If kept equals the prior
            // tuple, only the window positions differ, that is, something else moved them.
            var kept = next;
            kept.PlayerPosition = _placement.PlayerPosition;
            kept.PlayerSize = _placement.PlayerSize;
            kept.ChestPosition = _placement.ChestPosition;
            bool movedItemReturn = _placed;
            (Vector2 Canvas, Vector3 Scale, float Distance, int Rows, float CellWidth, Container Chest, Vector2 ChestSlots, float ChestSpacing, float CraftingWidth, bool Yielding, bool Gamepad, Vector2 PlayerPosition, Vector2 PlayerSize, Vector2 ChestPosition) prior = _placement;
            // In that case the windows are put back where Fit had them, without a full relayout.
            if (Layout3Rules.PutBackOnly(movedItemReturn, prior == kept, Time.unscaledTime, _placedAt)) { Reseat(); return; }
            TitleMarkFirst(_panel);
            // Lossy y scale, floored at 0.001 so the division below cannot be by zero.
            float scale = Mathf.Max(0.001f, next.Scale.y);
            int slotRows = 0, slotColumns = 0;
            ContainerKind scaleChestKind = ContainerKind.Chest;
            // Chest rows and columns feed the arrangement only while a chest is open; otherwise
            // both stay 0.
            if (chestInventory != null)
            {
                slotColumns = ChestPanelRules.ViewColumns(ZInput.IsGamepadActive(), chestInventory.GetWidth());
                slotRows = ChestPanelRules.Rows(chestInventory.GetWidth() * chestInventory.GetHeight(), slotColumns);
                scaleChestKind = ChestPanel.Kind(chest);
            }
            bool scaleChestControlRows = chestInventory != null && ChestPanel.CollectVisible(chest, scaleChestKind);
            // Distance is divided by the canvas scale before it goes into the room. Fit keeps the
            // result for Reseat and DockedChestHeight.
            ColumnFitRules.Windows placedFit = Fit = ColumnFitRules.Arrange(new ColumnFitRules.Room(next.Canvas.x, next.Canvas.y, next.Distance / scale, scale, drawRows, slotRows, slotColumns, ChestPanelRules.ControlsHeight(scaleChestKind, true, scaleChestControlRows), ChestPanelRules.ControlsHeight(scaleChestKind, false, scaleChestControlRows), next.Yielding, width, next.CraftingWidth));
            float placedScale = placedFit.Scale;
            float zoom = placedFit.Zoom;
            // Position is multiplied by zoom but size is not, because localScale zoom already
            // scales the drawn size: zoom 0.8 draws a 528-wide bag 422.4 wide.
            Position(_gui.m_player, placedFit.Bag.X * zoom, placedFit.Bag.Y * zoom, placedFit.Bag.Width, placedFit.Bag.Height);
            if (_gui.m_player.localScale != Vector3.one * zoom) _gui.m_player.localScale = Vector3.one * zoom;
            Position(_panel.transform as RectTransform, 0f, 0f, placedFit.Bag.Width, placedFit.Bag.Height);
            float viewport = placedFit.BagViewport;
            float gridWidth = placedFit.Bag.Width - 2f * placedFit.BagPad;
            // The grid starts 120 down, below the header, action row and bar label, and is padded
            // on both sides.
            Position(grid.transform as RectTransform, placedFit.BagPad, 120f, gridWidth, viewport);
            if (LockMode) Position(_lockStrip, placedFit.BagPad, ColumnFitRules.BagActionRowTop(0), gridWidth, 28f);
            float gridScale = placedScale;
            // Content height is rows times cell spacing plus 20, scaled: 4 rows at spacing 70 and
            // scale 1 give 300.
            BagViewport.Place(grid, viewport, gridScale * (drawRows * grid.m_elementSpace + 20f), width * grid.m_elementSpace * gridScale, gridScale);
            Position(_bar.Rect, placedFit.BagPad, 44f, 496f * placedScale, 18f);
            for (int bagRow = 0; _actionRows != null && bagRow < _actionRows.Length; bagRow++)
                Position(_actionRows[bagRow], placedFit.BagPad, ColumnFitRules.BagActionRowTop(bagRow), placedFit.Bag.Width - 2f * placedFit.BagPad, 28f);
            // The bag section is moved under the grid root and placed 63 down, so the bag label
            // sits inside the grid.
            _bag.Rect.SetParent(grid.m_gridRoot, false);
            Position(_bag.Rect, 0f, 63f, 496f, 18f);
            if (!_equipment.gameObject.activeSelf) _equipment.gameObject.SetActive(true);
            ScreenWindows.Add(_equipment.transform as RectTransform);
            // The equipment panel is a child of the bag panel, so its window position is converted
            // to bag-relative coordinates.
            Position(_equipment.transform as RectTransform, placedFit.Equipment.X - placedFit.Bag.X, placedFit.Equipment.Y - placedFit.Bag.Y, placedFit.Equipment.Width, placedFit.Equipment.Height);
            if (CharacterContent != null) Position(CharacterContent, 8f, 0f, 254f, placedFit.EquipmentPageHeight);
            // The equipment page's content starts below its 52-unit header, so 52 is subtracted
            // from the window-space top.
            Position(_slotBlock, 8f, placedFit.SlotBlockTop - 52f, 254f, 180f);
            ChestPanel.Place();
            CraftingPlacement.Apply(_gui);
            // The floor is the world y of the canvas top minus (40 + Budget) scaled by zoom.
            ScreenWindows.SetFloor(_canvas.TransformPoint(new Vector3(0f, _canvas.rect.yMax - (40f + placedFit.Budget) * zoom, 0f)).y);
            // Positions are recorded after the chest and crafting placement, so the next call
            // compares against what was actually left on screen.
            next.PlayerPosition = _gui.m_player.anchoredPosition;
            next.PlayerSize = _gui.m_player.sizeDelta;
            next.ChestPosition = _gui.m_container.anchoredPosition;
            _placement = next;
            _placedAt = Time.unscaledTime;
            _placed = true;
            ScreenWindows.Invalidate();
        }

        /// <summary>
        /// Writes the bag position and scale from the saved Fit again, then lets the chest panel do
        /// the same.
        /// </summary>
        private static void Reseat()
        {
            ColumnFitRules.Windows saved = Fit;
            float z = saved.Zoom;
            Position(_gui.m_player, saved.Bag.X * z, saved.Bag.Y * z, saved.Bag.Width, saved.Bag.Height);
            if (_gui.m_player.localScale != Vector3.one * z) _gui.m_player.localScale = Vector3.one * z;
            ChestPanel.Reseat();
        }

        private static void Teardown()
        {
            // The open confirmation is removed first, so its callback cannot act on a layout being
            // dismantled.
            if (_destroyPrompt != null) Object.Destroy(_destroyPrompt.gameObject);
            _destroyPrompt = null;
            KitInventoryGroup.Detach(_panel);
            if (_panel != null) _panel.gameObject.SetActive(false);
            if (_weightInventory != null) _weightInventory.m_onChanged -= WeightChanged;
            _weightInventory = null; _weightLimit = float.NaN;
            // The bag section lives under the stock grid root, not the panel, so it is destroyed
            // on its own. Deactivating first hides it at once, because Destroy only takes effect
            // later in the frame.
            if (_bag != null) { _bag.gameObject.SetActive(false); Object.Destroy(_bag.gameObject); }
            _bag = null;
            BagViewport.Clear(_gui != null ? _gui.m_playerGrid : null);
            MapHide.CoverInventoryWindow("inventory.layout3", null);
            ChestPanel.Clear();
            Fit = default;
            CraftingPlacement.Clear();
            ScreenWindows.SetFloor(float.NaN);
            if (_equipment != null) ScreenWindows.Remove(_equipment.transform as RectTransform);
            if (_panel != null) ScreenWindows.Remove(_panel.transform as RectTransform);
            ModelPreview.Close();
            if (_toast != null) Object.Destroy(_toast.gameObject);
            _toast = null;
            // Puts back the drop button's alpha, and removes the CanvasGroup only if it was added
            // here.
            if (_dropFade != null) { _dropFade.alpha = _dropAlpha; if (_ownDropFade) Object.Destroy(_dropFade); }
            if (_outsideDrop != null) Object.Destroy(_outsideDrop);
            if (_gui != null && _gui.m_dropButton != null) _gui.m_dropButton.transform.SetSiblingIndex(_dropIndex);
            _dropFade = null;
            _outsideDrop = null;
            // Stock rects and active states are restored after the layout's own pieces are
            // detached.
            foreach (RectState state in Rects) state.Restore();
            Rects.Clear();
            foreach (KeyValuePair<GameObject, bool> h in Hidden) if (h.Key != null) h.Key.SetActive(h.Value);
            Hidden.Clear();
            CharacterContent = null;
            if (_panel != null) Object.Destroy(_panel.gameObject);
            _panel = null;
            _equipment = null;
            _actions = null;
            _actionRows = null;
            _sort = null;
            _store = null;
            _restock = null;
            _slotBlock = null;
            _gui = null;
            _weight = null;
            _canvas = null;
            _slotLock = null;
            _lockStrip = null;
            LockMode = false;
            _placed = false;
            Food.Clear();
            Mead.Clear();
            Ammo.Clear();
            SlotCells.Clear();
            _slotRows = false;
            // Zeroed throttles make the first Tick after a rebuild refresh everything at once.
            _next = _nextConsumableTimers = 0f;
        }

        private static void Tick()
        {
            // Runs every frame through the Update patch. While the screen is hidden, lock mode
            // ends and the model preview is suspended.
            if (_panel == null || !InventoryGui.IsVisible()) { SetLockMode(false); ModelPreview.Suspend(); return; }
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // The preview is kept up every frame, ahead of the 0.2-second throttle below.
            ModelPreview.Ensure(EquipmentPanel.Model);
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.2f;
            global::Inventory inv = player.GetInventory();
            // The bar heading depends only on inventory width, so it is rebuilt only when the
            // width changes.
            if (BarColumns.Changed(inv.GetWidth()))
            {
                string barMeta = Layout3Rules.BarMeta(inv.GetWidth());
                if (BarSeen.Changed(barMeta)) _bar.SetMeta(barMeta);
            }
            int bagRows = Slots.Rows(inv);
            int bagStacks = 0;
            // Counts stacks in rows 1 to bagRows - 1, the bag proper; row 0 is the action bar.
            foreach (ItemDrop.ItemData stored in inv.GetAllItems()) if (stored.m_gridPos.y > 0 && stored.m_gridPos.y < bagRows) bagStacks++;
            int waiting = Slots.Waiting();
            // Bag capacity leaves out the bar row: width 8 and 4 rows give 8 × 3 = 24 slots.
            int total = inv.GetWidth() * (bagRows - 1), free = BagLocks.BagCount(inv, bagRows);
            if (BagNumbers.Changed((total, bagStacks, free, waiting)))
            {
                string bagMeta = SlotRules.Waiting(InventoryActionRules.Counts(total, bagStacks, free), waiting);
                if (BagSeen.Changed(bagMeta)) _bag.SetMeta(bagMeta);
            }
            // Held stacks from saved character data plus stacks held in chest transfers make up
            // the heading count; the heading changes only when either part changes.
            bool heldFound = InventoryPersistence.TryGetCharacterHeldStackCount(player, out int heldStacks);
            int fresh = ChestShare.HeldTransferStacks(player);
            heldFound |= fresh > 0; heldStacks += fresh;
            if (HeldSeen.Changed((heldFound, heldStacks))) _bag.Label = BagPanelRules.Heading(Lang.T("inventory.inventory", "Inventory"), heldFound, heldStacks);
            UpdateActions();
            // Slot cells show whatever item their slot holds, with the bound click, quality and
            // durability.
            if (_slotRows)
            {
                foreach (Cell cell in SlotCells)
                {
                    ItemDrop.ItemData item = Slots.ItemAt(cell.Key);
                    SetSlot(cell, item, cell.Click);
                    if (item != null)
                    {
                        // Unstackable ammo shows no count.
                        if (cell.Row == 2 && item.m_shared.m_maxStackSize <= 1) cell.Slot.Count = 0;
                        cell.Slot.Quality = SlotMath.ShownQuality(item.m_quality, item.m_shared.m_maxQuality);
                        if (item.m_shared.m_useDurability) cell.Slot.Durability = item.GetDurabilityPercentage();
                    }
                }
            }
            else
            {
                // Carried food cell i shows the item of countdown entry i while that entry is
                // active, counted together with locked stacks.
                FoodCountdown countdown = FoodCountdown.Read(player);
                for (int i = 0; i < Food.Count; i++)
                {
                    ItemDrop.ItemData item = countdown.State.Entries[i].Active ? countdown.Item(i) : null;
                    SetSlot(Food[i], item);
                    SetCount(Food[i], item != null ? MaterialGuard.CountWithLocked(inv, item.m_shared.m_name) : 0);
                }
                FillCarried(Mead, inv.GetAllItems().Where(i => MeadCountdown.IsMead(i.m_shared)));
                FillCarried(Ammo, inv.GetAllItems().Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo));
            }
            UpdateConsumableTimers(player);
        }

        private static void FillCarried(List<Cell> slots, IEnumerable<ItemDrop.ItemData> items)
        {
            // Items are grouped by name and the first groups fill the cells in enumeration order.
            // Two arrow stacks of 20 and 30 become one cell showing 50.
            var groups = items.GroupBy(i => i.m_shared.m_name).Take(slots.Count).ToArray();
            for (int i = 0; i < slots.Count; i++)
            {
                ItemDrop.ItemData item = i < groups.Length ? groups[i].First() : null;
                // The click uses the first stack of the group, captured when this tick ran.
                SetSlot(slots[i], item, item == null ? null : delegate
                {
                    Player.m_localPlayer.UseItem(null, item, false);
                });
                if (item != null) SetCount(slots[i], groups[i].Sum(x => x.m_stack));
            }
        }

        private static void SetSlot(Cell cell, ItemDrop.ItemData item, Action click = null)
        {
            KitSlot slot = cell.Slot;
            // The slot is cleared and refilled on every refresh, so stale values cannot remain.
            slot.Clear();
            slot.OnClick = click;
            // A mead timer is cleared when its item changes.
            if (cell.Row == 1 && cell.Item?.m_shared != (item != null ? item.m_shared : null)) cell.Timer.Set("", false);
            cell.Item = item;
            // Carried cells get a hover handler only when CarriedFocus allows it for their empty
            // or filled state.
            if (cell.Key == null) slot.OnHover = Layout3Rules.CarriedFocus(item != null) ? Focusable : null;
            Kit.ItemTooltip(slot, item);
            if (cell.Key != null) ItemTips.Bind(slot.GetComponent<UITooltip>(), item);
            // The food name is remembered, so once the carried stack is gone the cell can still
            // find its active countdown entry.
            if (cell.Row == 0 && item != null) cell.FoodName = item.m_shared.m_name;
            ItemSlots.Refresh(slot, item);
            if (item == null)
            {
                Player player = Player.m_localPlayer;
                if (cell.Row == 0 && player != null)
                {
                    // An active food with none carried shows its icon dimmed.
                    FoodCountdown countdown = FoodCountdown.Read(player);
                    int entry = countdown.State.Find(cell.FoodName);
                    // A food still active but no longer carried shows its icon dimmed.
                    if (entry >= 0) { slot.Icon = ItemIcons.Get(countdown.Item(entry)); slot.Dimmed = true; }
                }
                return;
            }
            slot.Icon = ItemIcons.Get(item);
            SetCount(cell, item.m_stack);
            slot.Worn = item.m_equipped;
        }

        private static void SetCount(Cell cell, int count)
        {
            // Ammo uses the slot's own count; food and mead write StackLabel text into the Amount
            // label.
            if (cell.Row == 2) cell.Slot.Count = count;
            else cell.Amount.text = FoodCountdownRules.StackLabel(count);
        }

        private static bool _marksWatched;

        // Countdowns update once per second, not on every 0.2s tick.
        private static float _nextConsumableTimers;

        private static void UpdateConsumableTimers(Player p)
        {
            // This throttle uses scaled Time.time, unlike Tick's unscaled clock, so countdowns
            // follow game time.
            if (Time.time < _nextConsumableTimers) return;
            _nextConsumableTimers = Time.time + 1f;
            FoodCountdown food = FoodCountdown.Read(p);
            List<Cell> visible = _slotRows ? SlotCells : Food;
            // names holds the food carried by each slot-row cell. SlotMap turns it into a
            // countdown entry index per cell; carried cells map directly, so three food cells give
            // [0, 1, 2].
            string[] names = new string[Slots.Counts.Food];
            if (_slotRows) foreach (Cell cell in visible) if (cell.Row == 0) names[cell.Index] = cell.Item?.m_shared.m_name;
            int[] slots = _slotRows ? food.State.SlotMap(names) : Enumerable.Range(0, names.Length).ToArray();
            foreach (Cell cell in visible) if (cell.Row == 0)
            {
                // An entry below 0 means no active food for the cell, which passes null to Label.
                int entry = slots[cell.Index];
                FoodCountdownRules.Entry item = entry >= 0 ? food.State.Entries[entry] : null;
                cell.FoodName = item?.Name;
                string text = FoodCountdown.Label(item, out bool urgent);
                cell.Timer.Set(text, urgent);
            }
            // Mead timers are worked out from the player and the cell's current item.
            foreach (Cell cell in _slotRows ? SlotCells : Mead) if (cell.Row == 1) cell.Timer.Set(MeadCountdown.Label(p, cell.Item), false);
        }

        /// <summary>Rebuilds the layout after a settings change.</summary>
        internal static void Reapply()
        {
            // Does nothing while the layout is inactive.
            if (Active) Rebuild();
        }

        /// <summary>
        /// Array.IndexOf returns -1 when the remembered mode is not among SortModes.
        /// </summary>
        private static int SortIndex() => Array.IndexOf(Layout3Rules.SortModes, InventoryActions.ManualOrder(Player.m_localPlayer?.m_customData));

        private static void Sort(InventorySortMode mode)
        {
            Player player = Player.m_localPlayer;
            // The chosen mode is remembered before sorting, so it is kept even when the sort is
            // refused.
            InventoryActions.RememberSortOrder(player.m_customData, mode);
            global::Inventory inventory = player.GetInventory();
            // A false result from Sort means more items than slots, which gets its own message;
            // otherwise the mode's name is shown.
            if (!InventoryActions.Sort(inventory, true, mode))
                Toast(Lang.T("inventory.not_sorted_more_items_than_slots", "Not sorted: more items than slots"));
            else
                Toast(Localize(Layout3Rules.SortLabel(mode)));
            StackMergeDiagnostics.Report("Sort", inventory, true);
        }

        /// <summary>A GUI action reports failure visibly even while the panel is closed.</summary>
        internal static void Toast(string text)
        {
            // With the screen closed or not built, the message goes to the HUD's top-left instead,
            // so it is not lost.
            if (_gui == null || _panel == null || !InventoryGui.IsVisible())
            {
                if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text);
                return;
            }
            // A single toast is reused. Its y of -36 becomes +36 in Position, so it appears above
            // the window's top edge.
            if (_toast != null) _toast.Show(text);
            else _toast = Kit.Toast(_gui.m_player, text, "check");
            Position(_toast.Rect, 16f, -36f, 250f, 32f);
            _toast.transform.SetAsLastSibling();
        }

        private static KitPanel _destroyPrompt;

        private static bool TrashAnything => InventoryActionRules.TrashAnything((Settings.Find("cheats.trash_anything") as Setting<bool>)?.Value ?? false, Settings.CanAdmin);
        /// <summary>
        /// An equipped item that is also the drag source is treated as not worn.
        /// </summary>
        private static bool Destroyable(ItemDrop.ItemData item, bool locked = false)
        {
            // Null is never destroyable.
            return item == null ? false : InventoryActionRules.Destroyable(item.m_equipped && !Slots.DragSource(item), item.m_shared.m_questItem, TrashAnything, locked);
        }

        private static Setting<bool> _confirmTrash;

        internal static void BindTrash(SettingsPage page)
        {
            // Confirmation is on by default, and the trash key defaults to Delete.
            _confirmTrash = page.Toggle("trash_confirm", "Confirm trash", true);
            Keys.Register(TrashKey, "Delete", TrashHovered, KeyScope.Panels);
            page.Key("trash_key", TrashKey, "Trash key");
            Ledger.Add("inventory trash setting", delegate { _confirmTrash = null; });
        }

        private static void TrashHovered()
        {
            InventoryGui gui = InventoryGui.instance;
            global::Inventory inventory = Player.m_localPlayer?.GetInventory();
            // Does nothing while a trash prompt is already open.
            if (gui == null || inventory == null || !InventoryGui.IsVisible() || _destroyPrompt != null) return;
            // Order of precedence: a dragged item goes first, then a hovered chest item, then a
            // hovered bag item.
            if (gui.m_dragItem != null)
            {
                if (gui.m_dragInventory == inventory) DestroyDragged();
                else ChestPanel.TrashDragged();
                return;
            }
            InventoryGrid chestGrid = gui.ContainerGrid;
            if (ChestPanel.Shown && chestGrid != null)
            {
                InventoryElement element = chestGrid.GetHoveredElement();
                if (element != null)
                {
                    Vector2i position = element.Position;
                    ItemDrop.ItemData item = chestGrid.GetInventory()?.GetItemAt(position.x, position.y);
                    if (item != null) ChestPanel.Trash(item, item.m_stack);
                    return;
                }
            }
            InventoryGrid grid = gui.m_playerGrid;
            if (grid == null || grid.m_inventory != inventory) return;
            // GetElementPos gives negative coordinates when nothing is hovered, which yields no
            // item.
            Vector2i pos = grid.GetElementPos(grid.GetHoveredElement());
            ItemDrop.ItemData hovered = pos.x < 0 || pos.y < 0 ? null : inventory.GetItemAt(pos.x, pos.y);
            if (hovered != null) Destroy(gui, inventory, hovered, hovered.m_stack);
        }

        private static void DestroyDragged()
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null || player == null) return;
            // Only items dragged out of the player's own inventory can be destroyed here.
            if (Slots.RefuseDisplayDrag(player, gui)) return;
            if (gui.m_dragItem == null || gui.m_dragInventory != player.GetInventory()) return;
            Destroy(gui, gui.m_dragInventory, gui.m_dragItem, gui.m_dragAmount);
        }

        private static void Destroy(InventoryGui gui, global::Inventory inv, ItemDrop.ItemData item, int amount)
        {
            // Checks run in order: open prompt, locked slot, backpack refusal, then worn or quest
            // items, each with its own message except the first two.
            if (_destroyPrompt != null) return;
            if (BagLocks.Locked(item.m_gridPos)) { Toast(Lang.T("inventory.unlock_slot_first", "Unlock the slot first")); return; }
            if (Backpack.Refuse(Player.m_localPlayer, item, true)) return;
            if (!Destroyable(item)) { Toast(Lang.T("inventory.worn_and_quest_items_are_kept", "Worn and quest items are kept")); return; }
            ConfirmTrash(item, () => TrashItem(gui, inv, item, amount));
        }

        internal static bool TrashPromptOpen => _destroyPrompt != null;

        internal static void BindActionKeys(SettingsPage page)
        {
            // These keys are unbound by default ("None") and act only inside panels.
            Keys.Register("inventory.take_all", "None", () => ChestPanel.Press(ChestAction.TakeAll), KeyScope.Panels);
            Keys.Register("inventory.put_all", "None", () => ChestPanel.Press(ChestAction.PutAll), KeyScope.Panels);
            Keys.Register("inventory.restock", "None", RestockKey, KeyScope.Panels);
            Keys.Register("inventory.sort", "None", SortKey, KeyScope.Panels);
            page.Key("take_all_key", "inventory.take_all", "Take all");
            page.Key("put_all_key", "inventory.put_all", "Put all");
            page.Key("restock_key", "inventory.restock", "Restock");
            page.Key("sort_key", "inventory.sort", "Sort");
        }

        /// <summary>
        /// Action keys work only with the screen open, a player present, and no trash prompt, text
        /// input or menu in the way.
        /// </summary>
        internal static bool ActionKeysAvailable => InventoryGui.IsVisible() && Player.m_localPlayer != null && !TrashPromptOpen && !WindowInput.Active && !Menu.IsVisible();

        private static void RestockKey()
        {
            if (!ActionKeysAvailable || LockMode || _restock == null) return;
            // Availability is refreshed before the button is pressed, so the press reflects nearby
            // chests right now.
            UpdateActions();
            _restock.OnSubmit(null);
        }

        private static void SortKey()
        {
            if (ActionKeysAvailable && !LockMode && _sort != null) _sort.Toggle();
        }

        internal static void TrashTaken(InventoryGui gui, global::Inventory bag, ItemDrop.ItemData item, int amount, IReadOnlyList<ChestShare.TrashPortion> portions, Func<bool> stillViewing)
        {
            // Does nothing if the portions do not add up to the amount or the chest is no longer
            // being viewed. The bag revision is saved for the confirm step.
            if (TrashPromptOpen || portions.Sum(part => part.Amount) != amount || !stillViewing()) return;
            int revision = GridPresentation.BagRevision(bag);
            ConfirmTrash(item, () =>
            {
                // The bag may have changed while the prompt was open.
                if (!stillViewing() || GridPresentation.BagRevision(bag) != revision || portions.Any(part => !part.StillIn(bag) || !CanTrash(bag, part.Item, part.Amount)))
                {
                    Toast(Lang.T("inventory.item_kept", "Item kept"));
                    return;
                }
                // Each portion goes through TrashItem, which checks it once more.
                foreach (var part in portions) TrashItem(gui, bag, part.Item, part.Amount);
            });
        }

        private static void ConfirmTrash(ItemDrop.ItemData item, Action destroy)
        {
            // With confirmation turned off, the item is destroyed at once; with the setting not
            // yet bound, the prompt still appears.
            if (_confirmTrash != null && !_confirmTrash.Value) { destroy(); return; }
            _destroyPrompt = Kit.Confirm(Lang.T("inventory.destroy_item", "Destroy item"), Localize(item.m_shared.m_name), Lang.T("inventory.destroy", "Destroy"),
                Lang.T("inventory.cancel", "Cancel"), delegate { _destroyPrompt = null; destroy(); });
        }

        private static bool CanTrash(global::Inventory inv, ItemDrop.ItemData item, int amount)
        {
            // The amount must be positive, the item must still be in the inventory with at least
            // that many in its stack, and it must pass Destroyable with its lock state and the
            // backpack check.
            return amount > 0 && inv.ContainsItem(item) && item.m_stack >= amount && Destroyable(item, BagLocks.Locked(item.m_gridPos)) && !Backpack.Blocked(Player.m_localPlayer, item, true);
        }

        private static void TrashItem(InventoryGui gui, global::Inventory inv, ItemDrop.ItemData item, int amount)
        {
            if (!CanTrash(inv, item, amount)) { Toast(Lang.T("inventory.item_kept", "Item kept")); return; }
            // Unequip before removing; an item that stays equipped is kept.
            if (item.m_equipped || Slots.DragSource(item))
            {
                // An equipped or dragged item is unequipped first. If it stays equipped, it is
                // kept and nothing is removed.
                Player.m_localPlayer.RemoveEquipAction(item);
                Player.m_localPlayer.UnequipItem(item, true);
                if (item.m_equipped) { Toast(Lang.T("inventory.item_kept", "Item kept")); return; }
            }
            inv.RemoveItem(item, amount);
            // If the removed item was being dragged, the drag is cleared so the cursor does not
            // keep holding it.
            if (gui != null && gui.m_dragItem == item) gui.SetupDragItem(null, null, 0);
        }

        public static string Dump()
        {
            // Reports whether the layout is active, the panel and character area exist, and a
            // chest is docked.
            return Layout3Rules.Dump(Active, _panel != null, CharacterContent != null, DockedChestHeight > 0f);
        }

        /// <summary>
        /// Places the layout each frame while the screen is visible. Enabling, disabling or a
        /// hidden screen invalidates the placement, so the next visible frame lays out fully.
        /// </summary>
        private sealed class Placer : MonoBehaviour
        {
            private void OnEnable() { InvalidatePlacement(); }
            private void OnDisable() { InvalidatePlacement(); }
            private void LateUpdate()
            {
                if (InventoryGui.IsVisible()) Place(); else InvalidatePlacement();
            }
        }

        /// <summary>Drop target on the trash button: dropping a dragged item destroys it.</summary>
        internal sealed class TrashDrop : MonoBehaviour, IDropHandler
        {
            internal Action Drop;
            public void OnDrop(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Drop?.Invoke(); }
        }

        /// <summary>
        /// Sent to the stretched, invisible drop button; forwards drops outside the panels to the
        /// stock drop-outside handler.
        /// </summary>
        private sealed class OutsideDrop : MonoBehaviour, IDropHandler
        {
            public void OnDrop(PointerEventData e) { if (_gui != null) _gui.OnDropOutside(); }
        }

        private static class Patches
        {
            /// <summary>
            /// Postfix on the carry limit, run last among postfixes so it sees the final result. It
            /// redraws the meter when the inventory or the limit differs from what was stored.
            /// </summary>
            [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void CarryLimit(Player __instance, float __result)
            {
                if (_weight == null || __instance != Player.m_localPlayer) return;
                global::Inventory inventory = __instance.GetInventory();
                if (!ReferenceEquals(inventory, _weightInventory) || __result != _weightLimit) { WatchWeight(inventory); SetWeight(inventory.GetTotalWeight(), __result); }
            }

            /// <summary>
            /// Rebuilds whenever the inventory screen is created.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "Awake")]
            [HarmonyPostfix]
            private static void Awake() { Rebuild(); }

            /// <summary>
            /// Lock state is refreshed on each opening. A full rebuild happens only if the screen
            /// object, the panel or the slot-rows setting changed; otherwise placement and the
            /// refresh throttle are reset.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "Show")]
            [HarmonyPostfix]
            private static void Show()
            {
                if (!Active) return;
                GridPresentation.InvalidateLocks();
                if (_gui != InventoryGui.instance || _panel == null || _slotRows != Slots.Active) Rebuild();
                else { InvalidatePlacement(); _next = 0f; }
                EquipmentPanel.OpenTab("Character");
                if (_sort != null) _sort.Index = SortIndex();
                // Show can skip Rebuild when the panel already exists, so refresh the weight here.
                WeightChanged();
            }

            /// <summary>
            /// On close, lock mode ends, any trash prompt is removed, the preview is suspended, and
            /// crafting placement and the window floor are released.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "Hide")]
            [HarmonyPostfix]
            private static void Hide()
            {
                SetLockMode(false);
                if (_destroyPrompt != null) Object.Destroy(_destroyPrompt.gameObject);
                _destroyPrompt = null;
                ModelPreview.Suspend();
                CraftingPlacement.Clear();
                ScreenWindows.SetFloor(float.NaN);
            }

            /// <summary>
            /// Runs Tick every frame after the screen's own update.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "Update")]
            [HarmonyPostfix]
            private static void Update() { Tick(); }

        }
    }
}

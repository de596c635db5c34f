/*
 * Keeps the player's inventory at a fixed width of 8 and a stored height read from a server-policy
 * slider. Resize runs on setting edits, on SetInventorySize and after spawn, and LoadResize runs
 * after Player.Load. Static fields record the last applied height, pocket rows and pack rows, so
 * Resize can tell a lowering from a growth, and the bounds captured by Set, so DropCandidates can
 * filter the invalid-item scan against them. Harmony patches widen player and container
 * inventories to at least 12 columns before loading and settle the width afterwards. They also
 * strip cells at column 8 and beyond from hotbar and bound-item lists and hide repeated digit
 * labels. The Ledger callback registered in Init resets the shared state, and Dump and the rows
 * report write size and geometry diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Inventory
{
    // One stored size: horizontal wins, vertical conforms.
    public static class GridSize
    {
        /// <summary>
        /// The slider setting. It is null until Bind and again after the ledger reset; in both
        /// cases Height falls back to 4.
        /// </summary>
        private static Setting<float> _height;
        /// <summary>
        /// Height last handed to a resize. Zero means nothing has been applied since load or
        /// Forget: Apply then reads Backpack.LoadRows instead of Backpack.Rows, and
        /// RememberDropBounds falls back to Height.
        /// </summary>
        private static int _applied;
        /// <summary>
        /// Pocket and pack rows at the last resize. Resize compares a new pack against _appliedPack
        /// to decide whether to drain the backpack.
        /// </summary>
        private static int _appliedPockets;
        private static int _appliedPack;
        private static LayoutState _layout;
        /// <summary>
        /// While true, setting edits are ignored by OnChanged instead of triggering Apply.
        /// </summary>
        internal static bool Hold;
        /// <summary>
        /// Bounds of the inventory whose invalid-item scan is filtered. RememberDropBounds captures
        /// them and Set overwrites width and rows with the size it is about to store.
        /// </summary>
        private static global::Inventory _dropInventory;
        private static int _dropWidth;
        private static int _dropBagRows;
        private static int _dropRows;
        /// <summary>
        /// Cached inputs of the last column and scale passes, so unchanged grids skip the work; the
        /// flags say whether the cached value may be compared at all.
        /// </summary>
        private static bool _columnsValid;
        private static bool _scaledValid;
        private static GridRules.ColumnPass _columns;
        private static GridRules.ScalePass _scaled;
        /// <summary>
        /// Last rows line logged by Report, and the last line logged by Over while the inventory
        /// exceeds the wanted rows.
        /// </summary>
        private static string _reported;
        private static string _over;
        /// <summary>
        /// Ties styling to one InventoryGui instance; Scale only acts on that instance's player
        /// grid, and a different gui replaces the state in Layout.
        /// </summary>
        private sealed class LayoutState
        {
            public InventoryGui Gui;
        }
        /// <summary>
        /// Parsing of the raw invrows value is left to GridRules.PocketRows, which receives null
        /// when the key is absent; no player yields 0.
        /// </summary>
        internal static int PocketRows(Player p)
        {
            if (p == null) return 0;
            string value;
            return GridRules.PocketRows(p.TryGetUniqueKeyValue("invrows", out value) ? value : null);
        }

        /// <summary>
        /// Fixed column count. Items at column 8 or beyond are the extra cells that the hotbar,
        /// bound-item and drop filters treat separately.
        /// </summary>
        public static int Width
        {
            get { return 8; }
        }

        public static int Height
        {
            // The slider value is rounded before clamping, so a stored 5.4 becomes 5.
            get { return _height == null ? 4 : GridRules.ClampHeight(Mathf.RoundToInt(_height.Value)); }
        }

        public static int Rows
        {
            get
            {
                // The bag is the stored total minus what the pockets contribute.
                return GridRules.BagRows(Height, PocketRows(Player.m_localPlayer));
            }
        }

        /// <summary>
        /// Forces the next OccupiedColumns prefix to recompute the needed width even if its pass
        /// would compare equal.
        /// </summary>
        internal static void ClearColumnWatch()
        {
            _columnsValid = false;
            _columns = default(GridRules.ColumnPass);
        }

        // Drop offsets are against the bounds an inventory had when its inspection surface closed; the shared drop
        // path then runs in gameplay and must not derive those bounds from a changed setting or later vanilla event.
        internal static void RememberDropBounds(global::Inventory inventory)
        {
            // Bag rows use the applied height when one exists, otherwise the current setting,
            // paired with the pockets from the last resize.
            _dropInventory = inventory;
            _dropWidth = inventory.GetWidth();
            _dropBagRows = GridRules.BagRows(_applied > 0 ? _applied : Height, _appliedPockets);
            _dropRows = inventory.GetHeight();
        }

        /// <summary>
        /// Substituted for GetAllItems inside Humanoid.DropInvalidItems. Other inventories get
        /// their full list; the remembered one loses items sitting in protected extra cells, judged
        /// against the captured bounds rather than the current size.
        /// </summary>
        internal static List<ItemDrop.ItemData> DropCandidates(global::Inventory inventory)
        {
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (inventory != _dropInventory) return items;
            return items.FindAll(i =>
                !GridRules.ProtectsExtraCell(true, i.m_gridPos.x, i.m_gridPos.y, _dropWidth, _dropBagRows, _dropRows));
        }

        /// <summary>
        /// Migration runs before Bind so the slider reads the converted value, and Changed is
        /// subscribed after Bind because _height is null before it.
        /// </summary>
        public static void Init(SettingsPage page, ConfigFile config)
        {
            MigrateHeight(config);
            Bind(page);
            _height.Changed += OnChanged;
            var h = new Harmony("miteren.cyribex.inventory.grid");
            LedgerTrack.Patch(h, "inventory grid");
            h.PatchAll(typeof(Patches));

            // World is dying: Undo had already run, so the ViewPatch prefix would re-enter Apply on a dead world.
            Ledger.Add("inventory grid state", () =>
            {
                BagViewport.Clear();
                RestoreScale();
                _height = null;
                _layout = null;
                Hold = false;
                _applied = 0;
                _appliedPockets = 0;
                _appliedPack = 0;
                _over = null;
                _reported = null;
                _dropInventory = null;
                _columnsValid = _scaledValid = false;
                _columns = default(GridRules.ColumnPass);
                _scaled = default(GridRules.ScalePass);
            });
        }

        // The old value counted the pockets, so every install could only shrink by what they added back.
        internal static void MigrateHeight(ConfigFile config)
        {
            ConfigEntry<bool> total = config.Bind("Migration", "total_inventory_rows", false,
                (ConfigDescription)null);
            if (total.Value) return;
            ConfigEntry<float> old = config.Bind("Settings", "bag_rows", 3f,
                (ConfigDescription)null);
            int height = GridRules.GridHeight((int)Math.Round(old.Value));
            config.Remove(old.Definition);
            config.Bind("Settings", "bag_rows", 4f, new ConfigDescription("Bag height", new AcceptableValueRange<float>(4, 8)))
                .Value = height;
            total.Value = true;
            config.Save();
        }

        internal static void Bind(SettingsPage page)
        {
             // Server policy, default 4, range 4 to 8 in steps of 1.
             _height = page.Slider("bag_rows", "Bag height", 4f, 4f, 8f, 1f, SettingPolicy.Server, false);
        }

        private static void OnChanged()
        {
            // Suppressed while Hold is set; with no local player, there is nothing to resize.
            if (Hold) return;
            var p = Player.m_localPlayer;
            if (p != null) Apply(p, true);
        }

        /// <summary>
        /// Starts from 0 by 0, so an empty inventory needs nothing. Each item's cell widens the
        /// extents through GridRules.IncludeCell, which is told whether the item is held by a slot
        /// in a banded inventory.
        /// </summary>
        internal static void Needed(global::Inventory inv, out int columns, out int rows)
        {
            columns = 0;
            rows = 0;
            bool banded = Slots.Banded(inv);
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                GridRules.IncludeCell(item.m_gridPos.x, item.m_gridPos.y, banded && Slots.Holds(item), ref columns, ref rows);
            }
        }

        /// <summary>
        /// Folds GridRules.BagNeed over every item starting from 0, passing whether each item is
        /// slotted; an empty inventory returns 0.
        /// </summary>
        private static int BagNeed(global::Inventory inv, int bagRows)
        {
            int worst = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                worst = GridRules.BagNeed(worst, item.m_gridPos.y, Slots.Slotted(item), bagRows);
            }

            return worst;
        }

        /// <summary>
        /// Reads the same invrows key as PocketRows but through a different rule. There is no null
        /// check, so p must exist.
        /// </summary>
        internal static int VanillaRows(Player p)
        {
            string v;
            return GridRules.VanillaRows(p.TryGetUniqueKeyValue("invrows", out v) ? v : null);
        }

        // Called by the SetInventorySize prefix, from OnSpawned, and when the setting is edited.
        internal static void Apply(Player p, bool notify)
        {
            // Nothing happens while the inventory surface cannot be used by this mod.
            if (!Core.PanelOwners.CanUse(PanelSurface.Inventory)) return;
            global::Inventory inv = p.GetInventory();
            bool local = p == Player.m_localPlayer;
            bool slots = local && Slots.StorageActive;

            int want = Height;
            int pockets = PocketRows(p);
            // After a first apply the live backpack rows are current; before it, the rows come
            // from the loaded character.
            int prev = !local ? 0 : _applied > 0 ? Backpack.Rows(p) : Backpack.LoadRows(p);
            bool lowered;
            GridRules.Size sized = Resize(inv, want, pockets, prev, slots, local, out lowered);
            if (slots) Slots.Replan();
            // Before the messages below, so the tile relayout can never stand between the player and them.
            if (local) Layout(InventoryGui.instance);
            // The bitwise | binds tighter than &&, so the message needs a refusal, notify, and
            // either a refused width or a lowered height.
            if (sized.Refused && notify && sized.WidthRefused | lowered)
                p.Message(MessageHud.MessageType.Center, Lang.T("inventory.inventory_not_shrunk_items_are_in_the_slots_that", "Inventory not shrunk: items are in the slots that would go"));
            _applied = want;
            // One computation: the visible band, the host's copy, and the setting line never disagree.
            int bag = GridRules.BagRows(want, pockets);
            if (local) Backpack.Applied(p, bag, sized.Height, BackpackRules.WantedRows(bag, Backpack.Rows(p)));
            if (local) Report(p, false);
        }

        /// <summary>
        /// Only the local player is checked. Within the wanted rows, a previously reported over
        /// state is cleared and the normal line re-reported.
        /// </summary>
        internal static bool Over(Player p, int pack)
        {
            if (p != Player.m_localPlayer) return false;
            global::Inventory inv = p.GetInventory();
            // The same definition Apply and Backpack use, pack included, so Done cannot accept what Leave rejects.
            int stored = Slots.Rows(inv);
            int wanted = BackpackRules.WantedRows(Rows, pack);
            if (!GridRules.Over(stored, wanted))
            {
                if (_over != null) { _over = null; Report(p, false); }
                return false;
            }

            string line = Line(p);
            // An over line is logged once per distinct text, and not at all when the last Report
            // already printed it.
            if (line != _over && line != _reported) MwLog.Info(line);
            _over = line;
            int cols; int total;
            Needed(inv, out cols, out total);
            // The answer while over is whatever GridRules.Closes makes of the occupied rows
            // against the wanted rows.
            return GridRules.Closes(total, wanted);
        }

        // Answering "why is my inventory not this size" would otherwise mean reading the whole config.
        private static string Line(Player p)
        {
            string v;
            // Combines stored rows, setting height, whether the server value is in force, pocket
            // rows, the raw invrows key and backpack rows.
            return GridRules.RowsReport(Slots.Rows(p.GetInventory()), Height, _height != null && _height.ServerInEffect,
                PocketRows(p), p.TryGetUniqueKeyValue("invrows", out v) ? v : null, Backpack.Rows(p));
        }

        private static void Report(Player p, bool spawned)
        {
            string line = Line(p);
            // Identical lines are not logged twice, except on spawn.
            if (!spawned && line == _reported) return;
            _reported = line;
            // A login always prints, so the factory state is the baseline for the next comparison.
            if (spawned) _over = null;
            MwLog.Info(line);
        }

        // What a resize does to a full inventory.
        internal static GridRules.Size Resize(global::Inventory inv, int asked, int pockets, int pack, bool slots,
            bool local, out bool lowered)
        {
            // Without slot storage, any existing band is removed before measuring.
            if (!slots) Slots.Unband(inv);
            int bagRows = BackpackRules.WantedRows(GridRules.BagRows(asked, pockets), pack);
            lowered = GridRules.Lowered(_applied, asked, _appliedPockets, pockets);
            // A fresh band is made tall enough for the wanted bag and for every slotted item
            // already below it.
            if (slots && !Slots.Banded(inv)) Slots.Band(inv, Math.Max(bagRows, BagNeed(inv, bagRows)));
            // Drain only runs for the local player when the height was not lowered and the pack
            // shrank since the last resize; the && chain skips the call otherwise.
            bool moved = local && !lowered && pack < _appliedPack && Backpack.Drain(inv, bagRows);
            int cols; int total;
            Needed(inv, out cols, out total);
            int height = Slots.Rows(inv);
            // Stored rows above the bag shrink toward the occupied rows. With bagRows 4, a stored
            // 6 and items needing 5, height becomes max(4, 5) = 5.
            if (local && !lowered && height > bagRows)
                height = Math.Max(bagRows, total);
            // Resolve gets the current width, the candidate height, the target width of 8, the bag
            // rows and the occupied extents.
            GridRules.Size size = GridRules.Resolve(inv.m_width, height, Width, bagRows, cols, total);
            if (slots) Slots.Band(inv, size.Height);
            _applied = asked;
            _appliedPockets = pockets;
            _appliedPack = pack;
            // Set is told not to notify, so a single Changed below covers both the drained moves
            // and the size change.
            bool resized = Set(inv, size.Width, SlotRules.TotalRows(size.Height, slots), false);
            Slots.EnsureStorage(inv);
            if (moved || resized) inv.Changed(false, false);
            return size;
        }

        // Webbed items never count toward fit-to-contents: the viewport, not the stored height, is what hides them.
        internal static GridRules.Size LoadResize(global::Inventory inv, int asked, int pockets, int pack, bool slots, out int height)
        {
            int cols; int total;
            Needed(inv, out cols, out total);
            GridRules.Size size = GridRules.Resolve(0, 0, Width, BackpackRules.WantedRows(GridRules.BagRows(asked, pockets), pack), cols, slots ? 0 : total);
            // Without slot storage the stored height never drops: a resolved 5 against a stored 7
            // keeps 7.
            height = slots ? size.Height : (size.Height > inv.m_height ? size.Height : inv.m_height);
            if (slots) Slots.Band(inv, height);
            int stored = SlotRules.TotalRows(height, slots);
            _applied = asked;
            _appliedPockets = pockets;
            _appliedPack = pack;
            // Computed before Set, because Set overwrites m_height. The non-short-circuit & below
            // lets Set run regardless, and Changed fires only when both agree something changed.
            bool widen = size.Width != 8 || stored != inv.m_height;
            bool bandedRoot = Set(inv, size.Width, stored, false);
            Slots.EnsureStorage(inv);
            if (widen & bandedRoot) inv.Changed(false, false);
            return size;
        }

        /// <summary>
        /// The next Apply then reads backpack rows from the loaded character, and no inventory
        /// matches the drop filter until bounds are remembered again.
        /// </summary>
        internal static void Forget()
        {
            _applied = 0;
            _appliedPockets = 0;
            _appliedPack = 0;
            _dropInventory = null;
        }

        // The client's load gives the player the server's stored size before any rows key arrives, so an inventory
        // that has grown since is GROWN here rather than shown short.
        internal static void AfterLoad(Player p)
        {
            // With another slot mod present, the loaded size is left as it is.
            if (ForeignSlots.Present) return;
            global::Inventory inv = p.GetInventory();
            int cols; int total;
            Needed(inv, out cols, out total);

            if (p != Player.m_localPlayer)
            {
                // The setting and every other player's pockets are unknowable here, so the only width proven correct is
                // the one the items already require.
                int need = cols;
                // Remote players get the wider of 8 and the occupied columns: items needing 11
                // columns keep 11, otherwise the width is 8.
                if (need < 8) need = 8;
                if (inv.m_width != need) inv.m_width = need;
                return;
            }

            int pockets = PocketRows(p);
            int pack = Backpack.LoadRows(p);
            int height;
            LoadResize(inv, Height, pockets, pack, Slots.StorageActive, out height);
            // An open window at login still has the old columns.
            Layout(InventoryGui.instance);

            // LoadResize already recorded these; the backpack is then told the bag, resolved
            // height and wanted rows.
            _applied = Height;
            int bag = GridRules.BagRows(Height, pockets);
            Backpack.Applied(p, bag, height, BackpackRules.WantedRows(bag, pack));
        }

        // Only ever called from a handler that has already decided to act.
        private static bool Set(global::Inventory inv, int width, int height, bool notify = true)
        {
            // Drag conversion runs later and against whatever size is then stored.
            RememberDropBounds(inv);
            _dropWidth = width;
            _dropRows = height;
            // Returns true only when the size actually changed; every caller here passes notify
            // false and raises Changed itself.
            if (inv.m_width == width && inv.m_height == height) return false;
            inv.m_width = width;
            inv.m_height = height;
            if (notify) inv.Changed(false, false);
            return true;
        }

        // Recomputes the rows key from the traders' offers and the character's purchases.
        private static bool CorrectRows(Player p)
        {
            // Another slot mod divides the owner's audited purchases across its own controls, so this mod's
            // whole-carrier count undercounts and its low-key rewrite destroys theirs.
            if (ForeignSlots.Present) return false;
            var d = PocketPurchaseRules.ForCharacter(p, TraderOffers());
            if (!d.Ready) return false;

            // Adds the counted purchases to the log line in brackets when there are any.
            string counted = string.IsNullOrEmpty(d.Counted) ? "" : " (" + d.Counted + ")";
            if (d.Rewrite)
            {
                p.SetInventorySize(d.To);
                MwLog.Info("Inventory rows key corrected from " + d.From + " to " + d.To + counted);
            }
            else
            {
                MwLog.Info("Inventory rows key left at " + d.To + counted);
            }

            p.AddUniqueKey("mw.inventory.rowscorrected");
            return d.Rewrite;
        }

        // Every trade offer across the trader prefabs; null when none of them grants inventory rows.
        private static List<PocketPurchaseRules.Offer> TraderOffers()
        {
            ZNetScene scene = ZNetScene.instance;
            List<GameObject> prefabs = scene == null ? null : scene.m_prefabs;
            if (prefabs == null || prefabs.Count == 0) return null;

            List<PocketPurchaseRules.Offer> offers = null;
            bool found = false;
            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject prefab = prefabs[i];
                if (prefab == null) continue;
                Trader trader = prefab.GetComponent<Trader>();
                if (trader == null || trader.m_items == null) continue;
                List<Trader.TradeItem> items = trader.m_items;
                for (int j = 0; j < items.Count; j++)
                {
                    Trader.TradeItem it = items[j];
                    if (it == null) continue;
                    if (offers == null) offers = new List<PocketPurchaseRules.Offer>();
                    offers.Add(new PocketPurchaseRules.Offer(
                        it.m_name, it.m_buyKey, it.m_incrementKey, it.m_incrementAmount));
                    if (string.Equals(it.m_incrementKey, "invrows", StringComparison.Ordinal)) found = true;
                }
            }
            return found ? offers : null;
        }

        // Restyles the open window's player grid for the stored size.
        private static void Layout(InventoryGui gui)
        {
            if (!Layout3.Active || gui == null || gui.m_playerGrid == null) return;
            if (_layout == null || _layout.Gui != gui) _layout = new LayoutState { Gui = gui };
            ItemSlotSizing.Grid(gui.m_playerGrid);
        }

        /// <summary>
        /// Share of the screen height used as the food row edge when the HUD box cannot be
        /// measured.
        /// </summary>
        private const float FoodTopShare = 0.22685185f;
        /// <summary>
        /// Cache of the HUD slot box and its last size, position and scale, so its corners are only
        /// re-read after it moves.
        /// </summary>
        private static Hud _foodHud;
        private static RectTransform _foodBox;
        private static (Vector2, Vector3, Vector3) _foodPlacement; private static bool _foodPlaced; private static float _foodTop; private static readonly Vector3[] FoodCorners = new Vector3[4];

        // The vanilla food row edge. Main's right-boundary fit is unchanged; bottom occlusion is the added rule.
        internal static float FoodTop(out bool measured)
        {
            measured = false;
            Hud hud = Hud.instance;
            // A new Hud instance or a destroyed box forces the child lookup again and invalidates
            // the cached placement.
            if (_foodHud != hud || _foodBox == null)
            {
                _foodPlaced = false;
                _foodHud = hud;
                _foodBox = hud == null || hud.m_rootObject == null ? null : hud.m_rootObject.transform.Find("CyriBex.Hud/Slots") as RectTransform;
            }

            RectTransform box = _foodBox;
            if (box != null && box.gameObject.activeInHierarchy)
            {
                measured = true;
                var placement = (box.rect.size, box.position, box.lossyScale);
                // The cached edge is reused while the box's size, position and lossy scale all
                // match the last measurement.
                if (_foodPlaced && _foodPlacement.Item1 == placement.Item1 && _foodPlacement.Item2 == placement.Item2 &&
                    _foodPlacement.Item3 == placement.Item3)
                    return _foodTop;
                box.GetWorldCorners(FoodCorners);
                _foodPlacement = placement;
                _foodPlaced = true;
                // Corner 1 is the top-left in Unity's world-corner order; its height is clamped at
                // 0.
                return _foodTop = Mathf.Max(0f, FoodCorners[1].y);
            }
            return Screen.height * FoodTopShare;
        }

        // Untouched when the geometry is already right, so a closed window costs nothing.
        private static void Scale(InventoryGrid grid)
        {
            LayoutState layout = _layout;
            if (layout == null || layout.Gui == null || grid != layout.Gui.m_playerGrid) return;
            int count = grid.m_elements.Count;
            var pass = new GridRules.ScalePass(grid, count, count > 0 ? grid.m_elements[count - 1] : null);
            if (_scaledValid && _scaled.Equals(pass)) return;
            _scaled = pass;
            _scaledValid = true;
            Vector3 one = Vector3.one;
            foreach (InventoryElement element in grid.m_elements)
            {
                RectTransform r = (RectTransform)element.transform;
                if (r.localScale != one) r.localScale = one;
            }
        }

        // Any inspection surface closing restores the vanilla presentation.
        internal static void RestorePresentation()
        {
            BagViewport.Clear();
            RestoreScale();
            _layout = null;
        }

        private static void RestoreScale()
        {
            // Invalidating the cached pass makes the next Scale run again.
            _scaledValid = false;
            _scaled = default(GridRules.ScalePass);
            LayoutState layout = _layout;
            if (layout == null || layout.Gui == null || layout.Gui.m_playerGrid == null) return;
            InventoryGrid grid = layout.Gui.m_playerGrid;
            // -1 differs from any inventory width, so the grid's stored width no longer matches
            // the inventory.
            grid.m_width = -1;
            foreach (InventoryElement element in grid.m_elements)
            {
                if (element != null) element.transform.localScale = Vector3.one;
            }
        }

        /// <summary>
        /// Builds a multi-line text: inventory and setting sizes first, then, only when the gui
        /// exists, window, chest, grid, crafting and info rectangles, the food edge check and
        /// whether every tile lies inside the background.
        /// </summary>
        internal static string Dump()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "no player";
            global::Inventory inv = p.GetInventory();
            int cols; int total;
            Needed(inv, out cols, out total);

            InventoryGui gui = InventoryGui.instance;
            var sb = new StringBuilder();
            sb.Append("grid inv=").Append(inv.m_width).Append('x').Append(Slots.Rows(inv)).Append(Slots.Active ? "+band" : "")
                .Append(" setting=").Append(Width).Append('x').Append(Height)
                .Append(" rows=").Append(VanillaRows(p)).Append(" bag=").Append(Rows).Append(" needed=").Append(cols).Append('x').Append(total)
                .Append(" slots=").Append(inv.GetEmptySlots() + inv.NrOfItems()).Append('\n');
            if (gui == null) return sb.ToString().TrimEnd();

            // Whether the tile grid actually fits the stored inventory, and the geometry it lays out in.
            InventoryGrid g = gui.m_playerGrid;
            RectTransform window = gui.m_player;
            sb.Append("rect window ").Append(Box(window)).Append(" pivot ").Append(window.pivot.x.ToString("0.##")).Append('\n');
            sb.Append("rect chest ").Append(Box(gui.m_container)).Append(" parent ")
                .Append(gui.m_container.parent == window ? "window" : gui.m_container.parent.name).Append('\n');
            sb.Append("rect grid ").Append(Box((RectTransform)g.transform)).Append('\n');
            if (gui.m_crafting != null)
                sb.Append("rect crafting ").Append(Box(gui.m_crafting)).Append(" overlap=").Append(Overlap(window, gui.m_crafting)).Append('\n');
            RectTransform info = gui.m_infoPanel as RectTransform;
            if (info != null) sb.Append("rect info ").Append(Box(info)).Append(" overlap=").Append(Overlap(window, info)).Append('\n');
            var chestCorners = new Vector3[4];
            gui.m_container.GetWorldCorners(chestCorners);
            sb.Append("chest overlapsWindow=").Append(Overlap(window, gui.m_container))
                .Append(" bottomOffScreen=").Append(chestCorners[0].y < 0)
                .Append(" screen=").Append(Screen.width).Append('x').Append(Screen.height).Append('\n');
            bool measured;
            float foodTop = FoodTop(out measured);
            LayoutState layout = _layout;
            // The base shows 62 once a layout state exists and the current spacing otherwise.
            sb.Append("fit pitch=").Append(g.m_elementSpace.ToString("0.##")).Append(" base=").Append((layout == null ? g.m_elementSpace : 62f).ToString("0.##"))
                .Append(" scale=").Append(1f.ToString("0.###"))
                .Append(" foodTop=").Append(foodTop.ToString("0")).Append(" source=").Append(measured ? "hud" : "fallback")
                .Append(" chestBottom=").Append(chestCorners[0].y.ToString("0"))
                .Append(" chestAboveFood=").Append(chestCorners[0].y >= foodTop)
                .Append(" chestOnScreen=").Append(chestCorners[0].y >= 0 && chestCorners[1].y <= Screen.height).Append('\n');
            RectTransform bkg = window.Find("Bkg") as RectTransform;
            bool all = true; int n = 0;
            if (bkg != null)
            {
                var bc = new Vector3[4];
                var ec = new Vector3[4];
                bkg.GetWorldCorners(bc);
                foreach (InventoryElement e in g.m_elements)
                {
                    n++;
                    ((RectTransform)e.transform).GetWorldCorners(ec);
                    // Half a unit of tolerance on each side, so rounding at the edges does not
                    // count as sticking out.
                    if (ec[0].x < bc[0].x - 0.5f || ec[2].x > bc[2].x + 0.5f || ec[0].y < bc[0].y - 0.5f || ec[2].y > bc[2].y + 0.5f) all = false;
                }
                sb.Append("rect bkg ").Append(Box(bkg)).Append('\n');
            }
            // fits stays true when there is no background or no elements to test.
            return sb.Append("elements=").Append(n).Append(" fits=").Append(all).Append(" window=").Append(window.gameObject.activeInHierarchy).ToString();
        }

        /// <summary>
        /// Corners 0 and 2 are bottom-left and top-right, printed rounded to whole units.
        /// </summary>
        private static string Box(RectTransform r)
        {
            var c = new Vector3[4];
            r.GetWorldCorners(c);
            return c[0].x.ToString("0") + "," + c[0].y.ToString("0") + " - " + c[2].x.ToString("0") + "," + c[2].y.ToString("0");
        }

        private static bool Overlap(RectTransform a, RectTransform b)
        {
            // Inactive rectangles never overlap, and the strict comparisons mean that touching
            // edges do not count.
            if (!a.gameObject.activeInHierarchy || !b.gameObject.activeInHierarchy) return false;
            var ac = new Vector3[4];
            var bc = new Vector3[4];
            a.GetWorldCorners(ac);
            b.GetWorldCorners(bc);
            return ac[0].x < bc[2].x && bc[0].x < ac[2].x && ac[0].y < bc[2].y && bc[0].y < ac[2].y;
        }

        private static class Patches
        {
            /// <summary>
            /// Whether the transpiler managed to rewrite the scan; the prefix guards the method
            /// when it did not.
            /// </summary>
            private static bool _dropRewrite;
            // The invalid-item scan sees only the items outside the protected extra cells.
            [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> InvalidDrops(IEnumerable<CodeInstruction> instructions)
            {
                // Exactly one GetAllItems call must exist; taking two is enough to tell one from
                // several.
                List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
                MethodInfo native = AccessTools.Method(typeof(global::Inventory), nameof(global::Inventory.GetAllItems));
                CodeInstruction[] calls = codes.Where(instruction => instruction.Calls(native)).Take(2).ToArray();
                _dropRewrite = calls.Length == 1;
                if (!_dropRewrite)
                {
                    return HookFallback.Unchanged(codes,
                        "Extended inventory drop protection", "Humanoid.DropInvalidItems",
                        "holding the invalid-item scan while it would drop protected items");
                }
                // DropCandidates is static and takes the inventory already on the stack, so the
                // virtual call becomes a plain call with the same signature.
                calls[0].opcode = OpCodes.Call;
                calls[0].operand = AccessTools.Method(typeof(GridSize), nameof(DropCandidates));
                return codes;
            }

            [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
            [HarmonyPrefix]
            private static bool HoldInvalidDrops(Humanoid __instance, bool __runOriginal = true)
            {
                if (!__runOriginal || _dropRewrite) return __runOriginal;
                global::Inventory inventory = __instance.GetInventory();
                return inventory == null || DropCandidates(inventory).Count == inventory.NrOfItems();
            }

            // Widens the stored inventory to the occupied columns before the tile pass runs.
            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First + 1)]
            private static void OccupiedColumns(InventoryGrid __instance)
            {
                InventoryGui gui = InventoryGui.instance;
                global::Inventory inv = __instance.m_inventory;
                Player p = Player.m_localPlayer;
                if (ForeignSlots.Present || gui == null || p == null || __instance != gui.m_playerGrid ||
                    inv != p.GetInventory()) return;
                List<ItemDrop.ItemData> items = inv.GetAllItems();
                GridRules.ColumnPass pass = new GridRules.ColumnPass(
                    inv, GridPresentation.WatchPlayer(inv), items.Count, inv.m_width);
                if (!_columnsValid || !_columns.Equals(pass))
                {
                    // This only ever grows the width.
                    int cols;
                    int rows;
                    Needed(inv, out cols, out rows);
                    if (cols > inv.m_width) inv.m_width = cols;
                    // Rebuilt with the widened width, so the next refresh compares equal and skips
                    // the recount.
                    _columns = new GridRules.ColumnPass(inv, pass.Revision, items.Count, inv.m_width);
                    _columnsValid = true;
                }
                Layout(gui);
            }

            // Stored size first: the prefab builds fewer columns than a saved inventory may hold.
            [HarmonyPatch(typeof(Player), "Load", new[] { typeof(ZPackage) })]
            [HarmonyPrefix]
            private static void LoadPre(Player __instance)
            {
                if (ForeignSlots.Present) return;
                global::Inventory inv = __instance.GetInventory();
                if (inv.m_width < 12) inv.m_width = 12;
            }

            [HarmonyPatch(typeof(Player), "Load", new[] { typeof(ZPackage) })]
            [HarmonyPostfix]
            private static void LoadPost(Player __instance)
            {
                AfterLoad(__instance);
            }

            [HarmonyPatch(typeof(Player), "SetInventorySize")]
            [HarmonyPrefix]
            private static bool Rows(Player __instance, int rows, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;

                // A slot mod owns the rows key end to end; layering this mod's pocket stacking between it and the
                // game's own write double-applies, and its populated-column clamp would then fight the collapse.
                if (ForeignSlots.Present) return true;
                if (__instance != Player.m_localPlayer) return true;

                // The requested rows are clamped to 0 through 9 before being stored as text in the
                // invrows key.
                rows = Mathf.Clamp(rows, 0, 9);
                __instance.AddUniqueKeyValue("invrows", rows.ToString());
                Apply(__instance, false);
                return false;
            }

            [HarmonyPatch(typeof(Player), "OnSpawned")]
            [HarmonyPrefix]
            private static void Spawning(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                _reported = null;
                _over = null;
            }

            [HarmonyPatch(typeof(Player), "OnSpawned")]
            [HarmonyPostfix]
            private static void Spawned(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // A corrected rows key applies the size itself through SetInventorySize.
                if (!CorrectRows(__instance)) Apply(__instance, false);
                // Apply normally reports already, so this only prints when no Apply reached its
                // report, for example when the inventory surface is unavailable.
                if (_reported == null) Report(__instance, true);
            }

            [HarmonyPatch(typeof(Container), "Load")]
            [HarmonyPrefix]
            private static void ContainerPre(Container __instance, ref int __state)
            {
                global::Inventory inv = __instance.m_inventory;
                __state = inv == null ? 0 : inv.m_width;
                if (inv != null && inv.m_width < 12) inv.m_width = 12;
            }

            // The wider of the previous width and the one every kept item needs is restored.
            [HarmonyPatch(typeof(Container), "Load")]
            [HarmonyPostfix]
            private static void ContainerPost(Container __instance, bool __result, int __state)
            {
                global::Inventory inv = __instance.m_inventory;
                if (inv == null) return;

                if (!__result) { inv.m_width = __state; return; }

                int cols;
                int rows;
                GridSize.Needed(inv, out cols, out rows);
                int want = cols > __state ? cols : __state;
                if (inv.m_width != want)
                {
                    inv.m_width = want;
                    inv.Changed(false, false);
                }
            }

            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.GetBoundItems))]
            [HarmonyPostfix]
            private static void Bound(List<ItemDrop.ItemData> bound)
            {
                bound.RemoveAll(i => i.m_gridPos.x >= 8);
            }

            [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.GetHotbar))]
            [HarmonyPostfix]
            private static void Hotbar(ref List<ItemDrop.ItemData> __result)
            {
                if (__result != null && __result.Exists(i => i != null && i.m_gridPos.x >= 8))
                    __result = __result.FindAll(i => i == null || i.m_gridPos.x < 8);
            }

            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
            [HarmonyPostfix]
            private static void Slots(InventoryGrid __instance)
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null || __instance != gui.m_playerGrid) return;
                GridSize.Scale(__instance);
            }

            // The vanilla grid draws 1-8 itself; these would be the same digits again.
            static readonly System.Collections.Generic.Dictionary<InventoryElement, TMPro.TMP_Text>
                Bindings = new System.Collections.Generic.Dictionary<InventoryElement, TMPro.TMP_Text>();

            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
            [HarmonyPostfix]
            private static void Numbers(InventoryGrid __instance)
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null || __instance != gui.m_playerGrid || __instance.m_elements.Count <= 8) return;

                // The lookup is a child search that would otherwise run for every empty slot on every grid refresh,
                // and only elements swap - never their children - so the answer cannot change while an element stays in place.
                for (int i = 8; i < __instance.GridWidth && i < __instance.m_elements.Count; i++)
                {
                    InventoryElement element = __instance.m_elements[i];
                    TMPro.TMP_Text text;
                    if (!Bindings.TryGetValue(element, out text))
                    {
                        // Cleared once it exceeds 64 entries, so tiles destroyed and rebuilt over
                        // time cannot make the cache grow without end.
                        if (Bindings.Count > 64) Bindings.Clear();
                        Transform t = element.transform.Find("binding");
                        Bindings.Add(element, text = t == null ? null : t.GetComponent<TMPro.TMP_Text>());
                    }
                    if (text != null && text.enabled) text.enabled = false;
                }
            }
        }
    }
}

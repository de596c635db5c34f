using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using TMPro;
using UnityEngine;

namespace CyriBex.Inventory
{
    using Inventory = global::Inventory;

    // The bag is 8 columns wide; the player picks the height. Raising it adds rows at the bottom; lowering
    // refuses while items stand in the rows that would go and says why.
    public static class GridSize
    {
        public static int Width { get { return 8; } }
        public static int Height
        {
            // Reads 4 until Bind and after the ledger teardown; otherwise the slider's float is
            // rounded then clamped, so 5.6 gives 6.
            get { return _height == null ? 4 : GridRules.ClampHeight(Mathf.RoundToInt(_height.Value)); }
        }

        private static Setting<float> _height;
        // True while this code is writing _height itself, so the handler can tell our writes from the player's.
        private static bool _syncing;
        // The height the inventory was last applied at: 0 until the first apply.
        private static int _applied;
        // The player grid's window and the icon pitch it keeps
        private static LayoutState _layout;
        // While set, a change of the height setting leaves the inventory alone.
        internal static bool Hold;

        // The inventory whose size was last set here, and the bounds it had then, for the invalid-item
        // drop scan.
        private static Inventory _dropInventory;
        private static int _dropWidth;
        private static int _dropBagRows;
        private static int _dropRows;

        // The last column and scale passes, so an unchanged grid skips the work.
        private static bool _columnsValid;
        private static bool _scaledValid;
        private static GridRules.ColumnPass _columns;
        private static GridRules.ScalePass _scaled;

        // The HUD food bar's top edge, measured live; the screen fraction is the fallback while it is missing.
        private const float FoodTopShare = 0.22685185f;
        private static Hud _foodHud;
        private static RectTransform _foodBox;
        private static (Vector2, Vector3, Vector3) _foodPlacement;
        private static bool _foodPlaced;
        private static float _foodTop;

        internal static void ClearColumnWatch()
        {
            _columnsValid = false;
            _columns = default(GridRules.ColumnPass);
        }

        internal static void RememberDropBounds(Inventory inventory)
        {
            _dropInventory = inventory;
            _dropWidth = inventory.GetWidth();
            _dropBagRows = Height;
            _dropRows = inventory.GetHeight();
        }

        // Hand the invalid-item scan only the items outside the extra cells GridRules protects in the
        // inventory last sized here; every other inventory is scanned whole.
        private static List<ItemDrop.ItemData> DropCandidates(Inventory inventory)
        {
            List<ItemDrop.ItemData> all = inventory.GetAllItems();
            // Only the inventory last sized through Set gets the filtered list; any other
            // inventory gets GetAllItems unchanged.
            if (!ReferenceEquals(inventory, _dropInventory)) return all;
            return all.FindAll(delegate(ItemDrop.ItemData item)
            {
                return !GridRules.ProtectsExtraCell(true, item.m_gridPos.x, item.m_gridPos.y, _dropWidth, _dropBagRows, _dropRows);
            });
        }

        public static void Init(SettingsPage page, ConfigFile config)
        {
            // The old value under "bag_rows" is migrated before Bind touches that key.
            MigrateHeight(config);
            Bind(page);
            // Subscribed after Bind, since _height is null until then.
            _height.Changed += OnChanged;
            Harmony harmony = new Harmony("exampledev.cyribex.inventory.grid");
            LedgerTrack.Patch(harmony, "inventory grid");
            harmony.PatchAll(typeof(Patches));
            // Resets every static field, so a later Init starts with _applied at 0 and takes the
            // first-apply path.
            Ledger.Add("inventory grid state", delegate()
            {
                BagViewport.Clear(null);
                RestorePitch();
                _height = null;
                _layout = null;
                Hold = false;
                _applied = 0;
                _dropInventory = null;
                _columnsValid = _scaledValid = false;
                _columns = default(GridRules.ColumnPass);
                _scaled = default(GridRules.ScalePass);
            });
        }

        // Once only: the stored height is converted with GridHeight and bound again under the same key
        // with its new default and range.
        internal static void MigrateHeight(ConfigFile config)
        {
            ConfigEntry<bool> done = config.Bind("Migration", "total_inventory_rows", false);
            // Once the flag is saved true, the stored height is never converted again.
            if (done.Value) return;
            ConfigEntry<float> old = config.Bind("Settings", "bag_rows", 3f);
            int migrated = GridRules.GridHeight((int)Math.Round(old.Value));
            // The old definition goes first so the same key can be bound again with the new
            // default and range.
            config.Remove(old.Definition);
            config.Bind("Settings", "bag_rows", 4f, new ConfigDescription("Inventory height",
                new AcceptableValueRange<float>(4f, 8f))).Value = migrated;
            done.Value = true;
            // The converted height and the done flag are saved together.
            config.Save();
        }

        internal static void Bind(SettingsPage page)
        {
            _height = page.Slider("bag_rows", "Inventory height", 4f, 4f, 8f, 1f, SettingPolicy.ServerSync, false);
        }

        // The columns and rows the stored items reach — the floor the grid can't go under.
        internal static void Needed(Inventory inv, out int columns, out int rows)
        {
            columns = 0;
            rows = 0;
            // The Slots band isn't part of the bag: counting it would refuse the bag's own height
            // over the rows that hold it.
            bool banded = Slots.Banded(inv);
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                GridRules.IncludeCell(item.m_gridPos.x, item.m_gridPos.y, banded && Slots.Holds(item), ref columns, ref rows);
            }
        }

        // The rows the game itself recorded for this player under "invrows".
        internal static int VanillaRows(Player p)
        {
            string raw;
            return GridRules.VanillaRows(p.TryGetUniqueKeyValue("invrows", out raw) ? raw : null);
        }

        internal static void Apply(Player p, bool notify)
        {
            Inventory inv = p.GetInventory();
            VanillaRows(p);
            bool local = p == Player.m_localPlayer;

            // Once off, the band leaves the bag before the fit below measures cells it still sits on.
            bool banded = local && Slots.StorageActive;
            if (!banded) Slots.Unband(inv);

            int setting = Height;
            // The pack's rows, read before anything below writes them
            int pack = local ? (_applied > 0 ? Backpack.Rows(p) : Backpack.LoadRows(p)) : 0;
            int bag = BackpackRules.WantedRows(setting, pack);
            // Before the first apply this is int.MaxValue, so any setting counts as lowering: the
            // drain and the grown-setting floor below are skipped, and Sync treats the load as
            // coming from nothing.
            int applied = _applied > 0 ? _applied : int.MaxValue;
            bool lowering = setting < applied;
            if (local && !lowering)
            {
                // a grown setting over a pack bag empties the band before the fit below can check
                // Needed against rows that hold nothing
                Backpack.Drain(inv, bag);
            }

            // The inventory's own height — the banding counts toward it; lowering past it spills, so
            // there the fit sees only the bag and may take the band rows with it, from the bottom up
            int needColumns, needRows;
            Needed(inv, out needColumns, out needRows);
            int asked = Slots.Rows(inv);
            if (local && !lowering && asked > bag)
            {
                // a grown setting: never lower than what the band holds once the bag is at its new height
                asked = Math.Max(bag, needRows);
            }

            GridRules.Size r = GridRules.Resolve(inv.m_width, asked, Width, bag, needColumns, needRows);

            // Banded before Set, at the resolved height, so the total rows below include the band.
            if (banded) Slots.Band(inv, r.Height);

            Set(inv, r.Width, SlotRules.TotalRows(r.Height, banded));
            Slots.EnsureStorage(inv);
            if (banded) Slots.Replan();
            if (local) Layout(InventoryGui.instance);
            Sync(r, applied, setting, pack);

            // A refused raise of height alone says nothing; a refused width, or any refused
            // lowering (the first apply included), shows the message when notify is set.
            if (r.Refused && notify && (r.WidthRefused | lowering))
                p.Message(MessageHud.MessageType.Center, Lang.T("inventory.inventory_not_shrunk_items_are_in_the_slots_that", "Inventory not shrunk: items are in the slots that would go"));
            // Read after Sync, so this is the height as written back, not the one asked for.
            _applied = Height;
            if (local) Backpack.Applied(p, Height, r.Height, BackpackRules.WantedRows(Height, Backpack.Rows(p)));
        }

        // After a load: Apply's steps in its order (pack bag, band, fit, present), fitting from zero to
        // the stored items.
        internal static void AfterLoad(Player p)
        {
            Inventory inv = p.GetInventory();
            int needColumns, needRows;
            Needed(inv, out needColumns, out needRows);

            // a remote player's bag is never banded: only its width follows its items
            if (p != Player.m_localPlayer)
            {
                // Never below eight columns, wider only where stored items stand; the height is
                // left as loaded.
                int width = needColumns > Width ? needColumns : Width;
                if (inv.m_width != width) inv.m_width = width;
                return;
            }

            VanillaRows(p);
            int pack = Backpack.LoadRows(p);
            bool banded = Slots.StorageActive;
            // from 0 toward exactly the stored items' footprint: Resolve's own refusal keeps items in the
            // cells it leaves
            GridRules.Size r = GridRules.Resolve(0, 0, Width, BackpackRules.WantedRows(Height, pack),
                needColumns, banded ? 0 : needRows);

            // Unbanded, the height only grows here: a loaded inventory taller than the resolved
            // height keeps its rows.
            int height = banded ? r.Height : (r.Height > inv.m_height ? r.Height : inv.m_height);
            if (banded) Slots.Band(inv, height);

            int rows = SlotRules.TotalRows(height, banded);
            // Notify only when the shape differs from eight columns or from the rows the load
            // left.
            Set(inv, r.Width, rows, r.Width != Width || rows != inv.m_height);
            Slots.EnsureStorage(inv);
            Layout(InventoryGui.instance);

            // int.MaxValue as the applied height makes this a fit from nothing, as on a first
            // Apply.
            Sync(r, int.MaxValue, Height, pack);
            _applied = Height;
            Backpack.Applied(p, Height, height, BackpackRules.WantedRows(Height, Backpack.Rows(p)));
        }

        private static void Set(Inventory inv, int width, int height, bool notify = true)
        {
            // The drop scan's bounds follow every size set here.
            RememberDropBounds(inv);
            // RememberDropBounds read the old size; the new width and total rows replace it before
            // they are written. _dropBagRows stays the setting's Height, not the resolved height.
            _dropWidth = width;
            _dropRows = height;
            // This returns only after the bounds are recorded, so they follow even a size that did
            // not change.
            if (inv.m_width == width && inv.m_height == height) return;
            inv.m_width = width;
            inv.m_height = height;
            if (notify) inv.Changed(false, false);
        }

        // Write back what happened, so the cfg carries the real height: a height refusal puts back
        // what IS granted, with the pack bag's floor kept.
        private static void Sync(GridRules.Size r, int applied, int asked, int pack)
        {
            // Before Bind or after teardown there is no setting to write to.
            if (_height == null) return;
            _syncing = true;
            try
            {
                if (r.HeightRefused)
                {
                    string err;
                    int wanted = BackpackRules.SettingAfterRefusal(applied, asked, r.Height, pack);
                    // Written only when it differs from what was asked, so an unchanged value does
                    // not fire Changed.
                    if (wanted != asked) _height.TrySetLocal((float)wanted, out err);
                }
            }
            finally
            {
                _syncing = false;
            }
        }

        private static void OnChanged()
        {
            // Our own write-backs are decided already; only a player's own edit may rebuild the inventory.
            if (_syncing || Hold) return;
            // An edit before anyone is loaded has nothing to act on; the next Load applies what's stored.
            Player p = Player.m_localPlayer;
            if (p != null) Apply(p, true);
        }

        // With the three-column layout active, the player grid keeps an icon pitch of 62; a changed
        // pitch is put back and the grid rebuilt.
        private static void Layout(InventoryGui gui)
        {
            if (!Layout3.Active || gui == null || gui.m_playerGrid == null) return;
            // A new InventoryGui instance gets fresh state; the base pitch is always 62.
            if (_layout == null || _layout.Gui != gui) _layout = new LayoutState { Gui = gui, BasePitch = 62f };
            float pitch = _layout.BasePitch;
            // A small tolerance, so float noise does not trigger a rebuild every frame.
            if (Mathf.Abs(gui.m_playerGrid.m_elementSpace - pitch) <= 0.001f) return;
            gui.m_playerGrid.m_elementSpace = pitch;
            gui.m_playerGrid.m_width = -1;
        }

        internal static float FoodTop(out bool measured)
        {
            measured = false;
            Hud hud = Hud.instance;
            // Re-found per Hud instance, and when the cached box has been destroyed (Unity's ==
            // reports it null).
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
                (Vector2, Vector3, Vector3) placement = (box.rect.size, box.position, box.lossyScale);
                // Unity's vector == allows a tiny tolerance, so an unmoved box returns the cached
                // top without reading corners.
                if (_foodPlaced && placement == _foodPlacement) return _foodTop;
                box.GetWorldCorners(FoodCorners);
                _foodPlacement = placement;
                _foodPlaced = true;
                // Corner 1 is the top-left, so this is the box's top edge, never below 0.
                return _foodTop = Mathf.Max(0f, FoodCorners[1].y);
            }
            // For example, a 1080-pixel-high screen gives about 245.
            return Screen.height * FoodTopShare;
        }

        // Every element of the player grid at unit scale, once per changed grid.
        private static void Scale(InventoryGrid grid)
        {
            LayoutState layout = _layout;
            // Only the player grid that Layout recorded is scaled; before Layout runs, nothing is.
            if (layout == null || layout.Gui == null || !ReferenceEquals(grid, layout.Gui.m_playerGrid)) return;
            int count = grid.m_elements.Count;
            // A rebuild that replaces elements changes the count or the last element, so it counts
            // as a new grid.
            GridRules.ScalePass pass = new GridRules.ScalePass(grid, count, count > 0 ? grid.m_elements[count - 1] : null);
            if (_scaledValid && _scaled.Equals(pass)) return;
            _scaled = pass;
            _scaledValid = true;
            Vector3 one = Vector3.one;
            foreach (InventoryElement element in grid.m_elements)
            {
                RectTransform rect = (RectTransform)element.transform;
                // Written only when different, so unchanged transforms are not touched.
                if (rect.localScale != one) rect.localScale = one;
            }
        }

        internal static void RestorePresentation()
        {
            BagViewport.Clear(null);
            RestorePitch();
            _layout = null;
        }

        private static void RestorePitch()
        {
            // Cleared first, so the next Scale runs in full even when the pitch cannot be restored
            // below.
            _scaledValid = false;
            _scaled = default(GridRules.ScalePass);
            LayoutState layout = _layout;
            if (layout == null || layout.Gui == null || layout.Gui.m_playerGrid == null || layout.BasePitch <= 0f) return;
            InventoryGrid grid = layout.Gui.m_playerGrid;
            grid.m_elementSpace = layout.BasePitch;
            grid.m_width = -1;
            foreach (InventoryElement element in grid.m_elements)
            {
                // Destroyed elements are skipped.
                if (element != null) element.transform.localScale = Vector3.one;
            }
        }

        // A text report of the grid's size and where the inventory window's parts sit on screen.
        internal static string Dump()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "no player";
            Inventory inv = p.GetInventory();
            int needColumns, needRows;
            Needed(inv, out needColumns, out needRows);
            InventoryGui gui = InventoryGui.instance;
            StringBuilder sb = new StringBuilder();
            sb.Append("grid inv=").Append(inv.m_width).Append('x').Append(Slots.Rows(inv)).Append(Slots.Active ? "+band" : "")
                .Append(" setting=").Append(Width).Append('x').Append(Height)
                .Append(" rows=").Append(VanillaRows(p))
                .Append(" needed=").Append(needColumns).Append('x').Append(needRows)
                .Append(" slots=").Append(inv.GetEmptySlots() + inv.NrOfItems()).Append('\n');
            // Without the GUI only the size line is returned, with its trailing newline trimmed.
            if (gui == null) return sb.ToString().TrimEnd();

            InventoryGrid grid = gui.m_playerGrid;
            RectTransform window = gui.m_player;
            sb.Append("rect window ").Append(Box(window)).Append(" pivot ").Append(window.pivot.x.ToString("0.##")).Append('\n');
            sb.Append("rect chest ").Append(Box(gui.m_container)).Append(" parent ")
                .Append(gui.m_container.parent == window ? "window" : gui.m_container.parent.name).Append('\n');
            sb.Append("rect grid ").Append(Box((RectTransform)grid.transform)).Append('\n');
            if (gui.m_crafting != null)
                sb.Append("rect crafting ").Append(Box(gui.m_crafting)).Append(" overlap=").Append(Overlap(window, gui.m_crafting)).Append('\n');
            // The cast through object gives null when the info panel is not a RectTransform.
            RectTransform info = (object)gui.m_infoPanel as RectTransform;
            if (info != null)
                sb.Append("rect info ").Append(Box(info)).Append(" overlap=").Append(Overlap(window, info)).Append('\n');

            Vector3[] chest = new Vector3[4];
            gui.m_container.GetWorldCorners(chest);
            sb.Append("chest overlapsWindow=").Append(Overlap(window, gui.m_container))
                .Append(" bottomOffScreen=").Append(chest[0].y < 0f)
                .Append(" screen=").Append(Screen.width).Append('x').Append(Screen.height).Append('\n');

            bool measured;
            float foodTop = FoodTop(out measured);
            LayoutState layout = _layout;
            sb.Append("fit pitch=").Append(grid.m_elementSpace.ToString("0.##"))
                .Append(" base=").Append((layout == null || layout.BasePitch <= 0f ? grid.m_elementSpace : layout.BasePitch).ToString("0.##"))
                .Append(" scale=").Append(1f.ToString("0.###"))
                .Append(" foodTop=").Append(foodTop.ToString("0"))
                .Append(" source=").Append(measured ? "hud" : "fallback")
                .Append(" chestBottom=").Append(chest[0].y.ToString("0"))
                .Append(" chestAboveFood=").Append(chest[0].y >= foodTop)
                .Append(" chestOnScreen=").Append(chest[0].y >= 0f && chest[1].y <= Screen.height).Append('\n');

            RectTransform background = window.Find("Bkg") as RectTransform;
            bool fits = true;
            int elements = 0;
            if (background != null)
            {
                Vector3[] outer = new Vector3[4];
                Vector3[] inner = new Vector3[4];
                background.GetWorldCorners(outer);
                foreach (InventoryElement element in grid.m_elements)
                {
                    elements++;
                    ((RectTransform)element.transform).GetWorldCorners(inner);
                    // Half a unit of slack, so rounding at the background's edge does not count as
                    // overflow.
                    if (inner[0].x < outer[0].x - 0.5f || inner[2].x > outer[2].x + 0.5f ||
                        inner[0].y < outer[0].y - 0.5f || inner[2].y > outer[2].y + 0.5f)
                        fits = false;
                }
                sb.Append("rect bkg ").Append(Box(background)).Append('\n');
            }
            sb.Append("elements=").Append(elements).Append(" fits=").Append(fits).Append(" window=").Append(window.gameObject.activeInHierarchy);
            return sb.ToString();
        }

        private static string Box(RectTransform rect)
        {
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return corners[0].x.ToString("0") + "," + corners[0].y.ToString("0") + " - " + corners[2].x.ToString("0") + "," + corners[2].y.ToString("0");
        }

        private static bool Overlap(RectTransform first, RectTransform second)
        {
            // An inactive rect never overlaps.
            if (!first.gameObject.activeInHierarchy || !second.gameObject.activeInHierarchy) return false;
            Vector3[] a = new Vector3[4];
            Vector3[] b = new Vector3[4];
            first.GetWorldCorners(a);
            second.GetWorldCorners(b);
            // Strict comparisons: rects that only share an edge do not overlap.
            return a[0].x < b[2].x && b[0].x < a[2].x && a[0].y < b[2].y && b[0].y < a[2].y;
        }

        private static readonly Vector3[] FoodCorners = new Vector3[4];

        /// <summary>
        /// The GUI whose player grid this code tracks, with the pitch it puts back.
        /// </summary>
        private sealed class LayoutState
        {
            public InventoryGui Gui;
            public float BasePitch;
        }

        // The game hooks that keep the grid's size and presentation.
        private static class Patches
        {
            // The invalid-item drop's one inventory enumeration goes through DropCandidates.
            [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> InvalidDrops(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                System.Reflection.MethodInfo all = AccessTools.Method(typeof(Inventory), "GetAllItems");
                int count = 0;
                foreach (CodeInstruction instruction in code)
                {
                    if (!instruction.Calls(all)) continue;
                    // The Inventory the original call was made on is already on the stack, so it
                    // becomes DropCandidates' one argument; Call replaces Callvirt because the new
                    // target is static.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(GridSize), "DropCandidates");
                    count++;
                }
                // A changed build's inventory enumeration must not pass silently: drops would run over a
                // list the mod never saw, and nothing else would name the cause.
                if (count != 1) throw new InvalidOperationException("Invalid-item scan changed; expected one inventory enumeration");
                return code;
            }

            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First + 1)]
            private static void OccupiedColumns(InventoryGrid __instance)
            {
                InventoryGui gui = InventoryGui.instance;
                Inventory inv = __instance.m_inventory;
                Player p = Player.m_localPlayer;
                if (gui == null || p == null || __instance != gui.m_playerGrid || !ReferenceEquals(inv, p.GetInventory())) return;
                List<ItemDrop.ItemData> items = inv.GetAllItems();
                GridRules.ColumnPass column = new GridRules.ColumnPass(inv, GridPresentation.WatchPlayer(inv),
                    items.Count, inv.m_width);
                if (!_columnsValid || !_columns.Equals(column))
                {
                    int columns, rows;
                    Needed(inv, out columns, out rows);
                    // Only widens: the player grid never narrows here.
                    if (columns > inv.m_width) inv.m_width = columns;
                    // The key is rebuilt with the widened width, so the next frame matches it and
                    // skips the scan.
                    _columns = new GridRules.ColumnPass(inv, column.Revision, items.Count, inv.m_width);
                    _columnsValid = true;
                }

                Layout(gui);
            }

            // Widen before the load, so the game's loader keeps items standing in the extra columns.
            [HarmonyPatch(typeof(Player), "Load", new Type[] { typeof(ZPackage) })]
            [HarmonyPrefix]
            private static void LoadPre(Player __instance)
            {
                Inventory inv = __instance.GetInventory();
                if (inv.m_width < 12) inv.m_width = 12;
            }

            // After the load: refit to the stored items and present.
            [HarmonyPatch(typeof(Player), "Load", new Type[] { typeof(ZPackage) })]
            [HarmonyPostfix]
            private static void LoadPost(Player __instance)
            {
                AfterLoad(__instance);
            }

            // The game's own row changes for the local player: recorded under "invrows", folded into the
            // height setting, then applied.
            [HarmonyPatch(typeof(Player), "SetInventorySize")]
            [HarmonyPrefix]
            private static bool Rows(Player __instance, int rows, bool __runOriginal = true)
            {
                // Another prefix has already skipped the original, so this one also does nothing
                // and keeps it skipped.
                if (!__runOriginal) return false;
                // Other players go through the game's own method.
                if (__instance != Player.m_localPlayer) return true;

                // record the rows where a Load reads them back
                rows = Mathf.Clamp(rows, 0, 9);
                string before;
                // The previous record is read before it is overwritten, because TotalRows folds
                // the change from old to new into the height.
                string old = __instance.TryGetUniqueKeyValue("invrows", out before) ? before : null;
                __instance.AddUniqueKeyValue("invrows", rows.ToString());
                int total = GridRules.TotalRows(Height, old, rows);
                // Written only when it differs, under _syncing, so OnChanged does not apply a
                // second time; the Apply below is the only one.
                if (total != Height && _height != null)
                {
                    _syncing = true;
                    try
                    {
                        string err;
                        _height.TrySetLocal((float)total, out err);
                    }
                    finally
                    {
                        _syncing = false;
                    }
                }
                Apply(__instance, false);
                // The game's own SetInventorySize never runs for the local player.
                return false;
            }

            // The local player's inventory is applied once more when it spawns.
            [HarmonyPatch(typeof(Player), "OnSpawned")]
            [HarmonyPostfix]
            private static void Spawned(Player __instance)
            {
                if (__instance == Player.m_localPlayer) Apply(__instance, false);
            }

            // Container.Load: widen before the game's loader runs, remembering the width it had.
            [HarmonyPatch(typeof(Container), "Load")]
            [HarmonyPrefix]
            private static void ContainerPre(Container __instance, ref int __state)
            {
                Inventory inv = __instance.m_inventory;
                __state = inv == null ? 0 : inv.m_width;
                // wide enough that the loader keeps every stored column
                if (inv != null && inv.m_width < 12) inv.m_width = 12;
            }

            [HarmonyPatch(typeof(Container), "Load")]
            [HarmonyPostfix]
            private static void ContainerPost(Container __instance, bool __result, int __state)
            {
                Inventory inv = __instance.m_inventory;
                if (inv == null) return;
                if (!__result)
                {
                    // A failed load puts back the width it had before the prefix; 0 when there was
                    // no inventory then.
                    inv.m_width = __state;
                    return;
                }
                // fit to what was loaded: the former width, or wider where items stand beyond it
                int need, rows;
                Needed(inv, out need, out rows);
                // Never narrower than before the load. For example, former width 8 with items
                // reaching 10 columns gives 10.
                int want = need > __state ? need : __state;
                if (inv.m_width != want)
                {
                    inv.m_width = want;
                    inv.Changed(false, false);
                }
            }

            // Items beyond the bag's eight columns are never bound.
            [HarmonyPatch(typeof(Inventory), "GetBoundItems")]
            [HarmonyPostfix]
            private static void Bound(List<ItemDrop.ItemData> bound)
            {
                // The list is changed in place; x counts from 0, so 8 is the ninth column.
                bound.RemoveAll(delegate(ItemDrop.ItemData i) { return i.m_gridPos.x >= 8; });
            }

            // Items beyond the bag's eight columns never count for the hotbar.
            [HarmonyPatch(typeof(Inventory), "GetHotbar")]
            [HarmonyPostfix]
            private static void Hotbar(ref List<ItemDrop.ItemData> __result)
            {
                if (__result == null) return;
                // The Exists check avoids a new list when nothing stands past column eight; null
                // entries are kept.
                if (!__result.Exists(delegate(ItemDrop.ItemData i)
                {
                    return i != null && i.m_gridPos.x >= 8;
                })) return;
                __result = __result.FindAll(delegate(ItemDrop.ItemData i)
                {
                    return i == null || i.m_gridPos.x < 8;
                });
            }

            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
            [HarmonyPostfix]
            private static void Slots(InventoryGrid __instance)
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null || __instance != gui.m_playerGrid) return;
                Scale(__instance);
            }

            // The elements past the eighth column show no key binding label.
            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
            [HarmonyPostfix]
            private static void Numbers(InventoryGrid __instance)
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null || __instance != gui.m_playerGrid || __instance.m_elements.Count <= 8) return;
                // Only element indices 8 up to GridWidth are visited.
                for (int x = 8; x < __instance.GridWidth && x < __instance.m_elements.Count; x++)
                {
                    InventoryElement element = __instance.m_elements[x];
                    TMP_Text bind;
                    if (!Bindings.TryGetValue(element, out bind))
                    {
                        if (Bindings.Count > 64) Bindings.Clear(); // rebuilds' elements; dead keys are harmless until then
                        Transform found = element.transform.Find("binding");
                        // A missing label is cached as null, so Find is not repeated for that
                        // element.
                        Bindings[element] = found == null ? null : found.GetComponent<TMP_Text>();
                        bind = Bindings[element];
                    }
                    if (bind != null && bind.enabled) bind.enabled = false;
                }
            }

            // Each element's binding label, looked up once.
            private static readonly Dictionary<InventoryElement, TMP_Text> Bindings = new Dictionary<InventoryElement, TMP_Text>();
        }
    }
}

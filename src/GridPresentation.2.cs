/*
 * Restyles the stock inventory grids through Harmony patches: after each grid GUI update it lays
 * out the player cells again, moves stack-count texts into a footer, and keeps gamepad selection,
 * hovering and tooltips on visible cells. Each pass builds a value key (CountPass or CellPass)
 * that carries a revision from a gate watching the inventory's change event. When the key equals
 * the last stored one, the work is skipped. Static maps (Looks, EmptyFrames, Selections,
 * HoverCells) tie vanilla UI objects to added state, and they are pruned as that state goes stale.
 * Init installs the patches and registers a teardown that restores vanilla styles and empties the
 * caches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using CyriBex.Core;
namespace CyriBex.Inventory
{

internal static class GridPresentation
{
	/// <summary>
	/// Cache identity is (inventory identity, revision under that watcher).
	/// </summary>
	static readonly GridPresentationRules.RevisionGate<global::Inventory> Gate = new(
		(inv, handler) => inv.m_onChanged += handler,
		(inv, handler) => inv.m_onChanged -= handler);

	/// <summary>
	/// Maps each styled count text to its CountLook so later passes skip GetComponent; entries
	/// whose text was destroyed are pruned at the end of Counts.
	/// </summary>
	static readonly Dictionary<TMP_Text, CountLook> Looks = new();
	/// <summary>
	/// Scratch list of stack sizes per element index, refilled on each count pass.
	/// </summary>
	static readonly List<int> Stacks = new();
	/// <summary>
	/// Scratch list of the item per element index, refilled on each cell pass.
	/// </summary>
	static readonly List<ItemDrop.ItemData> CellItems = new();
	/// <summary>
	/// Collects dead Looks keys first, because removing entries while enumerating a Dictionary
	/// throws.
	/// </summary>
	static readonly List<TMP_Text> Dead = new();
	/// <summary>
	/// Incremented on every PanelLook.Changed and carried in CellPass, so a theme change forces a
	/// cell rebuild.
	/// </summary>
	static int _themeRevision = 1;
	/// <summary>
	/// These flags, not the stored key's default value, decide whether a stored key may be compared
	/// with a new one.
	/// </summary>
	static bool _playerCountsValid;
	static bool _containerCountsValid;
	static bool _cellsValid;
	static GridPresentationRules.CountPass _playerCounts;
	static GridPresentationRules.CountPass _containerCounts;
	static GridPresentationRules.CellPass _cells;
	static void OnThemeChanged() => _themeRevision++;

	internal static int WatchPlayer(global::Inventory inv) => Gate.WatchPlayer(inv);
	static int WatchContainer(global::Inventory inv) => Gate.WatchContainer(inv);
	/// <summary>
	/// Dropping the container watch also invalidates the container count key, so the next container
	/// update restyles instead of matching a key built under the old revision.
	/// </summary>
	internal static void ClearContainerWatch()
	{
		Gate.ClearContainer();
		_containerCountsValid = false;
		_containerCounts = default;
	}
	// Drop every cached stack key and per-frame scratch object reference with the gate.
	internal static void ClearWatches()
	{
		// Returns early when nothing is watched or cached, so repeated calls cost almost nothing.
		if (Gate.WatchedPlayer == null && Gate.WatchedContainer == null && !_playerCountsValid
			&& !_containerCountsValid && !_cellsValid)
			return;
		Gate.ClearAll();
		// Selection memos hold inventory references, so they are released together with the
		// watches.
		Selections.Clear();
		_playerCountsValid = _containerCountsValid = _cellsValid = false;
		_playerCounts = _containerCounts = default;
		_cells = default;
		GridSize.ClearColumnWatch();
	}

	// Return the vanilla texts to the styles vanilla gave them. The added
	// components are removed as well.
	private static void Restore(InventoryGrid grid)
	{
		// The count key of the grid being restored is invalidated so a later active pass restyles
		// it; an unrecognised grid invalidates both keys.
		InventoryGui gui = InventoryGui.instance;
		if (gui != null && grid == gui.m_playerGrid)
			_playerCountsValid = false;
		else if (gui != null && grid == gui.ContainerGrid)
			_containerCountsValid = false;
		else
			_playerCountsValid = _containerCountsValid = false;
		if (Looks.Count == 0)
			return;
		for (int i = 0; i < grid.m_elements.Count; i++)
		{
			InventoryElement el = grid.m_elements[i];
			TMP_Text text = el != null ? el.m_amount : null;
			CountLook look = text != null ? text.GetComponent<CountLook>() : null;
			if (look == null)
				continue;
			// The saved values live on the component, so they are written back before it is
			// destroyed.
			look.Restore();
			Looks.Remove(text);
			UnityEngine.Object.Destroy(look);
		}
	}

	// Remember the vanilla look, then fit the count into a footer along the
	// bottom edge of the cell.
	static CountLook Style(TMP_Text text)
	{
		// Anchors 0..1 on x and 0 on y, with offsets (5,3) and (-5,21), give a strip 18 units
		// tall, 5 units in from each side and 3 above the bottom edge, where the text auto-sizes
		// between 12 and 14.
		RectTransform rect = text.rectTransform;
		CountLook look = text.gameObject.AddComponent<CountLook>();
		look.Text = text;
		look.Font = text.font;
		look.Size = text.fontSize;
		look.Auto = text.enableAutoSizing;
		look.Min = text.fontSizeMin;
		look.Max = text.fontSizeMax;
		look.Align = text.alignment;
		look.Overflow = text.overflowMode;
		look.AnchorMin = rect.anchorMin;
		look.AnchorMax = rect.anchorMax;
		look.Pivot = rect.pivot;
		look.Pos = rect.anchoredPosition;
		look.RectSize = rect.sizeDelta;
		text.enableAutoSizing = true;
		text.fontSizeMin = 12f;
		text.fontSizeMax = text.fontSize = 14f;
		text.alignment = TextAlignmentOptions.BottomRight;
		text.overflowMode = TextOverflowModes.Truncate;
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = new Vector2(1f, 0f);
		rect.pivot = new Vector2(0.5f, 0f);
		rect.offsetMin = new Vector2(5f, 3f);
		rect.offsetMax = new Vector2(-5f, 21f);
		return look;
	}

	/// <summary>
	/// Styles and fills the count texts of one grid when active and restores them when not; the
	/// whole pass is skipped when the CountPass key is unchanged.
	/// </summary>
	static void Counts(InventoryGrid grid, bool active)
	{
		if (!active) { Restore(grid); return; }
		if (grid.m_inventory == null) return;
		int e = grid.m_elements.Count;
		int width = grid.m_inventory.GetWidth();
		var items = grid.m_inventory.GetAllItems();
		bool player = InventoryGui.instance != null && grid == InventoryGui.instance.m_playerGrid;
		int revision = player ? WatchPlayer(grid.m_inventory) : WatchContainer(grid.m_inventory);
		// The key includes the last element, so a rebuilt element list of the same length still
		// differs, and the body font, so a font change restyles.
		var count = new GridPresentationRules.CountPass(grid, grid.m_inventory, revision, items.Count, width, e,
			e > 0 ? grid.m_elements[e - 1] : null, Theme.BodyFont);
		if (player ? (_playerCountsValid && _playerCounts.Equals(count))
			: (_containerCountsValid && _containerCounts.Equals(count)))
			return;
		if (player) { _playerCounts = count; _playerCountsValid = true; }
		else { _containerCounts = count; _containerCountsValid = true; }

		Stacks.Clear();
		// Every cell starts at zero, so cells without an item get a stack of 0.
		for (int s = 0; s < e; s++) Stacks.Add(0);
		foreach (ItemDrop.ItemData item in items)
		{
			// Element maps a grid position to an element index; a negative result means no cell,
			// and that item is skipped.
			int i = GridPresentationRules.Element(item.m_gridPos.x, item.m_gridPos.y, width, e);
			if (i >= 0)
				Stacks[i] = item.m_stack;
		}
		for (int i = 0; i < e; i++)
		{
			InventoryElement element = grid.m_elements[i];
			TMP_Text text = element != null ? element.m_amount : null;
			if (text == null)
				continue;
			if (!Looks.TryGetValue(text, out CountLook look) || look == null)
			{
				// Falls back to a CountLook already on the text, e.g. one that outlived a cleared
				// Looks, before adding a new one.
				look = text.GetComponent<CountLook>();
				if (look == null) look = Style(text);
				Looks[text] = look;
			}

			// The element's own position is mapped the same way, so each stack follows its cell
			// rather than the list order.
			int index = GridPresentationRules.Element(element.Position.x, element.Position.y, width, e);
			int stack = index >= 0 ? Stacks[index] : 0;
			// CountText gets the stack, then decides from the current text what to write.
			look.Count.Stack(stack);
			string value = look.Count.Write(text.text);
			// A null result leaves the known text.
			if (value != null)
				text.text = value;
			// Set only when different, to avoid needless text updates.
			if (text.font != Theme.BodyFont)
				text.font = Theme.BodyFont;
		}
		// Pruning runs only past a threshold; with 40 elements that is more than 208 entries.
		// Destroyed Unity objects compare equal to null, which is how dead keys are found.
		if (Looks.Count > e * 2 + 128)
		{
			Dead.Clear();
			foreach (var kv in Looks)
				if (kv.Key == null) Dead.Add(kv.Key);
			foreach (TMP_Text text in Dead) Looks.Remove(text);
			Dead.Clear();
		}
	}

	// Replaces vanilla's cell text writes: a styled count shows its own text.
	internal static void CellText(TMP_Text text, string value)
	{
		// Stands in for vanilla's text setter: a text with a live CountLook shows Count.Shown
		// instead of vanilla's value, and the write happens only when the text changes.
		if (Looks.Count > 0 && text != null && Looks.TryGetValue(text, out CountLook look) && look != null)
			value = look.Count.Shown;
		if (text.text != value) text.text = value;
	}

	// OnHoverStart has no element argument. Bind each tooltip to its containing
	// element once, then cache the cell.
	sealed class HoverCell
	{
		public InventoryGrid Grid;
		public InventoryElement Element;
		public int Index;
		/// <summary>
		/// The grid may rebuild its element list, so a cached cell counts only while its index
		/// still holds the same element.
		/// </summary>
		public bool Valid => Grid != null && Element != null && Index < Grid.m_elements.Count
			&& Grid.m_elements[Index] == Element;
	}

	/// <summary>
	/// Weak keys keep tooltips collectable; the field is not readonly so the teardown can replace
	/// the whole table.
	/// </summary>
	static ConditionalWeakTable<UITooltip, HoverCell> HoverCells = new();

	/// <summary>
	/// Resolves a tooltip to its grid cell from the cache, dropping a stale entry, or by walking up
	/// the hierarchy; null when the tooltip is not an element's own tooltip.
	/// </summary>
	static HoverCell TooltipCell(UITooltip tooltip)
	{
		if (HoverCells.TryGetValue(tooltip, out HoverCell cached))
		{
			if (cached.Valid && cached.Element.m_tooltip == tooltip)
				return cached;
			HoverCells.Remove(tooltip);
		}
		InventoryElement element = tooltip.GetComponentInParent<InventoryElement>();
		if (element == null || element.m_tooltip != tooltip)
			return null;
		InventoryGrid grid = element.GetComponentInParent<InventoryGrid>();
		if (grid == null)
			return null;
		var position = element.Position;
		// Row-major index: width 8 and position (3,2) give 19, which must hold this very element
		// or the lookup fails.
		int index = position.y * grid.m_width + position.x;
		if (index < 0 || index >= grid.m_elements.Count || grid.m_elements[index] != element)
			return null;
		var cell = new HoverCell { Grid = grid, Element = element, Index = index };
		HoverCells.Add(tooltip, cell);
		return cell;
	}

	// Selection memos, one per inventory.
	static readonly Dictionary<global::Inventory, SelectionCells> Selections = new();
	/// <summary>
	/// Holds per-inventory predicates over flat cell indices for the selection searches.
	/// </summary>
	sealed class SelectionCells
	{
		readonly global::Inventory _inventory;
		internal readonly Func<int, bool> Projected;
		internal readonly Func<int, bool> Equipped;
		internal SelectionCells(global::Inventory inventory)
		{
			_inventory = inventory;
			// Allocated once per inventory; selection scans run on input hover
			// and per rebuild, so shared delegates replace a fresh capture each.
			Projected = IsProjected;
			Equipped = IsEquipped;
		}
		/// <summary>
		/// A cell is projected when it holds no panel item and lies in the first Rows*width cells
		/// or is occupied; with width 8 and 2 rows, index 10 counts if it holds no panel item,
		/// while index 20 counts only when it holds an item that is not a panel item.
		/// </summary>
		bool IsProjected(int index)
		{
			int width = _inventory.GetWidth();
			ItemDrop.ItemData item = _inventory.GetItemAt(index % width, index / width);
			return !Slots.PanelItem(item) && (index < Slots.Rows(_inventory) * width || item != null);
		}
		bool IsEquipped(int index)
		{
			int width = _inventory.GetWidth();
			ItemDrop.ItemData item = _inventory.GetItemAt(index % width, index / width);
			return item != null && item.m_equipped;
		}
	}

	static InventoryGrid _selectionGrid;
	/// <summary>
	/// Together with _selectionGrid, this lets the next pass tell whether the cursor moved
	/// backward.
	/// </summary>
	static int _selection = -1;  // flat player-inventory index of the stored selection

	/// <summary>
	/// Placeholder frames drawn over hidden backpack cells, one per element.
	/// </summary>
	static readonly Dictionary<InventoryElement, RectTransform> EmptyFrames = new();
	/// <summary>
	/// Scratch list of elements whose frame is destroyed after the pass.
	/// </summary>
	static readonly List<InventoryElement> Retired = new();

	static class Patches
	{
		[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
		[HarmonyTranspiler]
		static IEnumerable<CodeInstruction> RootSize(IEnumerable<CodeInstruction> instructions)
		{
			MethodInfo native = AccessTools.Method(typeof(RectTransform), nameof(RectTransform.SetSizeWithCurrentAnchors));
			MethodInfo replacement = AccessTools.Method(typeof(BagViewport), nameof(BagViewport.SizeRoot));
			MethodInfo nativeText = AccessTools.PropertySetter(typeof(TMP_Text), nameof(TMP_Text.text));
			MethodInfo cellText = AccessTools.Method(typeof(GridPresentation), nameof(CellText));
			int sizes = 0;
			int texts = 0;
			foreach (CodeInstruction instruction in instructions)
			{
				if (instruction.Calls(native))
				{
					// The arguments stay on the stack; the viewport sizes the root instead.
					instruction.opcode = OpCodes.Call;
					instruction.operand = replacement;
					sizes++;
				}
				else if (instruction.Calls(nativeText))
				{
					instruction.opcode = OpCodes.Call;
					instruction.operand = cellText;
					texts++;
				}
				yield return instruction;
			}
			// Fail visibly when the vanilla method no longer matches.
			if (sizes != 1 || texts != 3)
				throw new InvalidOperationException($"Grid presentation: expected one root size call and three cell text writes, found {sizes} and {texts}");
		}

		/// <summary>
		/// Moves the gamepad selection of the player grid onto a visible cell.
		/// False when there is no such cell.
		/// </summary>
		static bool SelectVisible(InventoryGrid grid)
		{
			// Returns true, which lets vanilla run, for anything but the player grid with an
			// inventory.
			InventoryGui gui = InventoryGui.instance;
			if (gui == null || grid != gui.m_playerGrid || grid.m_inventory == null)
				return true;
			var inventory = grid.m_inventory;
			if (!Selections.TryGetValue(inventory, out SelectionCells cells))
				Selections.Add(inventory, cells = new SelectionCells(inventory));
			if (Slots.Banded(inventory))
			{
				int flat = grid.m_selected.y * inventory.GetWidth() + grid.m_selected.x;
				// A flat index below the last stored one on the same grid searches backward;
				// stored 12, now 11 gives -1.
				int direction = _selectionGrid == grid && flat < _selection ? -1 : 1;
				// A negative result means no projected cell exists, and false then skips vanilla.
				int next = GridPresentationRules.SelectProjected(flat, grid.m_elements.Count,
					cells.Projected, direction);
				if (next < 0) return false;
				_selectionGrid = grid;
				_selection = next;
				grid.m_selected = new Vector2i(next % inventory.GetWidth(), next / inventory.GetWidth());
				return true;
			}
			// Without the layout, vanilla selection is left alone.
			if (!Layout3.Active)
				return true;
			int width = inventory.GetWidth();
			int selected = GridPresentationRules.SelectVisible(grid.m_selected.y * width
				+ grid.m_selected.x, width, inventory.GetHeight(), cells.Equipped);
			if (selected < 0) return false;  // nothing visible: no up/down row either
			grid.m_selected = new Vector2i(selected % width, selected / width);
			return true;
		}

		[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGamepad))]
		[HarmonyPrefix]
		static bool Gamepad(InventoryGrid __instance, bool __runOriginal = true)
		{
			// When another prefix has already skipped the original, it stays skipped.
			if (!__runOriginal)
				return false;
			return SelectVisible(__instance);
		}

		[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.GetGamepadSelectedElement))]
		[HarmonyPrefix]
		static void SelectedElement(InventoryGrid __instance) => SelectVisible(__instance);

		// Also scroll the selected row into view.
		[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.GetGamepadSelectedItem))]
		[HarmonyPrefix]
		static void SelectedItem(InventoryGrid __instance)
		{
			SelectVisible(__instance);
			BagViewport.RevealSelection(__instance);
		}

		// Cell actions run only where the viewport allows them.
		[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
		[HarmonyPrefix]
		[HarmonyPriority(904)]
		static bool CellAction(InventoryGrid grid, Vector2i pos, bool __runOriginal = true)
			=> __runOriginal && BagViewport.CanAct(grid, pos);

		[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
		[HarmonyPrefix]
		[HarmonyPriority(904)]
		static bool CellUse(InventoryGrid grid, Vector2i pos, bool __runOriginal = true)
			=> __runOriginal && BagViewport.CanAct(grid, pos);

		// The viewport may consume the scroll event itself.
		[HarmonyPatch(typeof(ScrollRect), nameof(ScrollRect.OnScroll))]
		[HarmonyPrefix]
		static bool Scroll(ScrollRect __instance, PointerEventData __0, bool __runOriginal = true)
			=> __runOriginal && !BagViewport.Scroll(__instance, __0);

		// Refresh the root after vanilla resets the view. See BagViewport.RefreshRoot.
		[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.ResetView))]
		[HarmonyPostfix]
		static void ResetView(InventoryGrid __instance) => BagViewport.RefreshRoot(__instance);

		[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
		[HarmonyPostfix]
		static void Update(InventoryGrid __instance, Player player)
		{
			// Runs after vanilla has laid out the grid: counts apply to both grids, cell placement
			// to the container, and the rest only to the player grid.
			BagViewport.RefreshRoot(__instance);
			InventoryGui gui = InventoryGui.instance;
			if (gui != null && (__instance == gui.m_playerGrid || __instance == gui.ContainerGrid))
				Counts(__instance, Layout3.Active);
			if (gui != null && __instance == gui.ContainerGrid)
				ChestPanel.PlaceCells(__instance);
			if (gui == null || __instance != gui.m_playerGrid || player == null)
				return;
			global::Inventory inventory = player.GetInventory();
			InventoryGrid grid = __instance;
			bool active = Layout3.Active;
			bool backpack = active && !Slots.Banded(inventory);
			bool storage = Slots.Banded(inventory);
			int origin = Slots.Rows(inventory) * inventory.GetWidth();
			List<ItemDrop.ItemData> items = inventory.GetAllItems();
			int count = grid.m_elements.Count;
			CyriBex.Core.SlotCounts counts = Slots.Counts;
			// The key covers the inventory revision, layout flags, slot counts, theme, worn extras
			// and every equipped slot, so any of them changing forces a rebuild.
			var key = new GridPresentationRules.CellPass(grid, player, inventory, WatchPlayer(inventory),
				items.Count, inventory.GetWidth(), count,
				count > 0 ? grid.m_elements[count - 1] : null, grid.m_elementSpace, origin,
				GridPresentationRules.CellPass.PackFlags(active, backpack, storage, Slots.Active,
					Slots.StorageActive, EquipmentPanel.Enabled, PackAvailability.Enabled,
					HandEquipment.Current.Enabled), counts.Food, counts.Mead, counts.Ammo,
				WornExtras.Version, GridPresentation._themeRevision, player.m_helmetItem, player.m_chestItem, player.m_legItem,
				player.m_shoulderItem, player.m_utilityItem, player.m_trinketItem,
				player.m_rightItem, player.m_leftItem, player.m_hiddenRightItem,
				player.m_hiddenLeftItem, player.m_ammoItem);
			if (_cellsValid && _cells.Equals(key))
			{
				// Nothing changed; still keep the selection in view.
				BagViewport.RevealSelection(grid);
				return;
			}
			_cells = key;
			_cellsValid = true;
			int slot = 0;
			CellItems.Clear();
			// Filled with nulls so every element index has an entry.
			for (int i = 0; i < count; i++) CellItems.Add(null);
			foreach (ItemDrop.ItemData item in items)
			{
				// The first item in GetAllItems order that claims a cell keeps it.
				int index = GridPresentationRules.Element(item.m_gridPos.x, item.m_gridPos.y,
					inventory.GetWidth(), CellItems.Count);
				if (index >= 0 && CellItems[index] == null)
					CellItems[index] = item;
			}
			for (int i = 0; i < grid.m_elements.Count; i++)
			{
				int r = i / inventory.GetWidth();
				int c = i % inventory.GetWidth();
				InventoryElement element = grid.m_elements[i];
				ItemDrop.ItemData item = CellItems[i];
				// In storage mode ProjectCell consumes the shared slot counter in element order
				// and may return a negative index that hides the cell; otherwise the cell keeps
				// its own index.
				int projected = storage ? GridPresentationRules.ProjectCell(i, origin, item != null,
					Slots.PanelItem(item), ref slot) : i;
				int row = projected >= 0 ? projected / inventory.GetWidth() : r;
				int column = projected >= 0 ? projected % inventory.GetWidth() : c;
				// Hand items are exempt from the backpack visibility rule.
				bool body = item != null && (item == player.m_rightItem || item == player.m_leftItem
					|| item == player.m_hiddenRightItem || item == player.m_hiddenLeftItem);
				bool visible = projected >= 0 && GridPresentationRules.Visible(backpack && !body, r,
					item != null && item.m_equipped);
				if (element.gameObject.activeSelf != visible)
					element.gameObject.SetActive(visible);
				RectTransform rect = (RectTransform)element.transform;
				// Rows stack downward, hence the negative y; the layout supplies its own row
				// offsets through RowY.
				Vector2 position = new(column * grid.m_elementSpace,
					-(active ? Layout3Rules.RowY(row, grid.m_elementSpace) : row * grid.m_elementSpace));
				if (rect.anchoredPosition != position)
				{
					rect.anchoredPosition = position;
					// The viewport is told only when a cell actually moved.
					BagViewport.Touch(grid);
				}
				// Hidden backpack cells below row 0 get a frame that copies the element's rect, so
				// the slot still shows.
				if (backpack && r > 0 && !visible)
				{
					if (!EmptyFrames.TryGetValue(element, out RectTransform frame))
					{
						KitSlot created = CyriBex.UI.Kit.Slot(grid.m_gridRoot);
						created.name = "CyriBex.OccupiedCell";
						frame = (RectTransform)created.transform;
						// Frames ignore raycasts, so they never take pointer input from the cells.
						foreach (Graphic graphic in created.GetComponentsInChildren<Graphic>())
							graphic.raycastTarget = false;
						EmptyFrames[element] = frame;
					}
					RectTransform vanilla = (RectTransform)element.transform;
					if (frame.anchorMin != vanilla.anchorMin) frame.anchorMin = vanilla.anchorMin;
					if (frame.anchorMax != vanilla.anchorMax) frame.anchorMax = vanilla.anchorMax;
					if (frame.pivot != vanilla.pivot) frame.pivot = vanilla.pivot;
					if (frame.sizeDelta != vanilla.sizeDelta) frame.sizeDelta = vanilla.sizeDelta;
					if (frame.anchoredPosition != vanilla.anchoredPosition) frame.anchoredPosition = vanilla.anchoredPosition;
					if (frame.localScale != vanilla.localScale) frame.localScale = vanilla.localScale;
				}
			}
			Retired.Clear();
			// A frame is retired when its element is gone, visible again, or when backpack mode is
			// off.
			foreach (var pair in EmptyFrames)
				if (pair.Key == null || pair.Key.gameObject.activeSelf || !backpack)
					Retired.Add(pair.Key);
			foreach (InventoryElement element in Retired)
			{
				if (EmptyFrames[element] != null)
					UnityEngine.Object.Destroy(EmptyFrames[element].gameObject);
				EmptyFrames.Remove(element);
			}
			BagViewport.RevealSelection(grid);
		}

		[HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart), typeof(GameObject))]
		[HarmonyPrefix]
		static void TooltipHover(UITooltip __instance)
		{
			// Vanilla's hover has no element argument, so the cell is resolved from the tooltip.
			HoverCell cell = TooltipCell(__instance);
			if (cell == null)
				return;
			InventoryGrid grid = cell.Grid;
			InventoryElement element = cell.Element;
			// On touch, tooltips appear only once a cell is selected.
			if (ZInput.IsTouchActive() && !grid.m_hasTouchSelected)
				return;
			Vector2i position = element.Position;
			// Reserved bar cells of the player grid describe their reserved item.
			ItemDrop.ItemData reserved = grid == InventoryGui.instance?.m_playerGrid
				? BarHold.Reserved(position.x, position.y)
				: null;
			// Nothing to describe: no item, no reserved item, empty text and topic, and no bound
			// item tip.
			if (!element.m_used && reserved == null && __instance.m_text == "" && __instance.m_topic == ""
				&& !ItemTips.TryGet(__instance, out ItemDrop.ItemData _))
				return;

			// Bind the item that will be described now.
			ItemDrop.ItemData item = grid.GetInventory()?.GetItemAt(position.x, position.y)
				?? reserved;
			ItemTips.Bind(__instance, item, false, 0);
			// Detach the selectable while the tooltip is built.
			Selectable selectable = __instance.m_selectable;
			__instance.m_selectable = null;
			try
			{
				if (item != null)
					grid.CreateItemTooltip(item, __instance);
				else
					__instance.Set("", "", grid.m_tooltipAnchor);
			}
			finally
			{
				// Restored in finally, so the selectable returns even if building the tooltip
				// throws.
				__instance.m_selectable = selectable;
			}
		}

		[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.GetHoveredElement))]
		[HarmonyPrefix]
		static bool Hover(InventoryGrid __instance, ref InventoryElement __result, bool __runOriginal = true)
		{
			if (!__runOriginal)
				return false;
			InventoryGui gui = InventoryGui.instance;
			if (gui == null || !BagViewport.Owns(__instance)
				&& (__instance != gui.m_playerGrid || (!Layout3.Active && !Slots.Banded(__instance.m_inventory))))
				return true;
			__result = null;
			Vector2 hoveredTable = ZInput.pointerPosition;
			// Outside the viewport the result stays null and vanilla is skipped.
			if (!BagViewport.Contains(__instance, hoveredTable))
				return false;
			foreach (InventoryElement element in __instance.m_elements)
			{
				// Hidden cells are skipped; the first active cell under the pointer that also lies
				// inside the viewport's visible area wins.
				if (element.gameObject.activeInHierarchy)
				{
					RectTransform rect = element.GetElementRectTransform();
					if (rect.rect.Contains(rect.InverseTransformPoint(hoveredTable))
						&& BagViewport.ContainsCell(__instance, element))
					{
						__result = element;
						break;
					}
				}
			}
			return false;
		}
	}

	internal static void Init()
	{
		// Unsubscribing first keeps a repeated Init from subscribing twice.
		PanelLook.Changed -= OnThemeChanged;
		PanelLook.Changed += OnThemeChanged;
		var harmony = new Harmony("miteren.cyribex.inventory.presentation");
		harmony.PatchAll(typeof(Patches));
		LedgerTrack.Patch(harmony, "inventory presentation");
		// The teardown clears the watches and caches, destroys frames, restores both grids' counts
		// and reactivates every player cell.
		Ledger.Add("inventory presentation", () =>
		{
			PanelLook.Changed -= OnThemeChanged;
			ClearWatches();
			foreach (RectTransform frame in EmptyFrames.Values)
				if (frame != null)
					UnityEngine.Object.Destroy(frame.gameObject);
			EmptyFrames.Clear();
			Selections.Clear();
			CellItems.Clear();
			HoverCells = new();
			_selectionGrid = null;
			_selection = -1;
			InventoryGui gui = InventoryGui.instance;
			if (gui == null || gui.m_playerGrid == null)
			{
				Looks.Clear();
				return;
			}
			// Counts with false restores the vanilla count styles.
			Counts(gui.m_playerGrid, false);
			if (gui.ContainerGrid != null)
				Counts(gui.ContainerGrid, false);
			foreach (var element in gui.m_playerGrid.m_elements)
				element.gameObject.SetActive(true);
			gui.m_playerGrid.m_width = -1;
			Looks.Clear();
		});
	}

	/// <summary>
	/// Lives on the count text's GameObject, storing vanilla's font, sizing, alignment and rect
	/// values together with the count state.
	/// </summary>
	sealed class CountLook : MonoBehaviour
	{
		public readonly GridPresentationRules.CountText Count = new();
		public TMP_Text Text;
		public TMP_FontAsset Font;
		public float Size, Min, Max;
		public bool Auto;
		public TextAlignmentOptions Align;
		public TextOverflowModes Overflow;
		public Vector2 AnchorMin, AnchorMax, Pivot, Pos, RectSize;
		/// <summary>
		/// Writes every saved value back; it does nothing once the text is gone.
		/// </summary>
		public void Restore()
		{
			if (Text == null)
				return;
			Text.font = Font;
			Text.fontSize = Size;
			Text.enableAutoSizing = Auto;
			Text.fontSizeMin = Min;
			Text.fontSizeMax = Max;
			Text.alignment = Align;
			Text.overflowMode = Overflow;
			RectTransform rect = Text.rectTransform;
			rect.anchorMin = AnchorMin;
			rect.anchorMax = AnchorMax;
			rect.pivot = Pivot;
			rect.anchoredPosition = Pos;
			rect.sizeDelta = RectSize;
		}
	}
}

}

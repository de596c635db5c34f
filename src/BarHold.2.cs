/*
 * Tracks, for each of the eight hotbar columns, the player item marked with that column that now
 * sits outside row 0 (Hold), plus a clone placed at that column in row 0 for display (View).
 * Refresh rebuilds both from the inventory, keeping the first marked item per column. The Harmony
 * patches read them to let a hotbar key use the parked item, add clones to the bound-item list
 * where the column is free, and draw parked icons dimmed in the hotbar and player grid. Marks are
 * single-digit strings in each item's custom data under Key.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Inventory;

/// <summary>
/// Parking for hotbar items that left the first row of the player inventory.
///
/// Eight slots hold at most eight items, each labelled in its custom data with the hotbar column it
/// belongs to. The key press uses the item's live instance if it is still in the inventory, and a
/// display copy placed at that column fills the bound item list, the hotbar and the grid.
/// </summary>
public static class BarHold {
 public const string Key = "mw.inventory.bar";
 public const float Dim = .45f;
 /// <summary>
 /// Indexed by column 0 to 7; only Refresh writes them.
 /// </summary>
 public static readonly ItemDrop.ItemData[] Hold = new ItemDrop.ItemData[8], View = new ItemDrop.ItemData[8];
 /// <summary>
 /// Accepts exactly one character from '0' to '7'; null, longer strings or '8' give -1. Name is the
 /// inverse and returns null outside 0 to 7.
 /// </summary>
 public static int Column(string mark) => mark != null && mark.Length == 1 && mark[0] >= '0' && mark[0] <= '7' ? mark[0] - '0' : -1;
 public static string Name(int column) => column < 0 || column >= 8 ? null : ((char)('0' + column)).ToString();
 public static string Read(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.TryGetValue(Key, out string value) ? value : null;
 /// <summary>
 /// A null mark removes the entry, and no dictionary is created just to remove from it.
 /// </summary>
 public static void Write(ItemDrop.ItemData item, string mark) {
  if (item == null)
   return;
  if (item.m_customData == null) {
   if (mark == null)
    return;
   item.m_customData = new Dictionary<string, string>();
  }
  if (mark == null)
   item.m_customData.Remove(Key);
  else item.m_customData[Key] = mark;
 }
 /// <summary>
 /// Only a worn item on a claimed slot keeps a mark: a valid mark stays, otherwise an item in row 0
 /// takes its column x; every other case yields null.
 /// </summary>
 public static string Keep(int x, int y, string current, bool worn, bool claimed) => worn && claimed ? Column(current) >= 0 ? current : y == 0 ? Name(x) : null : null;
 /// <summary>
 /// Column to return to, or -1 when the item is worn, unmarked, or that row-0 slot is taken.
 /// </summary>
 public static int Home(string mark, bool worn, Func<int, int, bool> taken) {
  int x = Column(mark);
  return worn || x < 0 || taken(x, 0) ? -1 : x;
 }
 /// <summary>
 /// A marked item moved within the same inventory to another row-0 column inside the width takes
 /// that column as its mark; its own column, other rows, other inventories or a reserved slot yield
 /// null.
 /// </summary>
 public static string Move(string mark, int x, int y, int width, bool sameInventory, bool reserved) {
  int from = Column(mark);
  return (from < 0 || x == from || x >= width || y != 0 || !sameInventory) | reserved ? null : Name(x);
 }
 public static bool Blocks(int y, bool reserved) => y == 0 & reserved;
 /// <summary>
 /// The unsigned cast rejects negative x in the same test as x beyond the array.
 /// </summary>
 internal static ItemDrop.ItemData Reserved(int x, int y) => y != 0 || (uint)x >= (uint)Hold.Length ? null : Hold[x];
 /// <summary>
 /// Blocked only while the parked item is still in this inventory and Slots.Banded holds.
 /// </summary>
 internal static bool Blocked(global::Inventory inv, int x, int y) => Reserved(x, y) is ItemDrop.ItemData item && Slots.Banded(inv) && inv.ContainsItem(item);
 /// <summary>
 /// Maps a displayed clone back to its live item: the clone must be the current View at its column,
 /// and the held item must still carry that column's mark and be in the inventory.
 /// </summary>
 internal static ItemDrop.ItemData DragOwner(global::Inventory inv, ItemDrop.ItemData display) {
  if (display == null || !Slots.Banded(inv) || display.m_gridPos.y != 0)
   return null;
  int x = display.m_gridPos.x;
  if ((uint)x >= (uint)View.Length || View[x] != display)
   return null;
  ItemDrop.ItemData item = Hold[x];
  return Column(Read(item)) != x || !inv.ContainsItem(item) ? null : item;
 }
 /// <summary>
 /// Row-0 items are skipped since they already fill their column. A column whose held item changed
 /// gets a fresh clone pinned to row 0 and unequipped; an unchanged one only copies stack and
 /// durability. A null inventory empties every column.
 /// </summary>
 public static void Refresh(global::Inventory inv) {
  ItemDrop.ItemData[] found = new ItemDrop.ItemData[8];
  if (inv != null)
   foreach (ItemDrop.ItemData item in inv.GetAllItems()) {
    int x = Column(Read(item));
    if (x >= 0 && item.m_gridPos.y != 0 && found[x] == null)
     found[x] = item;
   }
  for (int x = 0; x < 8; x++)
   if (Hold[x] != found[x]) {
    Hold[x] = found[x];
    View[x] = found[x] == null ? null : found[x].Clone();
    if (View[x] != null) {
     View[x].m_gridPos = new Vector2i(x, 0);
     View[x].m_equipped = false;
    }
   } else if (View[x] != null) {
    View[x].m_stack = found[x].m_stack;
    View[x].m_durability = found[x].m_durability;
   }
 }
}

[HarmonyPatch]
internal static class BarHoldPatches {
 /// <summary>
 /// Reflection handles, looked up on first use in Icons and cached.
 /// </summary>
 private static System.Reflection.FieldInfo _elements, _icon;

 [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem)), HarmonyPrefix]
 private static bool Press(Player __instance, int index, bool __runOriginal = true) {
  if (!__runOriginal)
   return false;
  int x = index - 1;
  global::Inventory inv = __instance.GetInventory();
  if (x < 0 || x > 7 || inv.GetItemAt(x, 0) != null)
   return true;
  ItemDrop.ItemData item = BarHold.Hold[x];
  if (item == null || !inv.ContainsItem(item))
   return true;
  __instance.UseItem(inv, item, false);
  Slots.Run();
  return false;
 }

 [HarmonyPatch(typeof(global::Inventory), nameof(global::Inventory.GetBoundItems)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
 private static void Bound(List<ItemDrop.ItemData> bound) {
  for (int x = 0; x < 8; x++) {
   ItemDrop.ItemData display = BarHold.View[x];
   if (display == null)
    continue;
   bool claimed = false;
   for (int i = 0; i < bound.Count; i++)
    if (bound[i] != null && bound[i].m_gridPos.y == 0 && bound[i].m_gridPos.x == x) {
     claimed = true;
     break;
    }
   if (!claimed)
    bound.Add(display);
  }
 }

 [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons"), HarmonyPostfix]
 private static void Icons(HotkeyBar __instance) {
  // Element i is treated as column i; among the first eight, those whose row-0 slot is empty but
  // has a parked item get Dim alpha.
  _elements ??= AccessTools.Field(typeof(HotkeyBar), "m_elements");
  if (!(_elements?.GetValue(__instance) is System.Collections.IList elements) || elements.Count == 0)
   return;
  _icon ??= elements[0].GetType().GetField("m_icon");
  if (_icon == null)
   return;
  for (int i = 0; i < elements.Count && i < 8; i++)
   if (BarHold.Hold[i] != null && Player.m_localPlayer?.GetInventory()?.GetItemAt(i, 0) == null && _icon.GetValue(elements[i]) is Image image && image != null)
    image.color = new Color(1f, 1f, 1f, BarHold.Dim);
 }

 /// <summary>
 /// The grid only knows items in its rows, so the owner draws its own parked icon, and the
 /// tooltip that opened while the slot was empty gets bound to it.
 /// </summary>
 [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui)), HarmonyPostfix]
 private static void Grid(InventoryGrid __instance) {
  InventoryGui gui = InventoryGui.instance;
  if (gui == null || __instance != gui.m_playerGrid || __instance.m_elements == null || __instance.m_width <= 0)
   return;
  // Only the first eight cells, row 0 by index, not filled by a real item are handled. An open
  // tooltip on such a cell is rebound to the parked item or to null, and a parked icon is drawn at
  // Dim alpha.
  for (int x = 0; x < 8 && x < __instance.m_width; x++) {
   if (x >= __instance.m_elements.Count)
    break;
   InventoryElement element = __instance.m_elements[x];
   if (element == null || element.m_used)
    continue;
   ItemDrop.ItemData item = BarHold.Reserved(x, 0);
   if (UITooltip.m_current == element.m_tooltip)
    ItemTips.Bind(element.m_tooltip, item, false, 0);
   if (item != null && element.m_icon != null) {
    element.m_icon.enabled = true;
    element.m_icon.sprite = ItemIcons.Get(item);
    element.m_icon.color = new Color(1f, 1f, 1f, BarHold.Dim);
   }
  }
 }
}

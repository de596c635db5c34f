/*
 * Tracks up to eight items whose custom data holds a column mark from '0' to '7' while they sit
 * below row 0, so that row-0 column can show a dimmed clone. Refresh fills Hold from the inventory
 * and rebuilds the View clones. Shown syncs a clone from its holder before it is displayed, and
 * DragOwner maps a dragged clone back. Keep, Home, Move and Blocks decide how marks change as
 * items move.
 */
using System.Collections.Generic;

namespace CyriBex.Inventory;

// Lets worn gear occupy another cell without giving up its quick-bar place.
public static class BarHold
{
    public const string Key = "mw.inventory.bar";
    public const float Dim = 0.45f;

    public static float IconAlpha(bool copy)
    {
        return copy ? Dim : 1f;
    }

    public static int Column(string mark)
    {
        // Only a single digit from 0 to 7 is a valid mark; anything else, null included, maps to
        // -1.
        return mark != null && mark.Length == 1 && mark[0] >= '0' && mark[0] <= '7'
            ? mark[0] - '0' : -1;
    }

    public static string Name(int column)
    {
        // The uint cast rejects negative columns as well as 8 and above.
        return (uint)column >= 8 ? null : ((char)('0' + column)).ToString();
    }

    public static string Read(ItemDrop.ItemData item)
    {
        return item?.m_customData != null && item.m_customData.TryGetValue(Key, out string value) ? value : null;
    }

    public static void Write(ItemDrop.ItemData item, string mark)
    {
        if(item == null) return;
        if(item.m_customData == null)
        {
            // No dictionary is created just to remove a mark.
            if(mark == null) return;
            item.m_customData = new System.Collections.Generic.Dictionary<string, string>();
        }
        if(mark == null) item.m_customData.Remove(Key);
        else item.m_customData[Key] = mark;
    }

    public static string Keep(int x, int y, string current, bool worn, bool claimed)
    {
        if(!worn || !claimed) return null;
        // An existing valid mark is kept. Otherwise only a row-0 item gets its column as the mark:
        // x 3, y 0 gives "3".
        if(Column(current) >= 0) return current;
        return y == 0 ? Name(x) : null;
    }

    public static int Home(string mark, bool worn, System.Func<int, int, bool> taken)
    {
        int column = Column(mark);
        return !worn && column >= 0 && !taken(column, 0) ? column : -1;
    }

    public static string Move(string mark, int x, int y, int width, bool sameInventory, bool reserved)
    {
        int column = Column(mark);
        // A marked item moved within the same inventory to a different row-0 column inside the
        // width gets that column as its mark. Any other move, or a reserved target, yields null.
        return !(column >= 0 && x != column && x < width && y == 0 && sameInventory) || reserved
            ? null : Name(x);
    }

    public static bool Blocks(int y, bool reserved)
    {
        return y == 0 && reserved;
    }

    public static readonly ItemDrop.ItemData[] Hold = new ItemDrop.ItemData[8];
    public static readonly ItemDrop.ItemData[] View = new ItemDrop.ItemData[8];

    internal static ItemDrop.ItemData Reserved(int x, int y)
    {
        return y == 0 && (uint)x < (uint)Hold.Length ? Hold[x] : null;
    }

    internal static bool Blocked(global::Inventory inv, int x, int y)
    {
        ItemDrop.ItemData item = Reserved(x, y);
        return item != null && Slots.Banded(inv) && inv.ContainsItem(item);
    }

    // View clones are display-only stand-ins for an equipped held item.
    internal static ItemDrop.ItemData DragOwner(global::Inventory inv, ItemDrop.ItemData display)
    {
        if(display == null || !Slots.Banded(inv) || display.m_gridPos.y != 0) return null;
        int column = display.m_gridPos.x;
        if((uint)column >= (uint)View.Length || !ReferenceEquals(View[column], display)) return null;
        ItemDrop.ItemData owner = Hold[column];
        // The holder must still carry this column's mark and still be in the inventory.
        return Column(Read(owner)) == column && inv.ContainsItem(owner) ? owner : null;
    }

    public static void Sync(ItemDrop.ItemData view, ItemDrop.ItemData holder)
    {
        view.m_shared = holder.m_shared; view.m_dropPrefab = holder.m_dropPrefab;
        view.m_stack = holder.m_stack; view.m_durability = holder.m_durability;
        view.m_quality = holder.m_quality; view.m_variant = holder.m_variant;
        view.m_worldLevel = holder.m_worldLevel; view.m_pickedUp = holder.m_pickedUp;
        view.m_crafterID = holder.m_crafterID; view.m_crafterName = holder.m_crafterName;
        // customData is assigned by reference, so the clone shares its holder's dictionary.
        view.m_customData = holder.m_customData;
    }

    internal static ItemDrop.ItemData Shown(int x)
    {
        if((uint)x >= (uint)Hold.Length || Hold[x] == null || View[x] == null) return null;
        Sync(View[x], Hold[x]);
        return View[x];
    }

    public static void Clear()
    {
        for(int i = 0; i < Hold.Length; i++) { Hold[i] = null; View[i] = null; }
    }

    public static void Refresh(global::Inventory inv)
    {
        ItemDrop.ItemData[] current = new ItemDrop.ItemData[8];
        if(inv != null)
            foreach(ItemDrop.ItemData item in inv.GetAllItems())
            {
                int column = Column(Read(item));
                // The first marked item per column wins, and row-0 items are skipped.
                if(column >= 0 && item.m_gridPos.y != 0 && current[column] == null) current[column] = item;
            }
        for(int i = 0; i < 8; i++)
            if(!ReferenceEquals(Hold[i], current[i]))
            {
                Hold[i] = current[i];
                View[i] = current[i] == null ? null : current[i].Clone();
                if(View[i] != null) { View[i].m_gridPos = new Vector2i(i, 0); View[i].m_equipped = false; }
            }
    }
}

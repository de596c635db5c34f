/*
 * A Unity event-system component that turns pointer, submit and drag events on a kit slot into
 * calls to Slots.Press, Slots.Use or the inventory GUI's selection handler. Bind attaches it and
 * stores the slot key, the slot and an optional right-click action. Bind also blanks the slot's
 * own click, so input reaches the slot only through these handlers. Modifiers come from
 * SlotInputRules and are mapped to grid modifiers. OnBeginDrag remembers the GUI's dragged item,
 * and OnEndDrag acts only if the GUI is still dragging that same item.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CyriBex.Inventory;

/// <summary>Routes pointer, submit and drag input on a slot through the shared slot press path.</summary>
internal sealed class SlotInput : MonoBehaviour, IPointerDownHandler, ISubmitHandler,
    IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
{
    /// <summary>
    /// Slot key passed to Slots.Press and Slots.Use.
    /// </summary>
    private string _key;
    /// <summary>
    /// Set by OnBeginDrag and cleared at the start of OnEndDrag.
    /// </summary>
    private ItemDrop.ItemData _drag;
    private UI.KitSlot _slot;
    /// <summary>
    /// Null means right-click falls back to Slots.Use.
    /// </summary>
    private Action _right;

    /// <summary>Attaches input handling to a slot and replaces its click with a no-op. Right-click
    /// runs the given action, or uses the slot when none is given.</summary>
    internal static Action Bind(UI.KitSlot slot, string key, Action right = null)
    {
        var input = slot.gameObject.AddComponent<SlotInput>();
        input._key = key;
        input._slot = slot;
        input._right = right;
        slot.OnClick = () => { };
        // Returns the no-op delegate now installed on the slot.
        return slot.OnClick;
    }

    /// <summary>Maps a slot modifier to the grid's click modifier.</summary>
    private static InventoryGrid.Modifier Modifier(SlotModifier modifier)
        => modifier == SlotModifier.Split ? InventoryGrid.Modifier.Split
            : modifier == SlotModifier.Move ? InventoryGrid.Modifier.Move
            : modifier == SlotModifier.Drop ? InventoryGrid.Modifier.Drop
            : InventoryGrid.Modifier.Select;

    /// <summary>A submit presses the slot, with the modifier read from the gamepad triggers or the
    /// mouse keys. An inactive or disabled slot ignores it.</summary>
    public void OnSubmit(BaseEventData e)
    {
        if (!_slot.IsActive() || !_slot.IsInteractable()) return;
        // In exclusive gamepad mode the triggers decide, and the right trigger drops. Otherwise
        // the mouse keys decide, and they also read the left trigger and the left bumper.
        SlotModifier modifier = ZInput.IsExclusiveGamepadActive()
            ? SlotInputRules.Gamepad(ZInput.GetButton("JoyLTrigger"),
                ZInput.GetButton("JoyRTrigger"))
            : MouseModifier();
        Slots.Press(_key, Modifier(modifier));
    }

    /// <summary>Shift or the left trigger splits; Control or the left bumper moves.</summary>
    private static SlotModifier MouseModifier()
        => SlotInputRules.Mouse(
            ZInput.GetKey(KeyCode.LeftShift, true)
                || ZInput.GetKey(KeyCode.RightShift, true) || ZInput.GetButton("JoyLTrigger"),
            ZInput.GetKey(KeyCode.LeftControl, true)
                || ZInput.GetKey(KeyCode.RightControl, true) || ZInput.GetButton("JoyLBumper"));

    /// <summary>Right-click runs the slot's own action; left-click presses the slot.</summary>
    public void OnPointerDown(PointerEventData e)
    {
        if (!_slot.IsActive() || !_slot.IsInteractable()) return;
        if (e.button == PointerEventData.InputButton.Right)
        {
            // Right-click ignores modifiers entirely. Middle and other buttons do nothing.
            if (_right != null) _right();
            else Slots.Use(_key);
        }
        else if (e.button == PointerEventData.InputButton.Left)
            Slots.Press(_key, Modifier(MouseModifier()));
    }

    /// <summary>Records the item being dragged from the slot.</summary>
    public void OnBeginDrag(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Left)
            _drag = InventoryGui.instance?.m_dragItem;
    }

    /// <summary>Nothing to do mid-drag, but the drag interfaces require it.</summary>
    public void OnDrag(PointerEventData e) {}

    /// <summary>A dragged item dropped on the slot presses it.</summary>
    public void OnDrop(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Left
            && InventoryGui.instance?.m_dragGo != null)
            Slots.Press(_key, InventoryGrid.Modifier.Select);
    }

    /// <summary>A drag from the slot released over a bag cell that has no drop handler of its own
    /// is placed into that cell; anywhere else nothing happens here.</summary>
    public void OnEndDrag(PointerEventData e)
    {
        // _drag is cleared before any check, so an item never carries over into the next drag. The
        // GUI must still show a drag of the same item, or the drag was already placed or cancelled
        // elsewhere.
        InventoryGui gui = InventoryGui.instance;
        ItemDrop.ItemData item = _drag;
        _drag = null;
        if (gui == null || item == null || gui.m_dragGo == null || gui.m_dragItem != item) return;
        GameObject over = e.pointerCurrentRaycast.gameObject;
        // A target that has its own drop handler, including another SlotInput, deals with the item
        // through OnDrop, so this method leaves it alone.
        if (over != null && ExecuteEvents.GetEventHandler<IDropHandler>(over) != null) return;
        var element = over != null ? over.GetComponentInParent<InventoryElement>() : null;
        InventoryGrid grid = element != null
            ? element.GetComponentInParent<InventoryGrid>() : null;
        if (grid == null) return;
        // The item at that cell, which may be null, goes to the GUI as a plain select.
        Vector2i cell = grid.GetButtonPos(element.gameObject);
        gui.OnSelectedItem(grid, grid.GetInventory().GetItemAt(cell.x, cell.y), cell,
            InventoryGrid.Modifier.Select);
    }
}

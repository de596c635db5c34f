/*
 * Component that Bind attaches to a KitSlot to turn pointer, submit and drag events into
 * Slots.Press or Slots.Use calls on the bound key. Left clicks and submits read the current
 * modifier buttons. OnBeginDrag remembers the held item, and OnEndDrag acts only if that same item
 * is still held and no drop handler took the release. In that case it selects the inventory grid
 * cell under the pointer through InventoryGui.
 */
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Inventory;

internal sealed class SlotInput : MonoBehaviour, IPointerDownHandler, ISubmitHandler,
    IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
{
    string _key;
    ItemDrop.ItemData _drag;
    KitSlot _slot;
    System.Action _right;

    internal static System.Action Bind(KitSlot slot, string key, System.Action right = null)
    {
        // Bind replaces the slot's OnClick with a no-op and returns it, so presses come only from
        // this component's handlers.
        var input = slot.gameObject.AddComponent<SlotInput>();
        input._key = key;
        input._slot = slot;
        input._right = right;
        slot.OnClick = () => { };
        return slot.OnClick;
    }

    /// <summary>
    /// SlotModifier values other than Split, Move and Drop map to Select.
    /// </summary>
    static InventoryGrid.Modifier Modifier(SlotModifier modifier) =>
        modifier == SlotModifier.Split ? InventoryGrid.Modifier.Split :
        modifier == SlotModifier.Move ? InventoryGrid.Modifier.Move :
        modifier == SlotModifier.Drop ? InventoryGrid.Modifier.Drop : InventoryGrid.Modifier.Select;

    public void OnSubmit(BaseEventData e)
    {
        // Inactive or non-interactable slots ignore input.
        if (!_slot.IsActive() || !_slot.IsInteractable()) return;
        // ZInput owns focus while a keyboard and gamepad coexist; the mouse
        // branch remains the shared path for every non-exclusive device state.
        SlotModifier modifier = ZInput.IsExclusiveGamepadActive() ?
            SlotInputRules.Gamepad(ZInput.GetButton("JoyLTrigger"), ZInput.GetButton("JoyRTrigger")) :
            MouseModifier();
        Slots.Press(_key, Modifier(modifier));
    }

    static SlotModifier MouseModifier()
    {
        return SlotInputRules.Mouse(
            ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift) || ZInput.GetButton("JoyLTrigger"),
            ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl) || ZInput.GetButton("JoyLBumper"));
    }

    public void OnPointerDown(PointerEventData e)
    {
        if (!_slot.IsActive() || !_slot.IsInteractable()) return;
        // A right click runs the custom action when one is bound; otherwise it uses the slot.
        if (e.button == PointerEventData.InputButton.Right)
        {
            if (_right != null) _right();
            else Slots.Use(_key);
            return;
        }
        // Buttons other than right and left are ignored.
        if (e.button != PointerEventData.InputButton.Left) return;
        Slots.Press(_key, Modifier(MouseModifier()));
    }

    // Snapshot the item held when the drag gesture begins.
    public void OnBeginDrag(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Left)
            _drag = InventoryGui.instance?.m_dragItem;
    }

    /// <summary>
    /// The empty handler still matters: Unity's event system picks the drag target by looking for
    /// an IDragHandler, so without it begin and end drag would not arrive here.
    /// </summary>
    public void OnDrag(PointerEventData e)
    {
    }

    public void OnDrop(PointerEventData e)
    {
        // A drop selects this slot only while a drag object is shown.
        if (e.button != PointerEventData.InputButton.Left) return;
        var drag = InventoryGui.instance?.m_dragGo;
        if (drag != null) Slots.Press(_key, InventoryGrid.Modifier.Select);
    }

    public void OnEndDrag(PointerEventData e)
    {
        var gui = InventoryGui.instance;
        // The snapshot is cleared up front so a stale item cannot carry over into the next
        // gesture.
        var before = _drag;
        _drag = null;
        // Stops when nothing was held at drag start, or when the held item has changed or been
        // released, meaning the drop was already handled.
        if (gui == null || before == null || gui.m_dragGo == null || gui.m_dragItem != before) return;

        GameObject target = e.pointerCurrentRaycast.gameObject;
        // A drop handler under the release handles the drop itself; otherwise
        // select the grid cell under the pointer.
        if (target != null && ExecuteEvents.GetEventHandler<IDropHandler>(target) != null) return;
        // Only releases over an InventoryElement inside an InventoryGrid select a cell.
        var element = target != null ? target.GetComponentInParent<InventoryElement>() : null;
        var sourceGrid = element != null ? element.GetComponentInParent<InventoryGrid>() : null;
        if (sourceGrid == null) return;
        Vector2i source = sourceGrid.GetButtonPos(element.gameObject);
        gui.OnSelectedItem(sourceGrid, sourceGrid.GetInventory().GetItemAt(source.x, source.y),
            source, InventoryGrid.Modifier.Select);
    }
}

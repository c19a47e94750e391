/*
 * Turns Unity pointer events on a grid cell into callbacks. A plain cell runs Press as soon as the
 * left button goes down. A cell with Toggle set only arms on button down and runs Toggle on the
 * matching click; a drag, an exit, a disable, a non-left press or a transfer lock clears the arm
 * first. Every callback runs through TerminalUI.Guard, so an exception closes the dialog instead
 * of reaching the event system.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace RunicStorage.UI;
internal sealed class ShrineGridPointer : MonoBehaviour, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IDragHandler, ICanvasRaycastFilter
{
    internal System.Action<PointerEventData> Press;
    internal System.Action<GameObject> Hover;
    internal System.Action Toggle;
    /// <summary>
    /// Pointer id that went down on a toggle surface; null while nothing is armed.
    /// </summary>
    private int? armed;

    // A toggle surface refuses raycasts while a stack is dragged, the embedded
    // inventory holds an item, or a modifier key is down.
    public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
    {
        // Cells without Toggle always accept raycasts.
        if (Toggle == null)
            return true;
        return InventoryBridge.Dragged == null && !(TerminalUI.Active?.Inventory?.Holding ?? false) &&
               !Dialog.ControlHeld && !ZInput.GetKey(KeyCode.LeftShift) &&
               !ZInput.GetKey(KeyCode.RightShift);
    }

    public void OnPointerDown(PointerEventData e)
    {
        if (e.button != PointerEventData.InputButton.Left || TerminalUI.Active?.TransferLocked == true)
        {
            Disarm();
            return;
        }
        if (Toggle != null)
        {
            armed = e.pointerId;
            return;
        }
        TerminalUI.Guard(() => Press(e));
    }

    public void OnPointerClick(PointerEventData e)
    {
        // Fires only if the same pointer armed this surface and the press never turned into a
        // drag.
        var activated = armed == e.pointerId && !e.dragging && e.button == PointerEventData.InputButton.Left;
        Disarm();
        if (activated)
            TerminalUI.Guard(Toggle);
    }

    public void OnPointerEnter(PointerEventData e) => Hover?.Invoke(e.pointerCurrentRaycast.gameObject);

    public void OnPointerExit(PointerEventData e)
    {
        Disarm();
        Hover?.Invoke(e.pointerCurrentRaycast.gameObject);
    }

    public void OnDrag(PointerEventData e) => Disarm();

    private void OnDisable() => Disarm();
    internal void Disarm() => armed = null;
}

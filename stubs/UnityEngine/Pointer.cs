// Host-only part of the UnityEngine stand-in: in the engine an input module turns mouse and keyboard
// input into UI events; here the host delivers them. EngineHost.PointerMove/PointerDown/PointerUp/Click
// raycast through EventSystem.current (one must exist and be enabled) and send enter/exit, down, up,
// click, drag and drop to the handlers like the engine's input module; Scroll sends a wheel step;
// TypeText types into the focused TMP_InputField. Game-level input (ZInput) is the game stand-in's part:
// the host sets it alongside.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        static PointerEventData pointer;
        const float DragThreshold = 10f;

        static PointerEventData Pointer(EventSystem system)
        {
            if (pointer == null || pointer.currentEventSystem != system) pointer = new PointerEventData(system) { pointerId = -1 };
            return pointer;
        }

        /// <summary>The top-most raycast target under a screen point, or null.</summary>
        public static GameObject RaycastTop(Vector2 screen)
        {
            var system = EventSystem.current;
            if (!system) return null;
            var hits = new List<RaycastResult>();
            system.RaycastAll(new PointerEventData(system) { position = screen }, hits);
            return hits.Count > 0 ? hits[0].gameObject : null;
        }

        /// <summary>Moves the mouse: enter/exit, and drag while a button is held. Returns the object under it.</summary>
        public static GameObject PointerMove(Vector2 screen)
        {
            var system = EventSystem.current;
            if (!system) return null;
            var e = Pointer(system);
            e.delta = screen - e.position;
            e.position = screen;
            var top = RaycastTop(screen);
            e.pointerCurrentRaycast = new RaycastResult { gameObject = top, screenPosition = screen };
            Hover(e, top);
            if (e.pointerDrag && e.eligibleForClick | e.dragging)
            {
                if (!e.dragging && (screen - e.pressPosition).magnitude >= DragThreshold)
                {
                    ExecuteEvents.Execute<IBeginDragHandler>(e.pointerDrag, h => h.OnBeginDrag(e));
                    e.dragging = true;
                    if (e.pointerPress != e.pointerDrag) ExecuteEvents.Execute<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e));
                    e.eligibleForClick = false;
                }
                if (e.dragging) ExecuteEvents.Execute<IDragHandler>(e.pointerDrag, h => h.OnDrag(e));
            }
            return top;
        }

        // Exit for the old hovered chain not under the new target, enter for the new chain.
        static void Hover(PointerEventData e, GameObject top)
        {
            var chain = new List<GameObject>();
            for (var t = top ? top.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            foreach (var old in e.hovered.ToList())
                if (!chain.Contains(old)) { ExecuteEvents.Execute<IPointerExitHandler>(old, h => h.OnPointerExit(e)); e.hovered.Remove(old); }
            for (int i = chain.Count - 1; i >= 0; i--)
                if (!e.hovered.Contains(chain[i])) { e.hovered.Add(chain[i]); ExecuteEvents.Execute<IPointerEnterHandler>(chain[i], h => h.OnPointerEnter(e)); }
            e.pointerEnter = top;
        }

        /// <summary>Presses a mouse button at a screen point. Returns the object under it.</summary>
        public static GameObject PointerDown(Vector2 screen, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            var system = EventSystem.current;
            if (!system) return null;
            var top = PointerMove(screen);
            var e = Pointer(system);
            e.button = button;
            e.pressPosition = screen;
            e.pointerPressRaycast = e.pointerCurrentRaycast;
            e.eligibleForClick = true;
            e.dragging = false;
            e.delta = Vector2.zero;
            if (system.currentSelectedGameObject && ExecuteEvents.GetEventHandler<ISelectHandler>(top) != system.currentSelectedGameObject)
                system.SetSelectedGameObject(null, e);
            var press = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(top, h => h.OnPointerDown(e));
            e.pointerPress = press ? press : ExecuteEvents.GetEventHandler<IPointerClickHandler>(top);
            e.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(top);
            return top;
        }

        /// <summary>Releases the mouse button at a screen point: up, then click when released over the pressed handler, or drop/end drag.</summary>
        public static GameObject PointerUp(Vector2 screen, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            var system = EventSystem.current;
            if (!system) return null;
            var top = PointerMove(screen);
            var e = Pointer(system);
            e.button = button;
            ExecuteEvents.Execute<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e));
            var clickTarget = ExecuteEvents.GetEventHandler<IPointerClickHandler>(top);
            if (e.pointerPress && e.pointerPress == clickTarget && e.eligibleForClick)
            {
                ExecuteEvents.Execute<IPointerClickHandler>(e.pointerPress, h => h.OnPointerClick(e));
            }
            if (e.dragging)
            {
                ExecuteEvents.ExecuteHierarchy<IDropHandler>(top, h => h.OnDrop(e));
                ExecuteEvents.Execute<IEndDragHandler>(e.pointerDrag, h => h.OnEndDrag(e));
            }
            e.eligibleForClick = e.dragging = false;
            e.pointerPress = e.pointerDrag = null;
            return top;
        }

        /// <summary>Press and release at one point. Returns the object that was under the pointer.</summary>
        public static GameObject Click(Vector2 screen, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            var top = PointerDown(screen, button);
            PointerUp(screen, button);
            return top;
        }

        /// <summary>Clicks at the centre of an object's RectTransform (whatever lies on top there receives it).</summary>
        public static GameObject Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
            => Click(ScreenCenter(target), button);

        /// <summary>The screen point at the centre of an object's RectTransform.</summary>
        public static Vector2 ScreenCenter(GameObject target)
        {
            var rect = (RectTransform)target.transform;
            return rect.TransformPoint(rect.rect.center);
        }

        /// <summary>One mouse-wheel movement at a screen point (positive scrolls up).</summary>
        public static GameObject Scroll(Vector2 screen, float wheel)
        {
            var system = EventSystem.current;
            if (!system) return null;
            var top = PointerMove(screen);
            var e = Pointer(system);
            e.scrollDelta = new Vector2(0f, wheel);
            ExecuteEvents.ExecuteHierarchy<IScrollHandler>(top, h => h.OnScroll(e));
            e.scrollDelta = Vector2.zero;
            return top;
        }

        /// <summary>Types into the focused input field ('\b' deletes, '\n' submits); false when none is focused.</summary>
        public static bool TypeText(string text)
        {
            var system = EventSystem.current;
            var selected = system ? system.currentSelectedGameObject : null;
            var field = selected ? selected.GetComponent<TMP_InputField>() : null;
            if (field == null || !field.isFocused)
                field = World.Find<TMP_InputField>(false).FirstOrDefault(f => f.isFocused);
            return field != null && field.Type(text);
        }
    }
}

// Stand-in for UnityEngine.EventSystems (host engine, not served by any registry): event data, the
// handler interfaces, and EventSystem with its selection and a graphic raycast over every canvas
// (hits sorted top-most first: higher canvas sortingOrder, then later in the hierarchy). The pointer
// input module that turns mouse input into these events is the host's part: see EngineHost.Pointer*.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine
{
    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) => currentEventSystem = eventSystem;
        public EventSystem currentEventSystem { get; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public int pointerId { get; set; } = -1;
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool dragging { get; set; }
        public bool eligibleForClick { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public List<GameObject> hovered { get; } = new List<GameObject>();
        /// <summary>
        /// This is always null in this stub. Unity returns the event camera of the raycaster that
        /// produced the press, which is null only for screen-space overlay canvases.
        /// </summary>
        public Camera pressEventCamera => null;
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public int index;
        public int depth;
        public int sortingOrder;
        public Vector2 screenPosition;
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        GameObject selected;
        bool selecting;

        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[0] : null;
            set { if (value == null) return; systems.Remove(value); systems.Insert(0, value); }
        }

        public GameObject currentSelectedGameObject => selected ? selected : null;
        public bool alreadySelecting => selecting;

        protected virtual void OnEnable() { if (!systems.Contains(this)) systems.Add(this); }
        protected virtual void OnDisable() => systems.Remove(this);

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A call made while a selection change is under way returns silently here. Unity logs
            // an error before returning.
            if (selecting || selected == this.selected) return;
            selecting = true;
            try
            {
                ExecuteEvents.Execute<IDeselectHandler>(this.selected, h => h.OnDeselect(pointer));
                this.selected = selected;
                ExecuteEvents.Execute<ISelectHandler>(selected, h => h.OnSelect(pointer));
            }
            finally { selecting = false; }
        }

        // Every raycast-target Graphic under the point on an active canvas, passing the raycast
        // filters (masks, canvas groups, ICanvasRaycastFilter) of its object and parents.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            // Unity collects hits from the registered raycaster components, such as a
            // GraphicRaycaster on each canvas. This stub instead tests the graphics of every
            // active root canvas directly, so a canvas needs no raycaster to be hit.
            raycastResults.Clear();
            var point = eventData.position;
            var hits = new List<(Graphic graphic, int order, int depth)>();
            foreach (var canvas in World.Find<Canvas>(false))
            {
                if (canvas.transform.parent != null && canvas.transform.parent.GetComponentInParent<Canvas>() != null) continue;
                int depth = 0;
                foreach (var t in canvas.transform.Walk(false))
                {
                    depth++;
                    foreach (var g in t.gameObject.components.OfType<Graphic>())
                        if (!g.destroyed && g.enabled && g.raycastTarget && Hit(g, point)) hits.Add((g, canvas.sortingOrder, depth));
                }
            }
            int index = 0;
            foreach (var h in hits.OrderByDescending(h => h.order).ThenByDescending(h => h.depth))
                raycastResults.Add(new RaycastResult
                {
                    gameObject = h.graphic.gameObject, depth = h.depth, sortingOrder = h.order, index = index++, screenPosition = point
                });
        }

        static bool Hit(Graphic g, Vector2 point)
        {
            var rect = g.rectTransform;
            if (rect == null || !rect.rect.Contains(rect.InverseTransformPoint(point))) return false;
            bool groupsDone = false;
            for (var t = g.transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.components)
                {
                    if (c.destroyed || c is Behaviour b && !b.enabled) continue;
                    if (c is CanvasGroup group)
                    {
                        if (groupsDone) continue;
                        if (!group.blocksRaycasts) return false;
                        if (group.ignoreParentGroups) groupsDone = true;
                    }
                    else if (c is ICanvasRaycastFilter filter && !filter.IsRaycastLocationValid(point, null)) return false;
                }
            return true;
        }
    }

    // Sends an event to the handlers on one object, or to the first object up the hierarchy that has one.
    internal static class ExecuteEvents
    {
        internal static bool Execute<T>(GameObject target, Action<T> functor) where T : IEventSystemHandler
        {
            if (!target || !target.activeInHierarchy) return false;
            var handlers = target.components.Where(c => !c.destroyed && c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)).Cast<T>().ToList();
            foreach (var h in handlers)
            {
                try { functor(h); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }

        internal static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root ? root.transform : null; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.components.Any(c => !c.destroyed && c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)))
                    return t.gameObject;
            return null;
        }

        internal static GameObject ExecuteHierarchy<T>(GameObject root, Action<T> functor) where T : IEventSystemHandler
        {
            var target = GetEventHandler<T>(root);
            return target != null && Execute(target, functor) ? target : null;
        }
    }
}

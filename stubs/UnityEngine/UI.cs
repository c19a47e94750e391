// Stand-in for UnityEngine.UI (host engine, not served by any registry): graphics hold their look and
// build their mesh at the frame's canvas update when dirty (nothing draws); Button.onClick fires on a
// left click or submit while active and interactable (parent CanvasGroups count); ScrollRect scrolls
// its content on the wheel (clamped), keeps its scrollbar in step and fires onValueChanged from
// LateUpdate when the content moved or resized; RectMask2D limits raycasts to its rect.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<Vector3> positions = new List<Vector3>();
        readonly List<Color32> colors = new List<Color32>();
        readonly List<int> indices = new List<int>();

        public void Clear() { positions.Clear(); colors.Clear(); indices.Clear(); }
        /// <summary>
        /// uv0 is dropped, so the built mesh keeps only positions and colours; Unity's VertexHelper
        /// stores the UV too.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) { positions.Add(position); colors.Add(color); }
        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            if (Math.Max(idx0, Math.Max(idx1, idx2)) >= positions.Count || Math.Min(idx0, Math.Min(idx1, idx2)) < 0)
                throw new ArgumentOutOfRangeException(nameof(idx0), "Triangle index outside the added vertices.");
            indices.Add(idx0); indices.Add(idx1); indices.Add(idx2);
        }
    }

    public abstract class Graphic : UIBehaviour
    {
        internal static readonly HashSet<Graphic> Dirty = new HashSet<Graphic>();
        Color m_Color = Color.white;
        bool m_RaycastTarget = true;
        Material m_Material;
        [NonSerialized] internal readonly VertexHelper built = new VertexHelper();

        public virtual Color color { get => m_Color; set { if (m_Color != value) { m_Color = value; SetVerticesDirty(); } } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        /// <summary>
        /// Returns null until a material is set, where Unity's Graphic falls back to its default
        /// material.
        /// </summary>
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public RectTransform rectTransform => transform as RectTransform;

        public virtual void SetVerticesDirty() => Dirty.Add(this);
        protected virtual void OnEnable() => SetVerticesDirty();

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            Color32 c = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, Vector4.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, Vector4.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, Vector4.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, Vector4.zero);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        // The canvas update of a frame: rebuilds the mesh of every dirty, active graphic.
        internal static void UpdateDirty()
        {
            var list = new List<Graphic>(Dirty);
            Dirty.Clear();
            foreach (var g in list)
            {
                if (!g || !g.IsActive() || !(g.rectTransform is RectTransform)) continue;
                try { g.OnPopulateMesh(g.built); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        /// <summary>
        /// Setting sprite, type or fillAmount marks nothing dirty here; Unity's Image rebuilds its
        /// mesh after such changes.
        /// </summary>
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public float fillAmount { get; set; } = 1f;
    }

    public sealed class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            // eventCamera is ignored and the point goes through InverseTransformPoint as a world
            // position, whereas Unity maps the screen point through the camera when one is given.
            var rect = (RectTransform)transform;
            return rect.rect.Contains(rect.InverseTransformPoint(sp));
        }
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, .5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(.96f, .96f, .96f), pressedColor = new Color(.78f, .78f, .78f),
            selectedColor = new Color(.96f, .96f, .96f), fadeDuration = .1f
        };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        bool m_Interactable = true;
        Graphic m_TargetGraphic;
        Navigation m_Navigation = Navigation.defaultNavigation;
        /// <summary>
        /// The colour block is only stored; no state transition tints targetGraphic here, as
        /// Unity's Selectable does.
        /// </summary>
        ColorBlock m_Colors = ColorBlock.defaultColorBlock;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
        public Image image { get => m_TargetGraphic as Image; set => m_TargetGraphic = value; }
        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        protected bool isPointerDown { get; private set; }
        protected bool isPointerInside { get; private set; }

        // Interactable itself and through every parent CanvasGroup up to one that ignores its parents.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var group in t.gameObject.components.OfType<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!group.interactable) return false;
                    if (group.ignoreParentGroups) return true;
                }
            return true;
        }

        public virtual void Select()
        {
            var system = EventSystem.current;
            if (system && !system.alreadySelecting) system.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true;
        }
        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) isPointerDown = false;
        }
        public virtual void OnPointerEnter(PointerEventData eventData) => isPointerInside = true;
        public virtual void OnPointerExit(PointerEventData eventData) => isPointerInside = false;
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        void Press()
        {
            if (IsActive() && IsInteractable()) m_OnClick.Invoke();
        }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }

        float m_Value;
        ScrollEvent m_OnValueChanged = new ScrollEvent();

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        /// <summary>
        /// size is stored unclamped and handleRect is never moved; Unity's Scrollbar clamps size to
        /// 0 to 1 and updates its handle.
        /// </summary>
        public float size { get; set; } = .2f;
        public ScrollEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public float value
        {
            get => m_Value;
            set { float v = Mathf.Clamp01(value); if (v == m_Value) return; m_Value = v; m_OnValueChanged.Invoke(v); }
        }
        public void SetValueWithoutNotify(float input) => m_Value = Mathf.Clamp01(input);
    }

    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
        Scrollbar vbar;
        Vector2 lastPosition;
        Rect lastContent, lastView;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        /// <summary>
        /// Elastic acts like Clamped here, since OnScroll snaps the content back at once, and
        /// inertia has no effect; in Unity elastic content springs back over time.
        /// </summary>
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// AutoHideAndExpandViewport only hides the bar here; the viewport is not widened as Unity
        /// does.
        /// </summary>
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public Scrollbar verticalScrollbar
        {
            get => vbar;
            set
            {
                if (vbar) vbar.onValueChanged.RemoveListener(FromBar);
                vbar = value;
                if (vbar) vbar.onValueChanged.AddListener(FromBar);
            }
        }
        void FromBar(float v) => verticalNormalizedPosition = v;

        RectTransform View => viewport ? viewport : (RectTransform)transform;

        // The content's rect in the viewport's space, widened like the engine does for content
        // smaller than the view (the content's pivot decides where it rests).
        (float min, float max, float view0, float view1) Vertical()
        {
            var view = View.rect;
            var r = content.rect;
            float min = View.InverseTransformPoint(content.TransformPoint(new Vector3(r.xMin, r.yMin))).y;
            float max = View.InverseTransformPoint(content.TransformPoint(new Vector3(r.xMax, r.yMax))).y;
            float gap = view.height - (max - min);
            if (gap > 0) { min -= gap * content.pivot.y; max += gap * (1f - content.pivot.y); }
            return (min, max, view.yMin, view.yMax);
        }

        public float verticalNormalizedPosition
        {
            get
            {
                if (!content) return 0f;
                var (min, max, v0, v1) = Vertical();
                float hidden = (max - min) - (v1 - v0);
                return hidden <= 0 ? (v0 > min ? 1f : 0f) : (v0 - min) / hidden;
            }
            set
            {
                if (!content) return;
                var (min, max, v0, v1) = Vertical();
                float hidden = (max - min) - (v1 - v0);
                float target = v0 - Mathf.Clamp01(value) * Math.Max(0f, hidden);
                var p = content.anchoredPosition;
                content.anchoredPosition = new Vector2(p.x, p.y + (target - min));
            }
        }
        /// <summary>
        /// Only the vertical axis exists here: x always reads 0 and a set x is ignored, unlike
        /// Unity's two-axis position.
        /// </summary>
        public Vector2 normalizedPosition
        {
            get => new Vector2(0f, verticalNormalizedPosition);
            set => verticalNormalizedPosition = value.y;
        }

        // No inertia runs here, so there is no motion to stop.
        public void StopMovement() { }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || !content || !vertical) return;
            var delta = data.scrollDelta;
            float dy = Math.Abs(delta.x) > Math.Abs(delta.y) && !horizontal ? delta.x : delta.y;
            var p = content.anchoredPosition;
            content.anchoredPosition = new Vector2(p.x, p.y - dy * scrollSensitivity);
            if (movementType != MovementType.Unrestricted) Clamp();
        }

        void Clamp()
        {
            var (min, max, v0, v1) = Vertical();
            float offset = 0f;
            if (v0 - min < -.001f) offset = v0 - min;
            else if (v1 - max > .001f) offset = v1 - max;
            if (offset != 0f) content.anchoredPosition += new Vector2(0f, offset);
        }

        protected virtual void LateUpdate()
        {
            if (!content) return;
            var (min, max, v0, v1) = Vertical();
            var view = View.rect;
            if (content.anchoredPosition == lastPosition && content.rect.size == lastContent.size && view.size == lastView.size) return;
            lastPosition = content.anchoredPosition;
            lastContent = content.rect;
            lastView = view;
            if (vbar)
            {
                float length = max - min;
                vbar.size = length > 0 ? Mathf.Clamp01((v1 - v0) / length) : 1f;
                vbar.SetValueWithoutNotify(verticalNormalizedPosition);
                if (verticalScrollbarVisibility != ScrollbarVisibility.Permanent)
                {
                    bool needed = length > (v1 - v0) + .01f;
                    if (vbar.gameObject.activeSelf != needed) vbar.gameObject.SetActive(needed);
                }
            }
            m_OnValueChanged.Invoke(normalizedPosition);
        }
    }
}

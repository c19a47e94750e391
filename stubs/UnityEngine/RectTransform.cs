// Stand-in for UnityEngine.RectTransform and RectTransformUtility (host engine, not served by any
// registry): anchors, pivot, size and anchored position laid out against the parent's rect; the root of
// a root canvas spans the screen (Screen.width x Screen.height), so world units are screen pixels.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new Vector2(.5f, .5f);
        public Vector2 anchorMax = new Vector2(.5f, .5f);
        public Vector2 pivot = new Vector2(.5f, .5f);
        public Vector2 sizeDelta = new Vector2(100, 100);
        public Vector2 anchoredPosition;
        float z;

        // A canvas with no canvas above it spans the screen.
        bool ScreenRoot => gameObject != null && gameObject.GetComponent<Canvas>() != null && (parentRef == null || parentRef.GetComponentInParent<Canvas>(true) == null);
        Rect ParentRect => parentRef is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        public Rect rect
        {
            get
            {
                var size = Size;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        Vector2 Size
        {
            get
            {
                if (ScreenRoot) return new Vector2(Screen.width, Screen.height);
                var p = ParentRect;
                return new Vector2(p.width * (anchorMax.x - anchorMin.x), p.height * (anchorMax.y - anchorMin.y)) + sizeDelta;
            }
        }
        // Where the pivot sits in the parent's space when anchoredPosition is zero.
        Vector2 Reference
        {
            get
            {
                if (ScreenRoot) return new Vector2(Screen.width * pivot.x, Screen.height * pivot.y);
                var p = ParentRect;
                if (!(parentRef is RectTransform)) return Vector2.zero;
                float x0 = p.x + p.width * anchorMin.x, x1 = p.x + p.width * anchorMax.x;
                float y0 = p.y + p.height * anchorMin.y, y1 = p.y + p.height * anchorMax.y;
                return new Vector2(x0 + (x1 - x0) * pivot.x, y0 + (y1 - y0) * pivot.y);
            }
        }
        internal override Vector3 LocalPos
        {
            get { var r = Reference + anchoredPosition; return new Vector3(r.x, r.y, z); }
            set { anchoredPosition = new Vector2(value.x, value.y) - Reference; z = value.z; }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var p = ParentRect;
            if (axis == Axis.Horizontal) sizeDelta.x = size - p.width * (anchorMax.x - anchorMin.x);
            else sizeDelta.y = size - p.height * (anchorMax.y - anchorMin.y);
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }

        internal override void CopyFrom(Transform source)
        {
            base.CopyFrom(source);
            if (!(source is RectTransform r)) { LocalPos = source.localPosition; return; }
            anchorMin = r.anchorMin;
            anchorMax = r.anchorMax;
            pivot = r.pivot;
            sizeDelta = r.sizeDelta;
            anchoredPosition = r.anchoredPosition;
            z = r.z;
        }
    }

    // Screen space is world space here (overlay canvases), so the camera argument is not needed.
    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
            => rect.rect.Contains(rect.InverseTransformPoint(screenPoint));
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => RectangleContainsScreenPoint(rect, screenPoint);
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}

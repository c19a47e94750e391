// Stand-in for UnityEngine.Canvas and CanvasGroup (host engine, not served by any registry): a root
// canvas lays out in screen pixels (see RectTransform); a CanvasGroup can block raycasts and input
// for its subtree, which the pointer dispatch (EventSystem) honours.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}

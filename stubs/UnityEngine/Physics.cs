// Stand-in for UnityEngine's colliders and layers (host engine, not served by any registry): colliders
// hold their shape (no physics runs); LayerMask.NameToLayer knows the engine's built-in layers plus any
// the host names in EngineHost.Layers (the game's project settings define the rest).
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
    }

    public struct LayerMask
    {
        public static int NameToLayer(string layerName) => EngineHost.Layers.TryGetValue(layerName ?? "", out int layer) ? layer : -1;
    }
}

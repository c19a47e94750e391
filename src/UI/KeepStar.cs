/*
 * Draws a ten-point star outline as a UI mesh and fills its centre only while marked. Mark changes
 * the state and asks Unity to rebuild the mesh, but only when the value actually changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RunicStorage.UI;

internal sealed class KeepStar : MaskableGraphic
{
    internal bool Marked { get; private set; }

    internal void Mark(bool value)
    {
        if (Marked == value)
            return;
        Marked = value;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        var center = rectTransform.rect.center;
        float outer = Mathf.Min(13f,
            Mathf.Min(rectTransform.rect.width, rectTransform.rect.height) * 0.48f);
        Color32 stroke = Marked ? new Color32(255, 221, 92, 255)
            : new Color32(211, 185, 142, 195);
        // Each point adds a pair of vertices: an even index on the outer edge and an odd index 72%
        // of the way toward the centre. Points alternate between the full radius and the smaller
        // inner ratio.
        for (int i = 0; i < 10; i++)
        {
            float angle = i * Mathf.PI / 5f;
            var offset = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle))
                * (i % 2 == 0 ? outer : outer * 0.46153846f);
            mesh.AddVert(center + offset, stroke, Vector4.zero);
            mesh.AddVert(center + offset * 0.72f, stroke, Vector4.zero);
        }
        mesh.AddVert(center, new Color32(244, 145, 24, 255), Vector4.zero);
        for (int i = 0; i < 20; i += 2)
        {
            // next wraps 18 back to 0 so the last quad closes the ring. Vertex 20 is the centre,
            // which fans the inner band into a solid fill when marked.
            int next = (i + 2) % 20;
            mesh.AddTriangle(i, next, i + 1);
            mesh.AddTriangle(next, next + 1, i + 1);
            if (Marked)
                mesh.AddTriangle(i + 1, next + 1, 20);
        }
    }
}

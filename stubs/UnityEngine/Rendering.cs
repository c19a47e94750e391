// Stand-in for UnityEngine's rendering assets and components (host engine, not served by any
// registry): nothing draws. A Mesh holds its arrays, a Material its properties, a Texture2D its
// size (read from the PNG header by LoadImage), a Sprite its texture and rect. Shader.Find knows the
// engine's built-in shaders; they are supported only while SystemInfo.graphicsDeviceType is not Null.
// Host-only: the setter of SystemInfo.graphicsDeviceType (Null, headless, by default; the engine
// reports its real device) lets the host pick a device so mesh-building code runs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        /// <summary>Null (headless) by default; the host may choose a device so mesh-building code runs.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
    }

    public sealed class Shader : Object
    {
        static readonly string[] BuiltIn = { "Standard", "Sprites/Default", "UI/Default" };
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        Shader(string name) { this.name = name; }

        /// <summary>
        /// Every shader reports supported as soon as the host picks any device other than Null,
        /// whereas Unity checks each shader against the running graphics device.
        /// </summary>
        public bool isSupported => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        public static Shader Find(string name)
        {
            var loaded = World.Objects.OfType<Shader>().FirstOrDefault(s => !s.destroyed && s.name == name);
            if (loaded != null) return loaded;
            return Array.IndexOf(BuiltIn, name) >= 0 ? new Shader(name) { hideFlags = HideFlags.DontUnloadUnusedAsset } : null;
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        internal Bounds bounds;
        internal bool dynamic;

        public void MarkDynamic() => dynamic = true;
        public void Clear()
        {
            vertices = normals = new Vector3[0];
            tangents = new Vector4[0];
            uv = new Vector2[0];
            colors = new Color[0];
            triangles = new int[0];
        }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetTriangles(List<int> inTriangles, int submesh, bool calculateBounds = true)
        {
            if (inTriangles.Any(i => i < 0 || i >= vertices.Length)) throw new ArgumentException("Mesh.SetTriangles: index out of vertex range.");
            // The submesh argument is ignored, so one triangle list serves the whole mesh, whereas
            // Unity keeps a separate list per submesh.
            triangles = inTriangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
        // Tangents only feed shading; here each is the first axis orthogonal to the normal.
        public void RecalculateTangents()
        {
            var n = normals;
            tangents = vertices.Select((_, i) =>
            {
                // Unlike Unity, which derives tangents from the uv array, this reads only the
                // normals. A normal parallel to up gives a near-zero cross product, hence the
                // right-axis fallback below, and w is always 1.
                var t = i < n.Length ? Vector3.Cross(n[i], Vector3.up) : Vector3.right;
                if (t.sqrMagnitude < 1e-6f) t = Vector3.right;
                t = t.normalized;
                return new Vector4(t.x, t.y, t.z, 1f);
            }).ToArray();
        }
    }

    internal struct Bounds
    {
        internal Vector3 center, size;
        internal Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, RGB24 = 3 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Texture2D : Texture
    {
        internal readonly bool mipChain, linear;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            // The format argument is dropped, whereas in Unity the texture keeps it as its format.
            this.width = width;
            this.height = height;
            this.mipChain = mipChain;
            this.linear = linear;
        }

        // Takes the size from a PNG header (pixels are not decoded: nothing draws); false for other data.
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            byte[] tag = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only PNG headers pass, whereas Unity's LoadImage also accepts JPEG data.
            // markNonReadable is ignored here.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(tag) || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
                return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            width = w;
            height = h;
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }

        /// <summary>
        /// True only for names already given through the setters below, whereas Unity answers from
        /// the properties the material's shader declares, set or not.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetInteger(string name, int value) => properties[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetColor(int nameID, Color value) => values[nameID] = value;
    }

    public class Renderer : Component
    {
        readonly Dictionary<int, object> block = new Dictionary<int, object>();

        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear();
            foreach (var p in block) properties.values[p.Key] = p.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.Clear();
            if (properties != null) foreach (var p in properties.values) block[p.Key] = p.Value;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => World.Find<Camera>(false).FirstOrDefault(c => c.gameObject.tag == "MainCamera");
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public void SetLODs(LOD[] scriptingLODs) => lods = (LOD[])scriptingLODs.Clone();
        /// <summary>
        /// Empty here, whereas Unity recomputes the group's bounds from the renderers of its LODs.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => World.Find<T>(true);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21, Metal = 16 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

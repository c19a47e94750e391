/*
 * Builds the runtime art for the three kinds of storage piece. Create decodes the embedded gzip
 * model once per key, caches the meshes and wraps them in an LOD hierarchy that uses one shared
 * material. AddStructure adds colliders and snap points, and Icon turns an embedded image into a
 * cached sprite. Every generated asset carries DontUnloadUnusedAsset, so it survives unused-asset
 * sweeps while only these static fields refer to it. ResolveSurface must run before the first
 * Create for a found piece shader to be used, because the material is built once and then reused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace RunicStorage.Assets
{
    public static class Art
    {
        /// <summary>
        /// Decoded meshes per model key. An entry is decoded again when any of its meshes has been
        /// destroyed.
        /// </summary>
        static readonly Dictionary<string, Mesh[]> Meshes = new Dictionary<string, Mesh[]>();

        /// <summary>
        /// Sprites per key. Icon rebuilds an entry if the cached sprite has been destroyed.
        /// </summary>
        static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        const string Prefix = "RunicStorage.Art.";

        /// <summary>
        /// Keeps the generated meshes, textures, sprites, material and clip from being freed by
        /// unused-asset unloading, since only static fields hold them.
        /// </summary>
        const HideFlags Keep = HideFlags.DontUnloadUnusedAsset;

        /// <summary>
        /// One material shared by every renderer of every model. It is built on the first Create
        /// from whichever shader is available at that moment.
        /// </summary>
        static Material _surface;

        /// <summary>
        /// Set by ResolveSurface. It stays null when no supported shader named Custom/Piece was
        /// found, and MakeSurface then falls back to Shader.Find.
        /// </summary>
        static Shader _pieceShader;

        /// <summary>
        /// A single looping clip shared by every suspended part.
        /// </summary>
        static AnimationClip _hover;

        /// <summary>
        /// Looks first in the materials of the given pieces, including inactive children, and takes
        /// the first supported shader named Custom/Piece. It scans every loaded shader only if none
        /// of the pieces has one. Once a shader is held, every later call returns at once and never
        /// replaces it.
        /// </summary>
        internal static void ResolveSurface(params GameObject[] pieces)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || _pieceShader) { return; }
            foreach (GameObject candidate in pieces)
            {
                if (!candidate) { continue; }
                foreach (MeshRenderer renderer in candidate.GetComponentsInChildren<MeshRenderer>(true))
                {
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        if (!material || !material.shader || !material.shader.isSupported || material.shader.name != "Custom/Piece") { continue; }
                        _pieceShader = material.shader;
                        Debug.Log("[RunicStorage] Piece shader resolved on " + candidate.name);
                        return;
                    }
                }
            }
            foreach (Shader shader in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (!shader || shader.name != "Custom/Piece" || !shader.isSupported) { continue; }
                _pieceShader = shader;
                return;
            }
        }

        static void CheckKey(string key)
        {
            // Accepts core, terminal and module1 to module6. Because && binds tighter than ||, the
            // null test guards only the module branch, and a null key fails every test and throws.
            // Example: module7 fails the digit range, and module10 fails the length of seven.
            if (key == "core" || key == "terminal" || key != null && key.Length == 7 && key.StartsWith("module", StringComparison.Ordinal) && key[6] >= '1' && key[6] <= '6') { return; }
            throw new ArgumentOutOfRangeException("key", key, "Unknown Runic Storage model");
        }

        public static GameObject Create(string key)
        {
            CheckKey(key);

            // Without a graphics device only a bare named object is returned, so callers get no
            // renderers or LODGroup on it.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) { return new GameObject("RS_" + key); }

            Mesh[] parts;
            // A cached entry is reused only while every mesh in it is alive, because a destroyed
            // mesh tests as false. Otherwise the whole model is decoded again. Terminals have two
            // meshes and the core and modules have three, as Decode enforces.
            if (!Meshes.TryGetValue(key, out parts) || !parts[0] || !parts[1] || parts.Length == 3 && !parts[2])
            {
                Meshes[key] = parts = ReadModel(key);
            }
            if (!_surface) { _surface = MakeSurface(); }

            GameObject root = new GameObject("RS_" + key);
            MeshRenderer full = Part(root, "LOD0", parts[0]);
            MeshRenderer tiny = Part(root, "LOD1", parts[1]);
            Renderer[] nearRenderers;
            if (parts.Length == 3)
            {
                // The third mesh is the floating part. It is named Prism on the core and SpiritOrb
                // on modules, and it is the only part that is animated.
                MeshRenderer prism = Part(root, key == "core" ? "Prism" : "SpiritOrb", parts[2]);
                Suspend(prism.gameObject);
                // The floating part is listed only with the full mesh, so it vanishes together
                // with LOD0 when the far mesh takes over.
                nearRenderers = new Renderer[] { full, prism };
            }
            else { nearRenderers = new Renderer[] { full }; }
            LODGroup group = root.AddComponent<LODGroup>();
            // LOD0 shows while the object fills at least 14.5% of the screen height and LOD1 down
            // to 1.9%. Below that nothing is drawn.
            group.SetLODs(new LOD[]
            {
                new LOD(0.145f, nearRenderers), new LOD(0.019f, new Renderer[] { tiny })
            });
            // Bounds are recomputed from the child renderers so the screen-size thresholds follow
            // the model's real size.
            group.RecalculateBounds();
            return root;
        }

        /// <summary>
        /// Adds a child at the root's origin with the given mesh and the shared material. _surface
        /// must already be built, as Create ensures.
        /// </summary>
        static MeshRenderer Part(GameObject root, string name, Mesh mesh)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(root.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _surface;
            return renderer;
        }

        // A curve-only legacy Animation makes the suspended part bob without a custom update loop.
        static void Suspend(GameObject orb)
        {
            // The clip is built once. Its curve moves local y from -0.016 to 0.016 by 1.95 s and
            // back by 3.9 s with flat tangents, then loops. The curve writes an absolute
            // localPosition.y, so the part bobs around the root's origin height and any other y
            // offset on it would be overwritten.
            if (!_hover)
            {
                AnimationClip clip = new AnimationClip();
                clip.name = "RS_Suspended";
                // The clip must be marked legacy because the legacy Animation component plays it.
                clip.legacy = true;
                clip.wrapMode = WrapMode.Loop;
                clip.hideFlags = Keep;
                _hover = clip;
                _hover.SetCurve("", typeof(Transform), "localPosition.y", new AnimationCurve(
                    new Keyframe(0f, -0.016f, 0f, 0f), new Keyframe(1.95f, 0.016f, 0f, 0f), new Keyframe(3.9f, -0.016f, 0f, 0f)));
            }
            Animation animation = orb.AddComponent<Animation>();
            animation.AddClip(_hover, _hover.name);
            animation.clip = _hover;
            // Playback pauses while none of the part's renderers are visible.
            animation.cullingType = AnimationCullingType.BasedOnRenderers;
            animation.playAutomatically = true;
        }

        /// <summary>
        /// Adds colliders and snap points that match Create's model for the same key. Box takes the
        /// sizes x, y and z, then the centre y, x and z. A box whose centre y is half its height
        /// rests on y 0, e.g. 0.40 tall at 0.20.
        /// </summary>
        public static void AddStructure(GameObject root, string key)
        {
            CheckKey(key);
            bool core = key == "core", terminal = key == "terminal";
            // If there is no layer named piece, the root keeps its layer, and the child collider
            // objects copy whatever layer the root has.
            int layer = LayerMask.NameToLayer("piece");
            if (layer >= 0) { root.layer = layer; }
            if (core)
            {
                Box(root, 2.03f, 0.40f, 1.25f, 0.20f);
                Box(root, 1.43f, 0.20f, 0.87f, 0.50f);
                Box(root, 0.39f, 0.69f, 0.38f, 1.19f);
                foreach (float side in new float[] { -1f, 1f })
                {
                    Box(root, 0.30f, 1.08f, 0.39f, 0.96f, side * 0.82f);
                    // A BoxCollider always lies along its own object's axes, so each tilted arc
                    // gets a child object that carries the ±36 degree roll about z. The side sign
                    // mirrors both its position and its tilt.
                    GameObject arc = new GameObject("OakArc") { layer = root.layer };
                    arc.transform.SetParent(root.transform, false);
                    arc.transform.localPosition = new Vector3(side * 0.48f, 1.78f, 0f);
                    arc.transform.localRotation = Quaternion.Euler(0f, 0f, -side * 36f);
                    Box(arc, 0.86f, 0.29f, 0.40f);
                }
            }
            else if (terminal)
            {
                Box(root, 0.66f, 0.175f, 0.55f, 0.0875f);
                Box(root, 0.31f, 0.56f, 0.27f, 0.455f);
                // The slate box needs its own child object for the same reason: it is tipped back
                // 31 degrees about x.
                GameObject slate = new GameObject("RunicSlate") { layer = root.layer };
                slate.transform.SetParent(root.transform, false);
                slate.transform.localPosition = new Vector3(0f, 0.897f, 0f);
                slate.transform.localRotation = Quaternion.Euler(-31f, 0f, 0f);
                Box(slate, 1.09f, 0.243f, 0.817f);
            }
            else
            {
                Box(root, 0.27f, 0.362f, 0.27f, 0.181f);
                Box(root, 1.08f, 0.196f, 1.08f, 0.439f);
                Box(root, 1.08f, 0.232f, 1.08f, 1.488f);
                // A sphere covers the glass between the two plates.
                SphereCollider glass = root.AddComponent<SphereCollider>();
                glass.center = new Vector3(0f, 0.94f, 0f);
                glass.radius = 0.267f;
                foreach (float x in new float[] { -0.456f, 0.456f })
                {
                    foreach (float z in new float[] { -0.456f, 0.456f })
                    {
                        // One post stands at each of the four corners, ±0.456 from the centre.
                        Box(root, 0.151f, 0.855f, 0.151f, 0.953f, x, z);
                    }
                }
            }
            // Snap points lie on y 0 at x = ±snapX and z = ±snapZ, and modules add one more at z 0
            // on each side. The core gets four at (±1.2, ±0.8), the terminal four at (±0.6, ±0.5),
            // and a module six at x ±0.6 with z of -0.6, 0 or 0.6.
            float snapX = core ? 1.2f : 0.6f;
            float snapZ = core ? 0.8f : terminal ? 0.5f : 0.6f;
            for (int side = -1; side <= 1; side += 2)
            {
                foreach (float offset in new float[] { -snapZ, snapZ })
                {
                    Snap(root, side * snapX, offset);
                }
                if (!core && !terminal) { Snap(root, side * snapX, 0f); }
            }
        }

        static void Snap(GameObject root, float x, float z)
        {
            // Only the tag marks this object as a snap point; it has no collider or renderer.
            GameObject snap = new GameObject("_snappoint") { tag = "snappoint", layer = root.layer };
            snap.transform.SetParent(root.transform, false);
            snap.transform.localPosition = new Vector3(x, 0f, z);
        }

        static void Box(GameObject target, float x, float y, float z, float centerY = 0f, float centerX = 0f, float centerZ = 0f)
        {
            BoxCollider collider = target.AddComponent<BoxCollider>();
            collider.center = new Vector3(centerX, centerY, centerZ);
            collider.size = new Vector3(x, y, z);
        }

        /// <summary>
        /// Cached per key. The image is loaded without mipmaps and with bilinear filtering. Pixels
        /// per unit equals the texture width, so the sprite is one unit wide at any resolution,
        /// pivoted at its centre.
        /// </summary>
        public static Sprite Icon(string key)
        {
            CheckKey(key);
            Sprite result;
            if (Icons.TryGetValue(key, out result) && result) { return result; }
            Texture2D texture = LoadTexture(key + ".png", false, false);
            result = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), texture.width);
            result.name = "RS_" + key + "_icon";
            result.hideFlags = Keep;
            Icons[key] = result;
            return result;
        }

        static Stream Open(string file)
        {
            // The resource name is the namespace prefix followed by the file name. A missing
            // resource throws instead of returning null.
            Stream result = typeof(Art).Assembly.GetManifestResourceStream(Prefix + file);
            if (result == null) { throw new InvalidDataException("Missing embedded model asset " + file); }
            return result;
        }

        /// <summary>
        /// atlas selects both a mipmap chain and point filtering. linear marks non-colour data,
        /// such as the relief and metal maps, so it is sampled without sRGB conversion.
        /// </summary>
        static Texture2D LoadTexture(string name, bool linear, bool atlas = true)
        {
            using (Stream stream = Open(name))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, atlas, linear);
                // LoadImage resizes the texture to the image's own dimensions, and its true
                // argument frees the CPU copy after upload, so the pixels cannot be read back. The
                // checked cast throws rather than truncating for a stream over int range.
                if (!texture.LoadImage(reader.ReadBytes(checked((int)stream.Length)), true))
                {
                    throw new InvalidDataException("Invalid Runic Storage texture " + name);
                }
                texture.name = "RS_" + name;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = atlas ? FilterMode.Point : FilterMode.Bilinear;
                texture.anisoLevel = 1;
                texture.hideFlags = Keep;
                return texture;
            }
        }

        static Material MakeSurface()
        {
            // Prefers the resolved piece shader, then a supported Custom/Piece found by name, then
            // Standard, and throws if none is supported. The two shaders name their metal map and
            // extras differently, which is why usesPieceShader selects the property names below.
            Shader shader = _pieceShader ? _pieceShader : Shader.Find("Custom/Piece");
            bool usesPieceShader = shader && shader.isSupported;
            if (!usesPieceShader) { shader = Shader.Find("Standard"); }
            if (!shader || !shader.isSupported) { throw new InvalidOperationException("Runic Storage needs Custom/Piece or Standard"); }
            Material material = new Material(shader);
            material.name = "RS_Smithwork";
            material.hideFlags = Keep;
            // These four textures use the default atlas setting, so they have mipmaps and point
            // filtering. The colour and emission maps are sRGB, while relief and metal are linear.
            material.SetTexture("_MainTex", LoadTexture("hue.png", false));
            material.SetTexture("_BumpMap", LoadTexture("relief.png", true));
            material.SetTexture(usesPieceShader ? "_MetallicTex" : "_MetallicGlossMap", LoadTexture("metal.png", true));
            material.SetTexture("_EmissionMap", LoadTexture("embers.png", false));
            material.SetColor("_EmissionColor", Color.white);
            material.SetFloat("_Metallic", 1f);
            material.SetFloat("_Glossiness", 0.105f);
            material.SetFloat("_BumpScale", 0.85f);
            if (usesPieceShader)
            {
                material.SetFloat("_MetallicAlphaGloss", 0.49f);
                material.SetFloat("_ValueNoise", 0f);
                material.SetFloat("_AddRain", 1f);
                // The property is set only when the shader declares it.
                if (material.HasProperty("_AddSnow")) { material.SetInteger("_AddSnow", 1); }
            }
            else
            {
                // Standard ignores the normal, metallic and emission maps unless these keywords
                // are enabled.
                material.EnableKeyword("_NORMALMAP");
                material.EnableKeyword("_METALLICGLOSSMAP");
                material.EnableKeyword("_EMISSION");
            }
            return material;
        }

        static Mesh[] ReadModel(string key)
        {
            using (Stream raw = Open(key + ".rsm"))
            {
                // The using closes the resource stream, and Decode closes it too through
                // GZipStream. Closing it twice does no harm.
                return Decode(key, raw);
            }
        }

        /// <summary>
        /// The stream holds a 32-bit format tag, a byte part count (2 for terminal, 3 otherwise),
        /// and then for each part its 16-bit vertex and index counts, its vertices and its indices.
        /// The given stream is disposed. Any format error throws InvalidDataException, so no
        /// partial model is returned.
        /// </summary>
        internal static Mesh[] Decode(string key, Stream raw)
        {
            using (GZipStream gzip = new GZipStream(raw, CompressionMode.Decompress))
            using (BinaryReader reader = new BinaryReader(gzip))
            {
                if (reader.ReadUInt32() != 0x324D5352) { throw new InvalidDataException("Unknown Runic Storage mesh format"); }
                int count = reader.ReadByte();
                if (count != (key == "terminal" ? 2 : 3)) { throw new InvalidDataException("Unexpected mesh count for " + key); }
                Mesh[] result = new Mesh[count];
                for (int part = 0; part < count; part++)
                {
                    int vertices = reader.ReadUInt16(), indexCount = reader.ReadUInt16();
                    // The index count must be a multiple of three. With 16-bit
                    // counts, every index also fits the default 16-bit mesh index format.
                    if (vertices < 3 || indexCount < 3 || indexCount % 3 != 0) { throw new InvalidDataException("Invalid model counts for " + key); }
                    Vector3[] positions = new Vector3[vertices], normals = new Vector3[vertices];
                    Vector2[] uvs = new Vector2[vertices];
                    for (int index = 0; index < vertices; index++)
                    {
                        // Positions are int16 steps of 1/10000: 15000 decodes to 1.5, so
                        // coordinates stay within about ±3.28. Normals are three signed bytes
                        // scaled to unit length, and UVs map 0 to 65535 onto 0 to 1.
                        positions[index] = new Vector3(reader.ReadInt16(), reader.ReadInt16(), reader.ReadInt16()) * (1f / 10000f);
                        normals[index] = new Vector3(reader.ReadSByte(), reader.ReadSByte(), reader.ReadSByte()).normalized;
                        uvs[index] = new Vector2(reader.ReadUInt16(), reader.ReadUInt16()) / 65535f;
                    }
                    int[] faces = new int[indexCount];
                    for (int index = 0; index < indexCount; index++)
                    {
                        faces[index] = reader.ReadUInt16();
                        if (faces[index] >= vertices) { throw new InvalidDataException("Invalid mesh vertex for " + key); }
                    }
                    Mesh mesh = new Mesh();
                    mesh.name = "RS_" + key + (part == 2 ? "_Suspended" : "_LOD" + part);
                    mesh.hideFlags = Keep;
                    mesh.vertices = positions;
                    mesh.normals = normals;
                    mesh.uv = uvs;
                    mesh.triangles = faces;
                    // Tangents are computed after the normals, UVs and triangles are set because
                    // they are derived from all three. The normal map depends on them.
                    mesh.RecalculateTangents();
                    mesh.RecalculateBounds();
                    result[part] = mesh;
                }
                // Any byte left after the last part is rejected, so a file with valid parts
                // followed by extra data still fails.
                if (gzip.ReadByte() != -1) { throw new InvalidDataException("Trailing mesh data in " + key); }
                return result;
            }
        }
    }
}

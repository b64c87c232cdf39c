// Stand-in for Unity's graphics data (Mesh, MeshFilter, Renderer, MeshRenderer, SkinnedMeshRenderer, Material, Shader,
// Texture, Texture2D, RenderTexture, Sprite, Camera, Light, LODGroup, GameObject.CreatePrimitive): data holders, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Only Sphere and Cube exist here. Unity's enum also has Capsule, Cylinder, Plane and Quad.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cube = 3 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum SkinQuality { Auto = 0 }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Vector4[] tans = new Vector4[0];
        int[] tris = new int[0];
        /// <summary>
        /// Nothing here enforces the 16-bit limit. Unity reports an error when a UInt16 mesh gets
        /// more than 65535 vertices, while this stub keeps them all.
        /// </summary>
        public IndexFormat indexFormat = IndexFormat.UInt16;
        public Bounds bounds;

        // The getters hand out copies, as Unity does.
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public Vector4[] tangents => (Vector4[])tans.Clone();
        public int[] triangles { get => (int[])tris.Clone(); set { tris = (int[])value.Clone(); RecalculateBounds(); } }
        public int blendShapeCount => 0; // no blend shapes are ever added to a stand-in mesh

        public void SetVertices(List<Vector3> v) => verts = v.ToArray();
        public void SetNormals(List<Vector3> n) => norms = n.ToArray();
        /// <summary>
        /// Any channel other than 0 is silently dropped here, while Unity stores the UVs in the
        /// channel given.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uv) { if (channel == 0) uvs = uv.ToArray(); }
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true) => SetTriangles(t.ToArray(), submesh, calculateBounds);
        /// <summary>
        /// The submesh argument is ignored, and every call replaces the single triangle list. Unity
        /// sets only the given submesh and rejects an index beyond the mesh's submesh count.
        /// </summary>
        public void SetTriangles(int[] t, int submesh, bool calculateBounds = true)
        {
            tris = (int[])t.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        // Tangents along the direction of growing u, from the UVs and normals.
        public void RecalculateTangents()
        {
            if (uvs.Length != verts.Length || norms.Length != verts.Length) throw new InvalidOperationException("Mesh needs UVs and normals for tangents");
            var t = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                Vector2 d1 = uvs[b] - uvs[a], d2 = uvs[c] - uvs[a];
                float r = d1.x * d2.y - d2.x * d1.y;
                if (Mathf.Abs(r) < 1e-12f) continue;
                Vector3 s = (e1 * d2.y - e2 * d1.y) / r;
                t[a] += s; t[b] += s; t[c] += s;
            }
            tans = new Vector4[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 tt = Vector3.ProjectOnPlane(t[i], norms[i]).normalized;
                tans[i] = new Vector4(tt.x, tt.y, tt.z, 1f);
            }
        }

        internal void CopyFrom(Mesh m)
        {
            verts = m.verts; norms = m.norms; uvs = m.uvs; tans = m.tans; tris = m.tris;
            indexFormat = m.indexFormat; bounds = m.bounds;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        Material[] mats = new Material[0];

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; else mats = (Material[])mats.Clone(); mats[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }

        // Unity's rule: reading material(s) swaps each shared material for a copy owned by this renderer, once.
        public Material material
        {
            get => mats.Length > 0 ? Own(0) : null;
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) Own(i); return (Material[])mats.Clone(); }
            set => sharedMaterials = value;
        }
        Material Own(int i)
        {
            Material m = mats[i];
            if (m == null || m.owner == this) return m;
            mats = (Material[])mats.Clone();
            mats[i] = new Material(m) { name = m.name + " (Instance)", owner = this };
            return mats[i];
        }

        // The mesh's box in the space of the returned transform; false when there is none.
        protected virtual bool LocalBox(out Bounds box, out Transform space)
        {
            var mf = GetComponent<MeshFilter>();
            space = transform;
            box = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds();
            return mf != null && mf.sharedMesh != null;
        }

        // World-space box around the eight transformed corners of the local box.
        public Bounds bounds
        {
            get
            {
                if (!LocalBox(out Bounds lb, out Transform space)) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 m = space.localToWorldMatrix;
                Bounds b = new Bounds(m.MultiplyPoint3x4(lb.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    /// <summary>
    /// Both classes are empty here, so none of Unity's LODGroup or Animator members exist on them.
    /// </summary>
    public class LODGroup : Component { }
    public class Animator : Behaviour { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
        public SkinQuality quality;
        bool hasLocalBounds;
        Bounds local;
        List<float> weights = new List<float>();

        // Until set, the mesh's own bounds.
        public Bounds localBounds
        {
            get => hasLocalBounds || sharedMesh == null ? local : sharedMesh.bounds;
            set { local = value; hasLocalBounds = true; }
        }
        protected override bool LocalBox(out Bounds box, out Transform space)
        {
            space = rootBone != null ? rootBone : transform;
            box = localBounds;
            return sharedMesh != null || hasLocalBounds;
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            while (weights.Count <= index) weights.Add(0f);
            weights[index] = value;
        }
        public float GetBlendShapeWeight(int index) => index < weights.Count ? weights[index] : 0f;

        // Nothing is skinned here: the snapshot is the shared mesh as it stands.
        public void BakeMesh(Mesh mesh) { if (sharedMesh != null) mesh.CopyFrom(sharedMesh); }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        // One shader per name, made on first request.
        public static Shader Find(string name)
        {
            // This never returns null: an unknown name gets a new, empty shader. Unity's
            // Shader.Find returns null for a shader it cannot find.
            if (!shaders.TryGetValue(name, out Shader s) || s == null) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        internal Renderer owner;
        Dictionary<string, object> props = new Dictionary<string, object>();
        List<string> keywords = new List<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            props = new Dictionary<string, object>(source.props);
            keywords = new List<string>(source.keywords);
        }
        protected override Object CloneObject()
        {
            var m = (Material)base.CloneObject();
            m.props = new Dictionary<string, object>(props);
            m.keywords = new List<string>(keywords);
            m.owner = null;
            return m;
        }

        // Stand-in rule: a shader declares every property name.
        public bool HasProperty(string name) => shader != null;

        T Get<T>(string name) => props.TryGetValue(name, out object v) && v is T t ? t : default;
        public void SetFloat(string name, float value) => props[name] = value;
        public float GetFloat(string name) => Get<float>(name);
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => Get<Color>(name);
        public void SetVector(string name, Vector4 value) => props[name] = value;
        public void SetTexture(string name, Texture value) => props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetTextureScale(string name, Vector2 value) => props[name + "_ST.scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => props[name + "_ST.offset"] = value;

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new List<string>(value); }
    }

    public class Texture : Object
    {
        protected int w, h;
        public int width => w;
        public int height => h;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        public readonly TextureFormat format;
        Color32[] pixels;

        /// <summary>
        /// mipChain and linear are ignored, so this texture has no mip levels and no colour-space
        /// setting, unlike Unity's.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            w = width; h = height; format = textureFormat;
            pixels = new Color32[width * height];
        }
        // Rows bottom to top, as Unity.
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            pixels = (Color32[])colors.Clone();
        }
        // Nothing to upload: the pixels already live here.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, msaaSamples, depthBufferBits;
        public RenderTextureFormat colorFormat;
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits; msaaSamples = 1;
        }
    }

    public class RenderTexture : Texture
    {
        RenderTextureDescriptor desc;
        bool created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(new RenderTextureDescriptor(width, height, format, depth)) { }
        public RenderTexture(RenderTextureDescriptor desc) { this.desc = desc; w = desc.width; h = desc.height; }
        public RenderTextureDescriptor descriptor => desc;
        /// <summary>
        /// Only a flag is set and success is always reported, with nothing allocated. In Unity,
        /// creation can fail and return false.
        /// </summary>
        public bool Create() { created = true; return true; }
        public void Release() => created = false;
        public bool IsCreated() => created;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }   // in pixels, as Unity
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows = LightShadows.None;
    }

    public partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material defaultMaterial;

        // A new object with the shape's built-in mesh, the default material and a box collider around the shape.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!primitiveMeshes.TryGetValue(type, out Mesh mesh) || mesh == null)
                primitiveMeshes[type] = mesh = type == PrimitiveType.Cube ? CubeMesh() : SphereMesh(24, 16);
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            // Every primitive gets a BoxCollider here, while Unity gives a sphere primitive a
            // SphereCollider instead.
            var box = go.AddComponent<BoxCollider>();
            box.center = mesh.bounds.center;
            box.size = mesh.bounds.size;
            return go;
        }

        // Unit cube: four vertices per face so each face keeps its own normal and UVs.
        static Mesh CubeMesh()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            Vector3[] dirs = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var d in dirs)
            {
                Vector3 u = Mathf.Abs(d.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 r = Vector3.Cross(u, d); // with u, r spans the face; u x r points along d
                int s = v.Count;
                for (int k = 0; k < 4; k++)
                {
                    float a = (k & 1) != 0 ? 0.5f : -0.5f, b = (k & 2) != 0 ? 0.5f : -0.5f;
                    v.Add(d * 0.5f + r * a + u * b); n.Add(d); uv.Add(new Vector2(0.5f - a, b + 0.5f)); // seen from outside, r points left
                }
                // Clockwise seen from outside (Unity's front face).
                t.AddRange(new[] { s, s + 3, s + 2, s, s + 1, s + 3 });
            }
            return Build("Cube", v, n, uv, t);
        }

        // UV sphere of diameter 1.
        static Mesh SphereMesh(int lon, int lat)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int j = 0; j <= lat; j++)
                for (int i = 0; i <= lon; i++)
                {
                    float th = Mathf.PI * j / lat, ph = 2f * Mathf.PI * i / lon;
                    var p = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
                    v.Add(p * 0.5f); n.Add(p); uv.Add(new Vector2((float)i / lon, 1f - (float)j / lat));
                }
            for (int j = 0; j < lat; j++)
                for (int i = 0; i < lon; i++)
                {
                    int a = j * (lon + 1) + i, b = a + lon + 1;
                    t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            return Build("Sphere", v, n, uv, t);
        }

        static Mesh Build(string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            var m = new Mesh { name = name };
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0);
            m.RecalculateTangents();
            return m;
        }
    }
}

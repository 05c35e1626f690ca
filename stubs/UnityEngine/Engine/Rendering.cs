// Stand-in for Unity's meshes, renderers, materials, shaders and textures (the engine is not
// available here): they hold their data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        internal Vector3[] verts = new Vector3[0];
        internal List<int[]> subMeshes = new List<int[]> { new int[0] };
        Vector3[] norms = new Vector3[0];
        Color[] cols = new Color[0];

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])value.Clone(); }
        // As Unity's, assigning triangles recalculates the bounds.
        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            // Unlike Unity, which rejects indices beyond the vertex count with an error, this
            // setter stores any indices unchecked. Like Unity, it leaves the mesh with a single
            // submesh.
            set
            {
                subMeshes = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }
        public int vertexCount => verts.Length;
        public Bounds bounds { get; set; }
        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value)
                    subMeshes.Add(new int[0]);
                subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }

        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();
        /// <summary>
        /// Unity reports an error for a submesh index past subMeshCount and by default recalculates
        /// the bounds. This stub instead grows the submesh list to fit and leaves the bounds as
        /// they were.
        /// </summary>
        public void SetTriangles(int[] tris, int submesh)
        {
            if (submesh >= subMeshCount)
                subMeshCount = submesh + 1;
            subMeshes[submesh] = (int[])tris.Clone();
        }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        public void MarkDynamic() { }

        public void Clear()
        {
            verts = new Vector3[0];
            norms = new Vector3[0];
            cols = new Color[0];
            subMeshes = new List<int[]> { new int[0] };
            bounds = default(Bounds);
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                bounds = default(Bounds);
                return;
            }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Smooth normals: each vertex gets the normalised sum of its triangles' face normals.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            var tris = triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var f = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += f;
                n[tris[i + 1]] += f;
                n[tris[i + 2]] += f;
            }
            norms = n.Select(v => v.normalized).ToArray();
        }

        internal override void AfterClone()
        {
            verts = (Vector3[])verts.Clone();
            subMeshes = subMeshes.Select(s => (int[])s.Clone()).ToList();
        }

        // A unit cube (CreatePrimitive).
        internal static Mesh Box()
        {
            // This cube has 8 shared corners with smoothed normals and no UVs, whereas Unity's
            // cube primitive has 24 vertices, four per face, with flat normals.
            var m = new Mesh();
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            m.verts = v.ToArray();
            m.subMeshes[0] = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 };
            m.RecalculateBounds();
            m.RecalculateNormals();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        Mesh shared;
        bool own;

        public Mesh sharedMesh
        {
            get => shared;
            set
            {
                shared = value;
                own = false;
            }
        }

        // As Unity's: the first use makes this filter's own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (!own)
                {
                    shared = shared == null ? new Mesh() : Instantiate(shared);
                    own = true;
                }
                return shared;
            }
            set
            {
                shared = value;
                own = true;
            }
        }

        internal override void ResetForClone() => own = false;
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool own;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => shared.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set
            {
                shared = (Material[])value.Clone();
                own = false;
            }
        }

        // As Unity's: the first use gives this renderer its own copies of the shared materials.
        public Material[] materials
        {
            get
            {
                if (!own)
                {
                    // Unity names these copies with an " (Instance)" suffix; this stub keeps the
                    // source names unchanged.
                    shared = shared.Select(m => m == null ? null : new Material(m)).ToArray();
                    own = true;
                }
                return (Material[])shared.Clone();
            }
            set
            {
                shared = (Material[])value.Clone();
                own = true;
            }
        }
        public Material material
        {
            get => materials.FirstOrDefault();
            set
            {
                materials = shared.Length <= 1 ? new[] { value } : new[] { value }.Concat(shared.Skip(1)).ToArray();
            }
        }

        internal override void ResetForClone() => own = false;

        // The world axis-aligned box around the mesh's local bounds.
        public virtual Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : WorldBounds(transform, mesh.bounds);
            }
        }

        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var b = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
            return b;
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];

        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) => points = (Vector3[])positions.Clone();

        internal override void ResetForClone()
        {
            base.ResetForClone();
            points = (Vector3[])points.Clone();
        }

        public override Bounds bounds
        {
            get
            {
                if (points.Length == 0)
                    return new Bounds(transform.position, Vector3.zero);
                var world = points.Select(p => useWorldSpace ? p : transform.TransformPoint(p)).ToList();
                var b = new Bounds(world[0], Vector3.zero);
                foreach (var p in world)
                    b.Encapsulate(p);
                return b;
            }
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, object> globals = new Dictionary<string, object>();

        public static Shader Find(string name)
        {
            // Unity returns null for a shader name it does not know; this stub makes and caches a
            // shader for any name.
            if (!shaders.TryGetValue(name, out var s))
                shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static void SetGlobalFloat(string name, float value) => globals[name] = value;
        public static void SetGlobalInt(string name, int value) => globals[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[name] = value;
        public static void SetGlobalColor(string name, Color value) => globals[name] = value;
        public static void SetGlobalVectorArray(string name, Vector4[] values) => globals[name] = values.Clone();
        public static void SetGlobalVectorArray(string name, List<Vector4> values) => globals[name] = values.ToArray();
        public static void SetGlobalFloatArray(string name, float[] values) => globals[name] = values.Clone();
        public static void SetGlobalFloatArray(string name, List<float> values) => globals[name] = values.ToArray();
        public static float GetGlobalFloat(string name) => globals.TryGetValue(name, out var v) ? Convert.ToSingle(v) : 0f;
        public static int GetGlobalInt(string name) => globals.TryGetValue(name, out var v) ? Convert.ToInt32(v) : 0;
        public static Vector4 GetGlobalVector(string name) => globals.TryGetValue(name, out var v) ? (Vector4)v : default(Vector4);
        public static Vector4[] GetGlobalVectorArray(string name) => globals.TryGetValue(name, out var v) ? (Vector4[])v : null;
        public static float[] GetGlobalFloatArray(string name) => globals.TryGetValue(name, out var v) ? (float[])v : null;

        internal static void Reset() => globals.Clear();
    }

    public class Material : Object
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            props = new Dictionary<string, object>(source.props);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// Here "_Color" counts as present on every material whatever its shader, while Unity
        /// answers from the shader's own properties.
        /// </summary>
        public bool HasProperty(string name) => name == "_Color" || props.ContainsKey(name);
        public void SetFloat(string name, float value) => props[name] = value;
        public float GetFloat(string name) => props.TryGetValue(name, out var v) ? Convert.ToSingle(v) : 0f;
        public void SetInt(string name, int value) => props[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out var v) ? (Color)v : Color.white;
        public void SetVector(string name, Vector4 value) => props[name] = value;
        public Vector4 GetVector(string name) => props.TryGetValue(name, out var v) ? (Vector4)v : default(Vector4);
        public void SetTexture(string name, Texture value) => props[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        internal override void AfterClone()
        {
            props = new Dictionary<string, object>(props);
            keywords = new HashSet<string>(keywords);
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        /// <summary>
        /// This stub always clamps out-of-range coordinates, where Unity clamps or repeats them by
        /// the texture's wrap mode, which is repeat by default.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
                pixels[y * width + x] = color;
        }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>
        /// Empty here, unlike Unity, where Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        internal override void AfterClone() => pixels = (Color[])pixels.Clone();
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture?.name ?? "" };
    }

    public class TextAsset : Object
    {
        readonly byte[] data;

        public TextAsset() : this("") { }
        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text); }
        internal TextAsset(byte[] bytes) { data = bytes; }

        public string text => System.Text.Encoding.UTF8.GetString(data);
        public byte[] bytes => (byte[])data.Clone();
        public override string ToString() => text;
    }
}

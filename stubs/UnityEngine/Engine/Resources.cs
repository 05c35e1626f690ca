// Stand-in for Unity's Resources and AssetBundle (the engine is not available here). Resources are
// objects registered by the start, else files in a "Resources" folder beside the program. A
// ".survey" asset bundle is a Wavefront OBJ text mesh loaded as one GameObject prefab.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>();

        // Registers an asset for Load; files in Resources/ beside the program come after (a .png loads as a
        // Texture2D, or a Sprite when asked for one, of the file's size; .txt/.xml/.json/.bytes as TextAsset).
        // A GameObject becomes a prefab asset: it leaves the scene (no life cycle calls, not found by
        // Find/FindObjectOfType), is set active without running its life cycle, and Instantiate gives
        // active scene copies. To keep Awake/OnEnable off the prefab itself, build it inactive:
        // `var p = new GameObject("X"); p.SetActive(false);`, parent its children to it before adding
        // components to them, add the components, then `Resources.Register("X", p)`.
        public static void Register(string name, Object asset)
        {
            registered[name] = asset;
            if (asset is GameObject go)
            {
                foreach (var t in go.transform.Tree())
                {
                    t.gameObject.isAsset = true;
                    foreach (var b in t.gameObject.Components.OfType<Behaviour>())
                    {
                        b.onEnabled = false;
                        if (b is MonoBehaviour mb)
                        {
                            PlayerLoop.Live.Remove(mb);
                            PlayerLoop.PendingStart.Remove(mb);
                            mb.StopAllCoroutines();
                        }
                    }
                }
                go.SetActive(true);
            }
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (registered.TryGetValue(path, out var asset))
                return systemTypeInstance.IsInstanceOfType(asset) ? asset : null;
            var basePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", path);
            var file = new[] { ".png", ".txt", ".xml", ".json", ".bytes" }.Select(e => basePath + e).FirstOrDefault(File.Exists);
            if (file == null)
                return null;
            Object loaded;
            if (file.EndsWith(".png"))
            {
                var bytes = File.ReadAllBytes(file);
                int w = bytes.Length >= 24 ? Big(bytes, 16) : 1, h = bytes.Length >= 24 ? Big(bytes, 20) : 1;
                var tex = new Texture2D(w, h) { name = Path.GetFileName(path) };
                loaded = systemTypeInstance == typeof(Sprite) ? Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f)) : (Object)tex;
            }
            else
                loaded = new TextAsset(File.ReadAllBytes(file));
            loaded.name = Path.GetFileName(path);
            return systemTypeInstance.IsInstanceOfType(loaded) ? loaded : null;
        }

        static int Big(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];

        internal static void Reset() => registered.Clear();
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object[] allAssets { get; internal set; }
        public Object asset => allAssets.FirstOrDefault();
    }

    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        string path;
        GameObject prefab;

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => loaded.ToArray();

        public static void UnloadAllAssetBundles(bool unloadAllObjects)
        {
            foreach (var b in loaded.ToArray())
                b.Unload(unloadAllObjects);
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };

        // Null for a file that is missing, unreadable or not an OBJ mesh, as Unity gives for a corrupt bundle.
        public static AssetBundle LoadFromFile(string path)
        {
            var full = Path.GetFullPath(path);
            if (loaded.Any(b => b.path == full))
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            GameObject go;
            try
            {
                go = ReadObj(full);
            }
            catch (Exception)
            {
                go = null;
            }
            if (go == null)
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            var bundle = new AssetBundle { path = full, prefab = go, name = Path.GetFileName(path) };
            loaded.Add(bundle);
            return bundle;
        }

        static GameObject ReadObj(string file)
        {
            var verts = new List<Vector3>();
            var subs = new List<(string material, List<int> tris)>();
            string objName = Path.GetFileNameWithoutExtension(file);
            foreach (var raw in File.ReadLines(file))
            {
                var parts = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    continue;
                switch (parts[0])
                {
                    case "v":
                        verts.Add(new Vector3(Num(parts[1]), Num(parts[2]), Num(parts[3])));
                        break;
                    case "o":
                        if (parts.Length > 1)
                            objName = raw.Trim().Substring(1).Trim();
                        break;
                    case "usemtl":
                        subs.Add((parts.Length > 1 ? parts[1] : "Default", new List<int>()));
                        break;
                    case "f":
                        if (subs.Count == 0)
                            subs.Add(("Default", new List<int>()));
                        var idx = parts.Skip(1).Select(p => int.Parse(p.Split('/')[0], CultureInfo.InvariantCulture))
                            .Select(i => i < 0 ? verts.Count + i : i - 1).ToArray();
                        if (idx.Any(i => i < 0 || i >= verts.Count))
                            return null;
                        for (int i = 1; i + 1 < idx.Length; i++)
                            subs[subs.Count - 1].tris.AddRange(new[] { idx[0], idx[i], idx[i + 1] });
                        break;
                }
            }
            subs.RemoveAll(s => s.tris.Count == 0);
            if (verts.Count == 0 || subs.Count == 0)
                return null;
            var mesh = new Mesh { name = objName, vertices = verts.ToArray(), subMeshCount = subs.Count };
            for (int i = 0; i < subs.Count; i++)
                mesh.SetTriangles(subs[i].tris, i);
            mesh.RecalculateBounds();
            mesh.RecalculateNormals();
            var go = new GameObject(objName);
            go.SetActive(false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = subs.Select(s => new Material(Shader.Find("Standard")) { name = s.material }).ToArray();
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            go.isAsset = true;
            go.SetActive(true);
            return go;
        }

        static float Num(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        public Object[] LoadAllAssets() => new Object[] { prefab };
        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets().OfType<T>().ToArray();
        public AssetBundleRequest LoadAllAssetsAsync<T>() where T : Object => new AssetBundleRequest { allAssets = LoadAllAssets<T>() };
        public Object LoadAsset(string name) => LoadAllAssets().FirstOrDefault(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
        public string[] GetAllAssetNames() => new[] { prefab.name.ToLowerInvariant() };

        // Unload(true) also destroys the loaded assets (the prefab, its mesh and materials).
        public void Unload(bool unloadAllLoadedObjects)
        {
            loaded.Remove(this);
            if (unloadAllLoadedObjects && prefab)
            {
                DestroyImmediate(prefab.GetComponent<MeshFilter>().sharedMesh);
                foreach (var m in prefab.GetComponent<MeshRenderer>().sharedMaterials)
                    DestroyImmediate(m);
                DestroyImmediate(prefab);
            }
            destroyed = true;
        }
    }
}

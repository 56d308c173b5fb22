// Stand-in for the game engine (UnityEngine): stored-settings types (materials, shaders, textures,
// sounds, meshes, renderers, animators, colliders, cameras), physics queries against colliders'
// world bounds, and the asset bundle read from a zip whose art is blank placeholders.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        internal readonly HashSet<string> m_properties;
        internal Shader(string name, params string[] properties) { this.name = name; m_properties = new HashSet<string>(properties); }
        /// <summary>
        /// This finds only a Shader object that this stub has already made, so a name Unity would
        /// find among its built-in shaders gives null here.
        /// </summary>
        public static Shader Find(string name) => Live.OfType<Shader>().FirstOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue;
        readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        readonly HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; renderQueue = source.renderQueue;
            foreach (var kv in source.m_colors) m_colors[kv.Key] = kv.Value;
            foreach (var kv in source.m_floats) m_floats[kv.Key] = kv.Value;
            foreach (var kv in source.m_textures) m_textures[kv.Key] = kv.Value;
            m_keywords.UnionWith(source.m_keywords);
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string n) => shader != null && shader.m_properties.Contains(n);
        public void SetColor(string n, Color c) => m_colors[n] = c;
        public Color GetColor(string n) => m_colors.TryGetValue(n, out var c) ? c : default;
        public void SetFloat(string n, float v) => m_floats[n] = v;
        public float GetFloat(string n) => m_floats.TryGetValue(n, out var v) ? v : 0f;
        public void SetTexture(string n, Texture t) => m_textures[n] = t;
        public Texture GetTexture(string n) => m_textures.TryGetValue(n, out var t) ? t : null;
        public void EnableKeyword(string k) => m_keywords.Add(k);
        public bool IsKeywordEnabled(string k) => m_keywords.Contains(k);
    }

    public class Texture : Object { public int width, height; }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }
    public class Sprite : Object
    {
        public Texture2D texture;
        internal Sprite(string name, Texture2D texture) { this.name = name; this.texture = texture; }
    }
    public class TextAsset : Object
    {
        public string text;
        public TextAsset(string text) { this.text = text; }
    }
    public class AudioClip : Object { public float length; }

    public class Mesh : Object
    {
        public Bounds bounds;
        public int vertexCount;
        internal static Mesh Cube() => new Mesh { name = "Cube", bounds = new Bounds(Vector3.zero, Vector3.one), vertexCount = 24 };
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Behaviour
    {
        [SerializeField] Material[] m_materials = new Material[0];
        bool m_instanced;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => m_materials.FirstOrDefault();
            set => m_materials = new[] { value };
        }
        // per-renderer copies, made on first use
        public Material[] materials
        {
            get
            {
                if (!m_instanced)
                {
                    m_materials = m_materials.Select(m => m ? new Material(m) { name = m.name + " (Instance)" } : m).ToArray();
                    m_instanced = true;
                }
                return (Material[])m_materials.Clone();
            }
            set => sharedMaterials = value;
        }
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }

        internal virtual Mesh BoundsMesh => null;
        public Bounds bounds
        {
            get
            {
                var m = BoundsMesh;
                return m ? WorldBounds(transform, m.bounds) : new Bounds(transform.position, Vector3.zero);
            }
        }

        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            Bounds b = default; bool first = true;
            for (int i = 0; i < 8; i++)
            {
                var p = t.TransformPoint(local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                if (first) { b = new Bounds(p, Vector3.zero); first = false; } else b.Encapsulate(p);
            }
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        internal override Mesh BoundsMesh => sharedMesh;
        /// <summary>
        /// Only the bounds, scaled by lossyScale when useScale is set, and the vertex count are
        /// written; Unity writes the posed vertices and the other mesh data into the target mesh.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (!sharedMesh) return;
            var s = useScale ? transform.lossyScale : Vector3.one;
            mesh.bounds = new Bounds(Vector3.Scale(sharedMesh.bounds.center, s), Vector3.Scale(sharedMesh.bounds.size, s));
            mesh.vertexCount = sharedMesh.vertexCount;
        }
    }

    public class LineRenderer : Renderer { }

    public class TrailRenderer : Renderer
    {
        public float time = 5f, widthMultiplier = 1f, minVertexDistance = 0.1f;
        public Color startColor = Color.white, endColor = Color.white;
        readonly List<Vector3> m_points = new List<Vector3>();
        public void Clear() => m_points.Clear();
        /// <summary>
        /// Points are only ever added, never aged out; Unity drops trail points older than time.
        /// </summary>
        void Update()
        {
            if (m_points.Count == 0 || Vector3.Distance(m_points[m_points.Count - 1], transform.position) >= minVertexDistance)
                m_points.Add(transform.position);
        }
    }

    public class Light : Behaviour { }
    public class LODGroup : Component { }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class AnimationClip : Object
    {
        /// <summary>
        /// The body is empty, so the object is left as it is; Unity poses it from the clip at the
        /// given time.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }
    }
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }
    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
        public float weight;
    }

    public class Animator : Behaviour
    {
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
        public RuntimeAnimatorController runtimeAnimatorController;
        /// <summary>
        /// The layer and the current state are ignored: any controller with clips reports its first
        /// clip at full weight; Unity reports the clips of the state playing on that layer.
        /// </summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer) =>
            runtimeAnimatorController && runtimeAnimatorController.animationClips.Length > 0
                ? new[] { new AnimatorClipInfo { clip = runtimeAnimatorController.animationClips[0], weight = 1f } }
                : new AnimatorClipInfo[0];
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f;
        public bool loop;
        bool m_playing;
        float m_time;
        public bool isPlaying => m_playing;
        public void Play() { m_playing = clip; m_time = 0; }
        /// <summary>
        /// The stub only tracks play time and produces no sound; pitch speeds up that time, while
        /// volume has no effect.
        /// </summary>
        void Update()
        {
            if (!m_playing) return;
            m_time += Time.deltaTime * Math.Abs(pitch);
            if (m_time >= clip.length) { if (loop) m_time = 0; else m_playing = false; }
        }
    }

    public class Collider : Behaviour
    {
        public bool isTrigger;
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        public Bounds bounds => Renderer.WorldBounds(transform, LocalBounds);
    }
    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one, center;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }
    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public Vector3 center;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2);
    }
    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        public Vector3 center;
        internal override Bounds LocalBounds => new Bounds(center, new Vector3(radius * 2, Math.Max(height, radius * 2), radius * 2));
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
    }

    public static class Physics
    {
        static IEnumerable<Collider> Colliders() =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.enabled);

        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Colliders().Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        /// <summary>
        /// An origin inside a collider's bounds gives a hit at distance 0 here, because tmin starts
        /// at 0; Unity's raycasts skip colliders that contain the origin.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity)
        {
            var d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders())
            {
                var b = c.bounds;
                float tmin = 0, tmax = maxDistance;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Math.Abs(d[i]) < 1e-8f) { miss = origin[i] < b.min[i] || origin[i] > b.max[i]; continue; }
                    float t1 = (b.min[i] - origin[i]) / d[i], t2 = (b.max[i] - origin[i]) / d[i];
                    tmin = Math.Max(tmin, Math.Min(t1, t2));
                    tmax = Math.Min(tmax, Math.Max(t1, t2));
                    miss = tmin > tmax;
                }
                if (!miss) hits.Add(new RaycastHit { collider = c, distance = tmin, point = origin + d * tmin });
            }
            return hits.ToArray();
        }
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.Live.OfType<T>().Concat(GameObject.All.SelectMany(g => g.Components).OfType<T>()).ToArray();
    }

    // A zip: an entry's name less its extension names the asset, the extension gives its type.
    public class AssetBundle : Object
    {
        readonly List<Object> m_assets = new List<Object>();

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            try
            {
                using var zip = new ZipArchive(new MemoryStream(binary), ZipArchiveMode.Read);
                var bundle = new AssetBundle();
                foreach (var e in zip.Entries.Where(e => e.Name.Length > 0))
                {
                    using var s = e.Open();
                    var data = new MemoryStream();
                    s.CopyTo(data);
                    bundle.Add(Path.GetFileNameWithoutExtension(e.Name), Path.GetExtension(e.Name).ToLowerInvariant(), data.ToArray());
                }
                return bundle;
            }
            catch (InvalidDataException) { return null; }
        }

        void Add(string name, string ext, byte[] data)
        {
            switch (ext)
            {
                case ".json":
                case ".txt":
                    m_assets.Add(new TextAsset(System.Text.Encoding.UTF8.GetString(data)) { name = name });
                    break;
                case ".png":
                    var tex = new Texture2D(1, 1) { name = name };
                    m_assets.Add(tex);
                    m_assets.Add(new Sprite(name, tex));
                    break;
                case ".wav":
                    m_assets.Add(new AudioClip { name = name, length = WavLength(data) });
                    break;
                case ".prefab":
                    m_assets.Add(Prefab(name, System.Text.Encoding.UTF8.GetString(data)));
                    break;
            }
        }

        static float WavLength(byte[] d)
        {
            if (d.Length < 44 || d[0] != 'R' || d[1] != 'I') return 0f;
            int byteRate = BitConverter.ToInt32(d, 28);
            for (int i = 12; i + 8 <= d.Length;)
            {
                int size = BitConverter.ToInt32(d, i + 4);
                if (d[i] == 'd' && d[i + 1] == 'a' && d[i + 2] == 't' && d[i + 3] == 'a')
                    return byteRate > 0 ? (float)size / byteRate : 0f;
                i += 8 + size;
            }
            return 0f;
        }

        // One line per object: "childPath: Component, Component" (an empty path is the root).
        static GameObject Prefab(string name, string text)
        {
            var root = new GameObject(name) { m_asset = true };
            int mat = 0;
            foreach (var raw in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                int colon = raw.IndexOf(':');
                string path = colon < 0 ? raw : raw.Substring(0, colon).Trim();
                Transform t = root.transform;
                if (path.Length > 0)
                    foreach (var part in path.Split('/'))
                        t = t.Find(part) ?? Child(t, part);
                if (colon < 0) continue;
                foreach (var type in raw.Substring(colon + 1).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
                {
                    var ct = typeof(Object).Assembly.GetTypes().First(x => x.Name == type && typeof(Component).IsAssignableFrom(x));
                    var c = t.gameObject.AddComponent(ct);
                    // Each mesh or skinned renderer gets a unit cube and its own material with a
                    // null shader, so HasProperty is false for every name on these materials.
                    if (c is Renderer r && (r is MeshRenderer || r is SkinnedMeshRenderer))
                    {
                        if (r is SkinnedMeshRenderer smr) smr.sharedMesh = Mesh.Cube();
                        else if (!t.gameObject.GetComponent<MeshFilter>()) t.gameObject.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
                        r.sharedMaterials = new[] { new Material((Shader)null) { name = "mat" + mat++ } };
                    }
                }
            }
            return root;
        }

        static Transform Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParentRaw(parent);
            return go.transform;
        }

        public T LoadAsset<T>(string name) where T : Object =>
            m_assets.OfType<T>().FirstOrDefault(a => a.name == name);
        public T[] LoadAllAssets<T>() where T : Object => m_assets.OfType<T>().ToArray();
    }
}

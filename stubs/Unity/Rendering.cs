// Stand-in for UnityEngine's rendering types (Renderer kinds, MeshFilter, Mesh, Material, Shader,
// Texture2D, Light, LineRenderer, Camera, Gradient, primitives, UnityEngine.Rendering): they only
// hold their values. Shader.Find knows the built-in shaders the plug-in asks for and their
// properties.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point, Area }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Shader : Object
    {
        private static readonly Dictionary<string, string[]> BuiltIn = new()
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
        };
        private static readonly Dictionary<string, Shader> loaded = new();
        internal string[] properties = Array.Empty<string>();
        public static Shader Find(string name)
        {
            if (!BuiltIn.TryGetValue(name, out string[] properties)) return null;
            if (!loaded.TryGetValue(name, out Shader shader) || !shader)
                loaded[name] = shader = new Shader { name = name, properties = properties };
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new();
        private readonly HashSet<string> keywords = new();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
            keywords.UnionWith(source.keywords);
        }
        public bool HasProperty(string property) => shader && shader.properties.Contains(property);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => values.TryGetValue("_MainTex", out object t) ? (Texture)t : null; set => values["_MainTex"] = value; }
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out object c) ? (Color)c : Color.white;
        public void SetFloat(string property, float value) => values[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Sprite : Object { }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        private bool readable = true;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color)
        {
            if (!readable) throw new InvalidOperationException("Texture is not readable.");
            pixels[y * width + x] = color;
        }
        /// <summary>
        /// Nothing is uploaded, unlike Unity, which copies the pixels to the GPU; only
        /// makeNoLongerReadable has an effect.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) readable = false; }
    }

    public class Mesh : Object
    {
        private Vector3[] vertexArray = Array.Empty<Vector3>();
        private int[] triangleArray = Array.Empty<int>();
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => vertexArray; set { vertexArray = value; } }
        public int[] triangles { get => triangleArray; set => triangleArray = value; }
        public void SetVertices(List<Vector3> list) => vertexArray = list.ToArray();
        /// <summary>
        /// Both overloads ignore the submesh argument and leave bounds as they were, unlike Unity,
        /// which fills that submesh and by default recalculates bounds; here RecalculateBounds must
        /// be called after building a mesh.
        /// </summary>
        public void SetTriangles(List<int> list, int submesh) => triangleArray = list.ToArray();
        public void SetTriangles(int[] list, int submesh) => triangleArray = list.ToArray();
        // Normals are only drawn, so there is nothing to keep.
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (Vector3 v in vertexArray) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool enabledValue = true;
        [SerializeField] private Material[] materialArray = new Material[1];
        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => materialArray.FirstOrDefault(); set { if (materialArray.Length == 0) materialArray = new Material[1]; materialArray[0] = value; } }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[2];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public float widthMultiplier { get; set; } = 1f;
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;
        // The enabled camera tagged MainCamera.
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID)
            .FirstOrDefault(c => c.enabled && c.gameObject.CompareTag("MainCamera"));
        public Ray ViewportPointToRay(Vector3 position)
        {
            float tan = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 local = new((position.x * 2f - 1f) * tan * aspect, (position.y * 2f - 1f) * tan, 1f);
            // The ray starts at the camera's position, unlike Unity, which starts it on the near
            // clip plane.
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = Array.Empty<GradientColorKey>();
        public GradientAlphaKey[] alphaKeys { get; set; } = Array.Empty<GradientAlphaKey>();
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
    }

    internal static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> meshes = new();
        private static Mesh MeshOf(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out Mesh mesh) && mesh) return mesh;
            Vector3 size = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => Vector3.one,
            };
            return meshes[type] = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
        }
        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = MeshOf(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = MeshOf(type); break;
            }
            return go;
        }
    }
}

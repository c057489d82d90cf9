// Stands in for the engine's rendering side (UnityEngine, UnityEngine.Rendering): meshes,
// materials, shaders, textures, sprites, renderers, lights, particle systems, animators, cameras,
// render textures, GUI, Event and Screen. Nothing is drawn: these hold their data, and
// SystemInfo.graphicsDeviceType is Null, as on a server without a graphics device. GUI calls are
// recorded in GUI.Drawn (stand-in only) for the host to print.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }

    public enum GraphicsDeviceType
    {
        Null = 4,
    }

    public enum ShaderPropertyType
    {
        Color = 0,
        Float = 2,
        Texture = 4,
    }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Vector2[] m_Uv = new Vector2[0];
        Color[] m_Colors = new Color[0];
        int[] m_Triangles = new int[0];
        BoneWeight[] m_BoneWeights = new BoneWeight[0];
        Matrix4x4[] m_Bindposes = new Matrix4x4[0];

        public Mesh() { name = ""; }

        // Like the engine, the arrays go in and come out as copies.
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = Copy(value); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Copy(value); }
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = Copy(value); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = Copy(value); }
        /// <summary>
        /// The indices are stored without a range check. The engine refuses a triangle list that
        /// points past the vertex array and logs an error. Here such a list is kept, and
        /// RecalculateNormals or RecalculateTangents then throws when it indexes the vertex array.
        /// </summary>
        public int[] triangles { get => (int[])m_Triangles.Clone(); set => m_Triangles = Copy(value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = Copy(value); }
        public Bounds bounds { get; set; }
        static T[] Copy<T>(T[] values) => values == null ? new T[0] : (T[])values.Clone();

        public void Clear()
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0]; m_Uv = new Vector2[0];
            m_Colors = new Color[0]; m_Triangles = new int[0]; m_BoneWeights = new BoneWeight[0];
            bounds = default;
        }
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                sums[a] += face; sums[b] += face; sums[c] += face;
            }
            m_Normals = sums.Select(n => n.normalized).ToArray();
        }
        // Per-triangle tangents from the uv gradient, orthogonalised against each normal.
        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            var sums = new Vector3[count];
            if (m_Uv.Length == count)
                for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
                {
                    int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                    Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                    Vector2 d1 = m_Uv[b] - m_Uv[a], d2 = m_Uv[c] - m_Uv[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(det) < 1e-12f) continue;
                    Vector3 t = (e1 * d2.y - e2 * d1.y) / det;
                    sums[a] += t; sums[b] += t; sums[c] += t;
                }
            m_Tangents = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = i < m_Normals.Length ? m_Normals[i] : Vector3.up;
                Vector3 t = Vector3.ProjectOnPlane(sums[i], n);
                if (t.sqrMagnitude < 1e-12f) t = Vector3.ProjectOnPlane(Math.Abs(n.x) < 0.9f ? Vector3.right : Vector3.forward, n);
                t = t.normalized;
                m_Tangents[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly List<string> propertyNames = new List<string>();
        // The properties of every material using this shader, in the order they were first set.
        internal readonly List<(int id, ShaderPropertyType type)> properties = new List<(int, ShaderPropertyType)>();

        Shader() { }

        // Every name gives a shader: there are no shader files to miss.
        public static Shader Find(string name)
        {
            // The engine's Shader.Find returns null for a name it does not know. Here a new shader
            // is made and cached, so a null check after Find never fires.
            if (!shaders.TryGetValue(name, out Shader shader)) shaders[name] = shader = new Shader { name = name };
            return shader;
        }
        public static int PropertyToID(string name)
        {
            int id = propertyNames.IndexOf(name);
            if (id >= 0) return id;
            propertyNames.Add(name);
            return propertyNames.Count - 1;
        }
        internal static string PropertyName(int id) => propertyNames[id];

        internal void Learn(int id, ShaderPropertyType type)
        {
            if (!properties.Any(p => p.id == id)) properties.Add((id, type));
        }
        public int GetPropertyCount() => properties.Count;
        public int GetPropertyNameId(int propertyIndex) => properties[propertyIndex].id;
        public string GetPropertyName(int propertyIndex) => PropertyName(properties[propertyIndex].id);
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        Shader m_Shader;

        Material() { }
        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            name = source.name;
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
        }
        internal override Object CloneAsset() => new Material(this);

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public Color color { get => GetColor(Shader.PropertyToID("_Color")); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        // A property exists once the shader declares it (a bundle's material) or something set it.
        public bool HasProperty(int nameID) => values.ContainsKey(nameID) || (m_Shader != null && m_Shader.properties.Any(p => p.id == nameID));
        /// <summary>
        /// In the engine, only the shader decides, so setting a value under a name the shader lacks
        /// leaves HasProperty false. Here the same set makes it true for both overloads.
        /// </summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        void Set(int id, object value, ShaderPropertyType type)
        {
            values[id] = value;
            m_Shader?.Learn(id, type);
        }
        T Get<T>(int id) => values.TryGetValue(id, out object value) && value is T t ? t : default;

        public void SetFloat(string name, float value) => Set(Shader.PropertyToID(name), value, ShaderPropertyType.Float);
        public void SetColor(int nameID, Color value) => Set(nameID, value, ShaderPropertyType.Color);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        // An unset colour reads as clear black, as in the engine.
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public void SetTexture(int nameID, Texture value) => Set(nameID, value, ShaderPropertyType.Texture);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum FilterMode
    {
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount { get; protected set; } = 1;
    }

    public class Texture2D : Texture
    {
        Color32[] pixels = new Color32[16];
        static Texture2D white;

        // A blank 4x4, for assets made from a bundle description.
        Texture2D() { base.width = base.height = 4; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            name = "";
            Resize(width, height);
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
        }
        // Setting a size (as a bundle description does) makes a blank texture of that size.
        public override int width { get => base.width; set => Resize(value, base.height); }
        public override int height { get => base.height; set => Resize(base.width, value); }
        void Resize(int w, int h)
        {
            base.width = w;
            base.height = h;
            pixels = new Color32[w * h];
        }

        // A 4x4 white texture, as the engine's.
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                }
                return white;
            }
        }

        // No image decoder ships with the stand-in: every file counts as unreadable and the
        // texture keeps its size and pixels, as the engine does with data it cannot decode.
        public bool LoadImage(byte[] data, bool markNonReadable = false) => false;

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture size.");
            pixels = (Color32[])colors.Clone();
        }
        /// <summary>
        /// Both arguments are ignored. After makeNoLongerReadable, the engine refuses further CPU
        /// pixel reads and writes, while here GetPixels32 and SetPixels32 keep working.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        // Reads from RenderTexture.active, which never holds pixels here: the area turns clear.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int y = destY; y < Math.Min(height, destY + (int)source.height); y++)
                for (int x = destX; x < Math.Min(width, destX + (int)source.width); x++) pixels[y * width + x] = default;
        }
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    public enum RenderTextureReadWrite
    {
        sRGB = 2,
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Every call makes a new texture, and depthBuffer, format and readWrite are dropped. The
        /// engine hands back a pooled texture of the same description when one is free.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture { width = width, height = height, name = "TempBuffer" };
        public static void ReleaseTemporary(RenderTexture temp) => Object.DestroyImmediate(temp);
    }

    public static class Graphics
    {
        /// <summary>
        /// The body is empty, so nothing is copied and dest holds no image of source afterwards.
        /// The engine draws source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { name = texture ? texture.name : "", texture = texture };
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            foreach (var pair in other.values) values[pair.Key] = pair.Value;
        }
    }

    public enum SkinQuality
    {
        Bone4 = 4,
    }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        [NonSerialized] MaterialPropertyBlock m_Block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        // There is no camera, so "visible" means it would be drawn: on, active and not forced off.
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set => m_Materials = value ? new[] { value } : new Material[0];
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.CopyFrom(m_Block ?? new MaterialPropertyBlock());
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_Block ??= new MaterialPropertyBlock();
            m_Block.CopyFrom(properties);
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        // The current pose: each vertex moved by its bones, in this renderer's space without scale.
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (!sharedMesh) return;
            Vector3[] vertices = sharedMesh.vertices, normals = sharedMesh.normals;
            BoneWeight[] weights = sharedMesh.boneWeights;
            Matrix4x4[] bindposes = sharedMesh.bindposes;
            Matrix4x4 toLocal = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            var skin = new Matrix4x4[bones.Length];
            for (int b = 0; b < bones.Length; b++)
                skin[b] = bones[b] && b < bindposes.Length ? toLocal * bones[b].localToWorldMatrix * bindposes[b] : Matrix4x4.identity;
            if (weights.Length == vertices.Length && skin.Length > 0)
                for (int i = 0; i < vertices.Length; i++)
                {
                    BoneWeight w = weights[i];
                    Vector3 v = vertices[i], n = i < normals.Length ? normals[i] : Vector3.zero;
                    Vector3 p = Vector3.zero, q = Vector3.zero;
                    foreach (var (bone, weight) in new[] { (w.boneIndex0, w.weight0), (w.boneIndex1, w.weight1), (w.boneIndex2, w.weight2), (w.boneIndex3, w.weight3) })
                    {
                        if (weight <= 0f || bone < 0 || bone >= skin.Length) continue;
                        p += skin[bone].MultiplyPoint3x4(v) * weight;
                        q += skin[bone].MultiplyVector(n) * weight;
                    }
                    vertices[i] = p;
                    if (i < normals.Length) normals[i] = q.normalized;
                }
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = sharedMesh.uv;
            mesh.colors = sharedMesh.colors;
            mesh.triangles = sharedMesh.triangles;
            mesh.RecalculateBounds();
        }
    }

    public class TrailRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
    }

    public enum LightType
    {
        Point = 2,
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
    }

    public class ParticleSystem : Component
    {
        MinMaxGradient m_StartColor = Color.white, m_TrailColorOverLifetime = Color.white, m_TrailColorOverTrail = Color.white;
        ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;
        bool m_ColorOverLifetime, m_ColorBySpeed;

        // A colour, as the engine's MinMaxGradient in its single-colour mode.
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        // The modules are views onto the system, as in the engine: setting a copy's property sets
        // the system's.
        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient startColor { get => system.m_StartColor; set => system.m_StartColor = value; }
            public ParticleSystemScalingMode scalingMode { get => system.m_ScalingMode; set => system.m_ScalingMode = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.m_ColorOverLifetime; set => system.m_ColorOverLifetime = value; }
        }
        public struct ColorBySpeedModule
        {
            readonly ParticleSystem system;
            internal ColorBySpeedModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.m_ColorBySpeed; set => system.m_ColorBySpeed = value; }
        }
        public struct TrailModule
        {
            readonly ParticleSystem system;
            internal TrailModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient colorOverLifetime { get => system.m_TrailColorOverLifetime; set => system.m_TrailColorOverLifetime = value; }
            public MinMaxGradient colorOverTrail { get => system.m_TrailColorOverTrail; set => system.m_TrailColorOverTrail = value; }
        }

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public TrailModule trails => new TrailModule(this);
    }

    // There are no clips to play: the model keeps its pose unless code moves it.
    public class Animator : Behaviour { }

    /// <summary>
    /// Camera.main is always null here, even with an enabled camera tagged MainCamera in the scene.
    /// The engine would return that camera.
    /// </summary>
    public class Camera : Behaviour
    {
        // No camera renders in the host.
        public static Camera main => null;
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed values. The engine reports the current window or display size, which can
        /// change while running.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum EventType
    {
        Repaint = 7,
    }

    public class Event
    {
        // Set by the player loop while OnGUI runs.
        public static Event current { get; internal set; }
        public EventType type { get; set; }
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        // Stand-in only: one line per draw, which the host prints and clears.
        public static readonly List<string> Drawn = new List<string>();

        public static void DrawTexture(Rect position, Texture image) =>
            Drawn.Add(string.Format(CultureInfo.InvariantCulture, "DrawTexture {0} at {1} in {2}", image ? image.name : "null", position, color));
    }
}

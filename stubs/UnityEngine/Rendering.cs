// Stand-in for Unity's rendering objects: Renderer (bounds = unit cube at the transform, scaled by
// lossyScale), Material, Shader, MaterialPropertyBlock, Texture2D (pixels kept until made
// unreadable), Sprite and Mesh (engine stand-in; see README). Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        internal Material[] m_materials = Array.Empty<Material>();
        [NonSerialized] private bool m_ownsMaterial;
        [NonSerialized] private MaterialPropertyBlock m_block;

        /// <summary>A unit cube at the transform's position, scaled by its lossyScale.</summary>
        public Bounds bounds
        {
            get
            {
                // Only position and lossyScale count here. Rotation and any mesh are ignored,
                // unlike Unity, whose bounds are the world-axis box enclosing the rotated mesh.
                Vector3 scale = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z)));
            }
        }

        internal Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0)
                {
                    m_materials = new Material[1];
                }

                m_materials[0] = value;
                m_ownsMaterial = false;
            }
        }

        /// <summary>A copy of the slots; assigning replaces them.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set
            {
                m_materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
                m_ownsMaterial = false;
            }
        }

        /// <summary>This renderer's own copy of the first material, made on first read, as Unity.</summary>
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null)
                {
                    return null;
                }

                if (!m_ownsMaterial)
                {
                    Material instance = new Material(shared);
                    instance.name = shared.name + " (Instance)";
                    m_materials[0] = instance;
                    m_ownsMaterial = true;
                }

                return m_materials[0];
            }
            set
            {
                sharedMaterial = value;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_block != null)
            {
                properties.CopyFrom(m_block);
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                m_block = null;
                return;
            }

            m_block = new MaterialPropertyBlock();
            m_block.CopyFrom(properties);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_propertyIds = new Dictionary<string, int>();
        /// <summary>The built-in shaders the stand-in knows, with the properties they declare.</summary>
        private static readonly string[] s_builtIn = { "Standard", "Legacy Shaders/Diffuse", "Sprites/Default", "Unlit/Color" };

        internal readonly HashSet<int> m_properties = new HashSet<int>();

        private Shader(string name)
        {
            m_name = name;
            // Every shader declares only _Color and _MainTex, so HasProperty gives false for any
            // other name not set by SetColor. Unity differs: Standard, for one, also declares
            // properties such as _Metallic.
            m_properties.Add(PropertyToID("_Color"));
            m_properties.Add(PropertyToID("_MainTex"));
        }

        /// <summary>The same Shader object each time; null for a name that is not a known built-in shader.</summary>
        public static Shader Find(string name)
        {
            if (name == null || Array.IndexOf(s_builtIn, name) < 0)
            {
                return null;
            }

            if (!s_shaders.TryGetValue(name, out Shader shader))
            {
                shader = new Shader(name);
                s_shaders[name] = shader;
            }

            return shader;
        }

        /// <summary>A process-wide id per property name.</summary>
        public static int PropertyToID(string name)
        {
            if (!s_propertyIds.TryGetValue(name, out int id))
            {
                id = s_propertyIds.Count + 1;
                s_propertyIds[name] = id;
            }

            return id;
        }
    }

    public class Material : Object
    {
        private static Material s_default;
        private Dictionary<int, Color> m_colors = new Dictionary<int, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            m_name = source.m_name;
            m_colors = new Dictionary<int, Color>(source.m_colors);
        }

        /// <summary>The material new primitives and bundle renderers get (Unity's Default-Material).</summary>
        internal static Material Default => s_default ?? (s_default = new Material(Shader.Find("Standard")) { name = "Default-Material" });

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public bool HasProperty(string name)
        {
            int id = Shader.PropertyToID(name);
            return m_colors.ContainsKey(id) || (shader != null && shader.m_properties.Contains(id));
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        internal Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out Color value) ? value : Color.white;
    }

    /// <summary>Per-renderer property overrides.</summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> m_colors = new Dictionary<int, Color>();

        public bool isEmpty => m_colors.Count == 0;

        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;

        public Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out Color value) ? value : new Color(0f, 0f, 0f, 0f);

        public void Clear() => m_colors.Clear();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (KeyValuePair<int, Color> pair in other.m_colors)
            {
                m_colors[pair.Key] = pair.Value;
            }
        }
    }

    public class Texture : Object
    {
        internal int m_width;
        internal int m_height;

        public int width => m_width;
        public int height => m_height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>Keeps its pixels (rows bottom-up) until Apply(_, true) makes it unreadable.</summary>
    public sealed class Texture2D : Texture
    {
        private Color32[] m_pixels;
        private bool m_readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The format and mipChain arguments are ignored. Pixels are always kept as Color32
            // with no mip levels, unlike Unity, which stores the data in the requested format.
            m_width = width;
            m_height = height;
            m_pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            EnsureReadable();
            if (colors == null || colors.Length != m_pixels.Length)
            {
                throw new ArgumentException($"Array size must be at least width*height ({m_pixels.Length}).", nameof(colors));
            }

            Array.Copy(colors, m_pixels, m_pixels.Length);
        }

        /// <summary>RGBA32 bytes, four per pixel, bottom row first.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            EnsureReadable();
            if (data == null || data.Length < m_pixels.Length * 4)
            {
                throw new InvalidOperationException("LoadRawTextureData: not enough data provided (will result in overread).");
            }

            for (int i = 0; i < m_pixels.Length; i++)
            {
                m_pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
            }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Unlike Unity, updateMipmaps is ignored and nothing is uploaded to a GPU. Only
            // makeNoLongerReadable has an effect: it drops the pixels, so later SetPixels32,
            // LoadRawTextureData or Apply calls throw.
            EnsureReadable();
            if (makeNoLongerReadable)
            {
                m_readable = false;
                m_pixels = null;
            }
        }

        private void EnsureReadable()
        {
            if (!m_readable)
            {
                throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            }
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }

        /// <summary>Only the texture is kept: nothing reads the rect, pivot or pixels per unit back.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture };
        }
    }

    /// <summary>
    /// Holds no geometry at all, unlike Unity's Mesh with its vertices, triangles and bounds.
    /// </summary>
    public sealed class Mesh : Object
    {
    }
}

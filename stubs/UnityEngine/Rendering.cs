// Stand-in for UnityEngine's rendering objects (engine stand-in): Shader, Material,
// MaterialPropertyBlock, Texture/Texture2D/RenderTexture, Renderer, MeshRenderer,
// SkinnedMeshRenderer, MeshFilter, Camera, Light, GraphicsSettings and the rendering enums.
// Nothing is drawn: each object keeps the state the plugin sets and reads.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> IdNames = new List<string>();
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>(StringComparer.Ordinal);

        // Property names the shader declares, learnt from the materials that use it.
        internal readonly HashSet<int> Declared = new HashSet<int>();

        private Shader(string shaderName)
        {
            name = shaderName;
        }

        // Stand-in only: counts WarmupAllShaders calls.
        public static int warmupCount { get; private set; }

        public static int PropertyToID(string name)
        {
            name = name ?? string.Empty;
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id))
                {
                    id = IdNames.Count + 1;
                    Ids[name] = id;
                    IdNames.Add(name);
                }
                return id;
            }
        }

        internal static string NameOf(int id)
        {
            lock (Ids)
            {
                return id >= 1 && id <= IdNames.Count ? IdNames[id - 1] : null;
            }
        }

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return Loaded.TryGetValue(name, out Shader shader) && shader != null ? shader : null;
        }

        // The shader of a given name, created when first named (by a loaded material).
        internal static Shader Named(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!Loaded.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader(name);
                Loaded[name] = shader;
            }
            return shader;
        }

        public static void WarmupAllShaders()
        {
            warmupCount++;
        }
    }

    public partial class Material : Object
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        private readonly HashSet<int> _declared = new HashSet<int>();
        private readonly List<string> _keywords = new List<string>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, bool> _passes = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private Shader _shader;
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            _shader = shader;
            if (shader != null)
            {
                name = shader.name;
                _declared.UnionWith(shader.Declared);
            }
        }

        public Material(Material source)
        {
            if (source == null) return;
            name = source.name;
            CopyFrom(source);
        }

        public Shader shader
        {
            get { return _shader; }
            set
            {
                _shader = value;
                if (value != null) _declared.UnionWith(value.Declared);
            }
        }

        // -1 means the shader's own queue (Geometry, 2000, for these stand-in shaders).
        public int renderQueue
        {
            get { return _renderQueue >= 0 ? _renderQueue : 2000; }
            set { _renderQueue = value; }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public string[] shaderKeywords
        {
            get { return _keywords.ToArray(); }
            set
            {
                _keywords.Clear();
                if (value != null)
                {
                    foreach (string keyword in value)
                    {
                        if (!string.IsNullOrEmpty(keyword) && !_keywords.Contains(keyword)) _keywords.Add(keyword);
                    }
                }
            }
        }

        // Declares a property the shader has (used by the asset loader), without changing its value.
        internal void Declare(int id)
        {
            _declared.Add(id);
            _shader?.Declared.Add(id);
        }

        public bool HasProperty(int nameID) => _declared.Contains(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float value) ? value : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public int GetInt(string name) => (int)GetFloat(name);

        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color value) ? value : default(Color);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public void SetVector(int nameID, Vector4 value) => _vectors[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => _vectors.TryGetValue(nameID, out Vector4 value) ? value : default(Vector4);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));

        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture value) ? value : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public void EnableKeyword(string keyword)
        {
            if (!string.IsNullOrEmpty(keyword) && !_keywords.Contains(keyword)) _keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) _tags.Remove(tag);
            else _tags[tag] = val;
        }

        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, string.Empty);

        public string GetTag(string tag, bool searchFallbacks, string defaultValue)
            => _tags.TryGetValue(tag, out string value) ? value : defaultValue;

        public void SetShaderPassEnabled(string passName, bool enabled) => _passes[passName] = enabled;
        public bool GetShaderPassEnabled(string passName) => !_passes.TryGetValue(passName, out bool enabled) || enabled;

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat != null) CopyFrom(mat);
        }

        private void CopyFrom(Material source)
        {
            _shader = source._shader;
            _renderQueue = source._renderQueue;
            Copy(source._floats, _floats);
            Copy(source._colors, _colors);
            Copy(source._vectors, _vectors);
            Copy(source._textures, _textures);
            _declared.UnionWith(source._declared);
            _keywords.Clear();
            _keywords.AddRange(source._keywords);
            Copy(source._tags, _tags);
            Copy(source._passes, _passes);
        }

        private static void Copy<TKey, TValue>(Dictionary<TKey, TValue> from, Dictionary<TKey, TValue> to)
        {
            to.Clear();
            foreach (KeyValuePair<TKey, TValue> pair in from) to[pair.Key] = pair.Value;
        }
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();

        public bool isEmpty => Floats.Count == 0 && Colors.Count == 0 && Vectors.Count == 0;

        public void Clear()
        {
            Floats.Clear();
            Colors.Clear();
            Vectors.Clear();
        }

        public void SetFloat(int nameID, float value) => Floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => Floats.TryGetValue(nameID, out float value) ? value : 0f;
        public void SetColor(int nameID, Color value) => Colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => Colors.TryGetValue(nameID, out Color value) ? value : default(Color);
        public void SetVector(int nameID, Vector4 value) => Vectors[nameID] = value;
        public Vector4 GetVector(int nameID) => Vectors.TryGetValue(nameID, out Vector4 value) ? value : default(Vector4);

        internal void CopyTo(MaterialPropertyBlock target)
        {
            target.Clear();
            foreach (KeyValuePair<int, float> pair in Floats) target.Floats[pair.Key] = pair.Value;
            foreach (KeyValuePair<int, Color> pair in Colors) target.Colors[pair.Key] = pair.Value;
            foreach (KeyValuePair<int, Vector4> pair in Vectors) target.Vectors[pair.Key] = pair.Value;
        }
    }

    public partial class Sprite : Object
    {
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public partial class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Free = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public int depth { get; set; }

        // Stand-in only: how many temporaries are handed out and not yet released.
        public static int temporaryCount { get; private set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            temporaryCount++;
            for (int i = 0; i < Free.Count; i++)
            {
                RenderTexture texture = Free[i];
                if (texture != null && texture.width == width && texture.height == height && texture.depth == depthBuffer)
                {
                    Free.RemoveAt(i);
                    return texture;
                }
            }
            return new RenderTexture(width, height, depthBuffer);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || Free.Contains(temp)) return;
            temporaryCount--;
            Free.Add(temp);
        }
    }

    public partial class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool _instanced;
        private MaterialPropertyBlock _block;
        private bool _enabled = true;

        internal override bool StandInEnabled => _enabled;

        public bool enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = GraphicsSettings.defaultRenderingLayerMask;
        public int sortingOrder { get; set; }
        public bool forceRenderingOff { get; set; }

        // Visible means drawn if a camera looked: enabled, active and not forced off.
        public bool isVisible => _enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
                _instanced = false;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set
            {
                _materials = value != null ? (Material[])value.Clone() : new Material[0];
                _instanced = false;
            }
        }

        // The first read gives the renderer its own copies of its materials, as Unity does.
        public Material material
        {
            get
            {
                InstanceMaterials();
                return _materials.Length > 0 ? _materials[0] : null;
            }
            set
            {
                sharedMaterial = value;
                _instanced = true;
            }
        }

        public Material[] materials
        {
            get
            {
                InstanceMaterials();
                return (Material[])_materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                _instanced = true;
            }
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(_materials);
        }

        private void InstanceMaterials()
        {
            if (_instanced) return;
            for (int i = 0; i < _materials.Length; i++)
            {
                Material shared = _materials[i];
                if (shared != null)
                {
                    _materials[i] = new Material(shared) { name = shared.name + " (Instance)" };
                }
            }
            _instanced = true;
        }

        public bool HasPropertyBlock() => _block != null && !_block.isEmpty;

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) return;
            if (_block != null) _block.CopyTo(properties);
            else properties.Clear();
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                _block = null;
                return;
            }
            // A fresh block each time: a copy made by Instantiate may share the old one.
            _block = new MaterialPropertyBlock();
            properties.CopyTo(_block);
        }

        // The world box of what the renderer draws; a renderer without geometry is a point.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalGeometryBounds();
                return TransformBounds(GeometryMatrix(), local);
            }
        }

        internal virtual Bounds LocalGeometryBounds() => new Bounds(Vector3.zero, Vector3.zero);

        internal virtual Matrix4x4 GeometryMatrix() => transform.localToWorldMatrix;

        internal static Bounds TransformBounds(Matrix4x4 matrix, Bounds local)
        {
            Vector3 min = local.min;
            Vector3 max = local.max;
            Bounds world = new Bounds(matrix.MultiplyPoint3x4(min), Vector3.zero);
            for (int corner = 1; corner < 8; corner++)
            {
                Vector3 point = new Vector3(
                    (corner & 1) != 0 ? max.x : min.x,
                    (corner & 2) != 0 ? max.y : min.y,
                    (corner & 4) != 0 ? max.z : min.z);
                world.Encapsulate(matrix.MultiplyPoint3x4(point));
            }
            return world;
        }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds LocalGeometryBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            return mesh != null ? mesh.bounds : base.LocalGeometryBounds();
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private Transform[] _bones = new Transform[0];
        private Bounds _localBounds;
        private bool _localBoundsSet;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get { return (Transform[])_bones.Clone(); }
            set { _bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        }

        public Bounds localBounds
        {
            get { return _localBoundsSet ? _localBounds : (sharedMesh != null ? sharedMesh.bounds : default(Bounds)); }
            set { _localBounds = value; _localBoundsSet = true; }
        }

        internal override Bounds LocalGeometryBounds() => localBounds;

        internal override Matrix4x4 GeometryMatrix()
            => rootBone != null ? rootBone.localToWorldMatrix : transform.localToWorldMatrix;

        // Without skinning weights the baked pose is the shared mesh itself.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) return;
            mesh.Clear();
            if (sharedMesh != null) mesh.CopyFrom(sharedMesh);
        }
    }

    public partial class MeshFilter : Component
    {
        private Mesh _mesh;
        private bool _own;

        public Mesh sharedMesh
        {
            get { return _mesh; }
            set { _mesh = value; _own = false; }
        }

        // The first read gives the filter its own copy of the mesh, as Unity does.
        public Mesh mesh
        {
            get
            {
                if (!_own && _mesh != null)
                {
                    Mesh copy = new Mesh();
                    copy.CopyFrom(_mesh);
                    copy.name = _mesh.name + " Instance";
                    _mesh = copy;
                }
                _own = true;
                return _mesh;
            }
            set { _mesh = value; _own = true; }
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public partial class Camera : Behaviour
    {
        private static readonly List<Camera> All = new List<Camera>();

        public Camera()
        {
            All.Add(this);
        }


        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        // Stand-in only: how many times Render() ran on this camera.
        public int renderCount { get; private set; }

        // The first enabled, active camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera camera in Live())
                {
                    if (camera.CompareTag("MainCamera")) return camera;
                }
                return null;
            }
        }

        public static Camera current { get; private set; }

        public static Camera[] allCameras => Live().ToArray();

        private static List<Camera> Live()
        {
            All.RemoveAll(camera => camera == null);
            return All.FindAll(camera => camera.isActiveAndEnabled);
        }

        public void Render()
        {
            Camera previous = current;
            current = this;
            renderCount++;
            current = previous;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float aspect = targetTexture != null && targetTexture.height > 0 ? (float)targetTexture.width / targetTexture.height : 16f / 9f;
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float depth = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(
                0.5f + local.x / (depth * tan * aspect) * 0.5f,
                0.5f + local.y / (depth * tan) * 0.5f,
                local.z);
        }
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public partial class RenderPipelineAsset : ScriptableObject
    {
    }

    public static partial class GraphicsSettings
    {
        // Stand-in: the host picks the pipeline asset; none means the built-in pipeline.
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ?? defaultRenderPipeline;
        public static uint defaultRenderingLayerMask { get; set; } = 1u;
    }
}

namespace UnityEngine
{
    public static partial class QualitySettings
    {
        public static UnityEngine.Rendering.RenderPipelineAsset renderPipeline { get; set; }
    }
}

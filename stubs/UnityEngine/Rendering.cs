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
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>(StringComparer.Ordinal);

        // The properties the shader declares, with their default values, learnt from the
        // materials of loaded bundles that use it.
        internal readonly Dictionary<int, object> Declared = new Dictionary<int, object>();

        private Shader(string shaderName)
        {
            name = shaderName;
        }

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

        // Every shader the game asks for by name is part of the build here; one object per name.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!Known.TryGetValue(name, out Shader shader) || shader == null)
            {
                // A name with no matching shader still gets a new object here. Unity returns null
                // for a shader that is not in the build.
                shader = new Shader(name);
                Known[name] = shader;
            }
            return shader;
        }

        // Nothing is compiled in the stand-in; the call only records that it happened.
        public static void WarmupAllShaders()
        {
            warmedUp = true;
        }

        internal static bool warmedUp;
    }

    public partial class Material : Object
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly List<string> _keywords = new List<string>();
        private Shader _shader;
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            _shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) return;
            name = source.name;
            _shader = source._shader;
            _renderQueue = source._renderQueue;
            foreach (KeyValuePair<int, float> pair in source._floats) _floats[pair.Key] = pair.Value;
            foreach (KeyValuePair<int, Color> pair in source._colors) _colors[pair.Key] = pair.Value;
            _keywords.AddRange(source._keywords);
        }

        public Shader shader
        {
            get { return _shader; }
            set { _shader = value; }
        }

        // -1 means the shader's own queue (Geometry, 2000, for the stand-in shaders).
        public int renderQueue
        {
            get { return _renderQueue >= 0 ? _renderQueue : 2000; }
            set { _renderQueue = value; }
        }

        // A property exists when the shader declares it.
        public bool HasProperty(int nameID) => _shader != null && _shader.Declared.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float value) ? value : Default<float>(nameID);

        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color value) ? value : Default<Color>(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public void EnableKeyword(string keyword)
        {
            if (!string.IsNullOrEmpty(keyword) && !_keywords.Contains(keyword)) _keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        private T Default<T>(int nameID)
        {
            return _shader != null && _shader.Declared.TryGetValue(nameID, out object value) && value is T typed ? typed : default(T);
        }
    }

    public sealed partial class MaterialPropertyBlock
    {
        /// <summary>
        /// This stub block keeps only colors. Unity's block also holds floats, vectors, matrices
        /// and textures.
        /// </summary>
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();

        public void Clear() => Colors.Clear();

        public void SetColor(int nameID, Color value) => Colors[nameID] = value;

        internal void CopyTo(MaterialPropertyBlock target)
        {
            target.Colors.Clear();
            foreach (KeyValuePair<int, Color> pair in Colors) target.Colors[pair.Key] = pair.Value;
        }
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

        // Temporaries are pooled: a released one of the same size is handed out again.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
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
            if (temp != null && !Free.Contains(temp)) Free.Add(temp);
        }
    }

    public partial class Renderer : Component
    {
        private Material[] _materials = new Material[0];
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
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set
            {
                _materials = value != null ? (Material[])value.Clone() : new Material[0];
            }
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(_materials);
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

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }

        public Transform[] bones
        {
            get { return (Transform[])_bones.Clone(); }
            set { _bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        }

        internal override Bounds LocalGeometryBounds() => sharedMesh != null ? sharedMesh.bounds : base.LocalGeometryBounds();

        internal override Matrix4x4 GeometryMatrix()
            => rootBone != null ? rootBone.localToWorldMatrix : transform.localToWorldMatrix;

        // Nothing is animated, so the posed mesh is the shared mesh itself.
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) return;
            mesh.Clear();
            if (sharedMesh != null) mesh.CopyFrom(sharedMesh);
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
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

        private static List<Camera> Live()
        {
            All.RemoveAll(camera => camera == null);
            return All.FindAll(camera => camera.isActiveAndEnabled);
        }

        public void Render()
        {
            // Unity's Render draws the camera's view into its target and runs the render
            // callbacks. This stub only counts the call.
            renderCount++;
        }
    }

    public partial class Light : Behaviour
    {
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
        /// <summary>
        /// Unity returns the current quality level's pipeline asset when one is set, and the
        /// default only otherwise. This stub ignores quality levels and always returns the default.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
        public static uint defaultRenderingLayerMask { get; set; } = 1u;
    }
}

// Stand-in for the engine's renderers, cameras, lights and quality settings. Nothing is drawn;
// cameras do the plain projection maths (see Camera).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] shared = Array.Empty<Material>();
        bool instanced;
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Unity's isVisible is true only when some camera sees the renderer; here it depends only
        /// on enabled and activity.
        /// </summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// A box at the position sized by lossyScale, not the world bounds of the mesh as in Unity.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set { shared = new[] { value }; instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = value ?? Array.Empty<Material>(); instanced = false; } }
        /// <summary>As in the engine, reading material gives this renderer its own copies.</summary>
        public Material material { get { Instance(); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { Instance(); return sharedMaterials; } set => sharedMaterials = value; }
        void Instance()
        {
            if (instanced) return;
            shared = shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
            instanced = true;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            if (properties != null) foreach (var p in properties.values) block.values[p.Key] = p.Value;
        }
        /// <summary>
        /// materialIndex is ignored: one block is kept for all materials, unlike Unity's
        /// per-material blocks.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (block != null) foreach (var p in block.values) dest.values[p.Key] = p.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(shared); }
        public void GetMaterials(List<Material> m) { Instance(); GetSharedMaterials(m); }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
    }

    public partial class MeshRenderer : Renderer { }
    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unlike Unity, reading mesh returns the shared mesh instead of giving this filter its own
        /// copy.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }


    public partial class SpriteRenderer : Renderer
    {
        Sprite _sprite;
        public Sprite sprite { get => _sprite; set { _sprite = value; if (value != null && drawMode == SpriteDrawMode.Simple) size = value.rect.size / value.pixelsPerUnit; } }
        public Color color { get; set; } = Color.white;
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; }
        public override Bounds bounds
        {
            get
            {
                var sz = drawMode == SpriteDrawMode.Simple && _sprite != null ? (Vector2)_sprite.bounds.size : size;
                var centre = _sprite != null && drawMode == SpriteDrawMode.Simple ? _sprite.bounds.center : Vector3.zero;
                var s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(centre), new Vector3(Mathf.Abs(sz.x * s.x), Mathf.Abs(sz.y * s.y), 0));
            }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
    }

    public partial class LineRenderer : Renderer { }
    public partial class TrailRenderer : Renderer { }
    public partial class ParticleSystemRenderer : Renderer
    {
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    /// <summary>
    /// Projection maths only: the camera sits at its transform (scale ignored) looking down its local +z.
    /// Orthographic: a view of 2 * orthographicSize units high; perspective: fieldOfView is vertical.
    /// Screen pixels cover pixelRect (the target texture's size, or the Screen's, times rect).
    /// </summary>
    public partial class Camera : Behaviour
    {
        float? fixedAspect;
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowMSAA { get; set; } = true;
        public int targetDisplay { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public Rect pixelRect
        {
            get { float w = targetTexture?.width ?? Screen.width, h = targetTexture?.height ?? Screen.height; return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h); }
            set { float w = targetTexture?.width ?? Screen.width, h = targetTexture?.height ?? Screen.height; rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h); }
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public float aspect { get => fixedAspect ?? (pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight); set => fixedAspect = value; }
        public void ResetAspect() => fixedAspect = null;

        public static Camera main
        {
            get
            {
                var all = allCameras;
                // When no camera is tagged MainCamera this stub falls back to any active camera;
                // Unity returns null.
                return all.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? all.FirstOrDefault();
            }
        }
        /// <summary>
        /// Unity's current is the camera now rendering, null outside rendering; here it is always
        /// main.
        /// </summary>
        public static Camera current => main;
        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();

        float HalfHeightAt(float z) => orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float hh = HalfHeightAt(v.z);
            var local = new Vector3((v.x - 0.5f) * 2f * hh * aspect, (v.y - 0.5f) * 2f * hh, v.z);
            return transform.position + transform.rotation * local;
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float hh = HalfHeightAt(local.z);
            if (hh == 0f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(local.x / (2f * hh * aspect) + 0.5f, local.y / (2f * hh) + 0.5f, local.z);
        }
        public Vector3 ViewportToScreenPoint(Vector3 v) { var r = pixelRect; return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z); }
        public Vector3 ScreenToViewportPoint(Vector3 s)
        { var r = pixelRect; return new Vector3(r.width == 0 ? 0 : (s.x - r.x) / r.width, r.height == 0 ? 0 : (s.y - r.y) / r.height, s.z); }
        public Vector3 WorldToScreenPoint(Vector3 p) => ViewportToScreenPoint(WorldToViewportPoint(p));
        public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(ScreenToViewportPoint(s));
        public Ray ViewportPointToRay(Vector3 v)
        {
            if (orthographic) return new Ray(ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane)), transform.rotation * Vector3.forward);
            var origin = transform.position;
            return new Ray(origin, ViewportToWorldPoint(new Vector3(v.x, v.y, 1f)) - origin);
        }
        public Ray ScreenPointToRay(Vector3 s) => ViewportPointToRay(ScreenToViewportPoint(s));
        public void Render() { }
        /// <summary>
        /// Unity also copies the other camera's transform, layer and all its other settings; only
        /// the fields below are copied here.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; orthographic = other.orthographic; orthographicSize = other.orthographicSize;
            nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor; cullingMask = other.cullingMask; rect = other.rect; depth = other.depth;
        }
    }

    public partial class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public enum ShadowQuality { Disable, HardOnly, All }
    public enum ShadowResolution { Low, Medium, High, VeryHigh }

    public static partial class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
    }


    /// <summary>Nothing is rendered: captures leave the target as it was.</summary>
    public static partial class ScreenCapture
    {
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) { }
    }

    public partial struct LayerMask
    {
        static readonly string[] builtin = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };
        /// <summary>
        /// Only built-in layers are known here; Unity also finds the project's own named layers.
        /// </summary>
        public static int NameToLayer(string name) => Array.IndexOf(builtin, name) is int i && i >= 0 && name != "" ? i : -1;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum GraphicsDeviceType { OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D11 = 2, Direct3D12 = 18, Vulkan = 21, Null = 4 }

    public sealed partial class SortingGroup : Behaviour
    {
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool sortAtRoot { get; set; }
    }
}

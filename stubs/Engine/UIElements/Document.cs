// Stand-in for the engine's UI Toolkit documents and assets: UIDocument (with a registry of the live
// documents for the driver), PanelSettings (one panel each), style sheets and tree assets as inert data,
// vector drawing (Painter2D, MeshGenerationContext) and filters as inert holders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }
    public enum PanelRenderMode { ScreenSpaceOverlay, WorldSpace }
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Bevel, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }

    /// <summary>A document: its root element is attached under its PanelSettings' panel while the component is
    /// enabled and active (sorted by sortingOrder), and detached when it is disabled or destroyed.</summary>
    [DisallowMultipleComponent]
    public sealed partial class UIDocument : MonoBehaviour
    {
        static readonly List<UIDocument> live = new List<UIDocument>();
        /// <summary>The enabled documents, in order of enabling (for the driver).</summary>
        public static IReadOnlyList<UIDocument> Live => live;
        // Kept outside the fields so that an Instantiate'd copy gets its own root.
        static readonly ConditionalWeakTable<UIDocument, VisualElement> roots = new ConditionalWeakTable<UIDocument, VisualElement>();

        [SerializeField] PanelSettings m_PanelSettings;
        [SerializeField] VisualTreeAsset sourceAsset;
        [SerializeField] float m_SortingOrder;
        [SerializeField] UIDocument m_ParentUI;

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set { if (m_PanelSettings == value) return; Detach(); m_PanelSettings = value; if (isActiveAndEnabled) Attach(); }
        }
        public VisualTreeAsset visualTreeAsset
        {
            get => sourceAsset;
            set { sourceAsset = value; if (roots.TryGetValue(this, out var r)) { r.Clear(); sourceAsset?.CloneTree(r); } }
        }
        public float sortingOrder { get => m_SortingOrder; set { m_SortingOrder = value; if (isActiveAndEnabled) Attach(); } }
        public UIDocument parentUI => m_ParentUI;
        public PanelRenderMode worldSpaceSizeMode { get; set; }
        public IPanel runtimePanel => rootVisualElement?.panel;
        public VisualElement rootVisualElement
        {
            get
            {
                if (!roots.TryGetValue(this, out var root))
                {
                    root = new TemplateContainer(gameObject != null ? gameObject.name + "-container" : null) { name = (gameObject != null ? gameObject.name : "UIDocument") + "-container", pickingMode = PickingMode.Ignore };
                    root.StretchToParentSize();
                    roots.Add(this, root);
                    sourceAsset?.CloneTree(root);
                    if (isActiveAndEnabled) Attach();
                }
                return root;
            }
        }

        void OnEnable() { if (!live.Contains(this)) live.Add(this); Attach(); }
        void OnDisable() { live.Remove(this); Detach(); }
        void OnDestroy() { live.Remove(this); Detach(); }

        void Attach()
        {
            var root = rootVisualElement;
            var panelRoot = PanelSettings.PanelOf(m_PanelSettings).visualTree;
            if (root.hierarchy.parent != panelRoot) panelRoot.hierarchy.Add(root);
            // order the panel's documents by sortingOrder (stable)
            float Order(VisualElement c) => live.Concat(new[] { this }).FirstOrDefault(d => roots.TryGetValue(d, out var r) && r == c)?.m_SortingOrder ?? float.MinValue;
            var sorted = panelRoot.children.OrderBy(Order).ToList();
            panelRoot.children.Clear(); panelRoot.children.AddRange(sorted);
        }
        void Detach() { if (roots.TryGetValue(this, out var root)) root.RemoveFromHierarchy(); }
    }

    public partial class PanelSettings : ScriptableObject
    {
        static readonly ConditionalWeakTable<PanelSettings, Panel> panels = new ConditionalWeakTable<PanelSettings, Panel>();
        static Panel defaultPanel;
        /// <summary>The panel of these settings (null: a shared default panel).</summary>
        internal static Panel PanelOf(PanelSettings s)
        {
            if (s == null) return defaultPanel ??= new Panel(null);
            if (!panels.TryGetValue(s, out var p)) { p = new Panel(s); panels.Add(s, p); }
            return p;
        }
        public ThemeStyleSheet themeStyleSheet { get; set; }
        public TextCore.Text.PanelTextSettings textSettings { get; set; }
        public RenderTexture targetTexture { get; set; }
        public PanelRenderMode renderMode { get; set; }
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPixelSize;
        public float referenceSpritePixelsPerUnit { get; set; } = 100;
        public float scale { get; set; } = 1f;
        public float referenceDpi { get; set; } = 96;
        public float fallbackDpi { get; set; } = 96;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
        public float sortingOrder { get; set; }
        public int targetDisplay { get; set; }
        public bool clearDepthStencil { get; set; } = true;
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; } = Color.clear;
        public uint vertexBudget { get; set; }
        /// <summary>
        /// Empty in this stub, so the function is dropped. In Unity it maps screen positions to
        /// panel space for the panel's events.
        /// </summary>
        public void SetScreenToPanelSpaceFunction(Func<Vector2, Vector2> screentoPanelSpaceFunction) { }
    }

    public partial class StyleSheet : ScriptableObject
    {
        public bool contentHash { get; set; }
    }
    public partial class ThemeStyleSheet : StyleSheet { }

    /// <summary>A tree asset with no content (no asset files are read): clones give an empty TemplateContainer.</summary>
    public partial class VisualTreeAsset : ScriptableObject
    {
        public TemplateContainer Instantiate() => new TemplateContainer(name) { templateSource = this };
        public TemplateContainer Instantiate(string bindingPath) => Instantiate();
        public TemplateContainer CloneTree() => Instantiate();
        public void CloneTree(VisualElement target) { }
        public void CloneTree(VisualElement target, out int firstElementIndex, out int elementAddedCount) { firstElementIndex = target?.childCount ?? 0; elementAddedCount = 0; }
    }

    public sealed partial class VectorImage : ScriptableObject
    {
        public float width { get; internal set; }
        public float height { get; internal set; }
    }

    // ---- drawing (recorded nowhere: no rendering) ----
    public partial struct Vertex
    {
        public const float nearZ = -1f;
        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
        public Vector4 opacityPageSVGSettingIndex;
    }

    public sealed partial class MeshWriteData
    {
        public int vertexCount { get; internal set; }
        public int indexCount { get; internal set; }
        /// <summary>
        /// A fixed full-texture rectangle in this stub. In Unity it is the region of the allocated
        /// texture, such as its place in an atlas.
        /// </summary>
        public Rect uvRegion => new Rect(0, 0, 1, 1);
        public void SetNextVertex(Vertex vertex) { }
        public void SetNextIndex(ushort index) { }
        public void SetAllVertices(Vertex[] vertices) { }
        public void SetAllIndices(ushort[] indices) { }
    }

    public partial class MeshGenerationContext
    {
        public VisualElement visualElement { get; internal set; }
        public Painter2D painter2D { get; } = new Painter2D();
        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null) => new MeshWriteData { vertexCount = vertexCount, indexCount = indexCount };
        public void DrawText(string text, Vector2 pos, float fontSize, Color color, TextCore.Text.FontAsset font = null) { }
        public void DrawVectorImage(VectorImage vectorImage, Vector2 offset, Angle rotationAngle, Vector2 scale) { }
    }

    public partial class Painter2D : IDisposable
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }
        public float miterLimit { get; set; } = 10f;
        public void Clear() { }
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) { }
        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
        /// <summary>
        /// Always false in this stub, and the image is left unchanged. In Unity it writes the
        /// painted paths into the vector image and returns true on success.
        /// </summary>
        public bool SaveToVectorImage(VectorImage vectorImage) => false;
        public void Dispose() { }
    }

    // ---- filters (inert) ----
    public partial struct FilterFunction
    {
        public FilterFunctionDefinition customDefinition { get; set; }
        public FilterFunction(FilterFunctionDefinition customDefinition) { this.customDefinition = customDefinition; }
    }
    public partial class FilterFunctionDefinition : ScriptableObject
    {
        public string filterName { get; set; }
        public FilterParameterDeclaration[] parameters { get; set; }
        public PostProcessingPass[] passes { get; set; }
    }
    public partial struct FilterParameterDeclaration { public string name { get; set; } }
    public partial struct ParameterBinding { public int index { get; set; } public string name { get; set; } }
    public partial struct PostProcessingMargins { public float left, top, right, bottom; }
    public partial struct FilterPassContext
    {
        public FilterFunction filterFunction { get; set; }
        public bool readsGamma { get; set; }
        public bool writesGamma { get; set; }
    }
    public partial struct PostProcessingPass
    {
        public delegate void PrepareMaterialPropertyBlockDelegate(MaterialPropertyBlock mpb, FilterFunction func);
        public delegate void ApplySettingsDelegate(MaterialPropertyBlock mpb, FilterPassContext context);
        public Material material { get; set; }
        public int passIndex { get; set; }
        public ParameterBinding[] parameterBindings { get; set; }
        public PrepareMaterialPropertyBlockDelegate prepareMaterialPropertyBlockCallback { get; set; }
        public ApplySettingsDelegate applySettingsCallback { get; set; }
        public PostProcessingMargins readMargins { get; set; }
        public PostProcessingMargins writeMargins { get; set; }
    }
}

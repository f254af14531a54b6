// BORROWED
// Shells of types other helpers own (engine core, uGUI, UI Toolkit), with only the standard members the plug-in stand-ins use.
namespace UnityEngine
{
    public partial class RectTransform : Transform { public Vector2 anchoredPosition { get; set; } }
    public partial class Renderer : Component { }
    public partial class SpriteRenderer : Renderer { public Color color { get; set; } }
    public partial class AnimationCurve { public float Evaluate(float time) => time; }
    public partial class Gradient { }
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { public Texture2D(int width, int height) { } }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public partial class Graphic : EventSystems.UIBehaviour { public virtual Color color { get; set; } }
}

namespace UnityEngine.UIElements
{
    public partial class VectorImage : ScriptableObject { }
}

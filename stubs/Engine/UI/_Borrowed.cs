// Shells of types owned by other helpers (core engine types), borrowed by the uGUI stand-in; reconciled at merge.
namespace UnityEngine
{
    public partial class Camera : Behaviour { public Vector3 WorldToScreenPoint(Vector3 position) => default; }
    public partial class Sprite : Object { }
    public partial class Texture : Object { }
    public partial class Material : Object { public Material(Shader shader) { } public Material(Material source) { } }
    public partial class Shader : Object { public static Shader Find(string name) => null; }
    public partial class Renderer : Component { }
    public partial class MeshRenderer : Renderer { }
    public partial class RectOffset { public int top { get; set; } }
}

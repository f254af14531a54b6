// Stand-in for the Unity UI Extensions plug-in (UnityEngine.UI.Extensions): components that hold their values.
namespace UnityEngine.UI.Extensions
{
    public partial class RangeSlider : MonoBehaviour
    {
        public float LowValue { get; set; }
        public float HighValue { get; set; }
    }

    public partial class Gradient2 : MonoBehaviour
    {
        public Gradient EffectGradient { get; set; }
    }
}

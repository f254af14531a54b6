// Stand-in for the Post Processing package (UnityEngine.Rendering.PostProcessing): inert components holding settings.
namespace UnityEngine.Rendering.PostProcessing
{
    public sealed partial class PostProcessResources : ScriptableObject { }

    public sealed partial class FastApproximateAntialiasing
    {
        public bool fastMode;
        public bool keepAlpha;
    }

    public sealed partial class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None, FastApproximateAntialiasing, SubpixelMorphologicalAntialiasing, TemporalAntialiasing }

        public Transform volumeTrigger;
        /// <summary>
        /// An int here, where the package declares volumeLayer as a LayerMask.
        /// </summary>
        public int volumeLayer;
        public Antialiasing antialiasingMode;
        public FastApproximateAntialiasing fastApproximateAntialiasing = new FastApproximateAntialiasing();
        public PostProcessResources resources { get; private set; }
        public void Init(PostProcessResources resources) { this.resources = resources; }
    }
}

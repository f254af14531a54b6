// Stand-in for the Beautify image-effect plug-in (BeautifyEffect): an inert camera component holding its settings.
namespace BeautifyEffect
{
    public enum BEAUTIFY_QUALITY { BestQuality, BestPerformance, Basic }

    public partial class Beautify : UnityEngine.MonoBehaviour
    {
        public BEAUTIFY_QUALITY quality { get; set; } = BEAUTIFY_QUALITY.BestQuality;
    }
}

public class ShakeThis : UnityEngine.MonoBehaviour {}

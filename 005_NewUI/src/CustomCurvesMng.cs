public class CustomCurvesMng : UnityEngine.MonoBehaviour {}

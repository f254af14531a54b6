public class LevitateOnHover : UnityEngine.MonoBehaviour {}

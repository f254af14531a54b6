public class ClickOn3DScene : UnityEngine.MonoBehaviour {}

public class MiddleWinratePrefab : UnityEngine.MonoBehaviour {}

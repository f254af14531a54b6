public class SyvoVia : UnityEngine.MonoBehaviour {}

public class StageInRiftUI : UnityEngine.MonoBehaviour {}

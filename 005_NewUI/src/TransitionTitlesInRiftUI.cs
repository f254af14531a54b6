public class TransitionTitlesInRiftUI : UnityEngine.MonoBehaviour {}

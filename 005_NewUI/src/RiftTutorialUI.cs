public class RiftTutorialUI : UnityEngine.MonoBehaviour {}

public class BattleTipUI : UnityEngine.MonoBehaviour {}

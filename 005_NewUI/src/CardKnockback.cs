public class CardKnockback : UnityEngine.MonoBehaviour {}

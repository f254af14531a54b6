public class CardInBattleZoomedUI : UnityEngine.MonoBehaviour {}

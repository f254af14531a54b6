using UnityEngine;

/// <summary>
/// Runs the Ghostown knockout, which removes the card earlier than most effects, 2.75 s before the
/// end.
/// </summary>
public class GhostownKOEffect : KOEffect {

	public override void ShowEffect(SpriteRenderer affectedCard, bool isTargetPlayer) {
		SoundMng.Instance.PlaySFX("ko_ghostown", 1f);
        koGameObject.SetActive(true);
		koGameObject.GetComponent<ParticleSystem>().Play();

		// With koDuration 4, the card renderer is destroyed and life updated at 1.25 s, and the
		// particles hide at 4 s.
		LeanTween.delayedCall(koDuration - 2.75f,
			() => {
				Destroy(affectedCard);
				if (isTargetPlayer) {
					BattleScene.Instance.PlayerInBattleUI.RemoveLife(BattleMng.Instance.CurrentBattle.Player.Life);
				} else {
					BattleScene.Instance.OpponentInBattleUI.RemoveLife(BattleMng.Instance.CurrentBattle.Opponent.Life);
				}
			});

		LeanTween.delayedCall(koDuration, () => { koGameObject.SetActive(false);});
	}
}

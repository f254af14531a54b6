using UnityEngine;

/// <summary>
/// Runs the Freaks knockout. Sound and particles start together, the card renderer is destroyed and
/// life updated 1.25 s before koDuration, and the particle object hides at koDuration.
/// </summary>
public class FreaksKOEffect : KOEffect {

	public override void ShowEffect(SpriteRenderer affectedCard, bool isTargetPlayer) {
		SoundMng.Instance.PlaySFX("ko_freaks", 1f);
        koGameObject.SetActive(true);
		koGameObject.GetComponent<ParticleSystem>().Play();

		LeanTween.delayedCall(koDuration - 1.25f,
			() => {
				// Removes only the SpriteRenderer component.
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

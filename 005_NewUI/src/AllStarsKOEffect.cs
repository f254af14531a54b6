/*
 * Runs the AllStars knockout. Particles and sound start at once; one second before koDuration the
 * card's renderer is removed and the hit side's life display updates; at koDuration the particle
 * object hides.
 */
using UnityEngine;

public class AllStarsKOEffect : KOEffect {

    public override void ShowEffect(SpriteRenderer affectedCard, bool isTargetPlayer) {
        koGameObject.SetActive(true);
        koGameObject.GetComponent<ParticleSystem>().Play();
        SoundMng.Instance.PlaySFX("ko_allstars", 1f);

        LeanTween.delayedCall(koDuration - 1f,
        () => {
			// Destroying the SpriteRenderer removes only that component, so the card GameObject
			// stays but stops drawing.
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

/*
 * Runs the Cosmohnuts knockout. The sound starts at once, but the particle object appears only
 * after 0.5 s.
 */
using UnityEngine;

public class CosmohnutsKOEffect : KOEffect {

    public override void ShowEffect(SpriteRenderer affectedCard, bool isTargetPlayer) {
        SoundMng.Instance.PlaySFX("ko_cosmohnuts", 1f);

        LeanTween.delayedCall(0.5f,
        () => {

            koGameObject.SetActive(true);
            koGameObject.GetComponent<ParticleSystem>().Play();
        }
        );

        // The card goes 0.4 s before the end: with koDuration 2 it is removed at 1.6 s, after the
        // particles have run for 1.1 s.
        LeanTween.delayedCall(koDuration - 0.4f,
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

using UnityEngine;

/// <summary>
/// Runs the Hive knockout. The particle object shows and plays at once, but the sound waits 0.5 s.
/// </summary>
public class HiveKOEffect : KOEffect {

    public override void ShowEffect(SpriteRenderer affectedCard, bool isTargetPlayer) {
        koGameObject.SetActive(true);
        koGameObject.GetComponent<ParticleSystem>().Play();

        LeanTween.delayedCall(0.5f,
        () => {
            SoundMng.Instance.PlaySFX("ko_hive", 1f);
        }
        );

        // One second before koDuration the card renderer is destroyed and life updated; with
        // koDuration 3 that happens at 2 s.
        LeanTween.delayedCall(koDuration - 1f,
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

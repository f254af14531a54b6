/*
 * Runs the Dominion knockout. Sound and particles start together; at koDuration minus 1.25 s the
 * card renderer is destroyed and the hit side's life display updates, and at koDuration the
 * particle object is hidden.
 */
using UnityEngine;

public class DominionKOEffect : KOEffect {

    public override void ShowEffect(SpriteRenderer affectedCard, bool isTargetPlayer) {
        SoundMng.Instance.PlaySFX("ko_dominion", 1f);
        koGameObject.SetActive(true);
        koGameObject.GetComponent<ParticleSystem>().Play();
        
        LeanTween.delayedCall(koDuration - 1.25f,
            () => {
                // Destroy acts on the SpriteRenderer component only, so the card GameObject
                // remains in the scene.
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

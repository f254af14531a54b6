/*
 * Plays a tearing knockout. While the particle object runs, at koDuration minus 1.25 s the card
 * takes one rip material and three copies of it take the other three. The four pieces then fall,
 * spread sideways and turn over 0.6 s. The hit side's life display updates at that same moment,
 * and the particle object is hidden at koDuration.
 */
using UnityEngine;

public class FangPiClangKOEffect : KOEffect {

	[Header("Ripping materials")]
	[SerializeField] private Material topRipMat;
	[SerializeField] private Material leftRipMat;
	[SerializeField] private Material bottomRipMat;
	[SerializeField] private Material rightRipMat;

	public override void ShowEffect(SpriteRenderer affectedCard, bool isTargetPlayer) {
		SoundMng.Instance.PlaySFX("ko_fangpiclang", 1f);
        koGameObject.SetActive(true);
		koGameObject.GetComponent<ParticleSystem>().Play();

		LeanTween.delayedCall(koDuration - 1.25f,
			() => {
				affectedCard.material = topRipMat;
				// The clone is created under the card's own parent, and its localPosition is
				// copied so it sits exactly on the card before the tweens move it.
				GameObject newCardLeft = GameObject.Instantiate(affectedCard.gameObject, affectedCard.transform.parent, false);
				newCardLeft.transform.localPosition = affectedCard.transform.localPosition;
				newCardLeft.GetComponent<SpriteRenderer>().material = leftRipMat;

				GameObject newCardBottom = GameObject.Instantiate(affectedCard.gameObject, affectedCard.transform.parent, false);
				newCardBottom.transform.localPosition = affectedCard.transform.localPosition;
				newCardBottom.GetComponent<SpriteRenderer>().material = bottomRipMat;

				GameObject newCardRight = GameObject.Instantiate(affectedCard.gameObject, affectedCard.transform.parent, false);
				newCardRight.transform.localPosition = affectedCard.transform.localPosition;
				newCardRight.GetComponent<SpriteRenderer>().material = rightRipMat;

				if (isTargetPlayer) {
					BattleScene.Instance.PlayerInBattleUI.RemoveLife(BattleMng.Instance.CurrentBattle.Player.Life);
				} else {
					BattleScene.Instance.OpponentInBattleUI.RemoveLife(BattleMng.Instance.CurrentBattle.Opponent.Life);
				}

				// Targets are read from the card's position at this moment, before any of these
				// tweens has moved it, so all four share one base: with the card at y 0, the
				// pieces fall to -2.5, -2.25, -2 and -1.75.
				LeanTween.moveLocalY(affectedCard.gameObject, affectedCard.transform.localPosition.y - 2.5f, 0.6f).setEase(LeanTweenType.easeInBack);
				LeanTween.moveLocalY(newCardLeft.gameObject, affectedCard.transform.localPosition.y - 2.25f, 0.6f).setEase(LeanTweenType.easeInBack);
				LeanTween.moveLocalY(newCardBottom.gameObject, affectedCard.transform.localPosition.y - 2f, 0.6f).setEase(LeanTweenType.easeInBack);
				LeanTween.moveLocalY(newCardRight.gameObject, affectedCard.transform.localPosition.y - 1.75f, 0.6f).setEase(LeanTweenType.easeInBack);

				// The left and right pieces fly 1.5 units out, while the top and bottom pieces
				// drift only 0.1 each way.
				LeanTween.moveLocalX(affectedCard.gameObject, affectedCard.transform.localPosition.x - 0.1f, 0.6f).setEase(LeanTweenType.easeInQuad);
				LeanTween.moveLocalX(newCardLeft.gameObject, affectedCard.transform.localPosition.x - 1.5f, 0.6f).setEase(LeanTweenType.easeInQuad);
				LeanTween.moveLocalX(newCardBottom.gameObject, affectedCard.transform.localPosition.x + 0.1f, 0.6f).setEase(LeanTweenType.easeInQuad);
				LeanTween.moveLocalX(newCardRight.gameObject, affectedCard.transform.localPosition.x + 1.5f, 0.6f).setEase(LeanTweenType.easeInQuad);

				// The Z angles are absolute, in degrees, and are reached over the same 0.6 s as
				// the moves.
				LeanTween.rotateZ(affectedCard.gameObject, -10, 0.6f);
				LeanTween.rotateZ(newCardLeft.gameObject, 20, 0.6f);
				LeanTween.rotateZ(newCardBottom.gameObject, 5, 0.6f);
				LeanTween.rotateZ(newCardRight.gameObject, -25, 0.6f);
			});

		LeanTween.delayedCall(koDuration, () => { koGameObject.SetActive(false);});
	}
}

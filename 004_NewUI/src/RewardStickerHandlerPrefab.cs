/*
 * Binds a sticker to a display and keeps it at zero scale until ShowSticker pops it in with
 * tweens. HideSticker slides it away and destroys it. SetSticker has to run first so the display
 * has content to show.
 */
using UnityEngine;

public class RewardStickerHandlerPrefab : MonoBehaviour
{
	[Header( "Sticker prefab" )]
	[SerializeField] StickerPrefab stickerPrefab = default;

	protected Sticker sticker;

	/// <summary>
	/// With isLight true, the sticker appears at once without the selection sound. Otherwise it
	/// stays invisible at zero scale until ShowSticker is called.
	/// </summary>
	public void SetSticker( Sticker sticker, bool isLight = false )
	{
		this.sticker = sticker;

		stickerPrefab.SetSticker( sticker, true );
		stickerPrefab.transform.localScale = Vector3.zero;

		if ( isLight )
		{
			ShowSticker(isLight);
		}
	}
	public void ShowSticker( bool isLight = false )
	{
		if ( !isLight )
		{
			SoundMng.Instance.PlaySFX("sticker_select");
		}
		// The scale-up with an overshoot ease runs alongside a move to -14 on local Z and back, so
		// the forward-and-back move takes about 0.66 seconds in total.
		LeanTween.scale( stickerPrefab.gameObject, Vector3.one * 0.08f, 0.45f ).setEase( LeanTweenType.easeOutBack );
		LeanTween.moveLocalZ( stickerPrefab.gameObject, -14f, 0.33f ).setEase( LeanTweenType.easeInOutQuad ).setOnComplete(
			() =>
				{
					LeanTween.moveLocalZ( stickerPrefab.gameObject, 0f, 0.33f ).setEase( LeanTweenType.easeInOutQuad );
				} );

		stickerPrefab.transform.localRotation = Quaternion.identity;

	}
	public void HideSticker()
	{
		if(stickerPrefab != null)
        {
			// The sticker reference is cleared only when the slide completes and the display
			// object is destroyed.
			LeanTween.moveLocalX( stickerPrefab.gameObject, 30, 0.2f ).setOnComplete( () =>
			{
				Destroy( stickerPrefab.gameObject );
				sticker = null;
			} );
		}
		
	}
}

/*
 * Shows a sticker. SetSticker stores the sticker and the back flag, and Refresh has ImageAPI load
 * the picture into iconImg. Once loaded, the shader material is applied and its _Show_Back value
 * is set to 1 or 0.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

public class StickerPrefab : MonoBehaviour
{
	[SerializeField] protected Image iconImg = null;

	protected Sticker sticker = null;
	protected bool showBack = false;

	public void SetSticker(Sticker sticker, bool showBack = false)
	{
		this.sticker = sticker;
		this.showBack = showBack;
		Refresh();
	}

	public void Refresh()
	{
		ImageAPI.LoadStickerImg(gameObject, sticker.PictureURL, iconImg, sticker.ID, () =>
		{
			iconImg.material = CommonAssetsMng.Instance.GetStickerMaterial(sticker.ShaderID);
			iconImg.material.SetFloat("_Show_Back", showBack ? 1f : 0f);
		});
	}
}

/*
 * Displays a shop bundle's image, purchase state, price and countdown, and opens a popup listing
 * its contents when buy is pressed. A coroutine updates the countdown at an interval computed from
 * the remaining time. It destroys the tile once the end timestamp has passed.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ShopBundlePrefab : MonoBehaviour
{
	[SerializeField] Image bundleImg = default;

	[SerializeField] TextMeshProUGUI bundlePrice = default;
	[SerializeField] TextMeshProUGUI bundleTimer = default;
	[SerializeField] Image buyButtonImg = default;
	[SerializeField] TextMeshProUGUI buyButtonText = default;
	[SerializeField] Material grayMat = default;

	ShopBundle shopBundle;
	AcuteProduct bundleProduct;

	Coroutine timeLeftCr;

	public void SetBundle( ShopBundle bundle, AcuteProduct aP )
	{
		shopBundle = bundle;
		bundleProduct = aP;

		Refresh();
	}

	void Refresh()
	{
		ImageAPI.LoadImage( gameObject, shopBundle.PictureURL, bundleImg );

		// Purchased bundles gray out both the picture and the buy button, and the button reads
		// Purchased.
		bundleImg.material = shopBundle.IsPurchased ? grayMat : null;
		buyButtonImg.material = shopBundle.IsPurchased ? grayMat : null;

		buyButtonText.text = shopBundle.IsPurchased ? T._("Purchased") : T._("Buy");

		// The price label is filled here only when no product object was passed in.
		if ( bundleProduct == null )
		{
			bundlePrice.text = shopBundle.Price + " " + ShopMng.Instance.SteamCurrency;
		}

		// The coroutine handle is passed by reference, so SecureStart can store it in timeLeftCr.
		Coroutines.SecureStart( TimeLeft(), ref timeLeftCr );
	}

	public void OnFAQ()
	{
		GenericToolTipView.Instance.ShowFAQ( 198 );
	}

	public void OnBuy()
	{
		string content = "";

		// Builds a comma-separated content list. In the popup it follows the optional description
		// and a blank line.
		foreach ( var d in shopBundle.DescriptionData )
		{
			if ( !string.IsNullOrEmpty( content ) ) content += ", ";
			content += d;
		}

		if ( shopBundle.IsPurchased )
		{
			GenericPopupView.Instance.Show( T._("Purchased bundle"), (!string.IsNullOrEmpty(shopBundle.Description) ? shopBundle.Description + "\n\n" : "") + "<b>" + T._("Content") + ":</b>\n" + content );
		}
		else
		{
			GenericPopupView.Instance.Show( T._("Purchase bundle"), ( !string.IsNullOrEmpty( shopBundle.Description ) ? shopBundle.Description + "\n\n" : "" ) + "<b>" + T._("Content") + ":</b>\n" + content, () =>
			{
			}, null );
		}
	}

	IEnumerator TimeLeft()
	{
		// The loop ends once the component is destroyed or its object is deactivated, so a hidden
		// tile stops updating.
		while ( this != null && gameObject != null && gameObject.activeSelf )
		{
			if ( shopBundle.EndTimestamp < AcuteUtils.Timestamp )
			{
				Destroy( gameObject );
			}

			bundleTimer.text = "<color=white>" + T._("Ends in") + "</color> " + BradaRio.GetTimerTextFromTimestamp( shopBundle.EndTimestamp, true, -1, true, true );

			// The refresh interval for the remaining time comes back in milliseconds and is
			// converted to seconds for the wait.
			yield return new WaitForSeconds( BradaRio.GetTimerRefreshMs( shopBundle.EndTimestamp - AcuteUtils.Timestamp ) / 1000f );
		}
	}
}

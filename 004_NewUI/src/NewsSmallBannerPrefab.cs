/*
 * Compact news tile. SetNews fills the title, the local-culture date and the banner image, and a
 * click opens that news in the home view when a home scene exists.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Globalization;
using UR;

public class NewsSmallBannerPrefab : MonoBehaviour
{
	[Header("Content")]
	[SerializeField] private TextMeshProUGUI newsTitleText;
	[SerializeField] private Image newsBannerImg;
	[SerializeField] private TextMeshProUGUI newsDateText;

	private News news;

	public void SetNews(News n)
	{
		news = n;
		Refresh();
	}

	private void Refresh()
	{
		newsTitleText.text = news.Title;
		newsDateText.text = AcuteUtils.GetDateTimeFromTimestamp(news.Date).ToString(CultureInfo.CurrentCulture);

		ImageAPI.LoadImage(gameObject, news.Banner, newsBannerImg);
	}

	public void OnClick()
	{
		if(HomeScene.Instance != null)
		{
			HomeScene.Instance.HomeView.OnSpecificNews(news);
		}
	}
}

/*
 * Displays one news item as a foldable banner. SetNews stores the item and fills the title, the
 * body (into both the short and the full text fields), the local-culture date and the banner
 * image. A click opens the news in the home view or a site page for its forum subject, and
 * ForceFold collapses the banner.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Globalization;
using UR;

public class NewsBannerPrefab : MonoBehaviour
{
	[Header("Folding")]
	[SerializeField] private LayoutElement layoutElement;
	[SerializeField] private GameObject bottomZone;
	[Header("Content")]
	[SerializeField] private TextMeshProUGUI newsTitleText;
	[SerializeField] private TextMeshProUGUI newsContentText;
	[SerializeField] private TextMeshProUGUI newsContentFullText;
	[SerializeField] private Image newsBannerImg;
	[SerializeField] private TextMeshProUGUI newsDateText;

	private News news;
	private bool folded = true;

	public void SetNews(News n)
	{
		news = n;
		Refresh();
	}

	private void Refresh()
	{
		newsTitleText.text = news.Title;
		newsContentText.text = BradaRio.HTMLToString(news.Body);
		newsContentFullText.text = BradaRio.HTMLToString(news.Body);
		newsDateText.text = AcuteUtils.GetDateTimeFromTimestamp(news.Date).ToString(CultureInfo.CurrentCulture);

		ImageAPI.LoadImage(gameObject, news.Banner, newsBannerImg);
	}

	public void OnComments()
	{
		LinkURL.OpenSitePage("/community/forum/?mode=viewsubject&id_subject=" + news.ForumSubjectID+ "&subject_page=last");
	}

	public void OnClick()
	{
		if(HomeScene.Instance != null)
		{
			HomeScene.Instance.HomeView.OnSpecificNews(news);
		}
	}

	public void ForceFold()
	{
		// Acts only while unfolded: it hides the bottom zone and sets the preferred height to the
		// folded value of 200.
		if (!folded)
		{
			folded = true;
			bottomZone.SetActive(!folded);
			layoutElement.preferredHeight = folded ? 200 : 500; 
		}
	}
}

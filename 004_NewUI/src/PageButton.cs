/*
 * One button in a pager. SetButton configures it as a previous arrow, a next arrow or a numbered
 * page and stores its callbacks, and OnClick fires whichever callbacks are set.
 */
using System;
using TMPro;
using UnityEngine;

public class PageButton : MonoBehaviour
{
	[SerializeField]
	private GameObject previousArrow;

	[SerializeField]
	private GameObject nextArrow;

	[SerializeField]
	private TextMeshProUGUI pageText;

	[SerializeField]
	private Color normalColor;

	[SerializeField]
	private Color currentColor;

	private Action onClick;

	private Action<int> onClickWithPage;

	private int assignedPage;

	public void SetButton(Action onClickCb, Action<int> onClickWithPageCb, bool isPrevious = false, bool isNext = false, int page = 0, bool isCurrent = false)
	{
		onClick = onClickCb;
		onClickWithPage = onClickWithPageCb;
		previousArrow.SetActive(isPrevious);
		nextArrow.SetActive(isNext);
		// A page of 0 or below means no number: the label is hidden and emptied, as for the arrow
		// buttons.
		pageText.gameObject.SetActive(page > 0);
		pageText.text = ((page > 0) ? page.ToString() : "");
		pageText.color = (isCurrent ? currentColor : normalColor);
		assignedPage = page;
	}

	public void OnClick()
	{
		if (onClick != null)
		{
			onClick();
		}
		if (onClickWithPage != null)
		{
			// Pages are stored 1-based for display and reported 0-based, so the button showing 3
			// passes 2, and an arrow with page 0 passes -1.
			onClickWithPage(assignedPage - 1);
		}
	}
}

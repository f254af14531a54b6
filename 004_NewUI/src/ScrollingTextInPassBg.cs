/*
 * Decorative background with two columns of text that scroll continuously, plus a fade-in and
 * fade-out of the whole group. Show stores the two strings, activates the object, and fades a
 * CanvasGroup from 0 to 1; activating the object starts the scrolling coroutine through OnEnable.
 * Hide fades back to 0 and deactivates the object on completion. The coroutine fills each column
 * with repeated copies of the strings, stacks the labels, then moves them down every frame and
 * wraps any label that falls too far.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;

public class ScrollingTextInPassBg : MonoBehaviour
{
	[Header("Background Text")]
	[SerializeField]
	private TextMeshProUGUI[] bgTextLeft;

	[SerializeField]
	private TextMeshProUGUI[] bgTextRight;

	[SerializeField]
	private float[] scrollSpeeds;

	private string text1;

	private string text2;

	private CanvasGroup canvasGroup;

	private Coroutine BgTextScrollingCr;

	public void Show(string t1, string t2)
	{
		text1 = t1;
		text2 = t2;
		base.gameObject.SetActive(value: true);
		canvasGroup = GetComponent<CanvasGroup>();
		canvasGroup.alpha = 0f;
		LeanTween.value(base.gameObject, delegate(float value)
		{
			canvasGroup.alpha = value;
		}, 0f, 1f, 0.5f);
	}

	public void Hide(bool instantly = false)
	{
		canvasGroup = GetComponent<CanvasGroup>();
		LeanTween.value(base.gameObject, delegate(float value)
		{
			canvasGroup.alpha = value;
		}, 1f, 0f, instantly ? 0f : 0.5f).setOnComplete((Action)delegate
		{
			base.gameObject.SetActive(value: false);
		});
	}

	public void OnEnable()
	{
		Coroutines.SecureStart(BgTextScrolling(), ref BgTextScrollingCr);
	}

	public void OnDisable()
	{
		Coroutines.SecureStop(ref BgTextScrollingCr);
	}

	private IEnumerator BgTextScrolling()
	{
		// Even-indexed labels get the string that starts with text1 and odd-indexed ones the
		// string that starts with text2.
		string arg = " " + text1 + " - " + text2 + " - " + text1 + " - " + text2 + " - " + text1 + " - " + text2 + " - ";
		string arg2 = " " + text2 + " - " + text1 + " - " + text2 + " - " + text1 + " - " + text2 + " - " + text1 + " - ";
		int num = 0;
		TextMeshProUGUI[] array = bgTextLeft;
		foreach (TextMeshProUGUI textMeshProUGUI in array)
		{
			textMeshProUGUI.text = ((num % 2 == 0) ? arg : arg2);
			num++;
		}
		num = 0;
		array = bgTextRight;
		foreach (TextMeshProUGUI textMeshProUGUI2 in array)
		{
			textMeshProUGUI2.text = ((num % 2 == 0) ? arg : arg2);
			num++;
		}
		yield return null;
		// The first left label's width is used as the vertical spacing for every label in both
		// columns.
		float height = bgTextLeft[0].rectTransform.rect.width;
		num = 0;
		array = bgTextLeft;
		foreach (TextMeshProUGUI textMeshProUGUI3 in array)
		{
			// Left labels are placed at y = -height·(1 - index): with a height of 500, index 0
			// sits at -500, index 1 at 0 and index 2 at 500, and the right column is one height
			// higher.
			textMeshProUGUI3.rectTransform.anchoredPosition = new Vector3(textMeshProUGUI3.rectTransform.anchoredPosition.x, (0f - height) * (float)(1 - num), 0f);
			num++;
		}
		num = 0;
		array = bgTextRight;
		foreach (TextMeshProUGUI textMeshProUGUI4 in array)
		{
			textMeshProUGUI4.rectTransform.anchoredPosition = new Vector3(textMeshProUGUI4.rectTransform.anchoredPosition.x, height - height * (float)(1 - num), 0f);
			num++;
		}
		while (base.gameObject.activeSelf)
		{
			num = 0;
			array = bgTextLeft;
			foreach (TextMeshProUGUI textMeshProUGUI5 in array)
			{
				// scrollSpeeds is indexed by label position, so it needs at least as many entries
				// as the longer column.
				textMeshProUGUI5.transform.localPosition -= new Vector3(0f, 1f, 0f) * Time.deltaTime * scrollSpeeds[num];
				// A label that drops below -height/2 - height·(1 - index) jumps up by two heights;
				// for index 0 with a height of 500, the threshold is -750 and the label moves to
				// about 250.
				if (textMeshProUGUI5.rectTransform.localPosition.y < (0f - height) / 2f - height * (float)(1 - num))
				{
					textMeshProUGUI5.rectTransform.anchoredPosition += new Vector2(0f, height * 2f);
				}
				num++;
			}
			num = 0;
			array = bgTextRight;
			foreach (TextMeshProUGUI textMeshProUGUI6 in array)
			{
				textMeshProUGUI6.transform.localPosition -= new Vector3(0f, 1f, 0f) * Time.deltaTime * scrollSpeeds[num];
				if (textMeshProUGUI6.rectTransform.localPosition.y < (0f - height) / 2f - height * (float)(1 - num))
				{
					textMeshProUGUI6.rectTransform.anchoredPosition += new Vector2(0f, height * 2f);
				}
				num++;
			}
			yield return null;
		}
	}
}

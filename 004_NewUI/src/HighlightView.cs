using UnityEngine;
using UnityEngine.UI;
using NewUI;

public class HighlightView
{
	public static HighlightView Instance = new HighlightView();
	PassHighlight currentHighlight;

	public void HighlightUI(PassHighlight highlight)
	{
		// Stored so the continue callback follows the chain from the highlight shown last, not
		// from a captured argument.
		currentHighlight = highlight;

		// Without the UITK spotlight the highlight is recorded but nothing is shown, and the chain
		// stops.
		if (SpotlightView.Instance == null) return; // NewUI spotlight (UITK) is the only path now

		var text = ClintCityPassView.Instance.GetHighlightText(highlight);
		var targetKey = ClintCityPassView.Instance.GetHighlightTargetKey(highlight);
		var isTextAtTop = ClintCityPassView.Instance.GetIsHighlightTextTop(highlight);

		// Show spotlight at the target's UITK name; on continue, run the next
		// highlight of the guided chain.
		SpotlightView.Instance.ShowAt(targetKey, text, isTextAtTop, () =>
		{
			var next = ClintCityPassView.Instance.GetHighlightAfterHighlight(currentHighlight);
			// NONE ends the chain, and each later step is shown recursively from the callback.
			if (next != PassHighlight.NONE) HighlightUI(next);
		});
	}
}

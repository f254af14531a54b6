using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Small shared helpers: Unix time, long-text escaping, scroll snapping.
/// </summary>
public static class AcuteUtils
{
	static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	/// <summary>
	/// Current Unix time in seconds.
	/// </summary>
	public static long Timestamp { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

	/// <summary>
	/// The local date and time of a Unix timestamp in seconds.
	/// </summary>
	public static DateTime GetDateTimeFromTimestamp(long timestamp)
	{
		return Epoch.AddSeconds(timestamp).ToLocalTime();
	}

	/// <summary>
	/// Uri.EscapeDataString in chunks, for texts longer than it accepts at once.
	/// </summary>
	public static string EscapeDataLongString(string text)
	{
		if (string.IsNullOrEmpty(text)) return "";
		const int chunk = 32000;
		var sb = new StringBuilder(text.Length);
		int i = 0;
		while (i < text.Length)
		{
			int len = Math.Min(chunk, text.Length - i);
			// A chunk never ends inside a surrogate pair.
			if (i + len < text.Length && char.IsHighSurrogate(text[i + len - 1])) len--;
			sb.Append(Uri.EscapeDataString(text.Substring(i, len)));
			i += len;
		}
		return sb.ToString();
	}

	/// <summary>
	/// The content position of a scroll view that brings the child to the viewport's origin.
	/// </summary>
	public static Vector2 GetContentSnapPosTo(ScrollRect scrollRect, RectTransform child)
	{
		Canvas.ForceUpdateCanvases();
		Vector2 viewportLocal = scrollRect.viewport.localPosition;
		Vector2 childLocal = child.localPosition;
		return new Vector2(0 - (viewportLocal.x + childLocal.x), 0 - (viewportLocal.y + childLocal.y));
	}
}

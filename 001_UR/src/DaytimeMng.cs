using UnityEngine;

/// <summary>
/// Day and night in Clint City. The cycle itself is ClintCityTimeManager's; this holds its
/// settings from general.config (dayInterval: hours of day, and as many of night; startDay: the
/// cycle starts with day at midnight UTC) and answers whether it is day.
/// </summary>
public class DaytimeMng : MonoBehaviour
{
	public static DaytimeMng Instance;

	public DaytimeMng()
	{
		Instance = this;
	}

	public int DayInterval { get; private set; }
	public bool StartDay { get; private set; } = true;

	public void SetParams(Data data)
	{
		if (data == null) return;
		if (data.Exist("dayInterval")) DayInterval = data.Get<int>("dayInterval");
		if (data.Exist("startDay")) StartDay = data.Get<bool>("startDay");
	}

	public bool IsDay()
	{
		return ClintCityTimeManager.IsDay;
	}

	/// <summary>
	/// Whether it was day at a Unix time, e.g. a battle's creation time.
	/// </summary>
	public bool IsDay(long timestamp)
	{
		return ClintCityTimeManager.ProgressAt(timestamp) < 0.5f;
	}

	/// <summary>
	/// The city's clock, "HH:mm": the cycle mapped onto 24 hours, 06:00 at the start of day.
	/// </summary>
	public string ClintCityTime()
	{
		int minutes = Mathf.FloorToInt(ClintCityTimeManager.CycleProgress * 24f * 60f);
		minutes = (minutes + 6 * 60) % (24 * 60);
		return (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00");
	}
}

/// <summary>
/// Product telemetry: screens shown, taps, pass (visa) milestones and the end of onboarding,
/// each with an optional context string ("key=value;key=value"). Events go to the analytics
/// manager.
/// </summary>
public static class Telemetry
{
	const string ONBOARDING_DONE_KEY = "TELEMETRY_ONBOARDING_DONE";

	public static void ScreenView(string screen, string context = null)
	{
		Log("screen_view", screen, context);
	}

	public static void Tap(string name, string context = null)
	{
		Log("tap", name, context);
	}

	public static void Dock(string entry)
	{
		Tap("dock", entry);
	}

	/// <summary>
	/// A null milestone (a task that marks none) sends nothing.
	/// </summary>
	public static void VisaMilestone(string milestone, string context = null)
	{
		if (string.IsNullOrEmpty(milestone)) return;
		Log("visa_milestone", milestone, context);
	}

	public static string MilestoneForTask(int taskId)
	{
		return taskId > 0 ? "task_" + taskId : null;
	}

	/// <summary>
	/// Sent once per install: the flag is kept in the save.
	/// </summary>
	public static void MarkOnboardingComplete()
	{
		if (SaveHandler.GetValue<bool>(ONBOARDING_DONE_KEY, false)) return;
		SaveHandler.SetValue(ONBOARDING_DONE_KEY, true);
		VisaMilestone("onboarding_complete");
	}

	static void Log(string eventName, string name, string context)
	{
		var parameters = new System.Collections.Generic.Dictionary<string, object> { { "name", name } };
		if (!string.IsNullOrEmpty(context)) parameters.Add("context", context);
		if (FirebaseMng.Instance != null) FirebaseMng.Instance.LogEvent(eventName, parameters);
	}
}

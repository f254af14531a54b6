using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Notices a session that did not end cleanly: a marker file lives while the game runs and is
/// removed on quit. When the next start finds it, the last error logged by that session becomes
/// the pending report, offered with the next bug report. The errors and exceptions logged are the
/// bug report's logs.
/// </summary>
public static class CrashTracker
{
	static string MarkerPath { get { return Path.Combine(Application.persistentDataPath, "session.running"); } }
	static string LastErrorPath { get { return Path.Combine(Application.persistentDataPath, "session.lasterror"); } }
	static string ReportPath { get { return Path.Combine(Application.persistentDataPath, "crash.report"); } }

	/// <summary>
	/// The report of the last unclean session, or null.
	/// </summary>
	public static string PendingReport
	{
		get { return File.Exists(ReportPath) ? File.ReadAllText(ReportPath) : null; }
	}

	public static void ClearPendingReport()
	{
		if (File.Exists(ReportPath)) File.Delete(ReportPath);
	}

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
	static void StartSession()
	{
		try
		{
			if (File.Exists(MarkerPath))
			{
				string lastError = File.Exists(LastErrorPath) ? File.ReadAllText(LastErrorPath) : "";
				File.WriteAllText(ReportPath, "[CRASH] The session started " + File.ReadAllText(MarkerPath) + " did not end cleanly.\n" + lastError);
			}
			if (File.Exists(LastErrorPath)) File.Delete(LastErrorPath);
			File.WriteAllText(MarkerPath, DateTime.UtcNow.ToString("u"));
		}
		catch (IOException e) { Debug.LogWarning("[CrashTracker] " + e.Message); }
		Application.logMessageReceived += OnLog;
		Application.quitting += () => { try { File.Delete(MarkerPath); } catch (IOException) { } };
	}

	static void OnLog(string message, string stackTrace, LogType type)
	{
		if (type != LogType.Exception && type != LogType.Error) return;
		try { File.WriteAllText(LastErrorPath, "[" + type + "] " + message + "\n" + stackTrace); }
		catch (IOException) { }
		// an error logged before the views register has no bug report to go to
		Services.Find<IBootScreens>()?.AddBugReportLog("[" + type + "] " + message + "\n" + stackTrace);
	}
}

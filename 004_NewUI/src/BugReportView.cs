/*
 * Collects recent log lines and turns them, with player and device details, into a bug report.
 * AddLog fills a small buffer. Logs and HasLogs also include any crash report CrashTracker holds.
 * SendReport checks the input, builds the text, clears both sources and hands the text to
 * BugReportHandler.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class BugReportView : MonoBehaviour
{
    public static BugReportView Instance;
    private List<string> logList;

    public BugReportView()
    {
        Instance = this;
        logList = new List<string>();
    }

    /// <summary>
    /// Exact duplicates are ignored and at most 20 entries are kept by dropping the oldest, so a
    /// 21st distinct line removes the first.
    /// </summary>
    public void AddLog(string log)
    {
        if (!logList.Contains(log)) logList.Add(log);
        if (logList.Count > 20) logList.RemoveAt(0);
    }

    /// <summary>
    /// A pending crash report comes first, ahead of the buffered lines, in a new list; with nothing
    /// pending the live buffer itself is returned.
    /// </summary>
    public IReadOnlyList<string> Logs
    {
        get
        {
            string pending = CrashTracker.PendingReport;
            if (pending == null) return logList;
            var all = new List<string>(logList.Count + 1) { pending };
            all.AddRange(logList);
            return all;
        }
    }

    public bool HasLogs => CrashTracker.PendingReport != null || logList.Count > 0;

    /// <summary>
    /// Returns false with a popup when there is nothing to send or the description is empty;
    /// otherwise the description is cut to 1000 characters.
    /// </summary>
    public bool SendReport(string description)
    {
        if (!HasLogs)
        {
            GenericPopupView.Instance.Show(T._("Wait!"), T._("There is no bug report to send"), false);
            return false;
        }

        if (string.IsNullOrEmpty(description))
        {
            GenericPopupView.Instance.Show(T._("Wait!"), T._("Please describe the bug before sending the report"), false);
            return false;
        }

        if(description.Length > 1000)
        {
            description = description.Substring(0, 1000);
        }

        string fullreport = "[PLAYER ID]: " + ((PlayerMng.Instance.Player != null) ? PlayerMng.Instance.Player.ID.ToString() : "Player is null (probably not logged in yet)") + "\n";
        fullreport += "[VERSION]: " + GameConfig.GAME_VERSION + "-ZERO" + "\n";
        fullreport += "[OS]: " + SystemInfo.operatingSystem + "\n";
        fullreport += "[DEVICE]: " + SystemInfo.deviceModel + "\n";
        fullreport += "[STEAM]: No" + "\n";
        fullreport += "[BUG DESCRIPTION]: " + description + "\n";

        foreach (string log in Logs)
        {
            fullreport += log + "\n";
        }

        // Both sources are cleared only after their lines are copied into the report text.
        logList.Clear();
        CrashTracker.ClearPendingReport();

        BugReportHandler.SendBugReport(fullreport);
        GenericPopupView.Instance.Show(T._("Thank you!"), T._("Bug report sent. Thank you!"), false);
        return true;
    }
}

/*
 * Gives BugReport its logs, a HasLogs flag and a SendReport call returning bool.
 */
using System.Collections.Generic;

namespace UR.Game.Screens.BugReport
{
    public interface IBugReportServices
    {
        IEnumerable<string> Logs { get; }
        bool HasLogs { get; }
        bool SendReport(string description);
    }
}

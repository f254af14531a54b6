/*
 * Sends the report text to the server as one general.reportBug call, with no response handler.
 */
using System.Collections.Generic;

public class BugReportHandler
{
    public static void SendBugReport(string reportText)
	{
		var methodName = "general.reportBug";
		Dictionary<string, object> props = new Dictionary<string, object>();
		props.Add("reportText", reportText);

		API.DoSingleApiCall(new APICall(methodName, props, null, null, false));
	}
}

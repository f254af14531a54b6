using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The game's analytics events. No analytics SDK is in this build, so each event is written to the
/// log with its parameters.
/// </summary>
public class FirebaseMng : MonoBehaviour
{
	public static FirebaseMng Instance;

	public FirebaseMng()
	{
		Instance = this;
	}

	public void LogEvent(string name, string parameterName, object parameterValue)
	{
		LogEvent(name, new Dictionary<string, object> { { parameterName, parameterValue } });
	}

	public void LogEvent(string name, Dictionary<string, object> parameters)
	{
		string args = parameters == null ? "" : string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value));
		Debug.Log("[Analytics] " + name + (args.Length > 0 ? " (" + args + ")" : ""));
	}
}

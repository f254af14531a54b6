using System.Collections.Generic;

/// <summary>
/// Pass settings: the tasks that belong to the starter pack (the dock then points to the new
/// players' offers).
/// </summary>
public static class ClintCityPassConfig
{
	public static readonly HashSet<int> StarterPackTasks = new HashSet<int> { 1, 2, 3 };
}

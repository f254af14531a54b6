using System;

/// <summary>
/// Collection grades, lowest first, with the collection completion (in percent of all cards)
/// each one needs. The server names the player's grade (Player.Grade).
/// </summary>
public static class GradesConfig
{
	static readonly string[] GRADES = { "Newcomer", "Amateur", "Collector", "Connoisseur", "Expert", "Master", "Legend" };
	static readonly int[] GRADE_PERCENTS = { 0, 5, 15, 30, 50, 75, 100 };

	/// <summary>
	/// The completion needed for the grade after this one; the last grade and unknown names give 100.
	/// </summary>
	public static int GetNextGradePercent(string grade)
	{
		int i = Array.FindIndex(GRADES, g => string.Equals(g, (grade ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
		return i >= 0 && i + 1 < GRADE_PERCENTS.Length ? GRADE_PERCENTS[i + 1] : 100;
	}
}

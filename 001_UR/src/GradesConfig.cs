/// <summary>
/// Collection grades: the completion (in percent of all cards) that each grade needs.
/// </summary>
public static class GradesConfig
{
	static readonly int[] GRADE_PERCENTS = { 0, 5, 10, 20, 35, 50, 65, 80, 90, 100 };

	/// <summary>
	/// The completion needed for the grade after this one; the last grade gives 100.
	/// </summary>
	public static int GetNextGradePercent(int grade)
	{
		int next = grade + 1;
		if (next < 0) next = 0;
		return next < GRADE_PERCENTS.Length ? GRADE_PERCENTS[next] : 100;
	}
}

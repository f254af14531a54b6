/// <summary>
/// Club membership by grade: grade 0 is an applicant, grade 1 an invitee, 2 and above members.
/// </summary>
public static class ClubConfig
{
	public const int GRADE_APPLICANT = 0;
	public const int GRADE_INVITEE = 1;
	public const int GRADE_MEMBER = 2;

	public static bool IsRealClubMember(Club club)
	{
		return club != null && club.GradeID >= GRADE_MEMBER;
	}

	/// <summary>
	/// The label of a membership waiting for an answer, or null for none.
	/// </summary>
	public static string GetPendingMembershipLabel(Club club)
	{
		if (club == null) return null;
		if (club.GradeID == GRADE_APPLICANT) return T._("Application sent to {0}", club.Name);
		if (club.GradeID == GRADE_INVITEE) return T._("Invitation from {0}", club.Name);
		return null;
	}
}

/// <summary>
/// Kinds of Spot wall posts (SpotPost.ActivityType, from idType) and of what they refer to
/// (SpotPost.RefType, from idRefType).
/// </summary>
public static class SpotConfig
{
	public enum ACTIVITY_TYPE { NONE = 0, POST = 1, PETITION = 2, ACTIVITY = 3 }

	public enum REF_TYPE
	{
		NONE = 0, CHARACTER = 1, PACK = 2, SHOWCASE = 3, NOTIFICATION = 4, SOLD_ITEM = 5, COLLECTED_ITEM = 6,
		TRANSCENDENCE = 7, BIRTHDAY = 8
	}
}

/// <summary>
/// Holds one mission season's title, description, banner, end timestamp and level caps, all filled
/// by SetData in the constructor with no key handling of its own.
/// </summary>
public class MissionSeason : ServerObject {
	private string title;
	private string description;
	private string banner;
	private int endTimestamp;
	private int maxLevel;
	private int maxFreeLevel;

	public string Title { get { return title; } }
	public string Description { get { return description; } }
	public string BannerURL { get { return banner; } }
	public int EndTimestamp { get { return endTimestamp; } }
	public int MaxLevel { get { return maxLevel; } }
	public int MaxFreeLevel { get { return maxFreeLevel; } }

	public MissionSeason (Data data) {
		SetData(data);
	}

}

/// <summary>
/// Mission categories (server category IDs) and the guidance actions a mission can point to
/// (Mission.Action, from guidanceActionID).
/// </summary>
public static class MissionsConfig
{
	public const int CLASSIC_DAILY = 1;
	public const int CLASSIC_WEEKLY = 2;
	public const int CLASSIC_PERMANENT = 3;
	public const int SEASONAL_SHORT = 4;
	public const int SEASONAL_AVERAGE = 5;
	public const int SEASONAL_LONG = 6;

	public enum ACTION
	{
		none = 0, box_daily, market_list, page_missions, card_evolve, tuto_vsIA, shop_packs, play_pvp_solo,
		play_pvp_team, play_pve_team, play_coop, play_todons, play_decks, play_swan, play_list
	}
}

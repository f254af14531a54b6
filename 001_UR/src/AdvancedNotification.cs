/// <summary>
/// Maps a numeric notification kind to a TYPE and stores the text to show with it; both are
/// read-only after construction.
/// </summary>
public struct AdvancedNotification
{
    private TYPE type;
    private string valueDisplayed;

    public TYPE Type { get => type; }
    public string ValueDisplayed { get => valueDisplayed; }
	
	public AdvancedNotification(int typeID, string vD)
	{
		// IDs 1 to 10 each pick one kind. Zero, negative and larger IDs fall back to
		// NEW_BLOODS_AVAILABLE, the same as ID 1, so an unknown kind cannot be told apart from it.
		switch(typeID)
		{
			case 1:
				type = TYPE.NEW_BLOODS_AVAILABLE;
				break;
			case 2:
				type = TYPE.VERSUS_EVENT_AVAILABLE;
				break;
			case 3:
				type = TYPE.COMMUNITY_EVENT_AVAILABLE;
				break;
			case 4:
				type = TYPE.BOT_AVAILABLE;
				break;
			case 5:
				type = TYPE.LIVE_AVAILABLE;
				break;
			case 6:
				type = TYPE.METEORA_AVAILABLE;
				break;
			case 7:
				type = TYPE.IMMORTAL_WON;
				break;
			case 8:
				type = TYPE.IMMORTAL_BOT_AVAILABLE;
				break;
			case 9:
				type = TYPE.IMMORTAL_SLOT_AVAILABLE;
				break;
			case 10:
				type = TYPE.IMMORTAL_MISSION_AVAILABLE;
				break;
			default:
				type = TYPE.NEW_BLOODS_AVAILABLE;
				break;
		}
		
		valueDisplayed = vD;
	}
	
	/// <summary>
	/// The enum values do not follow the IDs: ID 1 gives NEW_BLOODS_AVAILABLE, whose value is 6. A
	/// default struct holds value 0, IMMORTAL_BOT_AVAILABLE.
	/// </summary>
	public enum TYPE { IMMORTAL_BOT_AVAILABLE, IMMORTAL_SLOT_AVAILABLE, IMMORTAL_MISSION_AVAILABLE, IMMORTAL_WON, BOT_AVAILABLE, LIVE_AVAILABLE, NEW_BLOODS_AVAILABLE, METEORA_AVAILABLE, VERSUS_EVENT_AVAILABLE, COMMUNITY_EVENT_AVAILABLE,
		// The names the notifications screen uses for the same kinds.
		CardFight = IMMORTAL_BOT_AVAILABLE, CardTemple = IMMORTAL_SLOT_AVAILABLE, CardMission = IMMORTAL_MISSION_AVAILABLE,
		ExistScoreDuel = IMMORTAL_WON, ExistScoreFight = BOT_AVAILABLE, FESongAvailable = LIVE_AVAILABLE,
		NewFinalBlood = NEW_BLOODS_AVAILABLE, MeteoEvolvable = METEORA_AVAILABLE, VersusEvent = VERSUS_EVENT_AVAILABLE,
		CommunityEvent = COMMUNITY_EVENT_AVAILABLE }
}

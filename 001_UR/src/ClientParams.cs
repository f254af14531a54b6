using System;
using System.Collections.Generic;

/// <summary>
/// The client parameters of general.config: features open or not, market and evolution rules,
/// season dates, the championship calendar and the support settings.
/// </summary>
public class ClientParams : ServerObject {
	// features
	private bool hubOpen;
	private bool hubNew;
	private bool slotMachine;
	private bool templeHappyHourOpen;
	private bool adventCalendar;
	private string adventCalendarBackgroundURL;
	private string adventCalendarIconURL;
	private bool hasPoll;
	private bool canReportBugs;
	private bool firstDeckPrefilled;
	private bool showNewBloods;
	private bool isYearlyRecapTime;
	private bool purchasesSelfExcluded;
	private List<string> unlockedSkins = new List<string>();
	private int minLevelSendPM;
	// market
	private bool marketLots;
	private bool marketNegotiation;
	private long maxSalePrice;
	private int nbDaysExpirationSales;
	private int currentSalesCount = -1;
	private int privateSalesCount = -1;
	private long bankValueRefreshPeriod;
	private long nextBankValueRefresh;
	// hold-up event of the market: the clubs named take a share of the clintz growing over its days
	private bool isHoldUp;
	private List<int> holdUpClubIDs = new List<int>();
	private long baseHoldUpClintz;
	private long holdUpStartTime;
	private int holdUpDurationDays;
	// evolutions
	private List<int> evoCostTable = new List<int>();
	private int clintzFor100CharacterXP;
	// seasons
	private long seasonStartDate;
	private long missionSeasonEndTime;
	private long efcSeasonEndTime;
	private List<int> seasonNewCharactersIDs = new List<int>();
	private ClubsChampionship clubsChampionship;
	private SupportConfig support;

	public bool HubOpen { get { return hubOpen; } }
	/// <summary>The hub has news the player hasn't seen.</summary>
	public bool HubNew { get { return hubNew; } }
	public bool SlotMachine { get { return slotMachine; } }
	public bool TempleHappyHourOpen { get { return templeHappyHourOpen; } }
	public bool AdventCalendar { get { return adventCalendar; } }
	public string AdventCalendarBackgroundURL { get { return adventCalendarBackgroundURL; } }
	public string AdventCalendarIconURL { get { return adventCalendarIconURL; } }
	public bool HasPoll { get { return hasPoll; } }
	public bool CanReportBugs { get { return canReportBugs; } }
	public bool FirstDeckPrefilled { get { return firstDeckPrefilled; } }
	public bool ShowNewBloods { get { return showNewBloods; } set { showNewBloods = value; } }
	public bool IsYearlyRecapTime { get { return isYearlyRecapTime; } }
	/// <summary>The player excluded himself from purchases: the credits shop is closed to him.</summary>
	public bool PurchasesSelfExcluded { get { return purchasesSelfExcluded; } }
	public List<string> UnlockedSkins { get { return unlockedSkins; } }
	public int MinLevelSendPM { get { return minLevelSendPM; } }
	public bool MarketLots { get { return marketLots; } }
	public bool MarketNegotiation { get { return marketNegotiation; } }
	public long MaxSalePrice { get { return maxSalePrice; } }
	public int NbDaysExpirationSales { get { return nbDaysExpirationSales; } }
	public bool HasSalesCounts { get { return currentSalesCount >= 0 && privateSalesCount >= 0; } }
	public int CurrentSalesCount { get { return currentSalesCount; } }
	public int PrivateSalesCount { get { return privateSalesCount; } }
	public bool IsHoldUp { get { return isHoldUp; } }
	public List<int> HoldUpClubIDs { get { return holdUpClubIDs; } }
	public long BaseHoldUpClintz { get { return baseHoldUpClintz; } }
	public long HoldUpStartTime { get { return holdUpStartTime; } }
	public int HoldUpDurationDays { get { return holdUpDurationDays; } }
	/// <summary>The XP one copy needs to reach each level.</summary>
	public List<int> EvoCostTable { get { return evoCostTable; } }
	public int ClintzFor100CharacterXP { get { return clintzFor100CharacterXP; } }
	public long SeasonStartDate { get { return seasonStartDate; } }
	public long MissionSeasonEndTime { get { return missionSeasonEndTime; } }
	public long EfcSeasonEndTime { get { return efcSeasonEndTime; } }
	public List<int> SeasonNewCharactersIDs { get { return seasonNewCharactersIDs; } }
	public ClubsChampionship ClubsChampionship { get { return clubsChampionship; } }
	public SupportConfig Support { get { return support; } }

	public ClientParams(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		switch (key) {
			case "unlockedSkins": unlockedSkins = ShopContent.Strings(value); break;
			case "evoCostTable": evoCostTable = Ints(value); break;
			case "seasonNewCharactersIDs": seasonNewCharactersIDs = Ints(value); break;
			case "holdUpClubIDs": holdUpClubIDs = Ints(value); break;
			case "clubsChampionship": clubsChampionship = new ClubsChampionship(new Data(value)); break;
			case "support": support = new SupportConfig(new Data(value)); break;
		}
	}

	private static List<int> Ints(object value) {
		List<int> ints = new List<int>();
		List<object> list = value as List<object>;
		if (list != null) foreach (object o in list) if (o != null) ints.Add(Convert.ToInt32(o));
		return ints;
	}

	public void MarkHubVisited() {
		hubNew = false;
	}

	/// <summary>Keeps the sales counts in step with a sale put up (+) or gone (-) until the next reload.</summary>
	public void AdjustCurrentSalesCount(int delta) {
		if (currentSalesCount >= 0) currentSalesCount = Math.Max(0, currentSalesCount + delta);
	}

	public void AdjustPrivateSalesCount(int delta) {
		if (privateSalesCount >= 0) privateSalesCount = Math.Max(0, privateSalesCount + delta);
	}

	/// <summary>When the bank next revalues the characters: the end of the current refresh period.</summary>
	public long CalculateNextBankValueRefresh() {
		long now = AcuteUtils.Timestamp;
		nextBankValueRefresh = bankValueRefreshPeriod > 0 ? (now / bankValueRefreshPeriod + 1) * bankValueRefreshPeriod : now;
		return nextBankValueRefresh;
	}

	/// <summary>The picture of a character at a level, in its Immortal or Rampage edition when asked.</summary>
	public string GetSetCharacterURL(CardData card, int level, bool immortal, bool rampage) {
		CardEvo evo = card != null ? card.GetEvo(level) : null;
		if (evo == null) return "";
		if (immortal && !string.IsNullOrEmpty(evo.ILEPictureURL)) return evo.ILEPictureURL;
		if (rampage && !string.IsNullOrEmpty(evo.RampagePictureURL)) return evo.RampagePictureURL;
		return evo.NormalPictureURL ?? "";
	}
}

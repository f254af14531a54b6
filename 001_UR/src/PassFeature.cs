/*
 * Values for PassFeature, the type IPassScreen.IsFeatureUnlocked takes. Many names share a value,
 * so they compare equal, and a switch cannot list two of them as separate cases. The first block
 * gives base values, and the later blocks alias them.
 */
#nullable disable
public enum PassFeature
{
  /// <summary>
  /// NONE is 0, the default value, and TutoSolo and None alias it.
  /// </summary>
  NONE = 0,
  /// <summary>
  /// COLLECTION and DECKBUILDER are both 2, so COLLECTION == DECKBUILDER is true and ToString on
  /// either may return the other name.
  /// </summary>
  COLLECTION = 2,
  DECKBUILDER = 2,
  /// <summary>
  /// Declared order is not value order: CLINTZ (3) follows TRAINING (4), and TRAINING shares 4 with
  /// LEVEL and Play.
  /// </summary>
  TRAINING = 4,
  CLINTZ = 3,
  LEVEL = 4,
  MISSIONS = 6,
  SHOP = 5,
  DOJO_FULL = 8,
  MARKET = 9,
  GRADE = 10,
  EVO = 10,
  SEASONS = 11,
  /// <summary>
  /// NEWS, AUTODECK, NOTIF_NEWBLOODS, ADVENT_CALENDAR, HOME_BOT_VISA and PVP all equal 1001.
  /// </summary>
  NEWS = 1001,
  AUTODECK = 1001,
  NOTIF_NEWBLOODS = 1001,
  ADVENT_CALENDAR = 1001,
  HOME_RANKINGS = 11,
  HOME_BOT = 11,
  HOME_BOT_VISA = 1001,
  STICKERS = 11,
  PVP = 1001,
  MESSAGES = 12,
  SPOT = 12,
  /// <summary>
  /// FRIENDS is 86, well outside the run of small values around it.
  /// </summary>
  FRIENDS = 86,
  CREDITS = 13,
  CLUBS = 14,
  RIFT = 15,
  MARKET_PRIVATE = 16,
  CLUB_CREATION = 17,
  SHOWCASE = 74,
  SLOT_MACHINE = 76,
  EVENTS = 77,
  HUB = 88,
  // The names the views use for the same features.
  None = NONE, TutoSolo = NONE, Collection = COLLECTION, Clintz = CLINTZ, Training = TRAINING, Play = TRAINING,
  Shop = SHOP, OpenShop = SHOP, Missions = MISSIONS, HubMissions = MISSIONS, Dojo = DOJO_FULL, Market = MARKET,
  OpenMarket = MARKET, OpenMarket_S1 = MARKET, MarketPlace = MARKET, Bank_Sale = MARKET, Make_Evolution = EVO,
  Seasons = SEASONS, BreakingPoint = HOME_BOT, Spot = SPOT, UseChat = MESSAGES, CLANCHAT = MESSAGES,
  CommunityVideo = FRIENDS, Clubs = CLUBS, ACCESS_CLUBZ_COMMUNITY = CLUBS, Rift = RIFT,
  MarketPrivateSales = MARKET_PRIVATE, Private_Sale = MARKET_PRIVATE, ClubCreation = CLUB_CREATION,
  Show_Item = SHOWCASE, Pull = SHOWCASE, Slots = SLOT_MACHINE, JeuxHasard = SLOT_MACHINE, Evenements = EVENTS,
  Hub = HUB, HubAccess = HUB, LobbyHub = HUB,
  // Groups above 1000: OverHere (1001) needs the whole visa, the others are always open.
  OverHere = 1001, Livres = 1001, NewBloods = NOTIF_NEWBLOODS, AutoDeckBuilder = AUTODECK, BotVisa = HOME_BOT_VISA,
  /// <summary>
  /// Menu is the only member at 1002, and every other name in this group equals 1001.
  /// </summary>
  BreakingPointHard = HOME_BOT_VISA, CommunityParties = NEWS, Menu = 1002,
}

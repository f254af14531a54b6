#nullable disable
/// <summary>
/// Several names share a value, so they compare equal and cannot be told apart at runtime. For
/// example, COLLECTION and DECKBUILDER are both 2, and NEWS, AUTODECK and PVP are all 1001.
/// </summary>
public enum PassFeature
{
  NONE = 0,
  COLLECTION = 2,
  DECKBUILDER = 2,
  TRAINING = 4,
  CLINTZ = 3,
  /// <summary>
  /// LEVEL equals TRAINING (4).
  /// </summary>
  LEVEL = 4,
  MISSIONS = 6,
  SHOP = 5,
  DOJO_FULL = 8,
  MARKET = 9,
  GRADE = 10,
  EVO = 10,
  SEASONS = 11,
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
}

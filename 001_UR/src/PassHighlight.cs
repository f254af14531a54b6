#nullable disable
/// <summary>
/// Highlights numbered implicitly from NONE = 0. Inserting a member shifts every later value.
/// </summary>
public enum PassHighlight
{
  NONE,
  HUD_FIRST,
  HUD_SECOND,
  HUD_GRADE,
  HUD_CLINTZ,
  NEWCOMERS,
  VS_FIRST,
  VS_SECOND,
  COLLECTION_FIRST,
  COLLECTION_SECOND,
  COLLECTION,
  VS,
  VS_DOJO,
  VS_RIFT,
  VS_TEMPLE,
  MISSIONS,
  MISSIONS_FIRST,
  SHOP,
  SHOP_FULL,
  MARKET,
  HUD,
  MESSAGES,
  SPOT,
  COMMUNITY_FIRST,
  COMMUNITY,
  FIRST_FIGHT,
  // The names the views use for the same highlights; the play buttons to the market keep their
  // order (VS_FIRST to MARKET), which IsHighlightTextTop reads as a range.
  None = NONE, NamePanel = HUD_FIRST, ClntcPanel = HUD_SECOND, GradePanel = HUD_GRADE, ClintzPanel = HUD_CLINTZ,
  NewComersAccount = NEWCOMERS, NewComersWelcome = FIRST_FIGHT, ButtonTraining = VS_FIRST, ButtonFight = VS_SECOND,
  DockCharactersDock = COLLECTION_FIRST, DockCharactersTop = COLLECTION_SECOND, DockCharactersCollection = COLLECTION,
  ButtonTournament = VS, ButtonRealTimeBattle = VS_DOJO, ButtonStory = VS_RIFT, ButtonTemple = VS_TEMPLE,
  DockMissionsDock = MISSIONS, DockMissionsMenu = MISSIONS_FIRST, DockStoreDock = SHOP, DockStoreMenu = SHOP_FULL,
  RealMarket = MARKET, TopBar = HUD, TopBarChat = MESSAGES, SpotCard = SPOT, ButtonClubsMenu = COMMUNITY_FIRST,
  ButtonClubs = COMMUNITY,
}

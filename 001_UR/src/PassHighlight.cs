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
}

/*
 * Identifies the team-battle panels, Matchmaking through Forfeit, that IMatchScreens shows,
 * refreshes, hides and queries.
 */
#nullable disable
public enum TeamPanel
{
  Matchmaking,
  Invite,
  Found,
  PicksAndBans,
  DeckBuilder,
  Result,
  Forfeit,
}

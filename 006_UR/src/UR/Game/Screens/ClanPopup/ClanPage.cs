/*
 * Lists ClanPopup pages; None comes first, so it is the default value.
 */
namespace UR.Game.Screens.ClanPopup
{
    public enum ClanPage
    {
        None,
        Factions,
        Clan
    }
}

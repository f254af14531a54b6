/*
 * Gives the ClintCityMap the clans, lookup of a clan by id, and ShowClan.
 */
using System.Collections.Generic;

namespace UR.Game.Screens.ClintCityMap
{
    public interface IClintCityMapServices
    {
        IEnumerable<Clan> Clans { get; }
        Clan GetClan(int clanId);
        void ShowClan(Clan clan);
    }
}

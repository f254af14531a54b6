/*
 * Plain data holder: two integer limits, an int-to-int map and a Clan list, both collections
 * starting empty.
 */
using System.Collections.Generic;

namespace UR.Game.Screens.DeckTools
{
    public sealed class AutoDeckClans
    {
        public int MaxClans;

        public int MinChars;

        public Dictionary<int, int> Compatible = new Dictionary<int, int>();

        public List<Clan> Clans = new List<Clan>();
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace UR.Game.Screens.ClintCityMap
{
    /// <summary>
    /// The factions/clubs map's behavior decisions, pluggable against
    /// <see cref="IClintCityMapServices"/>.
    /// </summary>
    public sealed class ClintCityMapPresenter : System.IDisposable
    {
        public event Action<ClintCityMapChange>? Changed;

        /// <summary>
        /// The clan grid: the clans filtered ID != 0 and ordered by Name.
        /// </summary>
        public IReadOnlyList<Clan> Clans => clans;

        private List<Clan> clans = new List<Clan>();

        public ClintCityMapPresenter(IClintCityMapServices services)
        {
            this.services = services ?? throw new System.ArgumentNullException(nameof(services));
        }
        private readonly IClintCityMapServices services;

        /// <summary>
        /// Regenerate the grid, show the pane, then open the given clan
        /// (when not 0 and found).
        /// </summary>
        public void Show(int clanId)
        {
            // an absent clan list gives an empty grid
            var all = services.Clans;
            // Clan ID 0 is dropped from the grid, and the list is rebuilt on each Show.
            clans = all != null
                ? all.Where(c => c.ID != 0).OrderBy(c => c.Name).ToList()
                : new List<Clan>();
            Changed?.Invoke(ClintCityMapChange.Opened);

            // Clan 0 means open on the grid alone; an ID GetClan does not find is ignored.
            if (clanId != 0)
            {
                var init = services.GetClan(clanId);
                if (init != null) services.ShowClan(init);
            }
        }

        /// <summary>Open the picked clan's popup.</summary>
        public void Pick(Clan clan) => services.ShowClan(clan);

        public string Snapshot() => "clans=" + clans.Count;

        public void Dispose() => Changed = null;
    }
}

/*
 * Holds one set of collection filter values as plain public fields: integer ranges, integer
 * selectors and boolean flags. The type has no behaviour of its own.
 */
namespace UR.Game.Screens.CollectionFilters
{
    public sealed class CollectionFiltersStage
    {
        public int StarsMin;
        public int StarsMax;
        public int PowerMin;
        public int PowerMax;
        public int DamMin;
        public int DamMax;
        public int Edition;
        public int Sort;
        public int Owned;
        public int Evo;
        public int Boost;
        public int Format;
        public bool Desc;
        public bool Com;
        public bool Unc;
        public bool Rar;
        public bool Leg;
        public bool Col;
    }
}

using System.Collections.Generic;

namespace UR.Game.Screens.MarketScreen
{
    // A trade hold-up: whether it is active, the clubs it concerns, its
    // base cost, and the start time and duration it was taken under.
    public sealed class MarketHoldUp
    {
        public bool Active;
        public List<int> ClubIds;
        public long BaseClintz;
        public long StartTime;
        /// <summary>
        /// Duration is in days, separate from the start time's unit.
        /// </summary>
        public int DurationDays;
    }

    // One basket line: the card, its level and state, a quantity and a
    // price text; a lot line is a lot offer.
    public sealed class MarketBasketLine
    {
        public Card Card;
        public int Level;
        public string State;
        public int Qty;
        public string PriceText;
        public bool Lot;
        /// <summary>
        /// Parsed on every read from the price text.
        /// </summary>
        public long Price { get { return MarketPresenter.ParseClintz(PriceText); } }
    }
}

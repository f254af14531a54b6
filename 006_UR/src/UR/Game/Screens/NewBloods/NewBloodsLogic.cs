using System;
using System.Collections.Generic;

namespace UR.Game.Screens.NewBloods
{
    // The season's new cards, their dates and the market minimum prices.
    public interface INewBloodsHost
    {
        /// <summary>
        /// These ids are the season's cards, and each one is looked up through TryGetCard.
        /// </summary>
        IList<int> SeasonIds { get; }
        /// <summary>
        /// False means the id has no card, and the caller skips it.
        /// </summary>
        bool TryGetCard(int id, out CardStamp card);
        IEnumerable<CardStamp> AllCards { get; }
        /// <summary>
        /// SeasonStart and SeasonEnd share one time unit, the one the Closing check compares
        /// against.
        /// </summary>
        long SeasonStart { get; }
        long SeasonEnd { get; }
        /// <summary>
        /// Prices are long; this returns the cached value without a load.
        /// </summary>
        long CachedMinPrice(int id);
        /// <summary>
        /// The callback gives id and minimum price pairs; after it runs, CachedMinPrice can answer.
        /// </summary>
        void LoadMarket(Action<List<KeyValuePair<int, long>>> done);
    }

    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum NewBloodsChange
    {
        /// <summary>
        /// Writing 2 &lt;&lt; 0 and 4 &lt;&lt; 0 gives 2 and 4, so the three bits still do not
        /// overlap.
        /// </summary>
        None    = 0,
        Content = 1 << 0,  // prices cached — the carousel/static profile + done text
        Prices  = 2 << 0,  // the minimum-prices load came back
        Closing = 4 << 0,  // the end date is very close — the corner countdown
    }
}

/*
 * Builds two id lists for display: cards of the current season and cards that became available in
 * the window of equal length just before it, each ordered newest first. Show rebuilds both lists,
 * seeds prices from the host's cached minimums and raises Content. It then asks the host for
 * market prices, and raises Prices if any of them replaced a cached value. Hide raises Closing and
 * Dispose detaches every listener.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace UR.Game.Screens.NewBloods
{
public struct CardStamp
{
    public int Id;
    public long Available;
    public CardStamp(int id, long available) { Id = id; Available = available; }
}

public sealed class NewBloodsPresenter : IDisposable
{
    private readonly INewBloodsHost host;

    public event Action<NewBloodsChange> Changed;

    public NewBloodsPresenter(INewBloodsHost host)
    {
        this.host = host ?? throw new ArgumentNullException(nameof(host));
    }

    private readonly List<int> season = new List<int>();
    private readonly List<int> previous = new List<int>();
    private readonly Dictionary<int, long> prices = new Dictionary<int, long>();

    public IReadOnlyList<int> Season => season;
    public IReadOnlyList<int> Previous => previous;
    public bool Empty => season.Count == 0 && previous.Count == 0;

    public void Show()
    {
        // Clearing all three collections first keeps a repeated Show from stacking ids or keeping
        // prices from the last run.
        season.Clear(); previous.Clear(); prices.Clear();

        List<CardStamp> seasonCards = SeasonCards();
        season.AddRange(seasonCards.Select(c => c.Id));
        // Ids already in the season list are excluded, so an id appears in at most one of the two
        // lists.
        previous.AddRange(PreviousSeasonCards(seasonCards).Select(c => c.Id));
        // Only previous-season ids get a price entry; season ids are never priced.
        foreach (int id in previous) { long p = host.CachedMinPrice(id); prices[id] = p; }

        Changed?.Invoke(NewBloodsChange.Content);
        // Market prices are only requested when there is at least one previous-season card to
        // price.
        if (!Empty && previous.Count > 0) LoadPrices();
    }

    /// <summary>
    /// Returns 0 for any id without an entry, which covers season ids and unknown ids.
    /// </summary>
    public long Price(int id) => prices.TryGetValue(id, out long p) ? p : 0;

    private List<CardStamp> SeasonCards()
    {
        var stamps = new List<CardStamp>();
        System.Collections.Generic.IList<int> ids = host.SeasonIds;
        // A null id list yields no season cards, and ids the host cannot resolve are skipped.
        if (ids == null) return stamps;
        foreach (int id in ids) if (host.TryGetCard(id, out CardStamp card)) stamps.Add(card);
        return stamps.OrderByDescending(c => c.Available).ToList();
    }

    private List<CardStamp> PreviousSeasonCards(List<CardStamp> seasonCards)
    {
        var stamps = new List<CardStamp>();
        long start = host.SeasonStart;
        long duration = host.SeasonEnd - start;
        // Example: start 1000 and end 1600 give a duration of 600 and previousStart 400, so cards
        // with Available in [400, 1000) qualify. A missing or inverted season yields no cards.
        if (start <= 0 || duration <= 0) return stamps;

        long previousStart = start - duration;
        foreach (CardStamp card in host.AllCards)
        {
            if (card.Available >= previousStart && card.Available < start
                && !seasonCards.Any(s => s.Id == card.Id)) stamps.Add(card);
        }
        return stamps.OrderByDescending(c => c.Available).ToList();
    }

    private void LoadPrices() => host.LoadMarket(list =>
    {
        // A null market list is ignored and raises no event.
        if (list == null) return;
        bool changed = false;
        foreach (KeyValuePair<int, long> kv in list)
        {
            // Only ids already priced and strictly positive market values are applied, so a zero
            // market value keeps the cached price.
            if (prices.ContainsKey(kv.Key) && kv.Value > 0) { prices[kv.Key] = kv.Value; changed = true; }
        }
        if (changed) Changed?.Invoke(NewBloodsChange.Prices);
    });

    public void Hide() => Changed?.Invoke(NewBloodsChange.Closing);

    public string Snapshot()
    {
        var sb = new StringBuilder();
        sb.Append("season=").Append(string.Join(",", season)).Append(";previous=");
        sb.Append(string.Join(",", previous.Select(id => id + ":" + Price(id))));
        return sb.ToString();
    }

    public void Dispose() => Changed = null;
}
}

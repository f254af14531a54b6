using System;
using System.Collections.Generic;
using System.Text;
using UR.Game.Screens.SalesPopup;

namespace UR.Game.Screens.SalesPopup
{
    /// <summary>
    /// A card's sale listings on the market, one page of <see cref="Page"/> at a time.
    ///
    /// <para>Shows one card at a time; an answer that lands for a card no longer shown is
    /// ignored.</para>
    /// </summary>
    public sealed class SalesPopupPresenter : IDisposable
    {
        /// <summary>Offers revealed per page.</summary>
        public const int Page = 60;

        /// <summary>
        /// Every load, purchase and market refresh goes through these services.
        /// </summary>
        readonly ISalesPopupServices services;

        /// <summary>Null until one is shown — a surface that opens on its idle state relies on
        /// this and draws nothing.</summary>
        public Card Card { get; private set; }

        /// <summary>Every offer fetched, in order; the first <see cref="Shown"/> of them are
        /// revealed.</summary>
        public IReadOnlyList<MarketOffer> Offers => offers;

        public bool Loading { get; private set; }

        /// <summary>Offers revealed so far — <see cref="RevealMore"/> only ever grows this,
        /// which is what keeps "More" a reveal rather than a refetch.</summary>
        public int Shown { get; private set; }

        public SalesPopupPresenter(ISalesPopupServices services)
            => this.services = services ?? throw new ArgumentNullException(nameof(services));

        /// <inheritdoc cref="SalesChange"/>
        public event Action<SalesChange> Changed;

        readonly List<MarketOffer> offers = new List<MarketOffer>();

        /// <summary>Shows <paramref name="card"/> — empty until the fetch lands, since a
        /// surface never holds a half-loaded list as though it were the whole of it.</summary>
        public void Show(Card card)
        {
            Card = card;
            // Cleared at once so the previous card's offers are never shown under the new one.
            offers.Clear();
            Shown = 0;
            Loading = true;
            Changed?.Invoke(SalesChange.Opened);

            services.LoadOffers(card, list =>
            {
                // Compared by reference; showing the same card again makes both pending answers
                // pass this check.
                if (Card != card) return; // the player has opened another card since
                offers.Clear();
                // A null answer leaves the list empty but still ends loading.
                if (list != null) offers.AddRange(list);
                Loading = false;
                Shown = 0;
                // The first page is revealed on arrival: 150 offers show 60, 40 offers show 40.
                if (offers.Count > 0) Shown = Math.Min(offers.Count, Page);
                Changed?.Invoke(SalesChange.Offers);
            });
        }

        /// <summary>
        /// Reveals the next page and returns its range, with <paramref name="from"/> included
        /// and <paramref name="to"/> exclusive — false when there is nothing left to show.
        /// </summary>
        public bool RevealMore(out int from, out int to)
        {
            from = Shown;
            to = Shown;
            // At the end, from and to are equal and no event is raised.
            if (Shown >= offers.Count) return false;
            // With 150 offers and 60 shown, this reveals 60..120, then 120..150.
            to = Math.Min(offers.Count, Shown + Page);
            Shown = to;
            Changed?.Invoke(SalesChange.More);
            return true;
        }

        /// <summary>
        /// Forwards the purchase and, once it has landed, refreshes the market and reloads
        /// the card's offers.
        /// </summary>
        public void Buy(MarketOffer offer)
            => services.BuyOffer(offer, () =>
            {
                services.RefreshMarketAfterBuy(offer);
                // Removed locally before Show clears and refetches the list anyway.
                offers.Remove(offer);
                // Reload the list the purchase has just changed.
                Show(Card);
            });

        /// <summary>Content dump for the runner. Not a public API.</summary>
        public string Snapshot()
        {
            var sb = new StringBuilder();
            sb.Append("card=").Append(Card != null ? "set" : "none");
            sb.Append(" loading=").Append(Loading ? 1 : 0);
            sb.Append(" offers=").Append(offers.Count);
            sb.Append(" shown=").Append(Shown);
            return sb.ToString();
        }

        public void Dispose() => Changed = null;
    }
}

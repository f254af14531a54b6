using System;
using System.Collections.Generic;
using System.Linq;

namespace UR.Game.Screens.MarketPopup
{
	/// <summary>
	/// The popup's presentation core: owns the inner-view state (mode / page / search /
	/// card-offers / cede) and the decisions over it. It does I/O only through the two ports.
	/// Callbacks that arrive after the state moved on are dropped, so a late response can't
	/// trample newer state.
	/// </summary>
	public sealed class MarketPopupPresenter : IDisposable
	{
		public const string MySales = "mysales", PrivateSales = "privatesales",
			SalesHistory = "saleshistory", PurchasesHistory = "purchaseshistory",
			CardOffersMode = "cardoffers", CedeMode = "cede";

		private readonly IMarketPopupData data;
		private readonly IMarketPopupActions act;
		private readonly int perModalPage;
		private int listRequest;

		// --- inner-view state ---

		public string Mode { get; private set; }
		public int Page { get; private set; }
		public bool HasNext { get; private set; }
		public string Search { get; private set; } = "";
		public List<MarketOffer> Offers { get; private set; }
		public bool Loading { get; private set; }

		public CardInMarket CardForOffers { get; private set; }
		public int CardOffersPage { get; private set; }
		public int CardOffersPages { get; private set; }
		public List<MarketOffer> CardOffers { get; private set; }

		public MarketOffer CedeOffer { get; private set; }
		// CedeName = the player name keyed in;
		// CedePriceText = the price as typed.
		public string CedeName { get; private set; } = "";
		public string CedePriceText { get; private set; } = "";
		// null == the lookup hasn't answered
		public List<MarketHandler.CedeCandidate> CedeCandidates { get; private set; }

		/// <summary>Raised with the part of the state that moved.</summary>
		public event Action<MarketPopupChange> Changed;

		/// <summary>The popup or a card-offers modal opened.</summary>
		public event Action Opened;

		public MarketPopupPresenter(IMarketPopupData data, IMarketPopupActions act, int offersPerModalPage)
		{
			this.data = data ?? throw new ArgumentNullException(nameof(data));
			this.act = act ?? throw new ArgumentNullException(nameof(act));
			perModalPage = offersPerModalPage;
		}

		// --- predicates ---

		public bool IsHistory => Mode == PurchasesHistory || Mode == SalesHistory;
		public static bool CanSearch(string m) => m == MySales || m == PrivateSales; // history = bare page
		public bool SiteModal => Mode == CardOffersMode;
		/// <summary>
		/// Cede and card-offers modes never show the search box even though CanSearch alone would
		/// reject them too.
		/// </summary>
		public bool SearchVisible => Mode != CedeMode && Mode != CardOffersMode && CanSearch(Mode);

		public static string TitleKey(string m) =>
			m == PrivateSales ? T._TAG("Private sales") :
			m == SalesHistory || m == PurchasesHistory ? T._TAG("History") : T._TAG("My sales");

		/// <summary>Card offers modal title: name (+ " — Edition" when an edition is active).</summary>
		public string CardOffersTitle
		{
			get
			{
				string ed = data.ActiveEditionName;
				return !string.IsNullOrEmpty(ed) ? CardForOffers.Name + " — " + ed : CardForOffers.Name;
			}
		}

		/// <summary>Search term to send to the server once ≥3 characters; 1-2 keystrokes load
		/// unfiltered.</summary>
		public string ServerSearch => Search.Length >= 3 ? Search : "";

		public bool CanCancel => Mode == MySales;
		public bool CanBuy => Mode == PrivateSales;
		public bool CanCede(MarketOffer o) => Mode == MySales && o.IsNegotiable && data.NegotiationOpen;

		public bool MarksOwnOffer => Mode == PrivateSales;

		/// <summary>Tapping the seller opens the profile on history rows.</summary>
		public bool ProfileOnTap(MarketOffer o) => IsHistory && o.Seller != null && o.Seller.ID > 0;

		/// <summary>The phrase shown under the title in offer rows. The display mode
		/// decides the phrase.</summary>
		public string OwnerKey(MarketOffer o, out string name)
		{
			// Seller may be null; the name stays null and the phrases without a name are used.
			name = o.Seller != null ? o.Seller.Name : null;
			switch (Mode)
			{
				case MySales:
					// A seller ID of zero or less on an own sale means the offer is open to
					// everyone.
					if (o.Seller == null || o.Seller.ID <= 0) return T._TAG("Public");
					return T._TAG("Private sale to {0}");
				case SalesHistory:
					return !string.IsNullOrEmpty(name) ? T._TAG("Sold to {0}") : T._TAG("Sold");
				case PurchasesHistory:
					return !string.IsNullOrEmpty(name) ? T._TAG("Bought from {0}") : T._TAG("Bought");
				default: // private sales
					return !string.IsNullOrEmpty(name) ? T._TAG("by {0}") : "";
			}
		}

		// --- actions ---

		/// <summary>Open the popup on a displayed mode (the caller decides).</summary>
		public void Show(string displayMode)
		{
			Mode = displayMode;
			// Each mode change clears the search, since only some modes accept a term.
			ResetSearch();
			Raise(MarketPopupChange.Head);
			Opened?.Invoke();
			LoadPage(0);
		}

		/// <summary>Bare-page switch between the two histories.</summary>
		public void SwitchHistory(string m)
		{
			if (Mode == m) return;
			Mode = m;
			ResetSearch();
			Raise(MarketPopupChange.Head);
			LoadPage(0);
		}

		private void ResetSearch()
		{
			Search = "";
			Raise(MarketPopupChange.SearchReset);
		}

		/// <summary>Load one list page.</summary>
		public void LoadPage(int p)
		{
			Loading = true;
			// Clearing the list before the request lets the view show the loading state instead of
			// old rows.
			Offers = null;
			Raise(MarketPopupChange.List);
			int req = ++listRequest;
			string reqMode = Mode;
			Action<List<MarketOffer>, bool> handle = (offers, next) =>
			{
				// A reply for a page or mode the user has since left is dropped.
				if (Mode == null) return; // closed
				if (req != listRequest || Mode != reqMode) return;
				Page = p;
				HasNext = next;
				Loading = false;
				Offers = offers;
				Raise(MarketPopupChange.List);
			};
			switch (Mode)
			{
				case PrivateSales: data.LoadPrivateSales(p, handle, ServerSearch); break;
				case SalesHistory: data.GetSalesHistory(p, handle); break;
				case PurchasesHistory: data.GetPurchasesHistory(p, handle); break;
				default: data.LoadMySales(p, handle, ServerSearch); break;
			}
		}

		public void PrevPage() { if (Page > 0) LoadPage(Page - 1); }
		public void NextPage() { if (HasNext) LoadPage(Page + 1); }

		/// <summary>Pager row: page 0 + no next page = nothing to page.</summary>
		public bool PagerVisible => Page != 0 || HasNext;

		/// <summary>Search input changed: refetch only when the server-driven
		/// term changes. Returns false on a no-op (typing 1-2 chars).</summary>
		public bool SearchTyped(string text)
		{
			string st = (text ?? "").Trim();
			string before = ServerSearch;
			// Compares with the raw trimmed term, not the server term, so going from "ab" to "abc"
			// updates Search and reports a refetch, while "a" to "ab" stores the text without one.
			if (st == Search) return false;
			Search = st;
			// True only when the term sent to the server changes, e.g. "abc" back to "ab" becomes
			// "" and triggers a reload.
			return ServerSearch != before;
		}

		/// <summary>
		/// Reloads the same page after a cancel or purchase so the consumed row disappears without
		/// jumping back to the first page.
		/// </summary>
		private void AfterOfferConsumed()
		{
			LoadPage(Page);
			act.RefreshSalesDots();
		}

		public void Cancel(MarketOffer o) => act.CancelSale(o, AfterOfferConsumed);
		public void Buy(MarketOffer o) => act.BuyOffer(o, AfterOfferConsumed);
		public void OpenProfile(MarketOffer o) => act.ShowProfile(o.Seller);

		// --- card offers ---

		/// <summary>Filtered variant of Show: the offers of one card, paged.</summary>
		public void ShowCardOffers(CardInMarket c)
		{
			CardForOffers = c;
			Mode = CardOffersMode;
			ResetSearch();
			Raise(MarketPopupChange.Head);
			CardOffersPage = 0;
			Opened?.Invoke();
			LoadCardOffers();
		}

		public void CardOffersGoTo(int p)
		{
			CardOffersPage = p;
			LoadCardOffers();
		}

		/// <summary>Load the filtered list + (re)draw the pager from the server total;
		/// a stale response for another card or page is dropped.</summary>
		private void LoadCardOffers()
		{
			int total = data.SiteOfferCount(CardForOffers);
			// Ceiling division with a floor of one page: 0 offers gives 1 page, 25 offers at 10
			// per page give 3. A zero per-page size would divide by zero.
			CardOffersPages = Math.Max(1, (total + perModalPage - 1) / perModalPage);
			// Clamps the requested page into 0..pages-1, so a jump past the end after the total
			// shrank lands on the last page.
			CardOffersPage = Math.Min(Math.Max(CardOffersPage, 0), CardOffersPages - 1);
			CardOffers = null;
			Raise(MarketPopupChange.CardOffers);
			// Captures the page and card this request was made for; the callback compares them
			// with the live state to drop stale answers.
			int p = CardOffersPage;
			CardInMarket card = CardForOffers;
			data.LoadOffers(card, (offers) =>
			{
				// Drops an answer if the user left the modal, picked another card or moved to
				// another page first.
				if (Mode != CardOffersMode || card != CardForOffers || p != CardOffersPage) return;
				CardOffers = offers == null
					? new List<MarketOffer>()
					// Same edition filter as the other lists, then the server's order.
					: new List<MarketOffer>(data.InServerOrder(offers.Where(data.OfferMatchesEdition)));
				Raise(MarketPopupChange.CardOffersRows);
			}, p, perModalPage, data.OffersStateFilter, data.SaleKind, data.HideNegotiable);
		}

		/// <summary>"View on website": the card's market page sorted by price.</summary>
		public void OpenCardPage()
		{
			if (CardForOffers != null)
				act.OpenSitePage("/market/character/?id=" + CardForOffers.ID + "&sort=price&order=asc");
		}

		// --- cede ---

		public static readonly string CedeTitleKey = T._TAG("Cede this offer");

		/// <summary>Switch to the cede view for an offer and look up the candidates;
		/// a late answer for another offer is dropped.</summary>
		public void ShowCede(MarketOffer o)
		{
			CedeOffer = o;
			CedeName = "";
			CedePriceText = "";
			CedeCandidates = null;
			Mode = CedeMode;
			ResetSearch();
			Raise(MarketPopupChange.Head);
			Raise(MarketPopupChange.Cede);
			data.GetCedeCandidates(o, (players) =>
			{
				if (Mode != CedeMode || CedeOffer != o) return; // backed out before the answer landed
				// A null answer becomes an empty list, so a finished lookup is always
				// distinguishable from a pending one.
				CedeCandidates = players ?? new List<MarketHandler.CedeCandidate>();
				Raise(MarketPopupChange.Cede);
			});
		}

		/// <summary>
		/// Both lists read CedeCandidates directly and throw while it is still null, before the
		/// lookup answers.
		/// </summary>
		public IEnumerable<MarketHandler.CedeCandidate> Negotiators => CedeCandidates.Where(p => p.HasNegotiated);
		public IEnumerable<MarketHandler.CedeCandidate> Contacts => CedeCandidates.Where(p => !p.HasNegotiated);

		public void SetCedeName(string v) => CedeName = (v ?? "").Trim();

		/// <summary>Picking a suggestion only PASTES the name — the operator reviews it and
		/// presses Cede.</summary>
		public void PickCedeName(string v) => CedeName = v;

		public void SetCedePrice(string v) => CedePriceText = v ?? "";

		/// <summary>The minimum is PER COPY; the price checked is the offer's total.</summary>
		public long MinCedePrice => data.MinCedePricePerCopy * CedeOffer.Quantity;
		public long MaxCedePrice => data.MaxSalePrice;
		public int CedeDays => data.NbDaysExpirationSales;
		/// <summary>
		/// Integer division drops the remainder: a typed total of 1001 for 3 copies shows 333 each.
		/// </summary>
		public long CedePriceEach => ParseDigits(CedePriceText) / CedeOffer.Quantity;

		public void Cede()
		{
			MarketOffer o = CedeOffer;
			string name = CedeName;
			// Nothing is sent without an offer and a non-empty buyer name.
			if (o == null || string.IsNullOrEmpty(name)) return;
			// The price is the whole typed total with non-digits stripped, so "1 200" and "1,200"
			// both read as 1200.
			long min = MinCedePrice, max = MaxCedePrice, price = ParseDigits(CedePriceText);
			if (price < min) { act.Alert(T._TAG("Error"), T._("The price is at least {0} Clintz a copy.", data.MinCedePricePerCopy)); return; }
			// A maximum of zero or less disables the upper bound.
			if (max > 0 && price > max) { act.Alert(T._TAG("Error"), T._("This price is too high.")); return; }
			act.CedeSale(o, name, price, () =>
			{
				act.Alert(T._TAG("Success!"), T._("The offer is now reserved to {0}.", name));
				// Back only if the operator didn't go elsewhere meanwhile.
				if (Mode == CedeMode && CedeOffer == o) BackToMySales();
			});
		}

		public void BackToMySales()
		{
			// CedeOffer is cleared before the mode switch, so any late cede callback fails its
			// offer check.
			CedeOffer = null;
			Raise(MarketPopupChange.Cede);
			Mode = MySales;
			Raise(MarketPopupChange.Head);
			// Returning always starts again from the first page of own sales.
			LoadPage(0);
		}

		// --- wallet parsing ---

		public static long ParseDigits(string s)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach (char ch in s ?? "")
				if (char.IsDigit(ch)) sb.Append(ch);
			// Digits that overflow a long fail TryParse and yield 0, which then fails the minimum
			// check.
			return sb.Length > 0 && long.TryParse(sb.ToString(), out long v) ? v : 0L;
		}

		// --- diagnosis ---

		public string Snapshot()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("mode=").Append(Mode ?? "-").Append(";page=").Append(Page).Append(";next=").Append(HasNext);
			sb.Append(";search=").Append(Search).Append(";loading=").Append(Loading);
			sb.Append(";offers=").Append(Offers == null ? "-" : Offers.Count.ToString());
			sb.Append(";card=").Append(CardForOffers != null ? CardForOffers.ID.ToString() : "-")
				.Append('@').Append(CardOffersPage).Append('/').Append(CardOffersPages);
			sb.Append(";cede=").Append(CedeOffer != null ? "on" : "-").Append('|').Append(CedeName).Append('|').Append(CedePriceText);
			return sb.ToString();
		}

		private void Raise(MarketPopupChange c) => Changed?.Invoke(c);

		public void Dispose()
		{
			// Dropping subscribers stops any late callback from reaching a torn-down view.
			Changed = null;
			Opened = null;
		}
	}
}

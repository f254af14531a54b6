using System;
using System.Collections.Generic;

/// <summary>
/// The market figures of one character, per state, under "market":
/// { state: { "price": lowest price, "nbSales": offers, "nbLots": lot offers, "nbNegotiable": negotiable offers } }.
/// </summary>
public class MarketData : ServerObject {
	private class StateFigures {
		public long price;
		public int nbSales;
		public int nbLots;
		public int nbNegotiable;
	}

	private int id;
	private Dictionary<string, StateFigures> market = new Dictionary<string, StateFigures>();

	public int ID { get { return id; } }
	public int LotOffers { get { int n = 0; foreach (StateFigures f in market.Values) n += f.nbLots; return n; } }
	public int NegotiableOffers { get { int n = 0; foreach (StateFigures f in market.Values) n += f.nbNegotiable; return n; } }

	public MarketData(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("market", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			market = new Dictionary<string, StateFigures>();
			foreach (KeyValuePair<string, object> state in (Dictionary<string, object>)value) {
				Data d = new Data(state.Value);
				market[state.Key] = new StateFigures {
					price = Hub.L(d, "price"), nbSales = Hub.I(d, "nbSales"), nbLots = Hub.I(d, "nbLots"), nbNegotiable = Hub.I(d, "nbNegotiable")
				};
			}
		}
	}

	private StateFigures For(string state) {
		StateFigures f;
		return market.TryGetValue(state ?? "", out f) ? f : null;
	}

	/// <summary>The lowest price on sale in the state, 0 when nothing is on sale.</summary>
	public long GetPriceForState(string state) {
		StateFigures f = For(state);
		return f != null ? f.price : 0;
	}

	/// <summary>The lowest price over every state on sale, 0 when nothing is on sale.</summary>
	public long GetMinPrice() {
		long min = 0;
		foreach (StateFigures f in market.Values) if (f.price > 0 && (min == 0 || f.price < min)) min = f.price;
		return min;
	}

	public int GetSalesForState(string state) {
		StateFigures f = For(state);
		return f != null ? f.nbSales : 0;
	}

	public int GetSales() {
		int n = 0;
		foreach (StateFigures f in market.Values) n += f.nbSales;
		return n;
	}

	public int LotOffersForState(string state) {
		StateFigures f = For(state);
		return f != null ? f.nbLots : 0;
	}

	public int NegotiableOffersForState(string state) {
		StateFigures f = For(state);
		return f != null ? f.nbNegotiable : 0;
	}

	/// <summary>
	/// Whether an offer of one of the states matches the sale kind ("all", "unit" or "lot"),
	/// leaving out negotiable offers when asked.
	/// </summary>
	public bool IsListed(IEnumerable<string> states, string saleKind, bool hideNegotiable) {
		foreach (string state in states) {
			StateFigures f = For(state);
			if (f == null) continue;
			int offers = saleKind == "lot" ? f.nbLots : saleKind == "unit" ? f.nbSales - f.nbLots : f.nbSales;
			if (hideNegotiable) offers = Math.Min(offers, f.nbSales - f.nbNegotiable);
			if (offers > 0) return true;
		}
		return false;
	}
}

/*
 * Runs price negotiation on market sale offers in UI Toolkit. ShowMakeOffer opens the price entry
 * for a buyer's first offer. BuildPanel draws one negotiation for either side: its rounds, a
 * status line and the buttons that side may use now. Each button leads to a MarketHandler call
 * (offer, counter, accept or decline) and then to the caller's onChanged, which the decline,
 * counter and accept calls also pass as their failure callback, so the caller can refresh either
 * way. Every price entry is bounded by MinPrice and MaxPrice; Title, Details and Pill are public
 * text helpers over the same negotiation data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
	/// <summary>
	/// UI Toolkit negotiation flow for card sale offers.
	/// </summary>
	public static class MarketNegotiationUITK
	{
		private const int MaxRounds = 3;

		private static long MinPrice(int quantity)
		{
			// 50 Clintz per copy, with the quantity floored at 1: quantity 0 gives 50 and quantity
			// 3 gives 150.
			return 50L * Math.Max(1, quantity);
		}

		private static long MaxPrice
		{
			get
			{
				// Gives 0 when the game manager or its client parameters are not loaded yet.
				if (GameMng.Instance == null || GameMng.Instance.ClientParameters == null)
				{
					return 0;
				}

				return GameMng.Instance.ClientParameters.MaxSalePrice;
			}
		}

		private static string CardName(int id)
		{
			// An id absent from the card database shows as "?".
			if (CardsDB.Instance != null && CardsDB.Instance.CardsData != null && CardsDB.Instance.CardsData.ContainsKey(id))
			{
				return CardsDB.Instance.CardsData[id].Name;
			}

			return "?";
		}

		private static string Amount(long v)
		{
			return BradaRio.GetCleanNumber(v);
		}

		/// <summary>
		/// Opens the modal for someone else's sale offer: sets the first offer, for at least
		/// <see cref="MinPrice"/> and at most <see cref="MaxPrice"/>, and sends it for approval.
		/// </summary>
		public static void ShowMakeOffer(MarketOffer o)
		{
			// Null offers and the player's own offers open nothing.
			if (o == null || MarketView.IsOwnOffer(o))
			{
				return;
			}

			// A usual price of 0 drops the usual-price line, and no callback follows the send.
			ShowMakeOffer(o, MarketView.OfferCardName(o), o.Quantity, 0, null);
		}

		private static void ShowMakeOffer(MarketOffer o, string cardName, int quantity, long usualPrice, Action onSent)
		{
			// Without the actions view, the call returns silently.
			if (PlayerActionsUITKView.Instance == null)
			{
				return;
			}

			var description = new List<string>();
			description.Add(T._("Propose your price for {0}: the seller accepts it, refuses it or answers with his own price, within 48 hours.", cardName));
			description.Add(T._("Your offer commits you: once accepted, the card is bought at that price."));
			if (usualPrice > 0)
			{
				description.Add(T._("Usual price: {0} Clintz a copy", Amount(usualPrice)));
			}

			PlayerActionsUITKView.Instance.ShowPriceProposal(
				" " + T._("Negotiate"),
				description,
				MinPrice(quantity),
				MaxPrice,
				quantity,
				false, // the buyer's offer never comes with a "last offer" tag
				(price, note, lastOffer, done) =>
				{
					// done, which is the proposal's completion callback, runs only in the success
					// callback. It runs before the confirmation popup and before onSent, and no
					// failure callback is given.
					MarketHandler.MakeOffer(o, price, note, conv =>
					{
						done();
						GenericPopupView.Instance.Show(T._("Negotiate"), T._("Your offer is sent. Follow the negotiation in your private messages."), false);
						onSent?.Invoke();
					}, null);
				}
			);
		}

		/// <summary>
		/// Builds this negotiation's detail, shared by the seller and the buyer side.
		/// </summary>
		public static VisualElement BuildPanel(MarketNegotiation n, Action onChanged)
		{
			var root = UITK.E("nego");
			var name = CardName(n.CharacterID);

			// Header: the card and where the negotiation stands. The character's name opens its sheet.
			root.Add(Head(n, name));

			// Rounds.
			var rnds = UITK.E("nego-rounds");
			foreach (var r in n.Rounds)
			{
				// mine is true for rounds made by the buyer, whichever side is looking. For a
				// seller viewing a buyer round, IsMine is false and IsBuyer is false, so mine is
				// true and the label reads "offer". The seller's rounds read "counter-offer" or
				// "last price".
				var mine = r.IsMine == n.IsBuyer;
				var who = r.IsMine ? T._("You") : (n.IsBuyer ? T._("Seller") : T._("Buyer"));
				string what;
				if (r.IsFinal)
				{
					what = mine ? T._("last offer") : T._("last price");
				}
				else
				{
					what = mine ? T._("offer") : T._("counter-offer");
				}

				// The "me" class, by contrast, marks the viewer's own rounds.
				var row = UITK.E(r.IsMine ? "nego-round me" : "nego-round");
				row.Add(UITK.L("nego-who", who + " · " + what));
				row.Add(UITK.CurrencyAmount(UITK.Currency.Clintz, Amount(r.Price), "nego-price", 16f));
				rnds.Add(row);
			}

			root.Add(rnds);

			// The usual price, then the state line.
			if (n.UsualPrice > 0)
			{
				root.Add(UITK.L("tiny t3", T._("Usual price: {0} Clintz a copy", Amount(n.UsualPrice))));
			}

			root.Add(UITK.L("nego-state", StatusText(n)));

			// Actions, by which side has to answer now: decline, counter (or last offer), accept the standing price.
			var acts = UITK.E("nego-acts");
			// The three branches exclude each other: answer now, withdraw while waiting, or, for a
			// buyer, reopen.
			if (n.IsMyTurn)
			{
				acts.Add(
					UITK.Btn("btn sm", T._("Decline"), () => MarketHandler.DeclineOffer(n.OfferID, onChanged, onChanged)));
				// No counter is offered after a final round. The buyer's counter is labelled as a
				// last offer.
				if (n.CanCounter && !n.LastRoundIsFinal)
				{
					acts.Add(
						UITK.Btn("btn sm", n.IsBuyer ? T._("Last offer") : T._("Counter"), () => ShowCounter(n, name, onChanged)));
				}

				var accept = UITK.Btn("btn sm primary", T._("Accept"), () => ConfirmAccept(n, name, onChanged));
				UITK.ApplyGoldRelief(accept);
				acts.Add(accept);
			}
			else if (n.IsWaiting)
			{
				acts.Add(
					UITK.Btn("btn sm", T._("Withdraw my offer"), () => MarketHandler.DeclineOffer(n.OfferID, onChanged, onChanged)));
			}
			else if (n.IsBuyer && n.CanOfferAgain && n.SaleID > 0)
			{
				// The previous deal is behind: a new negotiation reopens, on the sale itself.
				acts.Add(
					UITK.Btn("btn sm primary", T._("Make a new offer"), () =>
					{
						ShowMakeOffer(StubOffer(n), name, n.Quantity, n.UsualPrice, onChanged);
					}));
			}

			// The actions row is added only when at least one button was made.
			if (acts.childCount > 0)
			{
				root.Add(acts);
			}

			return root;
		}

		private static VisualElement Head(MarketNegotiation n, string name)
		{
			var head = UITK.E("nego-head");
			head.Add(UITK.L("nego-ico fa", "\uF2B5"));
			var text = UITK.E("nego-head-text");
			var title = UITK.L("nego-title komik", Title(n));
			var card = CardOf(n);
			if (card != null)
			{
				UITK.OnClick(title, () => InfoCardView.Instance.ShowCardInfos(card, "#infos", n.Level, n.State ?? ""));
			}

			text.Add(title);
			var sub = CopyDetails(n, card);
			if (sub.Length > 0)
			{
				text.Add(UITK.L("nego-sub", sub));
			}

			head.Add(text);

			// The rounds step list, drawn from the rounds played.
			var steps = UITK.E("nego-steps");
			// Always MaxRounds dots, with the first Rounds.Count marked done: two rounds give
			// done, done, empty. More rounds than dots still show three.
			for (var i = 0; i < MaxRounds; i++)
			{
				steps.Add(UITK.E(i < n.Rounds.Count ? "nego-step done" : "nego-step"));
			}

			head.Add(steps);
			return head;
		}

		public static string Title(MarketNegotiation n)
		{
			// A quantity above 1 appends a multiplier, as in "Name ×3".
			return CardName(n.CharacterID) + (n.Quantity > 1 ? " ×" + Amount(n.Quantity) : "");
		}

		public static string Details(MarketNegotiation n)
		{
			return CopyDetails(n, CardOf(n));
		}

		public static string Pill(MarketNegotiation n)
		{
			// Unknown status codes fall back to "Closed". StatusText instead returns an empty
			// string for them.
			switch (n.Status)
			{
				case "yourturn":
					return T._("Your turn");
				case "waiting":
					return T._("Waiting");
				case "deal":
					return T._("Deal");
				case "refused":
					return T._("Refused");
				case "withdrawn":
					return T._("Withdrawn");
				case "expired":
					return T._("Expired");
				default:
					return T._("Closed");
			}
		}

		private static Card CardOf(MarketNegotiation n)
		{
			// Builds a new Card from the database entry, or returns null for an unknown id.
			if (CardsDB.Instance == null || CardsDB.Instance.CardsData == null || !CardsDB.Instance.CardsData.ContainsKey(n.CharacterID))
			{
				return null;
			}

			return new Card(CardsDB.Instance.CardsData[n.CharacterID]);
		}

		private static string CopyDetails(MarketNegotiation n, Card card)
		{
			var parts = new List<string>();
			if (n.Level > 0)
			{
				parts.Add(T._("Level {0}", n.Level));
			}

			if (card != null && !string.IsNullOrEmpty(n.State))
			{
				var s = RarityConfig.GetStateName(card.Rarity, n.State, card.IsMeteora, card.IsLeader, card.IsOculus, card.IsNoel, card.IsMiss);
				if (!string.IsNullOrEmpty(s))
				{
					// State "i" uses the state name alone; any other state gets the "{0} edition"
					// wording.
					parts.Add(n.State == "i" ? s : T._("{0} edition", s));
				}
			}

			if (n.Serial > 0)
			{
				parts.Add("#" + n.Serial);
			}

			// Gives an empty string when no part applies, and Head then skips the subtitle.
			return string.Join(" · ", parts);
		}

		private static string StatusText(MarketNegotiation n)
		{
			// The hours-left suffix appears only while HoursLeft is positive.
			var time = n.HoursLeft > 0 ? " " + T._("({0} h left)", n.HoursLeft) : "";
			switch (n.Status)
			{
				case "yourturn":
					return (n.LastRoundIsFinal ? T._("Your answer is awaited: accept or decline this price.") : T._("Your answer is awaited.")) + time;
				case "waiting":
					return T._("Waiting for an answer.") + time;
				case "deal":
					return T._("Deal concluded at {0} Clintz.", Amount(n.Price));
				case "refused":
					return T._("The offer was declined.");
				case "withdrawn":
					return T._("The offer was withdrawn.");
				case "expired":
					return T._("The offer expired without an answer.");
				case "closed":
					return T._("This negotiation is closed: the card is no longer available.");
				default:
					return "";
			}
		}

		private static void ShowCounter(MarketNegotiation n, string name, Action onChanged)
		{
			if (PlayerActionsUITKView.Instance == null)
			{
				return;
			}

			var description = new List<string>();
			// The buyer's counter is a last offer the seller can only accept or refuse; the
			// seller's counter leaves the buyer one more answer.
			description.Add(n.IsBuyer
				? T._("Your last offer for {0}: the seller can only accept or refuse it.", name)
				: T._("Your counter-offer for {0}: the buyer accepts it, refuses it or answers with a last offer.", name));
			if (n.IsBuyer)
			{
				description.Add(T._("Your offer commits you: once accepted, the card is bought at that price."));
			}

			PlayerActionsUITKView.Instance.ShowPriceProposal(
				" " + (n.IsBuyer ? T._("Last offer") : T._("Counter")),
				description,
				MinPrice(n.Quantity),
				MaxPrice,
				n.Quantity,
				!n.IsBuyer, // "last offer" tag, for the seller's counter-offer only
				(price, note, last, done) =>
				{
					// On success, done closes the entry before onChanged runs; on failure,
					// onChanged runs alone.
					MarketHandler.CounterOffer(n.OfferID, price, last, note, () =>
					{
						done();
						onChanged?.Invoke();
					}, onChanged);
				}
			);
		}

		private static void ConfirmAccept(MarketNegotiation n, string name, Action onChanged)
		{
			var msg = n.IsBuyer
				? T._("Buy {0} for {1} Clintz?", name, Amount(n.Price))
				: T._("Sell {0} for {1} Clintz?", name, Amount(n.Price));
			GenericPopupView.Instance.Show(T._("Accept"), msg, () =>
			{
				MarketHandler.AcceptOffer(n.OfferID, bought =>
				{
					// An accepting buyer whose card is not bought at once is told it waits in
					// private sales.
					if (n.IsBuyer && !bought)
					{
						GenericPopupView.Instance.Show(T._("Accept"), T._("The card waits for you in your private sales."), false);
					}

					onChanged?.Invoke();
				}, onChanged);
			}, null, false);
		}

		// The offer, reduced to what making a new one needs: the id of its sale.
		private static MarketOffer StubOffer(MarketNegotiation n)
		{
			// The offer holds only its sale id under "id", which is all that ShowMakeOffer's
			// MakeOffer call receives from it.
			return new MarketOffer(new Data(new Dictionary<string, object>
			{
				{"id", n.SaleID}
			}), null);
		}
	}
}

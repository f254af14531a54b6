/*
 * Shows the player's market transactions in a site modal, as a tab strip, a sortable table and a
 * "See more" area. One static presenter, created on first use, fetches pages through the nested
 * data adapter and raises change flags. OnPresenterChanged redraws only the parts those flags
 * name. Show builds the composition once, mounts it and only then asks the presenter to reload, so
 * the tabs, table and more elements exist before a notification writes into them. All of this
 * state is static and shared by every opening of the modal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens.MarketHistory;

namespace NewUI
{
	/// <summary>
	/// The user's personal market history: his purchases and his sales. Loading the transactions, sorting them and
	/// paging through them is done by <see cref="MarketHistoryPresenter"/>.
	/// </summary>
	public static class MarketHistoryModal
	{
		public static MarketHistoryPresenter Presenter
		{
			// Reading Presenter creates the presenter on demand, so it works even before Show.
			get { return EnsurePresenter(); }
		}

		private static MarketHistoryPresenter EnsurePresenter()
		{
			// The presenter is created once and never reset here, so the Changed handler is
			// subscribed a single time.
			if (presenter == null)
			{
				presenter = new MarketHistoryPresenter(new Data());
				presenter.Changed += OnPresenterChanged;
			}

			return presenter;
		}

		/// <summary>
		/// The composition receives this host so it can call back into MountBox; the host only
		/// forwards that call.
		/// </summary>
		private static readonly IMarketHistoryModalCompositionHost compositionHost =
			new CompositionHost();

		private sealed class CompositionHost : IMarketHistoryModalCompositionHost
		{
			void IMarketHistoryModalCompositionHost.MountBox()
			{
				MountBox();
			}
		}

		private static IMarketHistoryModalComposition CreateComposition(UR.Game.Screens.UiPlatform p)
		{
			// Asks the shared factory for a composition for the given platform, typed by the host
			// and composition interfaces.
			return UR.Game.Screens.UiCompositions.Create<IMarketHistoryModalCompositionHost,
				IMarketHistoryModalComposition>(p, compositionHost);
		}

		private static IMarketHistoryModalComposition composition;
		private static MarketHistoryPresenter presenter;
		private static VisualElement box;
		private static VisualElement tabs;
		private static VisualElement table;
		private static VisualElement more;

		private sealed class Data : IMarketHistoryData
		{
			public void GetPurchases(int page, Action<List<MarketOffer>, bool> done)
			{
				// Forwards the page index and the callback unchanged to MarketHandler; the sales
				// call below does the same.
				MarketHandler.GetPurchasesHistory(page, done);
			}

			public void GetSales(int page, Action<List<MarketOffer>, bool> done)
			{
				MarketHandler.GetSalesHistory(page, done);
			}

			public DateTime Today
			{
				// Local date with the time part at midnight, handed to the presenter as its
				// current day.
				get { return System.DateTime.Now.Date; }
			}
		}

		// ------------------------------------------------------------ data

		private static void OnPresenterChanged(MarketHistoryChange c)
		{
			// The change value is a set of bit flags, so one notification can ask for the tabs,
			// the loading note and the table at once; they are handled in that order.
			if ((c & MarketHistoryChange.Tabs) != 0)
			{
				RenderTabs();
			}

			if ((c & MarketHistoryChange.Loading) != 0)
			{
				// The "…" fills the table until the first page lands.
				table.Clear();
				table.Add(UITK.L("empty-note muted", "…"));
				more.Clear();
			}

			if ((c & MarketHistoryChange.Table) != 0)
			{
				Render();
			}
		}

		// ------------------------------------------------------------ UI

		public static void Show()
		{
			EnsurePresenter();
			if (composition == null)
			{
				// Built on the first Show, for the platform current at that time, then reused by
				// every later Show.
				composition = CreateComposition(UiPlatforms.Current());
			}

			// Mount runs before Reload because the change handler writes into table and more,
			// which MountBox creates; a notification raised by Reload needs them in place.
			composition.Mount();
			presenter.Reload();
		}

		private static void MountBox()
		{
			// Each call builds new elements and overwrites the static references, in the order
			// tabs, table, more.
			box = UITK.E("mh");
			tabs = UITK.E("mh-tabs");
			box.Add(tabs);
			table = UITK.E("mh-table");
			box.Add(table);
			more = UITK.E("mh-more");
			box.Add(more);
			SiteModal.Show(T._("History"), box, "mh-sheet");
		}

		private static void RenderTabs()
		{
			// The strip is rebuilt from scratch. The tab equal to presenter.Kind gets the extra
			// "on" class, and a click only asks the presenter to switch kind.
			tabs.Clear();
			Tab(MarketHistoryKind.All, "", T._("All"));
			Tab(MarketHistoryKind.Purchases, "\uF07A", T._("Purchases"));
			Tab(MarketHistoryKind.Sales, "\uF02B", T._("Sales"));

			void Tab(MarketHistoryKind k, string glyph, string label)
			{
				var b = UITK.L("mh-tab" + (presenter.Kind == k ? " on" : ""), glyph + "  " + label);
				UITK.OnClick(b, () => presenter.SelectKind(k));
				tabs.Add(b);
			}
		}

		private static void Render()
		{
			// panel is null once the table has left its panel, and table is null before any mount.
			if (table == null || table.panel == null)
			{
				// The modal was closed while the query was out.
				return;
			}

			table.Clear();
			// The header is rebuilt on every render so its sort marks follow the presenter; type,
			// status and trader are plain labels with no sorting.
			var head = UITK.E("mh-row mh-head");
			head.Add(UITK.L("mh-c type", T._("Type").ToUpperInvariant()));
			head.Add(HeadCell("clan", T._("Clan"), MarketHistoryCol.Clan));
			head.Add(HeadCell("rar", T._("Rarity"), MarketHistoryCol.Rarity));
			head.Add(HeadCell("name", T._("Character"), MarketHistoryCol.Name));
			head.Add(UITK.L("mh-c state", T._("Status").ToUpperInvariant()));
			head.Add(HeadCell("lvl", T._("Level"), MarketHistoryCol.Level));
			head.Add(HeadCell("price", T._("Price"), MarketHistoryCol.Price));
			head.Add(UITK.L("mh-c who", T._("Buyer / Seller").ToUpperInvariant()));
			head.Add(HeadCell("date", T._("Date"), MarketHistoryCol.Date));
			table.Add(head);

			// With no rows, the header stays above an empty note, and the method returns before
			// the "See more" area is touched.
			if (presenter.Rows.Count == 0)
			{
				table.Add(UITK.L("mh-empty", T._("No transaction yet.")));
				return;
			}

			var i = 0;
			foreach (var r in presenter.Sorted())
			{
				var line = Line(r);
				line.AddToClassList("pre");
				var l = line;
				// Each row starts with "pre" and loses it after 20 + min(i, 20) × 18 ms: row 0
				// waits 20 ms, row 5 waits 110 ms, and row 20 and later wait 380 ms. The local l
				// gives each closure its own row.
				l.schedule.Execute(() => l.RemoveFromClassList("pre")).StartingIn(20 + Mathf.Min(i++, 20) * 18L);
				table.Add(line);
			}

			more.Clear();
			if (presenter.CanLoadMore)
			{
				more.Add(
					UITK.Btn("btn mh-more-btn", T._("See more"), presenter.LoadNext));
			}
		}

		private static VisualElement HeadCell(string cls, string label, MarketHistoryCol col)
		{
			// Only the column the presenter sorts by gets "on" and an icon chosen by SortDesc; the
			// other columns show a third icon. A click passes the column to SortBy.
			var on = presenter.SortCol == col;
			var c = UITK.E("mh-c " + cls + " mh-sort" + (on ? " on" : ""));
			c.Add(UITK.L("mh-sort-t", label.ToUpperInvariant()));
			c.Add(UITK.L("fas mh-sort-ic", on ? (presenter.SortDesc ? "\uF0DD" : "\uF0DE") : "\uF0DC"));
			UITK.OnClick(c, () => presenter.SortBy(col));
			return c;
		}

		private static VisualElement Line(MarketHistoryRow r)
		{
			// The card c may be null, and each cell that reads it checks it first; without a card,
			// its cell is still added, only empty.
			var o = r.O;
			var c = o.Card;
			var line = UITK.E("mh-row mh-line" + (r.Sale ? " sale" : " buy"));

			// Type (buyer / seller).
			var type = UITK.E("mh-c type");
			type.Add(UITK.L("mh-type komik " + (r.Sale ? "sale" : "buy"),
				(r.Sale ? T._("Sale") : T._("Purchase")).ToUpperInvariant()));
			line.Add(type);

			// Clan.
			var clan = UITK.E("mh-c clan");
			var cs = c != null && c.Clan != null && ClansMng.Instance != null
				? ClansMng.Instance.GetClanSpriteLow(c.Clan, false)
				: null;
			if (cs != null)
			{
				var img = UITK.E("mh-clan");
				img.style.backgroundImage = new StyleBackground(cs);
				clan.Add(img);
			}

			line.Add(clan);

			// Rarity.
			var rar = UITK.E("mh-c rar");
			var rs = c != null ? MarketHistoryPresenter.RaritySprite(c.Rarity) : null;
			if (rs != null)
			{
				rar.Add(UITK.RichText("mh-ic", "<sprite name=" + rs + ">", 22));
			}

			line.Add(rar);

			// Character card + name. Clicking them opens the card's sheet.
			var chara = UITK.E("mh-c name");
			if (c != null)
			{
				// The level is floored at 1 for the thumbnail and the card sheet, so a level of 0
				// shows as 1.
				chara.Add(UITK.CardThumb(c, Mathf.Max(1, o.Level), "mh-thumb"));
				var nm = UITK.L("mh-name", c.Name);
				chara.Add(nm);
				UITK.OnClick(chara, () =>
				{
					SiteModal.Hide();
					InfoCardView.Instance.ShowCardInfos(c, "#infos", Mathf.Max(1, o.Level), o.State ?? "");
				});
			}

			line.Add(chara);

			// Status: an edition burst and its serial.
			var state = UITK.E("mh-c state");
			var es = MarketHistoryPresenter.StateSprite(o.State, c != null && c.Rarity == RarityConfig.RARITIES.HOLOGRAPHIQUE);
			if (es != null)
			{
				state.Add(UITK.RichText("mh-ic", "<sprite name=" + es + ">", 22));
			}

			if (o.Serial > 0)
			{
				state.Add(UITK.L("mh-serial komik", "#" + o.Serial));
			}

			line.Add(state);

			// Level, over the copy's maximum.
			var lvl = UITK.E("mh-c lvl");
			// Stars run to the larger of the copy's level and the card's LevelMax, lit up to the
			// level. Level 3 with LevelMax 5 draws five stars, three of them on; without a card,
			// only the lit stars are drawn.
			var max = c != null ? Mathf.Max(o.Level, c.LevelMax) : o.Level;
			for (var n = 1; n <= max; n++)
			{
				lvl.Add(UITK.L("fas mh-star" + (n <= o.Level ? " on" : ""), "\uF005"));
			}

			line.Add(lvl);

			// Price and the other trader.
			var price = UITK.E("mh-c price");
			price.Add(UITK.L("mh-price komik " + (r.Sale ? "sale" : "buy"),
				(r.Sale ? "+" : "−") + BradaRio.GetCleanNumber(o.Price)));
			price.Add(UITK.CurrencyIcon(UITK.Currency.Clintz, 16f));
			line.Add(price);

			var who = UITK.E("mh-c who");
			// The name shown is always o.Seller's, and only the verb changes with the row's side;
			// the cell stays empty when that name is missing.
			if (o.Seller != null && !string.IsNullOrEmpty(o.Seller.Name))
			{
				who.Add(UITK.L("mh-verb", r.Sale ? T._("sold to") : T._("bought from")));
				var seller = o.Seller;
				var nm = UITK.L("mh-player", o.Seller.Name);
				UITK.OnClick(nm, () =>
				{
					SiteModal.Hide();
					ProfileUITKView.Instance.Show(seller, false);
				});
				who.Add(nm);
				if (o.IsPrivate)
				{
					who.Add(UITK.L("mh-verb", "(" + T._("Private") + ")"));
				}
			}

			line.Add(who);

			// Date: today, yesterday or the full date.
			line.Add(UITK.L("mh-c date mh-date", WhenText(o.SaleTime)));

			return line;
		}

		private static string WhenText(long ts)
		{
			// A zero or negative timestamp leaves the date cell blank.
			if (ts <= 0)
			{
				return "";
			}

			var d = AcuteUtils.GetDateTimeFromTimestamp((int) ts);
			// The presenter classifies the date against its Today. Older dates show
			// day/month/two-digit year and the time.
			switch (presenter.When(d))
			{
				case MarketHistoryWhen.Today:
					return T._("Today at {0}", d.ToString("HH:mm"));
				case MarketHistoryWhen.Yesterday:
					return T._("Yesterday at {0}", d.ToString("HH:mm"));
				default:
					return d.ToString("dd/MM/yy, HH:mm");
			}
		}
	}
}

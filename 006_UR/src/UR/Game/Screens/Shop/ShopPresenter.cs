using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.Shop
{
	/// <summary>
	/// The shop's live network data, its section and scroll memory, the pending purchase
	/// and its own popup stack. Headless.
	/// </summary>
	public sealed class ShopPresenter : IDisposable
	{
		public const string PendingKey = "Purchase in progress…";

		public event Action<ShopChange> Changed;

		/// <summary>The catalog's last answer; empty until the first answer arrives.</summary>
		public ShopData Data { get; private set; } = new ShopData( );
		public bool Loading { get; private set; }
		public ShopSection Section { get; private set; }
		public ShopPendingPurchase Pending { get; private set; }
		public IReadOnlyList<ShopPopup> Popups => popups;

		/// <summary>Whether the player excluded themselves from purchases.</summary>
		public bool PurchasesSelfExcluded => purchasesSelfExcluded( );

		/// <summary>
		/// Scroll memory: the anchor item's key and the fraction within it. null = no memory.
		/// </summary>
		public string ScrollAnchor { get; private set; }
		public float ScrollAnchorFraction { get; private set; }

		readonly IShopDataService data;
		IShopPurchaseService purchases;
		readonly Func<bool> purchasesSelfExcluded;
		readonly List<ShopPopup> popups = new List<ShopPopup>( );
		int nextPopupId = 1;
		int loadGeneration;

		public ShopPresenter( IShopDataService data, IShopPurchaseService purchases,
			Func<bool> purchasesSelfExcluded )
		{
			this.data = data ?? throw new ArgumentNullException( nameof( data ) );
			// A missing check means purchases are never self-excluded.
			this.purchasesSelfExcluded = purchasesSelfExcluded ?? ( () => false );
			SetPurchaseService( purchases );
		}

		/// <summary>Adopts the purchase service and moves the completion subscription to it.</summary>
		public void SetPurchaseService( IShopPurchaseService service )
		{
			if( purchases != null )
				purchases.Completed -= OnPurchaseCompleted;
			purchases = service;
			if( purchases != null )
				purchases.Completed += OnPurchaseCompleted;
		}

		/// <summary>One load at a time: a superseded request's answer is dropped.</summary>
		public void Load( )
		{
			// Each load bumps the generation, and an answer carrying an older generation is
			// ignored.
			int gen = ++loadGeneration;
			Loading = true;
			Raise( ShopChange.Loading );
			data.Load( d =>
			{
				if( gen != loadGeneration )
					return;
				Loading = false;
				Data = d ?? new ShopData( );
				// A promo gauge without a maximum is dropped.
				if( Data.PromoGauge != null && Data.PromoGauge.MaxValue <= 0 )
					Data.PromoGauge = null;
				Raise( ShopChange.Data | ShopChange.Loading );
			} );
		}

		/// <summary>Gauges answered later; a promo gauge without a maximum is dropped.</summary>
		public void SetGauges( SkinGauge skin, PromoGauge promo, ImmortalLottery lottery )
		{
			Data.SkinGauge = skin;
			Data.PromoGauge = promo != null && promo.MaxValue > 0 ? promo : null;
			Data.Lottery = lottery;
			Raise( ShopChange.Data );
		}

		/// <summary>
		/// Section tabs and jumps. The credits section is not selectable while self-excluded.
		/// Every section switch moves the catalog to the section's anchor item.
		/// </summary>
		public void SelectSection( ShopSection section )
		{
			if( section == ShopSection.Credits && purchasesSelfExcluded( ) )
				section = ShopSection.Packs;
			Section = section;
			// SectionAnchor is called with the section after the credits fallback, so the scroll
			// goes to Packs.
			ScrollAnchor = SectionAnchor( section );
			ScrollAnchorFraction = 0f;
			Raise( ShopChange.Section );
		}

		/// <summary>
		/// Section → catalog anchor key.
		/// </summary>
		public static string SectionAnchor( ShopSection s )
		{
			// Example: ShopSection.Credits gives "section:credits".
			return "section:" + s.ToString( ).ToLowerInvariant( );
		}

		/// <summary>
		/// Remembers the catalog's anchor item and its fraction, clamped to 0..1.
		/// </summary>
		public void SetScrollAnchor( string itemId, float fraction )
		{
			ScrollAnchor = itemId;
			ScrollAnchorFraction = fraction < 0f ? 0f : fraction > 1f ? 1f : fraction;
		}

		/// <summary>
		/// Real money purchase: single-flight.
		/// </summary>
		public bool BuyCredits( string productId )
		{
			if( string.IsNullOrEmpty( productId ) || Pending != null || purchases == null )
				return false;
			// defensive gate: a stale screen must not open the store for a self-excluded account.
			if( purchasesSelfExcluded( ) )
				return false;
			// Pending is set before Buy, so a synchronous Completed callback inside Buy finds it
			// and clears it.
			Pending = new ShopPendingPurchase
			{
				ProductId = productId,
				StatusKey = PendingKey,
			};
			Raise( ShopChange.Pending );
			if( !purchases.Buy( productId ) )
			{
				Pending = null;
				Raise( ShopChange.Pending );
				return false;
			}
			return true;
		}

		void OnPurchaseCompleted( string productId, bool success )
		{
			// A null productId clears whatever purchase is pending; a mismatched id is ignored.
			if( Pending == null || ( productId != null && productId != Pending.ProductId ) )
				return;
			Pending = null;
			Raise( ShopChange.Pending );
		}

		public ShopPopup OpenPopup( string key, object payload )
		{
			// Ids rise for the presenter's lifetime and are never reused, so a stale id can't
			// close a newer popup.
			ShopPopup p = new ShopPopup { Id = nextPopupId++, Key = key, Payload = payload };
			popups.Add( p );
			Raise( ShopChange.Popups );
			return p;
		}

		public bool ClosePopup( int id )
		{
			int i = popups.FindIndex( p => p.Id == id );
			if( i < 0 )
				return false;
			popups.RemoveAt( i );
			Raise( ShopChange.Popups );
			return true;
		}

		public bool CloseTopPopup( )
		{
			// The top popup is the last one opened.
			return popups.Count > 0 && ClosePopup( popups[popups.Count - 1].Id );
		}

		/// <summary>One-line dump of the presenter state.</summary>
		public string Snapshot( )
		{
			StringBuilder b = new StringBuilder( );
			b.Append( "section=" ).Append( Section );
			b.Append( ";loading=" ).Append( Loading );
			// Invariant culture keeps the dump the same across locales.
			b.Append( ";anchor=" ).Append( ScrollAnchor ).Append( '@' ).Append( ScrollAnchorFraction.ToString( "0.000", System.Globalization.CultureInfo.InvariantCulture ) );
			b.Append( ";pending=" ).Append( Pending == null ? "-" : Pending.ProductId );
			b.Append( ";packs=" ).Append( Data.Packs == null ? -1 : Data.Packs.Count );
			b.Append( ";bundles=" ).Append( Data.Bundles == null ? -1 : Data.Bundles.Count );
			b.Append( ";offers=" ).Append( Data.CreditsOffers == null ? -1 : Data.CreditsOffers.Count );
			b.Append( ";skin=" ).Append( Data.SkinGauge == null ? "-" : Data.SkinGauge.NBCredits + "/" + Data.SkinGauge.MaxCredits );
			b.Append( ";promo=" ).Append( Data.PromoGauge == null ? "-" : Data.PromoGauge.MaxValue.ToString( ) );
			b.Append( ";lottery=" ).Append( Data.Lottery != null );
			b.Append( ";popups=" );
			foreach( ShopPopup p in popups )
				b.Append( p.Key ).Append( '#' ).Append( p.Id ).Append( ',' );
			return b.ToString( );
		}

		void Raise( ShopChange c )
		{
			Changed?.Invoke( c );
		}

		public void Dispose( )
		{
			// Unsubscribes from the service's Completed event, so a result arriving after disposal
			// is not handled.
			SetPurchaseService( null );
			Changed = null;
			// A load still in flight must not repaint after disposal.
			loadGeneration++;
		}
	}

	/// <summary>Context for one modal in the shop's own stack.</summary>
	public sealed class ShopPopup
	{
		public int Id;
		/// <summary>The modal's identity key.</summary>
		public string Key;
		public object Payload;
	}

	/// <summary>One purchase in flight.</summary>
	public sealed class ShopPendingPurchase
	{
		public string ProductId;
		public string StatusKey;
	}

	/// <summary>The shop's answer: the catalog and the live gauges.</summary>
	public sealed class ShopData
	{
		public List<CardsPack> Packs;
		/// <summary>The shop's virtual-item packages.</summary>
		public List<ShopBundle> Bundles;
		public List<AcuteProduct> CreditsOffers;
		public SkinGauge SkinGauge;
		/// <summary>The promo gauge, or null.</summary>
		public PromoGauge PromoGauge;
		public ImmortalLottery Lottery;
		/// <summary>
		/// Active legendary offers.
		/// </summary>
		public List<LegendaryOfferCard> Legendaries;
	}
}

/*
 * Holds one pack-info screen's state: what it shows (a pack, a promo gauge or a skin gauge), which
 * page is open, the quantity and the picked clans. Each Show method first calls Reset, then raises
 * a change and reports a screen view to the host. Buy, NeedCredits and the Open methods close the
 * host before handing off to data or host. Each state change is announced through Changed, whose
 * subscribers Dispose drops.
 */
using System;
using System.Collections.Generic;

namespace UR.Game.Screens.ShopPackInfo
{
	/// <summary>
	/// The pack info screen: one screen, two pages (detail / potential characters) and
	/// three gauge modes (pack / promo / skin). The quantity stepper, the clan picking and
	/// the buy rules live here and act through IShopPackInfoData / IShopPackInfoHost.
	/// </summary>
	public sealed class ShopPackInfoPresenter : IDisposable
	{
		public event Action<ShopPackInfoChange> Changed;

		public const int MaxQty = 10;
		public static readonly int[] QuickQty = { 1, 4, 8 };

		public CardsPack Pack { get; private set; }
		public PromoGauge Promo { get; private set; }
		public SkinGauge Skin { get; private set; }
		/// <summary>Site mode preview.</summary>
		public bool SiteMode { get; private set; }
		public bool PotentialsShown { get; private set; }
		public int Qty { get; private set; } = 1;

		public IReadOnlyList<Clan> SelectedClans => selectedClans;
		readonly List<Clan> selectedClans = new List<Clan>();

		readonly IShopPackInfoData data;
		readonly IShopPackInfoHost host;

		public ShopPackInfoPresenter( IShopPackInfoData data, IShopPackInfoHost host )
		{
			this.data = data ?? throw new ArgumentNullException( nameof( data ) );
			this.host = host ?? throw new ArgumentNullException( nameof( host ) );
		}

		/// <summary>
		/// Promo wins over Skin, and Pack is the fallback. The Show methods pass only one non-null
		/// source to Reset, so only one of them applies at a time.
		/// </summary>
		public PackInfoMode Mode =>
			Promo != null ? PackInfoMode.Promo : Skin != null ? PackInfoMode.Skin : PackInfoMode.Pack;

		public void ShowPack( CardsPack p )
		{
			// Reset leaves SiteMode alone, so only ShowPack turns it on and only
			// ShowSitePotentials turns it off.
			Reset( p, null, null );
			SiteMode = true;
			Raise( ShopPackInfoChange.Site );
			host.ScreenView( p.ID.ToString( ) );
		}

		public void ShowPromo( PromoGauge g )
		{
			Reset( null, g, null );
			Raise( ShopPackInfoChange.Opened );
			host.ScreenView( "promo" );
		}

		public void ShowPromoSite( PromoGauge g )
		{
			Reset( null, g, null );
			Raise( ShopPackInfoChange.PromoSite );
			host.ScreenView( "promo" );
		}

		/// <summary>The shop's "Potentials" entry for the promo: the screen, then ITS own page.</summary>
		public void ShowPromoPotentials( )
		{
			// The current promo is captured first because Reset rebuilds the state around that
			// same gauge, which clears the quantity, the clans and the page. The rewards preview
			// is hidden even when there is no promo.
			PromoGauge p = Promo;
			host.HideRewardsPreview( );
			if( p == null )
				return;
			Reset( null, p, null );
			Raise( ShopPackInfoChange.Opened );
			host.ScreenView( "promo" );
			ShowPotentials( );
		}

		public void ShowSkin( SkinGauge g )
		{
			// Like the other Show methods, this resets Pack, Promo, quantity and clans first.
			Reset( null, null, g );
			Raise( ShopPackInfoChange.SkinSite );
			host.ScreenView( "chromaflux" );
		}

		public void ShowSkinPotentials( )
		{
			SkinGauge s = Skin;
			host.HideRewardsPreview( );
			if( s == null )
				return;
			Reset( null, null, s );
			Raise( ShopPackInfoChange.Opened );
			host.ScreenView( "chromaflux" );
			ShowPotentials( );
		}

		public void ShowSitePotentials( )
		{
			// Leaves site mode and raises OpenedQuiet before the Potentials change.
			host.HideSiteModal( );
			SiteMode = false;
			Raise( ShopPackInfoChange.OpenedQuiet );
			ShowPotentials( );
		}

		void Reset( CardsPack p, PromoGauge g, SkinGauge s )
		{
			Pack = p;
			Promo = g;
			Skin = s;
			Qty = 1;
			selectedClans.Clear( );
			PotentialsShown = false;
		}

		// — gauge displays —

		public bool PromoReady => Promo != null && Promo.CurrentValue >= Promo.MaxValue;

		public int PromoMissing => Promo != null ? Promo.MaxValue - Promo.CurrentValue : 0;

		public bool SkinReady => Skin != null && Skin.NBRewards > 0;

		/// <summary>
		/// Clamped at zero: max 50 and 60 credits give 0. For max 50 and 20 credits the result is
		/// 30.
		/// </summary>
		public int SkinMissing => Skin != null ? Math.Max( 0, Skin.MaxCredits - Skin.NBCredits ) : 0;

		/// <summary>
		/// Splits the chromaflux text: empty lines are dropped, and a first line without markup
		/// ('&lt;') or '%' is taken as the rule; everything else stays the description.
		/// </summary>
		public static string SplitSkinRule( List<string> content, out List<string> lines )
		{
			// Example: {"", "Collect 50", "<b>x</b>"} filters to two lines, and "Collect 50" is
			// returned as the rule, leaving {"<b>x</b>"}. A first line containing '%' returns null
			// and keeps every line. Null content gives an empty list and null.
			lines = new List<string>( );
			if( content != null )
				foreach( string l in content )
					if( !string.IsNullOrEmpty( l ) )
						lines.Add( l );

			if( lines.Count > 0 && lines[0].IndexOf( '<' ) < 0 && lines[0].IndexOf( '%' ) < 0 )
			{
				string rule = lines[0];
				lines.RemoveAt( 0 );
				return rule;
			}
			return null;
		}

		public void OpenPromo( )
		{
			// Uses the same threshold as PromoReady: the current value must reach the maximum.
			if( Promo == null || Promo.CurrentValue < Promo.MaxValue )
				return;
			host.Close( false );
			data.OpenPromoGauge( );
		}

		public void OpenSkin( )
		{
			// Uses the same condition as SkinReady.
			if( Skin == null || Skin.NBRewards <= 0 )
				return;
			host.Close( false );
			data.OpenChromaflux( );
		}

		// — potentials —

		public List<Card> Potentials => Promo != null
			? Promo.PotentialsCharacters
			: Skin != null ? Skin.PotentialsCharacters : Pack.PotentialsCharacters;

		public void ShowPotentials( )
		{
			PotentialsShown = true;
			Raise( ShopPackInfoChange.Potentials );
		}

		public void BackFromPotentials( )
		{
			PotentialsShown = false;
			Raise( ShopPackInfoChange.Potentials );
		}

		// — purchase —

		public long Price => Pack != null ? (long)Pack.Cost * Qty : 0;

		/// <summary>
		/// Unknown credits (null) count as affordable. Price multiplies in long, so a cost of 5000
		/// with Qty 10 gives 50000 without int overflow.
		/// </summary>
		public bool CanAfford
		{
			get
			{
				long? cz = data.Credits;
				return !cz.HasValue || cz.Value >= Price;
			}
		}

		/// <summary>
		/// Credits.Value is read only when CanAfford is false, which needs a value. Example: price
		/// 3000 with 1200 credits gives 1800.
		/// </summary>
		public long Missing => CanAfford ? 0 : Price - data.Credits.Value;

		/// <summary>
		/// The steppers keep Qty within 1..MaxQty.
		/// </summary>
		public void DecQty( ) => SetQty( Math.Max( 1, Qty - 1 ) );

		public void IncQty( ) => SetQty( Math.Min( MaxQty, Qty + 1 ) );

		/// <summary>
		/// SetQty itself does not clamp, and it raises Purchase even when the value is unchanged.
		/// </summary>
		public void SetQty( int q )
		{
			Qty = q;
			Raise( ShopPackInfoChange.Purchase );
		}

		public bool HasClanPick => Pack != null && Pack.NbClans > 0 && Pack.PotentialsClans != null && Pack.PotentialsClans.Count > 0;

		/// <summary>
		/// Clans match by ID rather than by reference.
		/// </summary>
		public bool IsSelected( Clan c ) => selectedClans.Exists( x => x.ID == c.ID );

		/// <summary>
		/// Card-pack clan toggle, capped at the pack's number of clans. Selection order is
		/// the buy order.
		/// </summary>
		public void ToggleClan( Clan c )
		{
			// Example with NbClans 2 and two clans picked: tapping a third clan is ignored without
			// a change event, while tapping a picked clan removes it.
			Clan existing = selectedClans.Find( x => x.ID == c.ID );
			if( existing != null )
				selectedClans.Remove( existing );
			else
			{
				if( selectedClans.Count >= Pack.NbClans )
					return;
				selectedClans.Add( c );
			}
			Raise( ShopPackInfoChange.Purchase );
		}

		/// <summary>Fisher-Yates shuffle of the potential clans, then select the first NbClans.</summary>
		public void RandomClans( )
		{
			selectedClans.Clear( );
			List<Clan> shuffled = new List<Clan>( Pack.PotentialsClans );
			for( int i = shuffled.Count - 1; i > 0; i-- )
			{
				// j comes from data.RandomRange(0, i + 1) and swaps into position i. The loop then
				// keeps the first min(count, NbClans) clans, so 5 clans with NbClans 2 selects 2.
				int j = data.RandomRange( 0, i + 1 );
				Clan t = shuffled[i]; shuffled[i] = shuffled[j]; shuffled[j] = t;
			}
			for( int i = 0; i < shuffled.Count && i < Pack.NbClans; i++ )
				selectedClans.Add( shuffled[i] );
			Raise( ShopPackInfoChange.Purchase );
		}

		public void Buy( )
		{
			// The clan count is checked before any tap is recorded.
			if( Pack.NbClans > 0 && selectedClans.Count < Pack.NbClans )
			{
				host.Alert( T._TAG( "Wait!" ), T._TAG( "You didn't select enough clans" ) );
				return;
			}
			if( Pack.IsStarter )
				host.Tap( "buy_starter", null );
			host.Tap( "purchase_flow_start", "pay=clintz;pack=" + Pack.ID );
			// Copying the list means later toggles cannot change what BuyPack receives. The list
			// is null for packs without a clan pick.
			List<Clan> list = Pack.NbClans > 0 ? new List<Clan>( selectedClans ) : null;
			// Pack and Qty are read into locals so BuyPack gets the values from before the host
			// closes.
			CardsPack p = Pack;
			int q = Qty;
			// Close before the purchase starts.
			host.Close( true );
			data.BuyPack( p, q, list );
		}

		public void NeedCredits( )
		{
			host.Close( true );
			host.OpenCreditsOffers( );
		}

		/// <summary>One-line dump of the presenter state.</summary>
		public string Snapshot( )
		{
			// Example output: mode=Pack;site=1;pot=0;qty=2;clans=3,7.
			System.Text.StringBuilder b = new System.Text.StringBuilder( );
			b.Append( "mode=" ).Append( Mode );
			b.Append( ";site=" ).Append( SiteMode ? 1 : 0 );
			b.Append( ";pot=" ).Append( PotentialsShown ? 1 : 0 );
			b.Append( ";qty=" ).Append( Qty );
			b.Append( ";clans=" );
			for( int i = 0; i < selectedClans.Count; i++ )
			{
				if( i > 0 )
					b.Append( ',' );
				b.Append( selectedClans[i].ID );
			}
			return b.ToString( );
		}

		void Raise( ShopPackInfoChange c )
		{
			Changed?.Invoke( c );
		}

		public void Dispose( )
		{
			// Clears subscribers only; the pack, gauges and clans are kept.
			Changed = null;
		}
	}
}

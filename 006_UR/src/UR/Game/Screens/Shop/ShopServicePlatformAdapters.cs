/*
 * ShopMngDataService turns the shop manager's six-argument catalog callback into one ShopData and
 * leaves Legendaries unset. ShopPurchaseService starts checkouts through an injected delegate and
 * relays the manager's CreditsPurchaseResult events as its own Completed event. It subscribes to
 * those events in its constructor and unsubscribes in Dispose.
 */
using System;

namespace UR.Game.Screens.Shop
{
	/// <summary>The catalog answers through ShopMng.LoadCardsPacks.</summary>
	public sealed class ShopMngDataService : IShopDataService
	{
		public void Load( Action<ShopData> done )
		{
			// Argument order matters: the second callback value becomes PromoGauge and the third
			// becomes SkinGauge.
			ShopMng.Instance.LoadCardsPacks( ( packs, gauge, skinGauge, bundles, lottery, credits ) =>
			{
				done( new ShopData
				{
					Packs = packs,
					Bundles = bundles,
					CreditsOffers = credits,
					SkinGauge = skinGauge,
					PromoGauge = gauge,
					Lottery = lottery,
				} );
			} );
		}
	}

	/// <summary>Starts credits purchases and forwards the shop manager's purchase results.</summary>
	public sealed class ShopPurchaseService : IShopPurchaseService, IDisposable
	{
		public event Action<string, bool> Completed;
		readonly Func<string, bool> start;

		/// <summary>start begins a checkout and returns whether it could.</summary>
		public ShopPurchaseService( Func<string, bool> start )
		{
			this.start = start;
			// If no manager instance exists at construction, Forward is never attached, so
			// Completed stays silent for this service.
			if( ShopMng.Instance != null )
				ShopMng.Instance.CreditsPurchaseResult += Forward;
		}

		public bool Buy( string productId )
		{
			// A null start delegate makes every Buy return false.
			return start != null && start( productId );
		}

		void Forward( string productId, bool success )
		{
			Completed?.Invoke( productId, success );
		}

		public void Dispose( )
		{
			// Dispose removes Forward only if an instance exists at that moment.
			if( ShopMng.Instance != null )
				ShopMng.Instance.CreditsPurchaseResult -= Forward;
		}
	}
}

using System;

namespace UR.Game.Screens.SiteModalHost
{
	/// <summary>
	/// The one shared site modal: its open state, the sheet-class swap a replace needs, and
	/// the title/hero base state. Headless.
	/// </summary>
	public sealed class SiteModalPresenter : IDisposable
	{
		public event Action<SiteModalChange> Changed;

		public bool Open { get; private set; }
		public string Title { get; private set; } = "";
		public string SheetClass { get; private set; }
		public string PreviousSheetClass { get; private set; }
		public bool WithHero { get; private set; }

		readonly ISiteModalHost host;

		public SiteModalPresenter( ISiteModalHost host )
		{
			this.host = host ?? throw new ArgumentNullException( nameof( host ) );
		}

		/// <summary>
		/// Opens the modal — in place if one is already open — with the given sheet class and
		/// a banner slot if asked. Returns false (modal left exactly as it was) when the host
		/// cannot be ensured.
		/// </summary>
		public bool Show( string title, string sheetClass, bool withBanner )
		{
			// Nothing changes when EnsureHost fails, so PreviousSheetClass still describes the
			// modal on screen.
			if( !host.EnsureHost( ) )
				return false;

			// Kept so the view can swap the previous sheet class for the new one when the modal is
			// replaced in place.
			PreviousSheetClass = SheetClass;
			SheetClass = sheetClass;
			WithHero = withBanner;
			Title = title ?? "";
			Open = true;
			Changed?.Invoke( SiteModalChange.Shown );
			return true;
		}

		public void Hide( )
		{
			// The sheet classes are kept, so the next Show records the class from before the hide
			// as previous.
			Open = false;
			Changed?.Invoke( SiteModalChange.Hidden );
		}

		/// <summary>One-line dump of the presenter state.</summary>
		public string Snapshot( )
		{
			return "open=" + ( Open ? 1 : 0 ) + " title='" + Title + "' class=" + ( SheetClass ?? "-" )
				+ " prev=" + ( PreviousSheetClass ?? "-" ) + " hero=" + ( WithHero ? 1 : 0 );
		}

		public void Dispose( )
		{
			Changed = null;
		}
	}
}

namespace UR.Game.Screens.DragPopup
{
	/* ------------------------------------------------------------------ *
	 * DragPopup: the slide-in popup the player can drag down to close.   *
	 * The host owns the panel, its animations and the drag itself.       *
	 * ------------------------------------------------------------------ */

	public interface IDragPopupHost
	{
		/// <summary>
		/// Without a panel nothing can be shown or slid.
		/// </summary>
		bool HasPanel { get; }
		/// <summary>
		/// Settable so a drag can release closing only once allowed.
		/// </summary>
		bool CanClose { get; set; }
		bool PanelActive { get; }
		void SetSelfActive(bool active);
		/* slide the popup in */
		void SlideIn();
		/* slide the popup out */
		void SlideOut();
		/* spring back to the open position on release */
		void SnapBack();
		/* move the popup with the finger, relative to where the drag
		 * started */
		void FollowDrag(float diff);
		/// <summary>
		/// Compare drag distance against this to decide close or snap back.
		/// </summary>
		float ScreenHeight { get; }
		/* the popup has closed */
		void Closed();
		void Log(string message);
	}

}

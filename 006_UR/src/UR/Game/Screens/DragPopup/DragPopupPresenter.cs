using System;
using System.Globalization;

namespace UR.Game.Screens.DragPopup
{
	/// <summary>
	/// Presenter of the draggable popup drawer: the slide-in/slide-out
	/// decision (a popup without a panel is activated or deactivated
	/// directly) and the drag rules (down follows, dropping more than the
	/// fifth of the screen height below the start closes, gated by CanClose;
	/// anything else snaps back).
	/// </summary>
	public sealed class DragPopupPresenter
	{
		private readonly IDragPopupHost host;

		public bool CanClose
		{
			get { return this.host.CanClose; }
			set { this.host.CanClose = value; }
		}

		private float startPosY;

		public DragPopupPresenter(IDragPopupHost host)
		{
			if (host == null)
				throw new ArgumentNullException("host");
			this.host = host;
		}

		/// <summary>
		/// Slide the panel in; a popup with no panel to tween is shown
		/// directly.  An already active panel is left alone unless forced.
		/// </summary>
		public void Show(bool force)
		{
			if (!this.host.HasPanel)
			{
				this.host.SetSelfActive(true);
				return;
			}
			// force slides an already active panel in again.
			if (this.host.PanelActive && !force)
				return;
			this.host.SlideIn();
		}

		/// <summary>
		/// Slide the panel away when CanClose allows it; Closed runs when the
		/// drag ended it (only then).  A popup with no panel to tween closes
		/// by deactivating itself.
		/// </summary>
		public void Hide(bool byDrag)
		{
			if (!this.host.HasPanel)
			{
				// Without a panel, Closed runs on every allowed hide, whether dragged or not.
				if (!this.CanClose)
					return;
				this.host.SetSelfActive(false);
				this.host.Closed();
				return;
			}
			if (!this.CanClose || !this.host.PanelActive)
				return;
			this.host.SlideOut();
			// With a panel, Closed runs only when a drag ended it.
			if (byDrag)
				this.host.Closed();
		}

		/// <summary>
		/// Close despite CanClose locking it: lift the lock around the hide and
		/// restore it after.
		/// </summary>
		public void ForceHide()
		{
			// The old lock is restored afterwards, so ForceHide leaves CanClose as it found it.
			bool old = this.CanClose;
			this.CanClose = true;
			this.Hide(false);
			this.CanClose = old;
		}

		// ---- Drag ------------------------------------------------------------

		public void BeginDrag(float y)
		{
			this.startPosY = y;
			this.host.Log("DRAG started at " + this.startPosY.ToString());
		}

		/// <summary>
		/// Follow the drag while the pointer stays below the start.
		/// </summary>
		public void Drag(float y)
		{
			float d = y - this.startPosY;
			// Only negative deltas, pointer below the start, are followed. Moving above the start
			// is ignored.
			if (d < 0f)
				this.host.FollowDrag(d);
		}

		/// <summary>
		/// Drop more than the fifth of the screen height below the start
		/// closes (when allowed); anything else snaps back.
		/// </summary>
		public void EndDrag(float y)
		{
			this.host.Log("DRAG ended at " + y.ToString());
			// With a screen height of 1000, the drop must land more than 200 below the start.
			if (y < this.startPosY - this.host.ScreenHeight / 5f && this.CanClose)
			{
				this.Hide(true);
				return;
			}
			this.host.SnapBack();
		}

		/// <summary>
		/// State line for self-tests: the lock and the drag start.
		/// </summary>
		public string Snapshot()
		{
			return "canClose=" + (this.CanClose ? 1 : 0).ToString() + " start=" +
				this.startPosY.ToString(CultureInfo.InvariantCulture);
		}
	}
}

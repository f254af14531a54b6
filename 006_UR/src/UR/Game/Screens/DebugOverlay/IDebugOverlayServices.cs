namespace UR.Game.Screens.DebugOverlay
{
	/* A debug overlay's readout: the clock and the memory text. */

	public interface IDebugOverlayServices
	{
		/* Time.realtimeSinceStartup: stepping, and the panel's
		 * redraw gate in the host. */
		float Now { get; }
		/* the memory line the overlay shows */
		string MemoryText();
	}
}

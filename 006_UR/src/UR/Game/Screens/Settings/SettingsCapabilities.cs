namespace UR.Game.Screens.Settings
{
	/// <summary>
	/// Which rows the platform offers.
	/// </summary>
	public sealed class SettingsCapabilities
	{
		/// <summary>
		/// Each flag shows or hides one settings row.
		/// </summary>
		public bool TextSize;
		public bool DisplaySettings;
		public bool QuitButton;
	}
}

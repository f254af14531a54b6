using System;

namespace UR.Game.Screens.Dock
{
	/// <summary>
	/// Host-chosen behaviours of the dock.
	/// </summary>
	public sealed class DockCaps
	{
		/// <summary>
		/// The host shows the player's top bar.
		/// </summary>
		public bool TopBar;
		/// <summary>
		/// The translation key of the collection slot's label.
		/// </summary>
		public string CollectionLabelKey = T._TAG("Collec.");
		public bool MorphActiveTab = true;
		public bool PlayLabelUpper;
		public bool MenuIsSettings;
		public bool Hosted;
	}

	/// <summary>
	/// One line of the dock's help balloon.
	/// </summary>
	public sealed class DockHint
	{
		public string Key;
		public string TextKey;
		public bool Round;
	}

	/// <summary>
	/// One line of the app menu popup: a translated entry (Action names a
	/// host command) or a separator (Action = null).
	/// </summary>
	public sealed class DockMenuItem
	{
		public string TextKey;
		public string Action;
		/// <summary>
		/// Any item with a null Action is a separator, even if TextKey is set.
		/// </summary>
		public bool Separator { get { return this.Action == null; } }
	}
}

namespace UR.Game.Screens.ClintCityPass
{
    /// <summary>The optional parts of the Pass screen.</summary>
    public sealed class ClintCityPassCaps
    {
        /// <summary>Whether the home screen shows the newcomers section.</summary>
        public bool NewcomersOnHome = true;
    }
}

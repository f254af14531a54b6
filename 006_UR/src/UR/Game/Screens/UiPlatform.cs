namespace UR.Game.Screens
{
    /// <summary>
    /// The platform each screen composition reports through Kind; a default value is Phone.
    /// </summary>
    public enum UiPlatform
    {
        Phone,
        Tablet,
        Desktop,
        WebGL
    }
}

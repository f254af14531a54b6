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
        WebGL,
        // The fallback platform, kept first by UiCompositions.RegisterDefault.
        Default,
        // The desktop compositions written for the desktop client or patched from the mobile ones:
        // both run as Desktop.
        DesktopClient = Desktop,
        MobilePatched = Desktop
    }
}

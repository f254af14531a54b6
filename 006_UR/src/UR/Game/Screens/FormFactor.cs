namespace UR.Game.Screens
{
    /// <summary>
    /// Values carry no explicit numbers, so a default FormFactor is Phone; add new members at the
    /// end so stored or compared ordinals keep their meaning.
    /// </summary>
    public enum FormFactor
    {
        Phone,
        Tablet,
        // The desktop layout, which the desktop shop composition reports.
        Desktop
    }
}

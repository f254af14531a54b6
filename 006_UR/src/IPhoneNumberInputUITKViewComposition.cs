/*
 * Pairs a PhoneNumberInput composition (Kind, Mount) with a host that adds a scrim and a sheet.
 */
using UR.Game.Screens;

public interface IPhoneNumberInputUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IPhoneNumberInputUITKViewCompositionHost
{
    void AddScrim();
    void AddSheet();
}

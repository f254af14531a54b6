/*
 * Pairs a TWOFACodeInput composition (Kind, Mount) with a host adding a scrim and a sheet.
 */
using UR.Game.Screens;

public interface ITWOFACodeInputUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface ITWOFACodeInputUITKViewCompositionHost
{
    void AddScrim();
    void AddSheet();
}

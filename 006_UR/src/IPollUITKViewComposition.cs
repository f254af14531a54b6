/*
 * Declares a Poll composition by its platform Kind and a Mount step.
 */
using UR.Game.Screens;

public interface IPollUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

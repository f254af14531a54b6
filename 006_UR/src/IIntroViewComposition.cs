/*
 * Pairs an Intro composition (platform Kind, Mount) with a host exposing MountCard.
 */
using UR.Game.Screens;

public interface IIntroViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IIntroViewCompositionHost
{
    void MountCard();
}

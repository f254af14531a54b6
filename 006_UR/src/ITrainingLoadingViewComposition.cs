/*
 * Pairs a TrainingLoading composition (Kind, Mount) with a host exposing MountCard.
 */
using UR.Game.Screens;

public interface ITrainingLoadingViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface ITrainingLoadingViewCompositionHost
{
    void MountCard();
}

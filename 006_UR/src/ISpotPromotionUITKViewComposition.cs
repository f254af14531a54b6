/*
 * Pairs a SpotPromotion composition (Kind, Mount) with a host that mounts root and sheet and
 * exposes the root.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface ISpotPromotionUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface ISpotPromotionUITKViewCompositionHost
{
    void MountRoot();
    VisualElement root { get; }
    void MountSheet();
}

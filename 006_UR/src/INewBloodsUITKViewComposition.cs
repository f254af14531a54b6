/*
 * Declares a NewBloods composition that mounts and focuses a preferred initial element.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface INewBloodsUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
    void FocusInitial(VisualElement preferred);
}

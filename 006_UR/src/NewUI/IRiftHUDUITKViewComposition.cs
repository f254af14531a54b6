/*
 * Pairs a RiftHUD composition, with Mount and AfterBuild steps, with a host exposing its
 * UIDocument and root element.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace NewUI
{
    public interface IRiftHUDUITKViewComposition { UiPlatform Kind { get; } void Mount(); void AfterBuild(); }

    public interface IRiftHUDUITKViewCompositionHost
    {
        UIDocument document { get; }
        VisualElement root { get; }
    }
}

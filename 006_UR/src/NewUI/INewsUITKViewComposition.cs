/*
 * Pairs a News composition (Kind, Mount) with a host that offers root, scrim, sheet and
 * loaders-parent steps and exposes the root and sheet elements.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace NewUI
{
    public interface INewsUITKViewComposition
    {
        UiPlatform Kind { get; }
        void Mount();
    }

    public interface INewsUITKViewCompositionHost
    {
        void MountRoot();
        void AddScrim();
        void BuildSheet();
        VisualElement root { get; }
        VisualElement sheet { get; }
        void AddLoadersParent();
    }
}

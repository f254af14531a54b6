/*
 * Lets a Dock composition report DockCaps, mount, decorate the fab, place its label and render the
 * active tab. The host offers mounting of the bottom dock, side rail and top bar, rendering of
 * morphing or lit tabs, and tag-fab decoration.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace NewUI
{
    public interface IDockViewComposition
    {
        UiPlatform Kind { get; }
        UR.Game.Screens.Dock.DockCaps Caps { get; }
        void Mount();
        void DecorateFab(VisualElement fab);
        void PlaceFabLabel(VisualElement wrap, VisualElement fab, Label label);
        void RenderActiveTab();
    }

    public interface IDockViewCompositionHost
    {
        void MountBottomDock();
        void MountSideRail();
        void MountTopBar();
        void RenderMorphingTabs();
        void RenderLitTabs();
        void DecorateTagFab(VisualElement fab);
    }
}

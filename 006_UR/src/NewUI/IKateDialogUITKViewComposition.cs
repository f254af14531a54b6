/*
 * Pairs a KateDialog composition that mounts and animates in with its host. The host offers root,
 * call overlay, scrim and chat-filling steps, Hide, the chat scroll, and a Chat element with a
 * setter.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace NewUI
{
    public interface IKateDialogUITKViewComposition
    {
        UiPlatform Kind { get; }
        void Mount();
        void AnimateIn();
    }

    public interface IKateDialogUITKViewCompositionHost
    {
        VisualElement Root { get; }
        VisualElement Chat { get; set; }
        ScrollView ChatScroll { get; }
        void MountRoot();
        void AddCallOverlay();
        void AddScrim();
        void FillChat();
        void Hide();
    }
}

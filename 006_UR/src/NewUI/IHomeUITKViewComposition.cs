/*
 * Lets a Home composition decorate the scroll and apply chrome to it, give a reorder bottom, build
 * the events SlideHint, load the background and arrange the pass card. The host exposes Root, a
 * settable EventsHintUsed flag, and mobile, web and server background loaders.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.UI.Foundation;

namespace NewUI
{
    public interface IHomeUITKViewComposition
    {
        UiPlatform Kind { get; }
        void DecorateScroll(ScrollView scroll);
        void ApplyChrome(ScrollView scroll);
        float ReorderBottom();
        SlideHint EventsHint(ScrollView sv);
        void LoadBackground();
        void ArrangePass(HomePassCard card);
    }

    public interface IHomeUITKViewCompositionHost
    {
        VisualElement Root { get; }
        bool EventsHintUsed { get; set; }
        void LoadMobileBackgrounds();
        void LoadWebBackground();
        void UseServerScenery();
    }
}

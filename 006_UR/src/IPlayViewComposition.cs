/*
 * Lets a Play composition frame the scroll and choose whether alerts show as icons.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface IPlayViewComposition
{
    UiPlatform Kind { get; }
    bool AlertsAsIcons { get; }
    void FrameScroll(VisualElement root, ScrollView scroll);
}

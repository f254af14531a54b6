/*
 * Lets a Missions composition frame root, scroll and content, and derive a scroll bottom from the
 * safe bottom.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface IMissionsViewComposition
{
    UiPlatform Kind { get; }
    void Frame(VisualElement root, ScrollView scroll, VisualElement content);
    float ScrollBottom(float safeBottom);
}

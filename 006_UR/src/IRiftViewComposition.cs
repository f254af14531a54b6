/*
 * Lets a Rift composition apply a landscape PanelSettings, place the zoom and choose whether skill
 * detail shows in a bubble. The host exposes the UIDocument, the actions and zoom elements, a
 * desktop scale step, and DesktopPanelSettings, which derives settings from a source.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface IRiftViewComposition
{
    UiPlatform Kind { get; }
    bool SkillDetailInBubble { get; }
    void ApplyPanel(PanelSettings landscape);
    void PlaceZoom();
}

public interface IRiftViewCompositionHost
{
    UIDocument uiDocument { get; }
    VisualElement actionsEl { get; }
    VisualElement zoomEl { get; }
    void ApplyDesktopScale();
    PanelSettings DesktopPanelSettings(PanelSettings source);
}

/*
 * Pairs a Settings composition with its host. The composition reports SettingsCapabilities, mounts
 * and renders the body. The host gives access to the root, the theme style sheet, the
 * SettingsPresenter, per-entry element building and Hide.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.Settings;

public interface ISettingsUITKViewComposition
{
    UiPlatform Kind { get; }
    SettingsCapabilities Capabilities { get; }
    void Mount();
    void RenderBody();
}

public interface ISettingsUITKViewCompositionHost
{
    VisualElement root { get; }
    StyleSheet themeStyleSheet { get; }
    /// <summary>
    /// scrim, sheet, body, choiceScrim and choiceBox have setters, so a composition can install its
    /// own elements in the host.
    /// </summary>
    VisualElement scrim { get; set; }
    void Hide();
    VisualElement sheet { get; set; }
    SettingsPresenter presenter { get; }
    ScrollView body { get; set; }
    VisualElement choiceScrim { get; set; }
    VisualElement choiceBox { get; set; }
    VisualElement EntryElement(SettingsEntry e);
}

using UnityEngine.UIElements;
using UR.Game.Screens;

/// <summary>
/// The Room screen on UI Toolkit.
/// </summary>
public interface IRoomViewComposition
{
    /// <summary>
    /// DecorateRoot runs on the root before FitSheet sizes the sheet inside it.
    /// </summary>
    UiPlatform Kind { get; }
    void DecorateRoot(VisualElement root);
    void FitSheet(VisualElement root, VisualElement sheet);
}

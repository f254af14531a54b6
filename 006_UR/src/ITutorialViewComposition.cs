/*
 * Pairs a Tutorial composition, mounted from a source UIDocument, with a host that mounts its root
 * from a UIDocument and adds bubbles, a next button, an NPC and an overlay.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface ITutorialViewComposition
{
    UiPlatform Kind { get; }
    void Mount(UIDocument source);
}

public interface ITutorialViewCompositionHost
{
    VisualElement root { get; }
    void AddBubbles();
    void AddNextButton();
    void AddNpc();
    void AddOverlay();
    void MountRoot(UIDocument source);
}

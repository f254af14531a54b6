/*
 * Pairs a SlotMachine popup composition with a host exposing the document, the clintz and spin
 * labels, a clintz anchor and CloseSlotUITK. The composition registers and unregisters back
 * handling, supplies a bet anchor and an after-show step, and gives the session panel's home
 * position and folded state.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface ISlotMachinePopupViewComposition
{
    UiPlatform Kind { get; }
    void RegisterBack();
    void UnregisterBack();
    VisualElement BetAnchor();
    void AfterShow();
    Vector2 SessionPanelHome { get; }
    bool SessionPanelFolded { get; }
}

public interface ISlotMachinePopupViewCompositionHost
{
    UIDocument uiDocument { get; }
    Label uiClintz { get; }
    Label uiSpinBtn { get; }
    void CloseSlotUITK();
    VisualElement TopBarClintzAnchor { get; }
}

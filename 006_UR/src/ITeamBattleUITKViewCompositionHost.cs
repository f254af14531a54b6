/*
 * Gives a TeamBattle composition the root, the TeamBattlePresenter, the dock height and a settable
 * focused deck-builder card. It also offers nav focusing and a paired register and unregister for
 * the info shortcut.
 */
using UnityEngine.UIElements;

public interface ITeamBattleUITKViewCompositionHost
{
    VisualElement root { get; }
    void FocusFirstNav(VisualElement panel, string preferredClass);
    UR.Game.Screens.TeamBattleScreen.TeamBattlePresenter presenter { get; }
    float DockHeight { get; }
    CardInDeck dbFocusedCard { get; set; }
    void RegisterDbInfoShortcut();
    void UnregisterDbInfoShortcut();
}

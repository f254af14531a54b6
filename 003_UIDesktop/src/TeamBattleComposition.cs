/*
 * Adapts the team battle screen to UiPlatform.MobilePatched. It tags the root with a class,
 * appends the back element into its panel, and routes first focus to the host. It wires draft
 * cards so a click taps the card through the host's presenter and focus records the card. It turns
 * the deck builder info shortcut on when the builder shows and off when it hides.
 */
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;

namespace UI.Desktop {
    public sealed class TeamBattleComposition : ITeamBattleUITKViewComposition {
        readonly ITeamBattleUITKViewCompositionHost v;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => UiCompositions.Register<ITeamBattleUITKViewCompositionHost, ITeamBattleUITKViewComposition>(
            UiPlatform.MobilePatched, h => new TeamBattleComposition(h));

        public TeamBattleComposition(ITeamBattleUITKViewCompositionHost view) { v = view; }

        public UiPlatform Kind => UiPlatform.MobilePatched;

        public void MountRoot() => v.root.AddToClassList("tb-root--land");

        public void PlaceBack(VisualElement panel, VisualElement card, VisualElement back) => panel.Add(back);

        public void FocusFirst(VisualElement panel, string preferredClass) => v.FocusFirstNav(panel, preferredClass);

        public void WireDraftCard(VisualElement ve, CardInDeck c, bool deckCard, int[] pointerFrame) {
            ve.RegisterCallback<ClickEvent>(_ => {
                // pointerFrame is shared by reference, so its slot 0 can suppress this frame's
                // click. For example, if 120 is stored and the click comes during frame 120,
                // TapCard is not called.
                if (pointerFrame[0] == Time.frameCount) return;
                v.presenter.TapCard(c, deckCard);
            });
            // Focus only records the card; tapping it happens on click.
            ve.RegisterCallback<FocusInEvent>(_ => v.dbFocusedCard = c);
        }

        public void DeckBuilderShown() => v.RegisterDbInfoShortcut();
        public void DeckBuilderHidden() => v.UnregisterDbInfoShortcut();
    }
}
